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
        /// its polygons, and a ring of RotationSlices points around it, ballsize outside its farthest point
        /// </summary>
        public void CreateProxyEditMetaphors(PolyProxy proxy)
        {
            double radius = 0;
            foreach (Point3 p in proxy.points3)
                radius = Math.Max(radius, (p.pos - proxy.center.pos).Length());

            proxy.transmetaphors.Clear();
            foreach (Polygon plg in proxy.polygons)
                proxy.transmetaphors.Add(new TranslationMetaphor(plg.center.pos, plg.normal, radius / 2));

            proxy.rotationmetaphor = new RotationMetaphor(proxy.center.pos, proxy.polygons[0].normal, radius + ballsize, RotationSlices);
        }
        public void SelectTranslateMetaphor(Vector2d mousepos) { throw new NotImplementedException(); }
        public void SelectMetaphorTranslatePoint(Vector2d mousedownpos, Vector2d mousepos) { throw new NotImplementedException(); }
        public void SelectMetaphorStartingPoint(Vector2d mousepos) { throw new NotImplementedException(); }
        public void SelectMetaphorEndingPoint(Vector2d mousepos) { throw new NotImplementedException(); }
        public void InitialDragging(Vector2d mousepos) { throw new NotImplementedException(); }
        public void DeformSelectedProxy(Matrix4d T, TransformStyle style) { throw new NotImplementedException(); }
        public void DeformSelectedProxy(Matrix4d T, TransformStyle style, int mode) { throw new NotImplementedException(); }
        public void DeformProxy(PolyProxy proxy, Matrix4d T) { throw new NotImplementedException(); }
        public void DeformProxy(PolyProxy proxy, Matrix4d T, Vector3d center) { throw new NotImplementedException(); }
        public void DeformPolygon(Polygon plg, Matrix4d T) { throw new NotImplementedException(); }
        public void DeformSelectedLineSegment(Matrix4d T) { throw new NotImplementedException(); }
        public void DoTxtureMapping() { throw new NotImplementedException(); }
        public static void TruelyDeformProxy(PolyProxy proxy, Matrix4d T, Vector3d center, int mode) { throw new NotImplementedException(); }
        public static Vector3d GetMirrorSymmetryPoint(Vector3d pos, Vector3d axis, Vector3d center) { throw new NotImplementedException(); }
        public static Vector3d GetMirrorSymmetryVector(Vector3d v, Vector3d axis) { throw new NotImplementedException(); }
        public static PolyProxy CopyBox(PolyProxy proxy, Vector3d dir, int mode) { throw new NotImplementedException(); }
    }
}
