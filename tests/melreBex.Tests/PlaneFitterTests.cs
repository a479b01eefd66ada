/*
 * Fits planes to the same five points through both pointer overloads of PritaroPlaneFitter, and
 * checks that BestFit.getBestFitPlane refuses degenerate input. The data lie near z = 0.5x + 2, so
 * the fitted unit normal is compared with that plane's normal, up to sign.
 */
using System;
using PlaneFitter;
using Xunit;

namespace melreBex.Tests
{
	public class PlaneFitterTests
	{
		// points of the plane z = 0.5x + 2 (normal (0.5, 0, -1)), one of them lifted and one lowered
		static readonly double[] tilted = { 0, 0, 2.1, 1, 0, 2.5, 0, 1, 2, 1, 1, 2.4, 2, 3, 3 };

		/// <summary>
		/// The fit may return either orientation of the normal, so sign flips it to make c negative
		/// before comparing. With len = sqrt(1.25) ≈ 1.118, that gives a ≈ 0.447 and c ≈ -0.894,
		/// checked to one decimal because two of the points are off the plane.
		/// </summary>
		static void CheckTilted(double a, double b, double c, double d)
		{
			double len = Math.Sqrt(0.5 * 0.5 + 1);
			double sign = c < 0 ? 1 : -1;
			// The normal must have unit length.
			Assert.Equal(1, a * a + b * b + c * c, 5);
			Assert.Equal(0.5 / len, sign * a, 1);
			Assert.Equal(-1 / len, sign * c, 1);
			// the centroid (0.8, 1, 2.4) lies on the plane
			Assert.Equal(0, a * 0.8 + b * 1 + c * 2.4 + d, 5);
		}

		[Fact]
		unsafe public void DoublePointsGiveTheirPlane()
		{
			double[] plane = new double[4];
			// The arrays are pinned so their addresses stay valid during the call, and 5 is the
			// number of x, y, z triples.
			fixed (double* p = tilted, q = plane)
				new PritaroPlaneFitter().GetFittingPlane(p, 5, q);
			CheckTilted(plane[0], plane[1], plane[2], plane[3]);
		}

		[Fact]
		unsafe public void FloatPointsGiveTheirPlane()
		{
			// The same points converted to float, expected to give the same plane.
			float[] pts = Array.ConvertAll(tilted, v => (float)v);
			float[] plane = new float[4];
			fixed (float* p = pts, q = plane)
				new PritaroPlaneFitter().GetFittingPlane(p, 5, q);
			CheckTilted(plane[0], plane[1], plane[2], plane[3]);
		}

		[Fact]
		unsafe public void NoPlaneThroughALineOrTwoPoints()
		{
			double[] line = { 0, 0, 0, 1, 1, 1, 2, 2, 2, 3, 3, 3 };
			double[] plane = { 7, 7, 7, 7 };
			fixed (double* p = line, q = plane)
			{
				// Four collinear points and two points both leave the plane undetermined, so both
				// calls return false.
				Assert.False(BestFit.getBestFitPlane(4, p, 24, 0, 0, q));
				Assert.False(BestFit.getBestFitPlane(2, p, 24, 0, 0, q));
			}
			// A failed fit leaves the output array as it was.
			Assert.Equal(new double[] { 7, 7, 7, 7 }, plane);
		}
	}
}
