/*
 * Stores a segment as its two endpoints, kept exactly as given.
 */
using MyGeometry;

namespace melreBex
{
    public class Segment
    {
        public Vector3d p1;
        public Vector3d p2;
        public Segment(Vector3d p1, Vector3d p2)
        {
            this.p1 = p1;
            this.p2 = p2;
        }
    }
}
