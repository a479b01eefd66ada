/*
 * Estimates a 3D light position by fitting shadow polygons, cast from object heights, to outlines
 * drawn by the user. For each object i, polygon vertices 1 to 3 are recomputed from the light and
 * height hs[i]. Each outline point is matched to a fixed point on a polygon edge, given by an edge
 * index and parameter lambda that ComputeLambda chooses. Optimize runs ALGLIB's
 * Levenberg–Marquardt solver with function1_fvec and function1_jac from each candidate start,
 * alternating between re-matching and re-fitting, and returns the best end point. All three
 * methods rewrite the shared spolygons, so vertices always reflect the light position last passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyGeometry;

namespace melreBex
{
    public class LightPositionOptimizer
    {
        public const double OutWeight = 1;
        /// <summary>
        /// One array per start position, in the order tried, holding the start and every fitted
        /// position after it. Entries accumulate across Optimize calls because the list is never
        /// cleared.
        /// </summary>
        public MyGeometry.Vector3d[][] OptimizationProcessPositions
        {
            get
            {
                return optimizedpositions.ToArray();
            }
        }

        private Vector3d[] lps;
        private double[] hs;
        private double[][] weights;
        private double[][] lambdas;
        private int[][] lambdaindices;
        private MyGeometry.Vector2d[][] sprofiles;
        private MyGeometry.Vector2d[][] spolygons;
        private List<Vector3d[]> optimizedpositions = new List<Vector3d[]>();
        /// <summary>
        /// Maps a moved polygon vertex j (1 to 3) to the fixed vertex it is cast from: vertex 1
        /// from 0, 2 from 5 and 3 from 4. Entry 0 is never read, and polygons need at least six
        /// vertices.
        /// </summary>
        int[] spolyinds = new int[] { -1, 0, 5, 4 };

        /// <summary>
        /// Residual vector for the solver. xarr is (lx, ly, lz), and fi receives two weighted
        /// entries, x then y, per outline point, so its length must equal twice the total outline
        /// point count.
        /// </summary>
        public void function1_fvec(double[] xarr, double[] fi, object obj)
        {
            double lx = xarr[0];
            double ly = xarr[1];
            double lz = xarr[2];
            Vector2d lightpos = new Vector2d(lx, ly);
            double lh = lz;
            // update shadow points
            for (int i = 0; i < hs.Length; i++)
            {
                double h = hs[i];
                for (int j = 1; j <= 3; ++j)
                {
                    int indj = spolyinds[j];
                    Vector2d pp = spolygons[i][indj];
                    // Similar triangles: a point at height h above pp, lit from height lz, falls
                    // on the ground at pp + (pp − light)·h/(lz − h). With light (0,0) at height
                    // 10, pp = (2,0) and h = 5, this gives (4,0). lz must differ from every h.
                    spolygons[i][j] = (pp - lightpos) * h / (lh - h) + pp;
                }
            }
            // calculate
            int vecind = 0;
            for (int i = 0; i < hs.Length; i++)
            {
                for (int j = 0; j < sprofiles[i].Length; j++)
                {
                    Vector2d profpoint = sprofiles[i][j];
                    int firstind = lambdaindices[i][j];
                    // The edge wraps from the last vertex back to vertex 0.
                    int secondind = (firstind + 1) % spolygons[i].Length;
                    double lambda = lambdas[i][j];
                    Vector2d vert1 = spolygons[i][firstind];
                    Vector2d vert2 = spolygons[i][secondind];

                    //L2 norm
                    double difx = profpoint.x - ((1 - lambda) * vert1.x + lambda * vert2.x);
                    double dify = profpoint.y - ((1 - lambda) * vert1.y + lambda * vert2.y);
                    double weight = weights[i][j];
                    fi[vecind++] = difx * weight;
                    fi[vecind++] = dify * weight;
                }
            }
        }
        /// <summary>
        /// Same residuals as function1_fvec, plus their derivatives with respect to (lx, ly, lz).
        /// Only vertices 1 to 3 depend on the light, so an edge end outside that range contributes
        /// nothing. x residuals never depend on ly, and y residuals never depend on lx.
        /// </summary>
        public void function1_jac(double[] xarr, double[] fi, double[,] jac, object obj)
        {
            double lx = xarr[0];
            double ly = xarr[1];
            double lz = xarr[2];
            Vector2d lightpos = new Vector2d(lx, ly);
            double lh = lz;
            // update shadow points
            for (int i = 0; i < hs.Length; i++)
            {
                double h = hs[i];
                for (int j = 1; j <= 3; ++j)
                {
                    int indj = spolyinds[j];
                    Vector2d pp = spolygons[i][indj];
                    spolygons[i][j] = (pp - lightpos) * h / (lh - h) + pp;
                }
            }
            // calculate
            int vecind = 0;
            for (int i = 0; i < hs.Length; i++)
            {
                double h = hs[i];
                for (int j = 0; j < sprofiles[i].Length; j++)
                {
                    Vector2d profpoint = sprofiles[i][j];
                    int firstind = lambdaindices[i][j];
                    int secondind = (firstind + 1) % (spolygons[i].Length);
                    double lambda = lambdas[i][j];
                    Vector2d vert1 = spolygons[i][firstind];
                    Vector2d vert2 = spolygons[i][secondind];

                    double difx = profpoint.x - ((1 - lambda) * vert1.x + lambda * vert2.x);
                    double dify = profpoint.y - ((1 - lambda) * vert1.y + lambda * vert2.y);
                    double weight = weights[i][j];

                    fi[vecind] = difx * weight;
                    jac[vecind, 0] = 0; jac[vecind, 1] = 0; jac[vecind, 2] = 0;
                    if (firstind >= 1 && firstind <= 3)
                    {
                        int indj = spolyinds[firstind];
                        Vector2d pp = spolygons[i][indj];
                        // A moved vertex's x is ppx + (ppx − lx)·h/(lz − h), so its derivative by
                        // lx is −h/(lz − h). The residual subtracts (1 − lambda) times the vertex,
                        // giving (1 − lambda)·h/(lz − h), written here as −(1 − lambda)·h/(h −
                        // lz). The lz term follows the same way from −(ppx − lx)·h/(lz − h)².
                        jac[vecind, 0] += -(1 - lambda) * h / (h - lz) * weight;
                        jac[vecind, 2] += -(1 - lambda) * h * (lx - pp.x) / ((lz - h) * (lz - h)) * weight;
                    }
                    if (secondind >= 1 && secondind <= 3)
                    {

                        int indj = spolyinds[secondind];
                        Vector2d pp = spolygons[i][indj];
                        // The second edge end enters with weight lambda instead of 1 − lambda;
                        // both ends can add to the same entry.
                        jac[vecind, 0] += -lambda * h / (h - lz) * weight;
                        jac[vecind, 2] += -lambda * h * (lx - pp.x) / ((lz - h) * (lz - h)) * weight;
                    }
                    vecind++;
                    fi[vecind] = dify * weight;
                    jac[vecind, 0] = 0; jac[vecind, 1] = 0; jac[vecind, 2] = 0;
                    if (firstind >= 1 && firstind <= 3)
                    {
                        int indj = spolyinds[firstind];
                        Vector2d pp = spolygons[i][indj];
                        jac[vecind, 1] += -(1 - lambda) * h / (h - lz) * weight;
                        jac[vecind, 2] += -(1 - lambda) * h * (ly - pp.y) / ((lz - h) * (lz - h)) * weight;
                    }
                    if (secondind >= 1 && secondind <= 3)
                    {
                        int indj = spolyinds[secondind];
                        Vector2d pp = spolygons[i][indj];
                        jac[vecind, 1] += -lambda * h / (h - lz) * weight;
                        jac[vecind, 2] += -lambda * h * (ly - pp.y) / ((lz - h) * (lz - h)) * weight;
                    }  
                    vecind++;
                }
            }
        }

        /// <summary>
        /// Tries each position in data.lightpositions as a start; data.heights, shadowprofiles and
        /// shadowpolygons must index the same objects. Returns the end point with the lowest final
        /// sum of squares, or a default vector when there are no starts.
        /// </summary>
        public Vector3d Optimize(ShadowOptimizationData data)
        {
            hs = data.heights;
            lps = data.lightpositions;
            sprofiles = data.shadowprofiles;
            spolygons = data.shadowpolygons;
            double minfval = double.MaxValue;
            Vector3d minxin = new Vector3d();
            for (int lpid = 0; lpid < lps.Length; lpid++)
            {
                List<Vector3d> optimizationprocess = new List<Vector3d>();
                Vector3d initlightpos = lps[lpid];
                double[] xarr = new double[] { initlightpos.x, initlightpos.y, initlightpos.z };
                double epsg = 0.0000000001;
                double epsf = 0;
                double epsx = 0.0;
                int maxits = 0;
                // Must run before the solver, because it fills the lambdas, lambdaindices and
                // weights that the residuals read.
                double initdist = ComputeLambda(xarr);
                Program.OutputText(string.Format("{0}", initdist), true);
                alglib.minlmstate state;
                int numvectors = sprofiles.Sum(pts => pts.Length) * 2;
                double[] xarr2 = (double[])xarr.Clone();
                double[] beginfirvec = new double[numvectors]; function1_fvec(xarr2, beginfirvec, null);
                double beginf = beginfirvec.Sum(val => val * val);
                Program.OutputText(string.Format("{0}", beginf), true);
                Program.OutputText("", true);
                // 初值代入。
                optimizationprocess.Add(initlightpos);
                alglib.minlmcreatevj(numvectors, xarr, out state);
                // Only the gradient tolerance is nonzero; epsf, epsx and maxits are all 0.
                alglib.minlmsetcond(state, epsg, epsf, epsx, maxits);
                alglib.minlmoptimize(state, function1_fvec, function1_jac, null, null);
                alglib.minlmreport rep;                
                alglib.minlmresults(state, out xarr, out rep);
                 optimizationprocess.Add(new Vector3d(xarr[0], xarr[1], xarr[2]));
                int itercount = 0;
                double firvecdiff = 0;
                double prevfval = double.MinValue;
                double fval = double.MinValue;
                // Alternates matching and fitting: ComputeLambda re-picks each outline point's
                // nearest edge and lambda at the current light, then the solver restarts from
                // there. The loop stops once the sum of squares changes by at most 1e-20 between
                // rounds, or after 200 rounds.
                do
                {

                    double[] xstore = (double[])xarr.Clone();
                    double[] firstore = new double[numvectors];                
                    function1_fvec(xstore, firstore, null);
                    fval = firstore.Sum(val => val*val);
                    firvecdiff = prevfval == double.MinValue ? 100 : Math.Abs(fval - prevfval);
                    prevfval = fval;
                    itercount++;
                    var lambda = ComputeLambda(xarr);
                    alglib.minlmrestartfrom(state, xarr);
                    alglib.minlmoptimize(state, function1_fvec, function1_jac, null, null);
                    alglib.minlmresults(state, out xarr, out rep);
                    optimizationprocess.Add(new Vector3d(xarr[0], xarr[1], xarr[2]));
                    double[] firstore2 = new double[numvectors];
                    function1_fvec(xarr, firstore2, null);
                    fval = firstore2.Sum(val => val * val);
                    firvecdiff = prevfval == double.MinValue ? 100 : Math.Abs(fval - prevfval);
                    prevfval = fval;
                } while (firvecdiff > 0.00000000000000000001 && itercount < 200);
                double fvaltmp = fval;
                // Keeps the start whose final sum of squares is lowest.
                if (fvaltmp < minfval)
                {
                    minfval = fvaltmp;
                    minxin = new Vector3d(xarr[0], xarr[1], xarr[2]);
                }
                optimizedpositions.Add(optimizationprocess.ToArray());
            }
            return minxin;
        }
    
        /// <summary>
        /// Moves vertices 1 to 3 for the given light. For every outline point it then finds the
        /// nearest polygon boundary point, stores its edge index and parameter lambda, and returns
        /// the weighted sum of squared distances.
        /// </summary>
        private double ComputeLambda(double[] xarr)
        {
            double sumdist = 0;
            double lx = xarr[0];
            double ly = xarr[1];
            double lz = xarr[2];
            Vector2d lightpos = new Vector2d(lx, ly);
            double lh = lz;
            // update shadow points
            for (int i = 0; i < hs.Length; i++)
            {
                double h = hs[i];
                for (int j = 1; j <= 3; ++j)
                {
                    int indj = spolyinds[j];
                    Vector2d pp = spolygons[i][indj];
                    spolygons[i][j] = (pp - lightpos) * h / (lh - h) + pp;
                }
            }
            weights = new double[sprofiles.Length][];
            lambdas = new double[sprofiles.Length][];
            lambdaindices = new int[sprofiles.Length][];
            for (int i = 0; i < sprofiles.Length; i++)
            {         
                Vector2d[] profile = sprofiles[i];
                Vector2d[] shadowpoly = spolygons[i];

                weights[i] = new double[profile.Length];
                lambdas[i] = new double[profile.Length];
                lambdaindices[i] = new int[profile.Length];
                for (int j = 0; j < profile.Length; j++)
                {
                    Vector2d v = profile[j];
                    bool inside  = Shape2D.PointInPoly(v, shadowpoly);
                    weights[i][j] = inside ? OutWeight : OutWeight;
                    double dist = Shape2D.Point2PolyBoundaryDist(v, shadowpoly, out int lambindex, out double lambda);
                    sumdist += dist * dist * weights[i][j] * weights[i][j];
                    // Lambda is clamped just inside (0, 1), so a matched point never sits exactly
                    // on a vertex; 1.3 becomes 0.999999 and −0.2 becomes 0.000001.
                    if (lambda > 1) lambda = 0.999999; else if (lambda < 0) lambda = 0.000001;
                    lambdas[i][j] = lambda;
                    lambdaindices[i][j] = lambindex;
                }
            }
            return sumdist;
        }
    
    }
}
