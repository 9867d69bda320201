/*
 * Watches a registry value and, once it is set, finds the matching process in the current session,
 * waits for it to exit, clears the value and sends a fixed-layout notification over a per-session
 * named pipe. The constructor copies the folder, key and value names from the supplied monitor
 * data. StartMonitor must run before any change event or StopMonitor call does anything, since it
 * creates the RegistryChangeMonitor that both use. Monitor_Changed blocks its calling thread until
 * the found process exits, then calls PostSessionMessage, which writes the message and reads a
 * 4-byte reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using SolleNor;
using System.IO.Pipes;
using VelneNia.Interfaces;

namespace VelneNia
{
	public class MonitorIndividualProcess : IMitalixRegMonitorData
	{
		/// <summary>
		/// Session of the hosting process; only processes in this same session are matched, and the
		/// pipe name uses it too.
		/// </summary>
		private int _sessionId = -1;

		public string ExeName
		{
			get
			{
				// Process.GetProcessesByName takes a name without extension, so ".exe" is
				// stripped; Replace removes every occurrence, not just a trailing one.
				return MonitorData.GetEdgeName().Replace(".exe", "");
			}
		}

		public string FolderLocation { get; set; }
		public string RegistryKeyName { get; set; }
		public string RegistryValueName { get; set; }
		public IMitalixProcessDataMonitor MonitorData { get; set; }

		public MonitorIndividualProcess(IMitalixProcessDataMonitor monitorData)
		{
			MonitorData = monitorData;
			_sessionId = Process.GetCurrentProcess().SessionId;

			FolderLocation = MonitorData.GetEdgeFolderToMonitor();
			RegistryKeyName = MonitorData.GetEdgeRegistryKeyToMonitor();
			RegistryValueName = MonitorData.GetEdgeRegistryValueToMonitor();
		}

		public void StartMonitor()
		{
			MitalixLogger.Log(LoggingLevel.Info, string.Format("{0} Monitoring registry {1}", ExeName, RegistryKeyName));

			_monitor = new RegistryChangeMonitor(this);
			// When no matching process is running in this session at startup, the watched value is
			// removed before monitoring begins.
			if (Process.GetProcessesByName(ExeName).Where(x => x.SessionId == _sessionId).Count() == 0)
			{
				_monitor.RemoveMonitorKeyValue(RegistryKeyName, RegistryValueName);
			}

			// The handler is attached before Start so a change right after starting still reaches
			// Monitor_Changed.
			_monitor._registryChangedEvent += Monitor_Changed;
			_monitor.Start();
		}


		protected void Monitor_Changed(object sender)
		{
			MitalixLogger.Log(LoggingLevel.Info, string.Format("Registry fired on '{0}'", RegistryKeyName));
			// Removing the value also raises a change event; when the value is absent the event is
			// only logged and ignored.
			if (!_monitor.DoesKeyExist(RegistryKeyName, RegistryValueName))
			{
				MitalixLogger.Log(LoggingLevel.Info, string.Format("Registry fired on '{0}' being cleared, so ignored", RegistryKeyName));
			}
			else
			{
				try
				{
					Process process = null;
					// Up to 5 lookups, sleeping 1 second after each miss except the last, so at
					// most about 4 seconds pass before giving up.
					int count = 5;

					MitalixLogger.Log(LoggingLevel.Info, string.Format("Registry Getting process '{0}'", ExeName));
					while (process == null && count > 0)
					{
						count--;
						var explorer = Process.GetProcessesByName(ExeName).Where(x => x.SessionId == _sessionId);
						if (explorer.Count() > 0)
						{
							process = explorer.First();
							MitalixLogger.Log(LoggingLevel.Info, string.Format("Registry Getting process '{0}'", process.Id));
							break;
						}
						else
						{
							if (count > 0)
							{
								MitalixLogger.Log(LoggingLevel.Info, string.Format("Registry Getting process waiting '{0}'", count));
								Thread.Sleep(1000);
							}
						}
					}

					MitalixLogger.Log(LoggingLevel.Info, string.Format("Registry Getting process '{0}' ... completed", RegistryKeyName));

					if (process != null)
					{
						MitalixLogger.Log(LoggingLevel.Info, string.Format("{0} Monitoring processId {1}", ExeName, process.Id));
						// WaitForExit has no timeout, so this handler holds its thread for the
						// whole lifetime of the process.
						process.WaitForExit();
						_monitor.RemoveMonitorKeyValue(RegistryKeyName, RegistryValueName);

						PostSessionMessage(process.Id, _sessionId, 0);

						MitalixLogger.Log(LoggingLevel.Info, string.Format("{0} Monitoring processId {1} ... completed", ExeName, process.Id));
					}
					else
					{
						MitalixLogger.Log(LoggingLevel.Warn, string.Format("{0} process not found to monitor for session {1}", ExeName, _sessionId));
					}
				}
				catch (Exception ex)
				{
					MitalixLogger.Log(LoggingLevel.Fatal, ex, string.Format("{0} process failed for {1}", ExeName, _sessionId));
				}
			}

			MitalixLogger.Log(LoggingLevel.Info, string.Format("Registry fired on '{0}' ... completed", RegistryKeyName));
		}

		protected void PostSessionMessage(int processId, int sessionId, int attached)
		{
			var filename = MonitorData.GetEdgeName();

			// Layout: process id, four zero bytes, session id, attached flag (4 bytes each), then
			// the ASCII file name and zero padding. The loop starts at name length plus 15 and
			// stops below 260, so a 5-character name gives 21 bytes plus 240 zeros, 261 in total.
			List<byte> output = new List<byte>();
			output.AddRange(BitConverter.GetBytes(processId));
			output.AddRange(BitConverter.GetBytes(0));
			output.AddRange(BitConverter.GetBytes(sessionId));
			output.AddRange(BitConverter.GetBytes(attached));
			output.AddRange(Encoding.ASCII.GetBytes(filename));
			for (int i = (filename.Length - 1) + 16; i < 260; i++)
			{
				output.Add(0);
			}

			MitalixLogger.Log(LoggingLevel.Info, string.Format("{0} Session process {1} for session {2}: Attached {3}: length {4}", ExeName, processId, sessionId, attached, output.Count()));
			var data = output.ToArray();

			using (var me = Process.GetCurrentProcess())
			{
				try
				{
					// Pipe name carries the session id, so only the listener for this session
					// receives the message.
					using (NamedPipeClientStream pipeEvent = new NamedPipeClientStream(".", string.Format("MitalixProcessNotification_{0}", me.SessionId), PipeDirection.InOut))
					{
						MitalixLogger.Log(LoggingLevel.Info, string.Format("{0} Waiting for session connection", ExeName));
						// Connect has no timeout and waits until the pipe server is available.
						pipeEvent.Connect();
						MitalixLogger.Log(LoggingLevel.Info, string.Format("{0} session connected", ExeName));

						pipeEvent.Write(data, 0, output.Count());
						pipeEvent.Flush();

						MitalixLogger.Log(LoggingLevel.Info, string.Format("{0} Session message sent", ExeName));

						int replyPid = 0;
						// The send buffer is reused for the reply; its first 4 bytes are read as a
						// process id that is only logged, never compared.
						pipeEvent.Read(data, 0, 4);
						replyPid = BitConverter.ToInt32(data, 0);

						MitalixLogger.Log(LoggingLevel.Info, string.Format("{0} Session reply received {1} compares to {2}", ExeName, replyPid, processId));
					}
				}
				catch (Exception ex)
				{
					MitalixLogger.Log(LoggingLevel.Fatal, ex, string.Format("{0} Pipe Exception", ExeName));
				}
			}
		}

		/// <summary>
		/// Does nothing when StartMonitor was never called.
		/// </summary>
		public void StopMonitor()
		{
			if (_monitor != null)
			{
				_monitor.Stop();
			}
		}

		/// <summary>
		/// These getters return the key and value names taken from the monitor data in the
		/// constructor.
		/// </summary>
		public string GetRegistryKeyToMonitor()
		{
			return RegistryKeyName;
		}

		public string GetRegistryValueToMonitor()
		{
			return RegistryValueName;
		}

		public REG_NOTIFY_CHANGE GetRegistryFilter()
		{
			return REG_NOTIFY_CHANGE.LAST_SET;
		}
		private RegistryChangeMonitor _monitor;

	}
}
