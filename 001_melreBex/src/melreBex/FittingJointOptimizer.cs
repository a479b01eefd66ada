/*
 * Fits a pinhole camera, and optionally a 4x4 transform per point group, to matched 3D and 2D
 * points by Levenberg–Marquardt least squares using alglib. Init stores the 3D point groups, their
 * image points, the index-pair constraints and the start vector, and must run before either
 * optimize method. Each residual callback rebuilds K·[R|t] from x[0..8], may multiply it by the
 * matrix GetBoxParameterMat builds from a group's parameters, and writes one x and one y
 * reprojection error per point in list order. LMOptimize_Single drives function_single;
 * LMOptimize_Joint drives function_joint, which gives one group only two free parameters and
 * appends weighted constraint residuals.
 */
using System.Collections.Generic;

namespace melreBex
{
    public class FittingJointOptimizer
    {
        /// <summary>
        /// Number of residuals the solver expects; Init sets it to two per 3D point plus one per
        /// constraint pair.
        /// </summary>
        private int multivariate = 1;
        /// <summary>
        /// Start vector from Init: x[0] fills both diagonal entries of K, x[1..2] the principal
        /// point, x[3..5] the rotation angles, x[6..8] the translation, and any per-group
        /// parameters follow from x[9].
        /// </summary>
        private double[] initialx;

        /// <summary>
        /// Group k is matched element by element with imgpoints[k], so each image group needs at
        /// least as many entries as its 3D group.
        /// </summary>
        private List<List<MyGeometry.Vector3d>> spacepoints;
        private List<List<MyGeometry.Vector2d>> imgpoints;
        /// <summary>
        /// Each pair holds indices into the parameter vector x, with -1 marking an absent side;
        /// only function_joint turns them into residuals.
        /// </summary>
        private List<Pair<int, int>> semanticconstraints;

        /// <summary>
        /// A negative value negates the rotation's third column before projection.
        /// </summary>
        private int lefthand = 1;

        /// <summary>
        /// When true, function_single also applies six per-group parameters taken from x[9] onward.
        /// </summary>
        private bool optimizewithbox;

        /// <summary>
        /// Group whose transform has only two free parameters in function_joint; set by
        /// LMOptimize_Joint.
        /// </summary>
        private int initialindex = -1;
        /// <summary>
        /// Residual callback for LMOptimize_Single: projects every 3D point through K·[R|t],
        /// multiplied by the group's 4x4 matrix when optimizewithbox is set, and writes the
        /// image-space difference pair into funcs in group and point order.
        /// </summary>
        private void function_single(double[] x, double[] funcs, object obj)
        {
            MyGeometry.Matrix3d R = ImageManipulator.Angles2RotationRhs(x[3], x[4], x[5]);
            // Negating column 2 of R gives a matrix with determinant -1, so points are mirrored
            // along their local z axis before projection.
            if (lefthand < 0)
            {
                R[0, 2] = -R[0, 2];
                R[1, 2] = -R[1, 2];
                R[2, 2] = -R[2, 2];
            }

            // Intrinsic matrix with x[0] in both diagonal entries, (x[1], x[2]) as the principal
            // point and zero skew.
            var K = new Emgu.CV.Matrix<double>(3, 3);
            K.SetZero();
            K[0, 0] = K[1, 1] = x[0];
            K[2, 2] = 1;
            K[0, 2] = x[1];
            K[1, 2] = x[2];
            // 3x4 [R|t] with the translation x[6..8] in the last column.
            Emgu.CV.Matrix<double> RT = new Emgu.CV.Matrix<double>(3, 4);
            RT.SetZero();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    RT[i, j] = R[i, j];

            RT[0, 3] = x[6];
            RT[1, 3] = x[7];
            RT[2, 3] = x[8];

            // 3x4 projection shared by all groups; RTmat starts equal to it for the branch without
            // box parameters.
            var Xmat = K.Mul(RT);
            var RTmat = Xmat;

            if (optimizewithbox)
            {
                int n = 9;
                int k = 0;
                int index = 0;
                foreach (var sppts in spacepoints)
                {
                    // Each group consumes six consecutive parameters: group 0 uses x[9..14], group
                    // 1 uses x[15..20], so x needs 9 + 6·groups entries.
                    var FTMat = ImageManipulator.GetBoxParameterMat(new double[] { x[n], x[n + 1], x[n + 2], x[n + 3], x[n + 4], x[n + 5] });
                    n += 6;
                    Emgu.CV.Matrix<double> TmpMat = new Emgu.CV.Matrix<double>(4, 4);
                    for (int i = 0; i < 4; i++)
                        for (int j = 0; j < 4; j++)
                            TmpMat[i, j] = FTMat[i, j];

                    // Group-specific projection: the homogeneous point passes through the group
                    // matrix, then through the camera.
                    RTmat = Xmat.Mul(TmpMat);
                    var imgpts = imgpoints[k];
                    int id = 0;
                    foreach (var sppt in sppts)
                    {
                        // Homogeneous coordinate w = 1 so the translation columns take effect.
                        Emgu.CV.Matrix<double> spm = new Emgu.CV.Matrix<double>(new double[] { sppt.x, sppt.y, sppt.z, 1 });
                        var result = RTmat.Mul(spm);
                        MyGeometry.Vector3d re = new MyGeometry.Vector3d(result[0, 0], result[1, 0], result[2, 0]);
                        // Residual is the perspective-divided projection minus the observed pixel;
                        // e.g. result (200, 100, 2) against image point (99, 50) gives (1, 0).
                        funcs[index++] = (result[0, 0] / result[2, 0] - imgpts[id].x);
                        funcs[index++] = (result[1, 0] / result[2, 0] - imgpts[id].y);
                        id++;
                    }
                    k++;
                }
            }
            else
            {
                // Every group is projected by the same K·[R|t] here, so only x[0..8] are read.
                int k = 0;
                int index = 0;
                foreach (var sppts in spacepoints)
                {
                    var imgpts = imgpoints[k++];
                    int id = 0;
                    foreach (var sppt in sppts)
                    {
                        Emgu.CV.Matrix<double> spm = new Emgu.CV.Matrix<double>(new double[] { sppt.x, sppt.y, sppt.z, 1 });
                        var result = RTmat.Mul(spm);
                        MyGeometry.Vector3d re = new MyGeometry.Vector3d(result[0, 0], result[1, 0], result[2, 0]);
                        funcs[index++] = (result[0, 0] / result[2, 0] - imgpts[id].x);
                        funcs[index++] = (result[1, 0] / result[2, 0] - imgpts[id].y);
                        id++;
                    }
                }
            }
        }

