using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Tao.OpenGl;
using Xunit;

// One main window at a time: the tests drive WinForms and GL on one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace melreBex.Tests
{
	/// <summary>
	/// Starts the main window and drives it as a user does: opens a photo the way FormMain.LoadImage
	/// does after its file dialog, and hands mouse, key and button events to the program's own
	/// handlers.
	/// </summary>
	static class ProgramDriver
	{
		public static readonly Color PhotoColor = Color.FromArgb(90, 120, 150);

		public static FormMain Start()
		{
			FormMain form = new FormMain();
			form.Show();
			Application.DoEvents();
			return form;
		}

		/// <summary>
		/// Writes a plain 640x480 photo, with the example's companion files beside it when asked,
		/// into a new folder, and returns its file name.
		/// </summary>
		public static string WritePhoto(bool withcompanions)
		{
			string dir = Path.Combine(Path.GetTempPath(), "melreBex" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string filename = Path.Combine(dir, "room.png");
			using (Bitmap bmp = new Bitmap(640, 480))
			{
				using (Graphics g = Graphics.FromImage(bmp))
					g.Clear(PhotoColor);
				bmp.Save(filename, ImageFormat.Png);
			}
			if (withcompanions)
				foreach (string suffix in new[] { "_cfg.txt", "_camera.txt", "_txt.txt" })
					File.Copy(Path.Combine(DataDir, "room" + suffix), Path.Combine(dir, "room" + suffix));
			return filename;
		}

		static string DataDir
		{
			get { return Path.Combine(Path.GetDirectoryName(typeof(ProgramDriver).Assembly.Location), "data"); }
		}

		/// <summary>
		/// FormMain.LoadImage's steps after the file dialog returned filename.
		/// </summary>
		public static ImageManipulator Open(FormMain form, string filename)
		{
			ImageView view = form.GetimageView();
			ImageManipulator newimg = new ImageManipulator();
			newimg.parentview = view;
			newimg.ReadImage(filename);
			newimg.imagename = Path.ChangeExtension(filename, null);
			view.ImgManipulator = newimg;
			newimg.Init();
			Program.activeView = view;
			form.AddTabObject(newimg);
			view.Refresh();
			Application.DoEvents();
			return newimg;
		}

		/// <summary>
		/// Calls the view's protected mouse handler: what is "Down", "Move", "Up" or "Wheel".
		/// </summary>
		public static void Mouse(ImageView view, string what, MouseButtons button, int x, int y, int delta = 0)
		{
			Invoke(typeof(ImageView), view, "OnMouse" + what, new MouseEventArgs(button, 1, x, y, delta));
		}

		/// <summary>
		/// A left drag from one point to another in steps, as the mouse moves.
		/// </summary>
		public static void Drag(ImageView view, MouseButtons button, Point from, Point to)
		{
			Mouse(view, "Down", button, from.X, from.Y);
			for (int i = 1; i <= 10; i++)
				Mouse(view, "Move", button, from.X + (to.X - from.X) * i / 10, from.Y + (to.Y - from.Y) * i / 10);
			Mouse(view, "Up", button, to.X, to.Y);
		}

		public static void KeyDown(FormMain form, Keys keys)
		{
			Invoke(typeof(FormMain), form, "FormMain_KeyDown", null, new KeyEventArgs(keys));
		}

		public static void KeyUp(FormMain form, Keys keys)
		{
			Invoke(typeof(FormMain), form, "FormMain_KeyUp", null, new KeyEventArgs(keys));
		}

		/// <summary>
		/// Holds (or lets go of) Keys.ShiftKey or Keys.ControlKey as Control.ModifierKeys sees it: under
		/// Mono on X that is the key state table of XplatUIX11's keyboard, which X key events set.
		/// </summary>
		public static void Modifier(Keys key, bool down)
		{
			Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
			object keyboard = x11.GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			byte[] table = (byte[])keyboard.GetType()
				.GetField("key_state_table", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keyboard);
			table[(int)key] = down ? (byte)0x80 : (byte)0;
		}

		/// <summary>
		/// Clicks a toolbar button or menu item of the form by its field name.
		/// </summary>
		public static void Click(FormMain form, string name)
		{
			ToolStripItem item = (ToolStripItem)typeof(FormMain)
				.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			item.PerformClick();
			Application.DoEvents();
		}

		/// <summary>
		/// Repaints the view and reads the colour of its pixel (x, y), top-left origin.
		/// </summary>
		public static Color Pixel(ImageView view, int x, int y)
		{
			view.Refresh();
			view.MakeCurrent();
			byte[] rgb = new byte[3];
			Gl.glReadPixels(x, view.Height - 1 - y, 1, 1, Gl.GL_RGB, Gl.GL_UNSIGNED_BYTE, rgb);
			return Color.FromArgb(rgb[0], rgb[1], rgb[2]);
		}

		static void Invoke(Type type, object target, string method, params object[] args)
		{
			type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}
	}
}
