/*
 * Moves the vertices of a polygon so that given points lie on the lines through their assigned
 * edges, using Levenberg–Marquardt with numerical differentiation. The unknowns are vertex
 * coordinates packed as x0, y0, x1, y1, …; ComputeLambdas writes them into hull.points and asks
 * Shape2D.Point2PolyBoundaryDist2 for each point's edge, and function measures each point's
 * perpendicular offset from that edge's line. Init also derives a smoothed direction per point for
 * function_, which adds direction-matching residuals. LMOptimize alternates solving and
 * reassignment for 50 rounds, then writes the result back to the hull.
 */
using System;
using System.Linq;

namespace melreBex
{
    public class HullPosOptimizer2
    {
        private int multivariate = 1;
        private double[] initialx;

        private Shape2D hull;
        private Point2[] points;
        /// <summary>
        /// Unit tangent estimate per data point, set in Init and read only by function_.
        /// </summary>
        private MyGeometry.Vector2d[] directions;

        private double[] lambda = null;
        /// <summary>
        /// Start vertex of the edge assigned to each point; public, so callers can read the final
        /// assignment.
        /// </summary>
        public int[] indices = null;

        /// <summary>
        /// The residual reads only the edge index, not lambda: the point is projected orthogonally
        /// onto the infinite line through the edge's endpoints and the offset is returned. E.g.
        /// edge (0,0)-(4,0) and point (1,2): dir (1,0), dist 1, closest (1,0), residuals (0, 2).
        /// </summary>
        private void function(double[] x, double[] funcs, object obj)
        {
            {
                int k = 0;
                int index = 0;
                int N = hull.points.Count;
                foreach (Point2 pt in points)
                {
                    int ind = indices[k];

                    int ind_0 = ind * 2;
                    int ind_1 = ((ind + 1) % N) * 2;

                    double px = x[ind_0];
                    double py = x[ind_0 + 1];
                    double px_next = x[ind_1];
                    double py_next = x[ind_1 + 1];

                    MyGeometry.Vector2d pt_2 = pt.pos;
                    MyGeometry.Vector2d pt_0 = new MyGeometry.Vector2d(px, py);
                    MyGeometry.Vector2d pt_1 = new MyGeometry.Vector2d(px_next, py_next);
                    MyGeometry.Vector2d dir = (pt_1 - pt_0).Normalize();
                    var dist = (pt_2 - pt_0).Dot(dir);
                    var closestpt = pt_0 + dist * dir;
                    {
                        funcs[index++] = (pt_2.x - closestpt.x);
                        funcs[index++] = (pt_2.y - closestpt.y);
                    }

                    k++;
                }
            }
        }

        /// <summary>
        /// Writes four residuals per point: the perpendicular offset as in function, then twice the
        /// difference between the point's stored direction and the edge direction, so funcs must
        /// hold four entries per point.
        /// </summary>
        private void function_(double[] x, double[] funcs, object obj)
        {
            {
                int k = 0;
                int index = 0;
                int N = hull.points.Count;
                foreach (Point2 pt in points)
                {
                    int ind = indices[k];

                    int ind_0 = ind * 2;
                    int ind_1 = ((ind + 1) % N) * 2;

                    double px = x[ind_0];
                    double py = x[ind_0 + 1];
                    double px_next = x[ind_1];
                    double py_next = x[ind_1 + 1];

                    MyGeometry.Vector2d pt_2 = pt.pos;
                    MyGeometry.Vector2d pt_0 = new MyGeometry.Vector2d(px, py);
                    MyGeometry.Vector2d pt_1 = new MyGeometry.Vector2d(px_next, py_next);
                    MyGeometry.Vector2d dir = (pt_1 - pt_0).Normalize();
                    var dist = (pt_2 - pt_0).Dot(dir);
                    var closestpt = pt_0 + dist * dir;

                    var myoptiondir = directions[k];
                    // A tangent's sign is arbitrary, so the stored direction is reversed when
                    // either component's sign differs from dir; e.g. stored (-0.6, 0.8) against
                    // dir (0.6, -0.8) becomes (0.6, -0.8), giving zero direction residuals.
                    if (Math.Sign(dir.x) != Math.Sign(myoptiondir.x) || Math.Sign(dir.y) != Math.Sign(myoptiondir.y))
                    {
                        myoptiondir = myoptiondir * -1;
                    }
                    {
                        funcs[index++] = (pt_2.x - closestpt.x);
                        funcs[index++] = (pt_2.y - closestpt.y);
                        funcs[index++] = (myoptiondir.x - dir.x) * 2;
                        funcs[index++] = (myoptiondir.y - dir.y) * 2;
                    }

                    k++;
                }
            }
        }

        private void jacobi(double[] x, double[] funcs, double[,] jac, object obj)
        {
        }

