using System;
using System.Linq;

using MyGeometry;


namespace melreBex
{
    public class Line
    {
        public Vector3d pos;     // a point on the line
        public Vector3d dir;     // line direction

        public Line(Vector3d pos, Vector3d dir)
        {
            this.pos = pos;
            this.dir = dir.Normalize();
        }

        public bool Intersect(Polygon plg, out Vector3d interpt)
        {
            interpt = new Vector3d();

            // compute plane equation (unit normal and offset from origin)
            plg.ComputeLocalFrame();

            Vector3d origin = plg.localframe.o;
            Vector3d normal = plg.localframe.z;

            // line equation:  P = dir * t + pos
            Vector3d L_pos = pos;
            Vector3d L_dir = dir;

            double dir_dot_normal = L_dir.Dot(normal);
            if (System.Math.Abs(dir_dot_normal) < 0.00001)
                // no solution, line and plane are parallel
                return false; 

            double t = (origin - L_pos).Dot(normal) / dir_dot_normal;
            interpt = t * L_dir + L_pos;
            return true;
        }
    }
}
