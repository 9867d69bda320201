using VelneNia.Interfaces;

namespace VelneNia.Data {
	public class MitalixProcessMonitorData : IMitalixProcessDataMonitor {
		MasterListManager listMgr;

		public MitalixProcessMonitorData(MasterListManager masterListMgr) {
			listMgr = masterListMgr;
		}

		/// <summary>
		/// Used to get the chrome process name for monitoring
		/// </summary>
		/// <returns>the process name of chrome on this system</returns>
		public string GetChromeName() {
			return "Chrome.exe";
		}

		/// <summary>
		/// Used to get the Edge process name for monitoring
		/// </summary>
		/// <returns>the process name of Edge on this system</returns>
		public string GetEdgeName() {
			return "MicrosoftEdge.exe";
		}

		/// <summary>
		/// Used to get the Firefox process name for monitoring
		/// </summary>
		/// <returns>the process name of Firefox on this system</returns>
		public string GetFirefoxName() {
			return "Firefox.exe";
		}

		/// <summary>
		/// Used to get the IExplore process name for monitoring
		/// </summary>
		/// <returns>the process name of IExplore on this system</returns>
		public string GetIEName() {
			return "IExplore.exe";
		}


		public bool ProcessEvent(int processId, BrowserName browserType, bool started, bool readOnlyMode) {
			bool process = true;
			if(started) {
				if(readOnlyMode) {
					listMgr.SyncBrowserListFromMasterForReadOnly(browserType);
				} else {
					process = listMgr.SyncBrowserListFromMaster(browserType);
				}
			} else {
				listMgr.SyncMasterList(browserType);
			}
			return process;
		}
	}
}
