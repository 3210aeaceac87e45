/*
 * Holds the application-wide diary and the selected entry in static state. SetCurrentEntry stores
 * an entry and raises CurrentEntryChanged only for a non-null one. SetHTML forwards markup to the
 * editor HTML window.
 */
namespace DiaryEditor
{
	public static class SharedVariables
	{
		public static ZafehouseDiary Diary = null;
		private static ZafehouseDiary.DiaryEntry _CurrentEntry = null;
		public delegate void CurrentEntryChangedHandler();
		public static event CurrentEntryChangedHandler CurrentEntryChanged;
		public static ZafehouseDiary.DiaryEntry CurrentEntry {
			get {
				return _CurrentEntry;
			}
		}
		public static void SetCurrentEntry(ZafehouseDiary.DiaryEntry de) {
			_CurrentEntry = de;
			if (_CurrentEntry != null) CurrentEntryChanged();
		}
        public static void SetHTML(string HTML) {
            WindowManager.EditorHTMLWindow.SetHTML(HTML);
        }
	}
}
