/*
 * Lets the user paint foreground and background strokes on a photo and shows them blended over the
 * image. Strokes go onto a black overlay (layer). Mouse down picks the stroke colour from the
 * button, and each mouse move draws one thick segment and re-blends the overlay into the displayed
 * image. Mouse up, or the S key, passes the overlay to lazysnapper.Segment and takes its result as
 * the new display, with the strokes blended back on top. Saving writes the unmarked original with
 * the stroke pixels painted over it.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.UI;
using System.Drawing.Imaging;

namespace melreBex
{
    /// <summary>
    /// A image viewer that allow user to draw on the image control
    /// </summary>
    public class SegmentationViewer : ImageViewer
    {
        /// <summary>
        /// Built from the constructor's image, so segmentation always works on the unmarked photo,
        /// never on the blended display.
        /// </summary>
        public LazySnapping lazysnapper;
        /// <summary>
        /// The original image that was passed to the constructor
        /// </summary>
        private Image<Bgr, Byte> original;
        /// <summary>
        /// The image that the current draw image
        /// </summary>
        private Image<Bgr, byte> drawImage;
        /// <summary>
        /// The layer for drawing
        /// </summary>
        private Image<Bgr, byte> layer;
        /// <summary>
        /// The end of the previous drawn segment, so each mouse move draws only the piece since the
        /// last event.
        /// </summary>
        private Point lastPt, currentPt;

        public Image<Bgr, byte> drawimage
        {
            // Setting this also sets Image, so the displayed image is this same object; writing
            // into drawImage and then calling Refresh changes what is shown.
            set { drawImage = value; Image = drawImage; }
            get { return drawImage; }
        }

        /// <summary>
        /// Display blend weight: a stroked pixel shows as 0.5 times the original plus 0.5 times the
        /// stroke colour, e.g. 200 and 0 give 100.
        /// </summary>
        readonly double alpha = 0.5;
        /// <summary>
        /// Line thickness in pixels for each stroke segment, also used as brushcircle's radius.
        /// </summary>
        int strokewidth = 20;

        Emgu.CV.Structure.CircleF brushcircle = new CircleF();

        Bgr drawColor;

        /// <summary>
        /// True from a left or right mouse down to mouse up; mouse moves draw only while it is set.
        /// </summary>
        bool brushMode;
        /// <summary>
        /// Create a Image Viewer
        /// </summary>
        /// <param name="image">The image to be displayed.</param>
        public SegmentationViewer(Image<Bgr, byte> image)
        {
            Text = "Image Segmentation";
            lazysnapper = new LazySnapping(image);
            // A copy, so painting never changes the caller's image.
            drawimage = image.Copy();

            original = drawimage.Copy();
            //create image to draw on
            layer = drawImage.CopyBlank();
            // The overlay must start as all zeros, because any non-zero pixel counts as a stroke
            // in the mask.
            layer.SetZero();

            // Minimum mode keeps the ImageBox's own right-click menu off; Space switches between
            // this and RightClickMenu.
            ImageBox.FunctionalMode = ImageBox.FunctionalModeOption.Minimum;

            ImageBox.MouseDown += ImageBox_MouseDown;
            ImageBox.MouseMove += ImageBox_MouseMove;
            ImageBox.MouseUp += ImageBox_MouseUp;
            this.KeyDown += new KeyEventHandler(SegmentationViewer_KeyDown);
            
            ContextMenuStrip = new ContextMenuStrip();
            // Item 0 is the only item, and the click handler tests for it by position.
            ContextMenuStrip.Items.Add("Save");
            ContextMenuStrip.ItemClicked += ContextMenuStrip_ItemClicked;

            Point p1 = new Point(0, 0);
            Point p2 = new Point(0, drawimage.Height -1);
            Point p3 = new Point(drawimage.Width -1, drawimage.Height -1);
            Point p4 = new Point(drawimage.Width -1, 0);
            brushcircle.Radius = strokewidth;
        }

        //Export and save the lined image
        public void SaveScribble(string file)
        {
            // Pixels with a non-zero gray value are the stroke pixels; only these are written into
            // the saved image.
            var maskGray = layer.Convert<Gray, byte>();
            Image<Bgr, byte> image = original.Copy(maskGray);
            var final = original.Copy();
            // With alpha 1.0 the blend reduces to the layer alone, so stroke pixels are saved in
            // pure stroke colour rather than the half-blend shown on screen.
            double alpha = 1.0;

            (image * (1 - alpha) + layer * alpha)
                .Copy(final, maskGray);
            final.Save(file);
        }

        protected void SegmentationViewer_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.S:
                    // Runs segmentation with the current strokes without releasing the mouse; the
                    // result replaces the display without strokes blended on top.
                    drawimage = lazysnapper.Segment(layer);
                    // Each Segment call returns a new image, and forcing a collection frees the
                    // images it replaced.
                    GC.Collect();
                    break;
                case Keys.Space:
                    if (ImageBox.FunctionalMode == ImageBox.FunctionalModeOption.Minimum)
                    {
                        ImageBox.FunctionalMode = ImageBox.FunctionalModeOption.RightClickMenu;
                        Text = "RightClickMenu Ready!";
                    }
                    else
                    {
                        ImageBox.FunctionalMode = ImageBox.FunctionalModeOption.Minimum;
                        Text = "Image Segmentation";
                    }
                    break;
            }
        }

        protected void ImageBox_MouseDown(object sender, MouseEventArgs e)
        {
            // Drawing starts from the press point, so the first move draws from there.
            lastPt = e.Location;
            // The middle button only opens the save menu; it draws no stroke.
            brushMode = e.Button != MouseButtons.Middle;
            if (e.Button == MouseButtons.Left)
            {
                drawColor = LazySnapping.fcolor;
            }
            else if (e.Button == MouseButtons.Right)
            {
                this.ContextMenuStrip.Hide();
                // Right-button strokes use the background colour, left-button strokes the
                // foreground colour.
                drawColor = LazySnapping.bcolor;
            } 
            else if (e.Button == MouseButtons.Middle)
            {
                this.ContextMenuStrip.Show(this, e.Location);
            }
        }

        protected void ImageBox_MouseMove(object sender, MouseEventArgs e)
        {
            currentPt = e.Location;
            if (brushMode && currentPt != lastPt)
            {
                // Only the new segment is added; earlier strokes stay on the layer.
                layer.DrawPolyline(new Point[] { lastPt, currentPt }, false, drawColor, strokewidth);
                lastPt = currentPt;
                var maskGray = layer.Convert<Gray, byte>();
                Image<Bgr, byte> image = original.Copy(maskGray);

                var final = image * (1 - alpha) + layer * alpha;

                // Only masked pixels are overwritten, so segmentation output outside the strokes
                // stays visible.
                final.Copy(drawimage, maskGray);
                // These temporaries hold native image memory and are created on every move, so
                // they are disposed at once.
                maskGray.Dispose();
                image.Dispose();
                final.Dispose();
                Refresh();
            }
        }
        protected void ImageBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (!brushMode)
                return;
            brushMode = false;
            // Segmentation runs once per stroke, on release, and its result becomes the display.
            drawimage = lazysnapper.Segment(layer);

            var maskGray = layer.Convert<Gray, byte>();
            Image<Bgr, byte> image = original.Copy(maskGray);
            var final = image * (1 - alpha) + layer * alpha;
            // Blends the strokes back over the fresh segmentation result, because Segment returns
            // an image without them.
            final.Copy(drawimage, maskGray);

            maskGray.Dispose();
            image.Dispose();
            final.Dispose();

            Refresh();
        }

        protected void ContextMenuStrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem == ContextMenuStrip.Items[0])
            {
                SaveFileDialog sfd = new SaveFileDialog();
                if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string filename = sfd.FileName;
                    SaveScribble(filename);
                }
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SegmentationViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(563, 482);
            this.Name = "SegmentationViewer";
            this.ResumeLayout(false);
        }
    }
}
