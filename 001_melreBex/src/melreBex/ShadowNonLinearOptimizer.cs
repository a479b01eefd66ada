/*
 * Estimates a light position by fitting a shadow model with ALGLIB's Levenberg–Marquardt solver
 * (minlm). For each object, the model predicts where the ray from the light through the object's
 * top (height h above its base centre bc) meets the ground, and compares that with the observed
 * shadow centre sc. The residuals are these differences in both ground coordinates. Optimize
 * stores the data in fields that the residual and Jacobian callbacks read, so it must set them
 * before the solver runs. The solver starts from each candidate light position in turn, and
 * Optimize keeps the result with the smallest sum of squared residuals.
 */
using System;
using System.Linq;
using MyGeometry;

namespace melreBex
{
    public class ShadowNonLinearOptimizer
    {
        double[] h;
        Vector2d[] bc;
        Vector2d[] sc;
        Vector3d[] lps;

        /// <summary>
        /// Residual layout used by every callback: xarr is [lx, lz, lh], two ground coordinates and
        /// a height. Each of them divides by lh - h[i], so the light height must differ from every
        /// object height.
        /// </summary>
        static Func<double, double> gq;
        //Find Best Light Position
        void function_grad(double[] xarr,ref double func,double[] grad,object obj)
        {
            double w = 1.0;
            double lx = xarr[0], lz = xarr[1], lh = xarr[2];

            func = 0;
            
            for(int i = 0; i < h.Length; i++)
            {
                double tempfunc = bc[i].x - ((lx - bc[i].x) * h[i] / (lh - h[i])) - sc[i].x;
                double tempfunc2 = bc[i].y - ((lz - bc[i].y) * h[i] / (lh - h[i])) - sc[i].y;
                // The function value is the weighted sum of squared residuals over all objects.
                func += (tempfunc * tempfunc + tempfunc2*tempfunc2) * w;
            }
            for(int i = 0; i < h.Length; i++)
            {
                // Partial derivatives of that sum: the x residuals depend only on lx and lh, the y
                // residuals only on lz and lh.
                grad[0] += -2 * h[i] * (bc[i].x - sc[i].x - h[i] * (lx - bc[i].x) / (lh - h[i])) / (lh - h[i]) * w;
                grad[1] += -2 * h[i] * (bc[i].y - sc[i].y - h[i] * (lz - bc[i].y) / (lh - h[i])) / (lh - h[i]) * w;
                grad[2] += 2 * h[i] * (lx - bc[i].x) * (bc[i].x - sc[i].x - h[i] * (lx - bc[i].x) / (lh - h[i])) / ((lh - h[i]) * (lh - h[i])) * w;
                grad[2] += 2 * h[i] * (lz - bc[i].y) * (bc[i].y - sc[i].y - h[i] * (lz - bc[i].y) / (lh - h[i])) / ((lh - h[i]) * (lh - h[i])) * w;
            }
        }

        public void function1_fvec(double[] xarr, double[] fi, object obj)
        {
            double w = 1.0;
            double lx = xarr[0], lz = xarr[1], lh = xarr[2];
            for (int i = 0; i < h.Length; i++)
            {
                // Predicted shadow minus observed shadow. For example, h = 1, bc = (0,0) and light
                // (2, 0, 3) give bc.x - 2 * 1 / 2 = -1, so the residual is zero when sc.x = -1.
                double tempfunc = bc[i].x - ((lx - bc[i].x) * h[i] / (lh - h[i])) - sc[i].x;
                double tempfunc2 = bc[i].y - ((lz - bc[i].y) * h[i] / (lh - h[i])) - sc[i].y;
                // Entry 2i holds object i's x residual and 2i+1 its y residual, so fi has 2 *
                // h.Length entries.
                fi[2 * i] = tempfunc * w;
                fi[2 * i + 1] = tempfunc2 * w;
            }
        }

        public void function1_jac(double[] xarr, double[] fi, double[,] jac, object obj)
        {
            double w = 1.0;
            double lx = xarr[0], lz = xarr[1], lh = xarr[2];
            for (int i = 0; i < h.Length; i++)
            {
                double tempfunc = bc[i].x - ((lx - bc[i].x) * h[i] / (lh - h[i])) - sc[i].x;
                double tempfunc2 = bc[i].y - ((lz - bc[i].y) * h[i] / (lh - h[i])) - sc[i].y;

                fi[2 * i] = tempfunc * w;
                jac[2 * i, 0] = -h[i] / (lh - h[i]);
                // The x residual does not involve lz, and in the next row the y residual does not
                // involve lx, so these entries are 0.
                jac[2 * i, 1] = 0;
                // Derivative with respect to lh: the term -(lx - bc.x) * h / (lh - h),
                // differentiated, gives (lx - bc.x) * h / (lh - h)^2.
                jac[2 * i, 2] = h[i] * (lx - bc[i].x) / ((lh - h[i]) * (lh - h[i]));

                fi[2 * i + 1] = tempfunc2 * w;
                jac[2 * i + 1, 0] = 0;
                jac[2 * i + 1, 1] = -h[i] / (lh - h[i]);
                jac[2 * i + 1, 2] = h[i] * (lz - bc[i].y) / ((lh - h[i]) * (lh - h[i]));
            }
        }

        public Vector3d Optimize(ShadowOptimizationData data)
        {
            this.h = data.heights;
            this.bc = data.bottomcenters;
            this.sc = data.shadowcenters;
            this.lps = data.lightpositions;

            // Starts at MaxValue, so the first finite result is always accepted. With no
            // candidates, the parameterless Vector3d is returned.
            double sqdiff = double.MaxValue;
            Vector3d finallightpos = new Vector3d();

            for (int j = 0; j < lps.Length; j++)
            {
                //Initialize approximation
                Vector3d minguess = lps[j];
                // The candidate's y is used as lz and its z as the light height, and the result is
                // returned in the same order.
                double[] xarr = { minguess.x, minguess.y, minguess.z };

                //Settings
                alglib.minlmstate state;
                alglib.minlmreport rep;

                double epsx = 0.0000000001;
                double diffstep = 0.0;
                int maxits = 0;
                // Number of residuals, two per object, which minlmcreatevj needs to size the
                // problem.
                int numvectors = 2 * h.Length;

                // The "vj" variant has the solver call function1_fvec for residual values and
                // function1_jac for the Jacobian.
                alglib.minlmcreatevj(numvectors, xarr, out state);
                alglib.minlmsetcond(state, epsx, diffstep, 0, maxits);
                alglib.minlmoptimize(state,
                                     function1_fvec,
                                     function1_jac,
                                     null,
                                     null);



                alglib.minlmresults(state, out xarr, out rep);

                double[] ans = (double[])xarr.Clone();
                double[] fin = new double[numvectors];

                // Evaluates the residuals at the solution so that results from different starting
                // points can be compared by their sum of squares.
                function1_fvec(ans, fin, null);

                var r = fin.Sum(val => val * val);
                if (r < sqdiff)
                {
                    sqdiff = r;
                    finallightpos = new Vector3d(xarr[0], xarr[1], xarr[2]);
                }
                // Reports ALGLIB's termination code and the solution to two decimals for each
                // start.
                Program.OutputText(string.Format("{0}", rep.terminationtype), true);
                Program.OutputText(string.Format("{0}", alglib.ap.format(xarr, 2)), true);
            }
            return finallightpos;
        }
    }
}