        /// <summary>
        /// Writes x into hull.points before the search because Point2PolyBoundaryDist2 reads the
        /// vertices from the hull itself, so the hull holds intermediate positions during
        /// optimizing.
        /// </summary>
        private void ComputeLambdas(double[] x)
        {
            int index = 0;
            for (int k = 0; k < hull.points.Count; k++)
            {
                hull.points[k].pos.x = x[index++];
                hull.points[k].pos.y = x[index++];
            }

            if (lambda == null)
            {
                lambda = new double[points.Length];
                indices = new int[points.Length];
            }
            index = 0;
            foreach (Point2 pt in points)
            {
                //find closest point on the shape
                int idx;
                double mylambda;
                Shape2D.Point2PolyBoundaryDist2(pt.pos, hull, out idx, out mylambda);
                lambda[index] = mylambda;
                indices[index] = idx;

                // Fractions outside [0, 1] are clamped to 0.000001 or 0.999999.
                if (lambda[index] > 1.0)
                    lambda[index] = 0.999999;
                else if (lambda[index] < 0.0)
                    lambda[index] = 0.000001;

                index++;
            }
        }

        public void Init(Shape2D hull, Point2[] points)
        {
            // Two residuals per point, matching what function writes.
            multivariate = points.Length * 2;
            this.hull = hull;
            this.points = points;

            initialx = new double[hull.points.Count * 2];

            int index = 0;
            foreach (var pt in hull.points)
            {
                initialx[index++] = pt.pos.x;
                initialx[index++] = pt.pos.y;
            }

            #region calculate all the directions
            // First pass: midpoint of each point's two neighbours, with points treated as a closed
            // sequence, so point 0's neighbours are the last point and point 1.
            MyGeometry.Vector2d[] tmpdirection = new MyGeometry.Vector2d[this.points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                int ii = (i - 1 + points.Length) % points.Length;
                int jj = (i + 1 + points.Length) % points.Length;

                tmpdirection[i] = (points[ii].pos + points[jj].pos) / 2;
            }

            this.directions = new MyGeometry.Vector2d[this.points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                int ii = (i - 1 + points.Length) % points.Length;
                int jj = (i + 1 + points.Length) % points.Length;

                // Second pass: normalized difference between the neighbouring midpoints, a centred
                // difference over the smoothed points; e.g. midpoints (0,0) and (0,2) give (0,1).
                this.directions[i] = (tmpdirection[jj] - tmpdirection[ii]).Normalize();
            }
            #endregion
            // The first assignment comes from the starting vertices.
            ComputeLambdas(initialx);
        }

        private double ComputeError(double[] x)
        {
            double[] funcs = new double[multivariate];
            function(x, funcs, null);
            return funcs.Sum((val) => { return val * val; });
        }

        public void LMOptimize()
        {
            double[] x = initialx;
            double epsx = 0.0000000001;
            double epsf = 0;
            double epsg = 0;
            // With maxits 0 alglib sets no iteration cap, so each solve stops on the 1e-10 step
            // test.
            int maxits = 0;

            alglib.minlmstate lmstate;
            alglib.minlmreport rep;
            double fittingError = ComputeError(x);
            Program.OutputText("non-linear polygon fitting error before: " + fittingError, true);

            // No Jacobian callback here: alglib approximates it by numerical differentiation with
            // step 0.0001.
            alglib.minlmcreatev(multivariate, x, 0.0001, out lmstate);
            alglib.minlmsetcond(lmstate, epsx, epsf, epsg, maxits);
            alglib.ndimensional_fvec funcobj;
            funcobj = function;

            alglib.minlmoptimize(lmstate, funcobj, null, null);
            alglib.minlmresults(lmstate, out x, out rep);

            fittingError = ComputeError(x);
            Program.OutputText("non-linear polygon fitting error after: " + fittingError, true);

            #region FITTING ITERATIONS
            // 50 rounds of reassignment and re-solving; minlmrestartfrom keeps the solver settings
            // and only replaces the starting point.
            int fiter = 0;
            do
            {
                double currerr = lmstate.f;

                ComputeLambdas(x);

                alglib.minlmrestartfrom(lmstate, x);
                alglib.minlmoptimize(lmstate, funcobj, null, null);
                alglib.minlmresults(lmstate, out x, out rep);

                double diff = System.Math.Abs(lmstate.f - currerr);
            }
            while (++fiter < 50);
            #endregion

            fittingError = ComputeError(x);
            Program.OutputText("non-linear polygon fitting error final: " + fittingError, true);
            // fiter is always 50 here, since the loop has no early exit.
            Program.OutputText("iterations: " + fiter, true);

            //don't forget to write back
            int k = 0;
            // Final write-back; ComputeLambdas last stored the positions from before the final
            // solve, so this stores that solve's result.
            for (int index = 0; index < this.hull.points.Count; index++)
            {
                hull.points[index].pos.x = x[k++];
                hull.points[index].pos.y = x[k++];
            }
        }
    }
}
