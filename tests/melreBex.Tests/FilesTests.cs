using System.IO;
using Xunit;

namespace melreBex.Tests
{
	/// <summary>
	/// The companion files that the manipulator writes read back as it reads them.
	/// </summary>
	public class FilesTests
	{
		static CameraCalibrator ReadCamera(string filename)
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
				string name = Path.ChangeExtension(photo, null);
				CameraCalibrator example = ReadCamera(name + "_camera.txt");
				ImageManipulator first = ProgramDriver.Open(form, photo);

				first.SaveCameraParameters(name + "_saved_camera.txt");
				CameraCalibrator saved = ReadCamera(name + "_saved_camera.txt");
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
				ImageManipulator second = ProgramDriver.Open(form, photo);
				second.SaveRoomConfiguration(name + "_again.txt");
				Assert.Equal(written, File.ReadAllText(name + "_again.txt"));
			}
			finally
			{
				form.Close();
			}
		}
	}
}
