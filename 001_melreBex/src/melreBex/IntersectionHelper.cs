/*
 * Provides 2D and 3D intersection tests built on homogeneous coordinates. The line through two
 * points is the cross product of their (x, y, 1) lifts, two lines meet at the cross product of
 * those lines, and a zero z component means they are parallel. Segment tests project the crossing
 * onto the segment's unit direction and accept it in [0, length]. Polygon tests combine
 * Shape2D.PointInPoly with edge-pair checks. The ComputeOutVector methods cast rays from polygon
 * vertices and shift the whole polygon until it clears, or fits inside, the other polygon. The 3D
 * method intersects two planes and clips that line inside each polygon's local frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace melreBex
{
    public class IntersectionHelper
    {
        public static bool IsSegmentIntersect(MyGeometry.Vector2d p1, MyGeometry.Vector2d p2, MyGeometry.Vector2d p3, MyGeometry.Vector2d p4)
        {
            MyGeometry.Vector3d l1 = new MyGeometry.Vector3d(p1, 1.0);
            MyGeometry.Vector3d l2 = new MyGeometry.Vector3d(p2, 1.0);
            MyGeometry.Vector3d l3 = new MyGeometry.Vector3d(p3, 1.0);
            MyGeometry.Vector3d l4 = new MyGeometry.Vector3d(p4, 1.0);
            // For example, p1=(0,0), p2=(2,0), p3=(1,-1), p4=(1,1) gives lines (0,2,0) and
            // (-2,0,2), which cross at (4,0,4), normalized to (1,0).
            MyGeometry.Vector3d inter = (l1.Cross(l2)).Cross(l3.Cross(l4));
            // Parallel lines, including collinear overlapping ones, have z exactly 0 and are
            // reported as not intersecting.
            if (inter.z == 0)
                return false;
            MyGeometry.Vector2d interpt = inter.HomogenousNormalize().ToVector2d();

            // Because interpt lies on both lines, each projection is its distance along that
            // segment from its start. In the example above both ratios are 1, inside [0,2], so the
            // method returns true.
            double ratio1 = (interpt - p1).Dot((p2 - p1).Normalize());
            double ratio2 = (interpt - p3).Dot((p4 - p3).Normalize());

            if (ratio1 < 0 || ratio1 > (p2 - p1).Length())
                return false;

            if (ratio2 < 0 || ratio2 > (p4 - p3).Length())
                return false;

            return true;
        }

        public static bool IsPolygonIntersect(MyGeometry.Vector2d[] pts1, MyGeometry.Vector2d[] pts2)
        {
            foreach (var p in pts1)
            {
                // Vertex containment is checked in both directions first. This catches one polygon
                // lying wholly inside the other, where no edges cross.
                if (Shape2D.PointInPoly(p, pts2))
                {
                    return true;
                }
            }

            foreach (var p in pts2)
            {
                if (Shape2D.PointInPoly(p, pts1))
                {
                    return true;
                }
            }

            for (int i = 0; i < pts1.Length; i++)
            {
                for (int j = 0; j < pts2.Length; j++)
                {
                    // Every edge pair is tested; the modulo closes each polygon by joining its
                    // last vertex back to its first.
                    if (IsSegmentIntersect(pts1[i], pts1[(i + 1) % pts1.Length], pts2[j], pts2[(j + 1) % pts2.Length]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tests only the vertices of pts1 against pts2; no edge test follows. An empty pts1
        /// returns true.
        /// </summary>
        public static bool IsPolygonInside(MyGeometry.Vector2d[] pts1, MyGeometry.Vector2d[] pts2)
        {
            foreach (var p in pts1)
            {
                if (!Shape2D.PointInPoly(p, pts2))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only sp1–sp2 is bounded; lp1–lp2 is treated as an infinite line. interpt is still set
        /// when the crossing falls outside the segment, and is Zero when the lines are parallel.
        /// </summary>
        public static bool SegmentLineIntersection(MyGeometry.Vector2d sp1, MyGeometry.Vector2d sp2, MyGeometry.Vector2d lp1, MyGeometry.Vector2d lp2, out MyGeometry.Vector2d interpt)
        {
            MyGeometry.Vector3d l1 = new MyGeometry.Vector3d(sp1, 1.0);
            MyGeometry.Vector3d l2 = new MyGeometry.Vector3d(sp2, 1.0);
            MyGeometry.Vector3d l = l1.Cross(l2);

            MyGeometry.Vector3d l3 = new MyGeometry.Vector3d(lp1, 1.0);
            MyGeometry.Vector3d l4 = new MyGeometry.Vector3d(lp2, 1.0);
            MyGeometry.Vector3d m = l3.Cross(l4);

            MyGeometry.Vector3d inter = l.Cross(m);
            if (inter.z == 0)
            {
                interpt = MyGeometry.Vector2d.Zero;
                return false;
            }
            interpt = inter.HomogenousNormalize().ToVector2d();

            double ratio = (interpt - sp1).Dot((sp2 - sp1).Normalize());

            if (ratio < 0 || ratio > (sp2 - sp1).Length())
                return false;

            return true;
        }

        public static bool SegmentLineIntersectionDir(MyGeometry.Vector2d sp1, MyGeometry.Vector2d sp2, MyGeometry.Vector2d lp, MyGeometry.Vector2d ldir, out MyGeometry.Vector2d interpt)
        {
            // ldir need not be unit length, since any second point on the line defines it.
            MyGeometry.Vector2d lp2 = lp + ldir;
            return SegmentLineIntersection(sp1, sp2, lp, lp2, out interpt);
        }

        /// <summary>
        /// Edge i runs from poly[i] to poly[i+1]. segindices[k] names the edge that produced the
        /// returned point k. Both ends of a segment count, so a line through a vertex can be
        /// reported twice, once for each adjacent edge.
        /// </summary>
        public static MyGeometry.Vector2d[] LinePolygonIntersection(MyGeometry.Vector2d lp, MyGeometry.Vector2d ldir, MyGeometry.Vector2d[] poly, out int[] segindices)
        {
            List<MyGeometry.Vector2d> points = new List<MyGeometry.Vector2d>();
            List<int> indices = new List<int>();

            for (int i = 0; i < poly.Length; i++)
            {
                MyGeometry.Vector2d interp;
                if (SegmentLineIntersectionDir(poly[i], poly[(i + 1) % poly.Length], lp, ldir, out interp))
                {
                    points.Add(interp);
                    indices.Add(i);
                }
            }

            segindices = indices.ToArray();
            return points.ToArray();
        }

        public static MyGeometry.Vector2d[] LinePolygonIntersection(MyGeometry.Vector2d lp1, MyGeometry.Vector2d lp2, MyGeometry.Vector2d[] poly)
        {
            List<MyGeometry.Vector2d> points = new List<MyGeometry.Vector2d>();

            for (int i = 0; i < poly.Length; i++)
            {
                MyGeometry.Vector2d interp;
                if (SegmentLineIntersection(poly[i], poly[(i + 1) % poly.Length], lp1, lp2, out interp))
                {
                    points.Add(interp);
                }
            }

            return points.ToArray();
        }

        public static Segment ConvexPolygonsIntersection3D(Polygon plg1, Polygon plg2)
        {
            MyGeometry.Vector3d n1 = plg1.normal;
            MyGeometry.Vector3d n2 = plg2.normal;
            MyGeometry.Vector3d n12 = n1.Cross(n2);

            // Near-parallel planes have no usable intersection line.
            if (n12.Length() < 0.0000001)
                return null;

            // Plane offsets d in n·x = d, taken from each polygon's first vertex.
            double p1 = plg1.points3[0].pos.Dot(n1);
            double p2 = plg2.points3[0].pos.Dot(n2);

            // Gives the point f1·n1 + f2·n2 lying on both planes, with n1 and n2 treated as unit
            // normals.
            double f1 = (p1 - p2 * n1.Dot(n2)) / (1.0 - Math.Pow(n1.Dot(n2), 2));
            double f2 = (p2 - p1 * n1.Dot(n2)) / (1.0 - Math.Pow(n1.Dot(n2), 2));

            MyGeometry.Vector3d orignpt = f1 * n1 + f2 * n2;

            MyGeometry.Vector3d lineDir = n12.Normalize();

            var p11 = orignpt;
            // Any second point on the line will do; the 2D clipping below treats the pair as an
            // infinite line.
            var p12 = orignpt + 10.0 * lineDir;

            // Each polygon and the line are expressed in that polygon's own local frame, with the
            // third coordinate dropped, so the 2D clipping applies.
            var polypts1 = plg1.points3.Select(p3 => plg1.localframe.GetPointLocalCoord(p3.pos).ToVector2d()).ToArray();
            var polypts2 = plg2.points3.Select(p3 => plg2.localframe.GetPointLocalCoord(p3.pos).ToVector2d()).ToArray();
            var p21 = plg1.localframe.GetPointLocalCoord(p11).ToVector2d();
            var p22 = plg1.localframe.GetPointLocalCoord(p12).ToVector2d();
            var interps1 = LinePolygonIntersection(p21, p22, polypts1);

            var p31 = plg2.localframe.GetPointLocalCoord(p11).ToVector2d();
            var p32 = plg2.localframe.GetPointLocalCoord(p12).ToVector2d();
            var interps2 = LinePolygonIntersection(p31, p32, polypts2);
            var interpts3d1 = interps1.Select(pt => plg1.localframe.PointAtCoord(pt)).ToArray();
            var interpts3d2 = interps2.Select(pt => plg2.localframe.PointAtCoord(pt)).ToArray();

            // Each chord's 3D endpoints are re-expressed in the other polygon's frame. intp2 is in
            // plg1's frame, like interps1, so the comparisons below use one frame.
            var intp1 = interpts3d1.Select(p3 => plg2.localframe.GetPointLocalCoord(p3).ToVector2d()).ToArray();
            var intp2 = interpts3d2.Select(p3 => plg1.localframe.GetPointLocalCoord(p3).ToVector2d()).ToArray();

            // Requires exactly two crossings per polygon. A miss, or a crossing through a vertex
            // that is counted twice, yields null.
            if (interps1.Length != 2 || interps2.Length != 2)
                return null;

            // The result is the overlap of the two chords. If both of plg2's chord ends lie inside
            // plg1, plg2's chord is the answer.
            if (Shape2D.PointInPoly(intp2[0], polypts1))
            {
                if (Shape2D.PointInPoly(intp2[1], polypts1))
                {
                    return new Segment(interpts3d2[0], interpts3d2[1]);
                }
                else//point2 out
                {
                    // Projects plg1's chord ends onto the direction from the inside end toward the
                    // outside end. The larger projection, the end further that way, becomes the
                    // segment's other endpoint.
                    double ratio1 = (interps1[0] - intp2[0]).Dot(intp2[1] - intp2[0]);
                    double ratio2 = (interps1[1] - intp2[0]).Dot(intp2[1] - intp2[0]);
                    if (ratio1 < ratio2)
                    {
                        return new Segment(interpts3d2[0], interpts3d1[1]);
                    }
                    else
                    {
                        return new Segment(interpts3d2[0], interpts3d1[0]);
                    }
                }
            }
            else if (Shape2D.PointInPoly(intp2[1], polypts1))//point1 out
            {
                double ratio1 = (interps1[0] - intp2[1]).Dot(intp2[0] - intp2[1]);
                double ratio2 = (interps1[1] - intp2[1]).Dot(intp2[0] - intp2[1]);
                if (ratio1 < ratio2)
                {
                    return new Segment(interpts3d2[1], interpts3d1[1]);
                }
                else
                {
                    return new Segment(interpts3d2[1], interpts3d1[0]);
                }
            }
            else
            {
                // Neither of plg2's chord ends is inside plg1, so either plg1's chord lies within
                // plg2 or the chords do not overlap and null is returned.
                if (Shape2D.PointInPoly(intp1[0], polypts2) && Shape2D.PointInPoly(intp1[1], polypts2))
                {
                    return new Segment(interpts3d1[0], interpts3d1[1]);
                }
            }
            return null;
        }

        public static MyGeometry.Vector2d ComputeOutVectorRoom(PolyProxy proxy, PolyProxy roombox, out MyGeometry.Vector2d outpt, out double rad)
        {
            MyGeometry.Vector2d outvec = new MyGeometry.Vector2d();
            outpt = new MyGeometry.Vector2d();
            rad = 0;

            // Only the first polygon of each proxy is used, flattened to 2D by ToVector2d.
            var poly1 = proxy.polygons[0];
            var poly2 = roombox.polygons[0];

            MyGeometry.Vector2d[] pts1 = new MyGeometry.Vector2d[poly1.points3.Count];
            for (int i = 0; i < pts1.Length; i++)
            {
                pts1[i] = poly1.points3[i].pos.ToVector2d();
            }

            MyGeometry.Vector2d[] pts2 = new MyGeometry.Vector2d[poly2.points3.Count];
            for (int i = 0; i < pts2.Length; i++)
            {
                pts2[i] = poly2.points3[i].pos.ToVector2d();
            }
            MyGeometry.Vector2d proxycentpos = proxy.center.pos.ToVector2d();
            MyGeometry.Vector2d roomcentpos = roombox.center.pos.ToVector2d();

            // The proxy is pushed toward the room's center.
            MyGeometry.Vector2d outdir = (roomcentpos - proxycentpos).Normalize();

            MyGeometry.Vector2d retdir = new MyGeometry.Vector2d();
            double proxilength = double.MaxValue;
            MyGeometry.Vector2d retpt = new MyGeometry.Vector2d();

            retdir = outdir;
            MyGeometry.Vector2d dirpt;
            double dirrad;
            outvec = ComputeOutVectorRoomDir(pts1, pts2, retdir, out dirpt, out dirrad);
            // With proxilength at double.MaxValue, the length test passes for any finite vector,
            // so only a zero result is discarded. If nothing is found, the method returns a zero
            // vector with outpt and rad left at zero.
            if (!outvec.Equals(MyGeometry.Vector2d.Zero) && outvec.Length() < proxilength)
            {
                retpt = outvec;
                outpt = dirpt;
                rad = dirrad;
            }

            return retpt;
        }

        private static MyGeometry.Vector2d ComputeOutVectorRoomDir(MyGeometry.Vector2d[] pts1, MyGeometry.Vector2d[] pts2, MyGeometry.Vector2d outdir, out MyGeometry.Vector2d outpt, out double rad)
        {
            MyGeometry.Vector2d outvec = new MyGeometry.Vector2d();
            outpt = new MyGeometry.Vector2d();
            rad = 0;

            for (int i = 0; i < pts1.Length; i++)
            {
                MyGeometry.Vector2d pos = pts1[i];
                // Vertices already inside the room need no ray.
                if (Shape2D.PointInPoly(pos, pts2))
                {
                    continue;
                }

                int[] segindices;
                var interpts = LinePolygonIntersection(pos, outdir, pts2, out segindices);
                for (int j = 0; j < interpts.Length; j++)
                {
                    var inp = interpts[j];
                    MyGeometry.Vector2d dir = inp - pos;
                    // Only hits ahead of the vertex along outdir are candidates.
                    if (dir.Dot(outdir) < 0)
                        continue;

                    // The 1e-7 nudge along outdir moves the vertex just past the edge rather than
                    // onto it before containment is tested. The returned outvec omits this nudge.
                    dir = dir + outdir * 0.0000001;

                    var newposes = new MyGeometry.Vector2d[pts1.Length];
                    for (int k = 0; k < newposes.Length; k++)
                    {
                        newposes[k] = pts1[k] + dir;
                    }
                    // The first vertex and hit, in order, whose translation places every vertex
                    // inside the room is accepted, not the shortest such translation.
                    if (IsPolygonInside(newposes, pts2))
                    {
                        outpt = inp;
                        outvec = inp - pos;

                        MyGeometry.Vector2d mydir1 = (pts1[i] - pts1[(i + 1) % pts1.Length]).Normalize();
                        MyGeometry.Vector2d mydir2 = (pts1[i] - pts1[(i - 1 + pts1.Length) % pts1.Length]).Normalize();

                        int idx = segindices[j];
                        MyGeometry.Vector2d segdir = (pts2[idx] - pts2[(idx + 1) % pts2.Length]).Normalize();
                        // The two edges at vertex i (toward the next and the previous vertex) are
                        // compared with the hit room edge, and the one closer to parallel wins.
                        // For example, at 30° and 60° d1 = 0.866 and d2 = 0.5, so rad =
                        // -acos(0.866) = -π/6. A win by the previous edge gives a positive angle.
                        double d1 = Math.Abs(mydir1.Dot(segdir));
                        double d2 = Math.Abs(mydir2.Dot(segdir));
                        if (d1 > d2)
                        {
                            rad = -Math.Acos(d1);
                        }
                        else
                        {
                            rad = Math.Acos(d2);
                        }

                        return outvec;
                    }
                }

            }

            return outvec;
        }

        /// <summary>
        /// 第一个矢量是相对于第二个矢量的运动矢量
        /// </summary>
        public static MyGeometry.Vector2d ComputeOutVector(PolyProxy proxy1, PolyProxy proxy2, out MyGeometry.Vector2d outpt, out double rad)
        {
            MyGeometry.Vector2d outvec = new MyGeometry.Vector2d();
            outpt = new MyGeometry.Vector2d();
            rad = 0;

            var poly1 = proxy1.polygons[0];
            var poly2 = proxy2.polygons[0];

            MyGeometry.Vector2d[] pts1 = new MyGeometry.Vector2d[poly1.points3.Count];
            for (int i = 0; i < pts1.Length; i++)
            {
                pts1[i] = poly1.points3[i].pos.ToVector2d();
            }

            MyGeometry.Vector2d[] pts2 = new MyGeometry.Vector2d[poly2.points3.Count];
            for (int i = 0; i < pts2.Length; i++)
            {
                pts2[i] = poly2.points3[i].pos.ToVector2d();
            }
            MyGeometry.Vector2d proxy1pos = proxy1.center.pos.ToVector2d();
            MyGeometry.Vector2d proxy2pos = proxy2.center.pos.ToVector2d();

            MyGeometry.Vector2d outdir;
            // With coincident centers no direction can be derived from them, so the direction from
            // v to u of proxy2's first line segment is used instead.
            if (proxy1pos.Equals(proxy2pos))
            {
                outdir = (proxy2.polygons[0].linesegments[0].u.pos - proxy2.polygons[0].linesegments[0].v.pos).Normalize();
            }
            else
            {
                // Points from proxy2 toward proxy1, so proxy1 is pushed away from proxy2.
                outdir = (proxy1pos - proxy2pos).Normalize();
            }

            double proxilength = double.MaxValue;
            MyGeometry.Vector2d retpt = new MyGeometry.Vector2d();
            MyGeometry.Vector2d retdir = outdir;
            MyGeometry.Vector2d dirpt;
            double dirrad;
            outvec = ComputeOutVectorDir(pts1, pts2, retdir, out dirpt, out dirrad);
            if (!outvec.Equals(MyGeometry.Vector2d.Zero) && outvec.Length() < proxilength)
            {
                retpt = outvec;
                outpt = dirpt;
                rad = dirrad;
            }

            return retpt;
        }

        private static MyGeometry.Vector2d ComputeOutVectorDir(MyGeometry.Vector2d[] pts1, MyGeometry.Vector2d[] pts2, MyGeometry.Vector2d outdir, out MyGeometry.Vector2d outpt, out double rad)
        {
            MyGeometry.Vector2d outvec = MyGeometry.Vector2d.Zero;
            outpt = new MyGeometry.Vector2d();
            rad = 0;

            // Unlike the room variant, every vertex casts a ray, since the goal is to clear pts2
            // rather than enter it.
            for (int i = 0; i < pts1.Length; i++)
            {
                MyGeometry.Vector2d pos = pts1[i];
                int[] segindices;
                var interpts = LinePolygonIntersection(pos, outdir, pts2, out segindices);
                for (int j = 0; j < interpts.Length; j++)
                {
                    var inp = interpts[j];
                    MyGeometry.Vector2d dir = inp - pos;
                    if (dir.Dot(outdir) < 0)
                        continue;

                    dir = dir + outdir * 0.0000001;

                    var newposes = new MyGeometry.Vector2d[pts1.Length];
                    for (int k = 0; k < newposes.Length; k++)
                    {
                        newposes[k] = pts1[k] + dir;
                    }
                    // Accepts the first translation after which the moved polygon neither
                    // contains, nor is contained by, nor crosses pts2. rad is chosen by the same
                    // edge comparison as in ComputeOutVectorRoomDir.
                    if (!IntersectionHelper.IsPolygonIntersect(newposes, pts2))
                    {
                        outpt = inp;
                        outvec = inp - pos;

                        MyGeometry.Vector2d mydir1 = (pts1[i] - pts1[(i + 1) % pts1.Length]).Normalize();
                        MyGeometry.Vector2d mydir2 = (pts1[i] - pts1[(i - 1 + pts1.Length) % pts1.Length]).Normalize();

                        int idx = segindices[j];
                        MyGeometry.Vector2d segdir = (pts2[idx] - pts2[(idx + 1) % pts2.Length]).Normalize();
                        double d1 = Math.Abs(mydir1.Dot(segdir));
                        double d2 = Math.Abs(mydir2.Dot(segdir));
                        if (d1 > d2)
                        {
                            rad = -Math.Acos(d1);
                        }
                        else
                        {
                            rad = Math.Acos(d2);
                        }

                        return outvec;
                    }
                }

            }

            return outvec;
        }

        public static bool LinesIntersection(MyGeometry.Vector2d lp1, MyGeometry.Vector2d lp2, MyGeometry.Vector2d lp3, MyGeometry.Vector2d lp4, out MyGeometry.Vector2d interpt)
        {
            // Rejects lines whose unit directions are parallel or antiparallel within 1e-7, before
            // the homogeneous crossing could divide by zero.
            double ratio = (lp2 - lp1).Normalize().Dot((lp4 - lp3).Normalize());
            if(Math.Abs(Math.Abs(ratio) - 1) < 0.0000001)
            {
                interpt = MyGeometry.Vector2d.Zero;
                return false;
            }

            MyGeometry.Vector3d l1 = new MyGeometry.Vector3d(lp1, 1.0);
            MyGeometry.Vector3d l2 = new MyGeometry.Vector3d(lp2, 1.0);
            MyGeometry.Vector3d l = l1.Cross(l2);

            MyGeometry.Vector3d l3 = new MyGeometry.Vector3d(lp3, 1.0);
            MyGeometry.Vector3d l4 = new MyGeometry.Vector3d(lp4, 1.0);
            MyGeometry.Vector3d m = l3.Cross(l4);

            // Both lines are infinite here. For example, lines through (0,0),(1,0) and
            // (1,-1),(1,1) meet at (1,0).
            MyGeometry.Vector3d inter = l.Cross(m);
            interpt = inter.HomogenousNormalize().ToVector2d();

            return true;
        }
    }
}
