/*
 * Starts the program with its main window, and hands the statics that the other classes call on
 * to that window: text for the output panel, the status bar and the property grid.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace melreBex
{
    public static class Program
    {
        /// <summary>
        /// The view of the last opened image; FormMain.LoadImage sets it.
        /// </summary>
        public static ImageView activeView;

        [STAThread]
        static void Main()
        {
            Application.Run(new FormMain());
        }

        /// <summary>
        /// The open main window, or null before it is shown.
        /// </summary>
        public static FormMain GetFormMain()
        {
            return Application.OpenForms.OfType<FormMain>().FirstOrDefault();
        }

        public static void OutputText(string s, bool newLine)
        {
            FormMain form = GetFormMain();
            if (form != null)
                form.OutputText(s, newLine);
        }

        public static void SetStatus(string s)
        {
            FormMain form = GetFormMain();
            if (form != null)
                form.SetSatus(s);
        }

        public static void SetPropertyGridObject(MeshRecord rec)
        {
            FormMain form = GetFormMain();
            if (form != null)
                form.SetPropertyGridObject(rec);
        }
    }
}
