// Stands in for Emgu.CV: the work behind its image functions, written in C# after the OpenCV
// algorithms they name: line and circle rasterizing, bicubic weights, 3x3 inversion, symmetric
// eigen-decomposition and convex hulls (Util); Canny edges, progressive probabilistic Hough
// lines and border following (Segmentation).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV.Structure;

namespace Emgu.CV.Util
{
    internal static class Toolbox
    {
        /// <summary>
        /// Plots a segment clipped to an image of the given size: thickness 1 without
        /// anti-aliasing as an 8-connected Bresenham line, otherwise every pixel within half the
        /// thickness of the segment (round ends), anti-aliased ones with their coverage.
        /// </summary>
        internal static void Line(PointF p1, PointF p2, int thickness, bool antiAlias, Size size, Action<int, int, double> plot)
        {
            double r = Math.Max(thickness, 1) / 2.0;
            double x1 = p1.X, y1 = p1.Y, x2 = p2.X, y2 = p2.Y;
            if (!Clip(ref x1, ref y1, ref x2, ref y2, -r - 1, -r - 1, size.Width + r, size.Height + r))
                return;
            if (thickness <= 1 && !antiAlias)
            {
                int x = (int)Math.Round(x1), y = (int)Math.Round(y1), xe = (int)Math.Round(x2), ye = (int)Math.Round(y2);
                int dx = Math.Abs(xe - x), dy = -Math.Abs(ye - y), sx = x < xe ? 1 : -1, sy = y < ye ? 1 : -1, err = dx + dy;
                while (true)
                {
                    plot(x, y, 1);
                    if (x == xe && y == ye)
                        break;
                    int e2 = 2 * err;
                    if (e2 >= dy) { err += dy; x += sx; }
                    if (e2 <= dx) { err += dx; y += sy; }
                }
                return;
            }
            double vx = x2 - x1, vy = y2 - y1, len2 = vx * vx + vy * vy;
            int xmin = Math.Max(0, (int)Math.Floor(Math.Min(x1, x2) - r)), xmax = Math.Min(size.Width - 1, (int)Math.Ceiling(Math.Max(x1, x2) + r));
            int ymin = Math.Max(0, (int)Math.Floor(Math.Min(y1, y2) - r)), ymax = Math.Min(size.Height - 1, (int)Math.Ceiling(Math.Max(y1, y2) + r));
            for (int y = ymin; y <= ymax; y++)
                for (int x = xmin; x <= xmax; x++)
                {
                    double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - x1) * vx + (y - y1) * vy) / len2));
                    double ex = x - x1 - t * vx, ey = y - y1 - t * vy, d = Math.Sqrt(ex * ex + ey * ey);
                    double a = antiAlias ? Math.Min(1, r + 0.5 - d) : (d <= r ? 1 : 0);
                    if (a > 0)
                        plot(x, y, a);
                }
        }

        /// <summary>
        /// Liang-Barsky clipping of a segment to a rectangle; false when nothing of it is inside.
        /// </summary>
        static bool Clip(ref double x1, ref double y1, ref double x2, ref double y2, double xmin, double ymin, double xmax, double ymax)
        {
            double t0 = 0, t1 = 1, dx = x2 - x1, dy = y2 - y1;
            double[] p = { -dx, dx, -dy, dy }, q = { x1 - xmin, xmax - x1, y1 - ymin, ymax - y1 };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    if (q[i] < 0)
                        return false;
                }
                else if (p[i] < 0)
                    t0 = Math.Max(t0, q[i] / p[i]);
                else
                    t1 = Math.Min(t1, q[i] / p[i]);
            }
            if (t0 > t1)
                return false;
            x2 = x1 + t1 * dx; y2 = y1 + t1 * dy;
            x1 += t0 * dx; y1 += t0 * dy;
            return true;
        }

        /// <summary>
        /// Plots a circle: the pixels within half the thickness of the circle line, or the whole
        /// disc when thickness is below 0.
        /// </summary>
        internal static void Circle(Point c, int radius, int thickness, Size size, Action<int, int, double> plot)
        {
            double half = Math.Max(thickness, 1) / 2.0, outer = radius + half + 1;
            int xmin = Math.Max(0, (int)(c.X - outer)), xmax = Math.Min(size.Width - 1, (int)(c.X + outer));
            int ymin = Math.Max(0, (int)(c.Y - outer)), ymax = Math.Min(size.Height - 1, (int)(c.Y + outer));
            for (int y = ymin; y <= ymax; y++)
                for (int x = xmin; x <= xmax; x++)
                {
                    double d = Math.Sqrt((x - c.X) * (x - c.X) + (y - c.Y) * (y - c.Y));
                    if (thickness < 0 ? d <= radius : d >= radius - half && d < radius + half)
                        plot(x, y, 1);
                }
        }

        /// <summary>
        /// The weights of the four samples around a point at fraction f past the second one
        /// (bicubic convolution with a = -0.75).
        /// </summary>
        internal static void CubicWeights(double f, double[] w)
        {
            const double A = -0.75;
            w[0] = ((A * (f + 1) - 5 * A) * (f + 1) + 8 * A) * (f + 1) - 4 * A;
            w[1] = ((A + 2) * f - (A + 3)) * f * f + 1;
            w[2] = ((A + 2) * (1 - f) - (A + 3)) * (1 - f) * (1 - f) + 1;
            w[3] = 1 - w[0] - w[1] - w[2];
        }

        internal static double[,] Invert3(double[,] m)
        {
            double[,] r = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[j, i] = m[(i + 1) % 3, (j + 1) % 3] * m[(i + 2) % 3, (j + 2) % 3] - m[(i + 1) % 3, (j + 2) % 3] * m[(i + 2) % 3, (j + 1) % 3];
            double det = m[0, 0] * r[0, 0] + m[0, 1] * r[1, 0] + m[0, 2] * r[2, 0];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] /= det;
            return r;
        }

        /// <summary>
        /// Cyclic Jacobi eigen-decomposition of a symmetric matrix: the eigenvalues in descending
        /// order, and the eigenvectors (unit length) as the rows of vectors in the same order.
        /// </summary>
        internal static void SymmetricEigen(double[,] matrix, out double[] values, out double[,] vectors)
        {
            int n = matrix.GetLength(0);
            double[,] a = (double[,])matrix.Clone(), v = new double[n, n];
            double norm = 0;
            for (int i = 0; i < n; i++)
            {
                v[i, i] = 1;
                for (int j = 0; j < n; j++)
                    norm += a[i, j] * a[i, j];
            }
            for (int sweep = 0; sweep < 100; sweep++)
            {
                double off = 0;
                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                        off += a[p, q] * a[p, q];
                if (off <= 1e-30 * norm)
                    break;
                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                    {
                        if (a[p, q] == 0)
                            continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < n; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq;
                            v[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            int[] order = Enumerable.Range(0, n).OrderByDescending(i => a[i, i]).ToArray();
            values = new double[n];
            vectors = new double[n, n];
            for (int r = 0; r < n; r++)
            {
                values[r] = a[order[r], order[r]];
                for (int k = 0; k < n; k++)
                    vectors[r, k] = v[k, order[r]];
            }
        }

        /// <summary>
        /// The indices of the convex hull's corners (monotone chain; points inside an edge
        /// dropped), counter-clockwise with the y axis up, from the point of least x.
        /// </summary>
        internal static List<int> ConvexHull(PointF[] pts)
        {
            int[] idx = Enumerable.Range(0, pts.Length).OrderBy(i => pts[i].X).ThenBy(i => pts[i].Y).ToArray();
            if (idx.Length < 2)
                return idx.ToList();
            Func<int, int, int, double> cross = (o, a, b) =>
                (double)(pts[a].X - pts[o].X) * (pts[b].Y - pts[o].Y) - (double)(pts[a].Y - pts[o].Y) * (pts[b].X - pts[o].X);
            List<int> h = new List<int>();
            for (int k = 0; k < idx.Length; k++)
            {
                while (h.Count >= 2 && cross(h[h.Count - 2], h[h.Count - 1], idx[k]) <= 0)
                    h.RemoveAt(h.Count - 1);
                h.Add(idx[k]);
            }
            for (int k = idx.Length - 2, lower = h.Count + 1; k >= 0; k--)
            {
                while (h.Count >= lower && cross(h[h.Count - 2], h[h.Count - 1], idx[k]) <= 0)
                    h.RemoveAt(h.Count - 1);
                h.Add(idx[k]);
            }
            h.RemoveAt(h.Count - 1);
            return h;
        }
    }
}

namespace Emgu.CV.Segmentation
{
    internal static class Edges
    {
        // The 8 neighbours clockwise on screen (rows down), starting east: (row, col) steps.
        static readonly int[] DR = { 0, 1, 1, 1, 0, -1, -1, -1 };
        static readonly int[] DC = { 1, 1, 0, -1, -1, -1, 0, 1 };

        /// <summary>
        /// Canny edge detection on channel 0 of src into dst (255 on edges): 3x3 Sobel gradients
        /// (borders replicated), L1 magnitude, non-maximum suppression across the gradient
        /// direction, and hysteresis: pixels above high start edges, 8-connected pixels above
        /// low continue them.
        /// </summary>
        internal static void Canny(byte[,,] src, byte[,,] dst, double low, double high)
        {
            int rows = src.GetLength(0), cols = src.GetLength(1);
            Func<int, int, int> p = (i, j) => src[Math.Min(Math.Max(i, 0), rows - 1), Math.Min(Math.Max(j, 0), cols - 1), 0];
            int[,] gx = new int[rows, cols], gy = new int[rows, cols], mag = new int[rows + 2, cols + 2];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    gx[i, j] = p(i - 1, j + 1) + 2 * p(i, j + 1) + p(i + 1, j + 1) - p(i - 1, j - 1) - 2 * p(i, j - 1) - p(i + 1, j - 1);
                    gy[i, j] = p(i + 1, j - 1) + 2 * p(i + 1, j) + p(i + 1, j + 1) - p(i - 1, j - 1) - 2 * p(i - 1, j) - p(i - 1, j + 1);
                    mag[i + 1, j + 1] = Math.Abs(gx[i, j]) + Math.Abs(gy[i, j]);
                }
            const double TG22 = 0.4142135623730950488, TG67 = 2.4142135623730950488;
            int lo = (int)Math.Floor(low), hi = (int)Math.Floor(high);
            byte[,] state = new byte[rows, cols];
            Stack<Point> stack = new Stack<Point>();
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    int m = mag[i + 1, j + 1], ax = Math.Abs(gx[i, j]), ay = Math.Abs(gy[i, j]);
                    if (m <= lo)
                        continue;
                    bool max;
                    if (ay < ax * TG22)
                        max = m > mag[i + 1, j] && m >= mag[i + 1, j + 2];
                    else if (ay > ax * TG67)
                        max = m > mag[i, j + 1] && m >= mag[i + 2, j + 1];
                    else
                    {
                        int s = (gx[i, j] ^ gy[i, j]) < 0 ? -1 : 1;
                        max = m > mag[i, j + 1 - s] && m > mag[i + 2, j + 1 + s];
                    }
                    if (!max)
                        continue;
                    state[i, j] = (byte)(m > hi ? 2 : 1);
                    if (m > hi)
                        stack.Push(new Point(j, i));
                }
            while (stack.Count > 0)
            {
                Point q = stack.Pop();
                for (int d = 0; d < 8; d++)
                {
                    int i = q.Y + DR[d], j = q.X + DC[d];
                    if (i >= 0 && j >= 0 && i < rows && j < cols && state[i, j] == 1)
                    {
                        state[i, j] = 2;
                        stack.Push(new Point(j, i));
                    }
                }
            }
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    dst[i, j, 0] = (byte)(state[i, j] == 2 ? 255 : 0);
        }

        /// <summary>
        /// Progressive probabilistic Hough transform: visits the set pixels in a fixed pseudo-random
        /// order, votes for the lines through each one, and when a line reaches threshold votes
        /// walks along it both ways, bridging up to lineGap unset pixels; a run at least lineLength
        /// long in x or y becomes a segment, and its pixels are removed and their votes withdrawn.
        /// </summary>
        internal static LineSegment2D[] HoughLinesP(bool[,] set, double rho, double theta, int threshold, double lineLength, double lineGap)
        {
            int rows = set.GetLength(0), cols = set.GetLength(1);
            int numangle = (int)Math.Round(Math.PI / theta), numrho = (int)Math.Round(((cols + rows) * 2 + 1) / rho);
            double[] cos = new double[numangle], sin = new double[numangle];
            for (int n = 0; n < numangle; n++)
            {
                cos[n] = Math.Cos(n * theta) / rho;
                sin[n] = Math.Sin(n * theta) / rho;
            }
            int[,] acc = new int[numangle, numrho];
            bool[,] mask = (bool[,])set.Clone();
            List<Point> pts = new List<Point>();
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    if (set[i, j])
                        pts.Add(new Point(j, i));
            Action<int, int, int> vote = (x, y, delta) =>
            {
                for (int n = 0; n < numangle; n++)
                    acc[n, (int)Math.Round(x * cos[n] + y * sin[n]) + (numrho - 1) / 2] += delta;
            };
            const int shift = 16;
            Random rng = new Random(-1);
            List<LineSegment2D> lines = new List<LineSegment2D>();
            for (int count = pts.Count; count > 0; count--)
            {
                int idx = rng.Next(count);
                Point pt = pts[idx];
                pts[idx] = pts[count - 1];
                if (!mask[pt.Y, pt.X])
                    continue;
                int maxVal = threshold - 1, maxN = 0;
                for (int n = 0; n < numangle; n++)
                {
                    int v = ++acc[n, (int)Math.Round(pt.X * cos[n] + pt.Y * sin[n]) + (numrho - 1) / 2];
                    if (v > maxVal)
                    {
                        maxVal = v;
                        maxN = n;
                    }
                }
                if (maxVal < threshold)
                    continue;
                // the line's direction (-sin, cos); step 1 along its major axis, in fixed point
                // along the other
                double a = -sin[maxN], b = cos[maxN];
                bool xflag = Math.Abs(a) > Math.Abs(b);
                int x0 = pt.X, y0 = pt.Y, dx0, dy0;
                if (xflag)
                {
                    dx0 = a > 0 ? 1 : -1;
                    dy0 = (int)Math.Round(b * (1 << shift) / Math.Abs(a));
                    y0 = (y0 << shift) + (1 << (shift - 1));
                }
                else
                {
                    dy0 = b > 0 ? 1 : -1;
                    dx0 = (int)Math.Round(a * (1 << shift) / Math.Abs(b));
                    x0 = (x0 << shift) + (1 << (shift - 1));
                }
                Point[] end = { pt, pt };
                for (int k = 0; k < 2; k++)
                {
                    int gap = 0, dx = k == 0 ? dx0 : -dx0, dy = k == 0 ? dy0 : -dy0;
                    for (int x = x0, y = y0; ; x += dx, y += dy)
                    {
                        int j1 = xflag ? x : x >> shift, i1 = xflag ? y >> shift : y;
                        if (j1 < 0 || j1 >= cols || i1 < 0 || i1 >= rows)
                            break;
                        if (mask[i1, j1])
                        {
                            gap = 0;
                            end[k] = new Point(j1, i1);
                        }
                        else if (++gap > lineGap)
                            break;
                    }
                }
                bool good = Math.Abs(end[1].X - end[0].X) >= lineLength || Math.Abs(end[1].Y - end[0].Y) >= lineLength;
                for (int k = 0; k < 2; k++)
                {
                    int dx = k == 0 ? dx0 : -dx0, dy = k == 0 ? dy0 : -dy0;
                    for (int x = x0, y = y0; ; x += dx, y += dy)
                    {
                        int j1 = xflag ? x : x >> shift, i1 = xflag ? y >> shift : y;
                        if (mask[i1, j1])
                        {
                            if (good)
                                vote(j1, i1, -1);
                            mask[i1, j1] = false;
                        }
                        if (i1 == end[k].Y && j1 == end[k].X)
                            break;
                    }
                }
                if (good)
                    lines.Add(new LineSegment2D(end[0], end[1]));
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Border following (Suzuki and Abe) over the set pixels, with the image surrounded by
        /// unset ones: every outer and hole border as a closed chain of (x, y) points, keeping
        /// only the points where the chain turns.
        /// </summary>
        internal static List<Point[]> FindBorders(bool[,] set)
        {
            int rows = set.GetLength(0), cols = set.GetLength(1);
            int[,] f = new int[rows + 2, cols + 2];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    f[i + 1, j + 1] = set[i, j] ? 1 : 0;
            List<Point[]> borders = new List<Point[]>();
            int nbd = 1;
            for (int i = 1; i <= rows; i++)
                for (int j = 1; j <= cols; j++)
                {
                    int from;
                    if (f[i, j] == 1 && f[i, j - 1] == 0)
                        from = 4;   // outer border, entered from the west
                    else if (f[i, j] >= 1 && f[i, j + 1] == 0)
                        from = 0;   // hole border, entered from the east
                    else
                        continue;
                    borders.Add(Follow(f, i, j, from, ++nbd));
                }
            return borders;
        }

        static Point[] Follow(int[,] f, int i, int j, int from, int nbd)
        {
            List<Point> chain = new List<Point>();
            int d1 = -1;
            for (int k = 0; k < 8 && d1 < 0; k++)
                if (f[i + DR[(from + k) % 8], j + DC[(from + k) % 8]] != 0)
                    d1 = (from + k) % 8;
            if (d1 < 0)
            {
                f[i, j] = -nbd;
                return new Point[] { new Point(j - 1, i - 1) };
            }
            int i3 = i, j3 = j, back = d1;   // back: direction from (i3, j3) to the previous pixel
            while (true)
            {
                chain.Add(new Point(j3 - 1, i3 - 1));
                bool eastZero = false;
                int d = back;
                do
                {
                    d = (d + 7) % 8;   // counter-clockwise
                    if (d == 0 && f[i3, j3 + 1] == 0)
                        eastZero = true;
                }
                while (f[i3 + DR[d], j3 + DC[d]] == 0);
                if (eastZero)
                    f[i3, j3] = -nbd;
                else if (f[i3, j3] == 1)
                    f[i3, j3] = nbd;
                int i4 = i3 + DR[d], j4 = j3 + DC[d];
                if (i4 == i && j4 == j && i3 == i + DR[d1] && j3 == j + DC[d1])
                    break;
                i3 = i4;
                j3 = j4;
                back = (d + 4) % 8;
            }
            List<Point> turns = new List<Point>();
            for (int k = 0; k < chain.Count; k++)
            {
                Point a = chain[(k + chain.Count - 1) % chain.Count], b = chain[k], c = chain[(k + 1) % chain.Count];
                if (b.X - a.X != c.X - b.X || b.Y - a.Y != c.Y - b.Y)
                    turns.Add(b);
            }
            return (turns.Count > 0 ? turns : chain).ToArray();
        }
    }
}
