using System;
using System.Collections.Generic;
using MyGeometry;

namespace melreBex
{
    public partial class ImageManipulator
    {
        #region selection
        /// <summary>
        /// hover selection: the face under the mouse closest to the eye and its proxy;
        /// when dragging, the rotation ring or an edge of a planar proxy of the selected proxy near the mouse
        /// </summary>
        public void Select(Vector2d mousepos, bool dragging)
        {
            if (selectionfixed)
                return;

            GetActualGLPoint(ref mousepos);
            selectedmetaphor = null;
            selectedlinesegment = null;

            if (dragging && selectedproxy != null)
            {
                //handles within 10 pixels
                if (selectedproxy.rotationmetaphor != null)
                {
                    Vector3d point;
                    double dis;
                    SelectMetaphorPoint(mousepos, selectedproxy.rotationmetaphor, out point, out dis);
                    if (dis < 10)
                    {
                        selectedmetaphor = selectedproxy.rotationmetaphor;
                        return;
                    }
                }
                if (selectedproxy.polygons.Count == 1)
                {
                    foreach (LineSegment seg in selectedproxy.polygons[0].linesegments)
                    {
                        if (Distance2LineSegment(mousepos, seg.u.pos, seg.v.pos) < 10)
                        {
                            selectedlinesegment = seg;
                            return;
                        }
                    }
                }
            }

            selectedpolyface = SelectPolygonByPoint(mousepos, polyproxies);
            selectedproxy = selectedpolyface == null ? null : selectedpolyface.hostproxy;
        }

        public void SelectBox(Vector2d mousepos)
        {
            SelectBoxByPoint(mousepos);
        }

        /// <summary>
        /// select the face under the mouse closest to the eye; unless all proxies are asked for,
        /// a face of the selected proxy comes first
        /// </summary>
        public void SelectFace(Vector2d mousepos, bool allproxies = false)
        {
            GetActualGLPoint(ref mousepos);

            Polygon plg = null;
            if (!allproxies && selectedproxy != null)
                plg = SelectPolygonByPoint(mousepos, new List<PolyProxy> { selectedproxy });
            if (plg == null)
                plg = SelectPolygonByPoint(mousepos, polyproxies);

            selectedpolyface = plg;
            if (plg != null)
                selectedproxy = plg.hostproxy;
        }

        /// <summary>
        /// the polygon of the proxies containing the point, closest to the eye
        /// </summary>
        private Polygon SelectPolygonByPoint(Vector2d pos, List<PolyProxy> proxies)
        {
            double mindepth = double.MaxValue;
            Polygon closetpoly = null;
            foreach (PolyProxy proxy in proxies)
            {
                foreach (Polygon poly in proxy.polygons)
                {
                    if (Shape2D.PointInPoly(pos, poly))
                    {
                        Vector3d objcoord = ProjectScreenPoint2PolyFace(pos, poly);  // compute in object space
                        double deepval = GLUProject(objcoord).z;
                        if (deepval < mindepth)
                        {
                            mindepth = deepval;
                            closetpoly = poly;
                        }
                    }
                }
            }
            return closetpoly;
        }

        public void AddSelectedFace()
        {
            if (this.selectedpolyface != null && !this.selectedfaces.Contains(this.selectedpolyface))
                selectedfaces.Add(this.selectedpolyface);
        }

        public void AddSelectedProxy()
        {
            if (this.selectedproxy != null && !this.selectedproxies.Contains(this.selectedproxy))
                selectedproxies.Add(this.selectedproxy);
        }

        public void ClearSelectedFaces()
        {
            selectedfaces.Clear();
        }

        public void ClearSelectedProxies()
        {
            selectedproxies.Clear();
        }

        /// <summary>
        /// keep the selected proxy while the mouse moves away
        /// </summary>
        public void FixSelect()
        {
            selectionfixed = selectedproxy != null;
        }

        public void RelaseFixSelect()
        {
            selectionfixed = false;
        }

        /// <summary>
        /// fix or release the selected proxies and the proxies of the selected faces;
        /// the non-local editor leaves fixed proxies as they are
        /// </summary>
        public void SetFixedProxies()
        {
            List<PolyProxy> proxies = new List<PolyProxy>(selectedproxies);
            foreach (Polygon plg in selectedfaces)
            {
                if (!proxies.Contains(plg.hostproxy))
                    proxies.Add(plg.hostproxy);
            }
            foreach (PolyProxy proxy in proxies)
            {
                proxy.isfixed = !proxy.isfixed;
                Program.OutputText("proxy " + polyproxies.IndexOf(proxy) + (proxy.isfixed ? " fixed" : " released"), true);
            }
        }

        public void OutputSelectedFaceIndex()
        {
            if (selectedproxy == null || selectedpolyface == null)
                return;
            Program.OutputText("selected face " + selectedproxy.polygons.IndexOf(selectedpolyface), true);
        }

        /// <summary>
        /// step back to the previous element and select its proxies
        /// </summary>
        public void GetPrevElement()
        {
            if (proxygroups.Count == 0)
                return;

            currelementindex = (currelementindex <= 0 ? proxygroups.Count : currelementindex) - 1;
            ProxyGroup group = proxygroups[currelementindex];
            selectedproxies.Clear();
            selectedproxies.AddRange(group.proxies);
            selectedproxy = group.proxies[0];
            selectedpolyface = null;
            Program.OutputText("element " + currelementindex, true);
        }
        #endregion

        #region delete and copy
        /// <summary>
        /// delete the selected proxy with its bro proxies, regroup and renew the non-local editor
        /// </summary>
        public void DeleteSelectProxy()
        {
            if (selectedproxy == null)
            {
                Program.OutputText("please select a proxy to delete", true);
                return;
            }

            List<PolyProxy> deleted = GetAllBroProxies(selectedproxy);
            foreach (PolyProxy proxy in deleted)
            {
                polyproxies.Remove(proxy);
                selectedproxies.Remove(proxy);
            }
            foreach (PolyProxy proxy in polyproxies)
            {
                if (proxy.onobjects != null)
                    proxy.onobjects.RemoveAll(p => deleted.Contains(p));
            }
            selectedfaces.RemoveAll(plg => deleted.Contains(plg.hostproxy));
            selectedproxy = null;
            selectedpolyface = null;
            selectedmetaphor = null;
            selectedlinesegment = null;
            selectionfixed = false;

            GroupProxies();
            CreateNonLocalEditor();
            DoTxtureMapping();
        }

        /// <summary>
        /// leave a copy of the selected proxy with its bro proxies in place; the selected one is edited on
        /// </summary>
        public void CopySelected()
        {
            if (selectedproxy == null)
                return;

            List<PolyProxy> copies = new List<PolyProxy>();
            foreach (PolyProxy proxy in GetAllBroProxies(selectedproxy))
                copies.Add(proxy.Clone() as PolyProxy);

            foreach (PolyProxy p in copies)
            {
                p.segindex = currinsertingindex;
                UpdateProxy(p);
                CreateProxyEditMetaphors(p);
            }
            currinsertingindex--;
            polyproxies.AddRange(copies);

            GroupProxies();
            CreateNonLocalEditor();
        }

        public void UpdateProxy(PolyProxy proxy)
        {
            UpdateProxy(proxy, null);
        }
        #endregion
    }
}
