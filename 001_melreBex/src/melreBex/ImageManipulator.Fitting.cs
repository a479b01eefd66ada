/*
 * Fits box-shaped proxies to segmented objects in an image using three vanishing points held in
 * vp2d. FindSegmentsPolygonHulls merges each object's profile contours into one convex hull and
 * adds extra points along its edges. FindFittingHulls may re-estimate the first two vanishing
 * points per object from a dominant line, then bounds each hull by two tangent lines through each
 * vanishing point to get a six-cornered aligned hull. Fit gives each hull a projected depth, works
 * out occlusion, host and attach links between hulls, and fits each with its lowest-cost aligned
 * box; AlignObjects, ReFit and RefitPlanar then adjust those proxies. objectprofiles,
 * objectconvexhulls, alignedhulls and polyproxies are read by shared position, so the hull steps
 * must run before Fit, and Fit before the align and refit steps.
 */
using System;
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using Emgu.CV.UI;
using MyGeometry;
namespace melreBex
{
	public partial class ImageManipulator : IDisposable
    {
        #region Private Methods
        #endregion

        #region Public Methods
        #region showing dominant lines
        /// <summary>
        /// Returns the longest segment of the polygon whose vanishing index is not 2, after
        /// clustering the segments when there are enough of them; returns null for a null polygon
        /// or when no segment qualifies. vvp is the homogeneous line through the first two
        /// vanishing points, found as the cross product of the two points.
        /// </summary>
        public LineSegment FindDominantLine(Polygon objply)
        {
            if (objply == null)
                return null;
            //vertical vanishing, where two vanishing points lie on.
            Vector3d vvp = new Vector3d(vp2d[0], 1).Cross(new Vector3d(vp2d[1], 1));

            //find all line segments which are not along third direction
            List<LineSegment> validlinesegments = new List<LineSegment>();
            foreach (LineSegment ls in objply.linesegments)
            {
                // This writes vanishingindex back onto the polygon's own segments as a side
                // effect, so callers see the labels afterwards.
                ls.vanishingindex = FindVanishingIndex(ls.u.pos, ls.v.pos, vp2d);
                if (ls.vanishingindex != 2)
                    validlinesegments.Add(ls);
            }
            // With fewer than four candidates the clustering is skipped and every non-index-2
            // segment stays a candidate.
            if (validlinesegments.Count >= 4)
            {
                //cluster user segments
                double[,] assigns = new double[validlinesegments.Count, 2];
                int count = 0;
                foreach (LineSegment ls in validlinesegments)
                {
                    // Crossing two homogeneous points gives the line through them, and crossing
                    // that line with vvp gives the point where the segment's extension meets the
                    // line through the first two vanishing points. Segments heading toward the
                    // same vanishing point therefore land close together in the 2D data passed to
                    // k-means.
                    Vector3d lvp = new Vector3d(ls.u.pos, 1).Cross(new Vector3d(ls.v.pos, 1));

                    Vector3d thirdline = lvp.Cross(vvp);
                    Vector2d tvp = thirdline.HomogenousNormalize().ToVector2d();
                    assigns[count, 0] = tvp.x;
                    assigns[count, 1] = tvp.y;
                    count++;
                }
                int info;
                double[,] c;
                int[] k;    

                // alglib k-means on 2D points with 3 clusters and 5 restarts; k[i] receives the
                // cluster number (0 to 2) of row i, and rows follow validlinesegments order.
                alglib.kmeansgenerate(assigns, assigns.GetLength(0), 2, 3, 5, out info, out c, out k);

                //cluster statistic
                double[] lengthsum = new double[3];
                for (int i = 0; i < k.Length; i++)
                {
                    // Each cluster is scored by the total length of its segments, so a few long
                    // segments can outweigh many short ones.
                    lengthsum[k[i]] += validlinesegments[i].length;
                }

                //pick 
                double maxsum = 0;
                int maxk = -1;
                for (int i = 0; i < lengthsum.Length; i++)
                {
                    // Strict comparison keeps the lower cluster number on ties. Example: sums 120,
                    // 40, 120 pick cluster 0. If every sum is 0, maxk stays -1, no label matches
                    // it, and the method returns null.
                    if (maxsum < lengthsum[i])
                    {
                        maxk = i;
                        maxsum = lengthsum[i];
                    }
                }

                //get final clusters
                List<LineSegment> finalcluster = new List<LineSegment>();
                // z walks validlinesegments in step with k, because the labels come back in input
                // order.
                int z = 0;
                foreach (int kk in k)
                {
                    if (kk == maxk)
                    {
                        finalcluster.Add(validlinesegments[z]);
                    }
                    z++;
                }
                validlinesegments = finalcluster;
            }

            //find longest line segment
            {
                double maxlength = 0;
                LineSegment resultline = null;
                foreach (LineSegment ls in validlinesegments)
                {
                    // Strict greater-than means the first of equally long segments wins and
                    // zero-length segments are never returned.
                    if (ls.length > maxlength)
                    {
                        maxlength = ls.length;
                        resultline = ls;
                    }

                }

                return resultline;
            }
        }

