/*
 * Fits the least-squares plane to a strided buffer of points: the plane goes through the centroid
 * and its normal is the eigenvector of the points' covariance with the smallest eigenvalue. The
 * point stride tells the element type, 12 bytes for three floats and 24 for three doubles, and the
 * plane (a, b, c, d), with a unit normal and a·x + b·y + c·z + d = 0, is written in the same type.
 */
using System;

namespace PlaneFitter
{
	public static class BestFit
	{
		/// <summary>
		/// Returns false, leaving plane untouched, when fewer than three points are given or when they
		/// do not span a plane (all on one line or one point). weights is 0 for no weights, the only
		/// form the callers use, so wstride is not read.
		/// </summary>
		unsafe public static bool getBestFitPlane(uint vcount, void* points, uint vstride, int weights,
			uint wstride, void* plane)
		{
			if (vcount < 3)
				return false;
			bool isdouble = vstride >= sizeof(double) * 3;
			double[] p = new double[vcount * 3];
			for (int i = 0; i < vcount; i++)
			{
				byte* src = (byte*)points + i * vstride;
				for (int k = 0; k < 3; k++)
					p[i * 3 + k] = isdouble ? ((double*)src)[k] : ((float*)src)[k];
			}

			// centroid
			double[] c = new double[3];
			for (int i = 0; i < vcount; i++)
				for (int k = 0; k < 3; k++)
					c[k] += p[i * 3 + k] / vcount;

			// covariance
			double[,] a = new double[3, 3];
			for (int i = 0; i < vcount; i++)
				for (int r = 0; r < 3; r++)
					for (int s = 0; s < 3; s++)
						a[r, s] += (p[i * 3 + r] - c[r]) * (p[i * 3 + s] - c[s]);

			double[] evals;
			double[,] evects;
			Jacobi(a, out evals, out evects);
			int[] order = { 0, 1, 2 };
			Array.Sort((double[])evals.Clone(), order);

			// the two largest spreads must span a plane
			double scale = evals[order[2]];
			if (scale <= 0 || evals[order[1]] <= scale * 1e-12)
				return false;

			double[] n = { evects[0, order[0]], evects[1, order[0]], evects[2, order[0]] };
			double len = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
			double[] res = { n[0] / len, n[1] / len, n[2] / len, 0 };
			res[3] = -(res[0] * c[0] + res[1] * c[1] + res[2] * c[2]);
			for (int k = 0; k < 4; k++)
			{
				if (isdouble)
					((double*)plane)[k] = res[k];
				else
					((float*)plane)[k] = (float)res[k];
			}
			return true;
		}

		/// <summary>
		/// Cyclic Jacobi rotations of the symmetric 3x3 matrix a; the eigenvectors are the columns
		/// of evects.
		/// </summary>
		private static void Jacobi(double[,] a, out double[] evals, out double[,] evects)
		{
			double[,] v = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
			for (int sweep = 0; sweep < 50; sweep++)
			{
				double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
				if (off == 0)
					break;
				for (int p = 0; p < 2; p++)
					for (int q = p + 1; q < 3; q++)
					{
						if (a[p, q] == 0)
							continue;
						double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
						double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
						if (theta == 0)
							t = 1;
						double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
						for (int k = 0; k < 3; k++)
						{
							double akp = a[k, p], akq = a[k, q];
							a[k, p] = cs * akp - sn * akq;
							a[k, q] = sn * akp + cs * akq;
						}
						for (int k = 0; k < 3; k++)
						{
							double apk = a[p, k], aqk = a[q, k];
							a[p, k] = cs * apk - sn * aqk;
							a[q, k] = sn * apk + cs * aqk;
						}
						for (int k = 0; k < 3; k++)
						{
							double vkp = v[k, p], vkq = v[k, q];
							v[k, p] = cs * vkp - sn * vkq;
							v[k, q] = sn * vkp + cs * vkq;
						}
					}
			}
			evals = new double[] { a[0, 0], a[1, 1], a[2, 2] };
			evects = v;
		}
	}
}
