/*
 * Renders a triangle mesh with OpenGL inside a WinForms control and turns mouse input into
 * trackball view changes, vertex and face picks, and freehand strokes. Mouse handlers store
 * positions with y flipped to OpenGL's bottom-left origin. In Viewing mode the trackball's drag
 * matrix is shown live and folded into currTransformation on release. In Sketching mode the
 * handlers collect screenStrokePoints, and release smooths, downsamples and spline-fits them into
 * screenCurvePoints. OnPaint sets the projection, applies the trackball and stored transform,
 * draws the mesh in the chosen styles and overlays strokes in pixel space, while picking projects
 * vertices through an OpenGLProjector built by ObtainGLProjector and checks them against the depth
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Tao.Platform.Windows;
using Tao.OpenGl;
using System.Drawing;

namespace melreBex
{
    public class MeshView : Tao.Platform.Windows.SimpleOpenGlControl
    {
        #region DLLImport

        /// <summary>
        /// Declares the WGL call that turns the glyphs of the font selected into a device context
        /// into a run of consecutive display lists; BuildFont pairs it with GDI's SelectObject to
        /// swap that font in and back out.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("opengl32", EntryPoint = "wglUseFontBitmaps")]
        public extern static bool wglUseFontBitmaps(IntPtr hDC, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]uint first, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]uint count, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]uint listBase);
        [System.Runtime.InteropServices.DllImport("GDI32.DLL", EntryPoint = "SelectObject")]
        public static extern IntPtr SelectObject([System.Runtime.InteropServices.In] IntPtr hDC, [System.Runtime.InteropServices.In] IntPtr font);
        [System.Runtime.InteropServices.DllImport("GDI32.DLL", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject([System.Runtime.InteropServices.In] IntPtr hObject);

        #endregion

        #region Utilities
        /// <summary>
        /// The record on display. Its CurrentTransformation is synced only when records are
        /// switched; while a record is active, its view lives in currTransformation.
        /// </summary>
        private MeshRecord meshRecord;
        public MeshRecord MeshRecord
        {
            get { return meshRecord; }
            // Saves the current view into the outgoing record, then adopts the incoming record's
            // saved view, so each record reopens at its own rotation, pan and zoom; assigning null
            // keeps the current view in currTransformation.
            set
            {
                if (meshRecord != null)
                    meshRecord.CurrentTransformation = currTransformation;
                meshRecord = value;
                if (meshRecord != null)
                    currTransformation = meshRecord.CurrentTransformation;
                this.Refresh();
            }
        }

        private EnumOperationMode currentMode;
        public EnumOperationMode CurrentMode
        {
            get { return currentMode; }
            set { currentMode = value; }
        }
        /// <summary>
        /// Chooses how mouse events are handled: Viewing drives the trackball, Sketching records
        /// strokes with the left button, and Selection and Picking only trigger repaints in these
        /// handlers.
        /// </summary>
        public enum EnumOperationMode
        {
            Viewing,
            Selection,
            Picking,
            Sketching,
        }

        /// <summary>
        /// Contract for the entries of meshRecord.AlgorithmObjects: OnPaint casts each entry to
        /// this interface and calls Display inside the mesh's model-view transform, after the mesh
        /// is drawn. SetData is not called by this control.
        /// </summary>
        public interface IMeshDisplay
        {
            void Display();
            void SetData();
        }

        /// <summary>
        /// fontBase is the first of 128 display lists, one per character code 0 to 127, so
        /// character k is drawn by calling list fontBase + k; initFont makes OnPaint build them
        /// only once.
        /// </summary>
        private bool initFont;
        public uint fontBase;
        /// <summary>
        /// Needs the paint event's device context, so it runs from the first OnPaint. It reserves
        /// 128 consecutive lists, selects a 10-point bold Arial font into the DC, generates bitmap
        /// lists for codes 0 to 127, and restores the previous font, deletes the new one and
        /// releases the DC before checking the result, so the DC is returned and the font freed
        /// even when generation fails and the exception is thrown.
        /// </summary>
        private void BuildFont(System.Windows.Forms.PaintEventArgs pe)
        {
            IntPtr hDC = pe.Graphics.GetHdc();
            IntPtr oldFont = IntPtr.Zero;
            Font f = new Font("Arial", 10, FontStyle.Bold, GraphicsUnit.Point, 0);
            fontBase = (uint)Gl.glGenLists(128);
            IntPtr newFont = f.ToHfont();
            oldFont = MeshView.SelectObject(hDC, newFont);
            bool success = MeshView.wglUseFontBitmaps(hDC, 0, 128, fontBase);
            MeshView.SelectObject(hDC, oldFont);
            MeshView.DeleteObject(newFont);
            f.Dispose();
            pe.Graphics.ReleaseHdc(hDC);
            if (!success)
                throw new System.Exception();
        }

        private bool showVertices;
        public bool ShowVertices
        {
            get { return showVertices; }
            set { showVertices = value; this.Refresh(); }
        }
        private bool showHiddenLine;
        public bool ShowHiddenLine
        {
            get { return showHiddenLine; }
            set { showHiddenLine = value; this.Refresh(); }
        }
        private bool smoothShading = true;
        public bool SmoothShading
        {
            get { return smoothShading; }
            set { smoothShading = value; this.Refresh(); }
        }
        private bool antialiasing = true;
        public bool Antialiasing
        {
            get { return antialiasing; }
            // Point and line smoothing are switched together with blending, because smoothed edges
            // are drawn through alpha coverage and need the SRC_ALPHA, ONE_MINUS_SRC_ALPHA
            // blending set in InitOpenGL.
            set
            {
                antialiasing = value;
                if (antialiasing)
                {
                    Gl.glEnable(Gl.GL_POINT_SMOOTH);
                    Gl.glEnable(Gl.GL_LINE_SMOOTH);
                    Gl.glEnable(Gl.GL_BLEND);
                }
                else
                {
                    Gl.glDisable(Gl.GL_POINT_SMOOTH);
                    Gl.glDisable(Gl.GL_LINE_SMOOTH);
                    Gl.glDisable(Gl.GL_BLEND);
                }
                this.Refresh();
            }
        }

        /// <summary>
        /// Size and colour for vertex dots and wireframe lines; DrawSelectedVertice_ByPoint draws
        /// flagged vertices 4 pixels larger than pointSize.
        /// </summary>
        private float pointSize = 4.0f;
        private float lineWidth = 1.0f;
        private Color pointColor = Color.Red;
        private Color lineColor = Color.Black;
        /// <summary>
        /// Index of the face chosen by SelectFaceByPoint, or -1 when no on-screen, visible face
        /// centre was found.
        /// </summary>
        public int selectedFace = -1;

        /// <summary>
        /// The trackball bounds start at 100 by 100 and are reset to the control's size in
        /// OnSizeChanged.
        /// </summary>
        MyGeometry.Trackball ball = new MyGeometry.Trackball(100.0, 100.0);
        /// <summary>
        /// Mouse positions in OpenGL window coordinates, x from the left and y from the bottom
        /// (Height - e.Y). prevMousePosition is the last point kept in the current stroke;
        /// mouseDownPosition anchors the selection rectangle and the no-movement check on release.
        /// </summary>
        MyGeometry.Vector2d currMousePosition = new MyGeometry.Vector2d();
        MyGeometry.Vector2d prevMousePosition = new MyGeometry.Vector2d();
        MyGeometry.Vector2d mouseDownPosition = new MyGeometry.Vector2d();

        /// <summary>
        /// Visibility slack: a projected point counts as visible when the depth buffer value at its
        /// pixel minus its own depth is at least -0.0001, so a point lying on the drawn surface, or
        /// a hair behind it from rounding, still passes.
        /// </summary>
        double depthTolerance = -0.0001;
        /// <summary>
        /// Smaller side of the control in pixels; middle-button positions are divided by it, so
        /// panning is measured in fractions of the view instead of pixels.
        /// </summary>
        double scaleRatio;

        /// <summary>
        /// Set between a press and a release; Viewing ignores moves while it is clear, and OnPaint
        /// draws the selection rectangle only while it is set.
        /// </summary>
        bool isMouseDown;
        /// <summary>
        /// Accumulated transform from all finished drags; OnPaint and ObtainGLProjector premultiply
        /// it by the trackball's in-progress matrix.
        /// </summary>
        MyGeometry.Matrix4d currTransformation = MyGeometry.Matrix4d.IdentityMatrix();

        // <mod augmentation>

        private List<List<MyGeometry.Vector2d>> allScreenStrokePoints = new List<List<MyGeometry.Vector2d>>();
        private List<List<int>> allStrokeFaces3d = new List<List<int>>();
        private List<List<int>> allStrokePoints3d = new List<List<int>>();

        public List<MeshRecord> meshes = new List<MeshRecord>();


        /// <summary>
        /// State of the current stroke, replaced on each left press in Sketching mode: the sampled
        /// screen points, the face and vertex indices added by GetMeshPointsFromStroke, and the
        /// curve fitted on the last release.
        /// </summary>
        List<MyGeometry.Vector2d> screenStrokePoints;
        List<int> currStrokeFaces;
        List<int> currStrokePoints;
        List<MyGeometry.Vector2d> screenCurvePoints;
        Color strokeColor = Color.Coral;

        /// <summary>
        /// When false, a perspective camera is used and the mesh transform is pushed on top of it;
        /// when true, an orthographic box is used and the transform replaces the model-view.
        /// </summary>
        bool useGLOrthoProjection = false;
        /// <summary>
        /// Projector last built by ObtainGLProjector; the picking methods rebuild it before each
        /// use so it matches the current view.
        /// </summary>
        OpenGLProjector glProjector;

        /// <summary>
        /// Vertex indices found by GetFrontsFromStroke on either side of the stroke; both stay null
        /// until that method runs.
        /// </summary>
        List<int> front1 = null, front2 = null;

        // main color for the stroke
        public void SetMainStrokeColor(Color c)
        {
            // Used by DrawStrokes for the raw stroke only; the fitted curve is always drawn in
            // dark gray.
            strokeColor = c;
        }


        // get the mesh points corresponding to the stroke points
        public void GetMeshPointsFromStroke()
        {
            // Depends on a stroke started by a left press in Sketching mode, which creates
            // screenStrokePoints and both index lists. Faces and vertices that are found are
            // appended to currStrokeFaces and currStrokePoints, and neither list gets duplicates.
            if (screenStrokePoints.Count < 1)
                return;

            // Rebuilt here so projections follow the current trackball and transform, not the
            // state of the last paint.
            ObtainGLProjector();
            OpenGLProjector projector = glProjector;


            Rectangle screenRect = new Rectangle(0, 0, this.Width, this.Height);
            MyGeometry.Mesh mesh = this.MeshRecord.Mesh;

            // a small epsilon value,for depth checking
            double depthEpsilon = -0.0001;

            // check against all stroke points
            foreach (MyGeometry.Vector2d sp in screenStrokePoints)
            {
                // check against all faces
                int currFaceIdx = -1;
                // FaceIndex holds three vertex indices per face, so vertIdx advances by 3 while
                // faceIdx advances by 1.
                int faceIdx = 0;
                int vertIdx = 0;
                while (faceIdx < mesh.FaceCount)
                {
                    int idx0 = mesh.FaceIndex[vertIdx];
                    int idx1 = mesh.FaceIndex[vertIdx + 1];
                    int idx2 = mesh.FaceIndex[vertIdx + 2];

                    // VertexPos holds x, y, z per vertex, hence the offset idx * 3; only the x and
                    // y of each projection are used in the triangle test.
                    MyGeometry.Vector3d p0 = projector.Project(mesh.VertexPos, idx0 * 3);
                    MyGeometry.Vector3d p1 = projector.Project(mesh.VertexPos, idx1 * 3);
                    MyGeometry.Vector3d p2 = projector.Project(mesh.VertexPos, idx2 * 3);

                    MyGeometry.Vector2d p0_screen = new MyGeometry.Vector2d(p0.x, p0.y);
                    MyGeometry.Vector2d p1_screen = new MyGeometry.Vector2d(p1.x, p1.y);
                    MyGeometry.Vector2d p2_screen = new MyGeometry.Vector2d(p2.x, p2.y);


                    // check in screen
                    // check in culling test
                    if (screenRect.Contains((int)p0.x, (int)p0.y) &&
                        (projector.GetDepthValue((int)p0.x, (int)p0.y) - p0.z >= depthEpsilon)
                        && PointInTriangle(sp, p0_screen, p1_screen, p2_screen))
                    {
                        // A face is taken when its first vertex is on screen and not hidden (only
                        // that vertex gets the depth check) and its projected triangle contains
                        // the stroke point. Faces are tried in index order, and every path below
                        // breaks, so the first such face ends the search for this stroke point.
                        currFaceIdx = faceIdx;


                        // A face that is already recorded ends the search here, so no vertex is
                        // added for this stroke point.
                        if (currStrokeFaces.Contains(currFaceIdx))
                            break;

                        // add this face
                        currStrokeFaces.Add(currFaceIdx);

                        // get the vertex to add
                        // get the closest vertex

                        double d0 = (sp - p0_screen).Length();
                        double d1 = (sp - p1_screen).Length();
                        double d2 = (sp - p2_screen).Length();

                        // Picks the corner nearest the stroke point in screen pixels. For d0=3,
                        // d1=5, d2=4, o0 is idx0 and 3<4 keeps it. For d0=6, d1=5, d2=4, o0 is
                        // idx1, 5<4 fails, and idx2 wins. Ties go to the later vertex: d0 equal to
                        // d1 gives idx1.
                        int o0 = (d0 < d1) ? idx0 : idx1; // that vertex closer
                        int o1 = (Math.Min(d0, d1) < d2) ? o0 : idx2;




                        // A vertex already in the stroke is not added again, but the face stays
                        // recorded.
                        if (currStrokePoints.Contains(o1))
                            break;

                        //add this vertex
                        currStrokePoints.Add(o1);


                        break;
                    }

                    faceIdx++;
                    vertIdx += 3;
                }
            }
        }

        /// <summary>
        /// The point is inside when it lies on the same side of each edge as the opposite corner;
        /// the &gt;= in SameSide counts points on an edge as inside. With a(0,0), b(4,0), c(0,4),
        /// the point (1,1) passes all three tests, while (5,5) lies across edge b–c from a and
        /// fails the first.
        /// </summary>
        private bool PointInTriangle(MyGeometry.Vector2d p, MyGeometry.Vector2d a, MyGeometry.Vector2d b, MyGeometry.Vector2d c)
        {
            if (SameSide(p, a, b, c) && SameSide(p, b, a, c) && SameSide(p, c, a, b))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Decides the side of line a–b by crossing the edge with each point's offset from a. The
        /// dot product of the two cross products is positive when both turn the same way, negative
        /// when the points are on opposite sides, and zero when either point is on the line.
        /// </summary>
        private bool SameSide(MyGeometry.Vector2d p1, MyGeometry.Vector2d p2, MyGeometry.Vector2d a, MyGeometry.Vector2d b)
        {
            MyGeometry.Vector3d A = new MyGeometry.Vector3d(a);
            MyGeometry.Vector3d B = new MyGeometry.Vector3d(b);
            MyGeometry.Vector3d P1 = new MyGeometry.Vector3d(p1);
            MyGeometry.Vector3d P2 = new MyGeometry.Vector3d(p2);

            MyGeometry.Vector3d cp1 = (B - A).Cross(P1 - A);
            MyGeometry.Vector3d cp2 = (B - A).Cross(P2 - A);

            if (cp1.Dot(cp2) >= 0)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Finds two rows of mesh vertices running alongside the current stroke, 20 pixels to each
        /// side of it in screen space. Each stroke point gets a unit normal and is offset both
        /// ways, and each offset point is snapped to the nearest visible vertex. Offsets with no
        /// visible on-screen vertex are dropped, so front1 and front2 can be shorter than the
        /// stroke and can repeat an index.
        /// </summary>
        public void GetFrontsFromStroke()
        {

            if (screenStrokePoints.Count < 2)
                return;

            ObtainGLProjector();


            Rectangle screenRect = new Rectangle(0, 0, this.Width, this.Height);
            MyGeometry.Mesh mesh = this.MeshRecord.Mesh;


            // give some distances
            double dist = 20;

            List<MyGeometry.Vector2d> fronts1s = new List<MyGeometry.Vector2d>();
            List<MyGeometry.Vector2d> fronts2s = new List<MyGeometry.Vector2d>();


            int n = screenStrokePoints.Count;
            // The normal is the direction turned by mapping (x, y) to (y, -x). Endpoints use their
            // one neighbouring segment, and interior points add the unit incoming and outgoing
            // directions to average the tangent at a bend. For a stroke heading right, (1, 0)
            // gives (0, -1), so p1 lands 20 pixels below the point and p2 20 above, since y grows
            // upward.
            for (int i = 0; i < n; ++i)
            {
                MyGeometry.Vector2d expansion = new MyGeometry.Vector2d();
                MyGeometry.Vector2d center = screenStrokePoints[i];
                if (i == 0)
                {
                    MyGeometry.Vector2d vec0 = screenStrokePoints[i + 1] - center;
                    expansion = new MyGeometry.Vector2d(vec0.y, -vec0.x).Normalize();

                }
                else if (i == n - 1)
                {
                    MyGeometry.Vector2d vec0 = center - screenStrokePoints[i - 1];
                    expansion = new MyGeometry.Vector2d(vec0.y, -vec0.x).Normalize();
                }
                else
                {
                    MyGeometry.Vector2d vec0 = screenStrokePoints[i + 1] - center;
                    MyGeometry.Vector2d n0 = vec0.Normalize();

                    MyGeometry.Vector2d vec1 = center - screenStrokePoints[i - 1];
                    MyGeometry.Vector2d n1 = vec1.Normalize();

                    MyGeometry.Vector2d fused = n0 + n1;
                    expansion = new MyGeometry.Vector2d(fused.y, -fused.x).Normalize();
                }

                MyGeometry.Vector2d p1 = center + dist * expansion;
                MyGeometry.Vector2d p2 = center - dist * expansion;

                fronts1s.Add(p1);
                fronts2s.Add(p2);
            }




            // computer the closest for fronts1 and fronts2

            front1 = new List<int>();
            // PickSelectedVertexByPoint clears every Flag and then flags its own result, so after
            // both loops only the vertex from the last pick stays flagged, or none if that pick
            // found nothing.
            foreach (MyGeometry.Vector2d v in fronts1s)
            {
                int idx = this.PickSelectedVertexByPoint(v);
                if (idx != -1)
                    front1.Add(idx);
            }

            front2 = new List<int>();
            foreach (MyGeometry.Vector2d v in fronts2s)
            {
                int idx = this.PickSelectedVertexByPoint(v);
                if (idx != -1)
                    front2.Add(idx);
            }
        }

        // </mod augmentation>

        public MeshView()
        {
            InitializeComponent();

            AutoMakeCurrent = true;
            // InitializeContexts creates the rendering context, and GL state calls only take
            // effect on a current context, so it has to run before InitOpenGL.
            InitializeContexts();
            InitOpenGL();
        }
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "MeshView";
            this.Size = new System.Drawing.Size(474, 324);
            this.ResumeLayout(false);
        }
        /// <summary>
        /// Zero width or height is skipped, so scaleRatio never becomes 0 and the trackball never
        /// gets empty bounds. For an 800 by 600 control, scaleRatio is 600.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Size s = this.Size;
            if (s.Width == 0 || s.Height == 0)
                return;
            scaleRatio = (s.Width > s.Height) ? s.Height : s.Width;
            ball.SetBounds(s.Width * 1.0, s.Height * 1.0);
            this.Refresh();
        }
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The record is passed to Program.SetPropertyGridObject on any press, before the mesh
            // check; view and stroke handling go on only when a mesh is present.
            if (meshRecord != null)
                Program.SetPropertyGridObject(meshRecord);

            if (this.meshRecord == null)
                return;
            if (this.meshRecord.Mesh == null)
                return;
            this.currMousePosition = new MyGeometry.Vector2d(e.X, (double)Height - e.Y);
            this.mouseDownPosition = this.currMousePosition;
            isMouseDown = true;

            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    switch (e.Button)
                    {
                        case System.Windows.Forms.MouseButtons.Left:
                            ball.Click(currMousePosition, MyGeometry.Trackball.MotionType.Rotation);
                            break;
                        case System.Windows.Forms.MouseButtons.Middle:
                            // Pan positions are divided by scaleRatio here and in OnMouseMove, so
                            // Click and Drag receive matching units.
                            ball.Click(currMousePosition / scaleRatio, MyGeometry.Trackball.MotionType.Pan);
                            break;
                        case System.Windows.Forms.MouseButtons.Right:
                            ball.Click(currMousePosition, MyGeometry.Trackball.MotionType.Scale);
                            break;
                    }
                    break;

                case EnumOperationMode.Sketching:
                    if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    { // <mod augmentation>
                        // A new left press discards the previous stroke and its face and vertex
                        // lists; screenCurvePoints keeps the last fitted curve until the next
                        // release.
                        currStrokeFaces = new List<int>();
                        currStrokePoints = new List<int>();

                        screenStrokePoints = new List<MyGeometry.Vector2d>();
                        screenStrokePoints.Add(currMousePosition);

                        // Marks the first stroke point as the reference for the 2-pixel spacing
                        // test in OnMouseMove.
                        prevMousePosition.x = currMousePosition.x;
                        prevMousePosition.y = currMousePosition.y;

                    } // </mod augmentation>

                    break;
            }
        }
        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (this.meshRecord == null)
                return;
            if (this.meshRecord.Mesh == null)
                return;
            this.currMousePosition = new MyGeometry.Vector2d(e.X, (double)Height - e.Y);
            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    // Moves without a press are ignored; the repaint lets OnPaint show the
                    // trackball matrix applied on top of currTransformation while the drag is
                    // still going on.
                    if (!isMouseDown)
                        return;
                    switch (e.Button)
                    {
                        case System.Windows.Forms.MouseButtons.Left:
                            ball.Drag(currMousePosition);
                            break;
                        case System.Windows.Forms.MouseButtons.Middle:
                            ball.Drag(currMousePosition / scaleRatio);
                            break;
                        case System.Windows.Forms.MouseButtons.Right:
                            ball.Drag(currMousePosition);
                            break;
                    }
                    this.Refresh();
                    break;
                case EnumOperationMode.Selection:
                    if (!isMouseDown)
                        return;
                    this.Refresh();
                    break;
                case EnumOperationMode.Sketching:
                    if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    { // <mod augmentation>
                        // Keeps only points more than 2 pixels from the last kept point. From
                        // (100,100), a move to (101,101), about 1.41 away, is dropped, while
                        // (103,100), 3 away, is added. The repaint runs either way.
                        if ((currMousePosition-prevMousePosition).Length() > 2)
                        {
                            screenStrokePoints.Add(currMousePosition);

                            prevMousePosition.x = currMousePosition.x;
                            prevMousePosition.y = currMousePosition.y;
                        }


                        this.Refresh();
                    } // </mod augmentation>

                    break;
            }
        }
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (this.meshRecord == null)
                return;
            if (this.meshRecord.Mesh == null)
                return;
            this.currMousePosition = new MyGeometry.Vector2d(e.X, (double)Height - e.Y);
            isMouseDown = false;
            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    // A release with no movement since the press leaves currTransformation
                    // unchanged and does not call ball.End.
                    if (currMousePosition.Equals(mouseDownPosition))
                        return;
                    MyGeometry.Matrix4d rot = ball.GetMatrix();
                    // The drag's matrix is premultiplied, so this drag applies after all earlier
                    // ones; ball.End is called only after its matrix has been folded in.
                    currTransformation = rot * currTransformation;

                    ball.End();
                    this.Refresh();
                    break;
                case EnumOperationMode.Selection:
                    this.Refresh();
                    break;
                case EnumOperationMode.Picking:
                    this.Refresh();
                    break;
                case EnumOperationMode.Sketching:
                    { // <mod augmentation>
                        if (e.Button == System.Windows.Forms.MouseButtons.Left)
                        {
                            // Fits a curve into screenCurvePoints, which is drawn next to the raw
                            // stroke. Matching to the mesh is left to GetMeshPointsFromStroke and
                            // GetFrontsFromStroke, and this handler calls neither.
                            GetCubicSplineFromStroke(screenStrokePoints);

                            this.Refresh();
                        }
                    } // </mod augmentation>
                    break;
            }
        }

        /// <summary>
        /// Smooths a copy of the raw points once, keeps every factor-th point, and fits a cubic
        /// spline through those samples; screenStrokePoints itself is left unchanged.
        /// </summary>
        private void GetCubicSplineFromStroke(List<MyGeometry.Vector2d> screenPoints)
        {
            // do a simply projection, merely first downsample
            // using box filter

            int numPoints = screenPoints.Count;



            MyGeometry.Vector2d[] old = new MyGeometry.Vector2d[numPoints];


            for (int i = 0; i < numPoints; ++i)
            {
                old[i] = new MyGeometry.Vector2d(screenPoints[i].x, screenPoints[i].y);
            }


            // fix the data
            int times = 1;
            for (int t = 0; t < times; ++t)
            {
                // update 1~n-1
                for (int v = 1; v < numPoints - 1; ++v)
                {
                    // Runs left to right in place, so each point averages the already smoothed
                    // previous point with the unsmoothed next one, and the endpoints never move.
                    // For x values 0, 10, 0, 10, the pass gives 0, 0, 5, 10.
                    old[v] = (old[v - 1] + old[v + 1]) / 2.0;
                }
            }


            int factor = 4;
            // down sample
            for (int f = factor; f > 0; --f)
            {
                // Takes the largest step from 4 down to 1 that still leaves at least 5 samples; if
                // none does, the loop ends with factor 1. With 13 points, step 4 gives 12/4+1 = 4
                // samples, which is too few, and step 3 gives 5, so factor becomes 3.
                factor = f;
                int n = (screenPoints.Count - 1) / f + 1;
                if (n >= 5)
                    break;
            }



            // The array length uses the same formula as the test above. Samples are old[0],
            // old[factor] and so on, and the last slot is then overwritten with the final point so
            // the curve always ends where the stroke ends. With 14 points and factor 3, the
            // samples are indices 0, 3, 6, 9 and then 13 in place of 12.
            MyGeometry.Vector2d[] sampledPoints = new MyGeometry.Vector2d[(screenPoints.Count - 1) / factor + 1];
            {
                int i = 0; // iterator input
                int j = 0; // iterator output
                while (i < screenPoints.Count)
                {
                    sampledPoints[j] = old[i];

                    i += factor;
                    j += 1;
                }
                sampledPoints[sampledPoints.Length - 1] = old[old.Length - 1];
            }

            // finally cubic spline fitter
            MyGeometry.CubicSplineFitter2d myCurve = new MyGeometry.CubicSplineFitter2d(sampledPoints);
            // Asks the fitter for curve points with argument 10; the result replaces
            // screenCurvePoints and is drawn by DrawStrokes.
            MyGeometry.Vector2d[] interpolated = myCurve.GetCurvePoints(10);

            screenCurvePoints = interpolated.ToList();
        }


        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // The font lists are built on the first paint because BuildFont needs this event's
            // device context.
            if (!this.initFont)
            {
                MakeCurrent();
                BuildFont(e);
                this.initFont = true;
            }

            System.Drawing.Color c = SystemColors.Control;

            if (DesignMode)
            {
                base.OnPaint(e);
                return;
            }
            MakeCurrent();

            // Without a mesh, only a clear to the system control colour is shown.
            if (this.meshRecord == null || this.meshRecord.Mesh == null)
            {
                Gl.glClearColor(c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 0);
                Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT | Gl.GL_COLOR_BUFFER_BIT);
                SwapBuffers();
                return;
            }
            // InitMatrix sets the viewport and projection and leaves a camera-only model-view. rot
            // combines the in-progress drag with the stored transform, so a drag is visible before
            // release.
            InitMatrix();
            MyGeometry.Matrix4d rot = ball.GetMatrix() * currTransformation;


            Color bgColor = meshRecord.BackgroundColor;
            Gl.glClearColor(bgColor.R / 255.0f, meshRecord.BackgroundColor.G / 255.0f,
                meshRecord.BackgroundColor.B / 255.0f, 0);
            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT | Gl.GL_COLOR_BUFFER_BIT);
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            // In perspective, the transform is pushed on top of the look-at camera and popped
            // after drawing. In ortho, it replaces the identity model-view from InitMatrix_Ortho,
            // so nothing needs popping. Transpose is applied because glMultMatrixd and
            // glLoadMatrixd read their array column by column.
            if (!useGLOrthoProjection)
            {
                Gl.glPushMatrix();
                Gl.glMultMatrixd(rot.Transpose().ToArray());
            }
            else
            {
                Gl.glLoadMatrixd(rot.Transpose().ToArray()); // explict ok
            }

            // Polygon offset, with factor and units of 1 from InitOpenGL, pushes filled triangles
            // slightly back, so the wireframe lines drawn afterwards at the same depth pass the
            // LEQUAL depth test.
            Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);
            // The filled style is either lit smooth shading or the two-pass translucent look;
            // wireframe, vertex dots and display objects are layered on top.
            if (smoothShading)
                DrawSmoothShaded();
            else
                DrawTansparent();
            if (this.showHiddenLine)
                DrawWireframe();
            if (this.showVertices)
                DrawPoints();

            foreach (IMeshDisplay p in meshRecord.AlgorithmObjects)
                p.Display();

            // Screen-space overlays come last and switch depth testing off themselves, so they
            // always sit above the mesh.
            if (this.currentMode == EnumOperationMode.Selection && isMouseDown)
                DrawSelectionRect();

            DrawStrokes();

            if (!useGLOrthoProjection)
                Gl.glPopMatrix();
            SwapBuffers();
        }

        /// <summary>
        /// Builds glProjector while the same model-view that OnPaint uses for the mesh is loaded,
        /// then pops it, so picking follows the current trackball and stored transform even between
        /// paints. In perspective mode it pushes on top of the current model-view, which after a
        /// paint is InitMatrix's camera. In ortho mode the projector is built from the current
        /// state as it is.
        /// </summary>
        public void ObtainGLProjector() // obtain the gl projector at any time
        {
            if (!useGLOrthoProjection)
            {
                Gl.glPushMatrix();

                MyGeometry.Matrix4d rot = ball.GetMatrix() * currTransformation;
                Gl.glMultMatrixd(rot.Transpose().ToArray());
                glProjector = new OpenGLProjector();
                Gl.glPopMatrix();
            }
            else
            {
                glProjector = new OpenGLProjector();
            }
        }

        public delegate void OnPickingHandler(object sender, int index);


        /// <summary>
        /// Sets up the new context once: depth testing with LEQUAL, back-face culling, the polygon
        /// offset OnPaint relies on, alpha blending for smoothing, one light with colour material
        /// driving diffuse, and a 0 to 1 orthographic projection that InitMatrix replaces on every
        /// paint.
        /// </summary>
        private void InitOpenGL()
        {
            System.Drawing.Color c = SystemColors.Control;
            Gl.glClearColor(c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 0);
            Gl.glShadeModel(Gl.GL_SMOOTH);
            Gl.glClearDepth(1);
            Gl.glEnable(Gl.GL_DEPTH_TEST);
            Gl.glDepthFunc(Gl.GL_LEQUAL);
            Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT, Gl.GL_NICEST);
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glPolygonOffset(1.0f, 1.0f);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glEnable(Gl.GL_BLEND);

            float[] lightAmbient = { 1.0f, 1.0f, 1.0f, 0.0f };
            float[] lightDiffuse = { 0.7f, 0.7f, 0.7f, 1.0f };
            float[] light2Diffuse = { 0.5f, 0.5f, 0.5f, 1.0f };
            // LIGHT0 gets full white diffuse and 0.7 gray specular; the front material reflects
            // specular at 0.5 gray with shininess 128, the top of the allowed range, which gives
            // small, tight highlights.
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_DIFFUSE, lightAmbient);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_SPECULAR, lightDiffuse);
            Gl.glEnable(Gl.GL_LIGHT0);
            // Colour material makes each glColor call set the front diffuse colour, which is how
            // meshRecord.ModelColor reaches the lit surface.
            Gl.glEnable(Gl.GL_COLOR_MATERIAL);
            Gl.glColorMaterial(Gl.GL_FRONT, Gl.GL_DIFFUSE);
            Gl.glMaterialfv(Gl.GL_FRONT, Gl.GL_SPECULAR, light2Diffuse);
            Gl.glMateriali(Gl.GL_FRONT, Gl.GL_SHININESS, 128);
            // This clear colour is overwritten by OnPaint on every frame.
            Gl.glClearColor(0.0f, 0.0f, 0.0f, 0.0f);


            //define the 2d projection matrix
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Gl.glOrtho(0.0, 1.0, 0.0, 1.0, -1.0, 1.0);
        }

        /// <summary>
        /// Keeps the shorter side spanning one unit centred on the origin and widens the other side
        /// by the aspect ratio. For 800 by 400, left_right is 1, giving x from -1 to 1 and y from
        /// -0.5 to 0.5; for 400 by 800 the roles swap. Depth runs from -100 to 100, and the
        /// model-view is reset to identity.
        /// </summary>
        private void InitMatrix_Ortho()
        {
            System.Drawing.Size s = Size;
            double width = s.Width;
            double height = s.Height;
            Gl.glViewport(0, 0, s.Width, s.Height);
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            if (width > height)
            {
                double left_right = (width / height) / 2.0;
                Gl.glOrtho(-left_right, left_right, -0.5, 0.5, -100.0, 100.0);
            }
            else
            {
                double top_bottom = (height / width) / 2.0;
                Gl.glOrtho(-0.5, 0.5, -top_bottom, top_bottom, -100.0, 100.0);
            }
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
        }

        /// <summary>
        /// Perspective path: a 60 degree vertical field of view at the control's aspect ratio, near
        /// plane 0.01 and far plane 100, with the camera at z = 1 looking at the origin with y up.
        /// </summary>
        private void InitMatrix()
        {
            if (this.useGLOrthoProjection)
            {
                InitMatrix_Ortho();
                return;
            }
            double width = this.Size.Width;
            double height = this.Size.Height;
            Gl.glViewport(0, 0, this.Size.Width, this.Size.Height);
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Glu.gluPerspective(60, width / height, 0.01, 100.0);
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
            Glu.gluLookAt(0, 0, 1, 0, 0, 0, 0, 1, 0);
        }

        /// <summary>
        /// Draws every vertex as a dot straight from VertexPos as tightly packed x, y, z doubles.
        /// fixed pins the array so its pointer stays valid while glDrawArrays reads it.
        /// </summary>
        private unsafe void DrawPoints()
        {
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            MakeCurrent();
            Gl.glPointSize(pointSize);
            Gl.glColor3ub(pointColor.R, pointColor.G, pointColor.B);
            Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
            fixed (double* vPtr = mesh.VertexPos)
            {
                Gl.glVertexPointer(3, Gl.GL_DOUBLE, 0, new IntPtr(vPtr));
                Gl.glDrawArrays(Gl.GL_POINTS, 0, mesh.VertexCount);
            }
            Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
        }
        /// <summary>
        /// Outlines each triangle from FaceIndex, three indices per face. Culling is switched off
        /// during the draw so back-facing edges show too, then switched back on. Polygon mode stays
        /// LINE afterwards; the filled draws set FILL themselves.
        /// </summary>
        private unsafe void DrawWireframe()
        {
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glColor3ub(lineColor.R, lineColor.G, lineColor.B);
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;

            Gl.glLineWidth(lineWidth);
            Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
            fixed (double* vPtr = mesh.VertexPos)
            {
                fixed (int* fPtr = mesh.FaceIndex)
                {
                    Gl.glVertexPointer(3, Gl.GL_DOUBLE, 0, new IntPtr(vPtr));
                    Gl.glDrawElements(Gl.GL_TRIANGLES, (mesh.FaceCount) * 3, Gl.GL_UNSIGNED_INT, new IntPtr(fPtr));
                }
            }
            Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
            Gl.glEnable(Gl.GL_CULL_FACE);
        }

        /// <summary>
        /// Flat shading in immediate mode with one normal per face: FaceNormal holds x, y, z per
        /// face, so face f uses the normal at offset 3f, the same j that indexes its three
        /// FaceIndex entries.
        /// </summary>
        private unsafe void DrawFlatShaded()
        {
            Gl.glShadeModel(Gl.GL_FLAT);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_NORMALIZE);
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            System.Drawing.Color c = this.meshRecord.ModelColor;
            Gl.glColor3ub(c.R, c.G, c.B);
            fixed (double* vPtr = mesh.VertexPos)
            {
                fixed (double* nPtr = mesh.FaceNormal)
                {
                    fixed (int* fPtr = mesh.FaceIndex)
                    {
                        Gl.glBegin(Gl.GL_TRIANGLES);
                        int f = 0;
                        int j = 0;
                        while (f < mesh.FaceCount)
                        {
                            Gl.glNormal3dv(new IntPtr(nPtr + j));
                            Gl.glVertex3dv(new IntPtr(vPtr + fPtr[j + 0] * 3));
                            Gl.glVertex3dv(new IntPtr(vPtr + fPtr[j + 1] * 3));
                            Gl.glVertex3dv(new IntPtr(vPtr + fPtr[j + 2] * 3));
                            f++;
                            j += 3;
                        }
                        Gl.glEnd();
                    }
                }
            }
            Gl.glDisable(Gl.GL_LIGHTING);
        }

        /// <summary>
        /// Lit smooth shading from per-vertex normals. VertexNormal must line up with VertexPos,
        /// one x, y, z triple per vertex, because both arrays are indexed through the same
        /// FaceIndex entries. GL_NORMALIZE keeps lighting correct when the view transform scales
        /// the mesh.
        /// </summary>
        private unsafe void DrawSmoothShaded()
        {
            Gl.glShadeModel(Gl.GL_SMOOTH);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_NORMALIZE);
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            System.Drawing.Color c = this.meshRecord.ModelColor;
            Gl.glColor3ub(c.R, c.G, c.B);

            Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
            Gl.glEnableClientState(Gl.GL_NORMAL_ARRAY);

            fixed (double* vPtr = mesh.VertexPos)
            {
                fixed (double* nPtr = mesh.VertexNormal)
                {
                    fixed (int* fPtr = mesh.FaceIndex)
                    {
                        Gl.glVertexPointer(3, Gl.GL_DOUBLE, 0, new IntPtr(vPtr));
                        Gl.glNormalPointer(Gl.GL_DOUBLE, 0, new IntPtr(nPtr));
                        Gl.glDrawElements(Gl.GL_TRIANGLES, mesh.FaceCount * 3, Gl.GL_UNSIGNED_INT, new IntPtr(fPtr));
                    }
                }
            }

            Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
            Gl.glDisableClientState(Gl.GL_NORMAL_ARRAY);
            Gl.glDisable(Gl.GL_LIGHTING);
        }

        /// <summary>
        /// Draws two passes over the same triangles in WhiteSmoke with alpha 60 of 255, about 24
        /// percent. The first pass is unlit and blended. The second turns lighting on with black
        /// ambient, white specular and shininess 128, adding highlights over the first pass. All
        /// server and client-array state changed here is saved first and restored at the end.
        /// </summary>
        private unsafe void DrawTansparent()
        {
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            System.Drawing.Color c = System.Drawing.Color.WhiteSmoke;
            byte a = 60;

            // draw back surface

            Gl.glPushClientAttrib(Gl.GL_CLIENT_VERTEX_ARRAY_BIT);
            Gl.glPushAttrib(Gl.GL_ALL_ATTRIB_BITS);

            Gl.glShadeModel(Gl.GL_SMOOTH);
            Gl.glEnable(Gl.GL_NORMALIZE);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_DEPTH_TEST); // needed for back surface

            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

            Gl.glColor4ub(c.R, c.G, c.B, a);

            Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
            Gl.glEnableClientState(Gl.GL_NORMAL_ARRAY);

            fixed (double* vPtr = mesh.VertexPos)
            {
                fixed (double* nPtr = mesh.VertexNormal)
                {
                    fixed (int* fPtr = mesh.FaceIndex)
                    {
                        Gl.glVertexPointer(3, Gl.GL_DOUBLE, 0, (IntPtr)vPtr);
                        Gl.glNormalPointer(Gl.GL_DOUBLE, 0, (IntPtr)nPtr);
                        Gl.glDrawElements(Gl.GL_TRIANGLES, mesh.FaceCount * 3, Gl.GL_UNSIGNED_INT, (IntPtr)fPtr);
                    }
                }
            }

            Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
            Gl.glDisableClientState(Gl.GL_NORMAL_ARRAY);
            Gl.glEnable(Gl.GL_LIGHTING);

            Gl.glDepthFunc(Gl.GL_EQUAL);



            // <mod augmentation>
            {
                // light off, far brightening effect

                float[] lightAmbient = { 1.0f, 1.0f, 1.0f, 1.0f };
                float[] lightDiffuse = { 1.0f, 1.0f, 1.0f, 1.0f };

                Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_DIFFUSE, lightAmbient);
                Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_SPECULAR, lightDiffuse);

                Gl.glEnable(Gl.GL_LIGHT0);

                // adjust the material
                float[] front_mat_ambient = { 0.0f, 0.0f, 0.0f, 1.0f };
                float[] front_mat_diffuse = { 0.0f, 0.0f, 0.0f, 1.0f  };
                float[] front_mat_specular = { 1.0f, 1.0f, 1.0f, 1.0f  };

                Gl.glColorMaterial(Gl.GL_FRONT, Gl.GL_DIFFUSE);

                Gl.glMaterialfv(Gl.GL_FRONT, Gl.GL_DIFFUSE, front_mat_diffuse);
                Gl.glMaterialfv(Gl.GL_FRONT, Gl.GL_AMBIENT, front_mat_ambient);
                Gl.glMaterialfv(Gl.GL_FRONT, Gl.GL_SPECULAR, front_mat_specular);

                Gl.glMateriali(Gl.GL_FRONT, Gl.GL_SHININESS, 128);


                // Colour material still tracks diffuse, so this colour replaces the black diffuse
                // set above; alpha 60 keeps the lit pass translucent.
                Gl.glColor4ub(c.R, c.G, c.B, a);

                Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
                Gl.glEnableClientState(Gl.GL_NORMAL_ARRAY);

                fixed (double* vPtr = mesh.VertexPos)
                {
                    fixed (double* nPtr = mesh.VertexNormal)
                    {
                        fixed (int* fPtr = mesh.FaceIndex)
                        {
                            Gl.glVertexPointer(3, Gl.GL_DOUBLE, 0, (IntPtr)vPtr);
                            Gl.glNormalPointer(Gl.GL_DOUBLE, 0, (IntPtr)nPtr);
                            Gl.glDrawElements(Gl.GL_TRIANGLES, mesh.FaceCount * 3, Gl.GL_UNSIGNED_INT, (IntPtr)fPtr);
                        }
                    }
                }

                Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
                Gl.glDisableClientState(Gl.GL_NORMAL_ARRAY);
            } // </mod augmentation>



            // Restores LIGHT0, the material, depth function, enables and blend state to what they
            // were before the call, together with the vertex and normal array state.
            Gl.glPopAttrib();
            Gl.glPopClientAttrib();
        }

        /// <summary>
        /// Draws only vertices whose Flag is non-zero, 4 pixels larger than normal dots, colouring
        /// each by Flag modulo 12 so group numbers cycle through twelve colours: flag 12 gets the
        /// same magenta as case 0, and flag 13 the red of flag 1. The client vertex array is
        /// enabled, but the points are drawn with per-vertex immediate calls.
        /// </summary>
        private unsafe void DrawSelectedVertice_ByPoint()
        {
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            Gl.glColor3f(1.0f, 0.4f, 0.4f);
            Gl.glPointSize(pointSize + 4.0f);
            fixed (double* vPtr = mesh.VertexPos)
            {
                Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
                Gl.glVertexPointer(3, Gl.GL_DOUBLE, 0, new IntPtr(vPtr));
                Gl.glBegin(Gl.GL_POINTS);
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    if (mesh.Flag[i] != 0)
                    {
                        switch (mesh.Flag[i] % 12)
                        {
                            case 0:
                                Gl.glColor3f(1.0f, 0.0f, 1.0f);
                                break;
                            case 1:
                                Gl.glColor3f(1.0f, 0.0f, 0.0f);
                                break;
                            case 2:
                                Gl.glColor3f(0.0f, 1.0f, 0.0f);
                                break;
                            case 3:
                                Gl.glColor3f(0.0f, 0.0f, 1.0f);
                                break;
                            case 4:
                                Gl.glColor3f(1.0f, 1.0f, 0.0f);
                                break;
                            case 5:
                                Gl.glColor3f(0.0f, 1.0f, 1.0f);
                                break;
                            case 6:
                                Gl.glColor3f(0.5f, 0.0f, 0.0f);
                                break;
                            case 7:
                                Gl.glColor3f(0.0f, 0.5f, 0.0f);
                                break;
                            case 8:
                                Gl.glColor3f(0.0f, 0.0f, 0.5f);
                                break;
                            case 9:
                                Gl.glColor3f(0.5f, 0.5f, 0.0f);
                                break;
                            case 10:
                                Gl.glColor3f(0.0f, 0.5f, 0.5f);
                                break;
                            case 11:
                                Gl.glColor3f(0.5f, 0.0f, 0.5f);
                                break;
                        }
                        Gl.glVertex3dv(new IntPtr(vPtr + i * 3));
                    }
                }
                Gl.glEnd();
                Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
            }
        }

        /// <summary>
        /// Switches both matrices to pixel space with the origin at the bottom left, matching the
        /// stored mouse positions, draws the outline between the press point and the current point,
        /// then restores both matrices so later drawing keeps the mesh transform.
        /// </summary>
        private void DrawSelectionRect()
        {
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glPushMatrix();
            Gl.glLoadIdentity();
            Glu.gluOrtho2D(0, Width, 0, Height);
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPushMatrix();
            Gl.glLoadIdentity();

            // LINE mode draws the outline only. Culling is off because a rectangle dragged
            // leftward or downward has reversed winding, and depth testing is off so the outline
            // stays on top.
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glColor3f(0, 0, 0);
            Gl.glRectd(mouseDownPosition.x, mouseDownPosition.y, currMousePosition.x, currMousePosition.y);
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glEnable(Gl.GL_DEPTH_TEST);

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glPopMatrix();
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPopMatrix();
        }

        /// <summary>
        /// Builds the rectangle from the smaller corner plus the size, so dragging in any direction
        /// gives the same box. Shift adds vertices inside it to the selection, Control removes
        /// them, and with neither key the selection becomes exactly the vertices inside. In every
        /// branch, vertices that project off screen keep their flag.
        /// </summary>
        private void SelectVertexByRect()
        {
            MyGeometry.Vector2d min = MyGeometry.Vector2d.Min(mouseDownPosition, currMousePosition);
            MyGeometry.Vector2d size = MyGeometry.Vector2d.Max(mouseDownPosition, currMousePosition) - min;
            System.Drawing.Rectangle selectRect = new System.Drawing.Rectangle((int)min.x, (int)min.y, (int)size.x, (int)size.y);
            System.Drawing.Rectangle screenRect = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);
            OpenGLProjector projector = new OpenGLProjector();
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            bool useDepthTest = true;
            double depthTolerance = this.depthTolerance;
            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                int index = 0;
                int j = 0;
                while (index < mesh.VertexCount)
                {
                    MyGeometry.Vector3d t = projector.Project(mesh.VertexPos, j);
                    if (screenRect.Contains((int)t.x, (int)t.y))
                    {
                        bool to = selectRect.Contains((int)t.x, (int)t.y);
                        to &= !useDepthTest || (projector.GetDepthValue((int)t.x, (int)t.y) - t.z >= depthTolerance);
                        if (to) mesh.Flag[index] = 1;
                    }
                    index++;
                    j += 3;
                }
            }
            else if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                int index = 0;
                int j = 0;
                while (index < mesh.VertexCount)
                {
                    MyGeometry.Vector3d t = projector.Project(mesh.VertexPos, j);
                    if (screenRect.Contains((int)t.x, (int)t.y))
                    {
                        bool to = selectRect.Contains((int)t.x, (int)t.y);
                        to &= !useDepthTest || (projector.GetDepthValue((int)t.x, (int)t.y) - t.z >= depthTolerance);
                        if (to) mesh.Flag[index] = 0;
                    }
                    index++;
                    j += 3;
                }
            }
            else
            {
                int index = 0;
                int j = 0;
                while (index < mesh.VertexCount)
                {
                    MyGeometry.Vector3d t = projector.Project(mesh.VertexPos, j);
                    if (screenRect.Contains((int)t.x, (int)t.y))
                    {
                        bool to = selectRect.Contains((int)t.x, (int)t.y);
                        to &= !useDepthTest || (projector.GetDepthValue((int)t.x, (int)t.y) - t.z >= depthTolerance);
                        mesh.Flag[index] = (to) ? (byte)1 : (byte)0;
                    }
                    index++;
                    j += 3;
                }
            }
        }

        /// <summary>
        /// Clears every Flag and then flags only the visible on-screen vertex nearest u; if none
        /// qualifies, all flags stay cleared. Squared distances rank the same as true distances:
        /// from u = (10, 10), a vertex at (13, 14) scores 25 and beats one at (10, 16), which
        /// scores 36.
        /// </summary>
        private void SelectVertexByPoint(MyGeometry.Vector2d u)
        {
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            double depthTolerance = this.depthTolerance;

            ObtainGLProjector();
            OpenGLProjector projector = glProjector;

            System.Drawing.Rectangle screenRect = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);
            double minDist = double.MaxValue;
            int minIndex = -1;
            int vertIndex = 0;
            int j = 0;
            while (vertIndex < mesh.VertexCount)
            {
                // Clearing happens in the same pass, off-screen vertices included, so no earlier
                // selection survives.
                mesh.Flag[vertIndex] = 0;
                MyGeometry.Vector3d proj = projector.Project(mesh.VertexPos, j);
                if (screenRect.Contains((int)proj.x, (int)proj.y) &&
                    (projector.GetDepthValue((int)proj.x, (int)proj.y) - proj.z >= depthTolerance))
                {
                    double vx = u.x - proj.x;
                    double vy = u.y - proj.y;
                    double dist = vx * vx + vy * vy;
                    if (dist < minDist)
                    {
                        minDist = dist;
                        minIndex = vertIndex;
                    }
                }
                vertIndex++;
                j += 3;
            }
            if (minIndex != -1)
                mesh.Flag[minIndex] = 1;
        }

        /// <summary>
        /// Runs the same nearest-point search over DualVertexPos, one x, y, z point per face, using
        /// the current mouse position. The winning face index, or -1, goes into selectedFace and is
        /// reported through Program.OutputText.
        /// </summary>
        private void SelectFaceByPoint()
        {
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            double depthTolerance = this.depthTolerance;
            OpenGLProjector projector = new OpenGLProjector();
            System.Drawing.Rectangle screenRect = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);
            double minDist = double.MaxValue;
            int minIndex = -1;
            MyGeometry.Vector2d u = this.currMousePosition;
            int faceIndex = 0;
            int j = 0;
            while (faceIndex < mesh.FaceCount)
            {
                MyGeometry.Vector3d proj = projector.Project(mesh.DualVertexPos, j);
                if (screenRect.Contains((int)proj.x, (int)proj.y) &&
                    (projector.GetDepthValue((int)proj.x, (int)proj.y) - proj.z >= depthTolerance))
                {
                    double vx = u.x - proj.x;
                    double vy = u.y - proj.y;
                    double dist = vx * vx + vy * vy;
                    if (dist < minDist)
                    {
                        minDist = dist;
                        minIndex = faceIndex;
                    }
                }
                faceIndex++;
                j += 3;
            }
            this.selectedFace = minIndex;
            Program.OutputText("Selected face: " + minIndex, true);
        }
        /// <summary>
        /// Runs the same search and flag update as SelectVertexByPoint and returns the index, or
        /// -1. Each call rebuilds the projector and scans all vertices, so GetFrontsFromStroke
        /// performs two full scans per stroke point.
        /// </summary>
        private int PickSelectedVertexByPoint(MyGeometry.Vector2d u)
        {
            MyGeometry.Mesh mesh = this.meshRecord.Mesh;
            double depthTolerance = this.depthTolerance;

            ObtainGLProjector();
            OpenGLProjector projector = glProjector;

            System.Drawing.Rectangle screenRect = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);
            double minDist = double.MaxValue;
            int minIndex = -1;
            int vertIndex = 0;
            int j = 0;
            while (vertIndex < mesh.VertexCount)
            {
                mesh.Flag[vertIndex] = 0;
                MyGeometry.Vector3d proj = projector.Project(mesh.VertexPos, j);
                if (screenRect.Contains((int)proj.x, (int)proj.y) &&
                    (projector.GetDepthValue((int)proj.x, (int)proj.y) - proj.z >= depthTolerance))
                {
                    double vx = u.x - proj.x;
                    double vy = u.y - proj.y;
                    double dist = vx * vx + vy * vy;
                    if (dist < minDist)
                    {
                        minDist = dist;
                        minIndex = vertIndex;
                    }
                }
                vertIndex++;
                j += 3;
            }
            if (minIndex != -1)
                mesh.Flag[minIndex] = 1;

            return minIndex;
        }

        /// <summary>
        /// Writes the 16 entries row by row, one number per line, in the current culture's format;
        /// LoadTransformationMatrix reads them back in the same order and culture.
        /// </summary>
        public void SaveTransformationMatrix(System.IO.StreamWriter sw)
        {
            for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; ++j)
                    sw.WriteLine(currTransformation[i, j]);
            
        }

        /// <summary>
        /// Reads exactly 16 lines, placing entry i at row i / 4 and column i % 4, so the sixth line
        /// (i = 5) fills row 1, column 1. A missing or malformed line makes Double.Parse throw,
        /// leaving currTransformation partly filled. No repaint is requested here.
        /// </summary>
        public void LoadTransformationMatrix(System.IO.StreamReader sr)
        {
            currTransformation = new MyGeometry.Matrix4d();

            for (int i = 0; i < 16; ++i)
            {
                string s = sr.ReadLine();
                             
                int row = i / 4; // 0 1 2 3
                int col = i % 4;

                currTransformation[row, col] = Double.Parse(s);
            }
        }

        #region DrawStroke

        /// <summary>
        /// Draws the raw stroke in strokeColor first and the fitted curve in dark gray over it;
        /// each is skipped while it is null or empty.
        /// </summary>
        private void DrawStrokes()
        {
            DrawStroke(screenStrokePoints, strokeColor);
            DrawStroke(screenCurvePoints, Color.DarkGray);

        }

        /// <summary>
        /// Draws points given in window pixels with y up; gluOrtho2D over the control's size
        /// matches the flipped mouse coordinates. Depth testing and culling are off, so the stroke
        /// always shows over the mesh, and both matrices are popped at the end so the mesh
        /// transform is kept.
        /// </summary>
        private void DrawStroke(List<MyGeometry.Vector2d> stroke, System.Drawing.Color c)
        {

            if (stroke == null)
                return; // nothing to draw
            if (stroke.Count == 0)
                return; // nothing to draw

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glPushMatrix();
            Gl.glLoadIdentity();
            Glu.gluOrtho2D(-0, Width, 0, Height);
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPushMatrix();
            Gl.glLoadIdentity();

            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(5);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);

            // Each sample is joined by a 5-pixel line strip and then marked with a 5-pixel dot, so
            // the spacing of the kept points stays visible.
            Gl.glBegin(Gl.GL_LINE_STRIP);
            foreach (MyGeometry.Vector2d sp in stroke)
            {
                Gl.glVertex2d(sp.x, sp.y);
            }
            Gl.glEnd();

            // draw small points
            Gl.glPointSize(5);
            Gl.glBegin(Gl.GL_POINTS);
            foreach (MyGeometry.Vector2d sp in stroke)
            {
                Gl.glVertex2d(sp.x, sp.y);
            }
            Gl.glEnd();
            Gl.glDisable(Gl.GL_LINE_SMOOTH);
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glEnable(Gl.GL_DEPTH_TEST);

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glPopMatrix();
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPopMatrix();

        }
        #endregion
    }
        #endregion
}
