/*
 * Joins two 2D points into a segment whose length is computed once at construction, and segments
 * sort by that stored length.
 */
using System;

namespace melreBex {
	public class LineSegment : IComparable<LineSegment> {
		public Point2 u;
		public Point2 v;
		public Point3 u3, v3;
		public double length;
		public double fiterror;
		public int vanishingindex = -1;

		public LineSegment(Point2 _u, Point2 _v) {
			this.u = _u;
			this.v = _v;
			this.vanishingindex = -1;
			this.length = this.GetLength();
		}

		public LineSegment(Point2 _u, Point2 _v, int _i) {
			this.u = _u;
			this.v = _v;
			this.vanishingindex = _i;
			this.length = this.GetLength();
		}

		/// <summary>
		/// Moving the endpoints does not refresh length, so call GetLength again to update it.
		/// </summary>
		public void Translate(MyGeometry.Vector2d off) {
			this.u.Translate(off);
			this.v.Translate(off);
		}

		public double GetLength() {
			return (this.v.pos - this.u.pos).Length();
		}

		/// <summary>
		/// The sign of the difference gives -1, 0 or 1: lengths 3 and 5 give -1.
		/// </summary>
		public int CompareTo(LineSegment other) {
			return Math.Sign(this.length - other.length);
		}
	}
}
