/*
 * Drives MainWindow through the one pair of windows that WindowManager makes. The static
 * constructor creates and shows them once, and each test starts with OpenDiary, which clears the
 * tree, entry and HTML first. Tests act as a user would: they set SelectedNode, type into
 * EntryText and click menu items by position. Results are read from the tree, SharedVariables and
 * the HTML window's text box. Because all tests share this state, the assembly turns off parallel
 * runs.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DiaryEditor.Tests
{
	/// <summary>
	/// Runs the jobs through the windows that WindowManager makes, as the program's start does.
	/// </summary>
	public class WindowTests
	{
		static WindowTests() {
			WindowManager.CreateWindows();
			// Showing the main window raises Shown, which shows the HTML window.
			WindowManager.MainWindow.Show();
		}

		static MainWindow Main {
			get { return WindowManager.MainWindow; }
		}

		static string HTML {
			get { return WindowManager.EditorHTMLWindow.HTMLText.Text; }
		}

		/// <summary>
		/// Indices are positions: (0, 1) is File, Save and (1, 0) is Entry, Delete.
		/// </summary>
		static void ClickMenu(int menu, int item) {
			((ToolStripMenuItem)Main.MainMenuStrip.Items[menu]).DropDownItems[item].PerformClick();
		}

		static TreeNode KitchenText {
			// Day 1, then 08:00, then Kitchen, then its first child, the text entry.
			get { return Main.EntryTree.Nodes[0].Nodes[0].Nodes[0].Nodes[0]; }
		}

		[Fact]
		public void OpenFillsTheTreeAndTheHTMLWindow() {
			Assert.True(Main.OpenDiary(Archives.MakeDiary()));
			Assert.Equal(new[] { "Day 1", "Day 2" }, Main.EntryTree.Nodes.Cast<TreeNode>().Select(n => n.Text));
			TreeNode kitchen = Main.EntryTree.Nodes[0].Nodes[0].Nodes[0];
			Assert.Equal("08:00", kitchen.Parent.Text);
			Assert.Equal("Kitchen", kitchen.Text);
			// The four children are the text, kitchen.png, the composite and missing.png.
			Assert.Equal(4, kitchen.Nodes.Count);
			// The Tag is the diary's own entry object, so edits through it reach the diary.
			Assert.Same(SharedVariables.Diary.GetAllDiaryEntries()[2], kitchen.Tag);
			Assert.Contains("Day 1", HTML);
			Assert.Contains("We found tins of food.", HTML);
		}

		[Fact]
		public void SelectThenEditChangesTheEntryTheNodeAndTheHTML() {
			Main.OpenDiary(Archives.MakeDiary());
			TreeNode node = KitchenText;
			// Setting SelectedNode raises AfterSelect, which makes this node's entry current.
			Main.EntryTree.SelectedNode = node;
			Assert.Same(node.Tag, SharedVariables.CurrentEntry);
			Assert.Equal("We found tins of food.", Main.EntryText.Text);

			// Setting Text raises TextChanged, which writes into the entry as typing would.
			Main.EntryText.Text = "We ate.";
			Assert.Equal("We ate.", ((ZafehouseDiary.TextDiaryEntry)node.Tag).Text);
			Assert.Equal("We ate.", node.Text);
			Assert.Contains("We ate.", HTML);
			Assert.DoesNotContain("We found tins of food.", HTML);
		}

		[Fact]
		public void DeleteRemovesTheEntryFromTreeAndHTML() {
			Main.OpenDiary(Archives.MakeDiary());
			// OpenDiary cleared the current entry, so this Delete removes nothing.
			ClickMenu(1, 0);
			Assert.Equal(2, Main.EntryTree.Nodes.Count);

			// Nodes[1] is Day 2.
			Main.EntryTree.SelectedNode = Main.EntryTree.Nodes[1];
			ClickMenu(1, 0);
			Assert.Equal(new[] { "Day 1" }, Main.EntryTree.Nodes.Cast<TreeNode>().Select(n => n.Text));
			Assert.Null(SharedVariables.CurrentEntry);
			Assert.Equal("", Main.EntryText.Text);
			Assert.DoesNotContain("Day 2", HTML);
			Assert.DoesNotContain("The door held.", HTML);
		}

		[Fact]
		public void SaveWritesTheEdit() {
			string path = Archives.MakeDiary();
			Main.OpenDiary(path);
			Main.EntryTree.SelectedNode = KitchenText;
			Main.EntryText.Text = "We ate.";
			ClickMenu(0, 1);

			ZafehouseDiary saved = new ZafehouseDiary();
			saved.LoadDiary(path);
			// Index 3 in depth-first order is Kitchen's text entry.
			Assert.Equal("We ate.", saved.GetAllDiaryEntries()[3].ToString());
		}

		[Fact]
		public void TheWrongFileIsReportedAndLoadsNothing() {
			// A diary is loaded first so that each failed open is seen clearing it.
			Main.OpenDiary(Archives.MakeDiary());
			string textFile = Path.GetTempFileName();
			File.WriteAllText(textFile, "no zip");
			foreach (string path in new[] { textFile, Archives.MakeWithBrokenImage() }) {
				Assert.False(Main.OpenDiary(path));
				Assert.Empty(Main.EntryTree.Nodes);
				Assert.Null(SharedVariables.Diary);
				Assert.Equal("", HTML);
			}
		}
	}
}
