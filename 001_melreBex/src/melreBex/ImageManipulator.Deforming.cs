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
        /// <summary>
        /// rebuild the edit handles of all proxies
        /// </summary>
        public void CreateProxyEditMetaphors()
        {
            foreach (PolyProxy proxy in polyproxies)
                CreateProxyEditMetaphors(proxy);
        }

        /// <summary>
        /// rebuild the edit handles of a proxy: an arrow along the normal of each face, index-aligned with
        /// its polygons, and a ring of RotationSlices points around its base, ballsize outside its corners
        /// </summary>
        public void CreateProxyEditMetaphors(PolyProxy proxy)
        {
            Polygon bottom = proxy.polygons[0];
            double radius = 0;
            foreach (Point3 p in bottom.points3)
                radius = Math.Max(radius, (p.pos - bottom.center.pos).Length());

            proxy.transmetaphors.Clear();
            foreach (Polygon plg in proxy.polygons)
                proxy.transmetaphors.Add(new TranslationMetaphor(plg.center.pos, plg.normal, radius / 2));

            proxy.rotationmetaphor = new RotationMetaphor(bottom.center.pos, bottom.normal, radius + ballsize, RotationSlices);
        }

        /// <summary>
        /// pick the arrow of the selected proxy nearest to the mouse, and its face
        /// </summary>
        public void SelectTranslateMetaphor(Vector2d mousepos)
        {
            if (selectedproxy == null)
                return;

            double mindis = double.MaxValue;
            int index = -1;
            for (int i = 0; i < selectedproxy.transmetaphors.Count; i++)
            {
                Vector3d p;
                double dis;
                SelectMetaphorPoint(mousepos, selectedproxy.transmetaphors[i], out p, out dis);
                if (dis < mindis)
                {
                    mindis = dis;
                    index = i;
                }
            }
            if (index == -1)
                return;

            selectedmetaphor = selectedproxy.transmetaphors[index];
            selectedpolyface = selectedproxy.polygons[index];
            selectedmetaphor.start = new Point3(selectedmetaphor.center.pos);
            selectedmetaphor.end = null;

            //the arrow on the screen, y down as the mouse
            Vector3d s = GLUProject(selectedmetaphor.points[1]) - GLUProject(selectedmetaphor.points[0]);
            selectedmetaphor.screendir = new Vector2d(s.x, -s.y);
        }

        /// <summary>
        /// move the end of the selected arrow by the mouse drag along the arrow on the screen; an arrow
        /// shorter than TranslateScaleFactor pixels on the screen counts as that long
        /// </summary>
        public void SelectMetaphorTranslatePoint(Vector2d mousedownpos, Vector2d mousepos)
        {
            if (selectedmetaphor == null || selectedmetaphor.start == null)
                return;

            Vector2d s = selectedmetaphor.screendir;
            double len = Math.Max(s.Length(), TranslateScaleFactor);
            double t = (mousepos - mousedownpos).Dot(s) / (len * len);
            Vector3d arrow = selectedmetaphor.points[1] - selectedmetaphor.points[0];
            selectedmetaphor.end = new Point3(selectedmetaphor.start.pos + arrow * t);
        }

        public void SelectMetaphorStartingPoint(Vector2d mousepos)
        {
            if (selectedmetaphor == null)
                return;
            SelectMetaphorEndingPoint(mousepos);
            selectedmetaphor.start = selectedmetaphor.end;
            selectedmetaphor.end = null;
        }

        public void SelectMetaphorEndingPoint(Vector2d mousepos)
        {
            if (selectedmetaphor == null)
                return;
            Vector3d p;
            double dis;
            SelectMetaphorPoint(mousepos, selectedmetaphor, out p, out dis);
            selectedmetaphor.end = new Point3(p);
        }

        /// <summary>
        /// the point under the mouse on the plane the dragging moves on: the proxy's first face, or the
        /// room face it is attached to, as DragLineSegment, DragPlanarProxy and DragProxy choose it
        /// </summary>
        public void InitialDragging(Vector2d mousepos)
        {
            if (selectedproxy == null)
                return;
            if (selectedmetaphor != null)
                SelectMetaphorStartingPoint(mousepos);

            GetActualGLPoint(ref mousepos);
            Polygon plg = selectedproxy.polygons[0];
            int prevface = selectedproxy.prevattachindex;
            bool planar = selectedlinesegment != null || (selectedproxy.polygons.Count == 1 && selectedproxy.jointproxy == null);
            if (planar ? prevface != -1 : prevface > 1)
                plg = roomlayout.box.polygons[prevface];
            draggingpos = ProjectScreenPoint2PolyFace(mousepos, plg);
        }

        public void DeformSelectedProxy(Matrix4d T, TransformStyle style)
        {
            DeformSelectedProxy(T, style, 0);
        }

        /// <summary>
        /// apply T to the selected proxy and those coupled with it, scaling and rotating about the
        /// centre of its face pivotface (0: its base)
        /// </summary>
        public void DeformSelectedProxy(Matrix4d T, TransformStyle style, int pivotface)
        {
            if (selectedproxy == null)
                return;
            Vector3d center = new Vector3d();
            if (style != TransformStyle.Translation)
            {
                List<Point3> pivot = selectedproxy.polygons[pivotface].points3;
                foreach (Point3 p in pivot)
                    center += p.oldpos;
                center /= pivot.Count;
            }

            foreach (PolyProxy proxy in GetAllCoupledProxies(selectedproxy))
                DeformProxy(proxy, T, center);
            if (selectedproxy.isjointhoster)
                DeformProxy(selectedproxy.jointproxy, T, center);
        }

        public void DeformProxy(PolyProxy proxy, Matrix4d T)
        {
            DeformProxy(proxy, T, new Vector3d());
        }

        /// <summary>
        /// move the proxy's points from their old positions by T about center
        /// </summary>
        public void DeformProxy(PolyProxy proxy, Matrix4d T, Vector3d center)
        {
            BindTexturesBeforeMoving();
            foreach (Point3 p in proxy.points3)
                p.pos = TransformPoint(T, p.oldpos, center);
            UpdateDeformedProxy(proxy);
        }

        /// <summary>
        /// move the face's points from their old positions by T; the faces beside it share them
        /// </summary>
        public void DeformPolygon(Polygon plg, Matrix4d T)
        {
            BindTexturesBeforeMoving();
            foreach (Point3 p in plg.points3)
                p.pos = TransformPoint(T, p.oldpos, new Vector3d());
            UpdateDeformedProxy(plg.hostproxy);
        }

        public void DeformSelectedLineSegment(Matrix4d T)
        {
            if (selectedlinesegment == null)
                return;
            BindTexturesBeforeMoving();
            selectedlinesegment.u3.pos = TransformPoint(T, selectedlinesegment.u3.oldpos, new Vector3d());
            selectedlinesegment.v3.pos = TransformPoint(T, selectedlinesegment.v3.oldpos, new Vector3d());
            UpdateDeformedProxy(selectedproxy);
        }

        /// <summary>
        /// warp the photo's bound face textures to where the proxies are now, and show the result, with the
        /// shadows cast again when they are on
        /// </summary>
        public void DoTxtureMapping()
        {
            if (textbinded)
                DoTxtureMapping2();
            if (ShadowOn)
                UpdateShadowStatus();
        }

        /// <summary>
        /// move the proxy's points from where they are by T about center; with update 1 that becomes
        /// their old position too, as if an edit had ended there
        /// </summary>
        public static void TruelyDeformProxy(PolyProxy proxy, Matrix4d T, Vector3d center, int update)
        {
            foreach (Point3 p in proxy.points3)
            {
                p.pos = TransformPoint(T, p.pos, center);
                if (update == 1)
                    p.UpdateOldPos();
            }
            proxy.Compute3DInfo();
            if (update == 1)
                proxy.center.UpdateOldPos();
        }

        /// <summary>
        /// the mirror image of pos in the plane through center with the normal axis
        /// </summary>
        public static Vector3d GetMirrorSymmetryPoint(Vector3d pos, Vector3d axis, Vector3d center)
        {
            return center + GetMirrorSymmetryVector(pos - center, axis);
        }

        public static Vector3d GetMirrorSymmetryVector(Vector3d v, Vector3d axis)
        {
            Vector3d n = axis.Normalize();
            return v - 2 * v.Dot(n) * n;
        }

        /// <summary>
        /// a copy of the box moved count times its length along its axis nearest to dir
        /// </summary>
        public static PolyProxy CopyBox(PolyProxy proxy, Vector3d dir, int count)
        {
            PolyProxy box = proxy.Clone() as PolyProxy;
            Vector3d[] axes = new Vector3d[] { proxy.frame.x, proxy.frame.y, proxy.frame.z };
            double[] lengths = new double[] { proxy.xlen, proxy.ylen, proxy.zlen };
            int k = 0;
            for (int i = 1; i < 3; i++)
                if (Math.Abs(axes[i].Dot(dir)) > Math.Abs(axes[k].Dot(dir)))
                    k = i;
            Vector3d t = axes[k] * (lengths[k] * count * Math.Sign(axes[k].Dot(dir)));
            TruelyDeformProxy(box, Matrix4d.TranslationMatrix(t), new Vector3d(), 1);
            return box;
        }

        static Vector3d TransformPoint(Matrix4d T, Vector3d p, Vector3d center)
        {
            Vector3d d = p - center;
            Vector4d v = T * new Vector4d(d.x, d.y, d.z, 1);
            return center + new Vector3d(v.x, v.y, v.z) / v.w;
        }

        /// <summary>
        /// bind the photo's pixels to the faces that show them while the proxies are still where the photo
        /// shows them: the pixels under the proxies are the objects', the rest the room's
        /// </summary>
        void BindTexturesBeforeMoving()
        {
            if (textbinded)
                return;
            foreach (PolyProxy proxy in polyproxies)
            {
                foreach (Polygon plg in proxy.polygons)
                {
                    Quad box = GetPointsEnclosingQuad(plg.points);
                    for (int y = Math.Max(0, (int)box.points[0].pos.y); y <= Math.Min(imgheight - 1, (int)box.points[2].pos.y); y++)
                        for (int x = Math.Max(0, (int)box.points[0].pos.x); x <= Math.Min(imgwidth - 1, (int)box.points[2].pos.x); x++)
                            if (Shape2D.PointInPoly(new Vector2d(x, y), plg))
                                imagelabel[y, x] = 1;
                }
            }
            BindTextures();
        }

        /// <summary>
        /// after its 3D points moved: centres, normals and image points again, and the picking
        /// homographies of its faces dropped
        /// </summary>
        void UpdateDeformedProxy(PolyProxy proxy)
        {
            proxy.Compute3DInfo();
            UpdateProxy2DInfo(proxy);
            foreach (Polygon plg in proxy.polygons)
            {
                plg.H = null;
                plg.localframe = null;
            }
        }
    }
}