        private void jacobi_single(double[] x, double[] funcvec, double[,] jac, object obj)
        {
        }

        /// <summary>
        /// Keeps the given lists and array by reference, so the callbacks see any later change the
        /// caller makes to them.
        /// </summary>
        public void Init(double[] initial, List<List<MyGeometry.Vector3d>> spacepts, List<List<MyGeometry.Vector2d>> imgpts, List<Pair<int, int>> semanticconstraints, int lefthanded, bool withbox)
        {
            int numpoints = 0;
            foreach (var item in spacepts)
            {
                numpoints += item.Count;
            }
            // Example: groups of 4 and 6 points with 2 constraint pairs give 10·2 + 2 = 22
            // residuals.
            multivariate = (numpoints) * 2 + semanticconstraints.Count;
            initialx = initial;
            this.spacepoints = spacepts;
            this.imgpoints = imgpts;
            this.semanticconstraints = semanticconstraints;
            this.lefthand = lefthanded;

            this.optimizewithbox = withbox;
        }

        /// <summary>
        /// Runs Levenberg–Marquardt over function_joint from initialx, with group initindex as the
        /// reduced group, and returns the solver's final vector.
        /// </summary>
        public double[] LMOptimize_Joint(int initindex)
        {
            this.initialindex = initindex;
            double[] x = initialx;
            double epsx = 0.0000000001;
            double epsf = 0;
            double epsg = 0;
            int maxits = 10000;
            alglib.minlmstate lmstate;
            // minlmcreatev makes alglib estimate the Jacobian by numerical differentiation with
            // step 0.0001; multivariate must equal the number of residuals the callback writes.
            alglib.minlmcreatev(multivariate, x, 0.0001, out lmstate);
            // Stops when a step falls below 1e-10 or after 10000 iterations; the zero function and
            // gradient tolerances turn those tests off.
            alglib.minlmsetcond(lmstate, epsx, epsf, epsg, maxits);
            alglib.ndimensional_fvec funcobj;
            funcobj = function_joint;

            alglib.minlmoptimize(lmstate, funcobj, null, null);
            alglib.minlmreport rep;
            alglib.minlmresults(lmstate, out x, out rep);
            return x;
        }
        /// <summary>
        /// Same solver setup as LMOptimize_Joint but driving function_single, so initialindex plays
        /// no part.
        /// </summary>
        public double[] LMOptimize_Single()
        {
            double[] x = initialx;
            double epsx = 0.0000000001;
            double epsf = 0;
            double epsg = 0;
            int maxits = 10000;
            alglib.minlmstate lmstate;
            alglib.minlmcreatev(multivariate, x, 0.0001, out lmstate);
            alglib.minlmsetcond(lmstate, epsx, epsf, epsg, maxits);
            alglib.ndimensional_fvec funcobj;
            funcobj = function_single;

            alglib.minlmoptimize(lmstate, funcobj, null, null);
            alglib.minlmreport rep;
            alglib.minlmresults(lmstate, out x, out rep);
            return x;
        }

