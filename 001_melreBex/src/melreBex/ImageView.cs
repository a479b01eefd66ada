/*
 * Hosts an OpenGL view of an image scene and turns mouse and wheel input into calls on the current
 * ImageManipulator, which does the editing and drawing. Each mouse-down, move and up handler
 * switches on CurrentMode, so one gesture can select, sketch polygons, calibrate, drag or scale
 * proxies, or tag relations between boxes. Between handlers, state lives in fields: mouse
 * positions, the pressed flag, a pending calibration point and the current transform style.
 * OnPaint builds the font display lists on first paint, clears the buffers and lets the
 * manipulator render before the buffers are swapped. The view transform can be saved to and loaded
 * from a one-line text file, and it is kept in step with whichever manipulator is attached.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Tao.Platform.Windows;
using Tao.OpenGl;
using MyGeometry;
using System.Drawing;

namespace melreBex
{

   

    public class ImageView : SimpleOpenGlControl
    {
        #region Interfaces
        public interface IMeshDisplay
        {
            void Display();
            void SetData();
        }
        #endregion
        /// <summary>
        /// Chooses which relation the AssignRelation mode builds. It starts as ONOBJECT and only
        /// SetRelation changes it.
        /// </summary>
        MutualRelation currentrelation = MutualRelation.ONOBJECT;

        #region Classes
        /// <summary>
        /// Trackball whose matrix multiplies the stored view transform in GetTransMatrix and
        /// ComputeScreenProjectionPoint. It keeps these 100 by 100 bounds until SetBallBounds is
        /// called.
        /// </summary>
        private Trackball arcball = new Trackball(100, 100);
        /// <summary>
        /// Second trackball, used only for middle-button scaling of proxies. Click starts a gesture
        /// in OnMouseDown, Drag feeds it in OnMouseMove, and End finishes it in OnMouseUp.
        /// </summary>
        private Trackball manipulatingball = new Trackball(200, 200);
        /// <summary>
        /// Holds what Copy takes from the manipulator until Paste places it.
        /// </summary>
        private i3ObjectSwitcher switcher = new i3ObjectSwitcher();

        System.Drawing.Color pointColor = Color.Red;

        System.Drawing.Color lineColor = Color.Black;
        /// <summary>
        /// When not null, this record is handed to the program's property grid on every mouse-down.
        /// </summary>
        public MeshRecord meshRecord;
        #endregion
        #region Properties
        /// <summary>
        /// Updated on every mouse down, move and up event. Paste reads it, so a paste lands where
        /// the pointer last was seen.
        /// </summary>
        public Vector2d currMousePosition = new Vector2d();
        Vector2d prevMousePosition = new Vector2d();
        /// <summary>
        /// Anchor of the current gesture. Rubber-band selection, translate metaphors and the
        /// release displacement test all measure from here.
        /// </summary>
        Vector2d mouseDownPosition = new Vector2d();
        /// <summary>
        /// Set to the selected face's normal whenever a translate gesture starts on a face.
        /// </summary>
        Vector3d currtransaxis = new Vector3d();
        /// <summary>
        /// Only ever set to Scaling here, on a middle-button press, and then passed to
        /// DeformSelectedProxy while the middle button drags.
        /// </summary>
        TransformStyle currtransformstyle = TransformStyle.None;
        /// <summary>
        /// View transform of the attached manipulator. The ImgManipulator setter swaps it in and
        /// out, and Close resets it to identity.
        /// </summary>
        public Matrix4d currTransformation = Matrix4d.IdentityMatrix();

        /// <summary>
        /// Calibration point waiting for its partner. While it is non-null, the next left click
        /// closes a line; null means the next click starts a new one.
        /// </summary>
        private Point2 prevpoint;
        private Point2 currpoint;
        /// <summary>
        /// Set on mouse-down and cleared on mouse-up. OnMouseMove uses it to tell a drag from a
        /// hover.
        /// </summary>
        private bool isMouseDown;
        /// <summary>
        /// In Calibrating mode, chooses between drawing vanishing-point lines (true) and picking a
        /// room corner (false).
        /// </summary>
        public bool isCalibrateVanishingPoints;

        private ImageManipulator imgManipulator = null;
        public ImageManipulator ImgManipulator
        {
            get { return imgManipulator; }
            // Order matters. The outgoing manipulator first gets the live transform back, then the
            // incoming one's transform becomes current, so each manipulator keeps its own view.
            // Assigning null stores the transform and leaves currTransformation as it was.
            set 
            {
                if (imgManipulator != null)
                    imgManipulator.CurrentTransformation = currTransformation;
                
                imgManipulator = value;

                if (imgManipulator != null)
                    currTransformation = imgManipulator.CurrentTransformation;
                
                this.Refresh();
            }
        }

        private EnumOperationMode currentMode;
        public EnumOperationMode CurrentMode
        {
            get { return currentMode; }
            set { currentMode = value; }
        }
        #endregion

        #region Method
        public bool enablesuggestion = false;
        public bool fixedrotation = false;
        public bool enablerealtime = false;
        public bool isselectingface = false;
        public bool isrigiddeformation = false;

        private Color strokeColor = Color.Coral;

        /// <summary>
        /// Picks the relation that later left and right clicks in AssignRelation mode collect and
        /// commit.
        /// </summary>
        public void SetRelation(MutualRelation relation)
        {
            this.currentrelation = relation;
        }
        #endregion


        /// <summary>
        /// Guards the one-time font build in OnPaint and tells Dispose whether any display lists
        /// need deleting.
        /// </summary>
        private bool initFont = false;
        /// <summary>
        /// Fills `count` display lists, starting at `listBase`, with bitmaps of glyphs `first` to
        /// `first+count-1` from the font selected into the device context.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("opengl32", EntryPoint = "wglUseFontBitmaps")]
        public static extern bool wglUseFontBitmaps(IntPtr hDC, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 first, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 count, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 listBase);

        /// <summary>
        /// Puts a GDI object into the device context and returns the object it replaced, so the
        /// caller can put that one back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("GDI32.DLL", EntryPoint = "SelectObject")]
        public static extern IntPtr SelectObject([System.Runtime.InteropServices.In] IntPtr hDC, [System.Runtime.InteropServices.In] IntPtr font);

        /// <summary>
        /// Frees a GDI object such as the HFONT made in BuildFont.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("GDI32.DLL", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject([System.Runtime.InteropServices.In] IntPtr hObject);
        /// <summary>
        /// Needs a current GL context and a paint device context. It makes 128 display lists
        /// holding glyphs 0 to 127 of bold 10-point Arial. The old font is restored and the HFONT,
        /// Font and HDC are all released before the result is checked, so a failure throws without
        /// holding GDI resources. If it throws, initFont stays false and the next paint tries
        /// again.
        /// </summary>
        private void BuildFont(PaintEventArgs pe)
        {
            IntPtr hdc = pe.Graphics.GetHdc();
            IntPtr hOldFont = IntPtr.Zero;
            Font font = new Font("Arial", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
            fontBase = (uint)Gl.glGenLists(128);
            IntPtr hFont = font.ToHfont();
            hOldFont = SelectObject(hdc, hFont);
            bool success = wglUseFontBitmaps(hdc, 0, 128, fontBase);
            SelectObject(hdc, hOldFont);
            DeleteObject(hFont);
            font.Dispose();
            pe.Graphics.ReleaseHdc(hdc);
            if (success == false)
                throw new Exception();
        }
        /// <summary>
        /// Deletes the 128 lists from fontBase onward. It acts on whichever GL context is current,
        /// which is why Dispose makes this one current first.
        /// </summary>
        private void ReleaseFont()
        {
            Gl.glDeleteLists(fontBase, 128);
        }
        /// <summary>
        /// Number of the first glyph list. Since glyphs start at code 0, the list for character
        /// code c is fontBase + c.
        /// </summary>
        public uint fontBase = 0;
        /// <summary>
        /// Smaller side of the last size given to SetBallBounds; for example, 800 by 600 gives 600.
        /// </summary>
        private double scaleRatio = 0;
        /// <summary>
        /// The GL contexts are created and made current before InitOpenGL, because its state calls
        /// go to whatever context is current.
        /// </summary>
        public ImageView()
            : base()
        {
            InitializeComponent();
            this.AutoMakeCurrent = true;
            this.InitializeContexts();
            InitOpenGL();
        }
        protected override void Dispose(bool disposing)
        {
            // The lists live in this control's context, which base.Dispose destroys; they go with it
            // when the window is already gone.
            if (disposing && initFont && IsHandleCreated)
            {
                // glDeleteLists affects only the current context, so this control's context must
                // be made current before the lists are released.
                this.MakeCurrent();
                ReleaseFont();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "ImageView";
            this.Size = new System.Drawing.Size(436, 271);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Arcball rotation on the left of the stored view transform. ComputeScreenProjectionPoint
        /// loads the same product.
        /// </summary>
        public Matrix4d GetTransMatrix()
        {
            Matrix4d arcmatrix = arcball.GetMatrix();
            return arcmatrix * currTransformation;
        }

        /// <summary>
        /// Does nothing without a manipulator. It resets the view to identity directly, not through
        /// ImgManipulator, so the identity is never written into the manipulator being disposed.
        /// The repaint then shows an empty white view.
        /// </summary>
        public void Close()
        {
            if (imgManipulator != null)
            {
                currTransformation = Matrix4d.IdentityMatrix();
                imgManipulator.Dispose();
                imgManipulator = null;
                this.Refresh();
                GC.Collect();
            }
            
        }

      

        /// <summary>
        /// Writes the 16 entries row by row, i then j, each followed by a space, all on one line.
        /// This is the layout LoadTransformation expects. Numbers use the current culture's format.
        /// </summary>
        public void SaveTransformation(string file)
        {
             System.IO.StreamWriter sw=new System.IO.StreamWriter(file);
            // write it as one line
             for (int i = 0; i < 4; i++)
             { 
                 for (int j=0; j<4; j++)
                     sw.Write(currTransformation[i,j] + " ");
             }
           
             sw.Write("\n");
             sw.Close();
        }

        /// <summary>
        /// Reads only the first line and parses its first 16 space- or tab-separated tokens, in
        /// file order, into the new matrix. The trailing space that SaveTransformation writes makes
        /// an empty 17th token, which is never read. A line with fewer than 16 tokens, or an empty
        /// file, throws before currTransformation is changed.
        /// </summary>
        public void LoadTransformation(string file)
        {
            using (System.IO.StreamReader sr = new System.IO.StreamReader(file))
            {
                char[] sep = {' ', '\t'};
                string line="";
                line = sr.ReadLine();
                string[] tokens = line.Split(sep);
                double[] elements = new double[16];
                for (int i = 0; i < 16; i++)
                    elements[i] = double.Parse(tokens[i]);
                currTransformation = new Matrix4d(elements);
            }
        }

        
        /// <summary>
        /// For Rotation, only the angle of T is kept: its own axis is discarded and T becomes a
        /// rotation by that angle about the given axis. Every other style leaves T as it is.
        /// </summary>
        public void AlignRotation(ref Matrix4d T, Vector3d axis, TransformStyle style)
        {
            switch (style)
            {
                case TransformStyle.Rotation:
                    {
                        double angle;
                        Vector3d faxis;
                        Matrix4d.FindRotAxisAngle(T, out faxis, out angle);
                        T = Matrix4d.RotationMatrix(axis, angle);

                    }
                    break;
            }
        }

        public void Copy()
        {
            switcher.CopyFrom(imgManipulator);
        }

        /// <summary>
        /// The paste target is the last known pointer position, copied so that later mouse events
        /// cannot change it.
        /// </summary>
        public void Paste()
        {
            Vector2d targetimgpos=new Vector2d(currMousePosition.x, currMousePosition.y);
            switcher.PasteTo(imgManipulator, targetimgpos);
        }


        /// <summary>
        /// The projector is built while the model-view stack holds arcball times the view
        /// transform. The stack is popped before Project is called, so the caller's GL matrix state
        /// is unchanged afterward.
        /// </summary>
        public Vector3d ComputeScreenProjectionPoint(Vector3d spacepos)
        {
            Gl.glPushMatrix();
            Matrix4d mvmatrix = arcball.GetMatrix() * currTransformation;
            Gl.glMultMatrixd(mvmatrix.Transpose().ToArray());

            OpenGLProjector ogl = new OpenGLProjector();
            Gl.glPopMatrix();
            return ogl.Project(spacepos);
            
        }


        #region Protected Methods
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            Size size = this.Size;
            if (size.Width == 0 || size.Height == 0) return;
        }

        /// <summary>
        /// Selects the branch each mouse handler takes. A mode with no case in a handler does
        /// nothing in that handler; Viewing, for example, only reports coordinates on move.
        /// </summary>
        public enum EnumOperationMode
        {
            Viewing,
            Selection,
            AssignHexagonPoint,
            DrawPolygon,
            Calibrating,
            AdjustSxiPoints,
            ControllerAnisotropicScaling,
            RigidTransformation,
            ControllerDragging,
            BoxDecomposition,
            SelectCuttingPlanes,
            RigidTranslation,
            NonBoxSculpping,
            AdjustFitting,
            AssignRelation,
            SelectFace,
            CreateBoxBendingSlices,
            AssignBezierControl,
            MoveBezierControl,
            AssignShadow,
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Runs before the mode switch, so the property grid shows the mesh record whatever
            // mode is active.
            if (meshRecord != null)
                melreBex.Program.SetPropertyGridObject(meshRecord);

            // Each press records the anchor and the pressed flag before any mode logic runs, so
            // the move and up handlers can measure from it.
            currMousePosition = new Vector2d(e.X, e.Y);
            mouseDownPosition = currMousePosition;
            isMouseDown = true;
            switch (CurrentMode)
            {
                case EnumOperationMode.Selection:
                    if (e.Button == MouseButtons.Left && imgManipulator != null)
                    {
                        
                        imgManipulator.GetSelectionStartPoint(mouseDownPosition);
                    }

                    break;
                // Left clicks build a polygon, creating it on the first point, and also trace each
                // point as a stroke. Right derives cutting planes from the sketch. Middle clears
                // the shape and the stroke.
                case EnumOperationMode.DrawPolygon:
                    if (e.Button == MouseButtons.Left && imgManipulator != null)
                    {
                        if (imgManipulator.currsketchshape == null)
                            imgManipulator.CreateUserShape(ShapeType2D.POLYGON);
                        imgManipulator.AddUserShapePoint(mouseDownPosition);
                        imgManipulator.AddStrokePoint(mouseDownPosition);
                        this.Refresh();
                    }
                    else if (e.Button == MouseButtons.Right)
                    {
                        if (imgManipulator != null)
                            imgManipulator.GetCuttingPlanesByUserSketch();
                        this.Refresh();
                    }
                    else if (e.Button == MouseButtons.Middle)
                    //user gives an empty shape
                    {
                        if (imgManipulator != null)
                        {
                            imgManipulator.ClearUserShapes();
                            imgManipulator.ClearScreenStroke();
                        }
                        this.Refresh();
                    }
                    break;

                // Left clicks add polygon vertices. Right commits the shape, splits the box with
                // it, then drops the suggestion point.
                case EnumOperationMode.NonBoxSculpping:
                    if (e.Button == MouseButtons.Left && imgManipulator != null)
                    {
                        if (imgManipulator.currsketchshape == null)
                            imgManipulator.CreateUserShape(ShapeType2D.POLYGON);
                        imgManipulator.AddUserShapePoint(mouseDownPosition);
                        this.Refresh();
                    }
                    else if (e.Button == MouseButtons.Right)
                    {
                        if (imgManipulator != null)
                        {
                            imgManipulator.AddUserShape();
                            imgManipulator.DecomposeBoxByUserShape();
                            imgManipulator.ReleasePolygonSuggestionPoint();
                        }
                        this.Refresh();
                    }
                    break;
                // Vanishing-point clicks come in pairs: A then B adds line AB, C then D adds line
                // CD. Once Ready2Calibrate reports true, no new pair can start, but a pending
                // point still gets its partner.
                case EnumOperationMode.Calibrating:
                    if (imgManipulator != null)
                    {
                        if (e.Button == MouseButtons.Left)
                        {
                            if (isCalibrateVanishingPoints)
                            {
                                if (prevpoint == null && !imgManipulator.Ready2Calibrate())
                                {
                                    prevpoint = new Point2(mouseDownPosition);
                                    imgManipulator.AddCalibratingPoint(prevpoint);
                                }
                                else if(prevpoint!=null)
                                {
                                    currpoint = new Point2(mouseDownPosition);
                                    imgManipulator.AddCalibratingPoint(currpoint);
                                    imgManipulator.AddCalibratingLine(prevpoint, currpoint);
                                   prevpoint = null;
                                }
                            }
                            else
                            {
                                imgManipulator.SelectRoomCorner(mouseDownPosition);
                            }
                            this.Refresh();
                        }
                    }
                    break;

                // Any button press sets the calibrate index, whichever button it is.
                case EnumOperationMode.AdjustSxiPoints:
                    if (imgManipulator != null)
                    {
                        imgManipulator.SetCalibrateIndex();
                        this.Refresh();
                    }
                    break;

                // With Ctrl held, the selection is copied before it is fixed, so the drag moves
                // the copy. Middle starts a scaling trackball gesture, left starts a drag, and any
                // other button releases the fix.
                case EnumOperationMode.ControllerDragging:
                    if (imgManipulator != null)
                    {
                        if((Control.ModifierKeys & Keys.Control) == Keys.Control)
                            imgManipulator.CopySelected();
                        
                        imgManipulator.FixSelect();
                        if (e.Button == MouseButtons.Middle)
                        {
                            currtransformstyle = TransformStyle.Scaling;
                            manipulatingball.Click(mouseDownPosition, Trackball.MotionType.Scale);
                        }
                        else if (e.Button == MouseButtons.Left)
                            imgManipulator.InitialDragging(mouseDownPosition);
                        else 
                            imgManipulator.RelaseFixSelect();
                    }
                    break;
                // InitEdit runs for every button. A middle press returns early and skips the
                // repaint. Otherwise a rigid deformation starts a metaphor drag, or, if a face is
                // selected, starts a translation along that face's normal.
                case EnumOperationMode.RigidTransformation:
                    if (imgManipulator != null)
                    {
                        imgManipulator.InitEdit();
                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                            imgManipulator.CopySelected();
                        if (e.Button == MouseButtons.Middle)
                        {
                            currtransformstyle = TransformStyle.Scaling;
                            manipulatingball.Click(mouseDownPosition, Trackball.MotionType.Scale);
                            return;
                        }
                        else
                        {
                            if (isrigiddeformation)
                            {
                                imgManipulator.SelectMetaphorStartingPoint(mouseDownPosition);
                                imgManipulator.InitialDragging(mouseDownPosition);
                            }
                            else if (imgManipulator.CurrentSelectedFace != null)
                            {
                                imgManipulator.SelectTranslateMetaphor(mouseDownPosition);
                                imgManipulator.SelectMetaphorStartingPoint(mouseDownPosition);
                                currtransaxis = imgManipulator.CurrentSelectedFace.normal;
                            }
                        }
                        
                        
                        this.Refresh();
                    }
                    break;
                // Needs a selected face. Left fixes the selection and starts a translation along
                // the face normal, right releases the fix, and middle starts scaling and returns
                // without a repaint.
                case EnumOperationMode.RigidTranslation:
                    if (imgManipulator != null && imgManipulator.CurrentSelectedFace != null)
                    {
                        imgManipulator.InitEdit();
                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                            imgManipulator.CopySelected();
                        if (e.Button == MouseButtons.Left)
                        {
                            imgManipulator.FixSelect();
                            imgManipulator.InitEdit();
                            imgManipulator.SelectTranslateMetaphor(mouseDownPosition);
                            currtransaxis = imgManipulator.CurrentSelectedFace.normal;
                        }

                        else if (e.Button == MouseButtons.Right)
                        { 
                            imgManipulator.RelaseFixSelect();
                        }
                        else if(e.Button == MouseButtons.Middle)
                        {
                            currtransformstyle = TransformStyle.Scaling;
                            manipulatingball.Click(mouseDownPosition, Trackball.MotionType.Scale);
                            return;
                        }
                        this.Refresh();
                    }
                    break;
                // Left picks the translate metaphor on the selected face and records its normal as
                // the axis; right releases the fix. The repaint sits outside the check, so every
                // press in this mode redraws.
                case EnumOperationMode.ControllerAnisotropicScaling:
                    if (imgManipulator != null && imgManipulator.CurrentSelectedFace != null)
                    {
                        
                        if (e.Button == MouseButtons.Left)
                        {
                           
                            imgManipulator.InitEdit();
                            imgManipulator.SelectTranslateMetaphor(mouseDownPosition);
                            imgManipulator.OutputSelectedFaceIndex();
                            
                            currtransaxis = imgManipulator.CurrentSelectedFace.normal;
                        }
                        else if (e.Button == MouseButtons.Right)
                        {
                            imgManipulator.RelaseFixSelect();
                        }
                    }
                    this.Refresh();
                    break;
                // Each left click adds the face under the cursor to the selection set.
                case EnumOperationMode.SelectFace:
                    if (imgManipulator != null && e.Button == MouseButtons.Left)
                    {
                        imgManipulator.SelectFace(currMousePosition);
                        imgManipulator.AddSelectedFace();
                        this.Refresh();
                    }
                    break;
                case EnumOperationMode.AdjustFitting:
                    if (imgManipulator != null && e.Button == MouseButtons.Left)
                    {
                        imgManipulator.ReFit();
                        this.Refresh();
                    }
                    break;

                // In each relation, left clicks mark a stroke point and collect a target. COPLANAR
                // collects faces, REPETITION collects box points, and the others collect boxes. A
                // right click commits the relation and clears what was collected. Any other
                // relation value only repaints.
                case EnumOperationMode.AssignRelation:
                    if (imgManipulator != null)
                    {
                        switch(currentrelation)
                        {
                            case MutualRelation.COPLANAR:
                                if (e.Button == MouseButtons.Left)
                                {                                    
                                    imgManipulator.AddStrokePoint(mouseDownPosition);
                                    imgManipulator.SelectFace(mouseDownPosition, true);
                                    imgManipulator.AddSelectedFace();
                                }
                                else if (e.Button == MouseButtons.Right)
                                {
                                    imgManipulator.AlignCoplanar();
                                    imgManipulator.ClearSelectedFaces();
                                    imgManipulator.ClearScreenStroke();
                                }
                                break;

                            case MutualRelation.CONTAINER:
                                if (e.Button == MouseButtons.Left)
                                    {
                                        imgManipulator.AddStrokePoint(mouseDownPosition);
                                        imgManipulator.SelectBox(mouseDownPosition);
                                        imgManipulator.AddSelectedProxy();
                                    }
                                    else if (e.Button == MouseButtons.Right)
                                    {
                                        imgManipulator.AssignRelation(MutualRelation.CONTAINER);
                                        imgManipulator.ClearSelectedProxies();
                                        imgManipulator.ClearScreenStroke();
                                    }
                                break;
                            case MutualRelation.ONOBJECT:
                                if (e.Button == MouseButtons.Left)
                                {
                                    imgManipulator.AddStrokePoint(mouseDownPosition);
                                    imgManipulator.SelectBox(mouseDownPosition);
                                    imgManipulator.AddSelectedProxy();
                                }
                                else if (e.Button == MouseButtons.Right)
                                {
                                    imgManipulator.AssignRelation(MutualRelation.ONOBJECT);
                                    imgManipulator.ClearSelectedProxies();
                                    imgManipulator.ClearScreenStroke();
                                }
                                break;

                            case MutualRelation.REPETITION:
                                if (e.Button == MouseButtons.Left)
                                {
                                    imgManipulator.AddStrokePoint(mouseDownPosition);
                                    imgManipulator.SelectBoxPoint(mouseDownPosition);
                                    imgManipulator.AddSelectedProxyPoint();
                                }
                                else if (e.Button == MouseButtons.Right)
                                {
                                    imgManipulator.AssignRelation(MutualRelation.REPETITION);
                                    imgManipulator.ClearRepProxies();
                                    imgManipulator.ClearScreenStroke();
                                    imgManipulator.ReleaseSelection();
                                }
                                break;

                                case MutualRelation.JOINT:
                                if (e.Button == MouseButtons.Left)
                                {
                                    imgManipulator.AddStrokePoint(mouseDownPosition);
                                    imgManipulator.SelectBox(mouseDownPosition);
                                    imgManipulator.AddSelectedProxy();
                                }
                                else if (e.Button == MouseButtons.Right)
                                {
                                    imgManipulator.AssignRelation(MutualRelation.JOINT);
                                    imgManipulator.ClearSelectedProxies();
                                    imgManipulator.ClearScreenStroke();
                                }
                                break;
                        }
                        this.Refresh();
                    }
                    break;

                // Left adds a user slice; any other button decomposes the box with the slices
                // gathered so far.
                case EnumOperationMode.BoxDecomposition:
                    if (imgManipulator != null)
                    {
                        if (e.Button == MouseButtons.Left)
                            imgManipulator.AddUserSlice();
                        else
                            imgManipulator.DecomposeBox();
                        this.Refresh();
                    }
                    break;
                // Left picks and adds the cutting plane under the cursor; any other button deletes
                // the selected planes.
                case EnumOperationMode.SelectCuttingPlanes:
                    if (imgManipulator != null)
                    {
                        if (e.Button == MouseButtons.Left)
                        {
                            imgManipulator.SelectCuttingPlane(currMousePosition);
                            imgManipulator.AddSelectedCuttingPlane();
                        }
                        else
                            imgManipulator.DeleteSelectedCuttingPlane();
                        this.Refresh();
                    }
                    break;

                // Any button adds a slice and rebuilds the bending slices at once.
                case EnumOperationMode.CreateBoxBendingSlices:
                    if (imgManipulator != null)
                    {
                        imgManipulator.AddUserSlice();
                        imgManipulator.CreateBoxBendingSlices();
                        this.Refresh();
                    }
                    break;

                case EnumOperationMode.AssignBezierControl:
                    if (imgManipulator != null)
                    {
                        imgManipulator.CreateBendingControlMetaphor();
                        this.Refresh();
                    }
                    break;

                case EnumOperationMode.MoveBezierControl:
                break;
                // Left clicks trace the shadow stroke. Right annotates shadows from it, clears it,
                // and puts the main form back into Viewing mode.
                case EnumOperationMode.AssignShadow:
                    if (imgManipulator != null)
                    {
                        if (e.Button == MouseButtons.Left)
                        {
                            imgManipulator.AddStrokePoint(mouseDownPosition);
                        }
                        else if (e.Button == MouseButtons.Right)
                        {
                            imgManipulator.AnnotateShadows();
                            imgManipulator.ClearScreenStroke();
                            Program.GetFormMain().SetMode(EnumOperationMode.Viewing);
                        }
                        this.Refresh();
                    }
                    break;
            }
        }

        /// <summary>
        /// Updates the pointer position first, so every branch and a later Paste see the newest
        /// location.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            currMousePosition = new Vector2d(e.X, e.Y);

            Matrix4d mat;
            switch (CurrentMode)
            {
                case EnumOperationMode.Viewing:
                    Program.SetStatus("(" + e.X + ", " + e.Y + ")");
                    break;
                // Moves the rubber-band end on every move, even with no button down. The rectangle
                // is applied in OnMouseUp.
                case EnumOperationMode.Selection:
                    if (imgManipulator != null)
                    {
                        imgManipulator.GetSelectionEndPoint(currMousePosition);
                        this.Refresh();
                    }
                    break;
                // While the mouse is down, middle feeds the scaling trackball; otherwise it either
                // moves a deformation end point or translates the proxy by the offset from the
                // press point. Hovering only highlights, with the second argument false.
                case EnumOperationMode.RigidTranslation:
                    if (imgManipulator != null)
                    {
                        if (isMouseDown)
                        {
                            if (e.Button == MouseButtons.Middle)
                            {
                                manipulatingball.Drag(new Vector2d(currMousePosition.x, currMousePosition.y));
                                mat = manipulatingball.GetMatrix();
                                imgManipulator.DeformSelectedProxy(mat, currtransformstyle, 0);
                               
                            }
                            else
                            {
                                if (isrigiddeformation)
                                    imgManipulator.SelectMetaphorEndingPoint(currMousePosition);
                                else
                                {
                                    imgManipulator.SelectMetaphorTranslatePoint(mouseDownPosition, currMousePosition);
                                    imgManipulator.TranslateSelectedProxy();
                                }
                            }
                            
                        }
                        else
                            imgManipulator.Select(currMousePosition, false);
                        this.Refresh();
                    }

                    break;
                // Like RigidTranslation while the mouse is down, except that a non-middle drag
                // moves the selection directly. Hovering passes true to Select.
                case EnumOperationMode.ControllerDragging:
                    if (imgManipulator != null)
                    {
                        if (isMouseDown)
                        {
                          
                            if (e.Button == MouseButtons.Middle)
                            {
                                manipulatingball.Drag(new Vector2d(currMousePosition.x, currMousePosition.y));
                                mat = manipulatingball.GetMatrix();
                                imgManipulator.DeformSelectedProxy(mat, currtransformstyle, 0);
                                
                            }
                            else
                            {
                                imgManipulator.DragSelected(currMousePosition);
                            }
                            
                        }
                        else
                            imgManipulator.Select(currMousePosition, true);

                        this.Refresh();
                    }
                    break;
                // While the mouse is down, the offset from the press point drives translation of
                // the whole proxy in rigid mode, or of the selected face only. Hovering re-picks
                // the metaphor, and the view redraws even with no manipulator.
                case EnumOperationMode.ControllerAnisotropicScaling:
                    if (imgManipulator != null)
                    {
                        if (isMouseDown)
                        {
                            imgManipulator.SelectMetaphorTranslatePoint(mouseDownPosition, currMousePosition);
                            if(isrigiddeformation)
                                imgManipulator.TranslateSelectedProxy();
                            else
                                imgManipulator.TranslateSelectedFace();
                          
                        }
                        else
                            imgManipulator.SelectTranslateMetaphor(currMousePosition);
                    }
                    this.Refresh();
                    break;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            currMousePosition = new Vector2d(e.X, e.Y);
            // Cleared before any mode logic, so the move events after release are treated as
            // hover.
            isMouseDown = false;
            // A middle-button release copies image positions in every mode, before the
            // mode-specific handling.
            if (e.Button == MouseButtons.Middle && imgManipulator != null)
            {
                this.imgManipulator.CopyImgPos();
            }
            switch (CurrentMode)
            {
                // On left release the rectangle is applied: to faces in face mode, added with
                // Shift, removed with Ctrl, otherwise replacing the selection. The selection
                // points are then cleared.
                case EnumOperationMode.Selection:
                    if (e.Button == MouseButtons.Left && imgManipulator != null)
                    {
                        if (isselectingface)
                            imgManipulator.SelectBoxFaceByRect();
                        else
                        {
                            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                imgManipulator.SelectBoxesByRect();
                            else if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                imgManipulator.DeselectBoxesByRect();
                            else
                                imgManipulator.SelectBoxByRect((Control.ModifierKeys & Keys.Control) == Keys.Control);
                        }

                        imgManipulator.ReleaseSelectionPoints();

                        this.Refresh();
                    }

                    break;
                // Commits the deformation, then re-textures. The selection stays fixed only if the
                // pointer moved at most 1 pixel: a press at (10,10) and release at (10,11) gives
                // length 1 and keeps it, while (12,10) gives 2 and releases it.
                case EnumOperationMode.ControllerDragging:
                    if (imgManipulator != null)
                    {
                        if (e.Button == MouseButtons.Middle)
                            manipulatingball.End();
                        imgManipulator.DeformUpdateSelected(null);
                            imgManipulator.DeformUpdate();
                        imgManipulator.DoTxtureMapping();
                        Vector2d disp = currMousePosition - mouseDownPosition;

                        if (disp.Length() > 1)
                        {
                            imgManipulator.RelaseFixSelect();
                        }

                        this.Refresh();
                    }
                    break;
                // Same commit sequence as dragging, with Propagate between the selected-proxy
                // update and the global update, so the change spreads before the scene is
                // re-deformed.
                case EnumOperationMode.ControllerAnisotropicScaling:
                    if (imgManipulator != null)
                    {

                        imgManipulator.DeformUpdateSelected(null);
                        imgManipulator.Propagate();
                        imgManipulator.DeformUpdate();
                        imgManipulator.DoTxtureMapping();
                        this.Refresh();
                    }
                    break;

                // Commits and re-textures like ControllerDragging; a displacement over 1 pixel
                // releases the fixed selection.
                case EnumOperationMode.RigidTranslation:
                    if (imgManipulator != null)
                    {
                        imgManipulator.DeformUpdateSelected(null);
                        imgManipulator.DeformUpdate();
                        imgManipulator.DoTxtureMapping();
                        Vector2d disp = currMousePosition - mouseDownPosition;
                        if (disp.Length() > 1)
                        {
                            imgManipulator.RelaseFixSelect();
                        }
                        this.Refresh();
                        
                    }
                    break;
            }
        }

        /// <summary>
        /// A positive wheel delta enlarges; any other delta, zero included, reduces.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);

            if (imgManipulator != null)
            {
                if (e.Delta > 0)
                    imgManipulator.EnlargeSacle();
                else
                    imgManipulator.ReduceSacle();
                this.Refresh();
            }
        }



        protected override void OnPaint(PaintEventArgs e)
        {
            // Post initialization stuff
            if (!initFont)
            {
                this.BuildFont(e);
                initFont = true;
            }

            System.Drawing.Color color = System.Drawing.SystemColors.Control;

            // RenderFunctions
            if (DesignMode)
                /**
                 *  We don't want to draw the open gl window while
                 *  we are in the designer.
                 */
            {
                base.OnPaint(e);
            }
            else
            {
                // Makes this control's context current before clearing, since the GL calls act on
                // the current context. The frame is cleared to white with identity model-view, and
                // the manipulator draws into the back buffer before the swap shows it.
                base.MakeCurrent();
                Gl.glClearColor(1.0f, 1.0f, 1.0f, 0);
                Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);
                Gl.glLoadIdentity();

                if (imgManipulator != null)
                {
                    imgManipulator.RenderSense();
                }
                this.SwapBuffers();
            }
        }

        /// <summary>
        /// Gives both trackballs the same bounds and records the smaller side as scaleRatio.
        /// </summary>
        public void SetBallBounds(int w, int h)
        {
            scaleRatio = w > h ? h : w;
            arcball.SetBounds(w * 1.0, h * 1.0);
            manipulatingball.SetBounds(w * 1.0, h * 1.0);
        }
        #endregion Protection

        #region Private Methods
        /// <summary>
        /// Turns off blending, depth testing, culling and lighting. With color material on, glColor
        /// also sets the front ambient and diffuse material.
        /// </summary>
        private void InitOpenGL()
        {
            Gl.glDisable(Gl.GL_BLEND);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glColorMaterial(Gl.GL_FRONT, Gl.GL_AMBIENT_AND_DIFFUSE);
            Gl.glEnable(Gl.GL_COLOR_MATERIAL);
            Gl.glClearColor(1.0f, 1.0f, 1.0f, 1.0f);
        }

        private void InitMatrix()
        {
            Size size = this.Size;
            int width = size.Width;
            int height = size.Height;
        }
       
        /// <summary>
        /// Works in window pixels with an orthographic projection whose y axis points up, so mouse
        /// y is flipped. For example, with Height 271 a mouse y of 10 maps to GL y 261. Both
        /// matrices are pushed and popped so the caller's transforms survive, and culling and depth
        /// testing are switched back on at the end.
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
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glColor3f(0.0f, 0.0f, 0.0f);
            Gl.glRectd(this.mouseDownPosition.x, this.Height - this.mouseDownPosition.y,
                this.currMousePosition.x, this.Height - this.currMousePosition.y);
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glEnable(Gl.GL_DEPTH_TEST);
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glPopMatrix();
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPopMatrix();
        
        }

        #endregion Private Methods


        public void SetMainStrokeColor(System.Drawing.Color c)
        {
            strokeColor = c;
        }

        /// <summary>
        /// Draws nothing for a null or empty list. For n points it emits n-1 segments, so three
        /// points give segments 0-1 and 1-2, and it then marks every point with a 2-pixel dot. A
        /// single point gets only its dot. Coordinates go to glVertex2d unchanged, so they must
        /// already be in the current GL space.
        /// </summary>
        public void DrawStroke(List<Vector2d> curve, Color c)
        {
            if (curve == null || curve.Count < 1)
                return;

            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(2.5f);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);

            Gl.glBegin(Gl.GL_LINES);
            int n = curve.Count;
            for (int i = 0; i < n - 1; ++i)
            {
                Gl.glVertex2d(curve[i].x, curve[i].y);
                Gl.glVertex2d(curve[(i + 1) % n].x, curve[(i + 1) % n].y);

            }
            Gl.glEnd();

            Gl.glPointSize(2.0f);
            Gl.glBegin(Gl.GL_POINTS);

            foreach (Vector2d p in curve)
            {
                Gl.glVertex2d(p.x, p.y);
            }
            Gl.glEnd();
        }

        /// <summary>
        /// Signature for pick notifications, carrying the sender and the index of the picked item.
        /// </summary>
        public delegate void OnPickingHandler(object sender, int index);
    }
}
