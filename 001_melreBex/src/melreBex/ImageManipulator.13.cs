using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

// SKELETON: relations, decomposition, files and textures (issue 11)
namespace melreBex
{
    public partial class ImageManipulator
    {
        public void AlignCoplanar() { throw new NotImplementedException(); }
        public void AssignRelation(MutualRelation relation) { throw new NotImplementedException(); }
        public void AssignSymmetry() { throw new NotImplementedException(); }
        public void AssignGroupRepetition() { throw new NotImplementedException(); }
        public void AssisnStacking() { throw new NotImplementedException(); }
        public void MakeEnclosingBox() { throw new NotImplementedException(); }
        public void AddSelectedProxyPoint() { throw new NotImplementedException(); }
        public void SelectBoxPoint(Vector2d mousepos) { throw new NotImplementedException(); }
        public void ClearRepProxies() { throw new NotImplementedException(); }
        public void CreateBendingControlMetaphor() { throw new NotImplementedException(); }
        public void CreateBoxBendingSlices() { throw new NotImplementedException(); }
        private void GetAllPolygons() { throw new NotImplementedException(); }
        public void Test2() { throw new NotImplementedException(); }
        public void SaveCameraParameters(string filename) { throw new NotImplementedException(); }
        public void SaveHexagons(string filename) { throw new NotImplementedException(); }
        public void ReadHexagons(string filename) { throw new NotImplementedException(); }
        public void SavePolygonSymmetryRelations(string filename) { throw new NotImplementedException(); }
        public void SaveProxyTextures() { throw new NotImplementedException(); }
        private void SavePly(string filename, Polygon plg) { throw new NotImplementedException(); }
        private bool ReadAlphaMatting(string filename) { throw new NotImplementedException(); }
        private void ProjectTexture2Proxies() { throw new NotImplementedException(); }
        private void DoAllMapping() { throw new NotImplementedException(); }
        private void RecomputeTextureRegions(PolyProxy box, List<PolyProxy> newboxes) { throw new NotImplementedException(); }
    }
}
