/*
 * Stand-in for MyCholmodSolver.CholmodSolver, a CHOLMOD wrapper that can't be had here: only the members
 * that CameraCalibrator calls. It solves the sparse least-squares problem A x = b through the normal
 * equations (AtA) x = At b, with the sparse Cholesky factorization of the CSparse package.
 */
using CSparse;
using CSparse.Double.Factorization;
using CSparse.Storage;

namespace MyCholmodSolver
{
    public unsafe class CholmodSolver
    {
        CoordinateStorage<double> entries;
        CompressedColumnStorage<double> A, AtA;
        SparseCholesky cholesky;
        double[] b;
        int finalpack;

        /// <summary>A is rows x cols, rows >= cols; its entries come through Add_Coef.</summary>
        public void InitializeMatrixA(int rows, int cols)
        {
            entries = new CoordinateStorage<double>(rows, cols, rows * cols);
        }

        public void Add_Coef(int row, int col, double value)
        {
            entries.At(row, col, value);
        }

        /// <summary>Builds the normal matrix AtA.</summary>
        public void InitializeSolver()
        {
            A = CompressedColumnStorage<double>.OfIndexed(entries);
            AtA = A.Transpose().Multiply(A);
        }

        /// <summary>CHOLMOD's final_pack option; the factor here is always packed.</summary>
        public void SetFinalPack(int value)
        {
            finalpack = value;
        }

        public void Factorize()
        {
            cholesky = SparseCholesky.Create(AtA, ColumnOrdering.MinimumDegreeAtPlusA);
        }

        /// <summary>Copies the rows x cols right-hand side at once: the caller pins it only for this call.</summary>
        public void InitializeMatrixB(double* values, int rows, int cols)
        {
            b = new double[rows * cols];
            for (int i = 0; i < b.Length; i++)
                b[i] = values[i];
        }

        /// <summary>Writes the least-squares solution, one value per column of A, to x.</summary>
        public void Linear_Solve(double* x, bool flag)
        {
            int rows = A.RowCount, cols = A.ColumnCount;
            var solution = new double[cols];
            for (int k = 0; k * rows < b.Length; k++)
            {
                var rhs = new double[cols];
                var column = new double[rows];
                System.Array.Copy(b, k * rows, column, 0, rows);
                A.TransposeMultiply(column, rhs);
                cholesky.Solve(rhs, solution);
                for (int i = 0; i < cols; i++)
                    x[k * cols + i] = solution[i];
            }
        }

        public void Release()
        {
            entries = null;
            A = AtA = null;
            cholesky = null;
            b = null;
        }
    }
}
