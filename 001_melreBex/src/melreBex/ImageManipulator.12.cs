using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

namespace melreBex
{
    public partial class ImageManipulator
    {
        #region geometry helpers
        /// <summary>
        /// distance from p to the infinite line through u and v
        /// </summary>
        public static double Distance2Line(Vector2d p, Vector2d u, Vector2d v)
        {
            Vector2d d = v - u;
            return Math.Abs(d.x * (p.y - u.y) - d.y * (p.x - u.x)) / d.Length();
        }

        public static double Distance2LineSegment(Vector2d p, Vector2d u, Vector2d v)
        {
            double t;
            return Distance2LineSegment(p, u, v, out t);
        }

        /// <summary>
        /// distance from p to the segment uv; t is the parameter of p's foot on the line, u + t(v - u),
        /// not clamped, so it lies outside [0, 1] when the foot is beyond an end
        /// </summary>
        public static double Distance2LineSegment(Vector2d p, Vector2d u, Vector2d v, out double t)
        {
            Vector2d d = v - u;
            double len2 = d.Dot(d);
            t = len2 > 0 ? (p - u).Dot(d) / len2 : 0;
            double s = Math.Max(0, Math.Min(1, t));
            return (p - (u + d * s)).Length();
        }

        public static double Distance2LineSegment(Vector3d p, Vector3d u, Vector3d v, out double t)
        {
            Vector3d d = v - u;
            double len2 = d.Dot(d);
            t = len2 > 0 ? (p - u).Dot(d) / len2 : 0;
            double s = Math.Max(0, Math.Min(1, t));
            return (p - (u + d * s)).Length();
        }

        public static Vector2d FindLinesIntersectPoint(LineSegment l1, LineSegment l2)
        {
            return GetIntersectPoint(l1.u.pos, l1.v.pos, l2.u.pos, l2.v.pos);
        }

        /// <summary>
        /// intersection of the lines p1p2 and q1q2; (0, 0) when they are parallel
        /// </summary>
        public static Vector2d GetIntersectPoint(Vector2d p1, Vector2d p2, Vector2d q1, Vector2d q2)
        {
            Vector2d pt;
            IntersectionHelper.LinesIntersection(p1, p2, q1, q2, out pt);
            return pt;
        }

        private bool IsColinear(LineSegment l1, LineSegment l2) { throw new NotImplementedException(); }

        private Vector3d LeastSquaresLineFitting(Vector2d[] pnts, double[] ws) { throw new NotImplementedException(); }

        private Vector2d FindFootPrint(Vector2d p, Vector3d line) { throw new NotImplementedException(); }

        private List<LineSegment> GroupLines(List<LineSegment> lines, Vector2d[] vps) { throw new NotImplementedException(); }

        /// <summary>
        /// the axis aligned quad around the points: points[0] is the smallest corner, points[2] the largest
        /// </summary>
        private Quad GetPointsEnclosingQuad(List<Point2> points)
        {
            double minx = double.MaxValue, miny = double.MaxValue;
            double maxx = double.MinValue, maxy = double.MinValue;
            foreach (Point2 p in points)
            {
                minx = Math.Min(minx, p.pos.x);
                miny = Math.Min(miny, p.pos.y);
                maxx = Math.Max(maxx, p.pos.x);
                maxy = Math.Max(maxy, p.pos.y);
            }
            return new Quad(new Vector2d(minx, miny), new Vector2d(maxx, miny), new Vector2d(maxx, maxy), new Vector2d(minx, maxy));
        }

        private int FindVanishingIndex(Vector2d u, Vector2d v, Vector2d[] vps)
        {
            int index;
            double dist;
            FindVanishingIndex(u, v, vps, out index, out dist);
            return index;
        }

        /// <summary>
        /// the vanishing point the segment uv points to: dist is 1 - |cos| of the angle between the segment
        /// and the direction from its middle to that vanishing point, 0 when it points exactly there
        /// </summary>
        private void FindVanishingIndex(Vector2d u, Vector2d v, Vector2d[] vps, out int index, out double dist)
        {
            index = -1;
            dist = double.MaxValue;
            Vector2d dir = (v - u).Normalize();
            Vector2d mid = (u + v) / 2;
            for (int i = 0; i < vps.Length; i++)
            {
                double d = 1 - Math.Abs(dir.Dot((vps[i] - mid).Normalize()));
                if (d < dist)
                {
                    dist = d;
                    index = i;
                }
            }
        }