        /// <summary>
        /// Starts from a copy of the three global vanishing points and returns it unchanged when
        /// there is no dominant line. Otherwise the first two entries are replaced by the dominant
        /// line's vanishing point and the vanishing point of a ground direction perpendicular to
        /// it, while the third stays. Returns null when no tangent points from the new vanishing
        /// point to the hull are found.
        /// </summary>
        public Vector2d[] FindPolyVanishingPoints(Point2[] convexhull, LineSegment dominantline)
        {
            Vector2d[] vps = new Vector2d[] { vp2d[0], vp2d[1], vp2d[2] };
            if (dominantline == null)
                return vps;

            Vector3d vvp = new Vector3d(vp2d[0], 1).Cross(new Vector3d(vp2d[1], 1));

            Vector2d u = dominantline.u.pos;
            Vector2d v = dominantline.v.pos;

            Vector3d l = new Vector3d(u, 1).Cross(new Vector3d(v, 1));
            // The dominant line crossed with vvp is its intersection with the line through the
            // first two vanishing points, used here as this object's first vanishing direction.
            l=l.Cross(vvp);
            l.HomogenousNormalize();

            //segment
            Vector2d au = u;
            Vector2d av = v;

            //find tangent points of the polygon
            Vector2d[] pts=new Vector2d[convexhull.Length];
            for (int i = 0; i < convexhull.Length; i++)
                pts[i] = convexhull[i].pos;

            double miny = -1;
            Vector2d[] tpts = FindTangentPoints(l.ToVector2d(), pts);
            if (tpts == null)
            {
                Program.OutputText("@FindPolyVanishingPoints, failed to find vps for the polygon", true);
                return null;
            }
            // The dominant line's image length is kept so the replacement segment built below has
            // the same length.
            double length = (v - u).Length();
            foreach (Vector2d tp in tpts)
            {
                // Keeps the tangent point with the largest y. Image rows grow downward, so this is
                // the lower of the two. miny starts at -1, so a point with y above -1 is always
                // taken.
                if (tp.y > miny)
                {
                    miny = tp.y;
                    u = tp;
                }
            }
            // The new segment starts at the tangent point and runs away from the vanishing point l
            // along the ray through it, with the original segment's length.
            Vector2d direction = (u - l.ToVector2d()).Normalize();
            v = u + length * direction;


            Vector3d desu, desv;
            Vector3d du, dv;
            Vector3d ddiff;
            Vector3d dnorm;
            Vector3d dbbres;
            Vector2d vnorm;
            Vector3d vpres;
            du = cameracalibrator.ComputePointGround3dPos(u);
            dv = cameracalibrator.ComputePointGround3dPos(v);
            ddiff = dv - du;
            // Rotating the ground-plane direction 90 degrees in x-y gives a perpendicular ground
            // direction. Example: ddiff (3,4,z) gives dnorm (-4,3,0), and the dot product -12+12
            // is 0. Adding it to du gives a second ground point one step off u along that
            // perpendicular.
            dnorm = new Vector3d(-ddiff.y, ddiff.x, 0);
            dbbres = du + dnorm;

            vnorm = cameracalibrator.ComputePointImgPos(dbbres);

            // Projecting that point back and joining it to u gives the image of the perpendicular
            // ground line; crossing it with vvp yields its vanishing point.
            vpres = new Vector3d(vnorm, 1).Cross(new Vector3d(u, 1));
            vpres = vpres.Cross(vvp);
            vpres.HomogenousNormalize();

            // The pair is stored by x, with the larger-x point always in slot 0. Example: l.x =
            // -300 and vpres.x = 1500 give vps[0] at x 1500 and vps[1] at x -300.
            if (l.x < vpres.x)
            {
                vps[0] = vpres.ToVector2d();
                vps[1] = l.ToVector2d();
            }
            else
            {
                vps[1] = vpres.ToVector2d();
                vps[0] = l.ToVector2d();
            }

            //!!image operations are not safe in threads;
            if (debugshow)
            {
                // Draws on a copy of the image: red for the new segment u to v, blue for the
                // perpendicular u to vnorm, green for the original dominant line. Bgr takes blue,
                // green, red in that order.
                Image<Bgr, Byte> dbg = image.Copy();
                MCvFont f = new MCvFont(FONT.CV_FONT_HERSHEY_PLAIN, 2, 1);

                Bgr white = new Bgr(0d, 0d, 255d);
                System.Drawing.Point[] lps = new System.Drawing.Point[2];
                Bgr blue = new Bgr(255d, 0d, 0d);
                Bgr red = new Bgr(0d, 0d, 255d);
                Bgr green = new Bgr(0d, 255d, 0d);


                lps[0] = Vector2Point(u);
                lps[1] = Vector2Point(v);
                dbg.DrawPolyline(lps, false, red, 2);
                lps[0] = Vector2Point(u);
                lps[1] = Vector2Point(vnorm);
                dbg.DrawPolyline(lps, false, blue, 2);
                lps[0] = Vector2Point(au);
                lps[1] = Vector2Point(av);
                dbg.DrawPolyline(lps, false, green, 2);

                ImageViewer viewer = new ImageViewer(dbg, "dominant lines");
                viewer.Show();
            }
            return vps;
        }

