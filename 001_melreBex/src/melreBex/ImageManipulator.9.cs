using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

// SKELETON: select, fix, delete, copy and paste (issue 8)
namespace melreBex
{
    public partial class ImageManipulator
    {
        public void Select(Vector2d mousepos, bool dragging) { throw new NotImplementedException(); }
        public void SelectBox(Vector2d mousepos) { throw new NotImplementedException(); }
        public void SelectFace(Vector2d mousepos) { throw new NotImplementedException(); }
        public void SelectFace(Vector2d mousepos, bool allproxies) { throw new NotImplementedException(); }
        public void AddSelectedFace() { throw new NotImplementedException(); }
        public void AddSelectedProxy() { throw new NotImplementedException(); }
        public void FixSelect() { throw new NotImplementedException(); }
        public void RelaseFixSelect() { throw new NotImplementedException(); }
        public void SetFixedProxies() { throw new NotImplementedException(); }
        public void DeleteSelectProxy() { throw new NotImplementedException(); }
        public void CopySelected() { throw new NotImplementedException(); }
        public void ClearSelectedFaces() { throw new NotImplementedException(); }
        public void ClearSelectedProxies() { throw new NotImplementedException(); }
        public void GetPrevElement() { throw new NotImplementedException(); }
        public void OutputSelectedFaceIndex() { throw new NotImplementedException(); }
        public void UpdateProxy(PolyProxy proxy) { throw new NotImplementedException(); }
    }
}
