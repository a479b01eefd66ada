/*
 * Wraps a loaded Mesh with its object transform, file name, display colours and attached algorithm
 * outputs for a property grid. Browsable(false) hides the internal members from the grid. Category
 * groups the visible members under one heading. The colour setters redraw the main image view so
 * edits appear at once.
 */
using System;
using System.Collections.Generic;

using System.Drawing;
using MyGeometry;
using static melreBex.ImageView;
using System.ComponentModel;

using System.Windows.Forms;

namespace melreBex
{
    public class MeshRecord
    {
        [Browsable(false)]
        public Mesh Mesh
        {
            get;
            set;
        }
        public byte TabIndex;
        [Browsable(false)]
        public Matrix4d CurrentTransformation
        {
            get;
            set;
        }
        [Category("Model Info")]
        [ReadOnly(true)]
        public String Filename
        {
            get;
            set;
        }
        [Browsable(false)]
        public List<IMeshDisplay> AlgorithmObjects
        {
            get;
            set;
        }

        [Category("Model Info")]
        public int VertexCount
        {
            // Reads live from the wrapped Mesh, so Mesh must be set before the grid queries these
            // counts.
            get { return Mesh.VertexCount; }
        }
        [Category("Model Info")]
        public int FaceCount
        {
            get { return Mesh.FaceCount; }
        }

        private Color modelColor = Color.Tan;

        [Category("Model Info")]
        public Color ModelColor
        {
            get { return modelColor; }
            set
            {
                modelColor = value;
                // Refreshes on every assignment, even when the colour is unchanged.
                Program.GetFormMain().GetimageView().Refresh();
            }
        }

        private Color backgroundColor = Color.White;

        [Category("Model Info")]
        public Color BackgroundColor
        {
            get { return backgroundColor; } 
            set
            {
                backgroundColor = value;
                Program.GetFormMain().GetimageView().Refresh();
            }
        }

        /// <summary>
        /// Starts with the identity transform and an empty list, so callers can add algorithm
        /// objects without a null check.
        /// </summary>
        public MeshRecord(Mesh m)
        {
            Mesh = m;
            CurrentTransformation = Matrix4d.IdentityMatrix();       // os-to-ws matrix
            AlgorithmObjects = new List<IMeshDisplay>(); 
        }
    }
}