        /// <summary>
        /// Builds a six-cornered hull around the polygon. For each of the three vanishing points it
        /// takes the two tangent points whose lines through that vanishing point enclose the
        /// polygon, and the six bounding lines go to HexagonFinder. The corners become a Hull whose
        /// edges are labelled with vanishing indices. Returns null when vps is null, any tangent
        /// search fails, or the corner count is not six.
        /// </summary>
        public Hull FindAlignedPolygonHull(Point2[] poly, Vector2d[] vps)
        {
            if (vps == null)
                return null;
            int len = poly.Length;
            Vector2d[] pts = new Vector2d[len];
            for (int i = 0; i < len; i++)
                pts[i] = poly[i].pos;

            //find six cornor of hexagon defined by three vanishing points
            Vector2d[] dsp0 = FindTangentPoints(vps[0], pts);
            Vector2d[] dsp1 = FindTangentPoints(vps[1], pts);
            Vector2d[] dsp2 = FindTangentPoints(vps[2], pts);
            if (dsp0 == null || dsp1 == null || dsp2 == null)
                return null;
            // Each tangent pair is put in a fixed order before the lines are built: for the first
            // two vanishing points the point with smaller y comes first, for the third the point
            // with smaller x.
            if (dsp0[0].y > dsp0[1].y)
            {
                Vector2d tmp = dsp0[0];
                dsp0[0] = dsp0[1];
                dsp0[1] = tmp;
            }
            if (dsp1[0].y > dsp1[1].y)
            {
                Vector2d tmp = dsp1[0];
                dsp1[0] = dsp1[1];
                dsp1[1] = tmp;
            }
            if (dsp2[0].x > dsp2[1].x)
            {
                Vector2d tmp = dsp2[0];
                dsp2[0] = dsp2[1];
                dsp2[1] = tmp;
            }
            Vector3d[] sline0s = new Vector3d[]
                {
                new Vector3d(dsp0[0],1),
                new Vector3d(dsp0[1],1),
                new Vector3d(dsp1[0],1),
                new Vector3d(dsp1[1],1),
                new Vector3d(dsp2[0],1),
                new Vector3d(dsp2[1],1),
            };
            //增加凸性
            Vector3d vpp0 = new Vector3d(vps[0], 1);
            Vector3d vpp1 = new Vector3d(vps[1], 1);
            Vector3d vpp2 = new Vector3d(vps[2], 1);
            // Each tangent point crossed with its vanishing point gives the bounding line through
            // both; entries 2i and 2i+1 are the two lines through vanishing point i.
            Vector3d[] sline1s = new Vector3d[]
                {
                sline0s[0].Cross(vpp0),
                sline0s[1].Cross(vpp0),
                sline0s[2].Cross(vpp1),
                sline0s[3].Cross(vpp1),
                sline0s[4].Cross(vpp2),
                sline0s[5].Cross(vpp2)
            };

            Vector2d[] corners = HexagonFinder.FindHexagon(sline1s);
            // Any corner count other than six stops the hull, because the edge loop and every
            // later step index exactly six corners.
            if (corners.Length != 6)
            {
                Program.OutputText("@FindAlignedPolygonHull:corners!=6", true);
                return null;
            }

            //debug
            if (debugshow)
            {
                Image<Bgr, Byte> dbg = image.Copy();
                MCvFont f = new MCvFont(FONT.CV_FONT_HERSHEY_PLAIN, 2, 1);

                Bgr white = new Bgr(0d, 0d, 255d);
                System.Drawing.Point[] lps = new System.Drawing.Point[6];
                Bgr red = new Bgr(0d, 0d, 255d);
                for (int i = 0; i < 6; i++)
                {
                    lps[i] = new System.Drawing.Point((int)corners[i].x, (int)corners[i].y);
                }
                dbg.DrawPolyline(lps, true, red, 2);

                //vanishing line
                Bgr magenta = new Bgr(255, 0, 255);
                // Draws, in magenta, each vanishing point joined to its two tangent points; j
                // steps by two so that sline0s pairs line up with vps[i]. The x and y of sline0s
                // entries are still the tangent point coordinates because their third component is
                // 1.
                for (int i = 0, j = 0; i < 3; i++, j += 2)
                {
                    System.Drawing.Point vp1 = new System.Drawing.Point((int)vps[i].x, (int)vps[i].y);
                    System.Drawing.Point vp = new System.Drawing.Point((int)sline0s[j].x, (int)sline0s[j].y);
                    System.Drawing.Point vp2 = new System.Drawing.Point((int)sline0s[j + 1].x, (int)sline0s[j + 1].y);

                    LineSegment2D vl1 = new LineSegment2D(vp1, vp);
                    LineSegment2D vl2 = new LineSegment2D(vp1, vp2);

                    dbg.Draw(vl1, magenta, 1);
                    dbg.Draw(vl2, magenta, 1);
                }

                //final output
                ImageViewer viewer = new ImageViewer(dbg.Copy(), "hull");
                viewer.Show();
            }

            //find the vanishing index of each line segment
            Point2[] convexpts = new Point2[6];
            for (int i = 0; i < 6; i++)
                convexpts[i] = new Point2(corners[i]);
            LineSegment[] vls = new LineSegment[6];
            for (int i = 0; i < 6; i++)
            {
                // Edge i runs from corner i to corner i+1, wrapping to corner 0, so edge and
                // corner numbering match. Later code depends on this when it reads per-corner
                // occlusion flags for edges.
                vls[i] = new LineSegment(convexpts[i], convexpts[(i + 1) % 6]);
                int idx; double dist;
                // This overload reports a vanishing point index together with a distance; only the
                // index is kept on the edge here.
                FindVanishingIndex(vls[i].u.pos, vls[i].v.pos, vps, out idx, out dist);
                vls[i].vanishingindex = idx;
            }

            Hull ch = new Hull();
            ch.points = new List<Point2>();
            ch.points.AddRange(convexpts);
            ch.linesegments.AddRange(vls);

            // Center and radius are computed after the points are filled in; radius2 is what Fit
            // compares when several hulls contain the same corner.
            ch.ComputeCenter();
            ch.ComputeRadius();
            ch.vps = vps;
            return ch;
        }

