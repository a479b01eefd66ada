/*
 * A local frame in space: origin o and unit axes x, y, z. R_inv turns local coordinates into space
 * directions (its columns are x, y, z), so a local point l lies at R_inv * l + o. For these
 * orthonormal axes the way back is the transpose, i.e. the dot products with the axes.
 */
namespace MyGeometry
{
    public class CoordinateFrame
    {
        public Vector3d o;
        public Vector3d x;
        public Vector3d y;
        public Vector3d z;
        public Matrix3d R_inv;

        public CoordinateFrame(Vector3d o, Vector3d x, Vector3d y, Vector3d z)
        {
            this.o = o;
            this.x = x;
            this.y = y;
            this.z = z;
            R_inv = new Matrix3d(x, y, z);
        }

        public Vector3d GetPointLocalCoord(Vector3d p)
        {
            Vector3d d = p - o;
            return new Vector3d(d.Dot(x), d.Dot(y), d.Dot(z));
        }

        public Vector3d GetPointSpaceCoord(Vector3d l)
        {
            return o + x * l.x + y * l.y + z * l.z;
        }

        /// <summary>
        /// the point at (u, v) in the x-y plane of the frame
        /// </summary>
        public Vector3d PointAtCoord(Vector2d uv)
        {
            return o + x * uv.x + y * uv.y;
        }
    }
}
