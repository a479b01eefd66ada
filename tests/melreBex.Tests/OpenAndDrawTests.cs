using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace melreBex.Tests
{
	public class OpenAndDrawTests
	{
		// the cuboid's vertical edge from (254.5, 340.9) to (253.8, 270.5) in the example crosses row 305 at x = 254.2
		static bool ProxyEdgeDrawn(ImageView view, Color proxycolor)
		{
			return Enumerable.Range(251, 7).Any(x => ProgramDriver.Pixel(view, x, 305).ToArgb() == proxycolor.ToArgb());
		}

		[Fact]
		public void OpeningTheExampleDrawsTheRoomAndTheCuboidOverThePhoto()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(true));
				ImageView view = form.GetimageView();
				Assert.True(ProxyEdgeDrawn(view, img.ProxyColor));
				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, 450, 400).ToArgb());
				string output = form.Controls.Find("textBoxOutputText", true)[0].Text;
				Assert.Contains("room_cfg.txt, 1 proxies", output);
				Assert.Contains("room_camera.txt", output);
				Assert.Contains("room_txt.txt", output);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void APhotoWithoutCompanionFilesIsShownAlone()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, ProgramDriver.WritePhoto(false));
				Assert.False(ProxyEdgeDrawn(form.GetimageView(), img.ProxyColor));
				Assert.Contains("not exist", form.Controls.Find("textBoxOutputText", true)[0].Text);
			}
			finally
			{
				form.Close();
			}
		}
	}
}