        /// <summary>
        /// Rebuilds objectconvexhulls with one convex hull per entry of objectprofiles and in the
        /// same order, so hull i belongs to object i. The hulls are then densified.
        /// </summary>
        public void FindSegmentsPolygonHulls()
        {
            objectconvexhulls = new List<Point2[]>();
            using (MemStorage stor = new MemStorage())
            {
                foreach (List<Point2[]> objectprofile in this.objectprofiles)
                {
                    // One contour per object gathers the points of every profile of that object,
                    // so the hull covers the whole object, not just one part.
                    Contour<System.Drawing.Point> u = new Contour<System.Drawing.Point>(stor);
                    foreach (Point2[] profile in objectprofile)
                    {
                        List<System.Drawing.Point> pts = new List<System.Drawing.Point>();
                        foreach (Point2 pt in profile)
                        {
                            pts.Add(Vector2Point(pt.pos));
                        }
                        u.PushMulti(pts.ToArray(), Emgu.CV.CvEnum.BACK_OR_FRONT.BACK);
                    }
                    // The hull is built in the MemStorage opened by the using block; its points
                    // are copied into Point2 objects before the storage is disposed.
                    Seq<System.Drawing.Point> hullseq = u.GetConvexHull(Emgu.CV.CvEnum.ORIENTATION.CV_COUNTER_CLOCKWISE, stor);

                    List<Point2> objpts = new List<Point2>();
                    foreach (System.Drawing.Point pt in hullseq)
                    {
                        objpts.Add(new Point2(Point2Vecter2d(pt)));
                    }
                    objectconvexhulls.Add(objpts.ToArray());
                }
            }

            //建立密集控制点
            UniformObjConvexHulls();
        }

        /// <summary>
        /// Inserts evenly spaced points along every hull edge, including the closing edge, so
        /// points lie about 5 pixels apart; original vertices are kept. Example: an edge 23 long
        /// gives Math.Round(4.6) = 5 steps of t = 0.2, adding 4 points spaced 4.6 apart. An edge 7
        /// long gives 1 step and gets no extra points. Math.Round rounds halves to even, so 12.5 /
        /// 5 = 2.5 gives 2 steps.
        /// </summary>
        public void UniformObjConvexHulls()
        {
            if (objectconvexhulls == null) return;
            double sampledist = 5;
            for (int i = 0, icount = objectconvexhulls.Count; i < icount; i++)
            {
                Point2[] pts = objectconvexhulls[i];
                List<Point2> cpts = new List<Point2>();
                for (int j = 0, jcount = pts.Length; j < jcount; j++)
                {
                    Point2 pt1 = pts[j];
                    Point2 pt2 = pts[(j + 1) % jcount];
                    cpts.Add(pt1);
                    int numsteps = (int)Math.Round((pt2.pos - pt1.pos).Length() / (sampledist));
                    if (numsteps < 2)
                        continue;
                    double step = 1.0 / numsteps;
                    for (int k = 1; k < numsteps; k++)
                    {
                        double tt = step * k;
                        Vector2d sp = pt2.pos * tt + pt1.pos * (1 - tt);
                        cpts.Add(new Point2(sp));
                    }
                }
                objectconvexhulls[i] = cpts.ToArray();
            }
        }

        /// <summary>
        /// Draws the polygon onto img in place, with each vertex as a small green circle and the
        /// outline as a closed red polyline; coordinates are truncated to integers.
        /// </summary>
        public void DrawPolygon(Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> img, Point2[] pts)
        {
            List<System.Drawing.Point> ipts = new List<System.Drawing.Point>();
            Emgu.CV.Structure.Bgr red = new Emgu.CV.Structure.Bgr(System.Drawing.Color.Red);
            Emgu.CV.Structure.Bgr green = new Emgu.CV.Structure.Bgr(System.Drawing.Color.Lime);
            foreach (Point2 p in pts)
            {
                System.Drawing.Point ipt = new System.Drawing.Point((int)p.pos.x, (int)p.pos.y);
                ipts.Add(ipt);
                img.Draw(new Emgu.CV.Structure.CircleF(new System.Drawing.PointF(ipt.X, ipt.Y), 1), green, 2);
            }
            img.DrawPolyline(ipts.ToArray(), true, red, 1);
        }

        /// <summary>
        /// Rebuilds alignedhulls with one aligned hull per convex hull, indexed in the same order.
        /// Returns false at the first hull that cannot be built, leaving the hulls built so far in
        /// the list.
        /// </summary>
        public bool FindFittingHulls()
        {
            alignedhulls.Clear();
            int planidx = 0;
            foreach (Point2[] convexhull in objectconvexhulls)
            {
                // Without dominant lines every hull reuses the same vp2d array reference, and that
                // reference is what each hull stores as its vps.
                Vector2d[] vps = vp2d;

                if (usedominantlines && hexagons!=null)
                {
                    // When hexagons has fewer entries than there are hulls, the later hulls take
                    // the fallback branch.
                    Polygon pp = planidx<hexagons.Count ? hexagons[planidx]:null;
                    LineSegment dominantline=null;
                    if (pp != null && pp.points != null)
                    {
                        dominantline = FindDominantLine(pp);
                    }
                    else
                    {
                        //greedly resolve!!!
                        dominantline = FindDominantLine(convexhull);
                    }
                    // A null result here makes FindAlignedPolygonHull return null, so the whole
                    // call returns false.
                    vps = FindPolyVanishingPoints(convexhull, dominantline);
                }
                
                Hull alignedhull = FindAlignedPolygonHull(convexhull, vps);
                if (alignedhull == null)
                    return false;
                alignedhull.index = planidx;
                alignedhulls.Add(alignedhull);
                planidx++;
            }
            return true;
        }

