using System;
using System.Collections.Generic;
using MyGeometry;
using Xunit;

namespace melreBex.Tests
{
	public class CurveAndQueueTests
	{
		[Fact]
		public void SplinePassesThroughItsControlPoints()
		{
			List<Vector2d> ctrl = new List<Vector2d> { new Vector2d(0, 0), new Vector2d(1, 2), new Vector2d(3, 1), new Vector2d(4, 4) };
			CubicSpline spline = new CubicSpline(ctrl, 5);
			Assert.Equal(16, spline.numofPoints);
			for (int i = 0; i < ctrl.Count; i++)
				Assert.Equal(0, (spline.curvePoints[i * 5].pos - ctrl[i]).Length(), 9);
			// a control point dragged by (1, 1): the curve follows it
			spline.selectedControlPointIndex = 1;
			spline.selectedControlPointPos = ctrl[1];
			spline.Update(new Vector2d(1, 1));
			Assert.Equal(0, (spline.curvePoints[5].pos - new Vector2d(2, 3)).Length(), 9);
		}

		[Fact]
		public void PriorityQueueGivesTheSmallestFirst()
		{
			PriorityQueue queue = new PriorityQueue();
			foreach (int key in new[] { 5, -3, 8, 0, -3, 12, -7, 1 })
				queue.Insert(key);
			List<int> order = new List<int>();
			while (!queue.IsEmpty())
				order.Add((int)queue.DeleteMin());
			Assert.Equal(new[] { -7, -3, -3, 0, 1, 5, 8, 12 }, order);
		}
	}
}
