/*
 * A homogeneous 3D point or direction (w = 1 or 0) as a value type with public fields; a Matrix4d
 * transforms it as a column vector.
 */
namespace MyGeometry
{
    public struct Vector4d
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public Vector4d(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }
}