        /// <summary>
        /// Combines the lines near the hull boundary with every image line whose two endpoints both
        /// lie inside the hull; the Contains check keeps a line found by both tests from being
        /// added twice.
        /// </summary>
        public List<LineSegment> FindInObjectImgLines(Point2[] convexhull)
        {
            List<LineSegment> reslins = new List<LineSegment>();
            reslins.AddRange(FindObjEnclosingImgLines(convexhull));
            foreach (LineSegment l in imglines)
            {
                if (reslins.Contains(l))
                    continue;
                if (Shape2D.PointInPoly(l.u.pos, convexhull) && Shape2D.PointInPoly(l.v.pos, convexhull))
                {
                    reslins.Add(l);
                }
            }
            return reslins;
        }

        /// <summary>
        /// For each image line, finds how close each endpoint comes to any hull edge and keeps the
        /// line when the two closest distances average under 5 pixels. Example: endpoint distances
        /// 2 and 6 average 4 and the line is kept. With an empty hull both stay at double.MaxValue,
        /// their sum becomes infinity, and no line is kept.
        /// </summary>
        public List<LineSegment> FindObjEnclosingImgLines(Point2[] convexhull)
        {
            List<LineSegment> reslins = new List<LineSegment>();
            foreach (LineSegment l in imglines)
            {
                int idxcount = convexhull.Length;
                double mindista = double.MaxValue;
                double mindistb = double.MaxValue;
                for (int j = 0; j < idxcount; j++)
                {
                    Vector2d pta = convexhull[j].pos;
                    Vector2d ptb = convexhull[(j + 1) % idxcount].pos;
                    double dista = Distance2LineSegment(l.u.pos, pta, ptb);
                    double distb = Distance2LineSegment(l.v.pos, pta, ptb);
                    if (dista < mindista)
                        mindista = dista;
                    if (distb < mindistb)
                        mindistb = distb;
                }
                //如果线段距离该object的凸包线段距离均小于一个阈值，那么就认为这个conv line不是一个可信的线段
                double meandis = (mindista + mindistb) / 2.0;
                double distthreshold = 5;
                if (meandis < distthreshold)
                {
                    reslins.Add(l);
                }
            }
            return reslins;
        }

        /// <summary>
        /// 找到属于这个profile的线段
        /// </summary>
        /// <param name="objprofile"></param>
        /// <returns></returns>
        public List<LineSegment> FindObjectEnclosingImgLines(List<Point2[]> objprofile)
        {
            List<LineSegment> reslins = new List<LineSegment>();
            int sampleinterval = 10;
            double statep = 1.0 / (sampleinterval - 1);
            foreach (LineSegment l in imglines)
            {
                double totaldist = 0;
                for (int i = 0; i < sampleinterval; i++)
                {
                    //在线段上采样一个点
                    double curstatep = i * statep;
                    Vector2d pp = l.u.pos * (1 - curstatep) + curstatep * l.v.pos;

                    //从里面找到具有最短距离的一点
                    double mindist = double.MaxValue; double allmindis = 0;
                    foreach (Point2[] op in objprofile)
                    {
                        int iop = op.Length;
                        for (int j = 0; j < iop; j++)
                        {
                            double dist = (pp - op[j].pos).Length();
                            // Strict less-than keeps the first of equally near vertices; only that
                            // vertex's two edges are measured, not every edge of the profile.
                            if (dist < mindist)
                            {
                                mindist = dist;
                                Point2 p0 = op[(j - 1 + iop) % iop];
                                Point2 p1 = op[(j + 1) % iop];

                                allmindis = Math.Min(Distance2LineSegment(pp, op[j].pos, p0.pos),
                                    Distance2LineSegment(pp, op[j].pos, p1.pos));
                            }
                        }
                    }
                    totaldist += allmindis;
                }
                //平均距离小于某一个阈值，那么认为其是属于这个
                totaldist = totaldist / sampleinterval;
                double thre = 3;
                if (totaldist < thre)
                {
                    reslins.Add(l);
                }
            }
            return reslins;
        }

        /// <summary>
        /// Collects the lines lying along the object's profile and keeps those that
        /// FindVanishingIndex places within 0.001 of one of this hull's vanishing points.
        /// proxy.index must point to the same object in objectprofiles and alignedhulls. The
        /// vanishingindex it writes lands on the shared imglines objects.
        /// </summary>
        public void FindProxyEnclosingImgLine(PolyProxy proxy)
        {
            List<LineSegment> objlines = FindObjectEnclosingImgLines(objectprofiles[proxy.index]);
            List<LineSegment> inthreshlines = new List<LineSegment>();
            Vector2d[] vps = alignedhulls[proxy.index].vps;
            foreach (LineSegment ll in objlines)
            {
                int mindisidx;
                double mindis;
                FindVanishingIndex(ll.u.pos, ll.v.pos, vps, out mindisidx, out mindis);
                ll.vanishingindex = mindisidx;
                if (mindis < 0.001)
                    inthreshlines.Add(ll);
            }
            proxy.enclosingimglines = inthreshlines;
        }

