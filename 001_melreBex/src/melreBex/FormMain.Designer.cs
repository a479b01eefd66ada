namespace melreBex
{
	partial class FormMain
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.buttonShowHideDownPanel = new System.Windows.Forms.Button();
            this.PrevFP = new System.Windows.Forms.Button();
            this.buttonCloseModel = new System.Windows.Forms.Button();
            this.NextFP = new System.Windows.Forms.Button();
            this.buttonShowHideRightPanel = new System.Windows.Forms.Button();
            this.imageView = new ImageView();
            this.textBoxOutputText = new System.Windows.Forms.TextBox();
            this.tabControlMain = new System.Windows.Forms.TabControl();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.propertyGrid1 = new System.Windows.Forms.PropertyGrid();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.fixedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripButtonOpenFile = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonViewTool = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSelection = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonTranslation = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonProxyFaceManipulation = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDragging = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonShadow = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.contextMenuStrip.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 39);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            this.splitContainer1.Panel1.Controls.Add(this.tabControlMain);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer1.Panel2.Controls.Add(this.statusStrip1);
            this.splitContainer1.Panel2.Controls.Add(this.propertyGrid1);
            this.splitContainer1.Size = new System.Drawing.Size(1298, 688);
            this.splitContainer1.SplitterDistance = 1061;
            this.splitContainer1.SplitterWidth = 6;
            this.splitContainer1.TabIndex = 1;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 30);
            this.splitContainer2.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.buttonShowHideDownPanel);
            this.splitContainer2.Panel1.Controls.Add(this.PrevFP);
            this.splitContainer2.Panel1.Controls.Add(this.buttonCloseModel);
            this.splitContainer2.Panel1.Controls.Add(this.NextFP);
            this.splitContainer2.Panel1.Controls.Add(this.buttonShowHideRightPanel);
            this.splitContainer2.Panel1.Controls.Add(this.imageView);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.textBoxOutputText);
            this.splitContainer2.Size = new System.Drawing.Size(1061, 658);
            this.splitContainer2.SplitterDistance = 547;
            this.splitContainer2.SplitterWidth = 5;
            this.splitContainer2.TabIndex = 4;
            // 
            // buttonShowHideDownPanel
            // 
            this.buttonShowHideDownPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonShowHideDownPanel.BackColor = System.Drawing.Color.White;
            this.buttonShowHideDownPanel.Image = ((System.Drawing.Image)(resources.GetObject("buttonShowHideDownPanel.Image")));
            this.buttonShowHideDownPanel.Location = new System.Drawing.Point(965, 493);
            this.buttonShowHideDownPanel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.buttonShowHideDownPanel.Name = "buttonShowHideDownPanel";
            this.buttonShowHideDownPanel.Size = new System.Drawing.Size(42, 36);
            this.buttonShowHideDownPanel.TabIndex = 23;
            this.buttonShowHideDownPanel.UseVisualStyleBackColor = false;
            this.buttonShowHideDownPanel.Click += new System.EventHandler(this.buttonShowHideDownPanel_Click_1);
            // 
            // PrevFP
            // 
            this.PrevFP.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.PrevFP.BackColor = System.Drawing.Color.White;
            this.PrevFP.Image = ((System.Drawing.Image)(resources.GetObject("PrevFP.Image")));
            this.PrevFP.Location = new System.Drawing.Point(1015, 493);
            this.PrevFP.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.PrevFP.Name = "PrevFP";
            this.PrevFP.Size = new System.Drawing.Size(42, 36);
            this.PrevFP.TabIndex = 25;
            this.PrevFP.UseVisualStyleBackColor = false;
            this.PrevFP.Click += new System.EventHandler(this.PrevFP_Click_1);
            // 
            // buttonCloseModel
            // 
            this.buttonCloseModel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCloseModel.Image = ((System.Drawing.Image)(resources.GetObject("buttonCloseModel.Image")));
            this.buttonCloseModel.Location = new System.Drawing.Point(977, 5);
            this.buttonCloseModel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.buttonCloseModel.Name = "buttonCloseModel";
            this.buttonCloseModel.Size = new System.Drawing.Size(36, 35);
            this.buttonCloseModel.TabIndex = 24;
            this.buttonCloseModel.UseVisualStyleBackColor = true;
            this.buttonCloseModel.Click += new System.EventHandler(this.buttonCloseModel_Click_1);
            // 
            // NextFP
            // 
            this.NextFP.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.NextFP.BackColor = System.Drawing.Color.White;
            this.NextFP.Image = ((System.Drawing.Image)(resources.GetObject("NextFP.Image")));
            this.NextFP.Location = new System.Drawing.Point(1015, 447);
            this.NextFP.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.NextFP.Name = "NextFP";
            this.NextFP.Size = new System.Drawing.Size(42, 36);
            this.NextFP.TabIndex = 26;
            this.NextFP.UseVisualStyleBackColor = false;
            this.NextFP.Click += new System.EventHandler(this.NextFP_Click_1);
            // 
            // buttonShowHideRightPanel
            // 
            this.buttonShowHideRightPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonShowHideRightPanel.Image = ((System.Drawing.Image)(resources.GetObject("buttonShowHideRightPanel.Image")));
            this.buttonShowHideRightPanel.Location = new System.Drawing.Point(1021, 5);
            this.buttonShowHideRightPanel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.buttonShowHideRightPanel.Name = "buttonShowHideRightPanel";
            this.buttonShowHideRightPanel.Size = new System.Drawing.Size(36, 35);
            this.buttonShowHideRightPanel.TabIndex = 22;
            this.buttonShowHideRightPanel.UseVisualStyleBackColor = true;
            this.buttonShowHideRightPanel.Click += new System.EventHandler(this.buttonShowHideRightPanel_Click_1);
            // 
            // imageView
            // 
            this.imageView.AccumBits = ((byte)(0));
            this.imageView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.imageView.AutoCheckErrors = false;
            this.imageView.AutoFinish = false;
            this.imageView.AutoMakeCurrent = true;
            this.imageView.AutoSwapBuffers = true;
            this.imageView.BackColor = System.Drawing.SystemColors.Control;
            this.imageView.ColorBits = ((byte)(32));
            this.imageView.CurrentMode = ImageView.EnumOperationMode.Viewing;
            this.imageView.DepthBits = ((byte)(16));
            this.imageView.ImgManipulator = null;
            this.imageView.Location = new System.Drawing.Point(0, 0);
            this.imageView.Name = "imageView";
            this.imageView.Size = new System.Drawing.Size(1060, 485);
            this.imageView.StencilBits = ((byte)(0));
            this.imageView.TabIndex = 0;
            this.imageView.Load += new System.EventHandler(this.imageView_Load);
            // 
            // textBoxOutputText
            // 
            this.textBoxOutputText.BackColor = System.Drawing.SystemColors.Window;
            this.textBoxOutputText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxOutputText.Location = new System.Drawing.Point(0, 0);
            this.textBoxOutputText.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.textBoxOutputText.Multiline = true;
            this.textBoxOutputText.Name = "textBoxOutputText";
            this.textBoxOutputText.ReadOnly = true;
            this.textBoxOutputText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxOutputText.Size = new System.Drawing.Size(1061, 106);
            this.textBoxOutputText.TabIndex = 0;
            // 
            // tabControlMain
            // 
            this.tabControlMain.Dock = System.Windows.Forms.DockStyle.Top;
            this.tabControlMain.Location = new System.Drawing.Point(0, 0);
            this.tabControlMain.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.SelectedIndex = 0;
            this.tabControlMain.Size = new System.Drawing.Size(1061, 30);
            this.tabControlMain.TabIndex = 1;
            this.tabControlMain.SelectedIndexChanged += new System.EventHandler(this.tabControlMain_SelectedIndexChanged);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 666);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(231, 22);
            this.statusStrip1.TabIndex = 1;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(40, 17);
            this.toolStripStatusLabel1.Text = "hi boy";
            this.toolStripStatusLabel1.ToolTipText = "status";
            // 
            // propertyGrid1
            // 
            this.propertyGrid1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyGrid1.Location = new System.Drawing.Point(0, 0);
            this.propertyGrid1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.propertyGrid1.Name = "propertyGrid1";
            this.propertyGrid1.Size = new System.Drawing.Size(231, 688);
            this.propertyGrid1.TabIndex = 0;
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fixedToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(110, 26);
            // 
            // fixedToolStripMenuItem
            // 
            this.fixedToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("fixedToolStripMenuItem.Image")));
            this.fixedToolStripMenuItem.Name = "fixedToolStripMenuItem";
            this.fixedToolStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.fixedToolStripMenuItem.Text = "Fixed";
            this.fixedToolStripMenuItem.Click += new System.EventHandler(this.fixedToolStripMenuItem_Click);
            // 
            // toolStripButtonOpenFile
            // 
            this.toolStripButtonOpenFile.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonOpenFile.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonOpenFile.Image")));
            this.toolStripButtonOpenFile.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonOpenFile.Name = "toolStripButtonOpenFile";
            this.toolStripButtonOpenFile.Size = new System.Drawing.Size(36, 36);
            this.toolStripButtonOpenFile.Text = "Open File";
            this.toolStripButtonOpenFile.ToolTipText = "F1: Open File";
            this.toolStripButtonOpenFile.Click += new System.EventHandler(this.toolStripButtonOpenFile_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 39);
            // 
            // toolStripButtonViewTool
            // 
            this.toolStripButtonViewTool.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonViewTool.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonViewTool.Image")));
            this.toolStripButtonViewTool.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonViewTool.Name = "toolStripButtonViewTool";
            this.toolStripButtonViewTool.Size = new System.Drawing.Size(36, 36);
            this.toolStripButtonViewTool.Text = "View Tool";
            this.toolStripButtonViewTool.ToolTipText = "F2: View Tool";
            this.toolStripButtonViewTool.Click += new System.EventHandler(this.toolStripButtonViewTool_Click);
            // 
            // toolStripButtonSelection
            // 
            this.toolStripButtonSelection.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSelection.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonSelection.Image")));
            this.toolStripButtonSelection.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonSelection.Name = "toolStripButtonSelection";
            this.toolStripButtonSelection.Size = new System.Drawing.Size(36, 36);
            this.toolStripButtonSelection.Text = "Selection";
            this.toolStripButtonSelection.ToolTipText = "Select Proxies  (Keyboard: S)";
            this.toolStripButtonSelection.Click += new System.EventHandler(this.toolStripButtonRandomWalkSegmentation_Click);
            // 
            // toolStripButtonTranslation
            // 
            this.toolStripButtonTranslation.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonTranslation.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonTranslation.Image")));
            this.toolStripButtonTranslation.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonTranslation.Name = "toolStripButtonTranslation";
            this.toolStripButtonTranslation.Size = new System.Drawing.Size(36, 36);
            this.toolStripButtonTranslation.Text = "toolStripButton1";
            this.toolStripButtonTranslation.ToolTipText = "Translation  (Keyboard: T)";
            this.toolStripButtonTranslation.Click += new System.EventHandler(this.toolStripButtonTranslation_Click);
            // 
            // toolStripButtonProxyFaceManipulation
            // 
            this.toolStripButtonProxyFaceManipulation.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonProxyFaceManipulation.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonProxyFaceManipulation.Image")));
            this.toolStripButtonProxyFaceManipulation.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonProxyFaceManipulation.Name = "toolStripButtonProxyFaceManipulation";
            this.toolStripButtonProxyFaceManipulation.Size = new System.Drawing.Size(36, 36);
            this.toolStripButtonProxyFaceManipulation.Text = "toolStripButton1";
            this.toolStripButtonProxyFaceManipulation.ToolTipText = "Anisotropic Scaling  (Keyboard: A)";
            this.toolStripButtonProxyFaceManipulation.Click += new System.EventHandler(this.toolStripButtonMatch_Click);
            // 
            // toolStripButtonDragging
            // 
            this.toolStripButtonDragging.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDragging.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonDragging.Image")));
            this.toolStripButtonDragging.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonDragging.Name = "toolStripButtonDragging";
            this.toolStripButtonDragging.Size = new System.Drawing.Size(36, 36);
            this.toolStripButtonDragging.Text = "Enable/Disable Antialiasing";
            this.toolStripButtonDragging.ToolTipText = "Dragging (Keyboard: D)";
            this.toolStripButtonDragging.Click += new System.EventHandler(this.toolStripButtonAntialiasing_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
            // 
            // toolStrip1
            // 
            this.toolStrip1.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonOpenFile,
            this.toolStripSeparator1,
            this.toolStripButtonViewTool,
            this.toolStripButtonSelection,
            this.toolStripButtonTranslation,
            this.toolStripButtonProxyFaceManipulation,
            this.toolStripButtonDragging,
            this.toolStripSeparator2,
            this.toolStripButtonShadow,
            this.toolStripSeparator3,
            this.toolStripSeparator4});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Padding = new System.Windows.Forms.Padding(0, 0, 2, 0);
            this.toolStrip1.Size = new System.Drawing.Size(1298, 39);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripButtonShadow
            // 
            this.toolStripButtonShadow.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButtonShadow.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonShadow.Image")));
            this.toolStripButtonShadow.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonShadow.Name = "toolStripButtonShadow";
            this.toolStripButtonShadow.Size = new System.Drawing.Size(53, 36);
            this.toolStripButtonShadow.Text = "Shadow";
            this.toolStripButtonShadow.ToolTipText = "turn /on/off shadow";
            this.toolStripButtonShadow.Click += new System.EventHandler(this.toolStripButtonShadow_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 39);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 39);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1298, 727);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.toolStrip1);
            this.Font = new System.Drawing.Font("Microsoft YaHei", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "FormMain";
            this.Text = "telbero TorteVan";
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyUp);
            this.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.FormMain_PreviewKeyDown);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyDown);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            this.splitContainer2.Panel2.PerformLayout();
            this.splitContainer2.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.contextMenuStrip.ResumeLayout(false);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.TabControl tabControlMain;
		private System.Windows.Forms.PropertyGrid propertyGrid1;
		private System.Windows.Forms.SplitContainer splitContainer2;
		private System.Windows.Forms.TextBox textBoxOutputText;
        private ImageView imageView;
		private System.Windows.Forms.Button buttonShowHideDownPanel;
		private System.Windows.Forms.Button PrevFP;
		private System.Windows.Forms.Button buttonCloseModel;
		private System.Windows.Forms.Button NextFP;
		private System.Windows.Forms.Button buttonShowHideRightPanel;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem fixedToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton toolStripButtonOpenFile;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton toolStripButtonViewTool;
        private System.Windows.Forms.ToolStripButton toolStripButtonSelection;
        private System.Windows.Forms.ToolStripButton toolStripButtonTranslation;
        private System.Windows.Forms.ToolStripButton toolStripButtonProxyFaceManipulation;
        private System.Windows.Forms.ToolStripButton toolStripButtonDragging;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton toolStripButtonShadow;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
	}
}
