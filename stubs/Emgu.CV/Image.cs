// Stands in for Emgu.CV: Image<TColor, TDepth> over a managed TDepth[rows, cols, channels] array
// (channels in the colour type's order: blue, green, red for Bgr), read from and written to files
// through System.Drawing; CvArray, the base that hands out the IntPtr handles CvInvoke takes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Segmentation;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV
{
    /// <summary>
    /// An image that a viewer can show and save.
    /// </summary>
    public interface IImage : IDisposable
    {
        /// <summary>A new bitmap of the pixels.</summary>
        Bitmap Bitmap { get; }
        Size Size { get; }
        void Save(string fileName);
    }

    /// <summary>
    /// Base of images and matrices. Ptr is a handle that CvInvoke maps back to the object through
    /// a table; Dispose drops the handle.
    /// </summary>
    public abstract class CvArray : IDisposable
    {
        static readonly Dictionary<IntPtr, WeakReference> handles = new Dictionary<IntPtr, WeakReference>();
        static long lastHandle;
        IntPtr ptr;

        public IntPtr Ptr
        {
            get
            {
                lock (handles)
                {
                    if (ptr == IntPtr.Zero)
                    {
                        ptr = new IntPtr(++lastHandle);
                        handles[ptr] = new WeakReference(this);
                    }
                    return ptr;
                }
            }
        }

        public static implicit operator IntPtr(CvArray array)
        {
            return array == null ? IntPtr.Zero : array.Ptr;
        }

        internal static T FromPtr<T>(IntPtr ptr) where T : class
        {
            WeakReference r;
            lock (handles)
                handles.TryGetValue(ptr, out r);
            T obj = r == null ? null : r.Target as T;
            if (obj == null)
                throw new ArgumentException("The pointer is no handle of a live " + typeof(T).Name);
            return obj;
        }

        public virtual void Dispose()
        {
            lock (handles)
            {
                if (ptr != IntPtr.Zero)
                    handles.Remove(ptr);
                ptr = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Reads and writes values of a depth type as doubles; writing to byte rounds (half to even)
    /// and saturates to 0..255.
    /// </summary>
    internal static class Depth<T>
    {
        internal static readonly Func<T, double> ToDouble;
        internal static readonly Func<double, T> FromDouble;

        static Depth()
        {
            if (typeof(T) == typeof(byte))
            {
                ToDouble = (Func<T, double>)(object)(Func<byte, double>)(v => v);
                FromDouble = (Func<double, T>)(object)(Func<double, byte>)(v => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)Math.Round(v));
            }
            else if (typeof(T) == typeof(double))
            {
                ToDouble = (Func<T, double>)(object)(Func<double, double>)(v => v);
                FromDouble = (Func<double, T>)(object)(Func<double, double>)(v => v);
            }
            else
            {
                ToDouble = v => System.Convert.ToDouble(v);
                FromDouble = v => (T)System.Convert.ChangeType(v, typeof(T));
            }
        }
    }

    /// <summary>
    /// The drawing that CvInvoke.cvLine does on an image it knows only by handle.
    /// </summary>
    internal interface ILineTarget
    {
        void Line(PointF p1, PointF p2, MCvScalar color, int thickness, bool antiAlias);
    }

    /// <summary>
    /// An image of rows x cols pixels of TColor, each channel a TDepth. The indexer is [row, col].
    /// </summary>
    public class Image<TColor, TDepth> : CvArray, IImage, ILineTarget
        where TColor : struct, IColor
        where TDepth : new()
    {
        static readonly int channels = new TColor().Dimension;
        static readonly Func<TDepth, double> get = Depth<TDepth>.ToDouble;
        static readonly Func<double, TDepth> set = Depth<TDepth>.FromDouble;

        readonly TDepth[,,] data;
        Rectangle roi;

        /// <summary>
        /// A width x height image with all channels 0.
        /// </summary>
        public Image(int width, int height)
        {
            data = new TDepth[height, width, channels];
        }

        public Image(Size size) : this(size.Width, size.Height) { }

        /// <summary>
        /// Reads a file that System.Drawing reads (bmp, png, jpg, gif, tif) and converts its
        /// pixels to TColor and TDepth; throws if the file cannot be read.
        /// </summary>
        public Image(string fileName)
        {
            using (Bitmap bmp = new Bitmap(fileName))
            {
                data = new TDepth[bmp.Height, bmp.Width, channels];
                BitmapData bd = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] row = new byte[bmp.Width * 4];
                double[] bgra = new double[4], pixel = new double[channels];
                for (int i = 0; i < bmp.Height; i++)
                {
                    Marshal.Copy(bd.Scan0 + i * bd.Stride, row, 0, row.Length);
                    for (int j = 0; j < bmp.Width; j++)
                    {
                        for (int k = 0; k < 4; k++)
                            bgra[k] = row[j * 4 + k];
                        ConvertPixel(bgra, pixel);
                        for (int k = 0; k < channels; k++)
                            data[i, j, k] = set(pixel[k]);
                    }
                }
                bmp.UnlockBits(bd);
            }
        }

        /// <summary>
        /// The pixels, [row, col, channel].
        /// </summary>
        public TDepth[,,] Data { get { return data; } }

        public int Rows { get { return data.GetLength(0); } }
        public int Cols { get { return data.GetLength(1); } }
        public int Height { get { return Rows; } }
        public int Width { get { return Cols; } }
        public Size Size { get { return new Size(Cols, Rows); } }

        /// <summary>
        /// The region that Copy() reads and CopyTo writes into; Rectangle.Empty means the whole
        /// image.
        /// </summary>
        public Rectangle ROI
        {
            get { return roi.IsEmpty ? new Rectangle(Point.Empty, Size) : roi; }
            set { roi = value; }
        }

        public TColor this[int row, int col]
        {
            get
            {
                double[] v = new double[4];
                for (int k = 0; k < channels; k++)
                    v[k] = get(data[row, col, k]);
                TColor c = new TColor();
                c.MCvScalar = new MCvScalar(v[0], v[1], v[2], v[3]);
                return c;
            }
            set
            {
                double[] v = Channels(value.MCvScalar);
                for (int k = 0; k < channels; k++)
                    data[row, col, k] = set(v[k]);
            }
        }

        static double[] Channels(MCvScalar s)
        {
            return new double[] { s.v0, s.v1, s.v2, s.v3 };
        }

        /// <summary>
        /// Converts one pixel from the channels of another colour type (gray, bgr or bgra) to
        /// TColor's: gray = 0.114 B + 0.587 G + 0.299 R, gray to colour repeats the value, and an
        /// added alpha is 255.
        /// </summary>
        static void ConvertPixel(double[] src, double[] dst)
        {
            int n = src.Length;
            if (channels == 1)
                dst[0] = n == 1 ? src[0] : 0.114 * src[0] + 0.587 * src[1] + 0.299 * src[2];
            else
            {
                for (int k = 0; k < 3; k++)
                    dst[k] = n == 1 ? src[0] : src[k];
                if (channels == 4)
                    dst[3] = n == 4 ? src[3] : 255;
            }
        }

        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct, IColor
            where TOtherDepth : new()
        {
            var res = new Image<TOtherColor, TOtherDepth>(Width, Height);
            res.ConvertFrom(data, get);
            return res;
        }

        void ConvertFrom<TSrc>(TSrc[,,] src, Func<TSrc, double> read)
        {
            int n = src.GetLength(2);
            double[] s = new double[n], d = new double[channels];
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                {
                    for (int k = 0; k < n; k++)
                        s[k] = read(src[i, j, k]);
                    ConvertPixel(s, d);
                    for (int k = 0; k < channels; k++)
                        data[i, j, k] = set(d[k]);
                }
        }

        /// <summary>
        /// A copy of the ROI.
        /// </summary>
        public Image<TColor, TDepth> Copy()
        {
            Rectangle r = ROI;
            var res = new Image<TColor, TDepth>(r.Width, r.Height);
            for (int i = 0; i < r.Height; i++)
                for (int j = 0; j < r.Width; j++)
                    for (int k = 0; k < channels; k++)
                        res.data[i, j, k] = data[i + r.Y, j + r.X, k];
            return res;
        }

        /// <summary>
        /// A new image with this image's pixels where the mask is not 0, and 0 elsewhere.
        /// </summary>
        public Image<TColor, TDepth> Copy(Image<Gray, byte> mask)
        {
            var res = CopyBlank();
            Copy(res, mask);
            return res;
        }

        /// <summary>
        /// Copies the pixels where the mask is not 0 into dest; dest keeps its other pixels.
        /// </summary>
        public void Copy(Image<TColor, TDepth> dest, Image<Gray, byte> mask)
        {
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                    if (mask.Data[i, j, 0] != 0)
                        for (int k = 0; k < channels; k++)
                            dest.data[i, j, k] = data[i, j, k];
        }

        /// <summary>
        /// Copies the ROI of this image into the ROI of dest, which must have the same size.
        /// </summary>
        public void CopyTo(Image<TColor, TDepth> dest)
        {
            Rectangle s = ROI, d = dest.ROI;
            if (s.Size != d.Size)
                throw new ArgumentException("The destination's ROI differs in size from the source's");
            for (int i = 0; i < s.Height; i++)
                for (int j = 0; j < s.Width; j++)
                    for (int k = 0; k < channels; k++)
                        dest.data[i + d.Y, j + d.X, k] = data[i + s.Y, j + s.X, k];
        }

        /// <summary>
        /// A new image of the same size with all channels 0.
        /// </summary>
        public Image<TColor, TDepth> CopyBlank()
        {
            return new Image<TColor, TDepth>(Width, Height);
        }

        public void SetZero()
        {
            Array.Clear(data, 0, data.Length);
        }

        public void SetValue(double value)
        {
            SetValue(value, null);
        }

        /// <summary>
        /// Sets every channel of the pixels where the mask is not 0 (all pixels without a mask).
        /// </summary>
        public void SetValue(double value, Image<Gray, byte> mask)
        {
            TDepth v = set(value);
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                    if (mask == null || mask.Data[i, j, 0] != 0)
                        for (int k = 0; k < channels; k++)
                            data[i, j, k] = v;
        }

        Image<TColor, TDepth> Combine(Image<TColor, TDepth> other, Func<double, double, double> op)
        {
            var res = CopyBlank();
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                    for (int k = 0; k < channels; k++)
                        res.data[i, j, k] = set(op(get(data[i, j, k]), other == null ? 0 : get(other.data[i, j, k])));
            return res;
        }

        /// <summary>
        /// The element-wise product.
        /// </summary>
        public Image<TColor, TDepth> Mul(Image<TColor, TDepth> img)
        {
            return Combine(img, (a, b) => a * b);
        }

        public static Image<TColor, TDepth> operator *(Image<TColor, TDepth> img, double scale)
        {
            return img.Combine(null, (a, b) => a * scale);
        }

        public static Image<TColor, TDepth> operator +(Image<TColor, TDepth> img1, Image<TColor, TDepth> img2)
        {
            return img1.Combine(img2, (a, b) => a + b);
        }

        /// <summary>
        /// Blends colour into the pixel by the coverage a (1 paints it); points outside are skipped.
        /// </summary>
        void Plot(int x, int y, double[] color, double a)
        {
            if (x < 0 || y < 0 || x >= Cols || y >= Rows)
                return;
            for (int k = 0; k < channels; k++)
                data[y, x, k] = a >= 1 ? set(color[k]) : set(get(data[y, x, k]) * (1 - a) + color[k] * a);
        }

        void ILineTarget.Line(PointF p1, PointF p2, MCvScalar color, int thickness, bool antiAlias)
        {
            double[] c = Channels(color);
            Toolbox.Line(p1, p2, thickness, antiAlias, Size, (x, y, a) => Plot(x, y, c, a));
        }

        /// <summary>
        /// Draws the segment thickness pixels wide with round ends.
        /// </summary>
        public void Draw(LineSegment2D line, TColor color, int thickness)
        {
            ((ILineTarget)this).Line(line.P1, line.P2, color.MCvScalar, thickness, false);
        }

        /// <summary>
        /// Draws the circle (centre and radius rounded) thickness pixels wide, filled when
        /// thickness is below 0.
        /// </summary>
        public void Draw(CircleF circle, TColor color, int thickness)
        {
            double[] c = Channels(color.MCvScalar);
            Point center = Point.Round(circle.Center);
            Toolbox.Circle(center, (int)Math.Round(circle.Radius), thickness, Size, (x, y, a) => Plot(x, y, c, a));
        }

        /// <summary>
        /// Draws the segments between consecutive points, and from the last back to the first
        /// when isClosed.
        /// </summary>
        public void DrawPolyline(Point[] pts, bool isClosed, TColor color, int thickness)
        {
            for (int i = 0; i + 1 < pts.Length; i++)
                Draw(new LineSegment2D(pts[i], pts[i + 1]), color, thickness);
            if (isClosed && pts.Length > 2)
                Draw(new LineSegment2D(pts[pts.Length - 1], pts[0]), color, thickness);
        }

        public Image<TColor, TDepth> WarpPerspective<TMapDepth>(Matrix<TMapDepth> mapMatrix, INTER interpolationType, WARP warpType, TColor backgroundColor)
            where TMapDepth : new()
        {
            return WarpPerspective(mapMatrix, Width, Height, interpolationType, warpType, backgroundColor);
        }

        /// <summary>
        /// A new width x height image warped by the 3x3 matrix with bicubic interpolation. With
        /// CV_WARP_INVERSE_MAP the matrix maps each destination (x, y) to its source position,
        /// otherwise source to destination. Destination pixels whose source lies outside this
        /// image keep 0, since the outliers are not filled with backgroundColor.
        /// </summary>
        public Image<TColor, TDepth> WarpPerspective<TMapDepth>(Matrix<TMapDepth> mapMatrix, int width, int height, INTER interpolationType, WARP warpType, TColor backgroundColor)
            where TMapDepth : new()
        {
            double[,] m = mapMatrix.ToDoubles();
            if ((warpType & WARP.CV_WARP_INVERSE_MAP) == 0)
                m = Toolbox.Invert3(m);
            var res = new Image<TColor, TDepth>(width, height);
            double[] wx = new double[4], wy = new double[4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    double w = m[2, 0] * x + m[2, 1] * y + m[2, 2];
                    double sx = (m[0, 0] * x + m[0, 1] * y + m[0, 2]) / w;
                    double sy = (m[1, 0] * x + m[1, 1] * y + m[1, 2]) / w;
                    if (!(sx >= 0 && sy >= 0 && sx <= Cols - 1 && sy <= Rows - 1))
                        continue;
                    int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                    Toolbox.CubicWeights(sx - x0, wx);
                    Toolbox.CubicWeights(sy - y0, wy);
                    for (int k = 0; k < channels; k++)
                    {
                        double v = 0;
                        for (int a = 0; a < 4; a++)
                        {
                            int r = Math.Min(Math.Max(y0 - 1 + a, 0), Rows - 1);
                            for (int b = 0; b < 4; b++)
                                v += wy[a] * wx[b] * get(data[r, Math.Min(Math.Max(x0 - 1 + b, 0), Cols - 1), k]);
                        }
                        res.data[y, x, k] = set(v);
                    }
                }
            return res;
        }

        bool[,] NonZero(int channel)
        {
            bool[,] mask = new bool[Rows, Cols];
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                    mask[i, j] = get(data[i, j, channel]) != 0;
            return mask;
        }

        /// <summary>
        /// The borders of the non-zero regions (outer borders and holes, no hierarchy), each a
        /// closed chain keeping only the points where its direction changes; the first contour of
        /// the HNext list, or null when the image is all 0. The image is not changed.
        /// </summary>
        public Contour<Point> FindContours()
        {
            MemStorage storage = new MemStorage();
            Contour<Point> first = null, last = null;
            foreach (Point[] border in Edges.FindBorders(NonZero(0)))
            {
                var c = new Contour<Point>(storage);
                c.PushMulti(border, BACK_OR_FRONT.BACK);
                if (last == null)
                    first = c;
                else
                    last.HNext = c;
                last = c;
            }
            return first;
        }

        /// <summary>
        /// Probabilistic Hough transform of the non-zero pixels, per channel: segments of at
        /// least minLineWidth pixels, bridging gaps up to gap pixels, found where a line has
        /// threshold votes at distance resolution rho and angle resolution theta.
        /// </summary>
        public LineSegment2D[][] HoughLinesBinary(double rhoResolution, double thetaResolution, int threshold, double minLineWidth, double gapBetweenLines)
        {
            LineSegment2D[][] res = new LineSegment2D[channels][];
            for (int k = 0; k < channels; k++)
                res[k] = Edges.HoughLinesP(NonZero(k), rhoResolution, thetaResolution, threshold, minLineWidth, gapBetweenLines);
            return res;
        }

        /// <summary>
        /// A new 32-bit bitmap of the pixels (alpha 255 unless TColor has alpha); Mono draws
        /// 24-bit bitmaps on no window.
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                Bitmap bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
                BitmapData bd = bmp.LockBits(new Rectangle(Point.Empty, Size), ImageLockMode.WriteOnly, bmp.PixelFormat);
                byte[] row = new byte[Width * 4];
                for (int i = 0; i < Height; i++)
                {
                    for (int j = 0; j < Width; j++)
                        for (int k = 0; k < 4; k++)
                            row[j * 4 + k] = k == 3 && channels < 4 ? (byte)255 : Depth<byte>.FromDouble(get(data[i, j, channels == 1 ? 0 : k]));
                    Marshal.Copy(row, 0, bd.Scan0 + i * bd.Stride, row.Length);
                }
                bmp.UnlockBits(bd);
                return bmp;
            }
        }

        /// <summary>
        /// Writes the image in the format that the file's extension names (png when unknown).
        /// </summary>
        public void Save(string fileName)
        {
            ImageFormat format;
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": format = ImageFormat.Jpeg; break;
                case ".bmp": format = ImageFormat.Bmp; break;
                case ".gif": format = ImageFormat.Gif; break;
                case ".tif": case ".tiff": format = ImageFormat.Tiff; break;
                default: format = ImageFormat.Png; break;
            }
            using (Bitmap bmp = Bitmap)
                bmp.Save(fileName, format);
        }
    }
}
