/*
 * Drives the example's single cuboid through the main window's own key, mouse and menu handlers. A
 * test first picks a mode with a key, then drags or clicks in the view, and then reads the
 * selection state from the ImageManipulator. Rubber bands over known empty and occupied areas are
 * used to tell whether a proxy exists at a place. The copy-and-paste test opens two tabs and
 * relies on the mouse position at paste time to decide where the copy lands.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace melreBex.Tests
{
	/// <summary>
	/// Selecting, fixing, deleting, copying and pasting the example's cuboid, and PrevFP. The cuboid
	/// stands at about (250..385, 260..350) in the view, the floor in front of it at (100..240, 380..470).
	/// </summary>
	public class SelectionTests
	{
		/// <summary>
		/// Each rectangle is given as the two corners the drag goes between. This one encloses the
		/// cuboid with a margin.
		/// </summary>
		static readonly Point[] OverCuboid = { new Point(240, 250), new Point(400, 360) };
		/// <summary>
		/// This rectangle holds no proxy in the example, so a selection here stays null unless
		/// something has been pasted onto the floor.
		/// </summary>
		static readonly Point[] OverFloor = { new Point(100, 380), new Point(240, 470) };

		static void RubberBand(FormMain form, Point[] rect)
		{
			// S is pressed first so that the left drag is handled as a rubber-band selection.
			ProgramDriver.KeyDown(form, Keys.S);
			ProgramDriver.Drag(form.GetimageView(), MouseButtons.Left, rect[0], rect[1]);
		}

		[Fact]
		public void RubberBandSelectsTheCuboidAndCtrlRemovesIt()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				RubberBand(form, OverCuboid);
				Assert.NotNull(img.CurrentSelectedObject);
				// The example has one proxy, so the selection list must hold exactly the current
				// object.
				Assert.Equal(new[] { img.CurrentSelectedObject }, img.selectedproxies);

				// Control.ModifierKeys reads the key state table, not key events. Ctrl is released
				// in finally so that a failure does not leave it held for later tests in the same
				// process.
				ProgramDriver.Modifier(Keys.ControlKey, true);
				try
				{
					RubberBand(form, OverCuboid);
				}
				finally
				{
					ProgramDriver.Modifier(Keys.ControlKey, false);
				}
				// With Ctrl held, the same rubber band removes the cuboid from the selection
				// instead of adding it.
				Assert.Empty(img.selectedproxies);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void FixedTogglesTheSelectedCuboid()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				RubberBand(form, OverCuboid);
				ProgramDriver.Click(form, "fixedToolStripMenuItem");
				Assert.True(img.CurrentSelectedObject.isfixed);
				// A second click turns the flag back off.
				ProgramDriver.Click(form, "fixedToolStripMenuItem");
				Assert.False(img.CurrentSelectedObject.isfixed);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void SelectFacePicksTheTopFaceUnderTheMouse()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				ProgramDriver.KeyDown(form, Keys.F);
				// F selects faces, and (320, 268) lies just below the top of the cuboid's area, on
				// its upper face. A normal z near 1 means that face points up.
				ProgramDriver.Mouse(form.GetimageView(), "Down", MouseButtons.Left, 320, 268);
				Polygon face = img.CurrentSelectedFace;
				Assert.True(face.normal.z > 0.99);
				Assert.Same(face.hostproxy, img.CurrentSelectedObject);
				// Fixed in this mode acts on the proxies of the selected faces
				ProgramDriver.Click(form, "fixedToolStripMenuItem");
				Assert.True(face.hostproxy.isfixed);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void DeleteRemovesTheCuboidAndTheNextEditDoesNotBringItBack()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				RubberBand(form, OverCuboid);
				// InitEdit is called before Delete so that the editor holds the proxies that the
				// mouse-up below takes over.
				img.InitEdit();
				ProgramDriver.KeyDown(form, Keys.Delete);
				Assert.Null(img.CurrentSelectedObject);
				// a stretch's mouse-up propagates and takes the editor's proxies
				ProgramDriver.KeyDown(form, Keys.A);
				// The mouse-up is at (10, 10), away from the cuboid, and the rubber band that
				// follows must find nothing there.
				ProgramDriver.Mouse(form.GetimageView(), "Up", MouseButtons.Left, 10, 10);
				RubberBand(form, OverCuboid);
				Assert.Null(img.CurrentSelectedObject);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void CuboidCopiedInOneTabIsPastedOnTheFloorOfAnother()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator from = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				RubberBand(form, OverCuboid);
				// Ctrl+C copies the selected cuboid from the first tab.
				ProgramDriver.KeyDown(form, Keys.Control | Keys.C);

				ImageManipulator to = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				RubberBand(form, OverFloor);
				// The floor of the second tab is empty before the paste.
				Assert.Null(to.CurrentSelectedObject);
				// The mouse position at paste time decides the target: (170, 425) is inside
				// OverFloor.
				ProgramDriver.Mouse(form.GetimageView(), "Move", MouseButtons.None, 170, 425);
				ProgramDriver.KeyDown(form, Keys.Control | Keys.V);
				RubberBand(form, OverFloor);
				Assert.NotNull(to.CurrentSelectedObject);
				// as big as the objects already there: the copied cuboid itself
				Assert.NotSame(from.selectedproxies[0], to.CurrentSelectedObject);
				// Compared to three decimals, the copy keeps the original's zlen.
				Assert.Equal(from.selectedproxies[0].zlen, to.CurrentSelectedObject.zlen, 3);

				// a second paste elsewhere, with nothing under the mouse in Translation, adds another copy and
				// leaves the first where it is
				ProgramDriver.KeyDown(form, Keys.T);
				// (520, 425) lies inside the rectangle selected below, away from the first copy.
				ProgramDriver.Mouse(form.GetimageView(), "Move", MouseButtons.None, 520, 425);
				ProgramDriver.KeyDown(form, Keys.Control | Keys.V);
				RubberBand(form, new[] { new Point(450, 380), new Point(600, 470) });
				PolyProxy second = to.CurrentSelectedObject;
				// Each copy is selected in its own rectangle, so two distinct copies must exist.
				RubberBand(form, OverFloor);
				Assert.NotNull(second);
				Assert.NotNull(to.CurrentSelectedObject);
				Assert.NotSame(second, to.CurrentSelectedObject);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void DeleteWithNothingSelectedAndPasteWithAnEmptyClipboardChangeNothing()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				ProgramDriver.KeyDown(form, Keys.Delete);
				ProgramDriver.Mouse(form.GetimageView(), "Move", MouseButtons.None, 170, 425);
				ProgramDriver.KeyDown(form, Keys.Control | Keys.V);
				RubberBand(form, OverFloor);
				// Neither key changed anything: the floor is still empty and the cuboid was not
				// deleted.
				Assert.Null(img.CurrentSelectedObject);
				RubberBand(form, OverCuboid);
				Assert.NotNull(img.CurrentSelectedObject);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void PrevFPSelectsThePreviousElement()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				((Button)form.Controls.Find("PrevFP", true)[0]).PerformClick();
				// On a freshly opened example, PrevFP selects the single proxy and makes it the
				// only entry in the selection list.
				Assert.NotNull(img.CurrentSelectedObject);
				Assert.Equal(new[] { img.CurrentSelectedObject }, img.selectedproxies);
			}
			finally
			{
				form.Close();
			}
		}
	}
}
