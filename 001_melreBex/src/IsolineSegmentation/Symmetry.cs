/*
 * Stores a symmetry as a center point and an axis vector.
 */
namespace IsolineSegmentation
{
    using MyGeometry;

    public class Symmetry
    {
        public Vector3d center;
        public Vector3d axis;

        public Symmetry(Vector3d c, Vector3d ax)
        {
            center = c;
            axis = ax;
        }
    }
}
