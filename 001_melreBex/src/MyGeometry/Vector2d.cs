/*
 * A 2D vector or point as a value type with public fields, so a copy can be edited without touching
 * the original. Normalize returns a new vector and divides by the length as it is, so a zero vector
 * gives NaN components, which some callers test for. Equals compares the components.
 */
using System;

namespace MyGeometry
{
    public struct Vector2d
    {
        public static readonly Vector2d Zero = new Vector2d(0, 0);

        public double x;
        public double y;

        public Vector2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double Dot(Vector2d v)
        {
            return x * v.x + y * v.y;
        }

        public double Length()
        {
            return Math.Sqrt(x * x + y * y);
        }

        public Vector2d Normalize()
        {
            return this / Length();
        }

        public double[] ToArray()
        {
            return new double[] { x, y };
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Vector2d))
                return false;
            Vector2d v = (Vector2d)obj;
            return x == v.x && y == v.y;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() * 31);
        }

        #region Operators
        public static Vector2d operator +(Vector2d a, Vector2d b)
        {
            return new Vector2d(a.x + b.x, a.y + b.y);
        }

        public static Vector2d operator -(Vector2d a, Vector2d b)
        {
            return new Vector2d(a.x - b.x, a.y - b.y);
        }

        public static Vector2d operator *(Vector2d v, double s)
        {
            return new Vector2d(v.x * s, v.y * s);
        }

        public static Vector2d operator *(double s, Vector2d v)
        {
            return new Vector2d(v.x * s, v.y * s);
        }

        public static Vector2d operator /(Vector2d v, double s)
        {
            return new Vector2d(v.x / s, v.y / s);
        }
        #endregion
    }
}
