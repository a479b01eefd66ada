using System;
using MyGeometry;
using Xunit;

namespace melreBex.Tests
{
	public class GeometryTests
	{
		static void Near(Vector3d a, Vector3d b)
		{
			Assert.Equal(0, (a - b).Length(), 9);
		}

		static Vector3d Apply(Matrix4d m, Vector3d p)
		{
			Vector4d v = m * new Vector4d(p.x, p.y, p.z, 1);
			return new Vector3d(v.x, v.y, v.z) / v.w;
		}

		[Fact]
		public void RotationInverseAndAxisAngleRoundTrip()
		{
			Vector3d axis = new Vector3d(1, 2, 2).Normalize();
			Matrix4d R = Matrix4d.RotationMatrix(new Vector3d(1, 2, 2), 1.2);
			// right-handed: a quarter turn about z takes x to y
			Near(Apply(Matrix4d.RotationMatrix(Vector3d.Zaxis, Math.PI / 2), new Vector3d(1, 0, 0)), new Vector3d(0, 1, 0));
			Near(Apply(Matrix4d.RotationMatrix(Vector3d.Zaxis, 0, 1), new Vector3d(1, 0, 0)), new Vector3d(0, 1, 0));

			Vector3d foundaxis;
			double angle;
			Matrix4d.FindRotAxisAngle(R, out foundaxis, out angle);
			Assert.Equal(1.2, angle, 9);
			Near(foundaxis, axis);

			// T * R * S applies S first, and the inverse undoes all three
			Matrix4d M = Matrix4d.TranslationMatrix(new Vector3d(3, -1, 2)) * R * Matrix4d.ScalingMatrix(2, 3, 4);
			Vector3d p = new Vector3d(0.5, -2, 7);
			Near(Apply(M, p), Apply(R, new Vector3d(1, -6, 28)) + new Vector3d(3, -1, 2));
			Near(Apply(M.Inverse(), Apply(M, p)), p);
			Near(M.Inverse().ToMatrix3d().Inverse() * new Vector3d(1, 2, 3), M.ToMatrix3d() * new Vector3d(1, 2, 3));
		}

		[Fact]
		public void HomogenousNormalizeOfAPointAtInfinityGivesInfinities()
		{
			Vector3d p = new Vector3d(4, -6, 2);
			p.HomogenousNormalize();
			Near(p, new Vector3d(2, -3, 1));
			Vector3d vp = new Vector3d(1, -1, 0);
			vp.HomogenousNormalize();
			Assert.True(double.IsPositiveInfinity(vp.x) && double.IsNegativeInfinity(vp.y));
		}

		[Fact]
		public void TrackballDragRotatesUntilEnd()
		{
			Trackball ball = new Trackball(200, 200);
			Vector3d eye = new Vector3d(0, 0, 1);
			Near(Apply(ball.GetMatrix(), eye), eye);
			// from the centre half way to the right edge: the front of the sphere turns to the right
			ball.Click(new Vector2d(100, 100), Trackball.MotionType.Rotation);
			ball.Drag(new Vector2d(150, 100));
			Near(Apply(ball.GetMatrix(), eye), new Vector3d(0.5, 0, Math.Sqrt(0.75)));
			ball.End();
			Near(Apply(ball.GetMatrix(), eye), eye);
		}

		[Fact]
		public void CoordinateFrameLocalAndSpaceRoundTrip()
		{
			Matrix4d R = Matrix4d.RotationMatrix(new Vector3d(1, 1, 0), 0.7);
			Vector3d o = new Vector3d(1, 2, 3);
			CoordinateFrame frame = new CoordinateFrame(o, Apply(R, new Vector3d(1, 0, 0)), Apply(R, new Vector3d(0, 1, 0)), Apply(R, new Vector3d(0, 0, 1)));
			Vector3d p = frame.PointAtCoord(new Vector2d(2, -3));
			Near(frame.GetPointLocalCoord(p), new Vector3d(2, -3, 0));
			Vector3d q = new Vector3d(-4, 5, 0.5);
			Near(frame.GetPointSpaceCoord(frame.GetPointLocalCoord(q)), q);
			Near(frame.R_inv * frame.GetPointLocalCoord(q) + o, q);
		}
	}
}
