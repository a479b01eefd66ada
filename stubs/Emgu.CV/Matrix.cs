// Stands in for Emgu.CV: Matrix<TDepth> over a managed array, CvInvoke's functions that melreBex
// calls (on the images and matrices their IntPtr handles name), MemStorage, Seq<T> and Contour<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Segmentation;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV
{
    public class Matrix<TDepth> : CvArray where TDepth : new()
    {
        static readonly Func<TDepth, double> get = Depth<TDepth>.ToDouble;
        static readonly Func<double, TDepth> set = Depth<TDepth>.FromDouble;

        readonly TDepth[,] data;

        /// <summary>
        /// A rows x cols matrix of zeros.
        /// </summary>
        public Matrix(int rows, int cols)
        {
            data = new TDepth[rows, cols];
        }

        /// <summary>
        /// A column vector holding a copy of the values.
        /// </summary>
        public Matrix(TDepth[] data) : this(data.Length, 1)
        {
            for (int i = 0; i < data.Length; i++)
                this.data[i, 0] = data[i];
        }

        /// <summary>
        /// A matrix holding a copy of the values.
        /// </summary>
        public Matrix(TDepth[,] data)
        {
            this.data = (TDepth[,])data.Clone();
        }

        internal int Rows { get { return data.GetLength(0); } }
        internal int Cols { get { return data.GetLength(1); } }

        public TDepth this[int row, int col]
        {
            get { return data[row, col]; }
            set { data[row, col] = value; }
        }

        public void SetZero()
        {
            Array.Clear(data, 0, data.Length);
        }

        public Matrix<TDepth> Transpose()
        {
            var res = new Matrix<TDepth>(Cols, Rows);
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                    res.data[j, i] = data[i, j];
            return res;
        }

        /// <summary>
        /// The matrix product this * mat.
        /// </summary>
        public Matrix<TDepth> Mul(Matrix<TDepth> mat)
        {
            if (Cols != mat.Rows)
                throw new ArgumentException("The matrices' sizes do not fit a product");
            var res = new Matrix<TDepth>(Rows, mat.Cols);
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < mat.Cols; j++)
                {
                    double s = 0;
                    for (int k = 0; k < Cols; k++)
                        s += get(data[i, k]) * get(mat.data[k, j]);
                    res.data[i, j] = set(s);
                }
            return res;
        }

        internal double[,] ToDoubles()
        {
            double[,] m = new double[Rows, Cols];
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                    m[i, j] = get(data[i, j]);
            return m;
        }

        /// <summary>
        /// Writes values in row-major order.
        /// </summary>
        internal void SetDoubles(double[,] m)
        {
            for (int i = 0; i < m.GetLength(0); i++)
                for (int j = 0; j < m.GetLength(1); j++)
                {
                    int n = i * m.GetLength(1) + j;
                    data[n / Cols, n % Cols] = set(m[i, j]);
                }
        }
    }

    public static class CvInvoke
    {
        /// <summary>
        /// Canny edges of an 8-bit gray image into another: 255 on edges, 0 elsewhere. The
        /// gradient is the 3x3 Sobel one, its magnitude |dx| + |dy|; the smaller threshold links
        /// edges, the larger starts them.
        /// </summary>
        public static void cvCanny(IntPtr image, IntPtr edges, double threshold1, double threshold2, int apertureSize)
        {
            if (apertureSize != 3)
                throw new NotSupportedException("Only the 3x3 Sobel aperture is supported");
            var src = CvArray.FromPtr<Image<Gray, byte>>(image);
            var dst = CvArray.FromPtr<Image<Gray, byte>>(edges);
            Edges.Canny(src.Data, dst.Data, Math.Min(threshold1, threshold2), Math.Max(threshold1, threshold2));
        }

        /// <summary>
        /// Eigenvalues and eigenvectors of a symmetric matrix: the values in descending order into
        /// evals, the vectors as the rows of evects in the same order. eps, lowindex and
        /// highindex are not used: all of them are computed to full precision.
        /// </summary>
        public static void cvEigenVV(IntPtr mat, IntPtr evects, IntPtr evals, double eps, int lowindex, int highindex)
        {
            double[] values;
            double[,] vectors;
            Toolbox.SymmetricEigen(CvArray.FromPtr<Matrix<double>>(mat).ToDoubles(), out values, out vectors);
            CvArray.FromPtr<Matrix<double>>(evects).SetDoubles(vectors);
            double[,] v = new double[1, values.Length];
            for (int i = 0; i < values.Length; i++)
                v[0, i] = values[i];
            CvArray.FromPtr<Matrix<double>>(evals).SetDoubles(v);
        }

        /// <summary>
        /// Draws a line on an image; CV_AA blends its edges by coverage. shift is the number of
        /// fractional bits in the points' coordinates.
        /// </summary>
        public static void cvLine(IntPtr img, Point pt1, Point pt2, MCvScalar color, int thickness, LINE_TYPE lineType, int shift)
        {
            float f = 1f / (1 << shift);
            CvArray.FromPtr<ILineTarget>(img).Line(new PointF(pt1.X * f, pt1.Y * f), new PointF(pt2.X * f, pt2.Y * f),
                color, thickness, lineType == LINE_TYPE.CV_AA);
        }
    }

    /// <summary>
    /// Where sequences live; managed memory needs no pool, so it only groups them.
    /// </summary>
    public class MemStorage : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>
    /// A sequence of elements (points: Point or PointF).
    /// </summary>
    public class Seq<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        readonly MemStorage storage;

        public Seq(MemStorage storage)
        {
            this.storage = storage;
        }

        public void Push(T data)
        {
            items.Add(data);
        }

        public void PushMulti(T[] data, BACK_OR_FRONT backOrFront)
        {
            items.AddRange(data);
        }

        public Seq<T> GetConvexHull(ORIENTATION orientation)
        {
            return GetConvexHull(orientation, storage);
        }

        /// <summary>
        /// The points of the convex hull, without points inside its edges, in the orientation
        /// taken with the y axis up.
        /// </summary>
        public Seq<T> GetConvexHull(ORIENTATION orientation, MemStorage stor)
        {
            PointF[] pts = items.ConvertAll(p => (object)p is Point ? (PointF)(Point)(object)p : (PointF)(object)p).ToArray();
            List<int> hull = Toolbox.ConvexHull(pts);
            if (orientation == ORIENTATION.CV_CLOCKWISE)
                hull.Reverse();
            var res = new Seq<T>(stor);
            foreach (int i in hull)
                res.items.Add(items[i]);
            return res;
        }

        public T[] ToArray()
        {
            return items.ToArray();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A closed chain of points, linked to the next contour of its level by HNext.
    /// </summary>
    public class Contour<T> : Seq<T>
    {
        public Contour(MemStorage storage) : base(storage) { }

        public Contour<T> HNext { get; internal set; }
    }
}