        /// <summary>
        /// 1、fit all PolyProxy
        /// 2、find host polyproxy
        /// 3. decide occluded segments
        /// </summary>
        public void Fit()
        {
            if (alignedhulls.Count < 1)
                return;
            polyproxies.Clear();

            //establish index
            int hullcount = 0;
            foreach (Hull ahull in alignedhulls)
            {
                ahull.index = hullcount++;
            }
            foreach (Hull ahull in alignedhulls)
            {
                // Depth comes from the midpoint of corners 1 and 3 placed on the ground and
                // projected with GLUProject, keeping its z; this needs at least four corners,
                // which the six-cornered hulls always have.
                Vector3d ad0 = cameracalibrator.ComputePointGround3dPos(ahull.points[1].pos);
                Vector3d ad3 = cameracalibrator.ComputePointGround3dPos(ahull.points[3].pos);
                Vector3d mean = (ad0 + ad3) / 2;
                Vector3d screenpos = GLUProject(mean);
                ahull.depth = screenpos.z;
            }
            foreach (Hull atarget in alignedhulls)
            {
                int allocludedcount = 0;
                // hullcount is reused here as the corner number within atarget, so the three
                // arrays hold one entry per corner.
                hullcount = 0;
                bool[] aOccluded = new bool[atarget.points.Count];
                Hull[] occcluders = new Hull[atarget.points.Count];
                Hull[] hosters = new Hull[atarget.points.Count];
                foreach (Point2 sp in atarget.points)
                {
                    double checkradius = -1;
                    foreach (Hull acluder in alignedhulls)
                    {
                        if (acluder == atarget || !Shape2D.PointInPoly(sp.pos, acluder)) continue;
                        // When several hulls contain the corner, occcluders keeps the one with the
                        // largest radius2.
                        if (checkradius < acluder.radius2)
                        {
                            checkradius = acluder.radius2;
                            occcluders[hullcount] = acluder;
                        }
                        // A containing hull whose depth is not greater than the target's marks the
                        // corner as occluded and is recorded as its hoster. allocludedcount counts
                        // every containment found over all corners.
                        if (acluder.depth <= atarget.depth)
                        {
                            aOccluded[hullcount] = true;
                            hosters[hullcount] = acluder;
                        }
                        allocludedcount++;
                    }
                    hullcount++;
                }
                atarget.occluded = aOccluded;
                atarget.occludcount = allocludedcount;

                //确定支撑物体
                if (hosters[1] != null && hosters[1] == hosters[2] && hosters[1] == hosters[3])
                {
                    atarget.host = hosters[1];
                }
                else
                {
                    // Otherwise, with more than two containments, each corner votes for its
                    // largest containing hull. Strict comparison gives ties to the lower hull
                    // index, and the winner becomes attachhost only with at least 3 votes.
                    // Example: votes 0, 4, 2 pick hull 1.
                    if (allocludedcount > 2)
                    {
                        //投票机制确定它的最近邻居
                        //计算支撑权值
                        int[] suppportvotes = new int[alignedhulls.Count];
                        foreach (Hull hh in occcluders)
                        {
                            if (hh == null) continue;
                            suppportvotes[hh.index]++;
                        }

                        int maxvotes = -1;
                        Hull resultc = null;
                        for (int i = 0; i < alignedhulls.Count; i++)
                        {
                            if (maxvotes < suppportvotes[i])
                            {
                                maxvotes = suppportvotes[i];
                                resultc = alignedhulls[i];
                            }
                        }
                        if (maxvotes > 2)
                        {
                            atarget.attachhost = resultc;
                        }
                    }
                }
            }

            foreach (Hull ahull in alignedhulls)
            {
                if (ahull.occludcount > 2)
                {
                    // Hulls contained more than twice have their occlusion flags cleared so
                    // FitAlingedBox can try all six edge triples.
                    Array.Clear(ahull.occluded, 0, ahull.occluded.Length);
                }
                PolyProxy apoly = null;
                if (ahull.host == null)
                {
                    int effectiveidx = FindShape2DAttachIndex(ahull);
                    apoly = FitAlingedBox(ahull);
                }
                else
                {
                    apoly = FitAlingedBox(ahull);
                }
                if (apoly == null)
                {
                    // A hull with no usable edge triple stops the whole fit with an exception, and
                    // the proxies added before it stay in polyproxies.
                    throw new ArgumentException("failed to fit a proxy!");
                }
                apoly.index = ahull.index;
                apoly.depth = ahull.depth;
                FindProxyEnclosingImgLine(apoly);
                polyproxies.Add(apoly);
            }
            // Finalizing runs only after every proxy exists and has its enclosing lines.
            foreach (PolyProxy proxy in polyproxies)
            {
                FinalizeProxy(proxy);
            }
        }

        /// <summary>
        /// refit a selected objects
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public PolyProxy Fit(int index)
        {
            // The bounds are checked against objectprofiles but alignedhulls is indexed, so the
            // two lists must have the same count. The new proxy is returned without being stored
            // in polyproxies and without enclosing lines.
            if (index < 0 || index >= objectprofiles.Count) return null;

            Hull ahull = alignedhulls[index];
            PolyProxy apoly = null;
            apoly = FitAlingedBox(ahull);
            if (apoly == null)
            {
                throw new ArgumentException("failed to fit a proxy!");
            }
            apoly.index = ahull.index;
            apoly.depth = ahull.depth;

            FinalizeProxy(apoly);
            return apoly;
        }

