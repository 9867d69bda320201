/*
 * Holds one default shortcut entry; the string fields start empty rather than null.
 */
using VelneNia.Interfaces;

namespace VelneNia.Data {

	public class MitalixDefaultItem {
		public SHORTCUT_TYPE typeEnum;
		public string url = string.Empty;
		public string title = string.Empty;
		public string folder = string.Empty;
		/// <summary>
		/// Defaults to the bar shortcut type unless set otherwise.
		/// </summary>
		public string type = MitalixShortCutManager.BAR_SHORTCUT;
	}
}
