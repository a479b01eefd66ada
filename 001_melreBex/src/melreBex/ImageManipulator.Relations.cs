/*
 * Records relations the user assigns among proxies: coplanar faces, objects resting on others,
 * repeated groups, mirror symmetry, joints and an enclosing container. It also cuts a box into
 * bending slices with their control arrows, reads and writes camera, hexagon, symmetry-relation,
 * texture and ply files, and warps photo pixels into per-face textures. AssignRelation dispatches
 * to the relation methods. Each one writes link fields onto proxies, polygons or points, and
 * several then refresh the touched proxies through UpdateProxy and CreateProxyEditMetaphors.
 * CreateBoxBendingSlices must run before CreateBendingControlMetaphor, which returns while
 * bendingslices is null. Texture code shares the imagelabel map: ProjectTexture2Polygon keeps
 * pixels whose label equals a face's textureindex, and RecomputeTextureRegions hands labels out
 * anew.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;

namespace melreBex
{
    public partial class ImageManipulator
    {
        #region relations
        /// <summary>
        /// make the selected faces coplanar with the first one, and keep them so when propagating
        /// </summary>
        public void AlignCoplanar()
        {
            // With fewer than two faces there is nothing to align, so it returns before any editor
            // is created.
            if (selectedfaces.Count < 2)
                return;
            // The editor is built only when none exists yet.
            if (editor == null)
                CreateNonLocalEditor();

            // The first selected face is the reference, and each later face is aligned to it in
            // selection order; then the whole list, reference included, is registered as one
            // group.
            Polygon q = selectedfaces[0];
            for (int i = 1; i < selectedfaces.Count; i++)
                editor.AlignCoplanar(selectedfaces[i], q);
            editor.AddCoplanarGroup(selectedfaces);

            // Distinct makes a proxy that owns several selected faces get updated and re-equipped
            // with edit handles only once.
            foreach (PolyProxy proxy in selectedfaces.Select(p => p.hostproxy).Distinct().ToList())
            {
                UpdateProxy(proxy, null);
                CreateProxyEditMetaphors(proxy);
            }
        }

        /// <summary>
        /// assign a relation among the proxies picked in the AssignRelation mode
        /// </summary>
        public void AssignRelation(MutualRelation relation)
        {
            // Each case forwards to a relation method; relations without a case are only reported
            // through OutputText.
            switch (relation)
            {
                case MutualRelation.COPLANAR:
                    AlignCoplanar();
                    break;
                case MutualRelation.CONTAINER:
                    MakeEnclosingBox();
                    break;
                case MutualRelation.ONOBJECT:
                    // Resting needs a holder and at least one held proxy.
                    if (selectedproxies.Count < 2)
                        return;
                    // the lowest one holds the others
                    List<PolyProxy> objs = selectedproxies.OrderBy(px => px.points3.Min(p => p.pos.z)).ToList();
                    // Proxies are sorted by their lowest point's z, and all others rest on the
                    // lowest one. For minimum z of 0, 0.5 and 1.2, both upper proxies rest on the
                    // z = 0 one, whereas AssisnStacking would chain them.
                    for (int i = 1; i < objs.Count; i++)
                        PutOnObject(objs[i], objs[0]);
                    break;
                case MutualRelation.REPETITION:
                    // Repetition uses the proxies gathered by AddSelectedProxyPoint, not the
                    // current selection; AssignGroupRepetition uses the selection instead.
                    AssignRepetition(userrepiproxies);
                    break;
                case MutualRelation.SYMMETRY:
                    AssignSymmetry();
                    break;
                case MutualRelation.JOINT:
                    AssignJoint();
                    break;
                default:
                    Program.OutputText("@AssignRelation: " + relation + " is not assigned by hand", true);
                    break;
            }
        }

        /// <summary>
        /// the first selected proxy is the joint hoster; the joint lines are the closest pair of edges
        /// </summary>
        private void AssignJoint()
        {
            // Only the first two selected proxies take part; any further ones are ignored.
            if (selectedproxies.Count < 2)
                return;
            PolyProxy proxy1 = selectedproxies[0], proxy2 = selectedproxies[1];
            // An exhaustive search over every edge of every face of one proxy against every edge
            // of every face of the other.
            double mindist = double.MaxValue;
            foreach (Polygon plg1 in proxy1.polygons)
                for (int i = 0; i < plg1.linesegments.Count; i++)
                    foreach (Polygon plg2 in proxy2.polygons)
                        for (int j = 0; j < plg2.linesegments.Count; j++)
                        {
                            // Edge i runs from point i to the next point, wrapping to point 0
                            // after the last.
                            Vector3d u1 = plg1.points3[i].pos, v1 = plg1.points3[(i + 1) % plg1.points3.Count].pos;
                            Vector3d u2 = plg2.points3[j].pos, v2 = plg2.points3[(j + 1) % plg2.points3.Count].pos;
                            // The distance between two edges is the smaller endpoint-distance sum
                            // over both orientations. For u1=(0,0,0), v1=(1,0,0), u2=(1,0,0.1),
                            // v2=(0,0,0.1), the same orientation gives about 2.01 and the reversed
                            // one gives 0.2, so oppositely directed edges still match.
                            double d = Math.Min((u1 - u2).Length() + (v1 - v2).Length(), (u1 - v2).Length() + (v1 - u2).Length());
                            // A strict comparison keeps the first pair found when two pairs tie.
                            if (d < mindist)
                            {
                                mindist = d;
                                proxy1.jointline = plg1.linesegments[i];
                                proxy2.jointline = plg2.linesegments[j];
                            }
                        }
            // The link is written both ways; only the first selected proxy is flagged as the
            // hoster.
            proxy1.jointproxy = proxy2;
            proxy2.jointproxy = proxy1;
            proxy1.isjointhoster = true;
            proxy2.isjointhoster = false;
            proxy2.type = proxy1.type = ProxyType.JOINTBOX;
        }

        /// <summary>
        /// put px on host: it is aligned onto it and host carries it
        /// </summary>
        private void PutOnObject(PolyProxy px, PolyProxy host)
        {
            // onproxy is set before aligning, and px is passed ahead of host.
            px.onproxy = host;
            AlignOnObjects(new PolyProxy[] { px, host });
            UpdateProxy(px, null);
            CreateProxyEditMetaphors(px);
        }

        /// <summary>
        /// the groups of the given proxies repeat each other: editing one copies it onto the others
        /// </summary>
        private void AssignRepetition(List<PolyProxy> proxies)
        {
            // Collects each distinct group that contains any of the given proxies; a proxy in two
            // groups contributes both.
            List<ProxyGroup> groups = new List<ProxyGroup>();
            foreach (PolyProxy px in proxies)
                foreach (ProxyGroup g in proxygroups)
                    if (g.proxies.Contains(px) && !groups.Contains(g))
                        groups.Add(g);
            // If all picked proxies share one group, no repetition is assigned.
            if (groups.Count < 2)
            {
                Program.OutputText("please select proxies of at least two groups to assign repetition", true);
                return;
            }
            // Each group's reps becomes all the other collected groups and replaces any earlier
            // list. For groups A, B, C, A.reps is [B, C].
            foreach (ProxyGroup g in groups)
            {
                // A fresh copy per group lets Remove take out only that group from its own list.
                g.reps = new List<ProxyGroup>(groups);
                g.reps.Remove(g);
            }
            Program.OutputText("assigned repetition among " + groups.Count + " groups", true);
        }

        /// <summary>
        /// the first selected proxy and each other one are mirror symmetric about the plane between their centers
        /// </summary>
        public void AssignSymmetry()
        {
            if (selectedproxies.Count < 2)
            {
                Program.OutputText("please select two proxies to assign symmetry", true);
                return;
            }
            // The first proxy is paired with each other one; the other proxies are not paired
            // among themselves.
            PolyProxy p = selectedproxies[0];
            for (int k = 1; k < selectedproxies.Count; k++)
            {
                PolyProxy q = selectedproxies[k];
                // The mirror plane passes through the midpoint of the two centers, with its normal
                // along the center-to-center direction. Centers (0,0,0) and (2,0,0) give center
                // (1,0,0) and axis (1,0,0).
                Symmetry sym = new Symmetry((p.center.pos + q.center.pos) / 2, (q.center.pos - p.center.pos).Normalize());
                p.mirrorsymmetry.Add(q);
                p.symmelement.Add(sym);
                q.mirrorsymmetry.Add(p);
                q.symmelement.Add(sym);
                // Called in both directions so each side gets mirror links into the other.
                AssignMirrorPolygons(p, q, sym);
                AssignMirrorPolygons(q, p, sym);
            }
        }

        /// <summary>
        /// each polygon and point of p gets its mirror in q, as NonLocalEditor.UpdateSymmetry reads them
        /// </summary>
        private void AssignMirrorPolygons(PolyProxy p, PolyProxy q, Symmetry sym)
        {
            // Each point is reflected, and the nearest point of q is taken as its mirror. Repeated
            // calls for the same pair append another entry rather than replacing one.
            foreach (Point3 pnt in p.points3)
            {
                Vector3d m = GetMirrorSymmetryPoint(pnt.pos, sym.axis, sym.center);
                if (pnt.symmpoints == null)
                    pnt.symmpoints = new List<Point3>();
                // A full sort picks the nearest point, and ties go to the earlier point of q;
                // First throws if q has no points.
                pnt.symmpoints.Add(q.points3.OrderBy(v => (v.pos - m).Length()).First());
            }
            foreach (Polygon plg in p.polygons)
            {
                Vector3d c = GetMirrorSymmetryPoint(plg.center.pos, sym.axis, sym.center);
                // Both lists are created together and stay parallel: mirrorsymmetries[i] belongs
                // with symmelements[i], which is how SavePolygonSymmetryRelations reads them.
                if (plg.mirrorsymmetries == null)
                {
                    plg.mirrorsymmetries = new List<Polygon>();
                    plg.symmelements = new List<Symmetry>();
                }
                plg.mirrorsymmetries.Add(q.polygons.OrderBy(m => (m.center.pos - c).Length()).First());
                plg.symmelements.Add(sym);
            }
        }

        /// <summary>
        /// the groups of the selected proxies repeat each other
        /// </summary>
        public void AssignGroupRepetition()
        {
            // Forwards the current selection, so the groups of the selected proxies become
            // repetitions of each other.
            AssignRepetition(selectedproxies);
        }

        /// <summary>
        /// stack the selected proxies from the lowest up, each on the one below it
        /// </summary>
        public void AssisnStacking()
        {
            // Stacking needs a base and at least one proxy on it.
            if (selectedproxies.Count < 2)
            {
                Program.OutputText("please select at least two proxies to stack", true);
                return;
            }
            // Sorted by the lowest z, each proxy rests on the one just below. For minimum z of 0,
            // 0.5 and 1.2, the second rests on the first and the third on the second.
            List<PolyProxy> stack = selectedproxies.OrderBy(px => px.points3.Min(p => p.pos.z)).ToList();
            for (int i = 1; i < stack.Count; i++)
                PutOnObject(stack[i], stack[i - 1]);
        }

        /// <summary>
        /// enclose the selected proxies by a repetition container, the big box, and make it the handle
        /// </summary>
        public void MakeEnclosingBox()
        {
            // Only the first selected proxy is checked for a frame.
            if (selectedproxies.Count < 1 || selectedproxies[0].frame == null)
            {
                Program.OutputText("please select box proxies to enclose", true);
                return;
            }
            // The eight corners of a box bounding the whole selection.
            Vector3d[] corners = GetBoundingBoxPoints(selectedproxies);
            Point2[] pts2 = new Point2[8];
            Point3[] pts3 = new Point3[8];
            for (int i = 0; i < 8; i++)
            {
                // Each corner is projected into the image through the camera to get the
                // container's 2D points.
                pts2[i] = new Point2(cameracalibrator.ComputePointImgPos(corners[i]));
                pts3[i] = new Point3(corners[i]);
            }
            bigbox = new RepContainer(pts2, pts3);
            bigbox.MakeBox();
            bigbox.inobjects = new List<PolyProxy>(selectedproxies);
            // The container takes the current insertion index, which then decreases, so a second
            // container gets a different index: with 5, this box gets 5 and the next gets 4.
            bigbox.segindex = currinsertingindex--;
            bigbox.txtquads = new List<Polygon>();
            bigbox.Analysis();
            UpdateProxy(bigbox, null);
            CreateProxyEditMetaphors(bigbox);
            // groupindex is the group count before the add, so it equals the new group's position
            // in proxygroups.
            bigbox.groupindex = proxygroups.Count;
            proxygroups.Add(new ProxyGroup(new List<PolyProxy> { bigbox }, bigbox.groupindex));
            // The editor is rebuilt after the container and its group are registered.
            CreateNonLocalEditor();
            selectedproxy = bigbox;
        }

        /// <summary>
        /// add the proxy and its corner picked by SelectBoxPoint to the repetition
        /// </summary>
        public void AddSelectedProxyPoint()
        {
            // A proxy is added at most once, and only together with a picked corner.
            if (selectedproxy == null || selectedpoint == null || userrepiproxies.Contains(selectedproxy))
                return;
            userrepiproxies.Add(selectedproxy);
            // points and points3 are read in parallel: the index of the picked 2D corner selects
            // its 3D corner, so selectedpoints stays aligned with userrepiproxies.
            selectedpoints.Add(selectedproxy.points3[selectedproxy.points.IndexOf(selectedpoint)]);
        }

        /// <summary>
        /// pick the proxy under the mouse and its nearest corner
        /// </summary>
        public void SelectBoxPoint(Vector2d mousepos)
        {
            SelectBoxByPoint(mousepos);
            // Cleared first, so a miss or a new proxy leaves no stale corner picked.
            selectedpoint = null;
            if (selectedproxy == null)
                return;
            // mousepos is converted in place before its 2D distance to each corner is compared;
            // the nearest corner wins, and the first one wins on ties.
            GetActualGLPoint(ref mousepos);
            double mindist = double.MaxValue;
            foreach (Point2 p in selectedproxy.points)
            {
                double d = (p.pos - mousepos).Length();
                if (d < mindist)
                {
                    mindist = d;
                    selectedpoint = p;
                }
            }
        }

        /// <summary>
        /// Both lists are cleared together because they are filled in step.
        /// </summary>
        public void ClearRepProxies()
        {
            userrepiproxies.Clear();
            selectedpoints.Clear();
        }
        #endregion

        #region bending
        /// <summary>
        /// one arrow pair per bending slice of the selected proxy, moving it across the slicing axis;
        /// slices at mirrored places bend symmetrically
        /// </summary>
        public void CreateBendingControlMetaphor()
        {
            PolyProxy box = selectedproxy;
            if (box == null || box.bendingslices == null)
                return;
            // The axes are indexed 0, 1, 2 to match sliceindex.
            Vector3d[] axes = { box.frame.x, box.frame.y, box.frame.z };
            double[] lengths = { box.xlen, box.ylen, box.zlen };
            int n = box.bendingslices.Count;
            // The slicing axis is read from the first slice.
            int sliceindex = box.bendingslices[0].sliceindex;
            box.bendingmetaphors.Clear();
            for (int i = 0; i < n; i++)
            {
                Polygon s = box.bendingslices[i];
                BendingMetaphor m = new BendingMetaphor(i, s.center.pos);
                // Each slice gets arrows along the two axes other than the slicing axis, each half
                // the box extent on that axis.
                for (int k = 0; k < 3; k++)
                    if (k != sliceindex)
                        m.AddMetaphor(new TranslationMetaphor(s.center.pos, axes[k], lengths[k] / 2));
                box.bendingmetaphors.Add(m);
            }
            // Mirror plane through the box center, normal to the slicing axis.
            Symmetry sym = new Symmetry(box.center.pos, axes[sliceindex]);
            for (int i = 0; i < n; i++)
            {
                // The loop visits both i and n-1-i, so each pair is linked both ways; the middle
                // slice of an odd count would pair with itself and is skipped. For n=5 the pairs
                // are 0↔4 and 1↔3, and 2 is skipped.
                if (i == n - 1 - i)
                    continue;
                box.bendingmetaphors[i].symmetries.Add(box.bendingmetaphors[n - 1 - i]);
                box.bendingmetaphors[i].symmetryelements.Add(sym);
            }
            // The middle slice is preselected: for n=4 it is index 2.
            selectedbendingmetaphor = box.bendingmetaphors[n / 2];
        }

        /// <summary>
        /// cut the selected box at the user slices along one axis: its bending slices, from end face
        /// to end face, and the slicing boxes between them, which share the slices' points
        /// </summary>
        public void CreateBoxBendingSlices()
        {
            PolyProxy box = selectedproxy;
            // Works only on a six-faced box with at least one user slice.
            if (box == null || box.polygons.Count != 6 || userquadslices == null || userquadslices.Count < 1)
                return;
            // The axis comes from the last user slice; only user slices along that axis are used.
            int sliceindex = userquadslices[userquadslices.Count - 1].sliceindex;
            if (sliceindex < 0)
                return;
            // Maps the slice axis to the indices of the two box faces the slices run between.
            int[,] endfaces = { { 2, 4 }, { 3, 5 }, { 0, 1 } };
            Polygon pa = box.polygons[endfaces[sliceindex, 0]];
            Polygon pb = box.polygons[endfaces[sliceindex, 1]];
            Vector3d ab = pa.center.pos - pb.center.pos;

            // A ratio of 1 is face pa and 0 is face pb. A user slice's ratio is its center
            // projected onto pb→pa: with ab of length 4 and the center 1 along it, 4/16 gives
            // 0.25.
            List<double> ratios = new List<double> { 1, 0 };
            foreach (Polygon s in userquadslices)
                if (s.sliceindex == sliceindex)
                    ratios.Add((s.center.pos - pb.center.pos).Dot(ab) / ab.Dot(ab));
            // Only exact duplicates are removed; the descending order runs the slices from pa to
            // pb.
            ratios = ratios.Distinct().OrderByDescending(r => r).ToList();

            box.bendingslices = new List<Polygon>();
            foreach (double r in ratios)
                box.bendingslices.Add(GetSliceBetween(pa, pb, r, sliceindex));

            box.slicingboxes = new List<PolyProxy>();
            // Consecutive slices bound one box each, so ratios 1, 0.25, 0 give three slices and
            // two boxes.
            for (int k = 0; k + 1 < box.bendingslices.Count; k++)
            {
                // The point lists are copied, but the Point2 and Point3 objects are the slices'
                // own, so moving a slice point moves the boxes that use it.
                Polygon bot = new Polygon(new List<Point2>(box.bendingslices[k].points));
                bot.points3.AddRange(box.bendingslices[k].points3);
                Polygon top = new Polygon(new List<Point2>(box.bendingslices[k + 1].points));
                top.points3.AddRange(box.bendingslices[k + 1].points3);
                PolyProxy slicingbox = PolyProxy.MakePolyProxy(bot, top);
                // Slicing boxes keep the parent's segment index.
                slicingbox.segindex = box.segindex;
                box.slicingboxes.Add(slicingbox);
            }
        }
        #endregion

        /// <summary>
        /// number all polygons, the room's first, after the proxies changed
        /// </summary>
        private void GetAllPolygons()
        {
            // Numbers all polygons consecutively, the room box first when present and then each
            // proxy: a six-faced room takes 0–5, and the first proxy starts at 6.
            int globalindex = 0;
            List<PolyProxy> allboxes = new List<PolyProxy>();
            if (roomlayout != null)
                allboxes.Add(roomlayout.box);
            allboxes.AddRange(polyproxies);
            foreach (PolyProxy proxy in allboxes)
                foreach (Polygon plg in proxy.polygons)
                    plg.globalindex = globalindex++;
        }

        /// <summary>
        /// test the camera: print where it is and its calibration error
        /// </summary>
        public void Test2()
        {
            // Both a camera and a modelview matrix are needed; the calibration error is checked
            // only when vp2d exists.
            if (cameracalibrator == null || glmodelviewmatrix == null)
            {
                Program.OutputText("no camera to test", true);
                return;
            }
            GetGluLookAt();
            if (vp2d != null)
                CheckCalibarationError();
        }

        #region files
        /// <summary>
        /// write the camera as CameraCalibrator.Read reads it, e.g. to "&lt;imagename&gt;_camera.txt"
        /// </summary>
        public void SaveCameraParameters(string filename)
        {
            if (cameracalibrator == null)
                return;
            // StreamWriter replaces any existing file of that name.
            StreamWriter f_camera = new StreamWriter(filename);
            cameracalibrator.Save(f_camera);
            f_camera.Close();
            Program.OutputText("Saved camera parameters to: " + filename, true);
        }

        /// <summary>
        /// .six file: one line per hexagon, "x0 y0 x1 y1 ... " in image pixels; an empty line for a hexagon without points
        /// </summary>
        public void SaveHexagons(string filename)
        {
            if (hexagons == null)
            {
                Program.OutputText("no hexagons to save", true);
                return;
            }
            StreamWriter f_six = new StreamWriter(filename);
            foreach (Polygon poly in hexagons)
            {
                // A hexagon without points still writes a line, which ReadHexagons turns back into
                // an empty Polygon.
                if (poly.points != null)
                    foreach (Point2 p in poly.points)
                        f_six.Write(p.pos.x + " " + p.pos.y + " ");
                f_six.Write("\n");
            }
            f_six.Close();
            Program.OutputText("Saved hexagons file to: " + filename, true);
        }

        /// <summary>
        /// read the hexagons SaveHexagons writes
        /// </summary>
        public void ReadHexagons(string filename)
        {
            if (false == File.Exists(filename))
            {
                Program.OutputText("Failed to read hexagons file, not exist...", true);
                return;
            }
            StreamReader f_six = new StreamReader(filename);
            char[] deli = { ' ', '\t' };
            hexagons = new List<Polygon>();
            // Reads until Peek reports end of stream, one polygon per line.
            while (f_six.Peek() > -1)
            {
                string[] tokens = f_six.ReadLine().Split(deli);
                List<Point2> points = new List<Point2>();
                // Tokens are read two at a time; an unpaired last token is ignored.
                for (int j = 0; j + 1 < tokens.Length; j += 2)
                    points.Add(new Point2(new Vector2d(double.Parse(tokens[j]), double.Parse(tokens[j + 1]))));
                hexagons.Add(points.Count > 0 ? new Polygon(points) : new Polygon());
            }
            f_six.Close();
            Program.OutputText("Read " + hexagons.Count + " hexagons from: " + filename, true);
        }

        /// <summary>
        /// .rel file: one line per polygon with mirror symmetries, proxies counted as in the _cfg file (room 0):
        /// "proxy polygon count" then per mirror "proxy polygon cx cy cz ax ay az"
        /// </summary>
        public void SavePolygonSymmetryRelations(string filename)
        {
            // The room is required because its box is proxy 0 in the indexing.
            if (roomlayout == null)
                return;
            List<PolyProxy> allboxes = new List<PolyProxy>();
            allboxes.Add(roomlayout.box);
            allboxes.AddRange(polyproxies);
            StreamWriter f_rel = new StreamWriter(filename);
            int proxyindex = 0;
            foreach (PolyProxy pr in allboxes)
            {
                int polyindex = 0;
                foreach (Polygon plg in pr.polygons)
                {
                    // Only polygons with mirrors produce a line, but polyindex counts every
                    // polygon, so indices stay positional within the proxy.
                    if (plg.mirrorsymmetries != null)
                    {
                        f_rel.Write(proxyindex + " " + polyindex + " " + plg.mirrorsymmetries.Count);
                        for (int i = 0; i < plg.mirrorsymmetries.Count; i++)
                        {
                            Polygon m = plg.mirrorsymmetries[i];
                            Symmetry s = plg.symmelements[i];
                            // The mirror is given as its host's position in allboxes and its
                            // position among the host's polygons, followed by the plane center and
                            // axis.
                            f_rel.Write(" " + allboxes.IndexOf(m.hostproxy) + " " + m.hostproxy.polygons.IndexOf(m) + " " +
                                s.center.x + " " + s.center.y + " " + s.center.z + " " + s.axis.x + " " + s.axis.y + " " + s.axis.z);
                        }
                        f_rel.Write("\n");
                    }
                    polyindex++;
                }
                proxyindex++;
            }
            f_rel.Close();
            Program.OutputText("Saved polygon symmetry relations to: " + filename, true);
        }

        /// <summary>
        /// write each proxy face's texture and geometry beside the image: "&lt;imagename&gt;_proxy_&lt;i&gt;.png" and ".ply";
        /// faces without a bound texture are warped from the photo when visible
        /// </summary>
        public void SaveProxyTextures()
        {
            // i counts only faces actually written, so file numbers are contiguous; hidden faces
            // without a texture are skipped before i increases.
            int i = 0;
            foreach (PolyProxy proxy in polyproxies)
            {
                foreach (Polygon p in proxy.polygons)
                {
                    string proxyfilename = imagename + "_proxy_" + i;
                    // A bound texture is saved as is; otherwise a visible face is warped from the
                    // photo.
                    if (p.texture != null)
                        p.texture.Save(proxyfilename + ".png");
                    else if (p.visible)
                        WarpPolygonRegion2Texture(image, p).Save(proxyfilename + ".png");
                    else
                        continue;
                    SavePly(proxyfilename + ".ply", p);
                    i++;
                }
            }
            Program.OutputText("Saved " + i + " proxy textures to: " + imagename + "_proxy_*", true);
        }

        /// <summary>
        /// ascii ply of a face, its texture coordinates pointing into the png of the same name
        /// </summary>
        private void SavePly(string filename, Polygon plg)
        {
            int n = plg.points3.Count;
            StreamWriter f_ply = new StreamWriter(filename);
            f_ply.WriteLine("ply");
            f_ply.WriteLine("format ascii 1.0");
            // The ply names the png with the same base name as its texture.
            f_ply.WriteLine("comment TextureFile " + Path.GetFileNameWithoutExtension(filename) + ".png");
            f_ply.WriteLine("element vertex " + n);
            f_ply.WriteLine("property float x");
            f_ply.WriteLine("property float y");
            f_ply.WriteLine("property float z");
            f_ply.WriteLine("element face 1");
            f_ply.WriteLine("property list uchar int vertex_indices");
            f_ply.WriteLine("property list uchar float texcoord");
            f_ply.WriteLine("end_header");
            foreach (Point3 p in plg.points3)
                f_ply.WriteLine(p.pos.x + " " + p.pos.y + " " + p.pos.z);
            // The face line is the vertex count, indices 0..n-1, the texcoord count 2n, then u v
            // pairs with v flipped to 1 - y. For n=4: "4 0 1 2 3 8 u0 v0 …".
            f_ply.Write(n.ToString());
            for (int i = 0; i < n; i++)
                f_ply.Write(" " + i);
            f_ply.Write(" " + 2 * n);
            for (int i = 0; i < n; i++)
                f_ply.Write(" " + plg.assignedtextures[i].x + " " + (1 - plg.assignedtextures[i].y));
            f_ply.Write("\n");
            f_ply.Close();
        }

        /// <summary>
        /// read one alpha matte, "&lt;filename&gt;.png"; its foreground layer is the photo under the matte
        /// </summary>
        private bool ReadAlphaMatting(string filename)
        {
            string f = filename + ".png";
            if (false == File.Exists(f))
                return false;
            Image<Gray, byte> alpha = new Image<Gray, byte>(f);
            alphamasks.Add(alpha);
            // Copy with the matte as mask keeps the photo where the matte is nonzero; alphamasks
            // and foregrounds are appended in step, so a shared index pairs them.
            foregrounds.Add(image.Copy(alpha));
            return true;
        }
        #endregion

        #region textures
        /// <summary>
        /// give each proxy face that owns image pixels its own texture: the photo region under its
        /// texture coordinates, rectified, opaque where the pixels are labelled with the face's texture index
        /// </summary>
        private void ProjectTexture2Proxies()
        {
            // A sliced proxy contributes its slicing boxes instead of itself.
            List<PolyProxy> proxylist = new List<PolyProxy>();
            foreach (PolyProxy proxy in polyproxies)
            {
                if (proxy.slicingboxes == null)
                    proxylist.Add(proxy);
                else
                    proxylist.AddRange(proxy.slicingboxes);
            }
            foreach (PolyProxy proxy in proxylist)
            {
                // txtquads is rebuilt: faces with textureindex -1 own no labelled pixels and are
                // left out.
                proxy.txtquads = new List<Polygon>();
                foreach (Polygon poly in proxy.polygons)
                {
                    if (poly.textureindex == -1)
                        continue;
                    proxy.txtquads.Add(poly);
                    ProjectTexture2Polygon(poly);
                }
            }
            FindAllPolygonTextures();
        }

        private void ProjectTexture2Polygon(Polygon poly)
        {
            // Only quads are warped; other faces keep their current texture.
            if (poly.points.Count != 4)
                return;
            Vector2d[] src = poly.points.Select(p => p.texcoord).ToArray();
            // Width and height are the longer of two opposite texcoord edges plus one pixel: edges
            // 99.6 and 120.2 give w = 121.
            int w = (int)Math.Max((src[1] - src[0]).Length(), (src[2] - src[3]).Length()) + 1;
            int h = (int)Math.Max((src[3] - src[0]).Length(), (src[2] - src[1]).Length()) + 1;
            Vector2d[] rect = { new Vector2d(0, 0), new Vector2d(w, 0), new Vector2d(w, h), new Vector2d(0, h) };
            // The homography maps the rectangle corners onto texcoords 0..3, so each texture pixel
            // looks up its source in the photo and the texture has no holes.
            Matrix3d H = CameraCalibrator.ComputeHomographyMatrix(rect, src);

            Image<Bgra, byte> texture = new Image<Bgra, byte>(w, h);
            byte[, ,] s = image.Data, d = texture.Data;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    // Samples at pixel centers, then truncates to the nearest-lower photo pixel.
                    Vector3d pos = H * new Vector3d(i + 0.5, j + 0.5, 1);
                    pos.HomogenousNormalize();
                    int x = (int)pos.x, y = (int)pos.y;
                    // Texture pixels that map outside the photo are skipped.
                    if (x < 0 || x >= imgwidth || y < 0 || y >= imgheight)
                        continue;
                    for (int k = 0; k < 3; k++)
                        d[j, i, k] = s[y, x, k];
                    // Opaque only where the photo pixel carries this face's label, so pixels of
                    // other objects inside the quad stay transparent.
                    d[j, i, 3] = (byte)(imagelabel[y, x] == poly.textureindex ? 255 : 0);
                }
            }
            poly.texture = texture;
            // One-element array that CreateGLTxture fills with the GL texture name.
            poly.textid = new uint[1];
            CreateGLTxture(texture, poly.textid);
        }

        /// <summary>
        /// re-warp the texture regions of all proxies into the layer image after they moved
        /// </summary>
        private void DoAllMapping()
        {
            // Delegates entirely to DoTxtureMapping.
            DoTxtureMapping();
        }

        /// <summary>
        /// after box was decomposed into newboxes, hand its texture pixels to their front-most visible faces
        /// </summary>
        private void RecomputeTextureRegions(PolyProxy box, List<PolyProxy> newboxes)
        {
            // A box that owned no texture faces has no pixels to hand over.
            if (box.txtquads == null)
                return;
            // Only pixels labelled with the old box's texture faces are redistributed.
            List<int> labellist = box.txtquads.Select(p => p.textureindex).ToList();
            // New labels start one above the largest label in the map: with a maximum of 7, the
            // new faces get 8, 9 and so on.
            int texturecounter = imagelabel.Cast<int>().Max() + 1;
            List<Polygon> faces = new List<Polygon>();
            foreach (PolyProxy nb in newboxes)
                foreach (Polygon p in nb.polygons)
                {
                    // Every new face is reset; only visible faces can take pixels.
                    p.textureindex = -1;
                    if (p.visible)
                        faces.Add(p);
                }

            // Each pixel is tested against every visible face, so the cost is pixels × faces.
            for (int i = 0; i < imgheight; i++)
            {
                for (int j = 0; j < imgwidth; j++)
                {
                    if (!labellist.Contains(imagelabel[i, j]))
                        continue;
                    Vector2d pt = new Vector2d(j, i);
                    double dist = double.MaxValue;
                    Polygon seleface = null;
                    foreach (Polygon poly in faces)
                    {
                        if (Shape2D.PointInPoly(pt, poly))
                        {
                            // Depth is taken by projecting the pixel's point on the face back to
                            // the screen; the smallest z is front-most.
                            double d = GLUProject(ProjectScreenPoint2PolyFace(pt, poly)).z;
                            if (d < dist)
                            {
                                seleface = poly;
                                dist = d;
                            }
                        }
                    }
                    // A pixel no face covers keeps its old label.
                    if (seleface == null)
                        continue;
                    // A face gets a fresh label only when it wins its first pixel, so faces that
                    // win none stay -1 and drop out of txtquads.
                    if (seleface.textureindex == -1)
                        seleface.textureindex = texturecounter++;
                    imagelabel[i, j] = seleface.textureindex;
                }
            }

            foreach (PolyProxy nb in newboxes)
            {
                nb.txtquads = nb.polygons.Where(p => p.textureindex != -1).ToList();
                // Textures are regenerated only while textures are bound.
                if (textbinded)
                    foreach (Polygon p in nb.txtquads)
                        ProjectTexture2Polygon(p);
            }
        }
        #endregion
    }
}
