/*
 * Starts the main form and checks that it registers itself with Program, that output messages
 * appear in the output text box, and that opening a photo adds one tab.
 */
using System.Windows.Forms;
using Xunit;

namespace melreBex.Tests
{
	public class StartTests
	{
		[Fact]
		public void FormStartsAndShowsMessagesInTheOutputPanel()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				Assert.Same(form, Program.GetFormMain());
				Program.OutputText("read room_cfg.txt", true);
				Program.OutputText("done", false);
				TextBox output = (TextBox)form.Controls.Find("textBoxOutputText", true)[0];
				// The two messages are expected to be separated by exactly one NewLine, with
				// nothing after the last.
				Assert.Equal("read room_cfg.txt" + System.Environment.NewLine + "done", output.Text);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void OpenedPhotoIsDrawnInANewTab()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(false));
				TabControl tabs = (TabControl)form.Controls.Find("tabControlMain", true)[0];
				Assert.Single(tabs.TabPages);
				// The selected tab's Tag holds the manipulator that Open returned.
				Assert.Same(img, tabs.SelectedTab.Tag);
				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(form.GetimageView(), 300, 200).ToArgb());
			}
			finally
			{
				form.Close();
			}
		}
	}
}
