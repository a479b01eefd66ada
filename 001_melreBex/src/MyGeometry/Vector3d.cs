/*
 * A 3D vector, point or homogeneous 2D point as a value type with public fields, so a copy can be
 * edited without touching the original. The indexer maps 0, 1, 2 to x, y, z. Normalize returns a new
 * vector and divides by the length as it is, so a zero vector gives NaN components, which some
 * callers test for. HomogenousNormalize divides this vector by z in place and also returns it; a
 * point at infinity (z = 0) gives infinite x and y, which callers test for too.
 */
using System;

namespace MyGeometry
{
    public struct Vector3d
    {
        public static readonly Vector3d Zaxis = new Vector3d(0, 0, 1);

        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3d(Vector2d v, double z)
            : this(v.x, v.y, z)
        {
        }

        public Vector3d(Vector2d v)
            : this(v.x, v.y, 0)
        {
        }

        public Vector3d(Vector3d v)
            : this(v.x, v.y, v.z)
        {
        }

        public double this[int index]
        {
            get
            {
                if (index == 0) return x;
                if (index == 1) return y;
                if (index == 2) return z;
                throw new ArgumentException();
            }
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else if (index == 2) z = value;
                else throw new ArgumentException();
            }
        }

        public double Dot(Vector3d v)
        {
            return x * v.x + y * v.y + z * v.z;
        }

        public Vector3d Cross(Vector3d v)
        {
            return new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        }

        public double Length()
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        public double SquareLength()
        {
            return x * x + y * y + z * z;
        }

        public Vector3d Normalize()
        {
            return this / Length();
        }

        public Vector3d HomogenousNormalize()
        {
            x /= z;
            y /= z;
            z = 1;
            return this;
        }

        public Vector2d ToVector2d()
        {
            return new Vector2d(x, y);
        }

        /// <summary>
        /// component-wise maximum
        /// </summary>
        public static Vector3d Max(Vector3d a, Vector3d b)
        {
            return new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }

        #region Operators
        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3d operator -(Vector3d v)
        {
            return new Vector3d(-v.x, -v.y, -v.z);
        }

        public static Vector3d operator *(Vector3d v, double s)
        {
            return new Vector3d(v.x * s, v.y * s, v.z * s);
        }

        public static Vector3d operator *(double s, Vector3d v)
        {
            return new Vector3d(v.x * s, v.y * s, v.z * s);
        }

        public static Vector3d operator /(Vector3d v, double s)
        {
            return new Vector3d(v.x / s, v.y / s, v.z / s);
        }
        #endregion
    }
}
