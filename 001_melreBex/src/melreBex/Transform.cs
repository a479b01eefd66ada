/*
 * Bundles a 4x4 matrix with the style it applies under.
 */
using MyGeometry;

namespace melreBex {
	public struct Transform {
		public Matrix4d T;
		public TransformStyle style;
		public Transform(Matrix4d t, TransformStyle s) {
			this.T = t;
			this.style = s;
		}
	}
}
