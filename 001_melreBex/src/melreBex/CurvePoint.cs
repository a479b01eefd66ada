/*
 * A point on a curve: its position, plus an index that stays -1 for control points.
 */
using MyGeometry;

namespace melreBex
{
    public class CurvePoint
    {
        public Vector2d pos;
        /// <summary>
        /// Sampled curve points get an id from the first constructor; points from the second one
        /// keep -1.
        /// </summary>
        public int index = -1;

        //Basic point
        public CurvePoint(Vector2d p, int id)
        {
            index = id;
            pos = p;
        }

        //Control point
        public CurvePoint(Vector2d p)
        {
            pos = p;
        }
    }
}
