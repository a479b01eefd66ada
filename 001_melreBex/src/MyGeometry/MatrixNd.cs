/*
 * Stores a fixed-size dense matrix as one row-major double array. It can start zeroed, be copied
 * from a sparse matrix (directly or transposed), or be built from 3D vectors used as columns. All
 * element access goes through the indexer, and m and n never change after construction. Mul and
 * Transpose return new matrices, Multiply writes a matrix-vector product into a caller-supplied
 * buffer, and the To conversions copy the top-left block into small fixed-size types.
 */
using System;

namespace MyGeometry
{
    /// <summary>
    /// no size change possible
    /// </summary>
    public class MatrixNd
    {
        private int m;
        private int n;
        /// <summary>
        /// Row-major storage of m * n entries: entry (r, c) lives at r * n + c, so in a 2x3 matrix
        /// entry (1, 2) is e[5].
        /// </summary>
        private double[] e;

        #region Constructor

        public MatrixNd(int m, int n)
        {
            this.m = m;
            this.n = n;
            e = new double[m * n];
            for (int i = 0; i < m * n; i++)
            {
                e[i] = 0;
            }
        }

        /// <summary>
        /// local copy of SparseMatrix
        /// </summary>
        /// <param name="right"></param>
        public MatrixNd(SparseMatrix right)
            : this(right.RowSize, right.ColumnSize)
        {
            // idx is where the current row starts in e. It advances by n after each sparse row, so
            // rows fill in the order Rows yields them and element.j picks the column.
            int idx = 0;
            foreach (var row in right.Rows)
            {
                foreach (var element in row)
                {
                    e[idx + element.j] = element.value;
                }
                idx += n;
            }
        }

        /// <summary>
        /// transpose
        /// </summary>
        /// <param name="right"></param>
        /// <param name="transpose"></param>
        public MatrixNd(SparseMatrix right, bool transpose)
            : this(right.ColumnSize, right.RowSize)
        {
            // Each column of the source becomes a row here: n equals the source row count, and
            // element.i places each value within that row.
            int idx = 0;
            foreach (var row in right.Columns)
            {
                foreach (var element in row)
                {
                    e[idx + element.i] = element.value;
                }
                idx += n;
            }
        }

        /// <summary>
        /// Each vector becomes one column of a 3-row matrix, so two vectors give a 3x2 matrix with
        /// v[j][i] at row i, column j.
        /// </summary>
        public MatrixNd(Vector3d[] v)
        {
            m = 3;
            n = v.Length;
            e = new double[m * n];
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    this[i, j] = v[j][i];
                }
            }
        }
        #endregion

        /// <param name="row">row index</param>
        /// <param name="column">column index</param>
        /// <returns>value</returns>
        public double this[int row, int column]
        {
            get
            {
                return e[row * n + column];
            }
            set
            {
                e[row * n + column] = value;
            }

        }

        public int RowSize
        {
            get
            {
                return m;
            }
        }

        public int ColumnSize
        {
            get
            {
                return n;
            }
        }

        public void Multiply(double[] xIn, double[] xOut)
        {
            // Longer arrays are accepted; only the first n inputs are read and the first m outputs
            // written.
            if (xIn.Length < n || xOut.Length < m)
            {
                throw new ArgumentException();
            }
            // temp is the offset in e of the row being summed and moves by n for each output.
            int count = 0, temp = 0;
            while (count < m)
            {
                double sum = 0;
                for (int i = 0; i < n; i++)
                {
                    sum += e[temp + i] * xIn[i];
                }
                xOut[count] = sum;
                count++;
                temp += n;
            }
        }

        public MatrixNd Mul(MatrixNd right)
        {
            if (right.RowSize != this.ColumnSize)
            {
                throw new ArgumentException();
            }
            int nColumn = right.ColumnSize;
            // The new matrix starts zeroed, so the += below builds each dot product from zero.
            MatrixNd res = new MatrixNd(m, nColumn);
            for (int i = 0; i < m; i++)
            {
                for (int k = 0; k < nColumn; k++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        res[i, k] += this[i, j] * right[j, k];
                    }
                }
            }
            return res;
        }

        public MatrixNd Transpose()
        {
            MatrixNd res = new MatrixNd(n, m);
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    res[j, i] = this[i, j];
                }
            }
            return res;
        }

        /// <summary>
        /// Copies the top-left 3x3 block row by row into slots 0 to 8, so the matrix needs at least
        /// three rows and three columns.
        /// </summary>
        public Matrix3d ToMatrix3D()
        {
            Matrix3d res = new Matrix3d();
            res[0] = this[0, 0]; res[1] = this[0, 1]; res[2] = this[0, 2];
            res[3] = this[1, 0]; res[4] = this[1, 1]; res[5] = this[1, 2];
            res[6] = this[2, 0]; res[7] = this[2, 1]; res[8] = this[2, 2];
            return res;
        }

        public Matrix2d ToMatrix2D()
        {
            return new Matrix2d(this[0, 0], this[0, 1],
                this[1, 0], this[1, 1]);
        }
    }
}
