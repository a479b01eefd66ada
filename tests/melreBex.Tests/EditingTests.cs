/*
 * Drives the main form through ProgramDriver with keys, mouse moves and drags on the image view,
 * then checks the 3D corners of the example's cuboid proxy and of its copies. Each test opens the
 * example photo in a fresh form and closes that form in finally. A hover in translation mode
 * selects the proxy and face under a point, and the mode key pressed afterwards (A, D, S or a
 * released F3) governs the next drag. Private fields such as polyproxies and a container's layers
 * are read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MyGeometry;
using Xunit;

namespace melreBex.Tests
{
	/// <summary>
	/// Translating, stretching and dragging the example's cuboid (x 1..1.8, y 1.2..2.4, z 0..0.75),
	/// and picking its face handle. In the view its top face's centre is at (321, 268), and its front
	/// face (x = 1.8) spans (254..365, 270..350).
	/// </summary>
	public class EditingTests
	{
		/// <summary>
		/// Screen point at the centre of the cuboid's top face, used as the handle for translating
		/// and stretching.
		/// </summary>
		static readonly Point Top = new Point(321, 268);
		/// <summary>
		/// Screen point inside the front face (x = 1.8), low in its 270..350 span and so near the
		/// floor.
		/// </summary>
		static readonly Point FrontNearFloor = new Point(300, 340);

		/// <summary>
		/// the proxy under p, picked by hovering in Translation mode
		/// </summary>
		static PolyProxy Hover(FormMain form, ImageManipulator img, Point p)
		{
			// T selects Translation mode, where a move with no button pressed picks the proxy
			// under the pointer.
			ProgramDriver.KeyDown(form, Keys.T);
			ProgramDriver.Mouse(form.GetimageView(), "Move", MouseButtons.None, p.X, p.Y);
			return img.CurrentSelectedObject;
		}

		/// <summary>
		/// where the face is in the view, from its centre a quarter of the way to its first corner
		/// </summary>
		static Point Inside(Polygon plg, double towardscorner)
		{
			// Centroid as the mean of the face's 2D points, with each point divided by the count
			// as it is added.
			Vector2d c = new Vector2d();
			foreach (Point2 p in plg.points)
				c += p.pos / plg.points.Count;
			// Moves a fraction of the way towards corner 0: 0 keeps the centroid, and 0.25 gives a
			// point well inside the face.
			c += (plg.points[0].pos - c) * towardscorner;
			// Truncated rather than rounded to whole pixels.
			return new Point((int)c.x, (int)c.y);
		}

		/// <summary>
		/// Copies the 3D corner positions before an edit, so AssertMovedBy can compare against them
		/// afterwards.
		/// </summary>
		static Vector3d[] Points(PolyProxy proxy)
		{
			return proxy.points3.Select(p => p.pos).ToArray();
		}

		static List<PolyProxy> Proxies(ImageManipulator img)
		{
			// GetValue returns the private polyproxies list itself, so the entries that
			// CopySelected adds show up in it.
			return (List<PolyProxy>)typeof(ImageManipulator).GetField("polyproxies", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(img);
		}

		static void AssertMovedBy(Vector3d[] before, PolyProxy proxy, Vector3d t)
		{
			// Every corner must have moved by t within 1e-4; a zero t asserts that nothing moved.
			// Corners are matched by index, so the proxy must keep its point order.
			for (int i = 0; i < before.Length; i++)
				Assert.True((proxy.points3[i].pos - before[i] - t).Length() < 1e-4);
		}

		[Fact]
		public void TranslationMovesTheCuboidAlongTheFaceNormalAndTheMiddleButtonScalesIt()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				PolyProxy cuboid = Hover(form, img, Top);
				Vector3d[] before = Points(cuboid);
				// A left drag 40 pixels upward from the top face moves the whole cuboid up along
				// that face's normal, +z.
				ProgramDriver.Drag(form.GetimageView(), MouseButtons.Left, Top, new Point(Top.X, Top.Y - 40));
				// Corner 0 gives the rise; AssertMovedBy then checks that every corner rose by it
				// with no x or y change.
				double dz = cuboid.points3[0].pos.z - before[0].z;
				Assert.True(dz > 0.1);
				AssertMovedBy(before, cuboid, new Vector3d(0, 0, dz));

				// scaled by e to the drag over the image height, about the centre of its base
				Hover(form, img, Top);
				before = Points(cuboid);
				// 48 pixels over the 480-pixel image height is 0.1, hence the scale factor
				// exp(0.1) checked below.
				ProgramDriver.Drag(form.GetimageView(), MouseButtons.Middle, Top, new Point(Top.X, Top.Y + 48));
				// Centre of the base: x 1..1.8 gives 1.4, y 1.2..2.4 gives 1.8, and the base now
				// sits at z = dz.
				Vector3d basecenter = new Vector3d(1.4, 1.8, dz);
				for (int i = 0; i < 8; i++)
					Assert.True((cuboid.points3[i].pos - basecenter - (before[i] - basecenter) * Math.Exp(0.1)).Length() < 1e-6);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void StretchingTheTopFaceRaisesOnlyTheTop()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				PolyProxy cuboid = Hover(form, img, Top);
				Vector3d[] before = Points(cuboid);
				// A selects stretching; the Move at Top that follows, before the drag, is the same
				// sequence every stretch in this file uses.
				ProgramDriver.KeyDown(form, Keys.A);
				ProgramDriver.Mouse(form.GetimageView(), "Move", MouseButtons.None, Top.X, Top.Y);
				ProgramDriver.Drag(form.GetimageView(), MouseButtons.Left, Top, new Point(Top.X, Top.Y - 40));
				// Corner 4 is on the top: the loop below expects corners 0..3 unchanged and
				// corners 4..7 raised by dz.
				double dz = cuboid.points3[4].pos.z - before[4].z;
				Assert.True(dz > 0.1);
				for (int i = 0; i < 8; i++)
					Assert.True((cuboid.points3[i].pos - before[i] - new Vector3d(0, 0, i < 4 ? 0 : dz)).Length() < 1e-6);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void DraggingMovesTheCuboidOverTheFloorAndItsTextureFollows()
		{
			// the photo with the cuboid painted over where it stands
			string photo = ProgramDriver.WritePhoto(true);
			// The paint whose presence on the moved front face is checked at the end.
			Color paint = Color.FromArgb(200, 60, 200);
			using (Bitmap bmp = new Bitmap(photo))
			using (Bitmap copy = new Bitmap(bmp))
			{
				// The hexagon covers the cuboid's image, and its rightmost x is 383, which the
				// front-face point must later pass.
				using (Graphics g = Graphics.FromImage(copy))
					g.FillPolygon(new SolidBrush(paint), new[] { new PointF(254, 341), new PointF(254, 270), new PointF(282, 262),
						new PointF(383, 266), new PointF(382, 332), new PointF(365, 350) });
				// The source Bitmap keeps its file open, so it is disposed before the copy is
				// saved over the same path; Dispose running again at the end of the using block
				// does nothing more.
				bmp.Dispose();
				copy.Save(photo);
			}
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, photo);
				ImageView view = form.GetimageView();
				PolyProxy cuboid = Hover(form, img, FrontNearFloor);
				Point to = new Point(FrontNearFloor.X + 100, FrontNearFloor.Y + 40);
				// The expected 3D move: the start and end screen points are projected onto face
				// polygons[0] and subtracted.
				Vector3d t = img.ProjectScreenPoint2PolyFace(new Vector2d(to.X, to.Y), cuboid.polygons[0])
					- img.ProjectScreenPoint2PolyFace(new Vector2d(FrontNearFloor.X, FrontNearFloor.Y), cuboid.polygons[0]);
				Vector3d[] before = Points(cuboid);

				ProgramDriver.KeyDown(form, Keys.D);
				ProgramDriver.Drag(view, MouseButtons.Left, FrontNearFloor, to);
				// That face is horizontal, so the move stays on the floor with no change in z.
				Assert.Equal(0, t.z, 6);
				AssertMovedBy(before, cuboid, t);
				// its front face, where the photo shows the floor
				Point front = Inside(cuboid.polygons[5], 0.25);
				Assert.True(front.X > 383);
				// Finding the paint there shows that the cuboid's texture travelled with it.
				Assert.Equal(paint.ToArgb(), ProgramDriver.Pixel(view, front.X, front.Y).ToArgb());
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void RigidTransformationPicksTheHandleOfTheFaceUnderTheMouse()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				Hover(form, img, FrontNearFloor);
				// Hovering at the front point selects the face with normal +x.
				Assert.True(img.CurrentSelectedFace.normal.x > 0.99);
				// F3 is sent as a release; a left press at Top must then reselect the top face,
				// normal +z.
				ProgramDriver.KeyUp(form, Keys.F3);
				ProgramDriver.Mouse(form.GetimageView(), "Down", MouseButtons.Left, Top.X, Top.Y);
				Assert.True(img.CurrentSelectedFace.normal.z > 0.99);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void DraggingWithNothingSelectedMovesNothing()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				PolyProxy cuboid = Hover(form, img, Top);
				Vector3d[] before = Points(cuboid);
				ProgramDriver.KeyDown(form, Keys.D);
				// (150, 420) lies off the cuboid, so the hover leaves nothing selected.
				ProgramDriver.Mouse(form.GetimageView(), "Move", MouseButtons.None, 150, 420);
				Assert.Null(img.CurrentSelectedObject);
				ProgramDriver.Drag(form.GetimageView(), MouseButtons.Left, new Point(150, 420), new Point(250, 440));
				AssertMovedBy(before, cuboid, new Vector3d());
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void AligningInTheRoomBringsTheCuboidBackThroughTheWall()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				PolyProxy cuboid = Hover(form, img, Top);
				// half a metre through the wall x = 0
				ImageManipulator.TruelyDeformProxy(cuboid, Matrix4d.TranslationMatrix(new Vector3d(-1.5, 0, 0)), new Vector3d(), 1);
				Vector3d[] before = Points(cuboid);
				img.AlignBoxInRoom(cuboid);
				// x 1..1.8 was moved to -0.5..0.3; alignment shifts it back by 0.5, so its lowest
				// x is 0 at the wall.
				AssertMovedBy(before, cuboid, new Vector3d(0.5, 0, 0));
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void PlanarRefitKeepsTheJointPartner()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				PolyProxy cuboid = Hover(form, img, Top);
				// The clone serves as a joint partner: the links point both ways, the cuboid hosts
				// the joint, and each side uses the first segment of its face 1.
				PolyProxy partner = (PolyProxy)cuboid.Clone();
				cuboid.jointproxy = partner;
				partner.jointproxy = cuboid;
				cuboid.isjointhoster = true;
				cuboid.jointline = cuboid.polygons[1].linesegments[0];
				partner.jointline = partner.polygons[1].linesegments[0];
				// RefitPlanar replaces the selected cuboid with a new proxy, which becomes the
				// current selection.
				img.RefitPlanar();
				PolyProxy quad = img.CurrentSelectedObject;
				Assert.NotSame(cuboid, quad);
				// The partner's link must now point to the new proxy, and the new proxy must link
				// back to it.
				Assert.Same(partner, quad.jointproxy);
				Assert.Same(quad, partner.jointproxy);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void StretchingPropagatesToTheCopysTopUnlessTheCopyIsFixed()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				ImageView view = form.GetimageView();
				PolyProxy cuboid = Hover(form, img, FrontNearFloor);
				// Ctrl-drag leaves a copy in place and moves the cuboid along the floor
				ProgramDriver.KeyDown(form, Keys.D);
				// Released in finally, so a failing drag does not leave Ctrl pressed.
				ProgramDriver.Modifier(Keys.ControlKey, true);
				try
				{
					ProgramDriver.Drag(view, MouseButtons.Left, FrontNearFloor, new Point(FrontNearFloor.X + 150, FrontNearFloor.Y));
				}
				finally
				{
					ProgramDriver.Modifier(Keys.ControlKey, false);
				}
				// Centroid of the moved cuboid's top face, since towardscorner is 0.
				Point top = Inside(cuboid.polygons[1], 0);
				// The moved cuboid is under its own top, and the copy left behind is under the old
				// Top point.
				Assert.Same(cuboid, Hover(form, img, top));
				PolyProxy copy = Hover(form, img, Top);
				Assert.NotSame(cuboid, copy);

				Vector3d[] before = Points(copy);
				Hover(form, img, top);
				ProgramDriver.KeyDown(form, Keys.A);
				ProgramDriver.Mouse(view, "Move", MouseButtons.None, top.X, top.Y);
				ProgramDriver.Drag(view, MouseButtons.Left, top, new Point(top.X, top.Y - 30));
				// The top started at z = 0.75, so dz is how far the stretch raised it.
				double dz = cuboid.points3[4].pos.z - 0.75;
				Assert.True(dz > 0.1);
				// The copy's top corner rose by the same dz.
				Assert.Equal(0.75 + dz, copy.points3[4].pos.z, 6);

				// fixed, the copy stays as it is
				Hover(form, img, Top);
				ProgramDriver.KeyDown(form, Keys.S);
				// After the S-mode drag over (240, 250)..(300, 360), the fixed menu item must
				// leave the copy fixed, as the next assertion checks.
				ProgramDriver.Drag(view, MouseButtons.Left, new Point(240, 250), new Point(300, 360));
				ProgramDriver.Click(form, "fixedToolStripMenuItem");
				Assert.True(copy.isfixed);
				before = Points(copy);
				// Taken again, because the first stretch moved the cuboid's top.
				top = Inside(cuboid.polygons[1], 0);
				Hover(form, img, top);
				ProgramDriver.KeyDown(form, Keys.A);
				ProgramDriver.Mouse(view, "Move", MouseButtons.None, top.X, top.Y);
				ProgramDriver.Drag(view, MouseButtons.Left, top, new Point(top.X, top.Y - 30));
				// The second stretch lifts the cuboid's top more than 0.1 above its previous
				// height, while the fixed copy stays where it was.
				Assert.True(cuboid.points3[4].pos.z > 0.75 + dz + 0.1);
				AssertMovedBy(before, copy, new Vector3d());
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void StretchingIsMirroredToASymmetricCopyButNotToAFixedOne()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				ImageView view = form.GetimageView();
				PolyProxy cuboid = Hover(form, img, Top);
				// two copies, one beside the cuboid in y and fixed, one behind it in x
				int n = Proxies(img).Count;
				img.CopySelected();
				img.CopySelected();
				PolyProxy[] copies = Proxies(img).Skip(n).ToArray();
				// copies[0] moves 1.6 in y to y 2.8..4.0, beside the cuboid; copies[1] moves -0.9
				// in x to x 0.1..0.9, behind it.
				ImageManipulator.TruelyDeformProxy(copies[0], Matrix4d.TranslationMatrix(new Vector3d(0, 1.6, 0)), new Vector3d(), 1);
				ImageManipulator.TruelyDeformProxy(copies[1], Matrix4d.TranslationMatrix(new Vector3d(-0.9, 0, 0)), new Vector3d(), 1);
				foreach (PolyProxy copy in copies)
					img.UpdateProxy(copy);
				copies[0].isfixed = true;
				// The non-local editor is created before the three proxies are selected and
				// AssignSymmetry relates them.
				img.CreateNonLocalEditor();
				img.selectedproxies.Clear();
				img.selectedproxies.AddRange(new[] { cuboid, copies[0], copies[1] });
				img.AssignSymmetry();
				Vector3d[] before = Points(copies[0]);

				// the front face (x = 1.8) pulled out; the copy behind, mirrored about x = 0.95, grows back
				Point handle = Inside(cuboid.polygons[5], 0);
				Hover(form, img, handle);
				ProgramDriver.KeyDown(form, Keys.A);
				ProgramDriver.Mouse(view, "Move", MouseButtons.None, handle.X, handle.Y);
				// Dragging the front-face handle 30 pixels down in A mode pulls the front face out
				// past x = 1.9.
				ProgramDriver.Drag(view, MouseButtons.Left, handle, new Point(handle.X, handle.Y + 30));
				double front = cuboid.points3.Max(p => p.pos.x);
				Assert.True(front > 1.9);
				// The mirror plane x = 0.95 lies midway between the copy's 0.9 and the cuboid's
				// 1.0; the mirrored front is 2 × 0.95 − front = 1.9 − front, and with front at 1.8
				// this gives the copy's 0.1.
				Assert.Equal(1.9 - front, copies[1].points3.Min(p => p.pos.x), 6);
				// The fixed copy beside the cuboid must not move.
				AssertMovedBy(before, copies[0], new Vector3d());
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void EnclosingBoxLayersRunFromTheFirstCopy()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				PolyProxy cuboid = Hover(form, img, Top);
				// a copy next to the cuboid along the box's first axis (world -y, so the copy comes first), 2 cm off along its second
				img.CopySelected();
				PolyProxy copy = Proxies(img).Last();
				// +1.2 in y puts the copy at y 2.4..3.6, against the cuboid's side; −0.02 in x is
				// the 2 cm offset.
				ImageManipulator.TruelyDeformProxy(copy, Matrix4d.TranslationMatrix(new Vector3d(-0.02, 1.2, 0)), new Vector3d(), 1);
				img.UpdateProxy(copy);
				img.selectedproxies.Clear();
				img.selectedproxies.AddRange(new[] { cuboid, copy });
				// The RepContainer built from the two selected proxies becomes the current
				// selection.
				img.MakeEnclosingBox();

				RepContainer bigbox = (RepContainer)img.CurrentSelectedObject;
				// The private layers field holds one list of layers per axis, and each layer is a
				// list of proxies.
				List<List<PolyProxy>>[] layers = (List<List<PolyProxy>>[])typeof(RepContainer).GetField("layers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bigbox);
				// Along the first axis there are two layers: the copy alone first, then the
				// cuboid.
				Assert.Equal(2, layers[0].Count);
				Assert.Same(copy, layers[0][0].Single());
				Assert.Same(cuboid, layers[0][1].Single());
			}
			finally
			{
				form.Close();
			}
		}
	}
}
