/*
 * Stand-in for ALGLIB (the global class alglib), which can't be had here: only the members that melreBex
 * calls. The Levenberg-Marquardt solver (minlm*) on a residual vector, with or without the caller's
 * Jacobian, hands on to MathNet.Numerics' LevenbergMarquardtMinimizer; kmeansgenerate is k-means++ with
 * restarts; ap.format prints a vector.
 */
using System;
using System.Globalization;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

public class alglib
{
    /// <summary>Fills fi, the m residuals at arg.</summary>
    public delegate void ndimensional_fvec(double[] arg, double[] fi, object obj);

    /// <summary>Fills fi and jac, the m x n Jacobian (jac[i, j] = dfi/dxj) at arg.</summary>
    public delegate void ndimensional_jac(double[] arg, double[] fi, double[,] jac, object obj);

    /// <summary>Called after each iteration with the current point and F = sum of fi^2.</summary>
    public delegate void ndimensional_rep(double[] arg, double func, object obj);

    public class minlmstate
    {
        internal int m;
        internal double[] x;
        internal bool withjac;
        internal double epsg, epsf, epsx;
        internal int maxits;
        internal minlmreport rep = new minlmreport();

        /// <summary>F = sum of fi^2 at the current point.</summary>
        public double f;
    }

    public class minlmreport
    {
        /// <summary>1: F changed little, 2: the step was small, 4: the gradient was small, 5: maxits reached;
        /// negative: the solver failed.</summary>
        public int terminationtype;
        public int iterationscount;
    }

    /// <summary>m residuals of x.Length unknowns; the Jacobian is taken numerically.</summary>
    public static void minlmcreatev(int m, double[] x, double diffstep, out minlmstate state)
    {
        state = new minlmstate { m = m, x = (double[])x.Clone(), withjac = false };
    }

    /// <summary>m residuals of x.Length unknowns; the caller gives the Jacobian.</summary>
    public static void minlmcreatevj(int m, double[] x, out minlmstate state)
    {
        state = new minlmstate { m = m, x = (double[])x.Clone(), withjac = true };
    }

    /// <summary>Stopping conditions; a zero turns one off, maxits 0 leaves the number of iterations open.</summary>
    public static void minlmsetcond(minlmstate state, double epsg, double epsf, double epsx, int maxits)
    {
        state.epsg = epsg;
        state.epsf = epsf;
        state.epsx = epsx;
        state.maxits = maxits;
    }

    public static void minlmrestartfrom(minlmstate state, double[] x)
    {
        state.x = (double[])x.Clone();
    }

    public static void minlmoptimize(minlmstate state, ndimensional_fvec fvec, ndimensional_rep rep, object obj)
    {
        minlmoptimize(state, fvec, null, rep, obj);
    }

    public static void minlmoptimize(minlmstate state, ndimensional_fvec fvec, ndimensional_jac jac, ndimensional_rep rep, object obj)
    {
        int m = state.m, n = state.x.Length;
        Func<Vector<double>, Vector<double>, Vector<double>> model = (p, t) =>
        {
            var fi = new double[m];
            fvec(p.ToArray(), fi, obj);
            return Vector<double>.Build.Dense(fi);
        };
        // The solver fits the model to observed values: the residuals are fitted to zeros at m dummy points.
        var points = Vector<double>.Build.Dense(m, i => i);
        var zeros = Vector<double>.Build.Dense(m);
        IObjectiveModel objective;
        if (state.withjac && jac != null)
        {
            Func<Vector<double>, Vector<double>, Matrix<double>> derivatives = (p, t) =>
            {
                var fi = new double[m];
                var j = new double[m, n];
                jac(p.ToArray(), fi, j, obj);
                return Matrix<double>.Build.DenseOfArray(j);
            };
            objective = ObjectiveFunction.NonlinearModel(model, derivatives, points, zeros);
        }
        else
            objective = ObjectiveFunction.NonlinearModel(model, points, zeros);

        // A zero tolerance is off in ALGLIB; MathNet's own small defaults stand in for it.
        var solver = new LevenbergMarquardtMinimizer(
            gradientTolerance: state.epsg > 0 ? state.epsg : 1e-15,
            stepTolerance: state.epsx > 0 ? state.epsx : 1e-15,
            functionTolerance: state.epsf > 0 ? state.epsf : 1e-15,
            maximumIterations: state.maxits > 0 ? state.maxits : -1);
        var result = solver.FindMinimum(objective, Vector<double>.Build.Dense(state.x));

        state.x = result.MinimizingPoint.ToArray();
        var f = new double[m];
        fvec(state.x, f, obj);
        state.f = f.Sum(v => v * v);
        state.rep = new minlmreport { iterationscount = result.Iterations, terminationtype = TerminationType(result.ReasonForExit) };
        if (rep != null)
            rep(state.x, state.f, obj);
    }

