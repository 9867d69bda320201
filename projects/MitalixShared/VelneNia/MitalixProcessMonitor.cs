/*
 * Listens on a per-session named pipe for process start and stop notices, picks out browser
 * processes by name, reports them to an IMitalixProcessDataMonitor, and for each started browser
 * waits in the background to report its exit. StartMonitoringProcesses records the session and
 * starts MAX_MONITOR_THREADS listener tasks. Each listener owns one pipe instance and signals a
 * global named event once it is listening. Each notice goes through RaiseProcessEventMessage,
 * which may start a MonitorProcessStopThread task. StopMonitoringProcesses sets the shared exit
 * flag, wakes every listener with an all-zero message, then waits up to three seconds on the
 * handles collected in _waitList.
 */
using VelneNia.Interfaces;
using SolleNor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelneNia
{
    public class MitalixProcessMonitor
    {
        /// <summary>
        /// Managed mirror of the native record returned for information class 0. Every field is
        /// pointer-sized, so its size follows the process bitness. Only
        /// InheritedFromUniqueProcessId, the parent process id, is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public UIntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;

            /// <summary>
            /// Passed as the buffer length to NtQueryInformationProcess, taken from the marshalled
            /// layout rather than a fixed number.
            /// </summary>
            public int Size
            {
                get { return Marshal.SizeOf(typeof(PROCESS_BASIC_INFORMATION)); }
            }
        }

        /// <summary>
        /// Used only to read a process's parent id. A return of 0 is the NTSTATUS success code, and
        /// the struct is filled in place through the ref argument.
        /// </summary>
        [DllImport("NTDLL.DLL", SetLastError = true)]
        static extern int NtQueryInformationProcess(IntPtr hProcess,
          int processInformation, ref  PROCESS_BASIC_INFORMATION pbi,
          int cb, out int pSize);

        /// <summary>
        /// Static, so one stop request ends the loops of every instance of this class in the
        /// process. Once set it is never cleared here.
        /// </summary>
        static bool exitMonitor = false;
        EventWaitHandle _exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Handles that StopMonitoringProcesses waits on: one per listener task and one per
        /// stop-watcher task. Every access locks the list itself because tasks add and remove
        /// entries concurrently.
        /// </summary>
        List<WaitHandle> _waitList = new List<WaitHandle>();

        IMitalixProcessDataMonitor monitorData;
        /// <summary>
        /// Part of both the pipe name and the global ready-event name, so clients and the stop
        /// routine must use the same session.
        /// </summary>
        int _sessionId;
        bool _readOnlyMode;

        /// <summary>
        /// Must run before StopMonitoringProcesses, which needs _sessionId and running listeners to
        /// answer its wake-up messages. It returns as soon as the tasks are started, without
        /// waiting for the pipes to be ready.
        /// </summary>
        public void StartMonitoringProcesses(IMitalixProcessDataMonitor processData, bool readOnlyMode)
        {
            monitorData = processData;
            using (Process p = Process.GetCurrentProcess())
            {
                _sessionId = p.SessionId;
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Processing session id {0}", _sessionId));
            }

            _readOnlyMode = readOnlyMode;

            for (int i = 0; i < MAX_MONITOR_THREADS; i++)
            {
                MonitorSessionThread();
            }
        }

        /// <summary>
        /// Serves as both the number of listener tasks and the pipe's maximum instance count, so
        /// each listener can hold its own instance of the same pipe name. StopMonitoringProcesses
        /// sends one wake-up per listener using this count.
        /// </summary>
        private const int MAX_MONITOR_THREADS = 5;


        public void StopMonitoringProcesses()
        {
            // The flag is set before the listeners are woken. A listener checks it right after
            // answering a message, so a woken listener leaves its loop instead of waiting for
            // another client.
            exitMonitor = true;
            _exitEvent.Set();
            
            for (int i = 0; i < MAX_MONITOR_THREADS; i++)
            {
                // Connect has no timeout, so each iteration waits until a listener instance
                // accepts.
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(string.Format("MitalixProcessNotification_{0}", _sessionId)))
                {
                    try
                    {
                        pipeClient.Connect();
                        // 276 zero bytes match the listener's fixed message size. The leading
                        // process id reads as 0, which the listener treats as a wake-up; it
                        // answers by echoing 0 in the 4-byte reply read below.
                        Byte[] message = new Byte[276];
                        pipeClient.Write(message, 0, 276);
                        pipeClient.Read(message, 0, sizeof(Int32));
                    }
                    catch (Exception ex)
                    {
                        MitalixLogger.Log(LoggingLevel.WARNING, ex, string.Format("Exiting the process monitor thread of session {0}", _sessionId));
                    }
                }
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Exiting process monitor thread of session {0} count {1}", _sessionId, _waitList.Count));
            WaitHandle[] waitHandles;
            // The list is snapshotted under the lock because tasks may still be adding entries.
            lock (_waitList)
            {
                waitHandles = _waitList.ToArray();
            }
            // Returns once every handle is signalled or after 3000 ms. The result is not checked,
            // so a timeout still reaches the completion log.
            WaitHandle.WaitAll(waitHandles,3000);
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Exiting process monitor thread of session {0} count {1} ... completed", _sessionId, _waitList.Count));
        }

        /// <summary>
        /// Waits in a background task for a started browser process to end, then reports it to
        /// monitorData as stopped under the original processId. Firefox gets a second step. After
        /// the watched process ends, the code looks for a same-session firefox process whose parent
        /// is that process, or whose parent id reads as 0, and waits on it before reporting.
        /// </summary>
        private void MonitorProcessStopThread(int processId, BrowserName browserType)
        {
            Task.Factory.StartNew(() =>
            {

                // Registered in _waitList so StopMonitoringProcesses includes this task in its
                // wait. The event is disposed when the task ends.
                using (ManualResetEvent newEvent = new ManualResetEvent(false))
                {
                    lock (_waitList)
                    {
                        _waitList.Add(newEvent);
                    }
                    try
                    {
                        bool isFirefox = browserType == BrowserName.Firefox;
                        Exception waitException = null;
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Monitioring: Waiting for process {0} to exit", processId));
                        try
                        {
                            // GetProcessById throws when no process has this id, for example one
                            // that exited before this task ran. That case goes to the catch below.
                            using (Process waitProcess = Process.GetProcessById(processId))
                            {
                                waitProcess?.WaitForExit();
                                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Monitioring: Waiting for process {0} to exit events triggered", processId));
                            }
                        }
                        catch (Exception ex)
                        {
                            // For Firefox the error is held back and logged only if no follow-on
                            // process is found. For other browsers it is logged now and cleared,
                            // and the stop is still reported.
                            waitException = ex;
                            if (!isFirefox)
                            {
                                MitalixLogger.Log(LoggingLevel.ERROR, ex, string.Format("Thread monitor failed for waiting for process {0}", processId));
                                waitException = null;
                            }
                        }

                        if (isFirefox)
                        {
                            int newId = 0;
                            // The first same-session firefox process, other than the one already
                            // waited on, whose parent id is 0 or equals processId wins. Example:
                            // processId 4000 ended and process 4100 has parent 4000, so 4100 is
                            // waited on next.
                            foreach (var proc in Process.GetProcessesByName("firefox"))
                            {
                                try
                                {
                                    // Reading SessionId or Handle can throw for a process that has
                                    // exited or cannot be opened. Such a candidate is logged at
                                    // VERBOSE and skipped.
                                    if (proc.SessionId == _sessionId && proc.Id != processId)
                                    {
                                        PROCESS_BASIC_INFORMATION pbi = default(PROCESS_BASIC_INFORMATION);
                                        Int32 ret = 0;

                                        // Class 0 requests basic information. ret receives the
                                        // byte count written and is not used.
                                        var result = NtQueryInformationProcess(proc.Handle, 0 /*ProcessBasicInformation*/,
                                           ref pbi, pbi.Size, out ret);

                                        if (result == 0)
                                        {
                                            Int32 parentPid = pbi.InheritedFromUniqueProcessId.ToInt32();
                                            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Monitioring: Found parent {0} for process {1} to exit.", parentPid, proc.Id));
                                            if (parentPid == 0 || parentPid == processId)
                                            {
                                                newId = proc.Id;
                                                break;
                                            }
                                        };
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MitalixLogger.Log(LoggingLevel.VERBOSE, ex, "Monitioring: Processing the process list failed.");
                                }
                            }

                            // newId stays 0 when no candidate matched, leaving nothing more to
                            // wait for.
                            if (newId == 0)
                            {
                                if (waitException != null)
                                {
                                    MitalixLogger.Log(LoggingLevel.ERROR, waitException, string.Format("Thread monitor failed for waiting for process {0}", processId));
                                }
                            }
                            else
                            {
                                try
                                {
                                    using (Process waitProcess = Process.GetProcessById(newId))
                                    {
                                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Monitioring: Waiting for new process {0} to exit.", newId));
                                        waitProcess?.WaitForExit();
                                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Monitioring: Waiting for new process {0} to exit events triggered", newId));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MitalixLogger.Log(LoggingLevel.ERROR, ex, string.Format("Thread monitor failed for waiting for new process {0}", newId));
                                }
                            }
                        }
                        // Reached whether or not the waits succeeded. The report uses the original
                        // processId even when a follow-on Firefox process was the one waited on.
                        monitorData.ProcessEvent(processId, browserType, false, _readOnlyMode);
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Monitioring: Waiting for process {0} to exit ... completed", processId));

                    }
                    catch (Exception ex)
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, ex, string.Format("Thread monitor failed for process {0}", processId));
                    }

                    // Once shutdown has begun the entry stays in the list. Otherwise it is removed
                    // so finished tasks do not pile up.
                    if (!exitMonitor)
                    {
                        lock (_waitList)
                        {
                            _waitList.Remove(newEvent);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Starts one listener task. It creates a pipe instance and signals the global named event
        /// to announce readiness. It then serves one client at a time: read a fixed 276-byte
        /// message, act on it, echo the process id back, and disconnect.
        /// </summary>
        private void MonitorSessionThread()
        {
            Task.Factory.StartNew(() =>
            {
                ManualResetEvent sessionEvent = new ManualResetEvent(false);
                lock (_waitList)
                {
                    _waitList.Add(sessionEvent);
                }
                try
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Started session monitor");

                    while (!exitMonitor)
                    {
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Started session listening");
                        // The pipe exists before the ready event is set, so a client woken by that
                        // event finds an instance to connect to.
                        using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(string.Format("MitalixProcessNotification_{0}", _sessionId), PipeDirection.InOut, MAX_MONITOR_THREADS))
                        {
                            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Setting pipe ready for service event 'Mitalix_Session_Pipe_{0}'", _sessionId));
                            // OpenExisting throws if the event has not been created elsewhere. The
                            // outer catch then logs a session thread failure and this listener
                            // ends.
                            using (EventWaitHandle pipeHandle = EventWaitHandle.OpenExisting(string.Format("Global\\Mitalix_Session_Pipe_{0}", _sessionId)))
                            {
                                pipeHandle.Set();
                            }

                            MitalixLogger.Log(LoggingLevel.DEBUG, "Waiting for session connection");
                            // This loop ends only when exitMonitor is set or an exception escapes,
                            // so the outer loop then ends too. The pipe is reused through
                            // Disconnect rather than recreated for each client.
                            while (!exitMonitor)
                            {
                                pipeServer.WaitForConnection();
                                MitalixLogger.Log(LoggingLevel.DEBUG, "session connected");

                                Byte[] message = new Byte[276];
                                // Message layout: bytes 0-3 process id, 4-7 parent id, 8-11
                                // session, and 12-15 attached flag. Each is an Int32 in
                                // BitConverter's machine byte order. They are followed by 260
                                // bytes of UTF-8 name at offsets 16 to 275.
                                pipeServer.Read(message, 0, 276);
                                int processId = BitConverter.ToInt32(message, 0);

                                // An id of 0 or below carries no process. StopMonitoringProcesses
                                // sends all zeros to land here.
                                if (processId > 0)
                                {
                                    int parentProcessId = BitConverter.ToInt32(message, 4);
                                    int session = BitConverter.ToInt32(message, 8);
                                    int attached = BitConverter.ToInt32(message, 12);
                                    string name = Encoding.UTF8.GetString(message, 16, 260);
                                    // The name is NUL-padded, so it is cut at the first NUL.
                                    // Example: "firefox.exe" followed by zeros gives nullIndex 11
                                    // and the name "firefox.exe". A name that starts with NUL
                                    // keeps all 260 characters.
                                    int nullIndex = name.IndexOf('\0');
                                    if (nullIndex > 0)
                                    {
                                        name = name.Substring(0, nullIndex);
                                    }
                                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Session Found process {0} for session {1}: Attached {2}, name '{3}'", processId, session, attached, name));

                                    // A nonzero attached value becomes started = true. Zero means
                                    // the process stopped.
                                    RaiseProcessEventMessage(processId, parentProcessId, attached != 0, name.ToLower());
                                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Session Found process {0} for session {1}: Attached {2} ... Message Raised", processId, session, attached));
                                }
                                else
                                {
                                    MitalixLogger.Log(LoggingLevel.DEBUG, "Process Id is Zero, exiting.");
                                }

                                try
                                {
                                    // Echoing the process id acts as the acknowledgement that the
                                    // stop routine reads as 4 bytes. A client that is already gone
                                    // only causes a logged error, and Disconnect still runs.
                                    pipeServer.Write(BitConverter.GetBytes(processId), 0, sizeof(Int32));
                                    pipeServer.Flush();
                                }
                                catch (Exception ex)
                                {
                                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Client process end of pipe disappeared.");
                                }
                                pipeServer.Disconnect();
                            }
                        }
                    }
                    // Signalled only after a normal exit from the loops. After an exception this
                    // event is never set.
                    sessionEvent.Set();
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Started session monitor...completed");

                }
                catch (Exception ex)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Session thread failure");
                }

                if (!exitMonitor)
                {
                    lock (_waitList)
                    {
                        _waitList.Remove(sessionEvent);
                    }
                }
            });
        }

        

        /// <summary>
        /// Classifies a process by the end of its lower-cased name. It checks the Chrome, Firefox,
        /// IE and Edge names from monitorData in that order, and the first match wins. Names that
        /// match none are ignored. For a browser it reports the start or stop, and for a start it
        /// also launches the stop watcher.
        /// </summary>
        private void RaiseProcessEventMessage(int processId, int parentProcessId, bool started, string processName)
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Raising event message pid {0} parent {1} has started : {2}: Name {3}", processId, parentProcessId, started.ToString(), processName));
            try
            {
                BrowserName
                    browserType = BrowserName.Unknown;

                // Both sides are lower-cased, so case does not matter. Example: if GetChromeName
                // returned "chrome.exe", a full path ending in "\chrome.exe" would match.
                if (processName.EndsWith(monitorData.GetChromeName().ToLower()))
                {
                    browserType = BrowserName.Chrome;
                }
                else if (processName.EndsWith(monitorData.GetFirefoxName().ToLower()))
                {
                    browserType = BrowserName.Firefox;
                }
                else if (processName.EndsWith(monitorData.GetIEName().ToLower()))
                {
                    browserType = BrowserName.IE;
                }
                else if (processName.EndsWith(monitorData.GetEdgeName().ToLower()))
                {
                    browserType = BrowserName.MicrosoftEdge;
                }

                if (browserType != BrowserName.Unknown)
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Raising event message ({0}) {1} as {2}", started ? "Started" : "Stopped", processId, browserType.ToString()));
                    // A false result returns here, so no stop watcher is started for this process.
                    if (!monitorData.ProcessEvent(processId, browserType, started, _readOnlyMode))
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Not monitoring browser {0} error synchronizing the master list and the browser.", browserType.ToString()));
                        return;
                    }
                    // Only starts get a watcher. A stop notice from the pipe is reported above and
                    // nothing more.
                    if (started)
                    {
                        MonitorProcessStopThread(processId, browserType);
                    }
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, string.Format("Raising event message pid {0} has started : {1}", processId, started.ToString()));
            }
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Raising event message pid {0} has started : {1} ... completed", processId, started.ToString()));
        }
    }
}