        /// <summary>
        /// 如果两个polyproxy1存在在支撑关系时，这种情况下将support objects和支撑物体的line相对应，然后把他们的线段相结合
        /// support object在前，host 在后
        /// </summary>
        public void AlignObjects()
        {
            int count = 0;
            foreach (Hull hull in alignedhulls)
            {
                if (hull.host != null)
                {
                    int aidx = alignedhulls.IndexOf(hull);
                    int hostidx = alignedhulls.IndexOf(hull.host);
                    // Proxies are looked up by the hull's position, relying on polyproxies and
                    // alignedhulls sharing order as Fit builds them.
                    AlignOnObjects(new PolyProxy[] { polyproxies[aidx], polyproxies[hostidx] });
                    count++;
                }
            }
            Program.OutputText("aligned " + count + " on-object proxies", true);
            // Every proxy is finalized after the on-object alignment, before the attach pass,
            // which finalizes only the proxy it moves.
            foreach (PolyProxy pp in polyproxies) FinalizeProxy(pp);

            //attached 支撑
            count = 0;
            foreach (Hull hull in alignedhulls)
            {
                if (hull.attachhost != null)
                {
                    int aidx = alignedhulls.IndexOf(hull);
                    int hostidx = alignedhulls.IndexOf(hull.attachhost);
                    AlignAttachingObjects(new PolyProxy[] { polyproxies[aidx], polyproxies[hostidx] });
                    FinalizeProxy(polyproxies[aidx]);
                    count++;
                }
            }
            Program.OutputText("aligned " + count + " attaching proxies", true);
        }

        public void ReFit()
        {
            // Refits the selected hull starting from the selected edge and puts the result in
            // polyproxies at that hull's position.
            if (selectedhull == null || selectedlinesegment == null) return;
            int lineidx = selectedhull.linesegments.IndexOf(selectedlinesegment);
            PolyProxy sel = FitBox(selectedhull, lineidx);
            if (sel == null) return;
            FinalizeProxy(sel);
            // srcenclosingtxtquad is taken from the new proxy's points after finalizing.
            sel.srcenclosingtxtquad = GetPointsEnclosingQuad(sel.points);
            int idx = alignedhulls.IndexOf(selectedhull);
            polyproxies[idx] = sel;
        }

        /// <summary>
        /// Replaces the selected proxy with a planar quad built from one of its polygons; by
        /// default this is the first polygon.
        /// </summary>
        public void RefitPlanar()
        {
            if (selectedproxy == null)
                return;
            Polygon selpoly = selectedproxy.polygons[0];
            if (selectedproxy.jointproxy != null)
            {
                Point2 u = selectedproxy.jointline.u;
                Point2 v = selectedproxy.jointline.v;
                double maxsize=-1;
                foreach (Polygon pp in selectedproxy.polygons)
                {
                    // With a joint, only polygons holding both endpoints of the joint line are
                    // considered. The largest is chosen by the product of the two edge lengths
                    // from its first 3D point. Example: edges 2 and 3 give 6, which beats 2 by 2
                    // giving 4.
                    if (pp.points.Contains(u) && pp.points.Contains(v))
                    {
                        Vector3d vec = (pp.points3[1].pos - pp.points3[0].pos);
                        double size = vec.Length() * (pp.points3[2].pos - pp.points3[0].pos).Length();
                        if (size > maxsize)
                        {
                            maxsize = size;
                            selpoly = pp;
                        }
                    }
                }
            }
            PolyProxy apxy = new PolyProxy(selpoly.points, selpoly.points3);
            apxy.MakePlanarQuad();
            if (selectedproxy.jointproxy != null)
            {
                apxy.jointproxy = selectedproxy.jointproxy;
                // The joint link is rewired in both directions so the partner proxy points at the
                // replacement.
                selectedproxy.jointproxy.jointproxy = apxy;
                apxy.isjointhoster = selectedproxy.isjointhoster;
                int pidx = selpoly.points.IndexOf(selectedproxy.jointline.u);
                // The joint line is the new polygon's segment whose index matches the position of
                // the old joint start point in selpoly.points.
                apxy.jointline = apxy.polygons[0].linesegments[pidx];
            }
            // The new proxy takes the old one's list position and becomes the selection.
            polyproxies[polyproxies.IndexOf(selectedproxy)] = apxy;
            selectedproxy = apxy;
        }
        #endregion
        #region Fitting Targets
        /// <summary>
        /// Fit all 6 lines of hull using three line pairs
        /// </summary>
        /// <param name="hull"></param>
        /// <returns></returns>
        public PolyProxy FitAlingedBox(Hull hull)
        {
            // Tries each of the six edges as the start of three consecutive hull edges, builds a
            // box from each triple and keeps the one with the lowest fitting cost. Returns null
            // when no triple is allowed.
            List<LineSegment> hlnss = hull.linesegments;
            LineSegment[] sls = new LineSegment[3];
            PolyProxy minProxy = null;
            double mincost = double.MaxValue;
            for (int i = 0; i < 6; i++)
            {
                //try to make three segments
                int idx0 = i;
                int idx1 = (i + 1) % 6;
                int idx2 = (i + 2) % 6;
                int idx3 = (i + 3) % 6;

                //不允许匹配到遮挡线段上
                if (hull.occluded != null &&
                (hull.occluded[idx0] && hull.occluded[idx1]
                || hull.occluded[idx1] && hull.occluded[idx2]
                || hull.occluded[idx2] && hull.occluded[idx3])) continue;

                

                LineSegment ls0 = hlnss[idx0];
                LineSegment ls1 = hlnss[idx1];
                LineSegment ls2 = hlnss[idx2];
                // The three edges must carry three different vanishing indices, so they fill slots
                // 0, 1 and 2 of sls exactly once each. MakeAlignedBox then receives them in
                // vanishing point order.
                if (ls0.vanishingindex == ls1.vanishingindex) continue;
                if (ls0.vanishingindex == ls2.vanishingindex) continue;
                if (ls1.vanishingindex == ls2.vanishingindex) continue;
                sls[ls0.vanishingindex] = ls0;
                sls[ls1.vanishingindex] = ls1;
                sls[ls2.vanishingindex] = ls2;

                //make proxy
                PolyProxy apolyproxy = MakeAlignedBox(sls[0], sls[1], sls[2], hull.vps);

                //assign depth of bounding box
                apolyproxy.index = hull.index;
                FindProxyFittingCost(apolyproxy);

                //keep low cost proxy
                double cost = apolyproxy.fittingcost;
                if (cost < mincost)
                {
                    mincost = cost;
                    minProxy = apolyproxy;
                }
            }

            return minProxy;
        }

