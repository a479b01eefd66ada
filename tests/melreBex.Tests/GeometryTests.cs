using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Emgu.CV;
using Emgu.CV.Structure;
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

		static object Call(string name, Type[] types, params object[] args)
		{
			return CallOn(new ImageManipulator(), name, types, args);
		}

		static object CallOn(ImageManipulator im, string name, Type[] types, params object[] args)
		{
			MethodInfo m = typeof(ImageManipulator).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, types, null);
			return m.Invoke(im, args);
		}

		static object Field(ImageManipulator im, string name)
		{
			return typeof(ImageManipulator).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(im);
		}

		[Fact]
		public void SegmentDistanceStopsAtTheEndsAndPickingFindsTheNearestEdge()
		{
			Vector2d u = new Vector2d(0, 0), v = new Vector2d(4, 0);
			double t;
			Assert.Equal(2, ImageManipulator.Distance2LineSegment(new Vector2d(1, 2), u, v, out t), 9);
			Assert.Equal(0.25, t, 9);
			// beyond the end: the distance is to v, the line's is not, and t runs on past 1
			Assert.Equal(5, ImageManipulator.Distance2LineSegment(new Vector2d(7, 4), u, v), 9);
			Assert.Equal(4, ImageManipulator.Distance2Line(new Vector2d(7, 4), u, v), 9);
			ImageManipulator.Distance2LineSegment(new Vector2d(7, 4), u, v, out t);
			Assert.Equal(1.75, t, 9);
			// before the start in 3D, and a segment of no length
			Assert.Equal(Math.Sqrt(2), ImageManipulator.Distance2LineSegment(new Vector3d(1, 0, -1), new Vector3d(0, 0, 0), new Vector3d(0, 0, 2), out t), 9);
			Assert.Equal(-0.5, t, 9);
			Assert.Equal(5, ImageManipulator.Distance2LineSegment(new Vector2d(3, 4), u, u), 9);

			// the edge of a square nearest a point outside it, and where along it
			Vector2d[] square = { new Vector2d(0, 0), new Vector2d(10, 0), new Vector2d(10, 10), new Vector2d(0, 10) };
			int seg;
			double lambda;
			Assert.Equal(2, Shape2D.Point2PolyBoundaryDist(new Vector2d(12, 3), square, out seg, out lambda), 9);
			Assert.Equal(1, seg);
			Assert.Equal(0.3, lambda, 9);
		}

		[Fact]
		public void LinesMeetBeyondTheirSegmentsAndParallelsGiveZero()
		{
			Vector2d p = ImageManipulator.GetIntersectPoint(new Vector2d(0, 0), new Vector2d(1, 1), new Vector2d(4, 0), new Vector2d(3, 1));
			Assert.Equal(0, (p - new Vector2d(2, 2)).Length(), 9);
			LineSegment l1 = new LineSegment(new Point2(new Vector2d(0, 0)), new Point2(new Vector2d(1, 1)));
			LineSegment l2 = new LineSegment(new Point2(new Vector2d(4, 0)), new Point2(new Vector2d(3, 1)));
			Assert.Equal(p, ImageManipulator.FindLinesIntersectPoint(l1, l2));
			Assert.Equal(Vector2d.Zero, ImageManipulator.GetIntersectPoint(new Vector2d(0, 1), new Vector2d(1, 2), new Vector2d(5, 0), new Vector2d(7, 2)));

			// a line across a square, parallel to two of its sides, meets only the other two
			Vector2d[] square = { new Vector2d(0, 0), new Vector2d(4, 0), new Vector2d(4, 4), new Vector2d(0, 4) };
			int[] sides;
			Assert.Equal(new[] { new Vector2d(4, 1), new Vector2d(0, 1) }, IntersectionHelper.LinePolygonIntersection(new Vector2d(-1, 1), new Vector2d(1, 0), square, out sides));
			Assert.Equal(new[] { 1, 3 }, sides);
			Assert.Equal(new[] { new Vector2d(3, 0), new Vector2d(3, 4) }, IntersectionHelper.LinePolygonIntersection(new Vector2d(3, 5), new Vector2d(3, 6), square));
		}

		[Fact]
		public void VanishingIndexIsThePointASegmentRunsTo()
		{
			Vector2d[] vps = { new Vector2d(-1000, 0), new Vector2d(1000, 100), new Vector2d(0, 1e6) };
			Type[] types = { typeof(Vector2d), typeof(Vector2d), typeof(Vector2d[]), typeof(int).MakeByRefType(), typeof(double).MakeByRefType() };
			object[] args = { new Vector2d(0, 0), new Vector2d(100, 10), vps, null, null };
			Call("FindVanishingIndex", types, args);
			Assert.Equal(1, args[3]);
			Assert.Equal(0, (double)args[4], 9);
			// either way round; a vertical segment runs to the third
			Type[] types3 = { typeof(Vector2d), typeof(Vector2d), typeof(Vector2d[]) };
			Assert.Equal(1, Call("FindVanishingIndex", types3, new Vector2d(100, 10), new Vector2d(0, 0), vps));
			Assert.Equal(2, Call("FindVanishingIndex", types3, new Vector2d(5, 300), new Vector2d(6, 0), vps));
			// a segment 30 degrees off is 1 - cos 30 away
			args = new object[] { new Vector2d(0, 0), new Vector2d(Math.Sqrt(3), 1), new Vector2d[] { new Vector2d(1000, 0) }, null, null };
			Call("FindVanishingIndex", types, args);
			Assert.Equal(1 - Math.Sqrt(3) / 2, (double)args[4], 3);
		}

		[Fact]
		public void EnclosingQuadAndBilinearSamplingOfTheExtendedPhoto()
		{
			List<Point2> points = new List<Point2> { new Point2(new Vector2d(3, -1)), new Point2(new Vector2d(0, 2)), new Point2(new Vector2d(5, 1)) };
			Quad q = (Quad)Call("GetPointsEnclosingQuad", new[] { typeof(List<Point2>) }, points);
			Assert.Equal(new Vector2d(0, -1), q.points[0].pos);
			Assert.Equal(new Vector2d(5, 2), q.points[2].pos);

			Image<Bgr, byte> photo = new Image<Bgr, byte>(2, 2);
			photo[0, 0] = new Bgr(0, 0, 0);
			photo[0, 1] = new Bgr(100, 0, 0);
			photo[1, 0] = new Bgr(0, 200, 0);
			photo[1, 1] = new Bgr(100, 200, 40);
			Image<Bgr, byte> extended = (Image<Bgr, byte>)Call("ExtendImage", new[] { typeof(Image<Bgr, byte>) }, photo);
			Type[] types = { typeof(double), typeof(double), typeof(Image<Bgr, byte>) };
			Assert.Equal(new Bgr(100, 0, 0), Call("InterpolatePixelVectorBilinear", types, 1.0, 0.0, extended));
			Bgr c = (Bgr)Call("InterpolatePixelVectorBilinear", types, 0.25, 0.5, extended);
			Assert.Equal(25, c.Blue, 9);
			Assert.Equal(100, c.Green, 9);
			Assert.Equal(5, c.Red, 9);
			// past the last pixel the border repeats it
			Assert.Equal(new Bgr(100, 200, 40), Call("InterpolatePixelVectorBilinear", types, 1.5, 1.5, extended));
		}

		[Fact]
		public void JointFitRotationAndBoxParametersRecoverAScene()
		{
			// right-handed: Rz(a) Ry(b) Rx(c), each a quarter turn about its own axis
			Matrix3d R = ImageManipulator.Angles2RotationRhs(0.3, -0.4, 1.1);
			Assert.Equal(1, R.Det(), 9);
			Assert.Equal(0, (R.Transpose() * R * new Vector3d(1, 2, 3) - new Vector3d(1, 2, 3)).Length(), 9);
			Near(ImageManipulator.Angles2RotationRhs(Math.PI / 2, 0, 0) * new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
			Near(ImageManipulator.Angles2RotationRhs(0, Math.PI / 2, 0) * new Vector3d(0, 0, 1), new Vector3d(1, 0, 0));
			Near(ImageManipulator.Angles2RotationRhs(0, 0, Math.PI / 2) * new Vector3d(0, 1, 0), new Vector3d(0, 0, 1));
			// a box (angle about z, sizes x y z, ground x y) sizes, turns, then moves
			Near(Apply(ImageManipulator.GetBoxParameterMat(new double[] { Math.PI / 2, 2, 3, 4, 5, 6 }), new Vector3d(1, 1, 1)), new Vector3d(2, 8, 4));

			// the optimizer finds the camera and the boxes of a scene back from a disturbed start
			double[] truth = { 600, 320, 240, 0.2, 0.1, -1.9, -0.5, 0.5, 8, 1.5, 0.8, 0.3, 1, 0.6, 0.7, 2, -1 };
			List<List<Vector3d>> cubes = new List<List<Vector3d>>();
			List<List<Vector2d>> images = new List<List<Vector2d>>();
			for (int k = 0; k < 2; k++)
			{
				Matrix4d box = ImageManipulator.GetBoxParameterMat(k == 0 ? new double[] { 0, truth[9], truth[10], 1, 0, 0 } :
					new double[] { truth[11], truth[12], truth[13], truth[14], truth[15], truth[16] });
				cubes.Add(new List<Vector3d>());
				images.Add(new List<Vector2d>());
				for (int i = 0; i < 8; i++)
				{
					Vector3d p = new Vector3d(i & 1, (i >> 1) & 1, i >> 2);
					Vector3d c = ImageManipulator.Angles2RotationRhs(truth[3], truth[4], truth[5]) * Apply(box, p) + new Vector3d(truth[6], truth[7], truth[8]);
					cubes[k].Add(p);
					images[k].Add(new Vector2d(600 * c.x / c.z + 320, 600 * c.y / c.z + 240));
				}
			}
			double[] start = (double[])truth.Clone();
			for (int i = 0; i < start.Length; i++)
				start[i] += i < 3 ? 10 : 0.05;
			FittingJointOptimizer optimizer = new FittingJointOptimizer();
			optimizer.Init(start, cubes, images, new List<Pair<int, int>>(), 1, true);
			double[] x = optimizer.LMOptimize_Joint(0);
			for (int i = 0; i < truth.Length; i++)
				Assert.Equal(truth[i], x[i], 4);
		}

		[Fact]
		public void QuaternionFromEulerAnglesIsTheirUnitRotation()
		{
			// angles about z, y and x give the turn Rz Ry Rx, of unit length
			Vector3d p = new Vector3d(1, 2, 3);
			Matrix3d R = ImageManipulator.Angles2RotationRhs(0.3, -0.4, 1.1);
			quaternion q = new quaternion(0.3, -0.4, 1.1);
			Assert.Equal(1, q.length(), 9);
			Near(q.ToMatrix3d() * p, R * p);
			Near(new quaternion(new Vector3d(1.1, -0.4, 0.3)).ToMatrix3d() * p, R * p);
		}

		[Fact]
		public void HullRefitMovesItsCornersOntoThePointsAlongItsSides()
		{
			// a 10 x 10 square fitted to points along the sides of a 12 x 12 one grows to it
			Hull hull = new Hull(new[] { new Point2(new Vector2d(0, 0)), new Point2(new Vector2d(10, 0)), new Point2(new Vector2d(10, 10)), new Point2(new Vector2d(0, 10)) });
			Vector2d[] target = { new Vector2d(0, 0), new Vector2d(12, 0), new Vector2d(12, 12), new Vector2d(0, 12) };
			List<Point2> points = new List<Point2>();
			for (int i = 0; i < 4; i++)
				for (int j = 1; j < 4; j++)
					points.Add(new Point2(target[i] + (target[(i + 1) % 4] - target[i]) * (j / 4.0)));
			HullPosOptimizer optimizer = new HullPosOptimizer();
			optimizer.Init(hull, points.ToArray());
			optimizer.LMOptimize();
			for (int i = 0; i < 4; i++)
				Assert.Equal(0, (hull.points[i].pos - target[i]).Length(), 3);
		}

		[Fact]
		public void FrontFacesWinTheLabelsAndAlignedProxiesTouchTheirHosts()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator im = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				CameraCalibrator camera = (CameraCalibrator)Field(im, "cameracalibrator");
				PolyProxy box = ((List<PolyProxy>)Field(im, "polyproxies"))[0];

				// the box's top is seen at its middle; its bottom is hidden there behind a side
				CallOn(im, "GeneratePolygonIds", Type.EmptyTypes);
				Dictionary<Polygon, int> ids = (Dictionary<Polygon, int>)Field(im, "polyids");
				Polygon[] faces = box.polygons.ToArray();
				Type[] types = { typeof(int), typeof(int), typeof(Polygon[]) };
				Assert.Equal(ids[faces[1]], CallOn(im, "FindNewPixelLabel", types, (int)faces[1].center2.y, (int)faces[1].center2.x, faces));
				Assert.NotEqual(ids[faces[0]], CallOn(im, "FindNewPixelLabel", types, (int)faces[0].center2.y, (int)faces[0].center2.x, faces));

				// a copy set on the box keeps its image, stands on the box's top and rides with it
				PolyProxy on = (PolyProxy)box.Clone();
				Vector2d seen = camera.ComputePointImgPos(on.points3[0].pos);
				CallOn(im, "AlignOnObjects", new[] { typeof(PolyProxy[]) }, (object)new PolyProxy[] { on, box });
				Assert.Equal(0.75, on.points3.Min(p => p.pos.z), 9);
				Assert.Equal(0, (camera.ComputePointImgPos(on.points3[0].pos) - seen).Length(), 6);
				Assert.Contains(on, box.onobjects);

				// a copy turned by 10 degrees and pushed into the box's side at x = 1.8 comes out flush with it
				PolyProxy attached = (PolyProxy)box.Clone();
				Matrix4d T = Matrix4d.TranslationMatrix(new Vector3d(0.75, 0, 0)) * Matrix4d.RotationMatrix(Vector3d.Zaxis, Math.PI / 18);
				ImageManipulator.TruelyDeformProxy(attached, T, new Vector3d(1.4, 1.8, 0), 1);
				CallOn(im, "AlignAttachingObjects", new[] { typeof(PolyProxy[]) }, (object)new PolyProxy[] { attached, box });
				Assert.Equal(1.8, attached.points3.Min(p => p.pos.x), 9);
				Assert.Equal(attached.points3[0].pos.y, attached.points3[1].pos.y, 9);
				// one along its sides, overlapping it, is pushed out away from it
				attached = (PolyProxy)box.Clone();
				ImageManipulator.TruelyDeformProxy(attached, Matrix4d.TranslationMatrix(new Vector3d(0.3, 0.1, 0)), new Vector3d(), 1);
				CallOn(im, "AlignAttachingObjects", new[] { typeof(PolyProxy[]) }, (object)new PolyProxy[] { attached, box });
				Assert.Equal(1.8, attached.points3.Min(p => p.pos.x), 9);
			}
			finally
			{
				form.Close();
			}
		}

		static CameraCalibrator ExampleCamera()
		{
			CameraCalibrator camera = FilesTests.ReadCamera(Path.ChangeExtension(ProgramDriver.WritePhoto(true), null) + "_camera.txt");
			camera.ComputeParameters();
			return camera;
		}

		static void NearVP(Vector2d found, Vector3d vp)
		{
			Assert.Equal(0, (found - vp.ToVector2d()).Length() / vp.ToVector2d().Length(), 6);
		}

		[Fact]
		public void CalibrationFailsWithoutAFocalLengthAndTwoKnownHeightsFixTheScale()
		{
			// all three vanishing points far outside the image, or one far and the image centre's foot off the
			// line between the near two (the squared focal length is negative): no camera
			Assert.False(new CameraCalibrator().Calibrate(new Vector2d(1e6, 0), new Vector2d(-1e6, 10), new Vector2d(0, 1e7), 640, 480));
			Assert.False(new CameraCalibrator().Calibrate(new Vector2d(1e6, 0), new Vector2d(400, 100), new Vector2d(600, 100), 640, 480));

			// the example camera's translation back from two points of one vertical at heights 0.75 and 0.2
			CameraCalibrator camera = ExampleCamera();
			Vector3d t = camera.camera_t;
			Vector2d o = camera.ComputePointImgPos(new Vector3d(0, 0, 0));
			Vector2d p = camera.ComputePointImgPos(new Vector3d(1, 1.2, 0.75)), q = camera.ComputePointImgPos(new Vector3d(1, 1.2, 0.2));
			camera.ComputeFullProjectionMatrix(o, p, 0.75, q, 0.2);
			Assert.Equal(0, (camera.camera_t - t).Length(), 6);
		}

		[Fact]
		public void HexagonPointsGiveTheVanishingPointsAndLinesMeetAroundACenter()
		{
			// the cuboid's six outline corners, tops and bottoms of its three visible verticals, then those verticals
			CameraCalibrator camera = ExampleCamera();
			GeomCamCalibrator six = new GeomCamCalibrator();
			Vector2d[] corners = { new Vector2d(1.8, 2.4), new Vector2d(1.8, 1.2), new Vector2d(1.0, 1.2) };
			foreach (Vector2d c in corners)
			{
				six.AddPoint(new Point2(camera.ComputePointImgPos(new Vector3d(c, 0.75))));
				six.AddPoint(new Point2(camera.ComputePointImgPos(new Vector3d(c, 0))));
			}
			for (int i = 0; i < 6; i += 2)
				six.AddLineSegment(six.points[i], six.points[i + 1]);
			Vector2d[] vps;
			Vector2d origin;
			six.GetInitialValues(out vps, out origin);
			NearVP(vps[2], camera.zvanishingpoint);
			bool xfirst = vps[0].x > vps[1].x == camera.xvanishingpoint.x > camera.yvanishingpoint.x;
			NearVP(vps[xfirst ? 0 : 1], camera.xvanishingpoint);
			NearVP(vps[xfirst ? 1 : 0], camera.yvanishingpoint);

			// x = +-1, y = +-1 and x + y = +-3 meet in twelve points, sorted by angle from +y around the centre
			Vector3d[] lines = { new Vector3d(1, 0, -1), new Vector3d(1, 0, 1), new Vector3d(0, 1, -1), new Vector3d(0, 1, 1), new Vector3d(1, 1, -3), new Vector3d(1, 1, 3) };
			Vector2d[] around = HexagonFinder.FindHexagon(lines, new Vector2d(0, 0));
			Assert.Equal(12, around.Length);
			Assert.Equal(new Vector2d(-1, 4), around[0]);
			foreach (Vector2d meet in new[] { new Vector2d(1, 1), new Vector2d(-1, -1), new Vector2d(1, 2), new Vector2d(-4, 1) })
				Assert.Contains(meet, around);
		}

		[Fact]
		public void RoomCornersAreDraggedAlongTheirOwnAxes()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				// the example's room: Y dragged by nothing leaves the tops of the walls where they are
				RoomLayout room = (RoomLayout)Field(ProgramDriver.Open(form, ProgramDriver.WritePhoto(true)), "roomlayout");
				Vector2d u = room.U.pos, v = room.V.pos;
				room.currmovingpoint = room.Y;
				room.Update(new Vector2d());
				Assert.Equal(0, (room.U.pos - u).Length(), 6);
				Assert.Equal(0, (room.V.pos - v).Length(), 6);
			}
			finally
			{
				form.Close();
			}

			// upright walls put the vertical vanishing point at infinity: Z goes up its vertical
			Vector2d[] corners = { new Vector2d(100, 400), new Vector2d(300, 450), new Vector2d(500, 400), new Vector2d(300, 350),
				new Vector2d(100, 100), new Vector2d(300, 50), new Vector2d(500, 100), new Vector2d(300, 150) };
			RoomLayout upright = new RoomLayout(new PolyProxy(corners.Select(c => new Point2(c)).ToArray(), new Point3[8]));
			upright.currmovingpoint = upright.Z;
			upright.Update(new Vector2d(5, -20));
			Assert.Equal(new Vector2d(300, 30), upright.Z.pos);
		}

		static PolyProxy Rect(int x1, int y1, int x2, int y2)
		{
			Point2[] pts = { new Point2(new Vector2d(x1, y1)), new Point2(new Vector2d(x2, y1)), new Point2(new Vector2d(x2, y2)), new Point2(new Vector2d(x1, y2)) };
			PolyProxy box = new PolyProxy(pts, new Point3[0]);
			box.AddPolygon(new Polygon(pts));
			return box;
		}

		[Fact]
		public void RedundancyRemoverDropsTheSliceShowingMostlyOtherLabels()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator im = ProgramDriver.Open(form, ProgramDriver.WritePhoto(false));
				// the old box's label 1 fills its columns x < 470, 500..504 and 570..579, beyond the photo's height of 480
				int[,] labels = new int[480, 640];
				for (int y = 100; y < 200; y++)
					for (int x = 300; x < 580; x++)
						labels[y, x] = x < 470 || (x >= 500 && x < 505) || x >= 570 ? 1 : 0;
				PolyProxy old = Rect(300, 100, 620, 200);
				old.txtquads = new List<Polygon> { new Polygon { textureindex = 1 } };
				PolyProxy a = Rect(300, 100, 470, 200), b = Rect(500, 100, 560, 110), c = Rect(570, 100, 610, 105);
				// b shows 50 labelled texels and 550 others, c 50 and 150: a third, above the limit of a fifth
				im.RedundancyBoxRemover(old, new List<PolyProxy> { a, b, c }, labels, new List<Shape2D>());
				Assert.Equal(new[] { a, c }, im.GetFinalBoxes());
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void EachFaceOfABoxIsLinkedToTheFaceAcrossFromIt()
		{
			Point2[] pts = new Point2[8];
			Point3[] pts3 = new Point3[8];
			for (int i = 0; i < 8; i++)
			{
				Vector3d p = new Vector3d(i % 4 < 2 ? 2 : 0, i % 4 == 1 || i % 4 == 2 ? 3 : 0, i < 4 ? 0 : 1);
				pts[i] = new Point2(p.ToVector2d());
				pts3[i] = new Point3(p);
			}
			PolyProxy box = new PolyProxy(pts, pts3);
			Assert.True(box.MakeBox());
			foreach (Polygon face in box.polygons)
			{
				Assert.Same(face, face.opposite.opposite);
				Assert.Equal(-1, face.normal.Dot(face.opposite.normal), 9);
			}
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
