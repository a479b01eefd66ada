using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace melreBex.Tests
{
	/// <summary>
	/// The main window's own jobs: tabs, panels, the view tool with the wheel, and the property grid.
	/// </summary>
	public class FormTests
	{
		static T Find<T>(FormMain form, string name) where T : Control
		{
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
				Assert.Same(second, view.ImgManipulator);

				Find<TabControl>(form, "tabControlMain").SelectedIndex = 0;
				Assert.Same(first, view.ImgManipulator);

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
				Assert.Equal("(120, 80)", Find<StatusStrip>(form, "statusStrip1").Items[0].Text);

				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, 600, 200).ToArgb());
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
				Assert.Equal(Color.White.ToArgb(), ProgramDriver.Pixel(form.GetimageView(), 300, 200).ToArgb());
			}
			finally
			{
				form.Close();
			}
		}
	}
}
