/*
 * Hosts an OpenGL view that turns mouse input into trackball motion, sketch strokes, selection
 * rectangles or relation edges, depending on the current operation mode, and repaints after each
 * change. A mouse press records the press point and starts a trackball motion or a new stroke. A
 * mouse move extends it, and the release commits it, for example by folding the trackball matrix
 * into currTransformation or by appending the stroke to the finished-stroke lists. OnPaint
 * rebuilds the projection, puts the live trackball matrix on top of the stored transformation, and
 * draws the mesh, component boxes and synthesized and replacement previews before swapping
 * buffers. Font display lists are built once, on the first paint, because that is where a device
 * context is available.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing;
using Tao.OpenGl;
using MyGeometry;
using System.Runtime.InteropServices;


namespace IsolineSegmentation
{
	public partial class MeshView : Tao.Platform.Windows.SimpleOpenGlControl
	{
		/// <summary>
		/// Record on display; assigning it through the MeshRecord property also swaps the view
		/// transformation, so each record keeps its own view.
		/// </summary>
		private MeshRecord meshRecord = null;

		/// <summary>
		/// Chooses which branch of each mouse handler runs and which overlays OnPaint draws.
		/// </summary>
		private EnumOperationMode currentMode;

		public ComponentGraph currgraph;

		private float pointSize = 4;

		private Color pointColor = Color.Red;

		private Color lineColor = Color.Black;

		public int selectedFace = -1;

		/// <summary>
		/// Bounds start at 100 by 100 and are reset to the control size by OnSizeChanged.
		/// </summary>
		private MyGeometry.Trackball ball = new MyGeometry.Trackball( 100, 100 );

		/// <summary>
		/// Guards BuildFont so the 128 glyph display lists are generated only on the first paint.
		/// </summary>
		private bool initFont = false;

		/// <summary>
		/// Mouse positions are stored with y flipped (Height - e.Y), so the origin is bottom-left,
		/// matching OpenGL window coordinates.
		/// </summary>
		private MyGeometry.Vector2d currMousePosition = new MyGeometry.Vector2d ();

		private MyGeometry.Vector2d prevMousePosition = new MyGeometry.Vector2d();

		/// <summary>
		/// OnMouseUp compares the release point with this to skip committing a trackball motion
		/// when the mouse did not move.
		/// </summary>
		private MyGeometry.Vector2d mouseDownPosition = new MyGeometry.Vector2d();

		private double depthTolerance = -0.0001;

		/// <summary>
		/// Committed view transform; OnPaint multiplies the live trackball matrix in front of it,
		/// and OnMouseUp folds that matrix in permanently.
		/// </summary>
		private MyGeometry.Matrix4d currTransformation = MyGeometry.Matrix4d.IdentityMatrix();
		
		/// <summary>
		/// Right-button stroke in progress; OnMouseDown starts a fresh list and OnMouseUp appends
		/// the same list object to allScreenAnnotatePoints.
		/// </summary>
		private List<MyGeometry.Vector2d> screenAnnotatePoints = new List<MyGeometry.Vector2d>();

		private List<List<MyGeometry.Vector2d>> allScreenAnnotatePoints = new List<List<MyGeometry.Vector2d>>();

		/// <summary>
		/// Left-button stroke in progress; handled the same way as the annotation stroke, but
		/// finished strokes go to allScreenStrokePoints.
		/// </summary>
		private List<MyGeometry.Vector2d> screenStrokePoints = new List<MyGeometry.Vector2d>();

		private List<List<MyGeometry.Vector2d>> allScreenStrokePoints = new List<List<MyGeometry.Vector2d>>();


		public List<MeshRecord> meshes = new List<MeshRecord>();

		/// <summary>
		/// First id of the 128 consecutive glyph display lists; list fontBase + c draws character
		/// code c.
		/// </summary>
		public uint fontBase;

		public int gindex;

		private Color strokeColor = Color.Black;

		private List<MeshComponent> selectedMeshComponents = new List<MeshComponent>();

		/// <summary>
		/// Builds one display list per glyph of the font currently selected into hDC; first 0 and
		/// count 128 cover codes 0 to 127.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("opengl32", EntryPoint = "wglUseFontBitmaps")]
		public static extern bool wglUseFontBitmaps(
		   IntPtr hDC,
		   [System.Runtime.InteropServices.MarshalAs(
			 System.Runtime.InteropServices.UnmanagedType.U4)]uint first,
		   [System.Runtime.InteropServices.MarshalAs(
			 System.Runtime.InteropServices.UnmanagedType.U4)]uint count,
		   [System.Runtime.InteropServices.MarshalAs(
			 System.Runtime.InteropServices.UnmanagedType.U4)]uint listBase
		);

		/// <summary>
		/// Selects a GDI object into the DC and returns the one it replaced, so the caller can put
		/// it back.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("GDI32.DLL")]
		public static extern IntPtr SelectObject(
		   [System.Runtime.InteropServices.In] IntPtr
			 hDC,
		   [System.Runtime.InteropServices.In] IntPtr font
		);
		/// <summary>
		/// Deletes a GDI object, here the font handle once its glyph lists are built.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("GDI32.DLL")]
		public static extern bool DeleteObject(
		   [System.Runtime.InteropServices.In] IntPtr hObject
		);
		/// <summary>
		/// Borrows the HDC of the paint Graphics, selects a bold 10-point Arial into it, asks WGL
		/// for bitmap lists at fontBase, then restores the old font, deletes the new one and
		/// releases the HDC. The exception comes only after the release, so the DC is returned and
		/// the font freed even on failure. A current GL context is required, which OnPaint provides.
		/// </summary>
		private void BuildFont(PaintEventArgs pe)
		{
			// Create bitmap fonts for OpenGL to use displaying
			IntPtr dc = pe.Graphics.GetHdc();
			IntPtr newFont = IntPtr.Zero; // Handle To A New Font
			IntPtr oldFont = IntPtr.Zero; // Handle To Previous Font

			Font f = new Font("Arial", 10, FontStyle.Bold, GraphicsUnit.Point, 0);

			// glGenLists reserves a contiguous block of 128 ids and returns the first one.
			fontBase = (uint)Gl.glGenLists(128);    // Storage For 128 Characters

			newFont = f.ToHfont();
			oldFont = SelectObject(dc, newFont);

			bool retval = wglUseFontBitmaps(dc, 0, 128, fontBase);
			SelectObject(dc, oldFont);
			DeleteObject(newFont);
			f.Dispose();


			pe.Graphics.ReleaseHdc(dc);

			if (retval == false)
			{
				throw (new System.Exception());
			}
		}

		/// <summary>
		/// The setter first writes the live transform into the outgoing record, then loads the
		/// incoming record's transform. With a null on either side that half is skipped, so
		/// assigning null keeps the current view.
		/// </summary>
		public MeshRecord MeshRecord
		{
			get { return meshRecord; }
			set
			{
				if (meshRecord != null)
				{
					meshRecord.CurrentTransformation = currTransformation;
				}

				meshRecord = value;

				if (meshRecord != null)
				{
					currTransformation = meshRecord.CurrentTransformation;
				}

				Refresh();
			}
		}

		public EnumOperationMode CurrentMode
		{
			get { return currentMode; }
			set { currentMode = value; }
		}

		private List<MyGeometry.Vector3d> testPoints = new List<MyGeometry.Vector3d> ();

		private List<CuboidMeshComponent> cuboidMeshComponents = new List<CuboidMeshComponent> ();

		public List<List<CuboidMeshComponent>> synthesizedCuboidMeshComponents = new List<List<CuboidMeshComponent>>();

		/// <summary>
		/// Index into synthesizedCuboidMeshComponents; OnPaint draws that arrangement only while
		/// the index is below Count.
		/// </summary>
		public int _curr_mesh_displayindex = 0;

		public int _nmeshes_to_display = 4;

		private List<string> synthesisTargetsFiles = new List<string>();

		public bool usingAnnotateSketchOnly = false;

		public bool HideBox = false;

		public bool showWireFrame = false;


		public bool prepared = false;

		/// <summary>
		/// Smaller of the control's width and height, set in OnSizeChanged; pan positions are
		/// divided by it. At 800x600 it is 600, so the point (300,300) becomes (0.5,0.5).
		/// </summary>
		private double scaleRatio;

		/// <summary>
		/// Set on press and cleared on release; viewing drags and the selection rectangle in
		/// OnPaint only act while it is true.
		/// </summary>
		private bool isMouseDown = false;
		private bool showObjSketchOnly = false;
		/// <summary>
		/// Chooses InitMatrix_Ortho over the perspective setup, and in OnPaint chooses loading the
		/// modelview over push-and-multiply.
		/// </summary>
		private bool useGLOrthoProjection = false;

		private OpenGLProjector glProjector = null;


		List<MeshComponent> meshComponents = null;

		CuboidMeshComponent selectedCuboidComponent = null;

		private ComponentGraph componentGraph = null;
		
		/// <summary>
		/// In AddRelationGraphEdge mode, the first press stores the hovered component here and a
		/// later press fills targetcomponent. The release then adds the edge once both are set.
		/// </summary>
		private MeshComponent sourcecomponent = null;

		private MeshComponent targetcomponent = null;

		/// <summary>
		/// Component under the cursor, refreshed on every mouse move in AddRelationGraphEdge mode.
		/// </summary>
		private MeshComponent selectcomponent = null;

		/// <summary>
		/// Edge type passed to AddComponentEdge when a relation edge is completed.
		/// </summary>
		public ComponentEdgeType componentTypeMode = ComponentEdgeType.Underneath;


		private List<ComponentEdgeType> referenceRelations = null;

		private List<CuboidMeshComponent> referenceCuboidComponents = null;

		private ComponentGraphNode targetComponentNode = null;

		private MyGeometry.Vector3d referenceNormal = new Vector3d();

		private List<MyGeometry.Vector3d> referenceContactPoints;

		public List<ComponentGraphNode> _nodesstatic = new List<ComponentGraphNode>();

		public List<CuboidMeshComponent> _cmcsstatic = new List<CuboidMeshComponent>();

	    public List<CuboidMeshComponent> _cmcsdynamic;

		public List<ComponentGraphNode> _currTriNodes;

		public List<ComponentGraphNode> _nodes2replace = new List<ComponentGraphNode>();

		public List<SymmetryTriplet> _replaceableTriplets;

		public List<ComponentGraphNode> _currNodes2Replace;

		public Dictionary<ComponentGraphNode, ComponentGraphNode> _currNodesMap;

		public int _curr_replacenode_index = 0;

		public int _curr_perm_triplet_index = 0;

		public List<int[]> _perms = new List<int[]>();

		public List<int[]> _perms_triplets = new List<int[]>();

		public int _currPermIndex = 0;

		public int _currTripletIndex = 0;

		public int _currNodeIndex = 0;

		private List<CuboidMeshComponent> original;

		private List<CuboidMeshComponent> replacer;


		public static int[][] vocabulary;

		public static float[][] kmeanscntrs;

		public static Dictionary<string, int> objfile2vocindexlookupmap;

		public static Dictionary<int, string> index2imgfilelookupmap;

		public static Dictionary<string, int> graphlookupmap;

		public static Dictionary<string, ComponentGraphNode> graphnodelookupmap;

		public static int[] topmatches;

		public static List<ComponentGraph> spatialgraphs;

		/// <summary>
		/// InitializeContexts creates the GL context that InitOpenGL's state calls need, so it must
		/// come first. The data loads follow once the GL state is set.
		/// </summary>
		public MeshView ()
		{
			// The InitializeComponent() call is required for Windows Forms designer support.
			InitializeComponent();

			AutoMakeCurrent = true;

			InitializeContexts();

			InitOpenGL ();

			LoadSpatialGraphs();

			LoadComponentSlots();

			LoadGroundContactSlots();

			LoadSymmetryTriplets();

			ComputeGraphNodeFunctionalities();
		}

		private void InitializeComponent() {
			this.SuspendLayout();
			this.ResumeLayout(false);
		}

		/// <summary>
		/// A zero width or height returns early, leaving scaleRatio and the trackball bounds
		/// untouched rather than setting them to zero.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e) {
			base.OnSizeChanged(e);

			System.Drawing.Size size = this.Size;
			
			if (size.Width == 0 || size.Height == 0) return;

			// For 1024x768 this gives 768.
			scaleRatio = size.Width > size.Height ? size.Height : size.Width;

			// set trackball bound according to the control size
			ball.SetBounds(size.Width * 1.0, size.Height * 1.0);

			Refresh();

		}

		/// <summary>
		/// Makes this view the active one and hands its record to the tab and property grid before
		/// mode-specific handling.
		/// </summary>
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) {
			base.OnMouseDown(e);

			Program.CurrentActiveView = this;

			Program.SetTabObject(this.MeshRecord);
					
			if (this.meshRecord != null)
			   Program.SetPropertyGridObject(this.meshRecord);

			// With Height 600 and e.Y 100, the stored y is 500.
			currMousePosition = new Vector2d(e.X, Height - e.Y);
			mouseDownPosition = currMousePosition;
			isMouseDown = true;

			switch ( currentMode ) {
				case EnumOperationMode.Viewing:

					switch ( e.Button )
					{
						case MouseButtons.Left:
							// point arc ball to current position
							ball.Click(currMousePosition, Trackball.MotionType.Rotation);
							break;
						case MouseButtons.Middle:
							// point arc ball to current position
							ball.Click(currMousePosition / scaleRatio, Trackball.MotionType.Pan);
							break;
						case MouseButtons.Right:
							// point arc ball to current position
							ball.Click(currMousePosition, Trackball.MotionType.Scale);
							break;
					}
					break;
				
				case EnumOperationMode.Sketching:

					if ( e.Button == MouseButtons.Left) {
						// add the first stroke point
						screenStrokePoints = new List<Vector2d>();
						screenStrokePoints.Add(currMousePosition);

						// prevMousePosition is the baseline for the one-pixel spacing test in
						// OnMouseMove.
						prevMousePosition.x = currMousePosition.x;
						prevMousePosition.y = currMousePosition.y;
					}
					else if ( e.Button == MouseButtons.Right ){
						screenAnnotatePoints = new List<Vector2d>();
						screenAnnotatePoints.Add(currMousePosition);

						prevMousePosition.x = currMousePosition.x;
						prevMousePosition.y = currMousePosition.y;

						Refresh();
					}

					break;
				case EnumOperationMode.ComponentGrouping:
					if (e.Button == MouseButtons.Right)
					{
						// A right-click in grouping mode attaches the main form's context menu to
						// this control and opens it.
						System.Windows.Forms.ContextMenuStrip strip = Program.GetFormMain().GetContextMenuStrip();
						this.ContextMenuStrip = strip;
						
						strip.Show();
					}
					break;
				case EnumOperationMode.AddRelationGraphEdge:
					// selectcomponent comes from the hover test in OnMouseMove. If nothing was
					// under the cursor it is null, sourcecomponent stays null, and the next press
					// tries again.
					if (sourcecomponent == null)
					{
						sourcecomponent = selectcomponent;
					}
					else
					{
						targetcomponent = selectcomponent;
					}
					Refresh();
					break;

				case EnumOperationMode.CuboidTool:
					break;
				case EnumOperationMode.CuboidExtruding:
					break;
				case EnumOperationMode.CuboidTranslation:
					break;
				case EnumOperationMode.CuboidFaceTranslation:
					break;

					case EnumOperationMode.Picking:
					break;
			}
		}

		protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e) {
			base.OnMouseMove(e);

			currMousePosition = new Vector2d(e.X, Height - e.Y);

			switch ( currentMode ) {
				case EnumOperationMode.Viewing:

					// Trackball drags are applied only while a button is held since the press.
					if (isMouseDown == true)
					{
						switch (e.Button)
						{
							case MouseButtons.Left:
								// drag arc ball to current position
								ball.Drag(currMousePosition);
								break;
							case MouseButtons.Middle:
								// drag arc ball to current position
								ball.Drag(currMousePosition / scaleRatio);
								break;
							case MouseButtons.Right:
								// drag arc ball to current position
								ball.Drag(currMousePosition);
								break;
						}
						Refresh();
					}
					break;
					
				case EnumOperationMode.Sketching:

					if (e.Button == MouseButtons.Left)
					{
						Vector2d delta = currMousePosition - prevMousePosition;

						// add this point when distance > 1 in the screen; otherwise discard
						if (delta.Length() > 1)
						{
							screenStrokePoints.Add(currMousePosition);

							prevMousePosition.x = currMousePosition.x;
							prevMousePosition.y = currMousePosition.y;

						}

						Refresh();
					}

					else if ( e.Button == MouseButtons.Right )
					{
						if ((currMousePosition - prevMousePosition).Length() > 1f)
						{
							screenAnnotatePoints.Add(currMousePosition);

							prevMousePosition.x = currMousePosition.x;
							prevMousePosition.y = currMousePosition.y;

						}
						Refresh();
					}
					break;
				case EnumOperationMode.ComponentGrouping:
					Refresh();
					break;

				case EnumOperationMode.AddEraseSlotPoints:
					Refresh();
					break;

				case EnumOperationMode.SelectCuboidMeshComponent:
					Refresh();
					break;
				case EnumOperationMode.AddRelationGraphEdge:
					// The hover hit test runs on every move so the component to be picked is
					// current when the button goes down.
					selectcomponent = SelectComponentsByPoint(currMousePosition);
					Refresh();
					break;
				case EnumOperationMode.Picking:
					break;
			}

		}

		protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			base.OnMouseUp(e);

			currMousePosition = new Vector2d(e.X, Height - e.Y);

			isMouseDown = false;

			switch (currentMode)
			{
				case EnumOperationMode.Viewing:

					// A press and release at the same point commits nothing to currTransformation.
					if (currMousePosition == mouseDownPosition) break;

					// Uses the same rotation * currTransformation order as OnPaint, so the image
					// does not jump when the matrix is folded in; ball.End() then closes the
					// motion.
					Matrix4d rotation = ball.GetMatrix();

					currTransformation = rotation * currTransformation;

					ball.End();
					Refresh();

					break;
				// Any release in Selection mode switches the main form back to CuboidTool.
				case EnumOperationMode.Selection:
					// after selection change back to CuboidTool
					Program.GetFormMain().SetMode(EnumOperationMode.CuboidTool);
					Refresh();
					break;
				case EnumOperationMode.Picking:
					Refresh();
					break;

				case EnumOperationMode.Sketching:

					if (e.Button == MouseButtons.Left)
					{
						// add this current stroke to the list of strokes
						allScreenStrokePoints.Add(screenStrokePoints);
						
						Refresh();
					}
					else if (e.Button == MouseButtons.Right) {
						allScreenAnnotatePoints.Add(screenAnnotatePoints);
						
						Refresh();
					}

					break;
				case EnumOperationMode.ComponentGrouping:
					// Left release runs the rectangle selection for the drag, whose rectangle
					// OnPaint drew while the button was down.
					if (e.Button == MouseButtons.Left)
					{
						SelectComponentsByRect();
					}
					Refresh();
					break;
				case EnumOperationMode.SelectCuboidMeshComponent:
					Refresh();
					break;

				case EnumOperationMode.AddEraseSlotPoints:
					// Left selects a cuboid component, middle removes slot points and right adds
					// slot points, each within the dragged rectangle.
					if (e.Button == MouseButtons.Left)
					{
						SelectCuboidComponnetByRect();
					}
					else if (e.Button == MouseButtons.Middle)
					{
						RemoveSlotPointsByRect();
					}
					else if (e.Button == MouseButtons.Right)
					{
						AddSlotPointsByRect();
					}
					Refresh();
					break;
				case EnumOperationMode.AddRelationGraphEdge:
					// Until both ends are chosen nothing is reset, so a chosen source waits for
					// the next press.
					if (sourcecomponent != null && targetcomponent != null)
					{
						AddComponentEdge(sourcecomponent.index, targetcomponent.index, this.componentTypeMode);

						sourcecomponent = null;
						targetcomponent = null;

						selectcomponent = null;
					}
					Refresh();
					break;
			}

		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
		
		}
		/// <summary>
		/// Redraws the whole scene each call, from projection setup to buffer swap.
		/// </summary>
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
			// Runs before the DesignMode check, using this paint's HDC, and only once.
			if(!initFont)
			{
				MakeCurrent();
				BuildFont(e);
				initFont = true;
			}

			if (this.DesignMode) {
				base.OnPaint(e);
				return;
			}
			MakeCurrent();

			InitMatrix();

			Matrix4d rotation = ball.GetMatrix();
			// Live trackball motion on top of the committed transform, so dragging previews before
			// release.
			Matrix4d transformation = rotation * currTransformation;

			Gl.glClearColor(1, 1, 1, 0);
			Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);

			Gl.glMatrixMode(Gl.GL_MODELVIEW);
			// In perspective, the transform is multiplied onto the gluLookAt view from InitMatrix
			// and popped at the end. In ortho, InitMatrix_Ortho left an identity modelview, so
			// loading replaces it and no push is needed, matching the conditional pop below.
			if (!useGLOrthoProjection)
			{
				Gl.glPushMatrix();
				Gl.glMultMatrixd(transformation.Transpose().ToArray());
			}
			else
			{
				Gl.glLoadMatrixd(transformation.Transpose().ToArray());
			}

			// Works with the glPolygonOffset set in InitOpenGL to push filled triangles slightly
			// back, so lines and points at the same depth stay visible.
			Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);

			//localcoord
			Gl.glTranslated(0, -0.5, 0);

			if (meshRecord != null && meshRecord.Mesh != null)
			{
				DrawTransparent(meshRecord.Mesh, Color.Gray);

				if (meshComponents != null)
				{
					DrawMeshComponentsBoxes();
				}

				if (componentGraph != null)
				{
					DrawComponentGraphFlat();
				}
			}
			// The selection rectangle is drawn only during a drag, and only in the three
			// rectangle-based modes.
			if (isMouseDown)
			{
				if (currentMode == EnumOperationMode.ComponentGrouping
					|| currentMode == EnumOperationMode.SelectCuboidMeshComponent
					|| currentMode == EnumOperationMode.AddEraseSlotPoints)
				{
					DrawSelectionRect();

				}
			}

			// When set, all component and preview geometry is skipped; strokes are still drawn
			// below.
			if (!showObjSketchOnly)
			{
				if (cuboidMeshComponents != null)
				{
					foreach (CuboidMeshComponent cuboidMeshComponent in cuboidMeshComponents)
					{
						DrawTransparent(cuboidMeshComponent.mesh, Color.Gray);

						if (!HideBox)
						{
							DrawCuboid3D(cuboidMeshComponent.boundingBox, Color.CornflowerBlue, 1f);
						}
					}
				}

				if (_cmcsdynamic != null)
				{
					foreach (CuboidMeshComponent cuboidMeshComponent in _cmcsdynamic)
					{
						if (showWireFrame)
						{
							DrawWireframe(cuboidMeshComponent.mesh, Color.Green);
						}
						DrawTransparent(cuboidMeshComponent.mesh, Color.Gray);
					}

					int pi = 0;

					foreach (MyGeometry.Vector3d p in testPoints)
					{
						Color cl = Color.Red;

						// Points alternate colours: even indices blue, odd indices red.
						if (pi++ % 2 == 0)
							cl = Color.Blue;

						DrawUserPoint(p, cl, 20f);
					}

					Gl.glLineWidth(1f);
					Gl.glBegin(Gl.GL_LINES);

					// Consecutive pairs are joined: with 5 points, lines run 0-1 and 2-3, and
					// point 4 is left unpaired because the loop stops at Count - 1.
					for (int i = 0; i < testPoints.Count - 1; i += 2)
					{
						MyGeometry.Vector3d p1 = testPoints[i];
						MyGeometry.Vector3d p2 = testPoints[i + 1];

						Gl.glVertex3d(p1.x, p1.y, p1.z);
						Gl.glVertex3d(p2.x, p2.y, p2.z);
					}
					Gl.glEnd();
				}


				// Both checks keep the index inside the list; an out-of-range index just draws no
				// arrangement.
				if (synthesizedCuboidMeshComponents.Count > 0 && _curr_mesh_displayindex < synthesizedCuboidMeshComponents.Count)
				{
					int index = this._curr_mesh_displayindex;

					List<CuboidMeshComponent> synthesizedComponents = synthesizedCuboidMeshComponents[index];

					foreach (CuboidMeshComponent cuboidMeshComponent in synthesizedComponents)
					{
						if (showWireFrame)
						{
							DrawWireframe(cuboidMeshComponent.mesh, Color.Green);
						}
						DrawTransparent(cuboidMeshComponent.mesh, Color.Tan);
					}
					
					if (selectedCuboidComponent != null)
					{
						DrawTransparent(selectedCuboidComponent.mesh, Color.LightPink);
					}
					
					int i = 0;


					foreach (MyGeometry.Vector3d p in testPoints)
					{
						Color cl = Color.Red;

						if (i++ % 2 == 0 )
							cl = Color.Blue;

						DrawUserPoint(p, cl, 20f);
					}


					Gl.glLineWidth(1f);
					Gl.glBegin(Gl.GL_LINES);

					for (int j = 0; j < testPoints.Count - 1; j += 2)
					{
						MyGeometry.Vector3d p1 = testPoints[j];
						MyGeometry.Vector3d p2 = testPoints[j + 1];

						Gl.glVertex3d(p1.x, p1.y, p1.z);
						Gl.glVertex3d(p2.x, p2.y, p2.z);
					}
					Gl.glEnd();

				}
				
				if (original != null )
				{

					if (original != null && original.Count > 0)
					{
						Gl.glTranslated(0, 0, 0.5);

						int i = 0;
						foreach (CuboidMeshComponent cuboidMeshComponent in original)
						{
							DrawTransparent(cuboidMeshComponent.mesh, Color.Blue);

							foreach (Slot slot in cuboidMeshComponent.node.contactSlots)
							{
								DrawUserPoint(slot.center, Color.Green, 20f);
							}

							i++;
						}
					}

					if (replacer != null && replacer.Count > 0)
					{
						int j = 0;
						foreach (CuboidMeshComponent cuboidMeshComponent in replacer)
						{
							DrawTransparent(cuboidMeshComponent.mesh, Color.Yellow);

							foreach (Slot slot in cuboidMeshComponent.node.contactSlots)
							{
								DrawUserPoint(slot.center, Color.Purple, 20f);
							}

							j++;
						}
					}
						
						
					Gl.glTranslated(0, 0, -0.5);
				}

				if (referenceContactPoints != null)
				{
					foreach (MyGeometry.Vector3d point in referenceContactPoints)
					{
						DrawUserPoint(point, Color.Lime, 20f);
					}
				}
			}

			
			// Strokes are drawn last, inside the transformed frame, before the matrix is popped.
			DrawObjectStrokes();

			if (!useGLOrthoProjection)
			{
				Gl.glPopMatrix();
			}
			SwapBuffers();
		}

		/// <summary>
		/// Builds the projector with the live view transform temporarily on the modelview stack;
		/// the push and pop leave the GL matrix as it was.
		/// </summary>
		public void ObtainGLProjector()
		{
			if (!useGLOrthoProjection)
			{
				Gl.glPushMatrix();

				Matrix4d rotation = ball.GetMatrix();
				Matrix4d transformation = rotation * currTransformation;

				Gl.glMultMatrixd(transformation.Transpose().ToArray());
				glProjector = new OpenGLProjector();
				Gl.glPopMatrix();
			}
			else
			{
				glProjector = new OpenGLProjector();
			}
		}

		/// <summary>
		/// Loads the cuboid component for index, then clears the strokes.
		/// </summary>
		public void RegisterObject(int index)
		{		
			LoadCuboidComponent(index);
			ClearStrokes();
		}

		/// <summary>
		/// p is inside when, for each edge, it lies on the same side as the opposite vertex.
		/// SameSide uses &gt;=, so points on an edge count as inside.
		/// </summary>
		private bool PointInTriangle(Vector2d p, Vector2d a, Vector2d b, Vector2d c)
		{
			if (SameSide(p, a, b, c) && SameSide(p, b, a, c) && SameSide(p, c, a, b))
				return true;
			else return false;
		}

		/// <summary>
		/// Compares the cross products of AB with AP1 and with AP2; a non-negative dot product
		/// means the same side or on the line. For A(0,0) and B(1,0), P1(0,1) with P2(0.5,2) gives
		/// true, and with P2(0,-1) gives false.
		/// </summary>
		private bool SameSide(Vector2d p1, Vector2d p2, Vector2d a, Vector2d b)
		{
			Vector3d A = new Vector3d(a);
			Vector3d B = new Vector3d(b);
			Vector3d P1 = new Vector3d(p1);
			Vector3d P2 = new Vector3d(p2);

			Vector3d cp1 = (B - A).Cross(P1 - A);
			Vector3d cp2 = (B - A).Cross(P2 - A);

			if (cp1.Dot(cp2) >= 0) return true;
			else return false;
		}



		/// <summary>
		/// Sets fixed-function state once: depth test with LEQUAL, back-face culling, polygon
		/// offset, alpha blending, smoothing and light 0. The unit ortho projection set at the end
		/// is replaced by InitMatrix on each paint.
		/// </summary>
		private void InitOpenGL () {

			Color c = SystemColors.Control;

			Gl.glClearColor(c.R / 255f, c.G / 255f, c.B / 255f, 0f);

			Gl.glShadeModel(Gl.GL_SMOOTH);

			Gl.glClearDepth(1.0f);

			Gl.glEnable(Gl.GL_DEPTH_TEST);
			Gl.glDepthFunc(Gl.GL_LEQUAL);

			// Realy Nice perspective calculations

			Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT, Gl.GL_NICEST);

			Gl.glEnable(Gl.GL_CULL_FACE);

			// Factor and units of 1 push filled polygons back; the push takes effect only where
			// OnPaint enables GL_POLYGON_OFFSET_FILL.
			Gl.glPolygonOffset(1.0f, 1.0f);

			// Standard alpha blending: the result is src * alpha + dst * (1 - alpha).
			Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
			Gl.glEnable(Gl.GL_POINT_SMOOTH);
			Gl.glEnable(Gl.GL_LINE_SMOOTH);
			Gl.glEnable(Gl.GL_BLEND);

			// The Following Code Sets Up the Lighting Effects
			float[] LightAmbient = new float[] { 1.0f, 1.0f, 1.0f, 0.0f };
			float[] LightDiffuse = new float[] { 0.7f, 0.7f, 0.7f, 1.0f };
			float[] MaterialSpec = new float[] { 0.5f, 0.5f, 0.5f, 1.0f };

			Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_DIFFUSE, LightAmbient);
			Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_SPECULAR, LightDiffuse);
			Gl.glEnable(Gl.GL_LIGHT0);
			Gl.glEnable(Gl.GL_COLOR_MATERIAL);
			Gl.glColorMaterial(Gl.GL_FRONT, Gl.GL_DIFFUSE);
			Gl.glMaterialfv(Gl.GL_FRONT, Gl.GL_SPECULAR, MaterialSpec);
			Gl.glMateriali(Gl.GL_FRONT, Gl.GL_SHININESS, 128);

			Gl.glClearColor(0f, 0f, 0f, 0f);

			Gl.glMatrixMode(Gl.GL_PROJECTION);
			Gl.glLoadIdentity();   
			Gl.glOrtho(0, 1, 0, 1, -1, 1);
		}

		/// <summary>
		/// The smaller side spans one unit and the larger side is widened by the aspect ratio. At
		/// 800x600, aspectRatio is 0.667, so x runs from -0.667 to 0.667 and y from -0.5 to 0.5,
		/// with depth from -100 to 100. The modelview is left at identity.
		/// </summary>
		void InitMatrix_Ortho()
		{
			System.Drawing.Size size = this.Size;
			double w = size.Width;
			double h = size.Height;

			Gl.glViewport(0, 0, size.Width, size.Height );   // Reset The Current Viewport
			Gl.glMatrixMode(Gl.GL_PROJECTION);				// Select The Projection Matrix
			Gl.glLoadIdentity();					// Reset The Projection Matrix

			// Calculate The Aspect Ratio Of The Window
			// set the ortho size according to the bigger value
			if (w > h)
			{
				double aspectRatio = w / h / 2; // half
				Gl.glOrtho(-aspectRatio, aspectRatio, -0.5, 0.5, -100, 100);
			}
			else
			{
				double aspectRatio = h / w / 2; // half
				Gl.glOrtho(-0.5, 0.5, -aspectRatio, aspectRatio, -100, 100);
			}
			Gl.glMatrixMode(Gl.GL_MODELVIEW);			// Select The Modelview Matrix
			Gl.glLoadIdentity();
		}

		/// <summary>
		/// Sets a 60-degree vertical field of view with aspect w/h and clip planes at 0.01 and 100.
		/// The camera sits at z = 1, looks at the origin, and has y up.
		/// </summary>
		void InitMatrix () {
			if (useGLOrthoProjection)
			{
				InitMatrix_Ortho();
				return;
			}
			double w, h;
			w = this.Size.Width;
			h = this.Size.Height;

			Gl.glViewport(0, 0, this.Size.Width, this.Size.Height);   // Reset The Current Viewport

			Gl.glMatrixMode(Gl.GL_PROJECTION);				// Select The Projection Matrix
			Gl.glLoadIdentity();					// Reset The Projection Matrix
			Glu.gluPerspective(60.0f, w / h, 0.01, 100.0f);			// Calculate The Aspect Ratio Of The Window

			Gl.glMatrixMode(Gl.GL_MODELVIEW);			// Select The Modelview Matrix
			Gl.glLoadIdentity();

			Glu.gluLookAt(0, 0, 1, 0, 0, 0, 0, 1, 0);

		}

		/// <summary>
		/// Draws every vertex as a point from a client vertex array. fixed pins VertexPos while GL
		/// reads it, so the draw must stay inside the block. The layout is three doubles per vertex
		/// with stride 0.
		/// </summary>
		private unsafe void DrawPoints () {

			MyGeometry.Mesh mesh = meshRecord.Mesh;

			MakeCurrent();

			Gl.glPointSize(pointSize);

			Color c = pointColor;
			Gl.glColor3ub(c.R, c.G, c.B);

			Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);

			fixed (double* pvertexpos = mesh.VertexPos) {
				Gl.glVertexPointer(3, Gl.GL_DOUBLE, 0,
					new IntPtr(pvertexpos));
				Gl.glDrawArrays(Gl.GL_POINTS, 0, mesh.VertexCount);
			}
			Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
		}

		/// <summary>
		/// Line polygon mode with culling and lighting off shows all edges in a flat colour.
		/// FaceIndex supplies three ints per triangle, so FaceCount * 3 indices are drawn. Culling
		/// and lighting are enabled again on exit.
		/// </summary>
		private unsafe void DrawWireframe (Mesh m, Color c) {

			Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
			Gl.glDisable(Gl.GL_CULL_FACE);
			Gl.glDisable(Gl.GL_LIGHTING);
			Gl.glEnable(Gl.GL_LINE_SMOOTH );

			Gl.glColor3ub(c.R, c.G, c.B);
			Gl.glLineWidth(1);

			Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);

			fixed (double* pvertexpos = m.VertexPos) {
				fixed (int* pfaceindex = m.FaceIndex) {
					Gl.glVertexPointer(3, Gl.GL_DOUBLE, 0,
						new IntPtr(pvertexpos));

					Gl.glDrawElements(Gl.GL_TRIANGLES, m.FaceCount * 3, Gl.GL_UNSIGNED_INT,
						new IntPtr(pfaceindex));
				}
			}
			Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);

			Gl.glEnable(Gl.GL_CULL_FACE);
			Gl.glEnable(Gl.GL_LIGHTING);

		}

		/// <summary>
		/// One normal per triangle: faceNormalOffset advances by 3 through both FaceNormal and
		/// FaceIndex. Face 2 uses offset 6, so its normal is FaceNormal[6..8] and its vertex ids
		/// are FaceIndex[6..8], each vertex k read from VertexPos[3k..3k+2]. The method leaves flat
		/// shading set and lighting disabled.
		/// </summary>
		private unsafe void DrawFlatShaded () {
			Gl.glShadeModel(Gl.GL_FLAT);

			Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
			Gl.glEnable(Gl.GL_LIGHTING);
			Gl.glEnable(Gl.GL_NORMALIZE);

			MyGeometry.Mesh mesh = meshRecord.Mesh;

			
			Color c = meshRecord.ModelColor;
			Gl.glColor3ub(c.R, c.G, c.B);

			fixed (double* pvertexpos = mesh.VertexPos) {
				fixed (double* pfacenormal = mesh.FaceNormal) {
					fixed (int* pfaceindex = mesh.FaceIndex) {
						Gl.glBegin(Gl.GL_TRIANGLES);

						int faceIndex = 0;
						int faceNormalOffset = 0;

						while (faceIndex < mesh.FaceCount) {
							
							Gl.glNormal3dv(new IntPtr(pfacenormal + faceNormalOffset));

							Gl.glVertex3dv(new IntPtr(pvertexpos + pfaceindex[faceNormalOffset] * 3));
							Gl.glVertex3dv(new IntPtr(pvertexpos + pfaceindex[faceNormalOffset + 1] * 3));
							Gl.glVertex3dv(new IntPtr(pvertexpos + pfaceindex[faceNormalOffset + 2] * 3));

							faceIndex++;

							faceNormalOffset += 3;
						}

						Gl.glEnd();
					}
				}
			}
			Gl.glDisable(Gl.GL_LIGHTING);
		}
	}
}
