using System.Drawing;
using System.Windows.Forms;

namespace DiaryEditor
{
	/// <summary>
	/// Creates and holds the program's windows; Main calls CreateWindows once the visual styles
	/// are set.
	/// </summary>
	public static class WindowManager
	{
		public static MainWindow MainWindow = null;
		public static HTMLWindow EditorHTMLWindow = null;
		public static void CreateWindows() {
			MainWindow = new MainWindow();
			EditorHTMLWindow = new HTMLWindow();
			MainWindow.Shown += delegate {
				EditorHTMLWindow.Location = new Point(MainWindow.Right, MainWindow.Top);
				EditorHTMLWindow.Show(MainWindow);
			};
		}
	}
}
