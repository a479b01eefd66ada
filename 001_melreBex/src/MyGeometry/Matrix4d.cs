/*
 * A 4x4 transform stored row-major in sixteen doubles: entry (r, c) is e[4 * r + c], which is also
 * the order of the double[] constructor and ToArray (OpenGL takes Transpose().ToArray()). A new
 * matrix is zero. It acts on column vectors, so in T * R * S the scaling applies first. Rotations are
 * right-handed about an axis through the origin, angles in radians.
 */
using System;

namespace MyGeometry
{
    public class Matrix4d
    {
        private double[] e = new double[16];

        #region Constructor
        public Matrix4d()
        {
        }

        /// <summary>
        /// row-major: arr[4 * r + c] is entry (r, c)
        /// </summary>
        public Matrix4d(double[] arr)
        {
            for (int i = 0; i < 16; i++)
                e[i] = arr[i];
        }

        /// <summary>
        /// m in the top-left 3x3 block, the rest zero
        /// </summary>
        public Matrix4d(Matrix3d m)
        {
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    this[r, c] = m[r, c];
        }
        #endregion

        public double this[int row, int column]
        {
            get { return e[row * 4 + column]; }
            set { e[row * 4 + column] = value; }
        }

        public double[] ToArray()
        {
            return (double[])e.Clone();
        }

        public Matrix3d ToMatrix3d()
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = this[r, c];
            return m;
        }

        public Matrix4d Transpose()
        {
            Matrix4d m = new Matrix4d();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[c, r] = this[r, c];
            return m;
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting; a singular matrix gives infinities or NaN
        /// </summary>
        public Matrix4d Inverse()
        {
            Matrix4d a = new Matrix4d(e);
            Matrix4d inv = IdentityMatrix();
            for (int c = 0; c < 4; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
                for (int k = 0; k < 4; k++)
                {
                    double t = a[c, k]; a[c, k] = a[pivot, k]; a[pivot, k] = t;
                    t = inv[c, k]; inv[c, k] = inv[pivot, k]; inv[pivot, k] = t;
                }
                double d = a[c, c];
                for (int k = 0; k < 4; k++)
                {
                    a[c, k] /= d;
                    inv[c, k] /= d;
                }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    for (int k = 0; k < 4; k++)
                    {
                        a[r, k] -= f * a[c, k];
                        inv[r, k] -= f * inv[c, k];
                    }
                }
            }
            return inv;
        }

        #region Transforms
        public static Matrix4d IdentityMatrix()
        {
            return ScalingMatrix(1, 1, 1);
        }

        public static Matrix4d ScalingMatrix(double sx, double sy, double sz)
        {
            Matrix4d m = new Matrix4d();
            m[0, 0] = sx;
            m[1, 1] = sy;
            m[2, 2] = sz;
            m[3, 3] = 1;
            return m;
        }

        public static Matrix4d TranslationMatrix(Vector3d t)
        {
            Matrix4d m = IdentityMatrix();
            m[0, 3] = t.x;
            m[1, 3] = t.y;
            m[2, 3] = t.z;
            return m;
        }

        public static Matrix4d RotationMatrix(Vector3d axis, double angle)
        {
            return RotationMatrix(axis, Math.Cos(angle), Math.Sin(angle));
        }

        /// <summary>
        /// rotation about axis by the angle whose cosine and sine are cos and sin
        /// </summary>
        public static Matrix4d RotationMatrix(Vector3d axis, double cos, double sin)
        {
            Vector3d u = axis.Normalize();
            // cos * I + sin * [u]x + (1 - cos) * u * u^T
            Matrix4d m = IdentityMatrix();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = (r == c ? cos : 0) + (1 - cos) * u[r] * u[c];
            m[0, 1] -= sin * u.z; m[1, 0] += sin * u.z;
            m[0, 2] += sin * u.y; m[2, 0] -= sin * u.y;
            m[1, 2] -= sin * u.x; m[2, 1] += sin * u.x;
            return m;
        }

        /// <summary>
        /// the axis and angle (0 to pi) of the rotation in m's top-left 3x3 block
        /// </summary>
        public static void FindRotAxisAngle(Matrix4d m, out Vector3d axis, out double angle)
        {
            double cos = (m[0, 0] + m[1, 1] + m[2, 2] - 1) / 2;
            angle = Math.Acos(Math.Max(-1, Math.Min(1, cos)));
            axis = new Vector3d(m[2, 1] - m[1, 2], m[0, 2] - m[2, 0], m[1, 0] - m[0, 1]).Normalize();
        }
        #endregion

        #region Operators
        public static Matrix4d operator *(Matrix4d a, Matrix4d b)
        {
            Matrix4d m = new Matrix4d();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }

        public static Vector4d operator *(Matrix4d m, Vector4d v)
        {
            double[] e = m.e;
            return new Vector4d(
                e[0] * v.x + e[1] * v.y + e[2] * v.z + e[3] * v.w,
                e[4] * v.x + e[5] * v.y + e[6] * v.z + e[7] * v.w,
                e[8] * v.x + e[9] * v.y + e[10] * v.z + e[11] * v.w,
                e[12] * v.x + e[13] * v.y + e[14] * v.z + e[15] * v.w);
        }
        #endregion
    }
}
