/*
 * Opens generated 640x480 photos through ProgramDriver and checks what the program makes of them:
 * pixels read back from the GL view, the output text box, and the line segments detected in the
 * image. Each test starts its own main window and closes it in a finally block, so a failing
 * assert does not leave a window open for the next test.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using MyGeometry;
using System.Windows.Forms;
using Xunit;

namespace melreBex.Tests
{
	public class OpenAndDrawTests
	{
		// the cuboid's vertical edge from (254.5, 340.9) to (253.8, 270.5) in the example crosses row 305 at x = 254.2
		static bool ProxyEdgeDrawn(ImageView view, Color proxycolor)
		{
			// The seven columns 251..257 span three pixels on either side of 254, which allows for
			// rounding of the edge's crossing point.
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
				// A pixel off the cuboid edge must still show the single colour WritePhoto fills
				// the photo with, so the photo itself is drawn under the overlay.
				Assert.Equal(ProgramDriver.PhotoColor.ToArgb(), ProgramDriver.Pixel(view, 450, 400).ToArgb());
				string output = form.Controls.Find("textBoxOutputText", true)[0].Text;
				// The output names each companion file it reads, and the cfg entry also reports
				// how many proxies it holds.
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
		public void OpeningAPhotoFindsTheEdgesOfABoxInIt()
		{
			string filename = ProgramDriver.WritePhoto(false);
			using (Bitmap bmp = new Bitmap(filename))
			{
				using (Graphics g = Graphics.FromImage(bmp))
					g.FillRectangle(Brushes.Black, 200, 150, 240, 160);
				// Saved as a second file with ".png" appended because the Bitmap keeps its source
				// file open while it is drawn on.
				bmp.Save(filename + ".png", ImageFormat.Png);
			}
			FormMain form = ProgramDriver.Start();
			try
			{
				ImageManipulator img = ProgramDriver.Open(form, filename + ".png");
				// imglines is private, so it is read by reflection, and this field name must match
				// the one in ImageManipulator.
				LineSegment[] lines = (LineSegment[])typeof(ImageManipulator)
					.GetField("imglines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(img);
				// a long line along each side of the box: top and bottom rows 150 and 310, columns 200 and 440
				Func<Vector2d, Vector2d, bool> along = (a, b) => lines.Any(l => l.length > 100 &&
					ImageManipulator.Distance2LineSegment(l.u.pos, a, b) < 3 && ImageManipulator.Distance2LineSegment(l.v.pos, a, b) < 3);
				// Each side passes only if some segment longer than 100 has both ends within 3
				// pixels of it.
				Assert.True(along(new Vector2d(200, 150), new Vector2d(440, 150)));
				Assert.True(along(new Vector2d(200, 310), new Vector2d(440, 310)));
				Assert.True(along(new Vector2d(200, 150), new Vector2d(200, 310)));
				Assert.True(along(new Vector2d(440, 150), new Vector2d(440, 310)));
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
				// Without companion files no proxy is loaded, so row 305 holds no proxy colour and
				// the output reports the missing file.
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
