/*
 * Runs the program through ProgramDriver on a generated photo and checks its shadow features
 * against a fixed light. The first two tests write the private lightpos field by reflection and
 * check the shadow button's floor polygon and its pixels, including after the cuboid is deleted
 * and for a photo without one. The third leaves the light unset: it clicks the shadow outline that
 * light would cast and checks that the estimated light lands within 0.1 of it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MyGeometry;
using Xunit;

namespace melreBex.Tests
{
	public class ShadowTests
	{
		// The example's cuboid: x in [1, 1.8], y in [1.2, 2.4], 0.75 high; this light stands to its front left.
		static readonly Vector3d Light = new Vector3d(4, 0.5, 4);

		/// <summary>
		/// Reads a private instance field by name. GetField returns null for an unknown name, so a
		/// renamed field makes the test fail with NullReferenceException.
		/// </summary>
		static object Field(ImageManipulator img, string name)
		{
			return typeof(ImageManipulator).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(img);
		}

		/// <summary>
		/// Projects a top corner (height 0.75) from Light onto the floor z = 0, which gives P + (P
		/// - L)·k with k = 0.75 / (4 - 0.75) ≈ 0.2308; for example, Cast(1.8, 2.4) ≈ (1.292,
		/// 2.838).
		/// </summary>
		static Vector2d Cast(double x, double y)
		{
			double k = 0.75 / (Light.z - 0.75);
			return new Vector2d(x + (x - Light.x) * k, y + (y - Light.y) * k);
		}

		/// <summary>
		/// Maps a floor point (z = 0) to a pixel through the image's camera calibrator, rounded to
		/// the nearest pixel so it can be sampled or clicked.
		/// </summary>
		static Point ImagePoint(ImageManipulator img, double x, double y)
		{
			Vector2d p = ((CameraCalibrator)Field(img, "cameracalibrator")).ComputePointImgPos(new Vector3d(x, y, 0));
			return new Point((int)Math.Round(p.x), (int)Math.Round(p.y));
		}

		[Fact]
		public void ShadowButtonCastsTheCuboidShadowAwayFromTheLightAndRemovesIt()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				typeof(ImageManipulator).GetField("lightpos", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(img, Light);
				ImageView view = form.GetimageView();
				// (1.2, 2.6) lies past the far edge y = 2.4, inside the cast shadow, whose edge
				// reaches y ≈ 2.84; (1.0 in y) lies on the light's side of the cuboid, so it stays
				// lit.
				Point behind = ImagePoint(img, 1.2, 2.6), before = ImagePoint(img, 1.6, 1.0);
				// The shadow is expected to halve each channel, using integer division.
				Color shaded = Color.FromArgb(ProgramDriver.PhotoColor.R / 2, ProgramDriver.PhotoColor.G / 2, ProgramDriver.PhotoColor.B / 2);

				ProgramDriver.Click(form, "toolStripButtonShadow");
				Assert.True(img.ShadowOn);
				// bottom corners next to and farthest from the light, and the top corners above them cast on the floor
				Vector3d[] poly = ((List<Vector3d[]>)Field(img, "currentshadowpolys")).Single();
				Vector2d[] expected = { new Vector2d(1.8, 2.4), Cast(1.8, 2.4), Cast(1, 2.4), Cast(1, 1.2), new Vector2d(1, 1.2), new Vector2d(1, 2.4) };
				for (int i = 0; i < 6; i++)
					Assert.True((new Vector2d(poly[i].x, poly[i].y) - expected[i]).Length() < 1e-9 && poly[i].z == 0, "vertex " + i);
				Assert.Equal(shaded.ToArgb(), ProgramDriver.Pixel(view, behind.X, behind.Y).ToArgb());
				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, before.X, before.Y).ToArgb());

				// A second click toggles the shadow off and restores the photo's color.
				ProgramDriver.Click(form, "toolStripButtonShadow");
				Assert.False(img.ShadowOn);
				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, behind.X, behind.Y).ToArgb());
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void DeletedCuboidTakesItsShadowAlongAndAPhotoAloneCastsNone()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				typeof(ImageManipulator).GetField("lightpos", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(img, Light);
				ImageView view = form.GetimageView();
				Point behind = ImagePoint(img, 1.2, 2.6);
				ProgramDriver.Click(form, "toolStripButtonShadow");
				Assert.NotEqual(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, behind.X, behind.Y).ToArgb());

				ProgramDriver.KeyDown(form, Keys.S);
				// Deletes the cuboid after this drag, so its shadow must vanish with it.
				ProgramDriver.Drag(view, MouseButtons.Left, new Point(240, 250), new Point(400, 360));
				ProgramDriver.KeyDown(form, Keys.Delete);
				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, behind.X, behind.Y).ToArgb());

				// The photo without a cuboid still turns the shadow on but must leave every
				// sampled pixel unchanged.
				ImageManipulator alone = ProgramDriver.Open(form, ProgramDriver.WritePhoto(false));
				ProgramDriver.Click(form, "toolStripButtonShadow");
				Assert.True(alone.ShadowOn);
				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, 300, 200).ToArgb());
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void LightEstimateRecoversTheLightThatCastTheAnnotatedShadow()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				ImageView view = form.GetimageView();
				// Shift and a rubber band round the cuboid select it
				ProgramDriver.KeyDown(form, Keys.S);
				ProgramDriver.Modifier(Keys.ShiftKey, true);
				ProgramDriver.Drag(view, MouseButtons.Left, new Point(240, 250), new Point(400, 360));
				ProgramDriver.Modifier(Keys.ShiftKey, false);

				// its shadow's outline, clicked in AssignShadow mode, then a right click ends it
				form.SetMode(ImageView.EnumOperationMode.AssignShadow);
				// Walks the shadow's outline from the lit corner (1.8, 2.4), through the three
				// cast corners, to (1, 1.2).
				Vector2d[] outline = { new Vector2d(1.8, 2.4), Cast(1.8, 2.4), Cast(1, 2.4), Cast(1, 1.2), new Vector2d(1, 1.2) };
				for (int i = 0; i < outline.Length - 1; i++)
					for (int k = 0; k < 4; k++)
					{
						// Clicks 4 evenly spaced points on each of the 4 edges (k = 0 to 3), which
						// gives 16 clicks; the end vertex is clicked separately below, for 17 in
						// all.
						Vector2d p = outline[i] * (1 - k / 4.0) + outline[i + 1] * (k / 4.0);
						Point q = ImagePoint(img, p.x, p.y);
						ProgramDriver.Mouse(view, "Down", MouseButtons.Left, q.X, q.Y);
					}
				Point last = ImagePoint(img, 1, 1.2);
				ProgramDriver.Mouse(view, "Down", MouseButtons.Left, last.X, last.Y);
				ProgramDriver.Mouse(view, "Down", MouseButtons.Right, 0, 0);

				img.StartShadowDetection();
				img.SaveLightFile(img.imagename + "_light.txt");
				// Reads the light file as space-separated numbers and compares only its first
				// three with Light.
				double[] light = File.ReadAllText(img.imagename + "_light.txt").Split(' ').Select(double.Parse).ToArray();
				Assert.True((new Vector3d(light[0], light[1], light[2]) - Light).Length() < 0.1, string.Join(" ", light));
			}
			finally
			{
				form.Close();
			}
		}
	}
}
