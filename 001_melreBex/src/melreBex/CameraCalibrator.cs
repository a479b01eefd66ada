/*
 * Recovers a pinhole camera from three image vanishing points of orthogonal scene axes, then uses
 * it to map between image pixels and 3D points, with the ground taken as the plane z=0. Calibrate
 * sets camera_K and camera_R. A ComputeFullProjectionMatrix overload then fixes camera_t and fills
 * the cached KR, Kt, ground homography and projection scales that the back-projection methods
 * read. Read and UnpackCameraData restore only K, R and t, so ComputeParameters must run before
 * those cached values are used. Static helpers fit homographies and 3x4 projections and split a
 * projection into OpenGL matrices.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using MyCholmodSolver;
using Emgu.CV.CvEnum;

namespace melreBex
{

	/// <summary>
	/// Models the camera as x ~ K(R p + t) for a world point p. Every field is public and is filled
	/// by the methods below rather than by the constructor, so nothing is set until Calibrate, Read
	/// or UnpackCameraData runs.
	/// </summary>
	public  class CameraCalibrator
	{

		/// <summary>
		/// Intrinsic matrix: focal length at [0,0] and [1,1], principal point at [0,2] and [1,2],
		/// and 1 at [2,2].
		/// </summary>
		public Matrix3d camera_K;
		/// <summary>
		/// Rotation and translation that take world coordinates into camera coordinates.
		/// GetCameraPos inverts them to get the camera centre.
		/// </summary>
		public Matrix3d camera_R;
		public Vector3d camera_t;

		/// <summary>
		/// Cached K*R and K*t, which every projection and back-projection reads. Recompute them
		/// whenever K, R or t changes.
		/// </summary>
		public Matrix3d KR;
		public Vector3d Kt;
		/// <summary>
		/// Stored as the homogeneous image position of the world origin, with third coordinate 1.
		/// </summary>
		public Vector3d origin; // fixed point in world coordinate

		// vanishing points in image
		public double xprojectionscale;
		public double yprojectionscale;
		/// <summary>
		/// Each scale is a diagonal entry of VP⁻¹·KR divided by the depth factor of the origin.
		/// zprojectionscale enters the height formula in Compute3DCoordinate.
		/// </summary>
		public double zprojectionscale;
		/// <summary>
		/// Homogeneous, with third coordinate 1. They are set by Calibrate and recomputed from KR
		/// by ComputeParameters.
		/// </summary>
		public Vector3d xvanishingpoint;
		public Vector3d yvanishingpoint;
		public Vector3d zvanishingpoint;

		/// <summary>
		/// Third homogeneous coordinate given to both pixels in Compute3DCoordinate(Vector2d,
		/// Vector2d).
		/// </summary>
		public double whomogenous = 1.0;

		// camera data
		public Matrix3d homographymatrix;
		/// <summary>
		/// Only the branch of Calibrate where all three points are finite sets this. The other
		/// branches keep the principal point only in camera_K.
		/// </summary>
		public Vector2d principalpoint;

		public CameraCalibrator ()
		{ 
		}

		/// <summary>
		/// Calibrate
		/// </summary>
		/// <param name="vx">x-vanishing point in image</param>
		/// <param name="vy">y-vanishing point in image</param>
		/// <param name="vz">z-vanishing point in image</param>
		public bool Calibrate(Vector2d vx, Vector2d vy, Vector2d vz, double w, double h)
		{
			// A vanishing point with either coordinate beyond 50 times the larger image side
			// counts as far (chk true). For a 640x480 image the limit is 32000, so (40000, 100) is
			// far.
			double lmt = 50.0 * Math.Max(w, h);
			xvanishingpoint = new Vector3d(vx, 1);
			yvanishingpoint = new Vector3d(vy, 1);
			zvanishingpoint = new Vector3d(vz, 1);

			bool[] chk = new bool[3] { 
				(Math.Abs (vx.x) > lmt || Math.Abs (vx.y) > lmt),
				(Math.Abs (vy.x) > lmt || Math.Abs (vy.y) > lmt),
				(Math.Abs (vz.x) > lmt || Math.Abs (vz.y) > lmt)
			};

			// chkcount selects the method. With 0 far points the principal point is the
			// orthocentre; with 1 it lies on the line through the two finite points; with 2 the
			// focal length is fixed; with 3 calibration fails.
			int chkcount = 0;
			for (int i = 0; i < 3; i++)
				if (chk[i])
					chkcount = chkcount + 1;
			Program.OutputText("chkcount = " + chkcount, true);

			double f = 0;
			double cx = 0, cy = 0;

			// For orthogonal axes, each pair of vanishing points a, b satisfies (a−c)·(b−c) = −f²
			// for principal point c. Subtracting the pair equations removes |c|² and f², which
			// leaves two linear equations in c. Cramer's rule solves them below.
			if (chkcount == 0) { // all three VPs are near ?
				double x1 = vy.x + vx.x, y1 = vx.y + vy.y, xy1 = vy.x * vx.x + vx.y * vy.y;
				double x2 = vy.x + vz.x, y2 = vy.y + vz.y, xy2 = vy.x * vz.x + vy.y * vz.y;
				double x3 = vz.x + vx.x, y3 = vz.y + vx.y, xy3 = vz.x * vx.x + vz.y * vx.y;

				double x1_x2 = x1 - x2, y1_y2 = y1 - y2;
				double x1_x3 = x1 - x3, y1_y3 = y1 - y3;
				var xy1_xy2 = xy1 - xy2;
				var xy1_xy3 = xy1 - xy3;

				// det is zero when the three points are collinear, and cx and cy then become
				// infinite or NaN.
				var det = x1_x2 * y1_y3 - y1_y2 * x1_x3;
				cx = (y1_y3 * xy1_xy2 - y1_y2 * xy1_xy3) / det;
				cy = (x1_x2 * xy1_xy3 - x1_x3 * xy1_xy2) / det;

				// f² comes from the (vx, vy) pair equation rearranged as c·(vx+vy) − vx·vy − |c|².
				var f2sq = x1 * cx + y1 * cy - xy1 - cx * cx - cy * cy;
				if (f2sq < 0) {
						Program.OutputText ("Calibration failed: focal length negative!!", true);
						return false;
				}
				
				f = Math.Sqrt (f2sq);

				// V3 is the intersection of two altitudes of the triangle. V3, together with
				// focal2 from the (vz, vx) pair, is what goes into camera_K. cx, cy and f feed
				// only the failure test and the divisions below.
				Vector2d V3 = ComputeTrianglePendicularFoot (vx, vy, vz);
				Vector2d V3_H = vz - V3;
				Vector2d V3_C = vx - V3;
				var focalsq2 = -V3_H.Dot(V3_C);
				var focal2 = Math.Sqrt(focalsq2);

				camera_K = new Matrix3d();
				camera_K[0, 0] = camera_K[1, 1] = focal2;
				camera_K[2, 2] = 1.0;
				camera_K[0, 2] = V3.x;
				camera_K[1, 2] = V3.y;

				principalpoint = V3;

				// A is twice the area of the whole triangle. B, C and D are twice the areas of the
				// triangles V3 forms with two vertices, and r1..r3 are their ratios to A.
				var A = new Vector3d (vx - vz, 0).Cross (new Vector3d (vy - vz, 0)).Length ();
				var B = new Vector3d (vy - V3, 0).Cross (new Vector3d (vz - V3, 0)).Length ();
				var C = new Vector3d (vx - V3, 0).Cross (new Vector3d (vz - V3, 0)).Length ();
				var D = new Vector3d(vx - V3, 0).Cross(new Vector3d (vy - V3, 0)).Length();
				Vector3d v1, v2, v3;
				var r2 = B / A;
				var r1 = C / A;
				var r3 = D / A; 

				// Each column is the ray toward a vanishing point: its offset from V3 divided by
				// f, with 1 appended.
				v1 = new Vector3d((vx - V3) / f, 1)* r2;
				v2 = new Vector3d((vy - V3) / f, 1) * r1;
				v3 = new Vector3d((vz - V3) / f, 1) * r3;

				v1 = v1.Normalize();
				v2 = v2.Normalize();
				v3 = v3.Normalize();
				// Re-orthogonalise. v3 becomes the unit v1×v2, flipped if it points against the
				// measured v3. v2 then becomes the unit v3×v1, flipped the same way. v1 stays
				// fixed, and the three columns come out mutually orthogonal.
				var t1 = v1.Cross(v2);
				Vector3d u1 = t1.Normalize();

				if (u1.Dot(v3) < 0)
				{
					var t1T = new Vector3d();
					t1T -= u1;
					v3 = t1T.Normalize();
				}
				else
					v3 = u1;

				var t2 = v3.Cross(v1);

				Vector3d u2 = t2.Normalize();
				if (u2.Dot(v2) < 0)
				{
					var t2T = new Vector3d();
					t2T -= u2;
					v2 = t2T.Normalize();
				}
				else
					v2 = u2;

				// Logs the sum of the pairwise dot products, which is near 0 when the columns are
				// orthogonal.
				var ndn11 = v1.Dot(v2);
				var ndn12 = v1.Dot(v3);
				var ndn21 = v2.Dot(v3);
				var ndn23 = ndn11 + ndn12 + ndn21;
				Program.OutputText("rotational " + ndn23, true);

				camera_R = new Matrix3d(v1, v2, v3);

			}
			else if (chkcount == 1) { //  0 ~ 2 apexes are not vanish
				// pp1 and pp2 are the two finite points. They default to vx and vy (vz far),
				// become vy and vz if vx is far, and vx and vz if vy is far.
				Vector2d pp1 = vx, pp2 = vy;
				if (chk [0]) {
					pp1 = vy;
					pp2 = vz;
				} else if (chk [1]) {
					pp1 = vx;
					pp2 = vz;
				}
					
				// we can compute the principal point lying on the line passing through pp1 and pp2
				var t = ((w / 2 - pp1.x) * (pp2.x - pp1.x) + (h / 2 - pp1.y) * (pp2.y - pp1.y)) / (Math.Pow(pp2.x - pp1.x, 2) + Math.Pow(pp2.y - pp1.y, 2));
				cx = pp1.x + t * (pp2.x - pp1.x);
				cy = pp1.y + t * (pp2.y - pp1.y);
				// This equals −(pp1−c)·(pp2−c). In the example above: −((−320)(320)) = 102400, so
				// f = 320.
				var f2sq = cx * (pp1.x + pp2.x) + cy * (pp2.y + pp1.y) - (pp1.x * pp2.x + pp2.y * pp1.y + cx * cx + cy * cy);
				if (f2sq < 0) {
						Program.OutputText ("Calibration failed: focal length negative!!", true);
						return false;
				}
				f = Math.Sqrt (f2sq);
			}
			// The first and third rotation columns always come from vx and vz, whichever point was
			// far. For a far point, K⁻¹ and Normalize still yield a finite direction.
			if (chkcount == 1) {  
				camera_K = new Matrix3d ();
				camera_K [0, 0] = camera_K [1, 1] = f;
				camera_K [2, 2] = 1.0;
				camera_K [0, 2] = cx;
				camera_K [1, 2] = cy;

				Matrix3d Kinv = camera_K.Inverse ();
				Vector3d v1 = Kinv * (new Vector3d(vx, 1.0));
				v1 = v1.Normalize();
				Vector3d temp = Kinv * (new Vector3d(vz, 1.0));
				Vector3d v3 = temp.Normalize();
				// Only the second column is built orthogonal to the others. v1 and v3 keep their
				// measured directions.
				Vector3d t = v3.Cross (v1);
 
				Vector3d v2 = t.Normalize();

				camera_R = new Matrix3d (v1, v2, v3);
			}
			else if (chkcount == 2) {
				// The image centre here is a default that the finite vanishing point overwrites
				// below.
				cx = w / 2;
				cy = h / 2;

				Vector3d v1 = new Vector3d(), v2 = new Vector3d(), v3 = new Vector3d();
				Vector3d temp;
				if (chk [0]) {
					// A far vanishing point supplies only a direction: its image coordinates with
					// z = 0, normalised.
					temp = new Vector3d(vx, 0);
					v1 = temp.Normalize();
				}
				if (chk [1]) {
					temp = new Vector3d(vy, 0);
					v2 = temp.Normalize ();
					// The sign flip makes v2.y non-positive. If v2.y is exactly 0, Math.Sign
					// returns 0 and v2 becomes the zero vector.
					v2 = v2 * -Math.Sign (v2.y);
				}
				if (chk [2]) {
					temp = new Vector3d(vz, 0);
					v3 = temp.Normalize ();
				}

				// Exactly two flags are true here, so the final else covers vx and vz. The finite
				// point becomes the principal point, and the missing axis is the cross product of
				// the other two.
				if (chk [0] && chk [1]) {
					cx = vz.x;
					cy = vz.y;
					v3 = v1.Cross (v2);
				} else if (chk [1] && chk [2]) {
					cx = vx.x;
					cy = vx.y;
					v1 = v2.Cross (v3);
				} else {
					cx = vy.x;
					cy = vy.y;
					v2 = v3.Cross (v1);
				}

				// The first column is negated. f is a fixed 500 in this branch and is not derived
				// from the points.
				camera_R = new Matrix3d(new Vector3d() - v1, v2, v3);
				f = 500;
				camera_K = new Matrix3d ();
				camera_K [0, 0] = camera_K [1, 1] = f;
				camera_K [2, 2] = 1.0;
				camera_K [0, 2] = cx;
				camera_K [1, 2] = cy;
			}
			else if (chkcount == 3) {
				Program.OutputText ("Calibration failed: all vanishing points far away!!", true);
				return false;
			}

			// chkcount 0, 1 and 2 all reach this point and return true.
			Program.OutputText ("principal point = (" + camera_K [0, 2] + "," + camera_K [1, 2] + ")", true);
			return true;
		}
		
		/// <summary>
		/// Needs camera_K, camera_R and the vanishing points from Calibrate. It fixes camera_t from
		/// the camera's height above the plane z=0 and the pixel where the world origin appears.
		/// </summary>
		public void ComputeFullProjectionMatrix(double cameraheight, Vector2d originimgpos)
		{
			//adding a scaling factor
			//due to cameraheight known
			var h = camera_R.Transpose() * camera_R;
			double diff = Math.Abs(h.Det() - 1);
			Program.OutputText("--- camera R accuracy = " + diff, true);

			Vector3d ogpos = new Vector3d(originimgpos, 1);
			Matrix3d K_i = camera_K.Inverse();
			var r = camera_R.Transpose() * (K_i * ogpos);
			// r is the origin's viewing ray in world axes. Scaling it by λ = −height/r.z puts the
			// camera centre, −Rᵀt = −λr, at z = height. For example, height 1.6 and r.z = −0.4
			// give λ = 4.
			var lambda = -cameraheight / r.z;
			camera_t = K_i * ogpos * lambda;

			origin = ogpos;

			// A ground point (X,Y,0) projects to X·KR column 0 + Y·KR column 1 + Kt. So pmatrix is
			// the ground-to-image homography, and its inverse maps pixels to ground (X,Y) up to
			// scale.
			KR = camera_K * camera_R;
			Kt = camera_K * camera_t;

			Vector3d xv = new Vector3d(KR[0, 0], KR[1, 0], KR[2, 0]);
			Vector3d yv = new Vector3d(KR[0, 1], KR[1, 1], KR[2, 1]);
			Matrix3d pmatrix = new Matrix3d(xv,yv,Kt);
			homographymatrix = pmatrix.Inverse();

			// If each KR column is a multiple of its vanishing point, VP⁻¹·KR is diagonal with
			// those multiples. Dividing by λ makes the scales relative to the origin's depth.
			Matrix3d VP = new Matrix3d(xvanishingpoint,yvanishingpoint,zvanishingpoint);
			Matrix3d eigenmatrix = VP.Inverse()*KR;
			xprojectionscale = eigenmatrix[0,0]/lambda;
			yprojectionscale = eigenmatrix[1,1]/lambda;
			zprojectionscale = eigenmatrix[2,2]/lambda;
		}
		
		/// <summary>
		/// Gives the same outputs as the overload above. The scale here comes from two pixels p and
		/// q on one vertical with known heights, instead of from the camera height.
		/// </summary>
		public void ComputeFullProjectionMatrix(Vector2d originimgpos, Vector2d p, double height_p, Vector2d q, double height_q)
		{
			var h = camera_R.Transpose() * camera_R;
			double diff = Math.Abs(h.Det() - 1);
			Program.OutputText("--- camera R accuracy = " + diff, true);

			KR = camera_K * camera_R;

			//compute scale factor
			double[] ff = new double[3] { KR[0, 2], KR[1, 2], KR[2, 2] };

			// ff is the third column of KR, the image of the vertical direction. M holds p and q
			// as homogeneous vectors, and (MᵀM)⁻¹Mᵀff gives the least-squares r with ff ≈ r[0]·p +
			// r[1]·q.
			MatrixNd M = new MatrixNd(new Vector3d[] { new Vector3d(p, 1), new Vector3d(q, 1)});
			MatrixNd MtM = M.Transpose().Mul(M);
			Matrix2d kk = MtM.ToMatrix2D();
			var kk_inv = kk.Inverse();
			MatrixNd alt_x1x2 = new MatrixNd(2, 2);
			// The entries of the 2x2 inverse are copied into a MatrixNd so it can be chained with
			// Mul and Multiply.
			alt_x1x2[0, 0] = kk_inv.A;
			alt_x1x2[1, 0] = kk_inv.C;
			alt_x1x2[0, 1] = kk_inv.B;
			alt_x1x2[1, 1] = kk_inv.D;

			double[] r = new double[2];  
			alt_x1x2.Mul(M.Transpose()).Multiply(ff, r);
			// p and q lie on one vertical, so q's depth is r[1] times the height between them
			double scale = r[1] * (height_q - height_p);

			// q taken down its height along the vertical: the ground point under it
			Vector3d sp = new Vector3d(q, 1) * scale - new Vector3d(ff[0], ff[1], ff[2]) * height_q;

			Vector3d xv = new Vector3d(KR[0, 0], KR[1, 0], KR[2, 0]);
			Vector3d yv = new Vector3d(KR[0, 1], KR[1, 1], KR[2, 1]);


			// Solves [xv yv ogpos]·(X, Y, λ) = sp. The third component is how far along the origin
			// pixel's ray the world origin lies for the ground point under q to match, so Kt ends
			// up equal to λ·ogpos.
			Vector3d ogpos = new Vector3d(originimgpos, 1);
			Matrix3d forcameramccom = new Matrix3d(xv, yv, ogpos);
			Vector3d inforcameramccom = forcameramccom.Inverse() * sp;
			var lambda = inforcameramccom[2];

			Matrix3d K_i = camera_K.Inverse();
			 camera_t = K_i * ogpos * lambda;

			origin = ogpos;

			Kt = camera_K * camera_t;

			Matrix3d pmatrix = new Matrix3d(xv, yv, Kt);
			homographymatrix = pmatrix.Inverse();
			
			Matrix3d VP = new Matrix3d(xvanishingpoint, yvanishingpoint, zvanishingpoint);
			Matrix3d eigenmatrix = VP.Inverse()*KR;

			xprojectionscale = eigenmatrix[0, 0] / lambda;
			yprojectionscale = eigenmatrix[1, 1] / lambda;
			zprojectionscale = eigenmatrix[2, 2] / lambda;
		}
		
		/// <summary>
		/// Rebuilds every cached value from camera_K, camera_R and camera_t alone. KR and Kt are
		/// set first because ComputePointImgPos reads them.
		/// </summary>
		public void ComputeParameters ()
		{
			KR = camera_K * camera_R;
			Kt = camera_K * camera_t;

			origin = new Vector3d(ComputePointImgPos(new Vector3d(0, 0, 0)), 1);

			// Kt is parallel to the homogeneous origin, so this ratio is the origin's depth factor
			// and plays λ's role. For example, Kt=(20,10,2) gives origin=(10,5,1) and
			// scale=(200+50+2)/126=2.
			var scale = Kt.Dot(origin) / origin.SquareLength();

			Vector3d xv = new Vector3d(KR[0, 0], KR[1, 0], KR[2, 0]);
			Vector3d yv = new Vector3d(KR[0, 1], KR[1, 1], KR[2, 1]);
			Matrix3d pmatrix = new Matrix3d(xv, yv, Kt);
			homographymatrix = pmatrix.Inverse();

			Vector2d VPX, VPY, VPZ;

			// Each vanishing point is the image of a world axis direction: KR times a unit axis
			// vector, dehomogenised.
			var xpt = KR * new Vector3d(1, 0, 0);
			VPX = xpt.HomogenousNormalize().ToVector2d();
			
			var ypt = KR * new Vector3d(0, 1, 0);
			VPY = ypt.HomogenousNormalize().ToVector2d();

			var zpt = KR * new Vector3d(0, 0, 1);
			VPZ = zpt.HomogenousNormalize().ToVector2d();

			xvanishingpoint = new Vector3d(VPX, 1);
			yvanishingpoint = new Vector3d(VPY, 1.0);
			zvanishingpoint = new Vector3d(VPZ, 1.0);

			Matrix3d VP = new Matrix3d(xvanishingpoint, yvanishingpoint, zvanishingpoint);
			Matrix3d eigenmatrix = VP.Inverse() * KR;

			xprojectionscale = eigenmatrix[0, 0] / scale;
			yprojectionscale = eigenmatrix[1, 1] / scale;
			zprojectionscale = eigenmatrix[2, 2] / scale;
		}

		/// <summary>
		/// Splits [KR|Kt] with arParamDecompMat into an intrinsic part and a rigid part, then
		/// builds the OpenGL projection and model-view matrices from them.
		/// </summary>
		public void GetGLMatrices(out double[] glprojmatrix, out double[] glmodelviewmatrix, double w, double h, double znear, double zfar)
		{
			double[,] trans = new double[3, 4];
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					trans[i, j] = this.KR[i, j];
				}
			}
			trans[0, 3] = this.Kt[0];
			trans[1, 3] = this.Kt[1];
			trans[2, 3] = this.Kt[2];

			Matrix3d T = new Matrix3d();
			// T ends up as diag(1, −1, −1).
			T[0, 0] = T[1, 1] = T[2, 2] = -1; //180 degree rotation(using OpenGL matrix computation)
			T[0, 0] = 1;

			double[,] cpara = new double[3,4];
			double[,] trans2 = new double[3, 4];
			if (arParamDecompMat(trans, cpara, trans2) < 0)
			{
				throw new System.Exception();
			}

			// model-view matrix
			Matrix3d rot = new Matrix3d();
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					rot[i, j] = trans2[i, j];
				}
			}
			Matrix3d Trot = T * rot;
			Matrix4d modelview = new Matrix4d(Trot);
			modelview[0, 3] = trans2[0, 3];
			modelview[1, 3] = trans2[1, 3];
			modelview[2, 3] = trans2[2, 3];
			// Negating the y and z translation applies T's axis flips to the translation, as T*rot
			// does to the rotation.
			modelview[1, 3] = modelview[1, 3] * -1;
			modelview[2, 3] = modelview[2, 3] * -1;
			modelview[3, 3] = 1;
			// Transposed before flattening for OpenGL. glprojmatrix below is handled the same way.
			glmodelviewmatrix = modelview.Transpose().ToArray();

			// projection matrix
			Matrix4d ortho = new Matrix4d();
			// ortho maps pixels to [−1, 1]: x → 2x/w − 1 and y → 1 − 2y/h, with clip w taken from
			// the intrinsic third row. For example, x=0 gives −1 and x=w gives 1.
			ortho[0, 0] = 2.0 / w;
			ortho[0, 2] = -1;
			ortho[1, 1] = -2.0 / h;
			ortho[1, 2] = 1;
			ortho[3, 2] = 1;

			Matrix3d intrinsic = new Matrix3d();
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					// Division by cpara[2,2] makes intrinsic[2,2] equal to 1.
					intrinsic[i, j] = cpara[i, j] / cpara[2, 2];
				}
			}
			Matrix3d intrinsicT = intrinsic * T;
			Matrix4d proj = ortho * new Matrix4d(intrinsicT);
			// Row 2 is replaced by the perspective depth mapping, which sends znear and zfar to
			// the ends of the depth range.
			proj[2, 2] = -(zfar + znear) / (zfar - znear);
			proj[2, 3] = -(2.0 * zfar * znear) / (zfar - znear);
			glprojmatrix = proj.Transpose().ToArray();
		}

		public Vector2d[] GetVPs()
		{
			return new Vector2d[3] { xvanishingpoint.ToVector2d(), yvanishingpoint.ToVector2d(), zvanishingpoint.ToVector2d() };
		}

		/// <summary>
		/// Gives a point's 3D position from the pixel of its top (impos) and of its foot on the
		/// ground (groundrefpos). x and y come from the ground homography. z = −s(o·l)|b×t| /
		/// (αz(b·l)|v×t|), where l = vx×vy, b is the foot, t the top, v the z vanishing point and o
		/// the origin pixel.
		/// </summary>
		public Vector3d Compute3DCoordinate (Vector2d impos, Vector2d groundrefpos)
		{
			Vector3d homax = xvanishingpoint.Cross(yvanishingpoint);
			Vector3d imposvec = new Vector3d(impos, whomogenous);
			Vector3d origpos = new Vector3d(groundrefpos, whomogenous);
			Vector3d ogposvec = new Vector3d(groundrefpos, whomogenous);
			Vector3d zv = zvanishingpoint;

			Vector3d tmppt = homographymatrix * ogposvec;
			tmppt.HomogenousNormalize();
			//obtain ratio parameter
			var lambdatmp1 = origpos.Cross(imposvec);
			var lambdatmp2 = zv.Cross(imposvec);
			// s is −1 when b×t and v×t point opposite ways, which flips the sign of the height.
			var lts = lambdatmp1.Dot(lambdatmp2) < 0 ? -1 : 1;
			tmppt.z = -lts*origin.Dot(homax)*Math.Abs(lambdatmp1.Length())/(zprojectionscale*origpos.Dot(homax)*Math.Abs(lambdatmp2.Length()));

			return tmppt;
		}

		/// <summary>
		/// The plane z=height maps to the image by a homography. It is fitted from the images of
		/// the four unit-square corners at that height, with image points passed as the source, so
		/// it maps pixels to world x,y.
		/// </summary>
		public Vector3d Compute3DCoordinate(Vector2d impos, double height)
		{
			var v00 = new Vector2d(0, 0);
			var v10 = new Vector2d(1, 0);
			var v11 = new Vector2d(1, 1);
			var v01 = new Vector2d(0, 1);

			Vector2d[] srcpt = new Vector2d[4] { v00, v10, v11, v01 };
			Vector2d[] refpts = new Vector2d[4]
			{
				ComputePointImgPos(new Vector3d(srcpt[0], height)),
				ComputePointImgPos(new Vector3d(srcpt[1], height)),
				ComputePointImgPos(new Vector3d(srcpt[2], height)),
				ComputePointImgPos(new Vector3d(srcpt[3], height))
			};
			var hmtx = ComputeHomographyMatrix(refpts, srcpt);

			Vector3d tmp = hmtx * new Vector3d(impos, 1);
			tmp.HomogenousNormalize();
			tmp.z = height;

			return tmp;
		}

		/// <summary>
		/// Same as the single-point overload, with one fitted homography shared by all points.
		/// Results keep the list order.
		/// </summary>
		public Vector3d[] Compute3DCoordinate(List<Point2> impos, double height)
		{
			Vector2d[] srcpt = new Vector2d[4] { new Vector2d(0, 0), new Vector2d(1, 0), new Vector2d(1, 1), new Vector2d(0, 1) };
			Vector2d[] refpts = new Vector2d[4]
			{
				ComputePointImgPos(new Vector3d(srcpt[0], height)),
				ComputePointImgPos(new Vector3d(srcpt[1], height)),
				ComputePointImgPos(new Vector3d(srcpt[2], height)),
				ComputePointImgPos(new Vector3d(srcpt[3], height))
			};
			var hmtx = ComputeHomographyMatrix(refpts, srcpt);

			Vector3d[] result = new Vector3d[impos.Count];
			int idx = 0;
			foreach (Point2 pt in impos)
			{
				Vector3d tmp = hmtx * new Vector3d(pt.pos, 1);
				tmp.HomogenousNormalize();
				tmp.z = height;
				result[idx++] = tmp;
			}
			return result;
		}

		/// <summary>
		/// Requires homographymatrix from ComputeFullProjectionMatrix or ComputeParameters.
		/// </summary>
		public Vector3d ComputePointGround3dPos (Vector2d imgpos)
		{
			Vector3d result = homographymatrix * new Vector3d(imgpos, 1);
			result.HomogenousNormalize();
			result.z = 0;
			return result;
		}

		/// <summary>
		/// Integer-pixel overload; each Point is converted and back-projected in turn.
		/// </summary>
		public Vector3d[] ComputePointGround3dPos (Point[] points)
		{			
			Vector3d[] result = new Vector3d[points.Length];
			for (int i=0; i<points.Length; i++) {
				Point pt = points [i];
				result [i] = ComputePointGround3dPos(new Vector2d(pt.X, pt.Y));
			}
			return result;
		}

		// get point position in image given its position on the ground plane
		public Vector2d ComputePointImgPos(Vector3d p)
		{
			// Accepts any world point, not only ground points. The result is K(Rp+t) divided by
			// its third component.
			Vector3d x = KR * p + Kt;
			x.HomogenousNormalize ();
			return x.ToVector2d ();
		}

		public Vector3d GetCameraPos()
		{
			// Camera centre in world coordinates, −R⁻¹t.
			return new Vector3d()-camera_R.Inverse() * camera_t;
	}

		// save camera data
		public void Save(StreamWriter sw)
		{
			// Writes three lines: 9 K entries row by row, then 9 R entries, then 3 t entries. The
			// first two lines end with a trailing space.
			for (int i=0; i<3; i++)
			{
				for (int k=0; k<3; k++)  sw.Write (camera_K[i,k] + " ");
			}
			sw.Write("\n");
			for (int i=0; i<3; i++)
			{
				for (int k=0; k<3; k++)  sw.Write (camera_R[i,k] + " ");
			}
			sw.Write("\n");
			sw.WriteLine(camera_t.x + " " + camera_t.y + " " + camera_t.z);
		}
		
		/// <summary>
		/// Parses the layout that Save writes. Afterwards, ComputeParameters must run before the
		/// cached values are used.
		/// </summary>
		public void Read(StreamReader sr)
		{
			camera_K = new Matrix3d ();
			camera_R = new Matrix3d ();
			camera_t = new Vector3d (); 

			char[] delim = { ' ', '\t' };
			string line = "";
			// Each pass reads three lines, so with more data the last triple wins. A trailing
			// space gives an empty last token, which is never read because only the first 9 tokens
			// are parsed.
			while (sr.Peek () > -1) {			// K
				line = sr.ReadLine ();
				string[] tok = line.Split (delim);
				for (int i=0; i<3; i++)
					for (int k=0; k<3; k++)
						camera_K [i, k] = double.Parse (tok [i * 3 + k]);
				// R
				line = sr.ReadLine ();
				tok = line.Split (delim);
				for (int i=0; i<3; i++)
					for (int k=0; k<3; k++)
						camera_R [i, k] = double.Parse (tok [i * 3 + k]);
				// t
				line = sr.ReadLine ();
				tok = line.Split (delim);
				for (int i=0; i<3; i++)
					camera_t [i] = double.Parse (tok [i]);
			}
		}

		// save camera data in binary
		public void PackCameraData(BinaryWriter bw)
		{
			// Layout: an int32 byte count of 168 (21 doubles × 8), then K row by row, then R, then
			// t.
			var barr = new System.Collections.Generic.List<byte> ();
			for (int i=0; i<3; i++)
			{
				for (int k=0; k<3; k++)  barr.AddRange (BitConverter.GetBytes(camera_K [i, k]));
			}
			for (int i=0; i<3; i++)
			{
				for (int k=0; k<3; k++)  barr.AddRange (BitConverter.GetBytes (camera_R [i, k]));
			}
			barr.AddRange(BitConverter.GetBytes(camera_t.x));
			barr.AddRange(BitConverter.GetBytes(camera_t.y));
			barr.AddRange(BitConverter.GetBytes(camera_t.z));

			var barrBytes = barr.ToArray ();
			int bsize = barrBytes.Length;
			bw.Write (BitConverter.GetBytes (bsize));
			bw.Write (barrBytes);

			Program.OutputText ("Packing camera data succeeded ...", true);
		}

		public void UnpackCameraData(BinaryReader br)
		{
			// The length prefix is read and then not used. The fixed 21 doubles follow in Pack
			// order.
			int bsize = br.ReadInt32 ();
			camera_K = new Matrix3d ();
			camera_R = new Matrix3d ();
			camera_t = new Vector3d (); 
			for (int i=0; i<3; i++) {
				for (int k=0; k<3; k++)  camera_K [i, k] = br.ReadDouble ();
			}
			for (int i=0; i<3; i++) {
				for (int k=0; k<3; k++)  camera_R [i, k] = br.ReadDouble ();
			}
			for (int i=0; i<3; i++) camera_t [i] = br.ReadDouble ();
		
			Program.OutputText ("Unpacking camera data succeeded ...", true);
		}


		/// Static methods
		/// 

		public static void argConvGLcpara2(double[,] cparam, int width, int height, double gnear, double gfar, double[] m )
		{
			// Turns a 3x4 projection into m, a 16-entry column-major OpenGL matrix: entry i + 4j
			// is row i, column j. It combines the clip matrix q with the rigid part from the
			// decomposition.
			double[,] icpara = new double[3, 4];
			double[,] trans = new double[3, 4];
			double[,] p = new double[3, 3], q = new double[4, 4];
			int i, j;

			if (arParamDecompMat(cparam, icpara, trans) < 0)
			{
				throw new System.Exception();
			}

			for (i = 0; i < 3; i++)
			{
				for (j = 0; j < 3; j++)
				{
					p[i, j] = icpara[i, j] / icpara[2, 2];
				}
			}
			// q maps pixel x to 2x/width − 1 using the normalised intrinsics. For example, a
			// principal point at width/2 gives q[0,2] = 0.
			q[0, 0] = (2.0 * p[0, 0] / width);
			q[0, 1] = (2.0 * p[0, 1] / width);
			q[0, 2] = ((2.0 * p[0, 2] / width) - 1.0);
			q[0, 3] = 0.0;

			q[1, 0] = 0.0;
			q[1, 1] = (2.0 * p[1, 1] / height);
			q[1, 2] = ((2.0 * p[1, 2] / height) - 1.0);
			q[1, 3] = 0.0;

			q[2, 0] = 0.0;
			q[2, 1] = 0.0;
			q[2, 2] = (gfar + gnear) / (gfar - gnear);
			q[2, 3] = -2.0 * gfar * gnear / (gfar - gnear);

			q[3, 0] = 0.0;
			q[3, 1] = 0.0;
			q[3, 2] = 1.0;
			q[3, 3] = 0.0;

			for (i = 0; i < 4; i++)
			{ // Row.
				for (j = 0; j < 3; j++)
				{ // Column.
					m[i + j * 4] = q[i, 0] * trans[0, j]
					+ q[i, 1] * trans[1, j] + q[i, 2] * trans[2, j];
				}
				// The fourth column adds q[i,3] because the rigid part's implied bottom row is
				// (0,0,0,1).
				m[i + 12] = q[i, 0] * trans[0, 3] + q[i, 1] * trans[1, 3]
				+ q[i, 2] * trans[2, 3] + q[i, 3];
			}
		}
		
		/// <summary>
		/// Splits source into upper-triangular cpara and trans with orthonormal 3x3 rows. It works
		/// from the bottom row upward, removing from each row its components along the rows already
		/// found. It returns 0 in every path.
		/// </summary>
		public static int arParamDecompMat(double[,] source, double[,] cpara, double[,] trans)
		{
			int r, c;
			double[,] Cpara = new double[3, 4];
			double rem1, rem2, rem3;

			// The whole matrix is negated when source[2,3] < 0, so trans[2,3] comes out
			// non-negative while the projection stays the same up to scale.
			if (source[2, 3] >= 0)
			{
				for (r = 0; r < 3; r++)
				{
					for (c = 0; c < 4; c++)
					{
						Cpara[r, c] = source[r, c];
					}
				}
			}
			else
			{
				for (r = 0; r < 3; r++)
				{
					for (c = 0; c < 4; c++)
					{
						Cpara[r, c] = -(source[r, c]);
					}
				}
			}

			for (r = 0; r < 3; r++)
			{
				for (c = 0; c < 4; c++)
				{
					cpara[r, c] = 0.0;
				}
			}
			cpara[2, 2] = norm(Cpara[2, 0], Cpara[2, 1], Cpara[2, 2]);
			trans[2, 0] = Cpara[2, 0] / cpara[2, 2];
			trans[2, 1] = Cpara[2, 1] / cpara[2, 2];
			trans[2, 2] = Cpara[2, 2] / cpara[2, 2];
			trans[2, 3] = Cpara[2, 3] / cpara[2, 2];

			// The remainder's length becomes the diagonal entry, and the remainder itself, divided
			// by that length, becomes the next unit trans row.
			cpara[1, 2] = dot(trans[2, 0], trans[2, 1], trans[2, 2],
							 Cpara[1, 0], Cpara[1, 1], Cpara[1, 2]);
			rem1 = Cpara[1, 0] - cpara[1, 2] * trans[2, 0];
			rem2 = Cpara[1, 1] - cpara[1, 2] * trans[2, 1];
			rem3 = Cpara[1, 2] - cpara[1, 2] * trans[2, 2];
			cpara[1, 1] = norm(rem1, rem2, rem3);
			trans[1, 0] = rem1 / cpara[1, 1];
			trans[1, 1] = rem2 / cpara[1, 1];
			trans[1, 2] = rem3 / cpara[1, 1];

			cpara[0, 2] = dot(trans[2, 0], trans[2, 1], trans[2, 2],
							 Cpara[0, 0], Cpara[0, 1], Cpara[0, 2]);
			cpara[0, 1] = dot(trans[1, 0], trans[1, 1], trans[1, 2],
							 Cpara[0, 0], Cpara[0, 1], Cpara[0, 2]);
			rem1 = Cpara[0, 0] - cpara[0, 1] * trans[1, 0] - cpara[0, 2] * trans[2, 0];
			rem2 = Cpara[0, 1] - cpara[0, 1] * trans[1, 1] - cpara[0, 2] * trans[2, 1];
			rem3 = Cpara[0, 2] - cpara[0, 1] * trans[1, 2] - cpara[0, 2] * trans[2, 2];
			cpara[0, 0] = norm(rem1, rem2, rem3);
			trans[0, 0] = rem1 / cpara[0, 0];
			trans[0, 1] = rem2 / cpara[0, 0];
			trans[0, 2] = rem3 / cpara[0, 0];

			// The translation column is solved by back substitution through the triangular cpara.
			trans[1, 3] = (Cpara[1, 3] - cpara[1, 2] * trans[2, 3]) / cpara[1, 1];
			trans[0, 3] = (Cpara[0, 3] - cpara[0, 1] * trans[1, 3] - cpara[0, 2] * trans[2, 3]) / cpara[0, 0];

			// cpara[2,2] is divided last (r=2, c=2), so every earlier entry uses its original
			// value. The result has cpara[2,2] = 1, and column 3 stays 0.
			for (r = 0; r < 3; r++)
			{
				for (c = 0; c < 3; c++)
				{
					cpara[r, c] /= cpara[2, 2];
				}
			}

			return 0;
		}

		public static double norm(double a, double b, double c)
		{
			return (Math.Sqrt(a * a + b * b + c * c));
		}

		public static double dot(double a1, double a2, double a3, double b1, double b2, double b3)
		{
			return (a1 * b1 + a2 * b2 + a3 * b3);
		}   

		/// <summary>
		/// Fits H, mapping imgpts to refpts, with H[2,2] = 1. Each pair gives two rows, such as
		/// newx(h6·x + h7·y + 1) = h0·x + h1·y + h2. It returns null on a length mismatch or fewer
		/// than 4 pairs; 4 pairs give 8 equations for 8 unknowns.
		/// </summary>
		public static Matrix3d ComputeHomographyMatrix(Vector2d[] imgpts, Vector2d[] refpts)
		{
			if (refpts.Length != imgpts.Length || imgpts.Length < 4) return null;

			int equnum = 8;
			int rows = imgpts.Length * 2;
			double[] Y = new double[rows];
			// The extra slot lets x[8] = 1 complete the nine entries for Matrix3d.
			double[] x = new double[rows + 1];
			var cSolver = new CholmodSolver();

			cSolver.InitializeMatrixA(rows, equnum);
			int i = 0, index = 0;

			foreach (Vector2d pt in imgpts)
			{
				double oldx = pt.x;
				double oldy = pt.y;
				var newpt = refpts[i];
				double newx = newpt.x, newy = newpt.y;
				cSolver.Add_Coef(index, 0, oldx);
				cSolver.Add_Coef(index, 1, oldy);
				cSolver.Add_Coef(index, 2, 1);
				cSolver.Add_Coef(index, 6, -oldx * newx);
				cSolver.Add_Coef(index, 7, -oldy * newx);
				int index_1 = index + 1;
				cSolver.Add_Coef(index_1, 3, oldx);
				cSolver.Add_Coef(index_1, 4, oldy);
				cSolver.Add_Coef(index_1, 5, 1);
				cSolver.Add_Coef(index_1, 6, -oldx * newy);
				cSolver.Add_Coef(index_1, 7, -oldy * newy);
				Y[index] = newx;
				Y[index_1] = newy;
				i++;
				index += 2;
			}
			// The solver is used in a set order: build A, initialise, factorise, load B, solve,
			// then release.
			cSolver.InitializeSolver();
			cSolver.SetFinalPack(0);
			cSolver.Factorize();
			unsafe
			{
				fixed (double* vptrY = Y)
				{
					cSolver.InitializeMatrixB(vptrY, Y.Length, 1);
				}
			}
			unsafe
			{
				fixed (double* vptr = x)
				{
					cSolver.Linear_Solve(vptr, false);
				}
			}
			x[equnum] = 1;
			cSolver.Release();
			return new Matrix3d(x);
		}

		/// <summary>
		/// Builds two homogeneous rows per point for the 12 entries of P, row by row. Row k carries
		/// the v equation and row k+1 the u equation. P is read from the eigenvector of MᵀM with
		/// the smallest eigenvalue, and its overall scale is arbitrary.
		/// </summary>
		public static double[,] ComputeProjectionMatrixP(Vector2d[] imgpts, Vector3d[] spacepts)
		{
			int s = imgpts.Length;
			double[,] emat = new double[s*2,12];
			for (int i = 0, k=0; i<s; i++,k+=2)
			{
				double u = imgpts [i].x, v = imgpts [i].y;
				int k2 = k + 1;
				emat [k, 4] = spacepts [i].x;
				emat [k, 5] = spacepts [i].y;
				emat [k, 6] = spacepts [i].z;
				emat [k, 7] = 1;
				emat [k, 8] = -v * spacepts [i].x;
				emat [k, 9] = -v * spacepts [i].y;
				emat [k, 10] = -v * spacepts [i].z;
				emat [k, 11] = -v;
						
				emat [k2, 0] = spacepts [i].x;
				emat [k2, 1] = spacepts [i].y;
				emat [k2, 2] = spacepts [i].z;
				emat [k2, 3] = 1;
				emat [k2, 8] = -u * spacepts [i].x;
				emat [k2, 9] = -u * spacepts [i].y;
				emat [k2, 10] = -u * spacepts [i].z;
				emat [k2, 11] = -u;
			}
			Matrix<double> _eigenVectors = new Matrix<double> (12, 12);
			Matrix<double> _eigenValues = new Matrix<double> (12, 1);
			Matrix<double> M = new Matrix<double>(emat);
			double[,] retmat = new double[3, 4]; 
			M = M.Transpose ().Mul (M);
			CvInvoke.cvEigenVV (M.Ptr, _eigenVectors.Ptr, _eigenValues.Ptr, 1e-30, 0, 0);
			// cvEigenVV stores eigenvectors as rows with eigenvalues in descending order, so row
			// 11 belongs to the smallest eigenvalue.
			for (int m = 0; m < 3; m++)
				for (int n = 0; n < 4; n++)
					retmat [m, n] = _eigenVectors [11, (m * 4 + n)];
			return retmat;
		}

		/// <summary>
		/// Fixes P[2,3] = 1 and solves for the other 11 entries. It needs at least 6 points (12
		/// equations) and otherwise returns null.
		/// </summary>
		public static double[,] ComputeProjectionMatrixP2(Vector2d[] imgpts, Vector3d[] spacepts)
		{
			int s = imgpts.Length*2; // number of equations
			if (s < 12) return null;

			var rhs = new double[s];
			var x = new double[12];
			var cSolver = new CholmodSolver();

			cSolver.InitializeMatrixA(s, 11);
			int i = 0, iii = 0;

			foreach (var pt in imgpts)
			{
				double u = pt.x;
				double v = pt.y;
				var spt = spacepts[i];
				double X = spt.x, Y = spt.y, Z = spt.z;
				cSolver.Add_Coef(iii, 0, X);
				cSolver.Add_Coef(iii, 1, Y);
				cSolver.Add_Coef(iii, 2, Z);
				cSolver.Add_Coef(iii, 3, 1);
				cSolver.Add_Coef(iii, 8, -u * X);
				cSolver.Add_Coef(iii, 9, -u * Y);
				cSolver.Add_Coef(iii, 10, -u * Z);

				int iii_1 = iii + 1;
				cSolver.Add_Coef(iii_1, 4, X);
				cSolver.Add_Coef(iii_1, 5, Y);
				cSolver.Add_Coef(iii_1, 6, Z);
				cSolver.Add_Coef(iii_1, 7, 1);
				cSolver.Add_Coef(iii_1, 8, -v * X);
				cSolver.Add_Coef(iii_1, 9, -v * Y);
				cSolver.Add_Coef(iii_1, 10, -v * Z);
				rhs[iii] = u;
				rhs[iii_1] = v;
				i++;
				iii += 2;
			}
			cSolver.InitializeSolver();
			cSolver.SetFinalPack(0);
			cSolver.Factorize();
			unsafe
			{
				fixed (double* vptrY = rhs)
				{
					cSolver.InitializeMatrixB(vptrY, rhs.Length, 1);
				}
			}
			unsafe
			{
				fixed (double* vptr = x)
				{
					cSolver.Linear_Solve(vptr, false);
				}
			}
			x[11] = 1;
			cSolver.Release();

			var rv = new double[3,4];
			i = 0;
			for (int l = 0; l < 3; l++)
				for (int m = 0; m < 4; m++)
					rv[l, m] = x[i++];

			return rv;
		}

		// apex object, apex subject, apex vanishing
		public static Vector2d ComputeTriangleV3(Vector2d H, Vector2d v1, Vector2d v2)
		{
			// With Va and Vb as the rows of mm, the result p satisfies (p−v1)·(v2−H) = 0 and
			// (p−H)·(v2−v1) = 0. That is where the altitudes from v1 and from H cross.
			Vector2d Va = v2 - H;
			Vector2d Vb = v2 - v1;

			Matrix2d mm = new Matrix2d (Va, Vb).Transpose();
			Vector2d v = new Vector2d(Va.Dot(v1), Vb.Dot(H));
			var mminv = mm.Inverse();
			return mminv * v;
		}

		/// <summary>
		/// With Va and Vb as the rows of mm, p satisfies (p−v3)·(v2−v1) = 0 and (p−v1)·(v3−v2) = 0,
		/// the orthocentre of the three points. Collinear points make mm singular.
		/// </summary>
		public static Vector2d ComputeTrianglePendicularFoot(Vector2d v1, Vector2d v2, Vector2d v3)
		{
			Vector2d Va = v2 - v1;
			Vector2d Vb = v3 - v2;

			Matrix2d mm = new Matrix2d(Va, Vb).Transpose();
			Vector2d v = new Vector2d(Va.Dot(v3), Vb.Dot(v1));
			var mmi = mm.Inverse();
			return mmi * v;
		}
	}
}
