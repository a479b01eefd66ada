// Stands in for Emgu.CV.UI: ImageViewer, a Form showing an image in an ImageBox.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Emgu.CV.UI
{
    /// <summary>
    /// Shows an IImage at its own size, read afresh at each paint, so that changes to the image's
    /// pixels show after a Refresh.
    /// </summary>
    public class ImageBox : PictureBox
    {
        /// <summary>
        /// Minimum shows the image alone; RightClickMenu adds a right-click menu that saves it.
        /// </summary>
        public enum FunctionalModeOption { Minimum = 0, RightClickMenu = 1 }

        IImage image;
        FunctionalModeOption functionalMode;
        Bitmap shown;

        public new IImage Image
        {
            get { return image; }
            set
            {
                image = value;
                Size = image == null ? Size.Empty : image.Size;
                Invalidate();
            }
        }

        public FunctionalModeOption FunctionalMode
        {
            get { return functionalMode; }
            set
            {
                functionalMode = value;
                ContextMenuStrip = null;
                if (value == FunctionalModeOption.RightClickMenu)
                {
                    ContextMenuStrip = new ContextMenuStrip();
                    ContextMenuStrip.Items.Add("Save As...", null, delegate { SaveAs(); });
                }
            }
        }

        void SaveAs()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "PNG|*.png|JPEG|*.jpg|Bitmap|*.bmp";
                if (image != null && dlg.ShowDialog() == DialogResult.OK)
                    image.Save(dlg.FileName);
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            if (image == null)
                return;
            // the bitmap is kept until the next paint, since the drawing may be done after the call
            if (shown != null)
                shown.Dispose();
            shown = image.Bitmap;
            pe.Graphics.DrawImageUnscaled(shown, 0, 0);
        }
    }

    /// <summary>
    /// A window showing one image, scrolled when it is larger than the screen.
    /// </summary>
    public class ImageViewer : Form
    {
        readonly ImageBox imageBox = new ImageBox();

        public ImageViewer()
        {
            AutoScroll = true;
            Controls.Add(imageBox);
        }

        public ImageViewer(IImage image) : this()
        {
            Image = image;
        }

        public ImageViewer(IImage image, string imageName) : this(image)
        {
            Text = imageName;
        }

        public ImageBox ImageBox { get { return imageBox; } }

        public IImage Image
        {
            get { return imageBox.Image; }
            set
            {
                imageBox.Image = value;
                if (value != null)
                {
                    Size screen = Screen.PrimaryScreen.WorkingArea.Size;
                    ClientSize = new Size(Math.Min(value.Size.Width, screen.Width - 40), Math.Min(value.Size.Height, screen.Height - 80));
                }
            }
        }
    }
}
