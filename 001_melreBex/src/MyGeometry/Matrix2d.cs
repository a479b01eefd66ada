/*
 * A 2x2 matrix [[A, B], [C, D]]. Built from two vectors, they become its columns; it multiplies a
 * Vector2d as a column vector. Inverse divides by the determinant as it is.
 */
namespace MyGeometry
{
    public class Matrix2d
    {
        public double A, B, C, D;

        public Matrix2d(double a, double b, double c, double d)
        {
            A = a; B = b;
            C = c; D = d;
        }

        /// <summary>
        /// v1 and v2 are the columns
        /// </summary>
        public Matrix2d(Vector2d v1, Vector2d v2)
            : this(v1.x, v2.x, v1.y, v2.y)
        {
        }

        public Matrix2d Inverse()
        {
            double det = A * D - B * C;
            return new Matrix2d(D / det, -B / det, -C / det, A / det);
        }

        public Matrix2d Transpose()
        {
            return new Matrix2d(A, C, B, D);
        }

        public static Vector2d operator *(Matrix2d m, Vector2d v)
        {
            return new Vector2d(m.A * v.x + m.B * v.y, m.C * v.x + m.D * v.y);
        }
    }
}
