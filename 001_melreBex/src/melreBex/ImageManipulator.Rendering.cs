/*
 * Loads an image's companion files (room and proxies, camera, texture coordinates), readies the
 * proxies for editing, then draws 2D overlays in image pixel coordinates and 3D proxies, lights
 * and edit handles with OpenGL. Init fills the shared state that the drawing methods read:
 * polyproxies, roomlayout, cameracalibrator, the GL matrices and proxygroups. SetImageProjection
 * pushes a modelview matrix that its caller must pop, as HighLightSelection does. The conversion
 * helpers at the end turn System.Drawing points into Vector2d and back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

namespace melreBex
{
    public partial class ImageManipulator
    {
        #region initialize
        /// <summary>
        /// read the companion files of the image: room and proxies, camera, texture coordinates;
        /// then prepare the proxies for rendering and editing
        /// </summary>
        public void Init()
        {
            // The count printed is the size of polyproxies after the read, so it also covers any
            // proxies already in the list.
            string filename = imagename + "_cfg.txt";
            if (ReadRoomConfiguration(filename))
                Program.OutputText("Read room configuration file: " + filename + ", " + polyproxies.Count + " proxies", true);

            filename = imagename + "_camera.txt";
            // The camera file is optional; without it cameracalibrator stays as it was, and the
            // proxy finalizing below is skipped when it is null.
            if (File.Exists(filename))
            {
                cameracalibrator = new CameraCalibrator();
                StreamReader sr = new StreamReader(filename);
                cameracalibrator.Read(sr);
                sr.Close();
                cameracalibrator.ComputeParameters();
                // 0.1 and 100 are the near and far clipping distances passed along with the image
                // size.
                cameracalibrator.GetGLMatrices(out glprojectionmatrix, out glmodelviewmatrix, imgwidth, imgheight, 0.1, 100);
                vp2d = cameracalibrator.GetVPs();
                Program.OutputText("Read camera file: " + filename, true);
            }

            // Texture coordinates are only read when a room layout exists; origin is taken from
            // the room's O point first.
            if (roomlayout != null)
            {
                origin = roomlayout.O.pos;
                filename = imagename + "_txt.txt";
                if (ReadObjectsTexutreCoords(filename))
                    Program.OutputText("Read texture coordinates file: " + filename, true);
            }

            // Finalizing needs both the room and the camera. Each proxy gets its own propagation
            // points, then the no-argument overload runs over all proxies.
            if (roomlayout != null && cameracalibrator != null)
            {
                foreach (PolyProxy proxy in polyproxies)
                    FinalizeProxy(proxy);
                CreatePropagationPoints();
            }
            // Grouping runs even when nothing was finalized, so proxygroups is always rebuilt from
            // the current list.
            GroupProxies();

            // With no proxies, the room transform and its inverse both become identity instead of
            // calling SetTranslationCenter.
            if (polyproxies.Count > 0)
                SetTranslationCenter();
            else
                roomtrans = roomtrans_inv = Matrix4d.IdentityMatrix();
        }

        /// <summary>
        /// free the textures
        /// </summary>
        public void Dispose()
        {
            // The layer texture is deleted unconditionally; polygon textures are deleted only when
            // their id array exists.
            Gl.glDeleteTextures(1, layertxtid);
            foreach (PolyProxy proxy in polyproxies)
                foreach (Polygon plg in proxy.polygons)
                    if (plg.textid != null)
                        Gl.glDeleteTextures(1, plg.textid);
        }

        /// <summary>
        /// upload a Bgr or Bgra image into the texture txtid[0], generating the texture name first if there is none
        /// </summary>
        private void CreateGLTxture<TColor>(Image<TColor, byte> img, uint[] txtid) where TColor : struct, IColor
        {
            // A zero name means no texture yet. Later calls reuse the same name and replace its
            // image.
            if (txtid[0] == 0)
                Gl.glGenTextures(1, txtid);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, txtid[0]);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_LINEAR);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_LINEAR);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_S, Gl.GL_CLAMP_TO_EDGE);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_T, Gl.GL_CLAMP_TO_EDGE);
            // Alignment 1 makes GL read pixel rows tightly packed, with no padding to a 4-byte
            // boundary.
            Gl.glPixelStorei(Gl.GL_UNPACK_ALIGNMENT, 1);

            // The third dimension of Data is the channel count. With 4 channels the upload is
            // BGRA; anything else is uploaded as 3-channel BGR, matching Emgu's byte order.
            bool alpha = img.Data.GetLength(2) == 4;
            // Pinning stops the garbage collector from moving the array while GL reads from its
            // address. glTexImage2D copies the pixels before it returns, so the handle can be
            // freed at once.
            GCHandle pixels = GCHandle.Alloc(img.Data, GCHandleType.Pinned);
            Gl.glTexImage2D(Gl.GL_TEXTURE_2D, 0, alpha ? Gl.GL_RGBA : Gl.GL_RGB, img.Width, img.Height, 0,
                alpha ? Gl.GL_BGRA : Gl.GL_BGR, Gl.GL_UNSIGNED_BYTE, pixels.AddrOfPinnedObject());
            pixels.Free();
        }

        /// <summary>
        /// make a new proxy ready for editing: 3d line segments, attaching face, visible faces, propagation points and edit handles
        /// </summary>
        private void FinalizeProxy(PolyProxy proxy)
        {
            GetProxyLineSegmentsP3(proxy);
            UpdateProxyAttachingIndex(proxy);
            // prevattachindex is set to the freshly computed attachindex so that both start out
            // equal.
            proxy.prevattachindex = proxy.attachindex;
            FindProxyVisibility(proxy);
            CreatePropagationPoints(new List<PolyProxy> { proxy });
            CreateProxyEditMetaphors(proxy);
        }

        /// <summary>
        /// proxies of the same segment form one group
        /// </summary>
        private void GroupProxies()
        {
            // Groups are keyed by the segindex of their first member, and groupindex equals the
            // group's position in proxygroups. For example, proxies with segindex 3, 5, 3 give
            // group 0 holding two proxies and group 1 holding one.
            proxygroups = new List<ProxyGroup>();
            foreach (PolyProxy proxy in polyproxies)
            {
                ProxyGroup group = proxygroups.Find(g => g.proxies[0].segindex == proxy.segindex);
                if (group == null)
                {
                    group = new ProxyGroup(new List<PolyProxy>(), proxygroups.Count);
                    proxygroups.Add(group);
                }
                group.proxies.Add(proxy);
                proxy.groupindex = group.groupindex;
            }
        }

        private void AssignProxyIndex()
        {
            // Indices follow the order of polyproxies, starting at 0.
            int index = 0;
            foreach (PolyProxy proxy in polyproxies)
                proxy.index = index++;
        }
        #endregion

        #region render 2d
        /// <summary>
        /// image pixels on the viewport, panned and zoomed; pushes the modelview matrix once
        /// </summary>
        private void SetImageProjection()
        {
            // GL puts the viewport origin at the bottom left. Offsetting y by the window height
            // minus the viewport height pins the viewport to the top of the window.
            Gl.glViewport(0, parentview.Size.Height - glviewporth, glviewportw, glviewporth);

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            // Passing top 0 and bottom glviewporth flips y so it grows downward, as in image
            // coordinates.
            Glu.gluOrtho2D(0, glviewportw, glviewporth, 0);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();

            // This push must be matched by a pop from the caller.
            Gl.glPushMatrix();
            // The translation is applied after the scale, so image pixel (x, y) lands at imgpos +
            // sacleRatio·(x, y). For example, imgpos (10, 20) with ratio 2 puts pixel (5, 5) at
            // (20, 30).
            Gl.glTranslated(imgpos.x, imgpos.y, 0);
            Gl.glScaled(this.sacleRatio, this.sacleRatio, this.sacleRatio);
        }

        /// <summary>
        /// set the image projection up again after the 3d scene, and highlight the 2d elements
        /// </summary>
        private void HighLightSelection()
        {
            SetImageProjection();
            // Line mode draws highlighted polygons as outlines. Fill mode is restored before the
            // matrix pushed by SetImageProjection is popped.
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);

            HighlightElements2D();

            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glPopMatrix();
        }

        /// <summary>
        /// the calibrating lines drawn on to their vanishing points, seen outside the image
        /// </summary>
        private void RenderVanishingLines()
        {
            if (roomlayout == null || roomlayout.calibratinglines == null)
                return;
            foreach (LineSegment l in roomlayout.calibratinglines)
                RenderLineSegment(new LineSegment(l.u, new Point2(roomlayout.vp3[l.vanishingindex].ToVector2d())), l.vanishingindex);
        }

        private void RenderUserSketchingShapes()
        {
            foreach (Shape2D shape in sketchedshapes)
                RenderShape2D(shape, 2.0f, BoxSelectColor, true);
            if (currsketchshape != null && currsketchshape.points != null)
                RenderShape2D(currsketchshape, 2.0f, BoxSelectColor, currsketchshape.shaptype == ShapeType2D.QUAD);
            if (userdefinedlines != null)
                foreach (LineSegment l in userdefinedlines)
                    RenderLineSegment(l, l.vanishingindex);
            foreach (LineSegment l in linesegments2show)
                RenderLineSegment(l, l.vanishingindex);
        }

        private void RenderGeoCalibratingElements()
        {
            if (geocalibrator == null)
                return;
            foreach (LineSegment l in geocalibrator.linesegments)
                RenderCalibratingSegment(l.u, l.v, Color.Yellow);
            foreach (Point2 p in geocalibrator.points)
                RenderCalibrateNode(p, CalibratingNodeSize, BoxSelectColor);
        }

        private void RenderRoomLayout(RoomLayout rl, Color c)
        {
            foreach (Quad q in rl.quads)
                if (q != null)
                    RenderShape2D(q, 2.0f, c, true);
        }

        private void RenderCalibratingSegment(Point2 u, Point2 v, Color c)
        {
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(2.0f);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex2d(u.pos.x, u.pos.y);
            Gl.glVertex2d(v.pos.x, v.pos.y);
            Gl.glEnd();
            RenderCalibrateNode(u, CalibratingNodeSize, c);
            RenderCalibrateNode(v, CalibratingNodeSize, c);
        }

        private void HighlightPoint(Vector2d p, Color c, float size)
        {
            RenderPoint(new Point2(p), size, c);
        }

        private void RenderShape2D(Shape2D s, float linewidth, Color c, bool closed)
        {
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(linewidth);
            // A line loop adds the closing edge from the last point back to the first.
            Gl.glBegin(closed ? Gl.GL_LINE_LOOP : Gl.GL_LINE_STRIP);
            foreach (Point2 p in s.points)
                Gl.glVertex2d(p.pos.x, p.pos.y);
            Gl.glEnd();
            Gl.glLineWidth(1.0f);
        }

        private void RenderUserStroke(List<Vector2d> stroke, Color c)
        {
            parentview.DrawStroke(stroke, c);
        }
        #endregion

        #region render 3d
        /// <summary>
        /// set the light at lightpos in world space; solids switch lighting on while they are drawn
        /// </summary>
        private void InitLighting()
        {
            // A w of 1 makes a positional light. GL transforms the position by the modelview
            // matrix current at this call, so the call has to come after the world modelview is
            // set.
            float[] position = { (float)lightpos.x, (float)lightpos.y, (float)lightpos.z, 1.0f };
            float[] ambient = { 0.4f, 0.4f, 0.4f, 1.0f };
            float[] diffuse = { 0.8f, 0.8f, 0.8f, 1.0f };
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_POSITION, position);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_AMBIENT, ambient);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_DIFFUSE, diffuse);
            // Only LIGHT0 is enabled here; GL_LIGHTING is switched on and off by the solid and
            // ball renderers.
            Gl.glEnable(Gl.GL_LIGHT0);
        }

        private void DisableLighting()
        {
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glDisable(Gl.GL_LIGHT0);
        }

        /// <summary>
        /// the room box, then the proxies as lines or solids
        /// </summary>
        private void RenderPolyProxies3D(List<PolyProxy> proxies, Color c)
        {
            // The room box is drawn in outline whenever a room exists; proxies are drawn only when
            // has3dobjects is set.
            if (roomlayout != null)
                RenderPolyProxy3D(roomlayout.box, c, FlatProxyLineWidth);
            if (!has3dobjects)
                return;
            foreach (PolyProxy proxy in proxies)
            {
                // Solid rendering takes precedence. With both flags set, a proxy is drawn solid
                // and then outlined.
                if (RenderSolidProxies)
                    RenderPolyProxy3D_Solid(proxy, c, 60, RenderLineProxies);
                else if (RenderLineProxies)
                    RenderPolyProxy3D(proxy, c, FlatProxyLineWidth);
            }
        }

        private void RenderPolyProxy3D(PolyProxy proxy, Color c, float linewidth)
        {
            foreach (Polygon plg in proxy.polygons)
                RenderPolygon3D(plg, c, false, linewidth);
        }

        /// <summary>
        /// lit translucent faces with the given alpha, and the edges when outline is set
        /// </summary>
        private void RenderPolyProxy3D_Solid(PolyProxy proxy, Color c, int alpha, bool outline)
        {
            Gl.glEnable(Gl.GL_LIGHTING);
            // Culling is off so both sides of the translucent faces show; alpha 60 out of 255
            // keeps them see-through.
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glColor4ub(c.R, c.G, c.B, (byte)alpha);
            foreach (Polygon plg in proxy.polygons)
            {
                // One normal per polygon gives flat shading across each face.
                Gl.glNormal3d(plg.normal.x, plg.normal.y, plg.normal.z);
                Gl.glBegin(Gl.GL_POLYGON);
                foreach (Point3 p in plg.points3)
                    Gl.glVertex3d(p.pos.x, p.pos.y, p.pos.z);
                Gl.glEnd();
            }
            // Blending and lighting are turned off before the outline, so edges are drawn unlit.
            Gl.glDisable(Gl.GL_BLEND);
            Gl.glDisable(Gl.GL_LIGHTING);
            if (outline)
                RenderPolyProxy3D(proxy, c, FlatProxyLineWidth);
        }

        /// <summary>
        /// a translucent face when filled, else its outline
        /// </summary>
        private void RenderPolygon3D(Polygon plg, Color c, bool filled, float linewidth = 2.0f)
        {
            // The alpha of 128 only has an effect when filled, because blending is enabled only in
            // that case.
            if (filled)
            {
                Gl.glEnable(Gl.GL_BLEND);
                Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            }
            Gl.glColor4ub(c.R, c.G, c.B, 128);
            Gl.glLineWidth(linewidth);
            Gl.glBegin(filled ? Gl.GL_POLYGON : Gl.GL_LINE_LOOP);
            foreach (Point3 p in plg.points3)
                Gl.glVertex3d(p.pos.x, p.pos.y, p.pos.z);
            Gl.glEnd();
            Gl.glLineWidth(1.0f);
            // Blending is left disabled on return, whether or not it was enabled here.
            Gl.glDisable(Gl.GL_BLEND);
        }

        private void RenderProxySolidOutLine(PolyProxy proxy, Color c)
        {
            RenderPolyProxy3D_Solid(proxy, c, 60, true);
        }

        private void Render3DBalls(List<Vector3d> balls)
        {
            foreach (Vector3d p in balls)
                Render3DBall(p, Color.Red);
        }

        private void Render3DBall(Vector3d p, Color c)
        {
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glPushMatrix();
            Gl.glTranslated(p.x, p.y, p.z);
            // A quadric is created and deleted for every ball: radius ballsize, 16 slices and 16
            // stacks.
            IntPtr quadric = Glu.gluNewQuadric();
            Glu.gluSphere(quadric, ballsize, 16, 16);
            Glu.gluDeleteQuadric(quadric);
            Gl.glPopMatrix();
            Gl.glDisable(Gl.GL_LIGHTING);
        }

        private void RenderBendingMetaphor(BendingMetaphor metaphor)
        {
            foreach (TranslationMetaphor arrow in metaphor.metaphors)
                RenderMetaphor(arrow);
        }

        private void RenderRigidMetaphor(RigidTransMetaphor metaphor)
        {
            foreach (TranslationMetaphor arrow in metaphor.transmetaphors)
                RenderMetaphor(arrow);
            foreach (RotationMetaphor ring in metaphor.rotatmetaphors)
                RenderMetaphor(ring);
        }

        private void RenderProxyEditingMetaphor(PolyProxy proxy)
        {
            foreach (TranslationMetaphor arrow in proxy.transmetaphors)
                RenderMetaphor(arrow);
            if (proxy.rotationmetaphor != null)
                RenderMetaphor(proxy.rotationmetaphor);
        }

        /// <summary>
        /// a translation arrow with a ball at its head, or a rotation ring; the selected one in red
        /// </summary>
        private void RenderMetaphor(Metaphor metaphor)
        {
            if (!metaphor.visible)
                return;
            // This is a reference comparison with the currently selected handle.
            Color c = metaphor == selectedmetaphor ? Color.Red : Color.DodgerBlue;
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(2.0f);
            // Type 0 is an arrow whose points are drawn in pairs as lines, with a ball at
            // points[1]. Any other type is drawn as a closed loop, the ring.
            Gl.glBegin(metaphor.type == 0 ? Gl.GL_LINES : Gl.GL_LINE_LOOP);
            foreach (Vector3d p in metaphor.points)
                Gl.glVertex3d(p.x, p.y, p.z);
            Gl.glEnd();
            Gl.glLineWidth(1.0f);
            if (metaphor.type == 0)
                Render3DBall(metaphor.points[1], c);
        }
        #endregion

        #region conversions
        public static Vector2d Point2Vecter2d(Point p)
        {
            return new Vector2d(p.X, p.Y);
        }

        public static Vector2d PointF2Vecter2d(PointF p)
        {
            return new Vector2d(p.X, p.Y);
        }

        public static PointF Vector2PointF(Vector2d v)
        {
            // Narrowing to float can lose precision for large coordinates.
            return new PointF((float)v.x, (float)v.y);
        }

        public static Point Vector2Point(Vector2d v)
        {
            // The casts truncate toward zero, so (2.7, -1.3) becomes (2, -1).
            return new Point((int)v.x, (int)v.y);
        }
        #endregion
    }
}
