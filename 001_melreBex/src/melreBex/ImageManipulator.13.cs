using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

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
        public void SaveHexagons(string filename) { throw new NotImplementedException(); }
        public void ReadHexagons(string filename) { throw new NotImplementedException(); }
        public void SavePolygonSymmetryRelations(string filename) { throw new NotImplementedException(); }
        public void SaveProxyTextures() { throw new NotImplementedException(); }
        private void SavePly(string filename, Polygon plg) { throw new NotImplementedException(); }
        private bool ReadAlphaMatting(string filename) { throw new NotImplementedException(); }
        private void RecomputeTextureRegions(PolyProxy box, List<PolyProxy> newboxes) { throw new NotImplementedException(); }

        #region files
        /// <summary>
        /// write the camera as CameraCalibrator.Read reads it, e.g. to "&lt;imagename&gt;_camera.txt"
        /// </summary>
        public void SaveCameraParameters(string filename)
        {
            if (cameracalibrator == null)
                return;
            StreamWriter f_camera = new StreamWriter(filename);
            cameracalibrator.Save(f_camera);
            f_camera.Close();
            Program.OutputText("Saved camera parameters to: " + filename, true);
        }
        #endregion

        #region textures
        /// <summary>
        /// give each proxy face that owns image pixels its own texture: the photo region under its
        /// texture coordinates, rectified, opaque where the pixels are labelled with the face's texture index
        /// </summary>
        private void ProjectTexture2Proxies()
        {
            List<PolyProxy> proxylist = new List<PolyProxy>();
            foreach (PolyProxy proxy in polyproxies)
            {
                if (proxy.slicingboxes == null)
                    proxylist.Add(proxy);
                else
                    proxylist.AddRange(proxy.slicingboxes);
            }
            foreach (PolyProxy proxy in proxylist)
            {
                proxy.txtquads = new List<Polygon>();
                foreach (Polygon poly in proxy.polygons)
                {
                    if (poly.textureindex == -1)
                        continue;
                    proxy.txtquads.Add(poly);
                    ProjectTexture2Polygon(poly);
                }
            }
            FindAllPolygonTextures();
        }

        private void ProjectTexture2Polygon(Polygon poly)
        {
            if (poly.points.Count != 4)
                return;
            Vector2d[] src = poly.points.Select(p => p.texcoord).ToArray();
            int w = (int)Math.Max((src[1] - src[0]).Length(), (src[2] - src[3]).Length()) + 1;
            int h = (int)Math.Max((src[3] - src[0]).Length(), (src[2] - src[1]).Length()) + 1;
            Vector2d[] rect = { new Vector2d(0, 0), new Vector2d(w, 0), new Vector2d(w, h), new Vector2d(0, h) };
            Matrix3d H = CameraCalibrator.ComputeHomographyMatrix(rect, src);

            Image<Bgra, byte> texture = new Image<Bgra, byte>(w, h);
            byte[, ,] s = image.Data, d = texture.Data;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    Vector3d pos = H * new Vector3d(i + 0.5, j + 0.5, 1);
                    pos.HomogenousNormalize();
                    int x = (int)pos.x, y = (int)pos.y;
                    if (x < 0 || x >= imgwidth || y < 0 || y >= imgheight)
                        continue;
                    for (int k = 0; k < 3; k++)
                        d[j, i, k] = s[y, x, k];
                    d[j, i, 3] = (byte)(imagelabel[y, x] == poly.textureindex ? 255 : 0);
                }
            }
            poly.texture = texture;
            poly.textid = new uint[1];
            CreateGLTxture(texture, poly.textid);
        }

        /// <summary>
        /// re-warp the texture regions of all proxies into the layer image after they moved
        /// </summary>
        private void DoAllMapping()
        {
            DoTxtureMapping();
        }

        #endregion
    }
}
