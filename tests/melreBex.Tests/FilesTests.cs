/*
 * Round-trips the manipulator's companion files. The saved camera is compared entry by entry with
 * the example's camera file, a room configuration saved from two opens of one photo must match as
 * text, and hexagon text must come back unchanged. The face and texture files must exist after
 * saving. The last test labels part of a painted photo and checks that a saved proxy texture holds
 * both that paint and transparent texels.
 */
using System.Drawing;
using System.IO;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace melreBex.Tests
{
	/// <summary>
	/// The companion files that the manipulator writes read back as it reads them, and the proxies'
	/// own textures.
	/// </summary>
	public class FilesTests
	{
		/// <summary>
		/// Parses a camera file with CameraCalibrator.Read; GeometryTests uses it too, to read the
		/// example camera.
		/// </summary>
		internal static CameraCalibrator ReadCamera(string filename)
		{
			CameraCalibrator camera = new CameraCalibrator();
			using (StreamReader sr = new StreamReader(filename))
				camera.Read(sr);
			return camera;
		}

		[Fact]
		public void SavedCameraAndRoomReadBackAsTheExampleWasRead()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				string photo = ProgramDriver.WritePhoto(true);
				// Companion files are named from the photo's path without its extension, plus a
				// suffix.
				string name = Path.ChangeExtension(photo, null);
				CameraCalibrator example = ReadCamera(name + "_camera.txt");
				ImageManipulator first = ProgramDriver.Open(form, photo);

				first.SaveCameraParameters(name + "_saved_camera.txt");
				CameraCalibrator saved = ReadCamera(name + "_saved_camera.txt");
				// K and R are 3 × 3 and t is a 3-vector, each compared to 9 decimal places.
				for (int i = 0; i < 3; i++)
				{
					for (int k = 0; k < 3; k++)
					{
						Assert.Equal(example.camera_K[i, k], saved.camera_K[i, k], 9);
						Assert.Equal(example.camera_R[i, k], saved.camera_R[i, k], 9);
					}
					Assert.Equal(example.camera_t[i], saved.camera_t[i], 9);
				}

				first.SaveRoomConfiguration(name + "_cfg.txt");
				string written = File.ReadAllText(name + "_cfg.txt");
				// A second manipulator opened from the same photo must save identical text.
				ImageManipulator second = ProgramDriver.Open(form, photo);
				second.SaveRoomConfiguration(name + "_again.txt");
				Assert.Equal(written, File.ReadAllText(name + "_again.txt"));

				// the room's and proxies' faces are saved beside the photo
				first.LoadLayeringImage(photo);
				first.SaveObjectsAndTextures();
				Assert.True(File.Exists(name + "_room_0.png") && File.Exists(name + "_room_0.ply"));
				Assert.True(File.Exists(name + "_proxy_0.png") && File.Exists(name + "_proxy_0.ply"));
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void HexagonsReadBackAsWrittenWithAnEmptyOneKept()
		{
			string dir = Path.GetDirectoryName(ProgramDriver.WritePhoto(false));
			string six = Path.Combine(dir, "room.six");
			// Two hexagons of twelve numbers each with an empty line between them; the trailing
			// spaces and the empty line must survive the round trip.
			string text = "1 2 3 4 5 6 7 8 9 10 11 12 \n\n100 200 110 210 120 220 130 230 140 240 150 250 \n";
			File.WriteAllText(six, text);
			ImageManipulator manipulator = new ImageManipulator();
			manipulator.ReadHexagons(six);
			manipulator.SaveHexagons(six + "2");
			Assert.Equal(text, File.ReadAllText(six + "2"));
		}

		[Fact]
		public void BoundTexturesAreThePhotoOverTheFacesLabelledPixelsAndSaveWithTheirFaces()
		{
			FormMain form = ProgramDriver.Start();
			try
			{
				// the lower part of the cuboid's front face, (255, 341) (365, 350) (366, 276) (254, 271), is red and labelled
				string photo = ProgramDriver.WritePhoto(true);
				// A rectangle inside the lower part of the front face, painted red in the photo
				// and set to 255 in the mask.
				Rectangle labelled = new Rectangle(270, 310, 80, 25);
				Image<Gray, byte> mask = new Image<Gray, byte>(640, 480);
				Bitmap painted;
				// The photo is copied into a new Bitmap so that its file can be overwritten.
				using (Bitmap bmp = new Bitmap(photo))
					painted = new Bitmap(bmp);
				using (painted)
				{
					using (Graphics g = Graphics.FromImage(painted))
						g.FillRectangle(Brushes.Red, labelled);
					painted.Save(photo);
				}
				for (int y = labelled.Top; y < labelled.Bottom; y++)
					for (int x = labelled.Left; x < labelled.Right; x++)
						mask.Data[y, x, 0] = 255;
				ImageManipulator manipulator = ProgramDriver.Open(form, photo);
				manipulator.AssignImagePixelLabel(mask, 1);
				// The view's rendering context is made current before BindTextures.
				form.GetimageView().MakeCurrent();
				manipulator.BindTextures();
				manipulator.SaveProxyTextures();

				string name = Path.ChangeExtension(photo, null);
				bool found = false;
				// Proxy textures are numbered from 0, and the loop stops at the first missing
				// index.
				for (int i = 0; File.Exists(name + "_proxy_" + i + ".png"); i++)
				{
					Assert.Contains("comment TextureFile room_proxy_" + i + ".png", File.ReadAllText(name + "_proxy_" + i + ".ply"));
					using (Bitmap texture = new Bitmap(name + "_proxy_" + i + ".png"))
					{
						bool red = false, clear = false;
						for (int y = 0; y < texture.Height; y++)
							for (int x = 0; x < texture.Width; x++)
							{
								Color c = texture.GetPixel(x, y);
								red |= c.ToArgb() == Color.Red.ToArgb();
								clear |= c.A == 0;
							}
						// A texture counts only if it has an exactly red texel, from the labelled
						// region, and a fully transparent one.
						found |= red && clear;
					}
				}
				Assert.True(found);
			}
			finally
			{
				form.Close();
			}
		}
	}
}
