/*
 * Turns a mouse drag into a transform. Click starts a motion at a position, Drag gives the motion
 * from there to the current position, and End finishes it; GetMatrix is the identity whenever no
 * motion is under way, so callers can multiply it in at all times and fold it into their own
 * transform before End. Positions are in pixels with y up, within the bounds set by SetBounds.
 * Rotation is an arcball about the view centre, Pan moves by the drag itself, and Scale grows by
 * e (2.718...) for every bounds height dragged upwards.
 */
using System;

namespace MyGeometry
{
    public class Trackball
    {
        public enum MotionType
        {
            None,
            Rotation,
            Pan,
            Scale
        }

        private double width;
        private double height;
        private MotionType type = MotionType.None;
        private Vector2d startpos;
        private Matrix4d matrix = Matrix4d.IdentityMatrix();

        public Trackball(double width, double height)
        {
            SetBounds(width, height);
        }

        public void SetBounds(double width, double height)
        {
            this.width = width;
            this.height = height;
        }

        public void Click(Vector2d pos, MotionType type)
        {
            startpos = pos;
            this.type = type;
        }

        public void Drag(Vector2d pos)
        {
            switch (type)
            {
                case MotionType.Rotation:
                    Vector3d from = MapToSphere(startpos);
                    Vector3d to = MapToSphere(pos);
                    Vector3d axis = from.Cross(to);
                    if (axis.Length() == 0)
                        matrix = Matrix4d.IdentityMatrix();
                    else
                        matrix = Matrix4d.RotationMatrix(axis, from.Dot(to), axis.Length());
                    break;
                case MotionType.Pan:
                    matrix = Matrix4d.TranslationMatrix(new Vector3d(pos - startpos, 0));
                    break;
                case MotionType.Scale:
                    double s = Math.Exp((pos.y - startpos.y) / height);
                    matrix = Matrix4d.ScalingMatrix(s, s, s);
                    break;
            }
        }

        public void End()
        {
            type = MotionType.None;
            matrix = Matrix4d.IdentityMatrix();
        }

        public Matrix4d GetMatrix()
        {
            return matrix;
        }

        /// <summary>
        /// the point of the unit sphere under pos; outside the sphere, the nearest point of its rim
        /// </summary>
        private Vector3d MapToSphere(Vector2d pos)
        {
            Vector3d p = new Vector3d((2 * pos.x - width) / width, (2 * pos.y - height) / height, 0);
            double d = p.SquareLength();
            if (d > 1)
                return p / Math.Sqrt(d);
            p.z = Math.Sqrt(1 - d);
            return p;
        }
    }
}
