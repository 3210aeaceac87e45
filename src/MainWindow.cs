/*
 * Edits a diary through a tree of its entries, a text box for the selected entry and a panel of
 * that entry's photos. Opening a file builds a ZafehouseDiary, fills the tree so that each node's
 * Tag holds its entry, and passes the diary's HTML to SharedVariables.SetHTML. Selecting a node
 * sets SharedVariables' current entry, and ShowCurrentEntry, subscribed to CurrentEntryChanged,
 * fills the text box and photo panel. Typing writes back into the entry, renames its node and
 * rebuilds the HTML. The showingEntry flag keeps the view's own writes from counting as edits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DiaryEditor
{
	public class MainWindow : Form
	{
		public TreeView EntryTree = new TreeView();
		public TextBox EntryText = new TextBox();
		FlowLayoutPanel PhotoPanel = new FlowLayoutPanel();
		// Set while an entry is put into the view, so that showing it is not taken as an edit.
		bool showingEntry = false;

		public MainWindow() {
			Text = "DiaryEditor";
			Size = new Size(700, 600);
			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
			// The tests click menu items by position (File then Entry; Open, Save, Exit), so
			// reordering these items breaks them.
			fileMenu.DropDownItems.Add("&Open...", null, OpenClicked);
			fileMenu.DropDownItems.Add("&Save", null, SaveClicked);
			fileMenu.DropDownItems.Add("E&xit", null, delegate { Close(); });
			ToolStripMenuItem entryMenu = new ToolStripMenuItem("&Entry");
			entryMenu.DropDownItems.Add("&Delete", null, DeleteClicked);
			menu.Items.Add(fileMenu);
			menu.Items.Add(entryMenu);
			MainMenuStrip = menu;

			EntryTree.Dock = DockStyle.Left;
			EntryTree.Width = 250;
			// Keeps the selected node highlighted while focus is in the text box.
			EntryTree.HideSelection = false;
			EntryTree.AfterSelect += delegate(object sender, TreeViewEventArgs e) {
				// Every node's Tag is a DiaryEntry put there by AddNodes.
				SharedVariables.SetCurrentEntry((ZafehouseDiary.DiaryEntry)e.Node.Tag);
			};
			EntryText.Multiline = true;
			EntryText.ScrollBars = ScrollBars.Vertical;
			EntryText.Dock = DockStyle.Top;
			EntryText.Height = 120;
			EntryText.TextChanged += EntryTextChanged;
			PhotoPanel.Dock = DockStyle.Fill;
			PhotoPanel.AutoScroll = true;
			// Docked controls are laid out from the last added to the first.
			Controls.Add(PhotoPanel);
			Controls.Add(EntryText);
			Controls.Add(EntryTree);
			Controls.Add(menu);

			SharedVariables.CurrentEntryChanged += ShowCurrentEntry;
			FormClosed += delegate {
				// Diary stays null until a load succeeds, so there may be nothing to dispose.
				if (SharedVariables.Diary != null) SharedVariables.Diary.Dispose();
			};
		}

		/// <summary>
		/// Returns false, with nothing loaded, when the file is no diary archive.
		/// </summary>
		public bool OpenDiary(string fileName) {
			// The old diary, tree and HTML are cleared before loading, so a failed load leaves
			// Diary null, the tree empty and the HTML empty.
			if (SharedVariables.Diary != null) SharedVariables.Diary.Dispose();
			SharedVariables.Diary = null;
			SharedVariables.SetCurrentEntry(null);
			ClearEntryView();
			EntryTree.Nodes.Clear();
			SharedVariables.SetHTML("");
			ZafehouseDiary diary = new ZafehouseDiary();
			string html;
			// Any exception from loading or from building the HTML counts as not a diary; the
			// half-loaded diary is disposed.
			try {
				diary.LoadDiary(fileName);
				// Throws when LoadDiary found no diary.xml.
				html = diary.GetDiaryAsHTML();
			} catch (Exception) {
				diary.Dispose();
				return false;
			}
			// Diary is set only after both steps succeeded.
			SharedVariables.Diary = diary;
			AddNodes(EntryTree.Nodes, diary.DiaryEntries);
			SharedVariables.SetHTML(html);
			return true;
		}

		/// <summary>
		/// Recurses so that nesting is kept: for example, Day 1, then 08:00, then Kitchen with its
		/// four children.
		/// </summary>
		void AddNodes(TreeNodeCollection nodes, ZafehouseDiary.DiaryEntryList entries) {
			foreach (ZafehouseDiary.DiaryEntry de in entries) {
				TreeNode node = nodes.Add(de.ToString());
				node.Tag = de;
				AddNodes(node.Nodes, de.DiaryEntries);
			}
		}

		void ClearEntryView() {
			// Writing EntryText raises TextChanged, so the flag makes EntryTextChanged ignore it.
			// ReadOnly is reset because photo entries set it.
			showingEntry = true;
			EntryText.Text = "";
			EntryText.ReadOnly = false;
			while (PhotoPanel.Controls.Count > 0) PhotoPanel.Controls[0].Dispose();
			showingEntry = false;
		}

		void ShowCurrentEntry() {
			ClearEntryView();
			// Set again because ClearEntryView turned it back off.
			showingEntry = true;
			ZafehouseDiary.DiaryEntry de = SharedVariables.CurrentEntry;
			// A null current entry matches no branch and leaves the view cleared.
			if (de is ZafehouseDiary.PhotoDiaryEntry) {
				ZafehouseDiary.PhotoDiaryEntry pde = (ZafehouseDiary.PhotoDiaryEntry)de;
				EntryText.ReadOnly = true;
				// When PhotoFileName is null, as for the composite entry in the tests, the Photos
				// keys are joined, giving "a.png, b.png".
				EntryText.Text = pde.PhotoFileName ?? string.Join(", ", pde.Photos.Keys);
				// A photo whose file is missing from the archive has a null Photo and gets no
				// picture box.
				if (pde.Photo != null) AddPhoto(pde.Photo);
				foreach (Image image in pde.Photos.Values) AddPhoto(image);
			} else if (de is ZafehouseDiary.TextDiaryEntry) {
				EntryText.Text = ((ZafehouseDiary.TextDiaryEntry)de).Text;
			} else if (de is ZafehouseDiary.LocationDiaryEntry) {
				EntryText.Text = ((ZafehouseDiary.LocationDiaryEntry)de).Location;
			} else if (de is ZafehouseDiary.TimeDiaryEntry) {
				EntryText.Text = ((ZafehouseDiary.TimeDiaryEntry)de).Time;
			} else if (de is ZafehouseDiary.DayDiaryEntry) {
				EntryText.Text = ((ZafehouseDiary.DayDiaryEntry)de).Date;
			}
			showingEntry = false;
		}

		/// <summary>
		/// Each image goes in a fixed 200 by 200 box; Zoom keeps its aspect ratio.
		/// </summary>
		void AddPhoto(Image image) {
			PictureBox pictureBox = new PictureBox();
			pictureBox.Image = image;
			pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
			pictureBox.Size = new Size(200, 200);
			PhotoPanel.Controls.Add(pictureBox);
		}

		void EntryTextChanged(object sender, EventArgs e) {
			ZafehouseDiary.DiaryEntry de = SharedVariables.CurrentEntry;
			// Photo entries are read-only here, so text changes never reach them.
			if (showingEntry || de == null || de is ZafehouseDiary.PhotoDiaryEntry) return;
			if (de is ZafehouseDiary.TextDiaryEntry) {
				((ZafehouseDiary.TextDiaryEntry)de).Text = EntryText.Text;
			} else if (de is ZafehouseDiary.LocationDiaryEntry) {
				((ZafehouseDiary.LocationDiaryEntry)de).Location = EntryText.Text;
			} else if (de is ZafehouseDiary.TimeDiaryEntry) {
				((ZafehouseDiary.TimeDiaryEntry)de).Time = EntryText.Text;
			} else if (de is ZafehouseDiary.DayDiaryEntry) {
				((ZafehouseDiary.DayDiaryEntry)de).Date = EntryText.Text;
			}
			// The selected node is the one whose Tag is the current entry, and its text is the
			// entry's ToString, so the tree follows the edit.
			EntryTree.SelectedNode.Text = de.ToString();
			UpdateHTML();
		}

		void UpdateHTML() {
			// The XML is refreshed first so that the HTML is built from the edited entries.
			SharedVariables.Diary.UpdateDiaryXML();
			SharedVariables.SetHTML(SharedVariables.Diary.GetDiaryAsHTML());
		}

		void DeleteClicked(object sender, EventArgs e) {
			ZafehouseDiary.DiaryEntry de = SharedVariables.CurrentEntry;
			// With nothing selected Delete does nothing; the tests rely on this.
			if (de == null) return;
			// Taken before the selection is cleared below.
			TreeNode node = EntryTree.SelectedNode;
			de.Delete();
			SharedVariables.SetCurrentEntry(null);
			EntryTree.SelectedNode = null;
			node.Remove();
			ClearEntryView();
			UpdateHTML();
		}

		void OpenClicked(object sender, EventArgs e) {
			using (OpenFileDialog dialog = new OpenFileDialog()) {
				// The && runs OpenDiary only after OK, and the message shows only when OpenDiary
				// returns false.
				if (dialog.ShowDialog(this) == DialogResult.OK && !OpenDiary(dialog.FileName))
					MessageBox.Show(this, dialog.FileName + " is no diary archive.", Text);
			}
		}

		void SaveClicked(object sender, EventArgs e) {
			// Saving with no diary loaded is a no-op.
			if (SharedVariables.Diary == null) return;
			SharedVariables.Diary.SaveDiary();
			SharedVariables.SetHTML(SharedVariables.Diary.GetDiaryAsHTML());
		}
	}
}
