/*
 * Stores a mesh piece as raw arrays of vertex indices, flat x, y, z positions and face indices.
 * FindBoundingBox derives the vertex count from the positions and builds an axis-aligned box. That
 * box is made of two four-corner faces wrapped in a PolyProxy, using the same corner layout as
 * CuboidMeshComponent.
 */
using System.Collections.Generic;

using MyGeometry;

namespace IsolineSegmentation
{
    public class MeshComponent
    {
        public ComponentType type;

        public int vertexCount;
        public double[] vertexPos;
        public int[] faceIndex;
        public int[] vertexIndex;

        public PolyProxy boundingBox;
        public int index = -1;

        public string name = "Unkown";

        /// <summary>
        /// Copies the lists into new arrays, so later changes to the lists do not reach this
        /// component.
        /// </summary>
        public MeshComponent(List<int> vindex, List<double> vpos, List<int> findex)
        {
            this.vertexIndex = vindex.ToArray();
            this.vertexPos = vpos.ToArray();
            this.faceIndex = findex.ToArray();
        }

        /// <summary>
        /// Keeps the caller's arrays themselves, so changes made through either reference are seen
        /// by both.
        /// </summary>
        public MeshComponent(int[] vindex, double[] vpos, int[] findex)
        {
            this.vertexIndex = vindex;
            this.vertexPos = vpos;
            this.faceIndex = findex;


        }

        /// <summary>
        /// Returns without touching boundingBox or vertexCount when there are no positions.
        /// </summary>
        public void FindBoundingBox()
        {
            if (this.vertexPos == null)
            {
                return;
            }
            // Uses integer division, so a trailing partial triple is ignored. Example: 10 values
            // give 3 vertices.
            this.vertexCount = this.vertexPos.Length / 3;
            Vector3d vmax = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            Vector3d vmin = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            for (int i = 0, ii = 0; i < this.vertexCount; i++, ii += 3)
            {
                var v = new Vector3d(this.vertexPos, ii);
                vmax = Vector3d.Max(vmax, v);
                vmin = Vector3d.Min(vmin, v);
            }
            // The six remaining corners mix min and max per axis. Corner i of the vmin.z face lies
            // directly below corner i of the vmax.z face.
            var v6 = new Vector3d(vmin.x, vmax.y, vmin.z);
            var v7 = new Vector3d(vmax.x, vmin.y, vmin.z);
            var v8 = new Vector3d(vmax.x, vmax.y, vmin.z);
            var v9 = new Vector3d(vmin.x, vmax.y, vmax.z);
            var v10 = new Vector3d(vmax.x, vmin.y, vmax.z);
            var v11 = new Vector3d(vmin.x, vmin.y, vmax.z);
            Point3[] pn = new Point3[4] { 
                new Point3(vmin), new Point3(v6), 
                new Point3(v8), new Point3(v7) };
            Point3[] pn2 = new Point3[4] { 
                new Point3(v11), new Point3(v9), 
                new Point3(vmax), new Point3(v10) };
            Polygon poly = new Polygon(pn2);
            Polygon poly2 = new Polygon(pn);
            this.boundingBox = new PolyProxy(poly2, poly);
            this.boundingBox.Compute3DInfo();
        }
    }
}
