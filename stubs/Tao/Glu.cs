// Stand-in for Tao.OpenGl.Glu of the Tao Framework: the GLU functions that melreBex calls, imported from
// libGLU.so.1. A quadric is the IntPtr that gluNewQuadric returns.
using System;
using System.Runtime.InteropServices;

namespace Tao.OpenGl
{
    public static class Glu
    {
        private const string Lib = "libGLU.so.1";

        [DllImport(Lib)] public static extern void gluCylinder(IntPtr quad, double baseRadius, double topRadius, double height, int slices, int stacks);
        [DllImport(Lib)] public static extern void gluDeleteQuadric(IntPtr quad);
        [DllImport(Lib)] public static extern void gluDisk(IntPtr quad, double innerRadius, double outerRadius, int slices, int loops);
        [DllImport(Lib)] public static extern void gluLookAt(double eyeX, double eyeY, double eyeZ, double centerX, double centerY, double centerZ, double upX, double upY, double upZ);
        [DllImport(Lib)] public static extern IntPtr gluNewQuadric();
        [DllImport(Lib)] public static extern void gluOrtho2D(double left, double right, double bottom, double top);
        [DllImport(Lib)] public static extern void gluPerspective(double fovy, double aspect, double zNear, double zFar);
        [DllImport(Lib)] public static extern int gluProject(double objX, double objY, double objZ, double[] model, double[] proj, int[] view, out double winX, out double winY, out double winZ);
        [DllImport(Lib)] public static extern void gluSphere(IntPtr quad, double radius, int slices, int stacks);
        [DllImport(Lib)] public static extern int gluUnProject(double winX, double winY, double winZ, double[] model, double[] proj, int[] view, out double objX, out double objY, out double objZ);
    }
}
