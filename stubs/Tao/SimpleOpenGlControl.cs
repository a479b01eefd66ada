// Stand-in for Tao.Platform.Windows.SimpleOpenGlControl of the Tao Framework, for Mono on X11: a UserControl
// that renders OpenGL into its own X window (its Handle) through a GLX context on Mono's display.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Tao.OpenGl;

namespace Tao.Platform.Windows
{
    public class SimpleOpenGlControl : UserControl
    {
        private const string Lib = "libGL.so.1";
        private const int GLX_RGBA = 4, GLX_DOUBLEBUFFER = 5, GLX_RED_SIZE = 8, GLX_GREEN_SIZE = 9, GLX_BLUE_SIZE = 10,
            GLX_DEPTH_SIZE = 12, GLX_STENCIL_SIZE = 13, GLX_ACCUM_RED_SIZE = 14, GLX_ACCUM_GREEN_SIZE = 15,
            GLX_ACCUM_BLUE_SIZE = 16, GLX_ACCUM_ALPHA_SIZE = 17;

        [DllImport(Lib)] private static extern IntPtr glXChooseVisual(IntPtr display, int screen, int[] attribList);
        [DllImport(Lib)] private static extern IntPtr glXCreateContext(IntPtr display, IntPtr visual, IntPtr shareList, bool direct);
        [DllImport(Lib)] private static extern bool glXMakeCurrent(IntPtr display, IntPtr drawable, IntPtr context);
        [DllImport(Lib)] private static extern void glXSwapBuffers(IntPtr display, IntPtr drawable);
        [DllImport(Lib)] private static extern void glXDestroyContext(IntPtr display, IntPtr context);
        [DllImport(Lib)] private static extern IntPtr glXGetCurrentContext();
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);

        private IntPtr display = IntPtr.Zero;
        private IntPtr context = IntPtr.Zero;

        public SimpleOpenGlControl()
        {
            // GL draws the whole control: Mono paints no background and keeps no buffer of its own
            SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.DoubleBuffer, false);
            ColorBits = 32;
            DepthBits = 16;
        }

        public byte AccumBits { get; set; }
        public byte ColorBits { get; set; }
        public byte DepthBits { get; set; }
        public byte StencilBits { get; set; }
        public bool AutoCheckErrors { get; set; }
        public bool AutoFinish { get; set; }
        public bool AutoMakeCurrent { get; set; }
        public bool AutoSwapBuffers { get; set; }

        /// <summary>Creates the GLX context for the requested bits on Mono's X display and makes it current.</summary>
        public void InitializeContexts()
        {
            if (context != IntPtr.Zero)
                return;
            Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            if (x11 == null)
                throw new NotSupportedException("SimpleOpenGlControl needs Mono's X11 driver of Windows Forms");
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            IntPtr window = Handle;    // creates the control's X window and so opens Mono's display
            display = (IntPtr)x11.GetField("DisplayHandle", flags).GetValue(null);
            int screen = (int)x11.GetField("ScreenNo", flags).GetValue(null);
            int channel = ColorBits / 4, accum = AccumBits / 4;
            int[] attributes = { GLX_RGBA, GLX_DOUBLEBUFFER, GLX_RED_SIZE, channel, GLX_GREEN_SIZE, channel,
                GLX_BLUE_SIZE, channel, GLX_DEPTH_SIZE, DepthBits, GLX_STENCIL_SIZE, StencilBits,
                GLX_ACCUM_RED_SIZE, accum, GLX_ACCUM_GREEN_SIZE, accum, GLX_ACCUM_BLUE_SIZE, accum,
                GLX_ACCUM_ALPHA_SIZE, accum, 0 };
            IntPtr visual = glXChooseVisual(display, screen, attributes);
            if (visual == IntPtr.Zero)
                throw new Exception("No GLX visual with " + ColorBits + " colour and " + DepthBits + " depth bits");
            context = glXCreateContext(display, visual, IntPtr.Zero, true);
            XFree(visual);
            if (context == IntPtr.Zero)
                throw new Exception("Could not create a GLX context");
            MakeCurrent();
        }

        /// <summary>Makes this control's context current on the calling thread.</summary>
        public void MakeCurrent()
        {
            if (!glXMakeCurrent(display, Handle, context))
                throw new Exception("Could not make the GLX context current");
        }

        public void SwapBuffers()
        {
            glXSwapBuffers(display, Handle);
        }

        public void DestroyContexts()
        {
            if (context == IntPtr.Zero)
                return;
            if (glXGetCurrentContext() == context)
                glXMakeCurrent(display, IntPtr.Zero, IntPtr.Zero);
            glXDestroyContext(display, context);
            context = IntPtr.Zero;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Mesa reads the new size of the bound window after the next swap, so the next paint fills it
            if (context != IntPtr.Zero && glXGetCurrentContext() == context)
                SwapBuffers();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (AutoMakeCurrent)
                MakeCurrent();
            base.OnPaint(e);
            if (AutoFinish)
                Gl.glFinish();
            if (AutoCheckErrors)
            {
                int error = Gl.glGetError();
                if (error != Gl.GL_NO_ERROR)
                    throw new Exception("OpenGL error 0x" + error.ToString("X"));
            }
            if (AutoSwapBuffers)
                SwapBuffers();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DestroyContexts();
            base.Dispose(disposing);
        }
    }
}
