using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

// SKELETON: open an image, prepare its room and proxies, and draw them (issue 7)
namespace melreBex
{
    public partial class ImageManipulator
    {
        public void Init() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        private void CreateGLTxture(Image<Bgr, byte> img, uint[] txtid) { throw new NotImplementedException(); }
        private void CreateGLTxture(Image<Bgra, byte> img, uint[] txtid) { throw new NotImplementedException(); }
        private void FinalizeProxy(PolyProxy proxy) { throw new NotImplementedException(); }
        private void GroupProxies() { throw new NotImplementedException(); }
        private void AssignProxyIndex() { throw new NotImplementedException(); }
        private void HighLightSelection() { throw new NotImplementedException(); }
        private void RenderVanishingLines() { throw new NotImplementedException(); }
        private void RenderUserSketchingShapes() { throw new NotImplementedException(); }
        private void RenderGeoCalibratingElements() { throw new NotImplementedException(); }
        private void RenderRoomLayout(RoomLayout rl, Color c) { throw new NotImplementedException(); }
        private void RenderCalibratingSegment(Point2 u, Point2 v, Color c) { throw new NotImplementedException(); }
        private void HighlightPoint(Vector2d p, Color c, float size) { throw new NotImplementedException(); }
        private void RenderShape2D(Shape2D s, float linewidth, Color c, bool closed) { throw new NotImplementedException(); }
        private void RenderUserStroke(List<Vector2d> stroke, Color c) { throw new NotImplementedException(); }
        private void InitLighting() { throw new NotImplementedException(); }
        private void DisableLighting() { throw new NotImplementedException(); }
        private void RenderPolyProxies3D(List<PolyProxy> proxies, Color c) { throw new NotImplementedException(); }
        private void RenderPolyProxy3D(PolyProxy proxy, Color c, float linewidth) { throw new NotImplementedException(); }
        private void RenderPolyProxy3D_Solid(PolyProxy proxy, Color c, int alpha, bool outline) { throw new NotImplementedException(); }
        private void RenderPolygon3D(Polygon plg, Color c, bool filled) { throw new NotImplementedException(); }
        private void RenderProxySolidOutLine(PolyProxy proxy, Color c) { throw new NotImplementedException(); }
        private void Render3DBalls(List<Vector3d> balls) { throw new NotImplementedException(); }
        private void Render3DBall(Vector3d p, Color c) { throw new NotImplementedException(); }
        private void RenderBendingMetaphor(BendingMetaphor metaphor) { throw new NotImplementedException(); }
        private void RenderRigidMetaphor(RigidTransMetaphor metaphor) { throw new NotImplementedException(); }
        private void RenderProxyEditingMetaphor(PolyProxy proxy) { throw new NotImplementedException(); }
        public static Vector2d Point2Vecter2d(Point p) { throw new NotImplementedException(); }
        public static Vector2d PointF2Vecter2d(PointF p) { throw new NotImplementedException(); }
        public static PointF Vector2PointF(Vector2d v) { throw new NotImplementedException(); }
        public static Point Vector2Point(Vector2d v) { throw new NotImplementedException(); }
    }
}
