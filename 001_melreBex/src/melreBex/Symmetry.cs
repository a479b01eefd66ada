using MyGeometry;

namespace melreBex
{
    public class Symmetry
    {
        public Vector3d center;
        public Vector3d axis;      // normal vector of the rotation plane
            
        public Symmetry(Vector3d c, Vector3d ax)
        {
            center = c;
            axis = ax;
        }
    }
}
