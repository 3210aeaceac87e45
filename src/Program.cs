/*
 * Sets up visual styles, creates the windows and runs the main window's message loop.
 */
using System;
using System.Windows.Forms;

namespace DiaryEditor
{
	static class Program
	{
		[STAThread]
		static void Main() {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			WindowManager.CreateWindows();
			Application.Run(WindowManager.MainWindow);
		}
	}
}
