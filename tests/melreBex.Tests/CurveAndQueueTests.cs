/*
 * Unit tests, each building its object directly with no window: a cubic spline through four
 * control points and its update after a drag, an open and a closed polyline subdivided per
 * segment, a priority queue drained in order, and pairs looked up in a hash set.
 */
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
			// Four control points give three segments of 5 samples each plus the last point: 3 × 5
			// + 1 = 16, so control point i is sample i × 5.
			Assert.Equal(16, spline.numofPoints);
			for (int i = 0; i < ctrl.Count; i++)
				Assert.Equal(0, (spline.curvePoints[i * 5].pos - ctrl[i]).Length(), 9);
			// a control point dragged by (1, 1): the curve follows it
			spline.selectedControlPointIndex = 1;
			spline.selectedControlPointPos = ctrl[1];
			spline.Update(new Vector2d(1, 1));
			// Sample 5 is control point 1, which should land at (1, 2) + (1, 1) = (2, 3).
			Assert.Equal(0, (spline.curvePoints[5].pos - new Vector2d(2, 3)).Length(), 9);
		}

		[Fact]
		public void OpenPolyLineEndsAtItsLastHandle()
		{
			PolyLine line = new PolyLine(new List<Vector2d> { new Vector2d(0, 0), new Vector2d(4, 0), new Vector2d(4, 4) });
			line.SetSubdivisionLevel(4);
			line.GetCurvePoints();
			// Two segments of 4 steps plus the end give 9 points; sample 3 is 3/4 of the way from
			// (0, 0) to (4, 0).
			Assert.Equal(9, line.numofPoints);
			Assert.Equal(new Vector2d(3, 0), line.curvePoints[3].pos);
			Assert.Equal(new Vector2d(4, 4), line.curvePoints[8].pos);
			// closed, it runs back to the first handle without repeating it
			line.isClosed = true;
			line.GetCurvePoints();
			// The closing segment back to (0, 0) adds 4 steps: 3 × 4 = 12.
			Assert.Equal(12, line.numofPoints);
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
			// The duplicate -3 comes out twice.
			Assert.Equal(new[] { -7, -3, -3, 0, 1, 5, 8, 12 }, order);
		}

		[Fact]
		public void EqualAndSwappedPairsAreFoundInAHashSet()
		{
			HashSet<Pair<int, int>> pairs = new HashSet<Pair<int, int>> { new Pair<int, int>(1, 2) };
			Assert.Contains(new Pair<int, int>(1, 2), pairs);
			Assert.Contains(new Pair<int, int>(2, 1), pairs);
			Assert.DoesNotContain(new Pair<int, int>(1, 3), pairs);
		}
	}
}