        private void jacobi_joint(double[] x, double[] funcvec, double[,] jac, object obj)
        {
            function_joint(x, funcvec, obj);
        }

        /// <summary>
        /// Residual callback for LMOptimize_Joint: always applies a group matrix like the box
        /// branch of function_single, but the group at initialindex takes two parameters, and the
        /// constraint residuals follow the reprojection ones.
        /// </summary>
        private void function_joint(double[] x, double[] funcs, object obj)
        {
            //set projection matrix
            MyGeometry.Matrix3d R = ImageManipulator.Angles2RotationRhs(x[3], x[4], x[5]);
            if (lefthand < 0)
            {
                R[0, 2] = -R[0, 2];
                R[1, 2] = -R[1, 2];
                R[2, 2] = -R[2, 2];
            }

            var K = new Emgu.CV.Matrix<double>(3, 3);
            K.SetZero();
            K[0, 0] = K[1, 1] = x[0];
            K[2, 2] = 1;
            K[0, 2] = x[1];
            K[1, 2] = x[2];
            Emgu.CV.Matrix<double> RT = new Emgu.CV.Matrix<double>(3, 4);
            RT.SetZero();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    RT[i, j] = R[i, j];

            RT[0, 3] = x[6];
            RT[1, 3] = x[7];
            RT[2, 3] = x[8];

            var Xmat = K.Mul(RT);
            var RTmat = Xmat;

            int n = 9;
            int k = 0;
            int index = 0;
            foreach (var sppts in spacepoints)
            {
                MyGeometry.Matrix4d FTMat = null;
                // The reduced group fixes the first and fourth to sixth inputs at 0, 1, 0, 0 and
                // leaves only two free; with 3 groups and initialindex 0, x needs 9 + 2 + 6 + 6 =
                // 23 entries.
                if (k == initialindex)
                {
                    FTMat = ImageManipulator.GetBoxParameterMat(new double[] { 0, x[n], x[n + 1], 1.0, 0, 0 });
                    n += 2;
                }
                else
                {
                    FTMat = ImageManipulator.GetBoxParameterMat(new double[] { x[n], x[n + 1], x[n + 2], x[n + 3], x[n + 4], x[n + 5] });
                    n += 6;
                }

                Emgu.CV.Matrix<double> TmpMat = new Emgu.CV.Matrix<double>(4, 4);
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++)
                        TmpMat[i, j] = FTMat[i, j];

                RTmat = Xmat.Mul(TmpMat);
                var imgpts = imgpoints[k];
                int id = 0;
                foreach (var sppt in sppts)
                {
                    Emgu.CV.Matrix<double> spm = new Emgu.CV.Matrix<double>(new double[] { sppt.x, sppt.y, sppt.z, 1 });
                    var result = RTmat.Mul(spm);
                    MyGeometry.Vector3d re = new MyGeometry.Vector3d(result[0, 0], result[1, 0], result[2, 0]);
                    funcs[index++] = (result[0, 0] / result[2, 0] - imgpts[id].x);
                    funcs[index++] = (result[1, 0] / result[2, 0] - imgpts[id].y);
                    id++;
                }
                k++;
            }

            // the semantic constraints
            double weightsem = 10;
            // Each pair adds one residual weighted by 10: with one index set it pulls that
            // parameter toward 1, and with both set it pulls the two parameters toward equality.
            foreach (var pair in semanticconstraints)
            {
                int x_index = pair.Item1;
                int y_index = pair.Item2;
                if (x_index == -1 && y_index != -1)
                {
                    funcs[index] = weightsem * (1 - x[y_index]);
                }
                else if (y_index == -1 && x_index != -1)
                {
                    funcs[index] = weightsem * (1 - x[x_index]);
                }
                else if (x_index != -1 && y_index != -1)
                {
                    // Example: x[12] = 1.2 and x[18] = 1.0 give 10·0.2 = 2.
                    funcs[index] = weightsem * (x[x_index] - x[y_index]);
                }
                // The slot advances for every pair so the positions line up with the count set in
                // Init.
                index++;
            }
        }
    }
}
