/*
 * Stores a rotation as a real part s and an imaginary vector v, built from raw components or from
 * three Euler angles using half-angle sines and cosines. euler_angles converts back, length and
 * length_squared give the norm, and ToMatrix3d turns a unit-length quaternion into a 3x3 rotation
 * matrix. Nothing here normalizes the components, so callers must supply a near-unit quaternion
 * before asking for a matrix.
 */
using System;
using System.Linq;

namespace MyGeometry
{
    /// <summary>
    ///  quaternion to represent rotation around a line
    /// </summary>
    public class quaternion
    {
        double s;  // real component
        /// <summary>
        /// Allocated here so the component and Euler constructors can assign v.x, v.y and v.z
        /// directly. The parameterless constructor leaves s at 0, which gives a zero quaternion
        /// that ToMatrix3d rejects.
        /// </summary>
        Vector3d v = new Vector3d();  // immaginary components

        double[] elem = new double[4];

        public quaternion()
        {

        }

        // create quaternion from real and imaginary components
        public quaternion(double real, double x, double y, double z)
        {
            s = real;
            v.x = x;
            v.y = y;
            v.z = z;
        }

        public quaternion(double real, Vector3d i)
        {
            s = real;
            v = i;
        }

        // get the length_squared or norm_squared of quaternion
        public double length_squared()
        {
            return s * s + v.Dot(v);
        }

        // create quaternion from euler angles
        public quaternion(double theta_z, double theta_y, double theta_x)
        {
            double coth_z = Math.Cos(0.5 * theta_z);
            double coth_y = Math.Cos(0.5 * theta_y);
            double coth_x = Math.Cos(0.5 * theta_x);
            double sith_z = Math.Sin(0.5 * theta_z);
            double sith_y = Math.Sin(0.5 * theta_y);
            double sith_x = Math.Sin(0.5 * theta_x);

            // Half-angle product for rotations about z, then y, then x. With all angles zero,
            // every sine is 0 and every cosine is 1, giving s = 1 and v = (0,0,0).
            s = coth_z * coth_y * coth_x + sith_z * sith_y * sith_x;
            v.x = coth_z * coth_y * sith_x - sith_z * sith_y * coth_x;
            v.y = coth_z * sith_y * coth_x + sith_z * coth_y * sith_x;
            v.z = sith_z * coth_y * coth_x - coth_z * sith_y * sith_x;
        }
        // create quaternion from euler angles
        public quaternion(Vector3d angles)
        {
            double coth_z = Math.Cos(0.5 * angles.z);
            double coth_y = Math.Cos(0.5 * angles.y);
            double coth_x = Math.Cos(0.5 * angles.x);
            double sith_z = Math.Sin(0.5 * angles.z);
            double sith_y = Math.Sin(0.5 * angles.y);
            double sith_x = Math.Sin(0.5 * angles.x);

            s = coth_z * coth_y * coth_x + sith_z * sith_y * sith_x;
            v.x = coth_z * coth_y * sith_x - sith_z * sith_y * coth_x;
            v.y = coth_z * sith_y * coth_x + sith_z * coth_y * sith_x;
            v.z = sith_z * coth_y * coth_x - coth_z * sith_y * sith_x;
        }

        // get euler angles from quaternion
        public Vector3d euler_angles(bool homogenous)
        {
            double w2 = s * s;
            double x2 = v.x * v.x;
            double y2 = v.y * v.y;
            double z2 = v.z * v.z;

            Vector3d ret = new Vector3d();
            // The false branch uses 1 - 2(...) denominators, which equal the w²-based ones only at
            // unit length. The true branch puts the (xy + zs) angle in x and the (yz + xs) angle
            // in z, the reverse of the false branch. Math.Asin yields NaN if rounding pushes its
            // argument past ±1.
            if (homogenous)
            {
                ret.x = Math.Atan2(2 * (v.x * v.y + v.z * s), x2 - y2 - z2 + w2);
                ret.y = Math.Asin(-2 * (v.x * v.z - v.y * s));
                ret.z = Math.Atan2(2 * (v.y * v.z + v.x * s), -x2 - y2 + z2 + w2);
            }
            else
            {
                ret.x = Math.Atan2(2 * (v.z * v.y + v.x * s), 1 - 2 * (x2 + y2));
                ret.y = Math.Asin(-2 * (v.x * v.z - v.y * s));
                ret.z = Math.Atan2(2 * (v.x * v.y + v.z * s), 1 - 2 * (y2 + z2));
            }

            return ret;
        }

        public Matrix3d ToMatrix3d()
        {
            // Returns null unless the norm is within 1e-4 of 1, so a matrix is only built for unit
            // quaternions.
            if(this.length() < 0.9999 || this.length() > 1.0001)
            {
                return null;
            }

            // Entries follow the standard unit-quaternion rotation matrix, read row by row. For s
            // = 1 and v = 0 they are 1,0,0, 0,1,0, 0,0,1.
            return new Matrix3d(
                new double[] { 1 - 2 * (v.y * v.y + v.z * v.z ) , 2 * (v.x * v.y - s * v.z),  2 * (v.x * v.z + s * v.y),  
                                 2 * (v.x * v.y + s * v.z),   1 - 2 * (v.x * v.x + v.z * v.z ) , 2 * (v.y * v.z - s * v.x),  
                                 2 * (v.x * v.z - s * v.y),   2 * (v.y * v.z + s * v.x), 1 - 2 * (v.x * v.x + v.y * v.y)});

        }

        public double length()
        {
            return Math.Sqrt(s * s + v.Dot(v));
        }

    }
}