        /// <summary>
        /// Scores a proxy against its object's segment label; lower is better. Example: segcount
        /// 1000 with 800 covered and 150 uncovered edge pixels gives 1 - 0.8 + 0.15 = 0.35.
        /// </summary>
        private void FindProxyFittingCost(PolyProxy proxy)
        {
            double fittingcost = 0;
            // Labels in segments and imagelabel are offset by one from proxy index, so proxy 0
            // uses label 1.
            int index = proxy.index + 1;
            int segcount = segments[index].Count;

            Quad enclosingquad = GetPointsEnclosingQuad(alignedhulls[proxy.index].points);
            Vector2d u = enclosingquad.points[0].pos;
            Vector2d v = enclosingquad.points[2].pos;
            int insidecount = 0;
            int outsidecount = 0;
            // The scan covers the enclosing quad of the aligned hull, with corner 0 as the start
            // and corner 2 as the exclusive end. It skips pixels outside the image and pixels
            // outside every proxy polygon.
            for (int x = (int)u.x; x < (int)v.x; x++)
            {
                for (int y = (int)u.y; y < (int)v.y; y++)
                {
                    if (x < 0 || x >= imgwidth || y < 0 || y >= imgheight)
                        continue;

                    //location of this pixel
                    Vector2d pixelpos = new Vector2d(x, y);

                    //如果pixel在proxy外部，忽略
                    bool have = false;
                    foreach (Polygon pp in proxy.polygons)
                    {
                        if (Shape2D.PointInPoly(pixelpos, pp))
                        {
                            have = true;
                            break;
                        }
                    }
                    if (!have)
                        continue;

                    //如果这个pixel是edge pixel, 且没有被这个proxy覆盖
                    if (imagelabel[y, x] == 0)
                        outsidecount++;
                    //否则，这个edge pixel被覆盖了
                    else if (imagelabel[y, x] == index)
                        insidecount++;
                }
            }

            //test incomplete rate of each proxy according to its top-down view
            List<LineSegment> convlines = null;
            if (objectimglines != null)
            {
                convlines = objectimglines[proxy.index];
            }
            else
            {
                convlines = FindInObjectImgLines(objectconvexhulls[proxy.index]);
            }

            //use lines(直線+曲線)
            List<LineSegment> proxyedges = new List<LineSegment>();
            proxyedges.AddRange(proxy.polygons[0].linesegments);
            proxyedges.AddRange(proxy.polygons[1].linesegments);
            // Edges of the box are the edges of its first two polygons plus one edge joining each
            // vertex of polygon 0 to the vertex with the same index in polygon 1.
            int zzidx = 0;
            foreach (Point2 zp in proxy.polygons[0].points)
            {
                proxyedges.Add(new LineSegment(zp, proxy.polygons[1].points[zzidx++]));
            }
            int exceedcount = 0;
            foreach (LineSegment dl in proxyedges)
            {
                foreach (LineSegment cl in convlines)
                {
                    double da = Distance2Line(dl.u.pos, cl.u.pos, cl.v.pos);
                    double db = Distance2Line(dl.v.pos, cl.u.pos, cl.v.pos);
                    // An edge counts once when both its endpoints lie within 3 pixels of the
                    // infinite line through some object line.
                    if (da < 3 && db < 3)
                    {
                        //不完整
                        exceedcount++;
                        break;
                    }
                }
            }
            double incompleterate = (double)exceedcount / proxyedges.Count;


            fittingcost = 1 - ((double)(insidecount) / segcount) +
                (double)outsidecount / segcount;
            proxy.fittingcost = fittingcost;
        }

        /// <summary>
        /// Fit adjacent three lines
        /// </summary>
        /// <param name="hull"></param>
        /// <param name="lineindex"></param>
        /// <returns></returns>
        public PolyProxy FitBox(Hull hull, int lineindex)
        {
            List<LineSegment> hlnss = hull.linesegments;
            LineSegment[] sls = new LineSegment[3];
            int idx0 = (lineindex -1 + 6) % 6;
            int idx1 = (lineindex + 1) % 6;
            LineSegment ls0 = hlnss[lineindex];
            LineSegment ls1 = hlnss[idx0];
            LineSegment ls2 = hlnss[idx1];
            if (ls0.vanishingindex == ls1.vanishingindex) return null;
            if (ls0.vanishingindex == ls2.vanishingindex) return null;
            if (ls1.vanishingindex == ls2.vanishingindex) return null;
            sls[ls0.vanishingindex] = ls0;
            sls[ls1.vanishingindex] = ls1;
            sls[ls2.vanishingindex] = ls2;

            //make proxy
            return MakeAlignedBox(sls[0], sls[1], sls[2], hull.vps);
        }
        #endregion
        #endregion
    }
}
