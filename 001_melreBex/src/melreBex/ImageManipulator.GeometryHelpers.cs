using System;
using System.Collections.Generic;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;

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

        /// <summary>
        /// both ends of l2 lie within 3 pixels of l1's line
        /// </summary>
        private bool IsColinear(LineSegment l1, LineSegment l2)
        {
            double da = Distance2Line(l2.u.pos, l1.u.pos, l1.v.pos);
            double db = Distance2Line(l2.v.pos, l1.u.pos, l1.v.pos);
            return da < 3 && db < 3;
        }

        /// <summary>
        /// the line (a, b, c), ax + by + c = 0 with a unit normal (a, b), nearest to the weighted points
        /// in the least squares sense, through their weighted centroid along their main direction
        /// </summary>
        private Vector3d LeastSquaresLineFitting(Vector2d[] pnts, double[] ws)
        {
            double sw = 0;
            Vector2d c = new Vector2d();
            for (int i = 0; i < pnts.Length; i++)
            {
                sw += ws[i];
                c += pnts[i] * ws[i];
            }
            c = c / sw;

            double sxx = 0, sxy = 0, syy = 0;
            for (int i = 0; i < pnts.Length; i++)
            {
                Vector2d d = pnts[i] - c;
                sxx += ws[i] * d.x * d.x;
                sxy += ws[i] * d.x * d.y;
                syy += ws[i] * d.y * d.y;
            }
            double angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            Vector2d n = new Vector2d(-Math.Sin(angle), Math.Cos(angle));
            return new Vector3d(n.x, n.y, -n.Dot(c));
        }

        /// <summary>
        /// the foot of the perpendicular from p on the line (a, b, c), ax + by + c = 0
        /// </summary>
        private Vector2d FindFootPrint(Vector2d p, Vector3d line)
        {
            double k = (line.x * p.x + line.y * p.y + line.z) / (line.x * line.x + line.y * line.y);
            return new Vector2d(p.x - k * line.x, p.y - k * line.y);
        }

        /// <summary>
        /// merge the colinear lines running to the same vanishing point into one, fitted to them all and
        /// spanning their ends
        /// </summary>
        private List<LineSegment> GroupLines(List<LineSegment> lines, Vector2d[] vps)
        {
            foreach (LineSegment l in lines)
                l.vanishingindex = FindVanishingIndex(l.u.pos, l.v.pos, vps);

            int n = lines.Count;
            bool[] markers = new bool[n];
            List<LineSegment> newlines = new List<LineSegment>();
            for (int i = 0; i < n; i++)
            {
                if (markers[i])
                    continue;

                List<LineSegment> group = new List<LineSegment>();
                group.Add(lines[i]);
                for (int j = i + 1; j < n; j++)
                {
                    if (markers[j] || lines[j].vanishingindex != lines[i].vanishingindex)
                        continue;
                    if (group.Exists(l => IsColinear(l, lines[j])))
                    {
                        markers[j] = true;
                        group.Add(lines[j]);
                    }
                }

                if (group.Count == 1)
                {
                    newlines.Add(lines[i]);
                    continue;
                }

                List<Vector2d> pnts = new List<Vector2d>();
                List<double> ws = new List<double>();
                foreach (LineSegment line in group)
                {
                    pnts.Add(line.u.pos);
                    pnts.Add(line.v.pos);
                    ws.Add(line.length);
                    ws.Add(line.length);
                }
                Vector3d bfl = LeastSquaresLineFitting(pnts.ToArray(), ws.ToArray());
                Vector2d dir = new Vector2d(-bfl.y, bfl.x);
                Vector2d[] feet = pnts.Select(p => FindFootPrint(p, bfl)).OrderBy(p => p.Dot(dir)).ToArray();
                newlines.Add(new LineSegment(new Point2(feet[0]), new Point2(feet[feet.Length - 1]), lines[i].vanishingindex));
            }
            return newlines;
        }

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

        /// <summary>
        /// suggest the box's slices along the lines, for AddUserSlice to take
        /// </summary>
        private void GetSlicesByLines(List<LineSegment> lines, PolyProxy box)
        {
            currquadslice = null;
            currsuggestslices.Clear();
            currsuggestslices.AddRange(GetSlicesFromLinesbyVisibility(lines, box));
        }

        /// <summary>
        /// for each line drawn on the box, the slice through it across the face it is seen on: the
        /// front-most face under its middle; the slice is made as CreateSuggestSlices makes it
        /// </summary>
        private List<Polygon> GetSlicesFromLinesbyVisibility(List<LineSegment> lines, PolyProxy box)
        {
            List<Polygon> slices = new List<Polygon>();
            GeneratePolygonIds();
            Polygon[] faces = box.polygons.ToArray();
            foreach (Polygon face in faces)
            {
                face.H = null;
                face.localframe = null;
            }

            foreach (LineSegment l in lines)
            {
                Vector2d mid = (l.u.pos + l.v.pos) / 2;
                int label = FindNewPixelLabel((int)mid.y, (int)mid.x, faces);
                if (label == 0)
                    continue;
                Polygon face = idpolys[label];

                // the slices run across the line, in the face
                Vector3d u3 = ProjectScreenPoint2PolyFace(l.u.pos, face);
                Vector3d v3 = ProjectScreenPoint2PolyFace(l.v.pos, face);
                Vector3d d = (v3 - u3).Cross(face.normal).Normalize();
                Polygon pa = null;
                Polygon pb = null;
                int sliceIdx = -1;
                if (Math.Abs(d.Dot(box.frame.x)) > 0.8)
                {
                    pa = box.polygons[2];
                    pb = box.polygons[4];
                    sliceIdx = 0;
                }
                else if (Math.Abs(d.Dot(box.frame.y)) > 0.8)
                {
                    pa = box.polygons[3];
                    pb = box.polygons[5];
                    sliceIdx = 1;
                }
                else if (Math.Abs(d.Dot(box.frame.z)) > 0.8)
                {
                    pa = box.polygons[0];
                    pb = box.polygons[1];
                    sliceIdx = 2;
                }
                if (sliceIdx == -1)
                    continue;

                Vector3d ab = pa.center.pos - pb.center.pos;
                double r = ((u3 + v3) / 2 - pb.center.pos).Dot(ab) / ab.Dot(ab);
                if (r <= 0 || r >= 1)
                    continue;

                slices.Add(GetSliceBetween(pa, pb, r, sliceIdx));
            }
            return slices;
        }

        /// <summary>
        /// the slice across a box between its end faces pa (at r = 1) and pb (at r = 0), with its image points
        /// </summary>
        private Polygon GetSliceBetween(Polygon pa, Polygon pb, double r, int sliceindex)
        {
            List<Point3> newpoint3 = new List<Point3>();
            List<Point2> newpoint2 = new List<Point2>();
            for (int i = 0; i < pa.points3.Count; i++)
            {
                Point3 p3 = new Point3(pa.points3[i].pos * r + (1 - r) * pb.points3[i].pos);
                newpoint3.Add(p3);
                newpoint2.Add(new Point2(cameracalibrator.ComputePointImgPos(p3.pos)));
            }

            Polygon s = new Polygon(newpoint2);
            s.points3 = newpoint3;
            s.sliceindex = sliceindex;
            s.sliceratio = r;
            s.ComputeCenter3();
            s.ComputeNormal();
            s.ComputeLinesegmentsP3();
            return s;
        }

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

        #region aligning
        /// <summary>
        /// proxies[0] is attached to proxies[1] (the host, after it): push it out of the host on the ground
        /// and turn it about the touching point so that its side lies along the host's (IntersectionHelper)
        /// </summary>
        private void AlignAttachingObjects(PolyProxy[] proxies)
        {
            PolyProxy proxy = proxies[0];
            Vector2d outpt;
            double rad;
            Vector2d outvec = IntersectionHelper.ComputeOutVector(proxy, proxies[1], out outpt, out rad);

            // the angle is measured for a footprint that turns counter-clockwise
            List<Point3> foot = proxy.polygons[0].points3;
            if ((foot[1].pos - foot[0].pos).Cross(foot[2].pos - foot[1].pos).z < 0)
                rad = -rad;
            Matrix4d T = Matrix4d.RotationMatrix(Vector3d.Zaxis, rad) * Matrix4d.TranslationMatrix(new Vector3d(outvec, 0));
            TruelyDeformProxy(proxy, T, new Vector3d(outpt, 0), 1);
            UpdateProxy2DInfo(proxy);
        }

        /// <summary>
        /// proxies[0] stands on proxies[1] (the host, after it): fitted on the ground, it is scaled about the
        /// camera, which keeps its image, until its bottom lies at the height of the host's top; the host
        /// then carries it among its on-objects
        /// </summary>
        private void AlignOnObjects(PolyProxy[] proxies)
        {
            PolyProxy proxy = proxies[0], host = proxies[1];
            Vector3d eye = cameracalibrator.GetCameraPos();
            double bottom = proxy.points3.Min(p => p.pos.z);
            double top = host.points3.Max(p => p.pos.z);
            double k = (top - eye.z) / (bottom - eye.z);
            TruelyDeformProxy(proxy, Matrix4d.ScalingMatrix(k, k, k), eye, 1);

            if (host.onobjects == null || !host.onobjects.Contains(proxy))
                host.AddOnObject(proxy);
        }

        private List<LineSegment> AlignPolygonLines2VPs(Polygon plg, Vector2d[] vps)
        {
            return AlignLineSegments2VPs(plg.linesegments, vps);
        }

        /// <summary>
        /// new lines, each turned about its middle to run to its vanishing point, its ends the feet of the old ones
        /// </summary>
        private List<LineSegment> AlignLineSegments2VPs(List<LineSegment> lines, Vector2d[] vps)
        {
            List<LineSegment> newlines = new List<LineSegment>();
            foreach (LineSegment l in lines)
            {
                int index = FindVanishingIndex(l.u.pos, l.v.pos, vps);
                Vector2d mid = (l.u.pos + l.v.pos) / 2;
                Vector3d line = new Vector3d(mid, 1).Cross(new Vector3d(vps[index], 1));
                newlines.Add(new LineSegment(new Point2(FindFootPrint(l.u.pos, line)), new Point2(FindFootPrint(l.v.pos, line)), index));
            }
            return newlines;
        }
        #endregion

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

        #region statics for FittingJointOptimizer
        /// <summary>
        /// the right-handed rotation Rz(a) Ry(b) Rx(c): about x by c first, then about y by b, then about z by a
        /// </summary>
        public static Matrix3d Angles2RotationRhs(double a, double b, double c)
        {
            Matrix4d R = Matrix4d.RotationMatrix(Vector3d.Zaxis, a) * Matrix4d.RotationMatrix(new Vector3d(0, 1, 0), b)
                * Matrix4d.RotationMatrix(new Vector3d(1, 0, 0), c);
            return R.ToMatrix3d();
        }

        /// <summary>
        /// places a box's points, given in its own frame: x = (angle about the up axis z, size along x, size
        /// along y, size along z, x, y on the ground). The reference box of FittingJointOptimizer,
        /// (0, w, d, 1, 0, 0), fixes the world: it stands at the origin along the axes and its height is the unit
        /// </summary>
        public static Matrix4d GetBoxParameterMat(double[] x)
        {
            return Matrix4d.TranslationMatrix(new Vector3d(x[4], x[5], 0)) * Matrix4d.RotationMatrix(Vector3d.Zaxis, x[0])
                * Matrix4d.ScalingMatrix(x[1], x[2], x[3]);
        }
        #endregion
    }
}
