/*
 * Holds a 3D point with a saved position, a normal, symmetric partners and an optional rotation
 * matrix.
 */
using System;
using System.Collections.Generic;

using MyGeometry;

namespace melreBex {
	public class Point3 : ICloneable {
		public List<Point3> symmpoints;
		public Matrix3d R;

		public Vector3d pos;
		public Vector3d oldpos;
		public Vector3d normal;
		public int index = -1;

		public Point3(Vector3d pt) {
			this.oldpos = this.pos = pt;
		}

		/// <summary>
		/// Unlike the other constructor, this leaves oldpos at its default value.
		/// </summary>
		public Point3() {
			this.pos = new Vector3d();
		}

		public void UpdateOldPos() {
			this.oldpos = this.pos;
		}

		#region ICloneable Members

		public object Clone() {
			// The clone's oldpos becomes the current pos, R is copied into a new matrix, and
			// symmpoints is not carried over.
			Point3 clone = new Point3(this.pos);
			if (this.R != null) {
				clone.R = new Matrix3d(this.R);
			}

			clone.index = this.index;
			clone.normal = this.normal;
			return clone;
		}

		#endregion
	}
}
