/*
 * Builds a flat rectangular ground polygon centered on the origin in x and z. It lies at a fixed
 * height along y, starting at zlevel. Move2Level shifts every corner to a new y and recomputes the
 * frame and center.
 */
using System.Collections.Generic;

using MyGeometry;
using Tao.OpenGl;

namespace IsolineSegmentation
{
    public class GroundGrid:Polygon
    {
        public double width;
        public double height;
        public int rows;
        public int cols;
        /// <summary>
        /// Field initializers run before the constructor body, so the constructor below reads -0.7
        /// here.
        /// </summary>
        public double zlevel=-0.7;

        public GroundGrid(double w, double h, int rows, int cols)
        {
            double wr = w / 2;
            double hr = h / 2;
            double z = this.zlevel;
            // Example: w=4, h=2 gives corners at x=±2, z=±1, all at y=-0.7, in the order (-,-),
            // (-,+), (+,+), (+,-).
            Point3[] p = new Point3[4] 
                {new Point3(new Vector3d(-wr,z ,-hr)),
                new Point3(new Vector3d(-wr,z,hr)),
                new Point3(new Vector3d(wr,z,hr)),
                new Point3(new Vector3d(wr,z,-hr))};
            this.rows=rows;
            this.cols=cols;
            this.points3.AddRange(p);
            this.Compute();
        }

        /// <summary>
        /// Writes the new height into y, not z, and leaves the zlevel field unchanged.
        /// </summary>
        public void Move2Level(double zlevel)
        {
            foreach (Point3 p in this.points3)
            {
                p.pos.y = zlevel;
            }
            this.ComputeLocalFrame();
            this.ComputeCenter3();
        }
    }
}
