using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

// SKELETON: shadows (issue 10)
namespace melreBex
{
    public partial class ImageManipulator
    {
        public bool ShadowOn { set; get; }
        public void UpdateShadowStatus() { throw new NotImplementedException(); }
        public void AnnotateShadows() { throw new NotImplementedException(); }
        public void StartShadowDetection() { throw new NotImplementedException(); }
        public void SaveLightFile(string filename) { throw new NotImplementedException(); }
    }
}
