/*
 * Moves the vertices of a closed polygon so that given points lie on its edges, by
 * Levenberg–Marquardt with an analytic Jacobian. The unknowns are vertex coordinates packed as x0,
 * y0, x1, y1, …; ComputeLambdas gives each point an edge start index and a fraction along that
 * edge from the current vertices, and function measures how far the point at that fraction lies
 * from the data point. Init builds the vector and the first assignment, then LMOptimize alternates
 * solving with reassignment for 50 rounds and writes the result back into hull.points.
 */
using System;
using System.Linq;

namespace melreBex
{
    public class HullPosOptimizer
    {
        /// <summary>
        /// Residual count, two per data point; the unknowns instead number two per hull vertex.
        /// </summary>
        private int multivariate = 1;
        private double[] initialx;

        private Hull hull;
        private Point2[] points;

        /// <summary>
        /// Per data point: the fraction along its edge (lambda) and that edge's start vertex
        /// (indices); read by function and jacobi and refreshed by ComputeLambdas.
        /// </summary>
        private double[] lambda = null;
        private int[] indices = null;

        /// <summary>
        /// For point k on edge ind, the model point is (1 - t)·P_ind + t·P_(ind+1); e.g. edge
        /// (0,0)-(2,0), t = 0.25 and data point (0.5, 0.3) give residuals (0, -0.3).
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
                    // The last edge wraps to vertex 0: with N = 5 and ind = 4, ind_1 is 0.
                    int ind_1 = ((ind + 1) % N) * 2;

                    double px = x[ind_0];
                    double py = x[ind_0 + 1];
                    double px_next = x[ind_1];
                    double py_next = x[ind_1 + 1];
                    double t = lambda[k];

                    funcs[index++] = px * (1 - t) + px_next * (t) - pt.pos.x;
                    funcs[index++] = py * (1 - t) + py_next * (t) - pt.pos.y;                    

                    k++;
                }
            }
        }

        /// <summary>
        /// Recomputes the residuals, then fills the derivatives: each residual is linear in its
        /// edge's two endpoint coordinates, with weights 1 - t and t, because t stays fixed during
        /// a solve.
        /// </summary>
        private void jacobi(double[] x, double[] funcs, double[,] jac, object obj)
        {
            function(x, funcs, obj);
            int k = 0;
            int index = 0;
            int N = hull.points.Count;
            int M = hull.points.Count;
            foreach (Point2 pt in points)
            {
                int ind = indices[k];

                var pti = hull.points[ind];
                var ptj = hull.points[(ind + 1) % N];
                int ind_0 = ind * 2;
                int ind_1 = ((ind + 1) % N) * 2;
                double px = x[ind_0];
                double py = x[ind_0 + 1];
                double px_next = x[ind_1];
                double py_next = x[ind_1 + 1];

                var t1 = lambda[k];
                jac[index, ind_0] = 1 - t1;
                jac[index, ind_1] = t1;
                index++;

                jac[index, ind_0 + 1] = 1 - t1;
                jac[index, ind_1 + 1] = t1;
                index++;

                k++;
            }
        }

        /// <summary>
        /// Builds the polygon from x and asks Shape2D.Point2PolyBoundaryDist for each point's
        /// nearest edge and fraction; the arrays are allocated on the first call and reused
        /// afterward.
        /// </summary>
        private void ComputeLambdas(double[] x)
        {
            if (lambda == null)
            {
                lambda = new double[points.Length];
                indices = new int[points.Length];
            }
            MyGeometry.Vector2d[] shape = new MyGeometry.Vector2d[hull.points.Count];
            for (int i = 0; i < shape.Length; i++)
                shape[i] = new MyGeometry.Vector2d(x[i * 2], x[i * 2 + 1]);
            int k = 0;
            foreach (Point2 pt in points)
            {
                //find closest point on the shape
                int idx;
                double mylambda;
                Shape2D.Point2PolyBoundaryDist(pt.pos, shape, out idx, out mylambda);
                lambda[k] = mylambda;
                indices[k] = idx;

                // Fractions outside [0, 1] are pulled just inside so the model point stays on the
                // segment; e.g. 1.3 becomes 0.999999 and -0.2 becomes 0.000001.
                if (lambda[k] > 1.0)
                    lambda[k] = 0.999999;
                else if (lambda[k] < 0.0)
                    lambda[k] = 0.000001;

                k++;
            }
        }

        public void Init(Hull hull, Point2[] points)
        {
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

            // The first assignment comes from the starting vertices, so function can be evaluated
            // before the first solve.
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

            // minlmcreatevj makes the solver use the jacobi callback instead of numerical
            // differentiation.
            alglib.minlmcreatevj(multivariate, x, out lmstate);
            alglib.minlmsetcond(lmstate, epsx, epsf, epsg, maxits);
            alglib.ndimensional_jac jacobiobj;
            alglib.ndimensional_fvec funcobj;
            funcobj = function;
            jacobiobj = jacobi;

            alglib.minlmoptimize(lmstate, funcobj, jacobiobj, null, null);
            alglib.minlmresults(lmstate, out x, out rep);

            fittingError = ComputeError(x);
            Program.OutputText("non-linear polygon fitting error after: " + fittingError, true);

            #region FITTING ITERATIONS
            // Alternation: with the vertices fixed, edges and fractions are reassigned; with the
            // assignments fixed, the solver restarts from the current x. Runs exactly 50 rounds.
            int fiter = 0;
            do
            {
                double currerr = lmstate.f;
                
                ComputeLambdas(x);

                alglib.minlmrestartfrom(lmstate, x);
                alglib.minlmoptimize(lmstate, funcobj, jacobiobj, null, null);
                alglib.minlmresults(lmstate, out x, out rep);

                double diff = System.Math.Abs(lmstate.f - currerr);
            }
            while (++fiter < 50);
            #endregion

            fittingError = ComputeError(x);
            Program.OutputText("non-linear polygon fitting error final: " + fittingError, true);

            //don't forget to write back
            int k = 0;
            // Copies the solution into the hull's vertices, the only place this class changes the
            // hull.
            for (int index = 0; index < this.hull.points.Count; index++)
            {
                hull.points[index].pos.x = x[k++];
                hull.points[index].pos.y = x[k++];
            }
        }
    }
}
