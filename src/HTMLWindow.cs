using System.Drawing;
using System.Windows.Forms;

namespace DiaryEditor
{
	/// <summary>
	/// Shows the diary's HTML as its markup: Mono's WebBrowser control draws nothing.
	/// </summary>
	public class HTMLWindow : Form
	{
		public TextBox HTMLText = new TextBox();
		public HTMLWindow() {
			Text = "Diary as HTML";
			StartPosition = FormStartPosition.Manual;
			Size = new Size(500, 600);
			HTMLText.Multiline = true;
			HTMLText.ReadOnly = true;
			HTMLText.ScrollBars = ScrollBars.Both;
			HTMLText.Dock = DockStyle.Fill;
			Controls.Add(HTMLText);
		}
		public void SetHTML(string html) {
			HTMLText.Text = html;
		}
	}
}
