/*
 * Builds cutting planes through a proxy box and uses them to split that box into smaller proxies.
 * CreateUserSlice and CreateSuggestSlices pick two opposite faces from the box frame axis a 3D
 * line runs along. They interpolate a quad between those faces and project it to the image with
 * cameracalibrator. AddUserSlice or GetCuttingPlanesByUserSketch collect slices in userquadslices,
 * and DecomposeBox turns their sorted ratios into a grid of sub-boxes that replace selectedproxy
 * in polyproxies. DecomposeBoxByUserShape instead maps the latest sketched shape onto
 * selectedpolyface and extrudes the region graph's loops into new proxies. Other helpers merge
 * collinear segments, snap sketch edges to image edges and derive suggested slices from object
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyGeometry;
using System.Drawing.Drawing2D;
using Emgu.CV;
using Emgu.CV.UI;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using Tao.OpenGl;
using Tao.Platform.Windows;
using MyCholmodSolver;
using iGraphCut;


namespace melreBex
{
    public partial class ImageManipulator : IDisposable
    {
        /// <summary>
        /// Makes one slice at ratio r between two opposite faces of box and stores it in
        /// currquadslice. The face pair is chosen by the frame axis the line most nearly follows,
        /// so the line must lie within that cone of one axis or pa and pb stay null. sliceindex is
        /// 0, 1 or 2 for x, y or z, and DecomposeBox later reads it together with sliceratio.
        /// </summary>
        public void CreateUserSlice(double r, LineSegment line, PolyProxy box)
        {            
            Vector3d d = (line.v3.pos - line.u3.pos).Normalize();
            Polygon pa = null;
            Polygon pb = null;
            int sliceIdx = -1;

            // 0.8 is the cosine of about 37 degrees. The axes are tested in x, y, z order and the
            // first one that passes wins.
            if (Math.Abs(d.Dot(box.frame.x)) > 0.8)
            {
                pa = box.polygons[2];
                pb = box.polygons[4];
                sliceIdx = 0;
            }
            else if (Math.Abs(d.Dot(box.frame.y)) > 0.8)
            {
                pa = box.polygons[5];
                pb = box.polygons[3];
                sliceIdx = 1;
            }
            else if (Math.Abs(d.Dot(box.frame.z)) > 0.8)
            {
                pa = box.polygons[0];
                pb = box.polygons[1];
                sliceIdx = 2;
            }

            Point3 u = line.u3;
            Point3 v = line.v3;

            if (pb.points3.Contains(u))
            {
                Point3 tt = u;
                u = v;
                v = tt;
            }

            List<Point3> newpoint3 = new List<Point3>();
            // Corners of pa and pb are paired by list index, so both faces must list matching
            // corners in the same order and count. Each new corner is r*p0 + (1-r)*p1, so r = 1
            // lands on pa and r = 0 on pb. With r = 0.25 the corner sits a quarter of the way from
            // pb toward pa.
            for (int i = 0; i < pa.points3.Count; i++)
            {
                Point3 p0 = pa.points3[i];
                Point3 p1 = pb.points3[i];
                newpoint3.Add(new Point3(p0.pos * r + (1 - r) * p1.pos));
            }

            List<Point2> newpoint2 = new List<Point2>();
            foreach (Point3 v3 in newpoint3)
            {
                // Each 3D corner is projected to image coordinates so the slice can be drawn and
                // hit-tested in 2D, as SelectCuttingPlane does with its points.
                Point2 v2 = new Point2(cameracalibrator.ComputePointImgPos(v3.pos));
                newpoint2.Add(v2);
            }

            this.currquadslice = new Polygon(newpoint2);
            currquadslice.points3 = newpoint3;
            currquadslice.sliceindex = sliceIdx;
            currquadslice.sliceratio = r;
            // Fills in the center, normal and segments that later code reads from a slice polygon.
            currquadslice.ComputeCenter3();
            currquadslice.ComputeNormal();
            currquadslice.ComputeLinesegmentsP3();
        }

        /// <summary>
        /// Replaces the suggestion list with evenly spaced slices between the same kind of face
        /// pair as CreateUserSlice. The spacing comes from r folded into 0..0.5. For the y axis the
        /// pair order here is polygons[3], polygons[5], the reverse of CreateUserSlice, so a given
        /// ratio is measured from the other face.
        /// </summary>
        public void CreateSuggestSlices(double r, LineSegment line, PolyProxy box)
        {
            Vector3d d = (line.v3.pos - line.u3.pos).Normalize();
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

            Point3 u = line.u3;
            Point3 v = line.v3;

            if ((v.pos - u.pos).Dot(pb.center.pos - pa.center.pos) < 0)
            {
                Point3 tt = u;
                u = v;
                v = tt;
            }

            // Folding keeps rr at or below 0.5, so n is at least 2 and at least one slice is made.
            // For r = 0.3, n = (int)3.33 = 3 and slices go at 1/3 and 2/3. For r = 0.5, n = 2 and
            // a single slice goes at 0.5.
            double rr = r > 0.5 ? 1 - r : r;
            int n = (int)(1 / rr);
            Program.SetStatus("(" + n + ")");
            double delta = 1.0 / n;


            // Clearing currquadslice matters because AddUserSlice commits the suggestions only
            // when no single user slice is pending.
            currsuggestslices.Clear();
            currquadslice = null;

            for (int k = 1; k < n; k++)
            {
                double r1 = k * delta;

                List<Point3> newpoint3 = new List<Point3>();
                for (int i = 0; i < pa.points3.Count; i++)
                {
                    Point3 p0 = pa.points3[i];
                    Point3 p1 = pb.points3[i];
                    newpoint3.Add(new Point3(p0.pos * r1 + (1 - r1) * p1.pos));
                }

                List<Point2> newpoint2 = new List<Point2>();
                foreach (Point3 v3 in newpoint3)
                {
                    Point2 v2 = new Point2(cameracalibrator.ComputePointImgPos(v3.pos));
                    newpoint2.Add(v2);
                }

                Polygon s = new Polygon(newpoint2);
                s.points3 = newpoint3;
                s.sliceindex = sliceIdx;
                s.sliceratio = r1;
                s.ComputeCenter3();
                s.ComputeNormal();
                s.ComputeLinesegmentsP3();

                currsuggestslices.Add(s);
            }
        }

        /// <summary>
        /// Commits the pending slice into userquadslices: the single currquadslice if it is set and
        /// not yet present, otherwise every suggested slice not already in the list. Repeated calls
        /// add nothing new.
        /// </summary>
        public void AddUserSlice()
        {
            if (userquadslices == null)
                userquadslices = new List<Polygon>();

            if (currquadslice != null && !userquadslices.Contains(currquadslice))
            {
                userquadslices.Add(currquadslice);
            } else
            {
                if (currsuggestslices.Count > 0)
                {
                    foreach (Polygon p in currsuggestslices)
                    {
                        if (!userquadslices.Contains(p))
                            userquadslices.Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the user slice that has a projected corner nearest the mouse, after converting
        /// the mouse position with GetActualGLPoint. Distance is measured to corners only, not to
        /// edges. If even the nearest corner is more than 50 units away, nothing is selected.
        /// </summary>
        public void SelectCuttingPlane(Vector2d mousepos)
        {
            if (userquadslices == null)
                return;

            GetActualGLPoint(ref mousepos);

            double mind = double.MaxValue;
            Polygon minp = null;

            foreach (Polygon p in userquadslices)
            {
                foreach (Point2 v in p.points)
                {
                    double d = (v.pos - mousepos).Length();
                    if (d < mind)
                    {
                        mind = d;
                        minp = p;
                    }
                }
            }

            this.selectedpolyface = minp;
            if (mind > 50)
                this.selectedpolyface = null;
        }

        /// <summary>
        /// Adds the selected slice to selectedfaces at most once.
        /// </summary>
        public void AddSelectedCuttingPlane()
        {
            if (this.selectedpolyface != null && !this.selectedfaces.Contains(this.selectedpolyface))
                selectedfaces.Add(this.selectedpolyface);
        }

        /// <summary>
        /// Removes the selected slice from userquadslices and empties all of selectedfaces, not
        /// just its entry.
        /// </summary>
        public void DeleteSelectedCuttingPlane()
        {
            if (userquadslices == null || this.selectedpolyface == null)
                return;

            userquadslices.Remove(this.selectedpolyface);
            selectedfaces.Clear();
            this.selectedpolyface = null;
        }

        /// <summary>
        /// Groups segments greedily and replaces each group of two or more with a single fitted
        /// segment. Members must share a vanishing index, share at least one box face that holds
        /// both endpoints of each, and be collinear with some earlier member. Segments that lie in
        /// no face never join a group and pass through unchanged.
        /// </summary>
        public void MergeLineSegments(List<LineSegment> oldlines, PolyProxy box, out List<LineSegment> newlines)
        {
            int n = oldlines.Count;

            // linepolys[i] lists the indices in box.polygons of the faces that contain both
            // endpoints of segment i in 2D.
            List<int>[] linepolys = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                linepolys[i] = new List<int>();

                LineSegment line = oldlines[i];
                int polyindex = 0;
                foreach (Polygon p in box.polygons)
                {
                    if (Shape2D.PointInPoly(line.u.pos, p) && Shape2D.PointInPoly(line.v.pos, p))
                    {
                        linepolys[i].Add(polyindex);
                    }
                    polyindex++;
                }
            }
            
            // markers[j] is set once segment j has been absorbed into an earlier group, so it is
            // neither started as a group nor output again.
            bool[] markers = new bool[n];

            newlines = new List<LineSegment>();

            for (int i = 0; i < n; i++)
            {
                if (markers[i])
                    continue;

                LineSegment line1 = oldlines[i];
                List<LineSegment> group = new List<LineSegment>();
                group.Add(line1);

                for (int j = i + 1; j < n; j++)
                {
                    LineSegment line2 = oldlines[j];

                    if (markers[j] || line2.vanishingindex != line1.vanishingindex)
                        continue;

                    bool checkpassed = false;
                    foreach (int k in linepolys[j])
                    {
                        if (linepolys[i].Contains(k))
                        {
                            checkpassed = true;
                            break;
                        }
                    }

                    if (!checkpassed)
                        continue;

                    // Collinearity is tested against every member already in the group, so groups
                    // can chain. A segment is visited once per outer i, though, so one rejected
                    // before a linking member joins is not rechecked.
                    bool iscolinear = false;
                    foreach (LineSegment l in group)
                    {
                        if (IsColinear(l, line2))
                        {
                            iscolinear = true;
                            break;
                        }
                    }

                    if (iscolinear)
                    {
                        markers[j] = true;
                        group.Add(line2);
                    }

                }

                if (group.Count > 1)
                {
                    List<Vector2d> pnts = new List<Vector2d>();
                    List<double> ws = new List<double>();
                    // Both endpoints of a segment are weighted by its length, so a 40-pixel
                    // segment pulls the fit four times as hard as a 10-pixel one.
                    foreach (LineSegment line in group)
                    {
                        pnts.Add(line.u.pos);
                        pnts.Add(line.v.pos);
                        ws.Add(line.length);
                        ws.Add(line.length);
                    }

                    Vector3d bfl = LeastSquaresLineFitting(pnts.ToArray(), ws.ToArray());

                    // The merged segment's ends are the feet of group[0]'s endpoints on the fitted
                    // line, so it spans the first segment's extent, not the union of the group.
                    Vector2d hu = FindFootPrint(group[0].u.pos, bfl);
                    Vector2d hv = FindFootPrint(group[0].v.pos, bfl);
                    LineSegment newline = new LineSegment(new Point2(hu), new Point2(hv));
                    newline.vanishingindex = group[0].vanishingindex;

                    newlines.Add(newline);
                }
                else
                    newlines.Add(line1);
            }
        }

        /// <summary>
        /// Splits selectedproxy along all of userquadslices into a grid of sub-boxes and puts them
        /// in polyproxies in its place. Each axis gets the ratio list {1, slice ratios, 0} sorted
        /// in descending order. With one x slice at 0.4 and none on y or z, the lists are
        /// [1,0.4,0], [1,0] and [1,0], giving 3x2x2 grid points and 2x1x1 = 2 boxes.
        /// </summary>
        public void DecomposeBox()
        {
            List<Polygon> slices = userquadslices;
            PolyProxy box = selectedproxy;

            if (box == null || slices == null || slices.Count < 1)
                return;

            // Seeding 1 and 0 on every axis keeps the outer faces of the box as grid planes even
            // when an axis has no slice.
            List<double>[] slideratios = new List<double>[3];
            for (int k = 0; k < 3; k++)
            {
                slideratios[k] = new List<double>();
                slideratios[k].Add(1);
            }

            foreach (Polygon p in slices)
            {
                // Each slice's sliceindex must be 0, 1 or 2. Two slices with equal ratios on one
                // axis produce a cell of zero thickness.
                slideratios[p.sliceindex].Add(p.sliceratio);
            }

            for (int k = 0; k < 3; k++)
            {
                slideratios[k].Add(0);
            }


            for (int k = 0; k < 3; k++)
            {
                slideratios[k].Sort();
                slideratios[k].Reverse();
            }

            // Offsets are taken relative to corner 3: off1 = (1-s1)(c0-c3), off2 = (1-s2)(c2-c3)
            // and off3 = (1-s3)(c7-c3). All ratios at 1 give corner 3, and all at 0 give
            // c0+c2+c7-2*c3, the far corner of a parallelepiped.
            Vector3d O = box.points3[3].pos;
            Vector3d x = box.points3[0].pos;
            Vector3d y = box.points3[3].pos;
            Vector3d xx = box.points3[2].pos;
            Vector3d yy = box.points3[3].pos;
            Vector3d zz = box.points3[7].pos;

            Vector3d o = O;

            int res1 = slideratios[0].Count;
            int res2 = slideratios[1].Count;
            int res3 = slideratios[2].Count;
            // cuts holds 3D grid points and cutsv their image projections, both indexed in
            // descending ratio order per axis.
            Point3[,,] cuts = new Point3[res1, res2, res3];
            Point2[,,] cutsv = new Point2[res1, res2, res3];
            for (int i = 0; i < slideratios[0].Count; i++)
            {
                double s1 = slideratios[0][i];
                Vector3d off1 = O * s1 + (1 - s1) * x;
                off1 -= o;
                for (int j = 0; j < slideratios[1].Count; j++)
                {
                    double s2 = slideratios[1][j];
                    Vector3d off2 = y * s2 + (1 - s2) * xx;
                    off2 -= o;
                    for (int k = 0; k < slideratios[2].Count; k++)
                    {
                        double s3 = slideratios[2][k];
                        Vector3d off3 = yy * s3 + (1 - s3) * zz;
                        off3 -= o;
                        cuts[i, j, k] = new Point3(new Vector3d(o + off1 + off2 + off3));
                        cutsv[i, j, k] = new Point2(cameracalibrator.ComputePointImgPos(cuts[i, j, k].pos));
                    }
                }
            }

            List<PolyProxy> newboxes = new List<PolyProxy>();
            for (int idx1 = 0; idx1 < slideratios[0].Count - 1; idx1++)
            {
                for (int idx2 = 0; idx2 < slideratios[1].Count - 1; idx2++)
                {
                    for (int idx3 = 0; idx3 < slideratios[2].Count - 1; idx3++)
                    {
                        // Every cell is built from its eight neighbouring grid points, the k layer
                        // first and then k+1, in the same order for the 3D and 2D arrays so their
                        // indices agree.
                        Point3[] p3s = new Point3[]{cuts[idx1 + 1, idx2, idx3], cuts[idx1, idx2, idx3],
                            cuts[idx1, idx2 + 1, idx3], cuts[idx1 + 1, idx2 + 1, idx3],
                            cuts[idx1 + 1, idx2, idx3 + 1], cuts[idx1, idx2, idx3 + 1],
                            cuts[idx1, idx2 + 1, idx3 + 1], cuts[idx1 + 1, idx2 + 1, idx3+1]};

                        Point2[] p2s = new Point2[]{cutsv[idx1 + 1, idx2, idx3], cutsv[idx1, idx2, idx3],
                            cutsv[idx1, idx2 + 1, idx3], cutsv[idx1 + 1, idx2 + 1, idx3],
                            cutsv[idx1 + 1, idx2, idx3 + 1], cutsv[idx1, idx2, idx3 + 1],
                            cutsv[idx1, idx2 + 1, idx3 + 1], cutsv[idx1 + 1, idx2 + 1, idx3+1]};

                        PolyProxy newbox = new PolyProxy(p2s, p3s);
                        newbox.MakeBox();
                        newboxes.Add(newbox);
                    }
                }
            }

            // Visibility is computed for every new box first, because the next pass then hides
            // visible faces whose projected points all appear among another new box's points,
            // which are the inner faces shared by adjacent cells.
            foreach (PolyProxy newbox in newboxes)
            {
                FindProxyVisibility(newbox);
            }

            foreach (PolyProxy newbox in newboxes)
            {
                foreach (Polygon p in newbox.polygons)
                {
                    if (p.visible)
                    {
                        bool contains = false;
                        foreach (PolyProxy np in newboxes)
                        {
                            if (np == newbox)
                                continue;

                            contains = true;
                            foreach (Point2 v in p.points)
                            {
                                if (!np.points.Contains(v))
                                {
                                    contains = false;
                                    break;
                                }
                            }

                            if (contains)
                                break;
                        }

                        if (contains)
                            p.visible = false;
                    }
                }
            }

            foreach (PolyProxy nb in newboxes)
            {
                // New boxes inherit the old box's segindex before their 3D info is computed.
                nb.segindex = selectedproxy.segindex;
                nb.Compute3DInfo();
            }

            int count = newboxes.Count;
            // RemoveRedundancyProxies may drop boxes; the difference in count is logged.
            RemoveRedundancyProxies(selectedproxy, ref newboxes);
            Program.OutputText("removed " + (count - newboxes.Count) + " redundancy boxes,", true);

            // Texture regions are reassigned from the old box to the new ones before they are
            // finalized and swapped into polyproxies. Afterwards all slicing and selection state
            // is cleared so the next decomposition starts fresh.
            RecomputeTextureRegions(box, newboxes);
            
            foreach (PolyProxy nb in newboxes)
            {
                FinalizeProxy(nb);
            }
            polyproxies.Remove(box);
            polyproxies.AddRange(newboxes);

            this.GetAllPolygons();

            userquadslices.Clear();
            currquadslice = null;
            selectedproxy = null;
        }

        // decompose a proxy box using a sketched region
        public void DecomposeBoxByUserShape()
        {
            // Needs a selected face and at least one sketched shape; only the most recent shape is
            // used, and selectedproxy is read later on.
            if (selectedpolyface == null || sketchedshapes.Count < 1)
                return;

            // The region graph is rebuilt on every call and seeded with the outer boundary of the
            // selected face.
            regiongraph = new RegionGraph();
            // graph
            regiongraph.CreateOuterGraph(selectedpolyface);

            Shape2D shape = sketchedshapes[sketchedshapes.Count - 1];

            // homography
            Matrix3d H = ComputePolygonHomography(selectedpolyface);
            List<Point3> newpoints = new List<Point3>();
            foreach (Point2 v in shape.points)
            {
                // H maps a sketch point into the face's local plane. z is forced to 0 to keep the
                // point on that plane, and R_inv and o then return it to world space.
                Vector3d pp = H * new Vector3d(v.pos, 1);
                pp.HomogenousNormalize();
                pp.z = 0;
                Vector3d p3 = selectedpolyface.localframe.R_inv * pp + selectedpolyface.localframe.o;
                newpoints.Add(new Point3(p3));
            }

            // graph
            int onodeidx = regiongraph.nodes.Count;
            // usingsuggestions holds one flag per point added through AddUserShapePoint. Flagged
            // points were snapped to a suggestion and become outer nodes (type 1) on the face's
            // edge, while the others become inner nodes (type 2).
            int idx = 0;
            foreach (bool b in usingsuggestions)
            {
                Point3 v = newpoints[idx++];
                if (b)
                {
                    Point3 p = regiongraph.GetOuterEdgePoint(v.pos);
                    RegionGraph.RNode node = new RegionGraph.RNode(p, 1);
                    regiongraph.InsertOuterNode(node);
                }
                else
                {
                    regiongraph.CreateNode(v, 2);
                }
            }
            // Reads nodes from onodeidx onward as the shape's nodes in sketch order and joins them
            // into a closed ring. With nsize = 4 the edges are 0-1, 1-2, 2-3 and 3-0.
            int nsize = newpoints.Count;
            for (int i = 0; i < nsize; i++)
            {
                RegionGraph.RNode node1 = regiongraph.nodes[onodeidx + i];
                RegionGraph.RNode node2 = regiongraph.nodes[onodeidx + (i + 1) % nsize];
                regiongraph.CreateInnerEdge(node1, node2);
            }

            // addvec is the extrusion vector, from the selected face's center to the first other
            // face whose normal is nearly parallel (|dot| > 0.8). If no such face exists it stays
            // zero.
            Vector3d addvec = new Vector3d(0, 0, 0);
            foreach (Polygon p in selectedproxy.polygons)
            {
                if (p != selectedpolyface)
                {
                    double siminput = Math.Abs(p.normal.Dot(selectedpolyface.normal));
                    if (siminput > 0.8)
                    {
                        addvec = p.center.pos - selectedpolyface.center.pos;
                        break;
                    }
                }
            }

            List<PolyProxy> newboxes = new List<PolyProxy>();
            List<List<Point3>> loops = regiongraph.GetOutLoops();

            // find all the points in all the loops

            Set<Point3> points = new Set<Point3>();
            foreach (List<Point3> l in loops)
                foreach (Point3 v in l)
                    points.Add(v);

            // Points are deduplicated through the Set so loops sharing a point share an index.
            // index is overwritten with the position in allpoints, with front points at 0..count-1
            // and back copies at count..2*count-1.
            Point3[] allpoints = points.ToArray();
            int count = allpoints.Length;

            for (int k = 0; k < count; k++)
                allpoints[k].index = k;

            Point3[] backloop = new Point3[count];

            for (int k = 0; k < count; k++)
            {
                backloop[k] = new Point3(allpoints[k].pos + addvec);
                backloop[k].index = count + k;
            }

            Point2[] frontloop = new Point2[count];
            Point2[] backloop2 = new Point2[count];
            for (int k = 0; k < count; k++)
            {
                frontloop[k] = new Point2(cameracalibrator.ComputePointImgPos(allpoints[k].pos));
                backloop2[k] = new Point2(cameracalibrator.ComputePointImgPos(backloop[k].pos));

                frontloop[k].index = k;
                backloop2[k].index = count + k;
            }

            // Each out loop becomes one proxy, with its front points first and its back copies
            // second, in both the 2D and the 3D lists.
            foreach (List<Point3> loop in loops)
            {
                List<Point3> allboxpoints = new List<Point3>();
                List<Point2> frontboxpoints = new List<Point2>();
                List<Point2> backboxpoints = new List<Point2>();

                foreach (Point3 v in loop)
                {
                    frontboxpoints.Add(frontloop[v.index]);
                    backboxpoints.Add(backloop2[v.index]);
                    allboxpoints.Add(backloop[v.index]);
                }

                List<Point2> allboxpoints2 = new List<Point2>();
                allboxpoints2.AddRange(frontboxpoints);
                allboxpoints2.AddRange(backboxpoints);

                List<Point3> allpoints3 = new List<Point3>();
                allpoints3.AddRange(loop);
                allpoints3.AddRange(allboxpoints);

                PolyProxy pp = new PolyProxy(allboxpoints2, allpoints3);
                pp.Make();
                newboxes.Add(pp);
            }

            foreach (PolyProxy box in newboxes)
            {
                box.Compute3DInfo();
            }

            count = newboxes.Count;
            Program.OutputText("removed " + (count - newboxes.Count) + " redundancy boxes,", true);

            foreach (PolyProxy box in newboxes)
            {
                FinalizeProxy(box);
            }
            // The selected proxy is replaced, the selection is cleared and the consumed shape is
            // removed from sketchedshapes.
            polyproxies.Remove(selectedproxy);
            polyproxies.AddRange(newboxes);

            selectedproxy = null;
            selectedpolyface = null;
            sketchedshapes.Remove(shape);
        }

        /// <summary>
        /// Runs the redundancy remover with the image labels and sketched shapes, takes its final
        /// boxes as the new list through ref, and then releases it. The order matters because
        /// Release runs after the results are read.
        /// </summary>
        public void RemoveRedundancyProxies(PolyProxy oldbox, ref List<PolyProxy> newboxes)
        {
            this.RedundancyBoxRemover(oldbox, newboxes, imagelabel, sketchedshapes);
            newboxes = this.GetFinalBoxes();
            Release();
        }

        /// <summary>
        /// A face's depth is the window z of its projected 3D center.
        /// </summary>
        public void ComputeProxyFacesDepth(PolyProxy proxy)
        {
            foreach (Polygon r in proxy.polygons)
            {
                r.depth = GLUProject(r.center.pos).z;
            }
        }       

        /// <summary>
        /// Builds one list of detected lines per convex hull, in the same order as
        /// objectconvexhulls.
        /// </summary>
        void FindObjectImgLines()
        {
            objectimglines = new List<List<LineSegment>>();
            foreach (Point2[] hull in objectconvexhulls)
            {
                objectimglines.Add(FindInObjectImgLines(hull));
            }
        }

        /// <summary>
        /// Pairs the i-th object line list with the i-th proxy's vanishing points. Lists beyond the
        /// proxy count are kept as they are, and index advances only for aligned lists.
        /// </summary>
        void AlignObjectImgLinesWithBoxes()
        {
            int index = 0;
            List<List<LineSegment>> newimgobjectlines = new List<List<LineSegment>>();
            foreach (List<LineSegment> objectlines in objectimglines)
            {
                if (index >= polyproxies.Count)
                {
                    newimgobjectlines.Add(objectlines);
                    continue;
                }

                Vector2d[] vps = polyproxies[index].vps;
                List<LineSegment> newrepresents = AlignLineSegments2VPs(objectlines, vps);

                newimgobjectlines.Add(newrepresents);
                index++;
            }

            objectimglines = newimgobjectlines;
        }       

        /// <summary>
        /// Snaps each sketched edge to the closest object edge with the same vanishing index when
        /// the mean endpoint distance is under 10 pixels, and keeps it otherwise. Corner i of the
        /// shape is then moved to the intersection of edges i-1 and i, so corner 0 uses the last
        /// edge.
        /// </summary>
        void AlignUserShape2Edges(Shape2D shape)
        {
            if(shape == null || selectedproxy == null)
                return;

            // objectimglines is indexed by the proxy's index field, not by its position in
            // polyproxies.
            List<LineSegment> objectedges = objectimglines[selectedproxy.index];
            ShowLines2(objectedges);
            ShowLines2(shape.linesegments);

            double threshold = 10;            

            foreach (LineSegment l in shape.linesegments)
            {
                l.vanishingindex = FindVanishingIndex(l.u.pos, l.v.pos, selectedproxy.vps);
            }

            List<LineSegment> newls = new List<LineSegment>();
            foreach (LineSegment l in shape.linesegments)
            {
                double mind = double.MaxValue;
                LineSegment minll = null;
                foreach (LineSegment ll in objectedges)
                {
                    if (ll.vanishingindex != l.vanishingindex)
                        continue;

                    double d = (Distance2Line(ll.u.pos, l.u.pos, l.v.pos) + Distance2Line(ll.v.pos, l.u.pos, l.v.pos)) / 2;
                    if (d < mind)
                    {
                        mind = d;
                        minll = ll;
                    }
                }

                if (mind < threshold)
                    newls.Add(minll);
                else
                    newls.Add(l);
            }

            int lc = newls.Count;
            for (int i = 0; i < lc; i++)
            {
                LineSegment ll1 = newls[(i - 1 + lc) % lc];
                LineSegment ll2 = newls[i];
                Vector2d pnt = FindLinesIntersectPoint(ll1, ll2);
                shape.points[i].pos = pnt;
            }

            ShowLines2(shape.linesegments);
        }

        /// <summary>
        /// Finishes the current sketch and turns it into slices. AddUserShape must run first
        /// because it moves currsketchshape into sketchedshapes, where the shape is read back. The
        /// edges are aligned to the vanishing points, then to image edges, and the resulting slices
        /// are appended to userquadslices.
        /// </summary>
        public void GetCuttingPlanesByUserSketch()
        {
            if (currsketchshape == null || selectedproxy == null)
                return;

            AddUserShape();
            int shapeindex = sketchedshapes.Count;
            Shape2D shape = sketchedshapes[shapeindex - 1];

            shape.linesegments = this.AlignLineSegments2VPs(shape.linesegments, selectedproxy.vps);
            AlignUserShape2Edges(shape);

            List<Polygon> slices = GetSlicesFromLinesbyVisibility(shape.linesegments, selectedproxy);

            if (this.userquadslices == null)
                userquadslices = new List<Polygon>();

            userquadslices.AddRange(slices);
        }

        /// <summary>
        /// Collects every object polygon line for box.index aligned to its vanishing points, and
        /// discards lines lying along a box edge. The rest are grouped and passed to
        /// GetSlicesByLines.
        /// </summary>
        public void GetSuggestingSlices(PolyProxy box)
        {
            if (box == null)
                return;

            Vector2d[] vps = box.vps;
            List<LineSegment> alllinesegments = new List<LineSegment>();
            int csc = objectpolygons[box.index].Length;
            for (int j = 0; j < csc; j++)
            {
                Polygon pg = objectpolygons[box.index][j];
                this.ShowLines2(pg.linesegments);
                alllinesegments.AddRange(AlignPolygonLines2VPs(pg, vps));
            }

            linesegments2show = alllinesegments;
            ShowLines2(alllinesegments);

            List<LineSegment> newls = new List<LineSegment>();
            foreach (LineSegment ll in alllinesegments)
            {
                double mind = double.MaxValue;
                foreach (Polygon p in box.polygons)
                {
                    foreach (LineSegment l in p.linesegments)
                    {
                        // For each box edge the larger of the two endpoint distances is taken, so
                        // a line is discarded only when both its ends are within 5 pixels of one
                        // same edge.
                        double d = Math.Max(Distance2LineSegment(ll.u.pos, l.u.pos, l.v.pos),
                                Distance2LineSegment(ll.v.pos, l.u.pos, l.v.pos));

                        if (d < mind)
                            mind = d;
                    }
                }
                if (mind > 5)
                    newls.Add(ll);
            }

            ShowLines2(newls);

            newls = GroupLines(newls, vps);

            ShowLines2(newls);

            Program.OutputText("@getSuggestingSlices - total lines: " + newls.Count, false);

            GetSlicesByLines(newls, box);
        }
    }
}