    static int TerminationType(ExitCondition reason)
    {
        switch (reason)
        {
            case ExitCondition.LackOfProgress:
            case ExitCondition.Converged:
                return 1;
            case ExitCondition.RelativePoints:
                return 2;
            case ExitCondition.RelativeGradient:
            case ExitCondition.AbsoluteGradient:
                return 4;
            case ExitCondition.ExceedIterations:
                return 5;
            default:
                return -1;
        }
    }

    public static void minlmresults(minlmstate state, out double[] x, out minlmreport rep)
    {
        x = (double[])state.x.Clone();
        rep = state.rep;
    }

    /// <summary>
    /// k-means++ on the npoints rows of xy (nvars columns each), the best of restarts runs. c holds the
    /// centres in its columns, xyc[i] the cluster of point i; info is 1, or -1 for bad arguments.
    /// </summary>
    public static void kmeansgenerate(double[,] xy, int npoints, int nvars, int k, int restarts, out int info, out double[,] c, out int[] xyc)
    {
        c = new double[0, 0];
        xyc = new int[0];
        if (npoints < k || nvars < 1 || k < 1 || restarts < 1)
        {
            info = -1;
            return;
        }
        info = 1;
        var random = new Random(npoints * 31 + k);
        double best = double.MaxValue;
        for (int run = 0; run < restarts; run++)
        {
            var centres = new double[nvars, k];
            var cluster = new int[npoints];
            var d2 = new double[npoints];
            // k-means++ seeding: each next centre is a point picked with probability proportional to its squared
            // distance from the nearest centre so far.
            CopyRow(xy, random.Next(npoints), centres, 0, nvars);
            for (int j = 1; j < k; j++)
            {
                double sum = 0;
                for (int i = 0; i < npoints; i++)
                {
                    d2[i] = double.MaxValue;
                    for (int l = 0; l < j; l++)
                        d2[i] = Math.Min(d2[i], Dist2(xy, i, centres, l, nvars));
                    sum += d2[i];
                }
                int pick = random.Next(npoints);
                double r = random.NextDouble() * sum;
                for (int i = 0; i < npoints && sum > 0; i++)
                {
                    r -= d2[i];
                    if (r <= 0)
                    {
                        pick = i;
                        break;
                    }
                }
                CopyRow(xy, pick, centres, j, nvars);
            }
            // Lloyd's iterations: assign each point to its nearest centre, move each centre to its points' mean.
            bool changed = true;
            for (int iter = 0; changed; iter++)
            {
                changed = false;
                for (int i = 0; i < npoints; i++)
                {
                    int nearest = 0;
                    for (int l = 1; l < k; l++)
                        if (Dist2(xy, i, centres, l, nvars) < Dist2(xy, i, centres, nearest, nvars))
                            nearest = l;
                    if (iter == 0 || cluster[i] != nearest)
                        changed = true;
                    cluster[i] = nearest;
                }
                var counts = new int[k];
                var sums = new double[nvars, k];
                for (int i = 0; i < npoints; i++)
                {
                    counts[cluster[i]]++;
                    for (int v = 0; v < nvars; v++)
                        sums[v, cluster[i]] += xy[i, v];
                }
                for (int l = 0; l < k; l++)
                    if (counts[l] > 0)
                        for (int v = 0; v < nvars; v++)
                            centres[v, l] = sums[v, l] / counts[l];
            }
            double energy = 0;
            for (int i = 0; i < npoints; i++)
                energy += Dist2(xy, i, centres, cluster[i], nvars);
            if (energy < best)
            {
                best = energy;
                c = centres;
                xyc = cluster;
            }
        }
    }

    static void CopyRow(double[,] xy, int i, double[,] centres, int l, int nvars)
    {
        for (int v = 0; v < nvars; v++)
            centres[v, l] = xy[i, v];
    }

    static double Dist2(double[,] xy, int i, double[,] centres, int l, int nvars)
    {
        double d = 0;
        for (int v = 0; v < nvars; v++)
            d += (xy[i, v] - centres[v, l]) * (xy[i, v] - centres[v, l]);
        return d;
    }

    public class ap
    {
        /// <summary>The vector as {a,b,c}, each with dps decimals.</summary>
        public static string format(double[] a, int dps)
        {
            return "{" + string.Join(",", a.Select(v => v.ToString("F" + dps, CultureInfo.InvariantCulture))) + "}";
        }
    }
}
