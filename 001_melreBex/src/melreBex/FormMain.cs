/*
 * Acts as the main window: it keeps one ImageManipulator per tab and routes toolbar clicks,
 * keystrokes and menu items to the single shared imageView. Each TabPage's Tag holds its
 * ImageManipulator, and changing the selected tab swaps that object into imageView.ImgManipulator
 * and the property grid. SetMode is the central way to change tools: it clears the mode buttons,
 * sets imageView.CurrentMode, checks the matching button and attaches the context menu only in
 * selection modes. Most action handlers do nothing unless a manipulator is loaded, call one method
 * on it, then Refresh the view. Save file names are built from the manipulator's imagename plus a
 * fixed suffix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.UI;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;

namespace melreBex
{
	public partial class FormMain : Form
	{
        /// <summary>
        /// Full path of the last opened image with its extension removed, set by LoadImage and
        /// copied into the new manipulator; later save paths are read from the manipulator's own
        /// imagename, not from this field.
        /// </summary>
        private string imagename;

        /// <summary>
        /// Toolbar buttons that act as mutually exclusive mode indicators: SetMode unchecks every
        /// one before checking the button for the new mode. The Shadow button is not in this list,
        /// so its checked state is independent of the current mode.
        /// </summary>
        private List<ToolStripButton> corelatedbuttons = new List<ToolStripButton>();

        #region Construction and Destruction

        public FormMain()
        {
            // Must run before the list is filled, because the buttons are created here; otherwise
            // null entries would be added.
            InitializeComponent();
            corelatedbuttons.Add(toolStripButtonProxyFaceManipulation);
            corelatedbuttons.Add(toolStripButtonViewTool);
            corelatedbuttons.Add(toolStripButtonSelection);
            corelatedbuttons.Add(toolStripButtonDragging);
            corelatedbuttons.Add(toolStripButtonTranslation);
        }

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// There is only one view; tabs do not own views, they only swap which ImageManipulator
        /// this view shows.
        /// </summary>
        public ImageView GetimageView()
        {
            return this.imageView;
        }

        #endregion

        #region tabview and mesh manipulation
        public void SetPropertyGridObject(MeshRecord rec)
        {
            // The PropertyGrid reflects the public properties of whatever object it is given; null
            // clears it.
            this.propertyGrid1.SelectedObject = rec;

        }

        public void AddTabObject(ImageManipulator rec)
        {
            // imagename has no extension, so the title is the bare file name: "C:\pics\room" gives
            // "room".
            string tabtitle = System.IO.Path.GetFileName(rec.imagename);
            TabPage newTab = new TabPage(tabtitle);
            newTab.Tag = rec;
            // The count before adding equals the index the new tab will get, e.g. with two tabs
            // open the new one gets 2. The unchecked byte cast wraps, so a 257th tab would be
            // stored as 0.
            rec.TabIndex = (byte)this.tabControlMain.TabPages.Count;

            this.tabControlMain.TabPages.Add(newTab);
            // Selecting the new tab raises SelectedIndexChanged when the selection changes, which
            // loads the tab's Tag into the view and the grid.
            this.tabControlMain.SelectedTab = newTab;
        }

        /// <summary>
        /// Relies on TabIndex matching the tab's position, which buttonCloseModel_Click_1 keeps in
        /// sync by renumbering after each close.
        /// </summary>
        public void SetTabObject(MeshRecord rec)
        {
            if (rec == null) return;
            int index = rec.TabIndex;
            if (index < 0) return;
            // The TabPages indexer throws ArgumentOutOfRangeException if the stored index is past
            // the last tab.
            TabPage nextTab = this.tabControlMain.TabPages[index];
            this.tabControlMain.SelectedTab = nextTab;
        }
        #endregion
        #region Event handling

        private void FormMain_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
        }

        /// <summary>
        /// KeyPreview is true, so the form sees keys before the focused control does.
        /// </summary>
        private void FormMain_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.KeyData)
            {
                case Keys.F1:
                    this.LoadMesh();
                    break;
                case Keys.F2:
                    this.SetMode(ImageView.EnumOperationMode.Viewing);
                    break;
                case Keys.F3:
                    this.SetMode(ImageView.EnumOperationMode.RigidTransformation);
                    break;
            }
        }

        private void FormMain_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys typed while the property grid or the output box has focus are theirs, not shortcuts.
            if (this.propertyGrid1.ContainsFocus || this.textBoxOutputText.Focused) return;
                    // Ctrl+C and Ctrl+V copy and paste through the view and redraw it.
                    if (e.Control && e.KeyCode == Keys.C)
            {
                this.imageView.Copy();
                this.imageView.Refresh();
            }
                else
                    if (e.Control && e.KeyCode == Keys.V)
                    {
                        this.imageView.Paste();
                        this.imageView.Refresh();

                    }

            // KeyData includes modifier bits, so only unmodified keys match: Ctrl+S gives
            // S|Control, which is not Keys.S, and leaves the mode unchanged.
            switch (e.KeyData)
            {
                case Keys.Space:
                    this.SetMode(ImageView.EnumOperationMode.Viewing);
                    break;
                case Keys.A:
                    this.SetMode(ImageView.EnumOperationMode.ControllerAnisotropicScaling);
                    break;
                case Keys.S:
                    this.SetMode(ImageView.EnumOperationMode.Selection);
                    break;
                case Keys.D:
                    this.SetMode(ImageView.EnumOperationMode.ControllerDragging);
                    break;
                case Keys.T:
                    this.SetMode(ImageView.EnumOperationMode.RigidTranslation);
                    break;
                case Keys.Delete:
                    // Delete removes the selected proxy only when an image is loaded.
                    if (imageView.ImgManipulator != null)
                    {
                        imageView.ImgManipulator.DeleteSelectProxy();
                        this.imageView.Refresh();
                    }
                    break;
                case Keys.F:
                    this.SetMode(ImageView.EnumOperationMode.SelectFace);
                    break;
                case Keys.E:
                    break;
            }
        }

        private void toolStripButtonOpenFile_Click(object sender, EventArgs e)
        {
            this.LoadImage();
        }

        /// <summary>
        /// Opens an image and creates a new tab for it; the steps run in a fixed order: link the
        /// view, read the image, set the base name, attach to the view, Init, then register the
        /// view, grid and tab.
        /// </summary>
        void LoadImage()
        {
            OpenFileDialog openDlg = new OpenFileDialog();
            openDlg.FileName = "";
            openDlg.Filter = "Image File (*.jpg;*.png;*.bmp;*.tiff)|*.jpg;*.png;*.bmp;*.tiff|All files (*.*)|*.*";
            openDlg.CheckFileExists = true;
            // Cancelling the dialog leaves the current tab and view untouched.
            DialogResult result = openDlg.ShowDialog(this);

            if (result == DialogResult.OK)
            {
                string filename = openDlg.FileName;
                string[] subs = filename.Split('.');


                string suffix = subs.Length > 0 ? (subs[subs.Length - 1]) : null;
                string name = Path.GetFileName(filename);


                // ChangeExtension with null strips the extension: "C:\pics\room.jpg" becomes
                // "C:\pics\room", from which saves later build paths such as
                // "C:\pics\room_cfg.txt".
                imagename = Path.ChangeExtension(filename, null);

                ImageManipulator newimg = new ImageManipulator();
                // parentview is assigned before ReadImage and Init run.
                newimg.parentview = this.imageView;
                newimg.ReadImage(filename);
                newimg.imagename = imagename;
                imageView.ImgManipulator = newimg;
                newimg.Init();
                // Program.activeView is set to the one shared view on each load.
                Program.activeView = imageView;
                this.propertyGrid1.SelectedObject = newimg;
                AddTabObject(newimg);
                this.imageView.Refresh();
            }
        }

        private void toolStripButtonViewTool_Click(object sender, EventArgs e)
        {
            this.SetMode(ImageView.EnumOperationMode.Viewing);
        }

        private void toolStripButtonPickTool_Click(object sender, EventArgs e)
        {
            this.SetMode(ImageView.EnumOperationMode.AssignHexagonPoint);
        }

        private void toolStripButtonShowHideVertices_Click(object sender, EventArgs e)
        {
        }

        private void toolStripButtonSmoothShading_Click(object sender, EventArgs e)
        {
            this.SetMode(ImageView.EnumOperationMode.DrawPolygon);
        }

        /// <summary>
        /// Fires after opening, closing or clicking tabs; it is the only place that swaps the
        /// view's manipulator when the user changes tabs.
        /// </summary>
        private void tabControlMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.tabControlMain.SelectedTab != null)
            {
                // Every tab created by AddTabObject carries an ImageManipulator in its Tag, so the
                // cast succeeds for those tabs.
                ImageManipulator rec = (ImageManipulator)this.tabControlMain.SelectedTab.Tag;
                this.imageView.ImgManipulator = rec;
                this.propertyGrid1.SelectedObject = rec;
            }
            else
            {
                this.imageView.ImgManipulator = null;
                this.propertyGrid1.SelectedObject = null;
            }
        }

        private void buttonCloseModel_Click(object sender, EventArgs e)
        {
        }

        private void buttonShowHideRightPanel_Click(object sender, EventArgs e)
        {
            this.splitContainer1.Panel2Collapsed = !this.splitContainer1.Panel2Collapsed;
        }

        private void buttonShowHideDownPanel_Click(object sender, EventArgs e)
        {
            this.splitContainer2.Panel2Collapsed = !this.splitContainer2.Panel2Collapsed;
        }

        private void buttonClearOutputText_Click(object sender, EventArgs e)
        {
            this.textBoxOutputText.Text = "";
        }

        private void buttonCopyOutputText_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Wired to the Dragging toolbar button, which switches to ControllerDragging despite the
        /// handler's name.
        /// </summary>
        private void toolStripButtonAntialiasing_Click(object sender, EventArgs e)
        {
            this.SetMode(ImageView.EnumOperationMode.ControllerDragging);
        }

        private void toolStripButtonIsolineSegmentation_Click(object sender, EventArgs e)
        {
            this.SetMode(ImageView.EnumOperationMode.Calibrating);
        }

        /// <summary>
        /// Wired to the Selection toolbar button.
        /// </summary>
        private void toolStripButtonRandomWalkSegmentation_Click(object sender, EventArgs e)
        {
            this.SetMode(ImageView.EnumOperationMode.Selection);
        }

        private void toolStripButtonDecompose_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.BoxDecomposition);
        }

        private void toolStripButtonNonboxSculpping_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.NonBoxSculpping);
        }

        private MyGeometry.Mesh LoadMesh()
        {
            return null;
        }

        private void CreateIsolineSegmenter()
        {
        }

        private void CreateRandomWalkSegmenter()
        {
        }

        public void OutputText(string s, bool newLine)
        {
            this.textBoxOutputText.AppendText(newLine ? s + Environment.NewLine : s);
        }

        public void DisplayData(double[] data1, double[] data2, int index)
        {
        }

        #endregion

        /// <summary>
        /// Shows the given text in the status bar label, replacing the previous text.
        /// </summary>
        public void SetSatus(string s)
        {
            this.toolStripStatusLabel1.Text = s;
        }

        private void PrevFP_Click(object sender, EventArgs e)
        {
        }

        private void NextFP_Click(object sender, EventArgs e)
        {
        }

        private void RefreshSegColor_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Writes polygon symmetry relations to "&lt;imagename&gt;.rel", e.g. "C:\pics\room.rel".
        /// </summary>
        private void toolStripButtonLoadCamera_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                string fileName = imageView.ImgManipulator.imagename + ".rel";
                imageView.ImgManipulator.SavePolygonSymmetryRelations(fileName);
                this.imageView.Refresh();
            }
        }

        private void toolStripButtonSaveCamera_Click(object sender, EventArgs e)
        {

        }

        private void toolStripButtonLoadSeg_Click(object sender, EventArgs e)
        {
          
        }

        private void runSegmentation_Click(object sender, EventArgs e)
        {

        }



        private void saveCurrCandidateGradient_Click(object sender, EventArgs e)
        {
        }

        private void saveSegmentation_Click(object sender, EventArgs e)
        {
        }

        private void loadSegmentation_Click(object sender, EventArgs e)
        {
        }

        private void buttonMatch_Click(object sender, EventArgs e)
        {
        }




        private void toolStripButtonXY_Click(object sender, EventArgs e)
        {

        }

        private void toolStripButtonYZ_Click(object sender, EventArgs e)
        {

        }

        private void toolStripButtonXZ_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs Test2 on the current manipulator and redraws.
        /// </summary>
        private void toolStripTest_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.Test2();
                this.imageView.Refresh();
            }
        }

        private void runUpdateIsosegmentor_Click(object sender, EventArgs e)
        {
        }


        private void UpdateDescriptors_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Wired to the lower-right button; toggles the output text panel below the image.
        /// </summary>
        private void buttonShowHideDownPanel_Click_1(object sender, EventArgs e)
        {
            this.splitContainer2.Panel2Collapsed = !this.splitContainer2.Panel2Collapsed;
        }

        /// <summary>
        /// Wired to the top-right button; toggles the property grid panel on the right.
        /// </summary>
        private void buttonShowHideRightPanel_Click_1(object sender, EventArgs e)
        {
            this.splitContainer1.Panel2Collapsed = !this.splitContainer1.Panel2Collapsed;
        }
        
        /// <summary>
        /// Central mode switch used by keys, toolbar buttons and menu items.
        /// </summary>
        public void SetMode(ImageView.EnumOperationMode mode)
        {
            // Clearing all mode buttons first keeps at most one checked; modes without a case,
            // such as RigidTransformation, leave none checked.
            foreach (ToolStripButton tsb in corelatedbuttons)
            {
                tsb.Checked = false;
            }

            imageView.CurrentMode = mode;

            switch (mode)
            {
                case ImageView.EnumOperationMode.ControllerAnisotropicScaling:
                    this.toolStripButtonProxyFaceManipulation.Checked = true;
                    break;
                case ImageView.EnumOperationMode.Viewing:
                    this.toolStripButtonViewTool.Checked = true;
                    break;
                case ImageView.EnumOperationMode.RigidTranslation:
                    this.toolStripButtonTranslation.Checked = true;
                    break;
                case ImageView.EnumOperationMode.Selection:
                    this.toolStripButtonSelection.Checked = true;
                    break;
                case ImageView.EnumOperationMode.ControllerDragging:
                    this.toolStripButtonDragging.Checked = true;
                    break;
                case ImageView.EnumOperationMode.RigidTransformation:
                    break;
                default:
                    break;
            }


            // The context menu, whose only item is Fixed, is offered only in Selection and
            // SelectFace modes; every other mode removes it from the view.
            if (mode == ImageView.EnumOperationMode.Selection
                || mode == ImageView.EnumOperationMode.SelectFace)
            {
                imageView.ContextMenuStrip = contextMenuStrip;
            }
            else
            {
                imageView.ContextMenuStrip = null;
            }
            // Redraws so the view reflects the new mode at once.
            this.imageView.Refresh();
        }

        private void buttonCreateWarpMesh_Click(object sender, EventArgs e)
        {
        }

        #region old codes maybe useful in the future

        private void RefreshSegColor_Click_1(object sender, EventArgs e)
        {
        }

        private void updateWarpMesh_Click_1(object sender, EventArgs e)
        {
        }
        private void LoadSkeleton_Click(object sender, EventArgs e)
        {
        }

        #endregion

        private void toolStripButtonAdjustSkeleton_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.AdjustSxiPoints);
        }

        /// <summary>
        /// Wired to the Anisotropic Scaling toolbar button.
        /// </summary>
        private void toolStripButtonMatch_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.ControllerAnisotropicScaling);
        }

        /// <summary>
        /// Writes proxy texture coordinates to "&lt;imagename&gt;_txt.txt".
        /// </summary>
        private void coordSaveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                string fileName = imageView.ImgManipulator.imagename + "_txt.txt";
                imageView.ImgManipulator.SaveProxiesTextureCoords(fileName);
                imageView.Refresh();
            }
        }

        /// <summary>
        /// Asks for a file name with a save dialog and writes the room configuration to it.
        /// </summary>
        private void coordLoadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                SaveFileDialog saveDlg = new SaveFileDialog();
                saveDlg.FileName = "";
                saveDlg.Filter = "Edited Config File (*.txt)|*.txt|All files (*.*)|*.*";
                DialogResult result = saveDlg.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    imageView.ImgManipulator.SaveRoomConfiguration(saveDlg.FileName);
                }
            }
        }

        /// <summary>
        /// Writes the hexagons to a user-chosen .six file.
        /// </summary>
        private void saveImageContourToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                SaveFileDialog saveDlg = new SaveFileDialog();
                saveDlg.FileName = "";
                saveDlg.Filter = "Six Point File (*.six)|*.six|All files (*.*)|*.*";
                DialogResult result = saveDlg.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    imageView.ImgManipulator.SaveHexagons(saveDlg.FileName);
                }
            }
        }

        /// <summary>
        /// Reads hexagons from an existing .six file; CheckFileExists makes the dialog reject
        /// missing paths.
        /// </summary>
        private void loadImageContourToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                OpenFileDialog openDlg = new OpenFileDialog();
                openDlg.FileName = "";
                openDlg.Filter = "Six Point File (*.six)|*.six|All files (*.*)|*.*";
                openDlg.CheckFileExists = true;
                DialogResult result = openDlg.ShowDialog(this);

                if (result == DialogResult.OK)
                {
                    imageView.ImgManipulator.ReadHexagons(openDlg.FileName);
                }
            }
        }

        private void Matching_Click_1(object sender, EventArgs e)
        {
        }

        private void FitPrimitives_Click_1(object sender, EventArgs e)
        {

        }

        private void toolStripButtonPickController_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.RigidTransformation);
        }

        private void toolStripButtonManipulator_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Closes the selected tab and renumbers the rest so each TabIndex again equals its
        /// position.
        /// </summary>
        private void buttonCloseModel_Click_1(object sender, EventArgs e)
        {
            // Guards the empty case, where SelectedTab would be null.
            if (tabControlMain.TabCount == 0) return;
            ImageManipulator record = (ImageManipulator)tabControlMain.SelectedTab.Tag;
            if (record != null)
            {
                // Removing the selected tab changes the selection; the handler of SelectedIndexChanged
                // then loads the next tab's manipulator or null when none remain. It is called here
                // too, as the event does not come when the next tab takes the same index.
                tabControlMain.TabPages.Remove(tabControlMain.SelectedTab);
                tabControlMain_SelectedIndexChanged(this, EventArgs.Empty);
                // Renumbering example: with tabs 0, 1 and 2, closing tab 1 leaves the old tab 2
                // renumbered to 1, keeping SetTabObject lookups in range.
                byte index = 0;
                foreach (TabPage tp in tabControlMain.TabPages)
                {
                    ImageManipulator r = (ImageManipulator)tp.Tag;
                    r.TabIndex = index++;
                }
                imageView.Refresh();
                // Requests a full garbage collection right after the tab is removed.
                GC.Collect();
            }
        }

        private void buttonInitialWorldFrame_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Writes camera parameters to "&lt;imagename&gt;_camera.txt".
        /// </summary>
        private void toolStripButtonSaveVPs_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                string fileName = imageView.ImgManipulator.imagename + "_camera.txt";
                imageView.ImgManipulator.SaveCameraParameters(fileName);
                imageView.Refresh();
            }
        }

        private void NextFP_Click_1(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Wired to the PrevFP button; steps the manipulator back with GetPrevElement and redraws.
        /// </summary>
        private void PrevFP_Click_1(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.GetPrevElement();
                this.imageView.Refresh();
            }
        }

        /// <summary>
        /// Writes the room configuration to "&lt;imagename&gt;_cfg.txt" without a dialog, unlike
        /// coordLoadToolStripMenuItem_Click.
        /// </summary>
        private void toolStripButtonSaveRoomConfig_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                string fileName = imageView.ImgManipulator.imagename + "_cfg.txt";
                imageView.ImgManipulator.SaveRoomConfiguration(fileName);
                imageView.Refresh();
            }
        }

        private void assignRelation_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.AssignRelation);
        }

        private void toolStripButtonAdjustFitting_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.AdjustFitting);
        }

        private void BindTextures_Click_1(object sender, EventArgs e)
        {
        }

        private void toolStripButtonSketch_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.SelectFace);
        }

        /// <summary>
        /// Refits planar proxies on the current image and redraws.
        /// </summary>
        private void planarToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.RefitPlanar();
                this.imageView.Refresh();
            }
        }

        private void toolStripButton1_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Saves proxy textures; the manipulator chooses the output paths itself.
        /// </summary>
        private void toolStripButtonSaveTxtObj_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.SaveProxyTextures();
                imageView.Refresh();
            }
        }

        /// <summary>
        /// Runs AssignSymmetry on the current image and redraws.
        /// </summary>
        private void funnyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.AssignSymmetry();
                imageView.Refresh();
            }
        }

        /// <summary>
        /// Runs MakeEnclosingBox on the current image and redraws.
        /// </summary>
        private void encloseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.MakeEnclosingBox();
                imageView.Refresh();
            }
        }

        private void toolStripButtonCalibration_Click(object sender, EventArgs e)
        {
        }

        private void toolStripButtonOptimization_Click(object sender, EventArgs e)
        {
        }

        private void toolStripButtonCreateBending_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.CreateBoxBendingSlices);
        }

        private void toolStripButtonAssignBezierControlPt_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.AssignBezierControl);
        }

        private void toolStripButtonBending_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.MoveBezierControl);
        }

        private void toolStripButtonAssignShadow_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.AssignShadow);
        }

        /// <summary>
        /// Runs shadow detection on the current image and redraws.
        /// </summary>
        private void toolStripButtonDetectShadow_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.StartShadowDetection();
                imageView.Refresh();
            }
        }

        /// <summary>
        /// Writes light data to "&lt;imagename&gt;_light.txt".
        /// </summary>
        private void toolStripButtonSaveShadow_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                string fileName = imageView.ImgManipulator.imagename + "_light.txt";
                imageView.ImgManipulator.SaveLightFile(fileName);
                this.imageView.Refresh();
            }
        }

        /// <summary>
        /// Saves the view's ArcBall transformation to a user-chosen .cam file; it is stored on
        /// imageView, yet a loaded image is still required.
        /// </summary>
        private void saveCamToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                SaveFileDialog saveDlg = new SaveFileDialog();
                saveDlg.FileName = "";
                saveDlg.Filter = "ArcBall Transformation File (*.cam)|*.cam|All files (*.*)|*.*";
                DialogResult result = saveDlg.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    imageView.SaveTransformation(saveDlg.FileName);
                }
            }
        }

        /// <summary>
        /// Loads an ArcBall transformation into the view from an existing .cam file and redraws.
        /// </summary>
        private void loadCamToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                OpenFileDialog openDlg = new OpenFileDialog();
                openDlg.FileName = "";
                openDlg.Filter = "ArcBall Transformation File (*.cam)|*.cam|All files (*.*)|*.*";
                openDlg.CheckFileExists = true;
                DialogResult result = openDlg.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    imageView.LoadTransformation(openDlg.FileName);
                    imageView.Refresh();
                }
            }
        }

        /// <summary>
        /// Handler for the context menu's Fixed item, reachable only in Selection or SelectFace
        /// mode; marks proxies as fixed through SetFixedProxies.
        /// </summary>
        private void fixedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.SetFixedProxies();
                imageView.Refresh();
            }
        }

        private void toolStripButtonSelectCuttingPlanes_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.SelectCuttingPlanes);
        }

        private void toolStripButtonTranslation_Click(object sender, EventArgs e)
        {
            SetMode(ImageView.EnumOperationMode.RigidTranslation);
        }



        private void imageView_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Replaces the current image's texture with another image file chosen by the user, then
        /// redraws.
        /// </summary>
        private void replaceTextureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                OpenFileDialog openDlg = new OpenFileDialog();
                openDlg.FileName = "";
                openDlg.Filter = "Image File (*.jpg;*.png;*.bmp;*.tiff)|*.jpg;*.png;*.bmp;*.tiff|All files (*.*)|*.*";
                openDlg.CheckFileExists = true;
                DialogResult result = openDlg.ShowDialog(this);

                if (result == DialogResult.OK)
                {
                    imageView.ImgManipulator.ReplaceTexture(openDlg.FileName);
                    imageView.Refresh();
                }

            }
        }

        /// <summary>
        /// Runs AssignGroupRepetition on the current image and redraws.
        /// </summary>
        private void repeatedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.AssignGroupRepetition();
                imageView.Refresh();
            }
        }

        /// <summary>
        /// Runs AssisnStacking on the current image and redraws.
        /// </summary>
        private void stackingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.AssisnStacking();
                imageView.Refresh();
            }
        }

        private void coplanarToolStripMenuItem1_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Toggles shadows for the current image; the button's checked state is updated only here,
        /// so it is not refreshed when the user switches tabs.
        /// </summary>
        private void toolStripButtonShadow_Click(object sender, EventArgs e)
        {
            if (imageView.ImgManipulator != null)
            {
                imageView.ImgManipulator.ShadowOn = !imageView.ImgManipulator.ShadowOn;
                // The button mirrors the flag after flipping, so it stays in step with the
                // manipulator it was last clicked for.
                toolStripButtonShadow.Checked = imageView.ImgManipulator.ShadowOn;
                // UpdateShadowStatus runs after ShadowOn changes, so it sees the new value.
                imageView.ImgManipulator.UpdateShadowStatus();
                imageView.Refresh();
            }
        }

        private void toolStripButtonCopy_Click(object sender, EventArgs e)
        {

        }

        private void toolStripButtonPaste_Click(object sender, EventArgs e)
        {

        }

    }
}
