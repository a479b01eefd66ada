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
				Assert.Equal("read room_cfg.txt" + System.Environment.NewLine + "done", output.Text);
			}
			finally
			{
				form.Close();
			}
		}
	}
}
