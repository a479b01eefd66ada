/*
 * Hands caller-owned point and plane buffers straight to BestFit.getBestFitPlane, choosing only
 * the per-point byte size by precision.
 */
using System;

namespace PlaneFitter
{
	public class PritaroPlaneFitter : IDisposable
	{
		public PritaroPlaneFitter()
		{
			
		}
		private void ReleaseResources()
		{
		}

        unsafe public void GetFittingPlane(float *points, int n, float *plane)
		{
			// The third argument is one point's byte size, three floats: 3 × 4 = 12.
			BestFit.getBestFitPlane((uint) n, points,
    			sizeof(float)*3, 0,
    			0, plane);
		}

        unsafe public void GetFittingPlane(double *points, int n, double *plane)
		{
			// Same call with doubles, so one point spans 3 × 8 = 24 bytes.
			BestFit.getBestFitPlane((uint) n, points,
    			sizeof(double)*3, 0,
    			0, plane);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.ReleaseResources();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
