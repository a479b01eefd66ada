/*
 * Wraps a mesh that belongs to a graph node, together with an axis-aligned bounding box. Both
 * constructors build the box from the untransformed vertices and then move the mesh and box by the
 * node's pos with the same matrix, so the two stay aligned. The node is linked back to this
 * component. For ground-contact nodes, groundvalue is read from the moved box. Transform keeps the
 * mesh, box and the node's contact slots in step, and ResetSlots returns those slots to their
 * construction-time points.
 */
using System;

using MyGeometry;
using System.IO;

namespace IsolineSegmentation
{
    public class CuboidMeshComponent
    {
        public ComponentType type;
        public Mesh mesh;
        public ComponentGraphNode node;
        public PolyProxy boundingBox;
        public int index = -1;

        public string name = "Unkown";
        public double groundvalue;

        public CuboidMeshComponent(ComponentGraphNode node, Mesh m)
        {
            this.node = node;
            this.mesh = m;
            this.node.cuboidMeshComponent = this;
            // The box must be built before the translation below. Otherwise it would not exist
            // when Transform is called on it.
            FindBoundingBox();

            Matrix4d T = Matrix4d.TranslationMatrix(node.pos);
            this.mesh.Transform(T);
            this.boundingBox.Transform(T);
            if (this.node.isgroundcontact)
            {
                // Uses the y of the center of the box's polygon at index 5, taken after the
                // translation.
                this.groundvalue = this.boundingBox.polygons[5].center.pos.y;
            }
        }

        public CuboidMeshComponent(ComponentGraphNode node, string meshfile)
        {
            Mesh m;
            // The reader is disposed as soon as the mesh has been parsed. A missing or unreadable
            // file throws here, before any field is set.
            using (StreamReader reader = new StreamReader(meshfile))
            {
                m = new Mesh(reader, false);
            }
            this.mesh = m;
            this.node = node;
            this.node.cuboidMeshComponent =this;
            FindBoundingBox();

            Matrix4d T = Matrix4d.TranslationMatrix(node.pos);
            this.mesh.Transform(T);
            this.boundingBox.Transform(T);
            if (this.node.isgroundcontact)
            {
                this.groundvalue = this.boundingBox.polygons[5].center.pos.y;
            }
        }

        /// <summary>
        /// Scans VertexPos as flat x, y, z triples, stepping ii by 3, to find per-axis min and max.
        /// It builds two faces with matching corner order, one at vmin.z and one at vmax.z.
        /// Example: vertices (0,0,0) and (2,1,3) give corners (0,0), (0,1), (2,1), (2,0) at z=0 and
        /// again at z=3. With zero vertices, vmin stays at MaxValue and vmax at MinValue, giving an
        /// inverted box.
        /// </summary>
        public void FindBoundingBox()
        {
            if (this.mesh == null)
            {
                return;
            }
            int vertexCount = this.mesh.VertexCount;
            Vector3d vmax = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            Vector3d vmin = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            for (int i = 0, ii = 0; i < vertexCount; i++, ii += 3)
            {
                var v = new Vector3d(this.mesh.VertexPos, ii);
                vmax = Vector3d.Max(vmax, v);
                vmin = Vector3d.Min(vmin, v);
            }
            var v6 = new Vector3d(vmin.x, vmax.y, vmin.z);
            var v7 = new Vector3d(vmax.x, vmin.y, vmin.z);
            var v8 = new Vector3d(vmax.x, vmax.y, vmin.z);
            var v9 = new Vector3d(vmin.x, vmax.y, vmax.z);
            var v10 = new Vector3d(vmax.x, vmin.y, vmax.z);
            var v11 = new Vector3d(vmin.x, vmin.y, vmax.z);
            Point3[] pn = new Point3[4] { 
                new Point3(vmin), new Point3(v6), 
                new Point3(v8) , new Point3(v7) };
            Point3[] pn2 = new Point3[4] { 
                new Point3(v11), new Point3(v9), 
                new Point3(vmax) , new Point3(v10) };
            Polygon poly = new Polygon(pn2);
            Polygon poly2 = new Polygon(pn);
            // The face at vmin.z is passed first.
            this.boundingBox = new PolyProxy(poly2, poly);
            boundingBox.Compute3DInfo();
        }

        /// <summary>
        /// Moves the mesh, the box and the node's slots together, so contact points follow the
        /// geometry.
        /// </summary>
        public void Transform(Matrix4d T)
        {
            this.mesh.Transform(T);
            this.boundingBox.Transform(T);
            this.node.TransformSlots(T);
        }

        /// <summary>
        /// Returns a default-constructed vector when no box exists. Otherwise it returns the
        /// absolute per-axis difference between box points 6 and 0, so the result never has
        /// negative components.
        /// </summary>
        public Vector3d GetScale()
        {
            if (this.boundingBox == null)
            {
                return new Vector3d();
            }
            else
            {
                var v = this.boundingBox.points3[6].pos - this.boundingBox.points3[0].pos;
                return new Vector3d(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
            }
        }

        public void ResetSlots()
        {
            foreach(Slot s in this.node.contactSlots)
            {
                s.Reset();
            }
        }
    }
}
