/*
 * Fits three unknowns with ALGLIB's Levenberg-Marquardt solver so that three residuals built from
 * three 3D vectors approach zero. Init stores the vectors and the starting guess and must run
 * first. LMOptimize then hands function and jacobi to ALGLIB, which calls them repeatedly with
 * candidate x, and it logs GetFinalError's summed squared residual before and after. All three
 * methods read the shared field m. Each residual pairs two of the vectors, and the squared length
 * of x scales only the product of their third components.
 */
namespace melreBex
{
    public class HighOrderEquationsOptimizer
    {
        /// <summary>
        /// Number of unknowns passed to ALGLIB; Init sets it to 3 to match the three components of
        /// x and the three residuals.
        /// </summary>
        private int multivariate = 1;

        private double[] initialx;

        MyGeometry.Vector3d[] m;

        /// <summary>
        /// Fills funcs with the residuals at x. For example, at x = (1, 0, 0) sqr is 1 and funcs[0]
        /// reduces to the plain dot product of m[0] and m[1].
        /// </summary>
        private void function(double[] x, double[] funcs, object obj)
        {
            double x1 = x[0];
            double x2 = x[1];
            double x3 = x[2];

            double m11 = m[0][0];
            double m12 = m[0][1];
            double m13 = m[0][2];
            double m21 = m[1][0];
            double m22 = m[1][1];
            double m23 = m[1][2];
            double m31 = m[2][0];
            double m32 = m[2][1];
            double m33 = m[2][2];

            double sqr = x2 * x2 + x3 * x3 + x1 * x1;

            funcs[0] = m11 * m21 + m12 * m22 + m13 * m23 * sqr + (m13 * m21 + m11 * m23) * -x2 + (m13 * m22 + m12 * m23) * -x3;

            funcs[1] = m11 * m31 + m12 * m32 + m13 * m33 * sqr + (m13 * m31 + m11 * m33) * -x2 + (m13 * m32 + m12 * m33) * -x3;

            funcs[2] = m31 * m21 + m32 * m22 + m33 * m23 * sqr + (m33 * m21 + m31 * m23) * -x2 + (m33 * m22 + m32 * m23) * -x3;
        }

        /// <summary>
        /// ALGLIB's vector-plus-Jacobian callback must also refill funcvec, which the call to
        /// function does first. Row r, column c holds the derivative of residual r with respect to
        /// x[c]. sqr contributes 2 * x[c] times the third-component product, and for x2 and x3 the
        /// linear coefficient is subtracted because it enters the residual multiplied by a negated
        /// x.
        /// </summary>
        private void jacobi(double[] x, double[] funcvec, double[,] jac, object obj)
        {
            function(x, funcvec, obj);

            double x1 = x[0];
            double x2 = x[1];
            double x3 = x[2];

            double m11 = m[0][0];
            double m12 = m[0][1];
            double m13 = m[0][2];
            double m21 = m[1][0];
            double m22 = m[1][1];
            double m23 = m[1][2];
            double m31 = m[2][0];
            double m32 = m[2][1];
            double m33 = m[2][2];

            jac[0, 0] = 2 * m13 * m23 * x1;
            jac[0, 1] = 2 * m13 * m23 * x2 - (m13 * m21 + m11 * m23);
            jac[0, 2] = 2 * m13 * m23 * x3 - (m13 * m22 + m12 * m23);

            jac[1, 0] = 2 * m13 * m33 * x1;
            jac[1, 1] = 2 * m13 * m33 * x2 - (m13 * m31 + m11 * m33);
            jac[1, 2] = 2 * m13 * m33 * x3 - (m13 * m32 + m12 * m33);

            jac[2, 0] = 2 * m33 * m23 * x1;
            jac[2, 1] = 2 * m33 * m23 * x2 - (m33 * m21 + m31 * m23);
            jac[2, 2] = 2 * m33 * m23 * x3 - (m33 * m22 + m32 * m23);
        }

        /// <summary>
        /// Recomputes the same three residuals as function and returns their sum of squares, the
        /// quantity ALGLIB minimizes.
        /// </summary>
        private double GetFinalError(double[] x)
        {
            double x1 = x[0];
            double x2 = x[1];
            double x3 = x[2];

            double m11 = m[0][0];
            double m12 = m[0][1];
            double m13 = m[0][2];
            double m21 = m[1][0];
            double m22 = m[1][1];
            double m23 = m[1][2];
            double m31 = m[2][0];
            double m32 = m[2][1];
            double m33 = m[2][2];

            double sqr = x2 * x2 + x3 * x3 + x1 * x1;

            double v1 = m11 * m21 + m12 * m22 + m13 * m23 * sqr + (m13 * m21 + m11 * m23) * -x2 + (m13 * m22 + m12 * m23) * -x3;

            double v2 = m11 * m31 + m12 * m32 + m13 * m33 * sqr + (m13 * m31 + m11 * m33) * -x2 + (m13 * m32 + m12 * m33) * -x3;

            double v3 = m31 * m21 + m32 * m22 + m33 * m23 * sqr + (m33 * m21 + m31 * m23) * -x2 + (m33 * m22 + m32 * m23) * -x3;


            return v1 * v1 + v2 * v2 + v3 * v3;
        }

        public void Init(MyGeometry.Vector3d[] vecs, double[] initail)
        {
            multivariate = 3;

            this.initialx = initail;
            this.m = vecs;
        }

        /// <summary>
        /// optimize the equation
        /// </summary>
        /// <returns>parameters</returns>
        public double[] LMOptimize()
        {
            double[] x = this.initialx;
            // Stops only when the scaled gradient norm falls below 1e-10. Zero epsf and epsx
            // switch those criteria off, and maxits 0 means no iteration cap.
            double epsg = 0.0000000001;
            double epsf = 0;
            double epsx = 0;
            int maxits = 0;
            alglib.minlmstate state;

            Program.OutputText("optimizing cubic equations: ", true);
            Program.OutputText("initial error: " + this.GetFinalError(x), true);

            // The vj mode needs both a function and a Jacobian callback, which minlmoptimize
            // receives below.
            alglib.minlmcreatevj(multivariate, x, out state);
            alglib.minlmsetcond(state, epsg, epsf, epsx, maxits);

            alglib.minlmoptimize(state, function, jacobi, null, null);
            alglib.minlmreport rep;
            alglib.minlmresults(state, out x, out rep);

            Program.OutputText("final error: " + this.GetFinalError(x), true);

            return x;
        }
    }
}
