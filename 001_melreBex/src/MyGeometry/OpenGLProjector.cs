/*
 * Projects space points to the window as OpenGL draws them. The constructor copies the current
 * modelview and projection matrices and the viewport, so a projector made inside glPushMatrix ...
 * glPopMatrix keeps projecting with that state afterwards. Project gives window coordinates as
 * gluProject does: x and y in pixels from the bottom left corner of the viewport, z the depth in [0, 1].
 */
using Tao.OpenGl;

namespace MyGeometry
{
    public class OpenGLProjector
    {
        private double[] modelView = new double[16];
        private double[] projection = new double[16];
        private int[] viewport = new int[4];

        public OpenGLProjector()
        {
            Gl.glGetDoublev(Gl.GL_MODELVIEW_MATRIX, modelView);
            Gl.glGetDoublev(Gl.GL_PROJECTION_MATRIX, projection);
            Gl.glGetIntegerv(Gl.GL_VIEWPORT, viewport);
        }

        public Vector3d Project(Vector3d p)
        {
            double x, y, z;
            Glu.gluProject(p.x, p.y, p.z, modelView, projection, viewport, out x, out y, out z);
            return new Vector3d(x, y, z);
        }
    }
}