        private void GetSlicesByLines(List<LineSegment> lines, PolyProxy box) { throw new NotImplementedException(); }

        private List<Polygon> GetSlicesFromLinesbyVisibility(List<LineSegment> lines, PolyProxy box) { throw new NotImplementedException(); }

        /// <summary>
        /// the colour at (x, y) of the photo, bilinear between its four pixels; img is the photo as
        /// ExtendImage extends it, so the photo's pixel (x, y) is img's (x + 1, y + 1)
        /// </summary>
        private Bgr InterpolatePixelVectorBilinear(double x, double y, Image<Bgr, byte> img)
        {
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            Bgr c00 = img[y0 + 1, x0 + 1], c01 = img[y0 + 1, x0 + 2];
            Bgr c10 = img[y0 + 2, x0 + 1], c11 = img[y0 + 2, x0 + 2];
            double w00 = (1 - fx) * (1 - fy), w01 = fx * (1 - fy), w10 = (1 - fx) * fy, w11 = fx * fy;
            return new Bgr(w00 * c00.Blue + w01 * c01.Blue + w10 * c10.Blue + w11 * c11.Blue,
                w00 * c00.Green + w01 * c01.Green + w10 * c10.Green + w11 * c11.Green,
                w00 * c00.Red + w01 * c01.Red + w10 * c10.Red + w11 * c11.Red);
        }
        #endregion

        private void AlignAttachingObjects(PolyProxy[] proxies) { throw new NotImplementedException(); }

        private void AlignOnObjects(PolyProxy[] proxies) { throw new NotImplementedException(); }

        private List<LineSegment> AlignPolygonLines2VPs(Polygon plg, Vector2d[] vps) { throw new NotImplementedException(); }

        private List<LineSegment> AlignLineSegments2VPs(List<LineSegment> lines, Vector2d[] vps) { throw new NotImplementedException(); }

        #region polygon labels
        /// <summary>
        /// each pixel's label is the id of the front-most polygon over it (GeneratePolygonIds), 0 where there is none
        /// </summary>
        private int[,] CalculateLabelmap()
        {
            GeneratePolygonIds();
            Polygon[] polygons = idpolys.Values.ToArray();
            foreach (Polygon poly in polygons)
            {
                poly.H = null;
                poly.localframe = null;
            }

            int[,] labelmap = new int[imgheight, imgwidth];
            for (int i = 0; i < imgheight; i++)
            {
                for (int j = 0; j < imgwidth; j++)
                {
                    labelmap[i, j] = FindNewPixelLabel(i, j, polygons);
                }
            }
            return labelmap;
        }

        /// <summary>
        /// the id of the front-most of the polygons over the pixel, 0 if none covers it
        /// </summary>
        private int FindNewPixelLabel(int row, int col, Polygon[] polygons)
        {
            Vector2d pixelpos = new Vector2d(col, row);
            double mindepth = double.MaxValue;
            int label = 0;
            foreach (Polygon poly in polygons)
            {
                if (!Shape2D.PointInPoly(pixelpos, poly))
                    continue;
                double depth = GLUProject(ProjectScreenPoint2PolyFace(pixelpos, poly)).z;
                if (depth < mindepth)
                {
                    mindepth = depth;
                    label = polyids[poly];
                }
            }
            return label;
        }

        /// <summary>
        /// number the polygons of the room box and of every proxy from 1 on, in polyids and idpolys
        /// </summary>
        private void GeneratePolygonIds()
        {
            polyids.Clear();
            idpolys.Clear();
            List<PolyProxy> boxes = new List<PolyProxy>();
            if (roomlayout != null)
                boxes.Add(roomlayout.box);
            boxes.AddRange(polyproxies);

            int id = 1;
            foreach (PolyProxy box in boxes)
            {
                foreach (Polygon poly in box.polygons)
                {
                    polyids[poly] = id;
                    idpolys[id] = poly;
                    id++;
                }
            }
        }
        #endregion

        public static Matrix3d Angles2RotationRhs(double a, double b, double c) { throw new NotImplementedException(); }

        public static Matrix4d GetBoxParameterMat(double[] x) { throw new NotImplementedException(); }
    }
}
