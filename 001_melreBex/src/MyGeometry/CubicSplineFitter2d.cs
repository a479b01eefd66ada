/*
 * A natural cubic spline through all the given points, one cubic piece between each two neighbours,
 * the points taken at parameters 0, 1, 2, ... and the second derivative zero at both ends. Two
 * points give the straight segment between them.
 */
namespace MyGeometry
{
    public class CubicSplineFitter2d
    {
        private Vector2d[] p;
        /// <summary>
        /// second derivatives at the points
        /// </summary>
        private Vector2d[] m;

        public CubicSplineFitter2d(Vector2d[] ctrlPoints)
        {
            p = ctrlPoints;
            int n = p.Length;
            m = new Vector2d[n];
            if (n < 3)
                return;
            // m[i-1] + 4 m[i] + m[i+1] = 6 (p[i-1] - 2 p[i] + p[i+1]) for the inner points,
            // solved by forward elimination and back substitution (Thomas algorithm)
            double[] c = new double[n];
            Vector2d[] d = new Vector2d[n];
            for (int i = 1; i < n - 1; i++)
            {
                double b = 4 - c[i - 1];
                c[i] = 1 / b;
                d[i] = ((p[i - 1] - 2 * p[i] + p[i + 1]) * 6 - d[i - 1]) / b;
            }
            for (int i = n - 2; i > 0; i--)
                m[i] = d[i] - c[i] * m[i + 1];
        }

        /// <summary>
        /// subdivisionLevel samples on each piece, from its first point on, then the last point
        /// </summary>
        public Vector2d[] GetCurvePoints(int subdivisionLevel)
        {
            int n = p.Length;
            if (n == 0)
                return new Vector2d[0];
            Vector2d[] pts = new Vector2d[(n - 1) * subdivisionLevel + 1];
            int k = 0;
            for (int i = 0; i < n - 1; i++)
            {
                for (int j = 0; j < subdivisionLevel; j++)
                {
                    double t = (double)j / subdivisionLevel, s = 1 - t;
                    pts[k++] = p[i] * s + p[i + 1] * t
                        + (m[i] * (s * s * s - s) + m[i + 1] * (t * t * t - t)) / 6;
                }
            }
            pts[k] = p[n - 1];
            return pts;
        }
    }
}
