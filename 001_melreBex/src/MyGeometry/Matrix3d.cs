/*
 * A 3x3 matrix stored row-major in nine doubles: entry (r, c) is e[3 * r + c], which is also what
 * the single-index indexer and the double[] constructor use. A new matrix is zero. Built from three
 * vectors, they become its columns. It multiplies a Vector3d as a column vector.
 */
using System;

namespace MyGeometry
{
    public class Matrix3d
    {
        private double[] e = new double[9];

        #region Constructor
        public Matrix3d()
        {
        }

        /// <summary>
        /// row-major: arr[3 * r + c] is entry (r, c)
        /// </summary>
        public Matrix3d(double[] arr)
        {
            for (int i = 0; i < 9; i++)
                e[i] = arr[i];
        }

        public Matrix3d(Matrix3d m)
            : this(m.e)
        {
        }

        /// <summary>
        /// v1, v2 and v3 are the columns
        /// </summary>
        public Matrix3d(Vector3d v1, Vector3d v2, Vector3d v3)
        {
            for (int i = 0; i < 3; i++)
            {
                this[i, 0] = v1[i];
                this[i, 1] = v2[i];
                this[i, 2] = v3[i];
            }
        }
        #endregion

        public double this[int index]
        {
            get { return e[index]; }
            set { e[index] = value; }
        }

        public double this[int row, int column]
        {
            get { return e[row * 3 + column]; }
            set { e[row * 3 + column] = value; }
        }

        public static Matrix3d IdentityMatrix()
        {
            Matrix3d m = new Matrix3d();
            m[0, 0] = m[1, 1] = m[2, 2] = 1;
            return m;
        }

        public double Det()
        {
            return e[0] * (e[4] * e[8] - e[5] * e[7])
                - e[1] * (e[3] * e[8] - e[5] * e[6])
                + e[2] * (e[3] * e[7] - e[4] * e[6]);
        }

        /// <summary>
        /// adjugate over determinant; a singular matrix gives infinities or NaN
        /// </summary>
        public Matrix3d Inverse()
        {
            double det = Det();
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // cofactor of (c, r), from the rows and columns after c and r taken cyclically
                    int r1 = (c + 1) % 3, r2 = (c + 2) % 3, c1 = (r + 1) % 3, c2 = (r + 2) % 3;
                    m[r, c] = (this[r1, c1] * this[r2, c2] - this[r1, c2] * this[r2, c1]) / det;
                }
            }
            return m;
        }

        public Matrix3d Transpose()
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[c, r] = this[r, c];
            return m;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c];
            return m;
        }

        public static Vector3d operator *(Matrix3d m, Vector3d v)
        {
            return new Vector3d(
                m.e[0] * v.x + m.e[1] * v.y + m.e[2] * v.z,
                m.e[3] * v.x + m.e[4] * v.y + m.e[5] * v.z,
                m.e[6] * v.x + m.e[7] * v.y + m.e[8] * v.z);
        }
    }
}
