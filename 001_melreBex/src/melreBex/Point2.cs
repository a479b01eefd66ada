/*
 * Holds a 2D point whose moves are applied from a saved start position, so a drag is committed
 * with UpdateOldPos before the next one.
 */
using System;

using MyGeometry;

namespace melreBex {
	public class Point2 : ICloneable {
		public bool occluded = false;
		public Vector2d pos;
		public Vector2d oldpos;
		public Vector2d texcoord;
		public int index = -1;

		public Point2(Vector2d pt) {
			this.oldpos = this.pos = pt;
			this.texcoord = this.pos;
		}

		public Point2() {
			this.oldpos = this.pos = new Vector2d();
			this.texcoord = this.pos;
		}

		/// <summary>
		/// Offsets are not cumulative: Translate by (1,0) twice leaves pos one unit from oldpos.
		/// </summary>
		public void Translate(Vector2d off) {
			this.pos = this.oldpos + off;
		}

		public void UpdateOldPos() {
			this.oldpos = this.pos;
		}

		#region ICloneable Members

		public object Clone() {
			return new Point2(this.pos) {index = this.index, texcoord = this.texcoord, occluded = this.occluded};
		}

		#endregion
	}
}
