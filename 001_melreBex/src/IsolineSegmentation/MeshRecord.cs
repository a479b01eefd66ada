/*
 * Wraps one Mesh with a transform that starts at identity, a file name and a list of display
 * objects, and its attributes set what a property grid shows or hides. Setting either colour
 * stores it and refreshes the main form's mesh view. GlobalData loads two placeholder images once
 * and builds thumbnails of them at the configured size.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using MeshView;
using MyGeometry;

namespace IsolineSegmentation
{
    public class MeshRecord
    {
        [Browsable(false)]
        public Mesh Mesh
        {
            set; get;
        }

        [Browsable(false)]
        public Matrix4d CurrentTransformation
        {
            get; set;
        }

        [Category("Model Info"), ReadOnly(true)]
        public string Filename
        {
            get; set;
        }

        public byte TabIndex;

        [Browsable(false)]
        public List<IMeshDisplay> AlgorithmObjects
        {
            get; set;
        }

        // convenience data
        [Category("Model Info")]
        public int VertexCount { get { return Mesh.VertexCount; } }

        [Category("Model Info")]
        public int FaceCount { get { return Mesh.FaceCount; } }

        private Color modelColor = Color.Tan;
        [Category("Model Info")]
        public Color ModelColor
        {
            get
            {
                return modelColor;
            }
            set
            {
                modelColor = value;
                // The field is written before the refresh, so the redraw follows the new colour.
                Program.GetFormMain().GetMeshView().Refresh();
            }
        }

        // model info
        [Category("Model Info")]
        public Color BackgroundColor
        {
            get
            {
                return backgroundColor;
            }
            set
            {
                backgroundColor = value;
                Program.GetFormMain().GetMeshView().Refresh();
            }
        }

        private Color backgroundColor = Color.White;

        public MeshRecord(Mesh m)
        {
            Mesh = m;
            // A new record is shown untransformed until the matrix is replaced.
            CurrentTransformation = Matrix4d.IdentityMatrix();

            // Starts empty rather than null, so callers can add display objects without a check.
            AlgorithmObjects = new List<IMeshDisplay>();
        }
    }

    static class GlobalData
    {
        public static readonly int ThumbnailSize;
        public static readonly Image InvalidImage, InvalidImageThumbnail;
        public static readonly Image LoadingImage, LoadingImageThumbnail;

        /// <summary>
        /// Runs once, before first use of any member, so every caller shares these images.
        /// </summary>
        static GlobalData()
        {
            ThumbnailSize = Properties.Settings.Default.ThumbnailSize;
            InvalidImage = Properties.Resources.InvalidImage;
            // Depends on ThumbnailSize, which is why that setting is read first.
            InvalidImageThumbnail = ImageResizer.CreateThumbnailFromImage(InvalidImage, ThumbnailSize);

            LoadingImage = Properties.Resources.LoadingImage;
            LoadingImageThumbnail = ImageResizer.CreateThumbnailFromImage(LoadingImage, ThumbnailSize);
        }
    }
}
