using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

// SKELETON: geometry helpers and statics (issue 11)
namespace melreBex
{
    public partial class ImageManipulator
    {
        public static double Distance2Line(Vector2d p, Vector2d u, Vector2d v) { throw new NotImplementedException(); }
        public static double Distance2LineSegment(Vector2d p, Vector2d u, Vector2d v) { throw new NotImplementedException(); }
        public static double Distance2LineSegment(Vector2d p, Vector2d u, Vector2d v, out double t) { throw new NotImplementedException(); }
        public static double Distance2LineSegment(Vector3d p, Vector3d u, Vector3d v, out double t) { throw new NotImplementedException(); }
        public static Vector2d FindLinesIntersectPoint(LineSegment l1, LineSegment l2) { throw new NotImplementedException(); }
        public static Vector2d GetIntersectPoint(Vector2d p1, Vector2d p2, Vector2d q1, Vector2d q2) { throw new NotImplementedException(); }
        private bool IsColinear(LineSegment l1, LineSegment l2) { throw new NotImplementedException(); }
        private Vector3d LeastSquaresLineFitting(Vector2d[] pnts, double[] ws) { throw new NotImplementedException(); }
        private Vector2d FindFootPrint(Vector2d p, Vector3d line) { throw new NotImplementedException(); }
        private List<LineSegment> GroupLines(List<LineSegment> lines, Vector2d[] vps) { throw new NotImplementedException(); }
        private Quad GetPointsEnclosingQuad(List<Point2> points) { throw new NotImplementedException(); }
        private int FindVanishingIndex(Vector2d u, Vector2d v, Vector2d[] vps) { throw new NotImplementedException(); }
        private void FindVanishingIndex(Vector2d u, Vector2d v, Vector2d[] vps, out int index, out double dist) { throw new NotImplementedException(); }
        private void GetSlicesByLines(List<LineSegment> lines, PolyProxy box) { throw new NotImplementedException(); }
        private List<Polygon> GetSlicesFromLinesbyVisibility(List<LineSegment> lines, PolyProxy box) { throw new NotImplementedException(); }
        private Bgr InterpolatePixelVectorBilinear(double x, double y, Image<Bgr, byte> img) { throw new NotImplementedException(); }
        private void AlignAttachingObjects(PolyProxy[] proxies) { throw new NotImplementedException(); }
        private void AlignOnObjects(PolyProxy[] proxies) { throw new NotImplementedException(); }
        private List<LineSegment> AlignPolygonLines2VPs(Polygon plg, Vector2d[] vps) { throw new NotImplementedException(); }
        private List<LineSegment> AlignLineSegments2VPs(List<LineSegment> lines, Vector2d[] vps) { throw new NotImplementedException(); }
        private int[,] CalculateLabelmap() { throw new NotImplementedException(); }
        private int FindNewPixelLabel(int row, int col, Polygon[] polygons) { throw new NotImplementedException(); }
        private void GeneratePolygonIds() { throw new NotImplementedException(); }
        public static Matrix3d Angles2RotationRhs(double a, double b, double c) { throw new NotImplementedException(); }
        public static Matrix4d GetBoxParameterMat(double[] x) { throw new NotImplementedException(); }
    }
}
