/*
 * Exercises main-form controls found by name: tab switching and closing, the panel toggles, the
 * view tool's status text and wheel zoom, and a property edit, each checked through the view's
 * pixels or state. Two tests drive a ColorTableView and a SegmentationViewer directly and call
 * their private event handlers by reflection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace melreBex.Tests
{
	/// <summary>
	/// The main window's own features: tabs, panels, the view tool with the wheel, and the property grid.
	/// </summary>
	public class FormTests
	{
		static T Find<T>(FormMain form, string name) where T : Control
		{
			// Searches all nested controls and takes the first match; a missing name throws on the
			// empty array.
			return (T)form.Controls.Find(name, true)[0];
		}

		[Fact]
		public void TabsSwapTheImageAndClosingRenumbersTheRest()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator first = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				ImageManipulator second = ProgramDriver.Open(form, ProgramDriver.WritePhoto(false));
				ImageView view = form.GetimageView();
				// The photo opened last becomes the view's manipulator.
				Assert.Same(second, view.ImgManipulator);

				Find<TabControl>(form, "tabControlMain").SelectedIndex = 0;
				Assert.Same(first, view.ImgManipulator);

				// With the first tab selected, closing hands the view to the second photo and
				// renumbers it to tab index 0.
				Find<Button>(form, "buttonCloseModel").PerformClick();
				Assert.Same(second, view.ImgManipulator);
				Assert.Equal(0, second.TabIndex);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void PanelButtonsHideAndShowTheirPanels()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				SplitContainer right = Find<SplitContainer>(form, "splitContainer1");
				SplitContainer bottom = Find<SplitContainer>(form, "splitContainer2");
				// Each button toggles Panel2 of its split container: the first press collapses it
				// and the second shows it again.
				Find<Button>(form, "buttonShowHideRightPanel").PerformClick();
				Find<Button>(form, "buttonShowHideDownPanel").PerformClick();
				Assert.True(right.Panel2Collapsed && bottom.Panel2Collapsed);
				Find<Button>(form, "buttonShowHideRightPanel").PerformClick();
				Find<Button>(form, "buttonShowHideDownPanel").PerformClick();
				Assert.False(right.Panel2Collapsed || bottom.Panel2Collapsed);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void ViewToolShowsTheMousePositionAndTheWheelZoomsOut()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ProgramDriver.Open(form, ProgramDriver.WritePhoto(false));
				ImageView view = form.GetimageView();
				ProgramDriver.Click(form, "toolStripButtonViewTool");
				ProgramDriver.Mouse(view, "Move", MouseButtons.None, 120, 80);
				// The status bar's first item shows the pointer position in view pixels.
				Assert.Equal("(120, 80)", Find<StatusStrip>(form, "statusStrip1").Items[0].Text);

				// At x = 600 the view shows the photo before any zoom.
				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, 600, 200).ToArgb());
				// A wheel delta of -120 is one notch down, which zooms out.
				ProgramDriver.Mouse(view, "Wheel", MouseButtons.None, 300, 200, -120);
				// the photo is 0.9 of its width now, 576 pixels
				Assert.Equal(Color.White.ToArgb(), ProgramDriver.Pixel(view, 600, 200).ToArgb());
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void PropertyGridEditRedrawsTheView()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(false));
				PropertyGrid grid = Find<PropertyGrid>(form, "propertyGrid1");
				Assert.Same(img, grid.SelectedObject);
				// what the grid does when the user sets RenderLayerImage to False
				TypeDescriptor.GetProperties(grid.SelectedObject)["RenderLayerImage"].SetValue(grid.SelectedObject, false);
				// With the layer image off, the view at (300, 200) shows the white background.
				Assert.Equal(Color.White.ToArgb(), ProgramDriver.Pixel(form.GetimageView(), 300, 200).ToArgb());
			}
			finally
			{
				form.Close();
			}
		}

		static object Call(object target, string name, params object[] args)
		{
			// Invokes a private instance method by name; any exception it throws comes wrapped in
			// a TargetInvocationException and fails the test.
			return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}

		[Fact]
		public void ColorTableShowsEqualValuesAndIgnoresClicksOnCellsWithoutPixels()
		{
			using (ColorTableView table = new ColorTableView())
			{
				// an all-zero grid is the lowest value: blue, and white in grey
				table.SetData(new[] { new double[] { 0, 0 }, new double[] { 0, 0 } });
				foreach (bool normalized in new[] { true, false })
				{
					// The same all-zero data is checked in both normalization modes.
					table.NormalizeZeroOne = normalized;
					FieldInfo colors = typeof(ColorTableView).GetField("colorValue", BindingFlags.NonPublic | BindingFlags.Instance);
					FieldInfo grays = typeof(ColorTableView).GetField("grayScaleValue", BindingFlags.NonPublic | BindingFlags.Instance);
					Assert.Equal(Color.Blue.ToArgb(), ((Color[][])colors.GetValue(table))[1][1].ToArgb());
					Assert.Equal(Color.White.ToArgb(), ((Color[][])grays.GetValue(table))[1][1].ToArgb());
				}
				// more columns than the control is pixels wide: a click shows no value
				table.SetData(new[] { new double[table.Width + 1] });
				Call(table, "ColorTableView_Click", table, EventArgs.Empty);
			}
		}

		[Fact]
		public void MiddleButtonOpensTheSaveMenuWithoutPaintingOrSegmenting()
		{
			// An 80 × 60 photo with 120 in every channel.
			Image<Bgr, byte> photo = new Image<Bgr, byte>(80, 60);
			photo.SetValue(120);
			SegmentationViewer viewer = new SegmentationViewer(photo);
			try
			{
				viewer.Show();
				// a left stroke paints the foreground colour, and its release segments the photo
				foreach (string what in new[] { "MouseDown", "MouseMove", "MouseUp" })
					Call(viewer, "ImageBox_" + what, viewer.ImageBox, new MouseEventArgs(MouseButtons.Left, 1, what == "MouseDown" ? 5 : 15, 5, 0));
				// Kept so the test can check later that the middle button does not replace it.
				Image<Bgr, byte> segmented = viewer.drawimage;
				// a middle press, a move and the release
				foreach (string what in new[] { "MouseDown", "MouseMove", "MouseUp" })
					Call(viewer, "ImageBox_" + what, viewer.ImageBox, new MouseEventArgs(MouseButtons.Middle, 1, what == "MouseDown" ? 40 : 60, 45, 0));
				viewer.ContextMenuStrip.Close();
				Image<Bgr, byte> layer = (Image<Bgr, byte>)typeof(SegmentationViewer)
					.GetField("layer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewer);
				// Emgu indexes [row, column]: (x 10, y 5) lies on the left stroke, painted white,
				// while (x 50, y 45) on the middle stroke stays black.
				Assert.Equal(new Bgr(255, 255, 255), layer[5, 10]);
				Assert.Equal(new Bgr(0, 0, 0), layer[45, 50]);
				// Still the same image object, so the middle stroke started no segmentation.
				Assert.Same(segmented, viewer.drawimage);
			}
			finally
			{
				viewer.Close();
			}
		}
	}
}
