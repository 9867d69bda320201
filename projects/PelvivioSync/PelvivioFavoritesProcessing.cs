/*
 * Runs favorites syncing for one session. ProcessFavorites builds a MasterListManager, registers a
 * sync object for each browser the configuration enables, loads the master list, starts process
 * monitoring and then blocks on a named event for the current session. StopProcessFavorites is the
 * counterpart: on logoff it waits for the managed browsers in this session to exit and syncs each
 * one, then sets that event so ProcessFavorites resumes, stops monitoring and cleans up. masterMgr
 * is created in ProcessFavorites, so StopProcessFavorites with isLogoff true relies on
 * ProcessFavorites having run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VelneNia.Interfaces;
using LorlaTro;
using LorlaTro.Chrome;
using LorlaTro.Interfaces;
using LorlaTro.BrowserConfigurations;
using VelneNia.BrowserManagers;
using VelneNia;
using VelneNia.Data;
using LorlaTro.RegistrySystem;
using SolleNor;
using Microsoft.Win32;
using System.Threading;

namespace PelvivioFav
{
    class PelvivioFavoritesProcessing : IDisposable
    {
        /// <summary>
        /// Each manager stays null until ProcessConfiguration creates it, and it stays null if that
        /// browser is disabled or fails to initialise.
        /// </summary>
        QuavoZoSyncBrowser chromeMgr = null;
        MitalixEdgeSyncBrowser edgeMgr = null;
        CynoTecSyncBrowser firefoxMgr = null;
        MitalixIESyncBrowser ieMgr = null;
        MasterListManager masterMgr = null;

        IFavoritesConfiguration _pelvivioConfig;
        IMitalixRegistrySystem _regSystem;
        IMitalixFileSystem _fileSystem;

        /// <summary>
        /// Name of the event that ProcessFavorites waits on and StopProcessFavorites sets; both
        /// open it and neither creates it, so it must already exist.
        /// </summary>
        string commsEventName = string.Empty;

        public PelvivioFavoritesProcessing(IFavoritesConfiguration pelvivioConfig, IMitalixRegistrySystem regSystem, IMitalixFileSystem fileSystem)
        {
            _pelvivioConfig = pelvivioConfig;
            _regSystem = regSystem;
            _fileSystem = fileSystem;
            using (var curProc = Process.GetCurrentProcess())
            {
                // The Global prefix places the event in the namespace shared across sessions, and
                // the session id keeps one name per session; session 2 gives
                // "Global\Mitalix_Session_2".
                commsEventName = string.Format("Global\\Mitalix_Session_{0}", curProc.SessionId);
            }
        }

        /// <summary>
        /// Filled by ProcessConfiguration and passed to LoadMasterList; it is appended to and never
        /// cleared.
        /// </summary>
        private List<DefaultBrowserFavorites> browserDefaults = new List<DefaultBrowserFavorites>();

        /// <summary>
        /// Needs masterMgr to be set first, because each enabled browser is passed to
        /// AddBrowserToHandle. Each browser has its own try block, so one that throws is logged and
        /// left out while the others are still added.
        /// </summary>
        private void ProcessConfiguration()
        {
            if (_pelvivioConfig.ProcessChrome)
            {
                try
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Added: Processing Chrome");
                    var config = new ChromeBrowserConfiguration(new QuavoZoHelper(_regSystem));
                    chromeMgr = new QuavoZoSyncBrowser(config, _fileSystem);
                    masterMgr.AddBrowserToHandle(chromeMgr);
                }
                catch (Exception ex)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Failed to initialise Chrome. Chrome will not be managed by PelvivioSync during this session.");
                }
            }
            if (_pelvivioConfig.ProcessEdge)
            {
                try
                {
                    // Edge is only registered when the release and policy check passes; otherwise
                    // a warning is logged and Edge is skipped without an error.
                    if (IsOkayToSyncEdgeOnWindows1809())
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, "Added: Processing Edge");
                        var config = new EdgeBrowserConfiguration(_regSystem);
                        // The release number here comes from the configuration, not from
                        // WhichWindow10Version.
                        edgeMgr = new MitalixEdgeSyncBrowser(config, _fileSystem, _pelvivioConfig.GetWindows10ReleaseNumber());
                        masterMgr.AddBrowserToHandle(edgeMgr);
                    }
                    else
                    {
                        MitalixLogger.Log(LoggingLevel.WARNING, "The OS is not suitable for Syncing Edge");
                    }
                }
                catch (Exception ex)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Failed to initialise Edge. Edge will not be managed by PelvivioSync during this session.");
                }
            }
            if (_pelvivioConfig.ProcessFirefox)
            {
                try
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Added: Processing Firefox");
                    var config = new FirefoxBrowserConfiguration();
                    firefoxMgr = new CynoTecSyncBrowser(config, _fileSystem);
                    masterMgr.AddBrowserToHandle(firefoxMgr);
                }
                catch (Exception ex)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Failed to initialise Firefox. Firefox will not be managed by PelvivioSync during this session.");
                }
            }
            if (_pelvivioConfig.ProcessIE)
            {
                try
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Added: Processing IE");
                    var config = new IEBrowserConfiguration();
                    ieMgr = new MitalixIESyncBrowser(config, _fileSystem, _regSystem);
                    masterMgr.AddBrowserToHandle(ieMgr);
                    MitalixLogger.Log(LoggingLevel.INFO, "Verifying whether Internet Explorer Tab shutdown delay is enabled");
                }
                catch (Exception ex)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Failed to initialise Internet Explorer. Internet Explorer will not be managed by PelvivioSync during this session.");
                }
            }
            // All four defaults are added in the order Chrome, Edge, Firefox, IE, whether or not
            // that browser is enabled or was initialised.
            browserDefaults.Add(_pelvivioConfig.ChromeFavoritesDefaultList);
            browserDefaults.Add(_pelvivioConfig.EdgeFavoritesDefaultList);
            browserDefaults.Add(_pelvivioConfig.FirefoxFavoritesDefaultList);
            browserDefaults.Add(_pelvivioConfig.IEFavoritesDefaultList);
        }

        /// <summary>
        /// Reads ReleaseId under HKLM and parses it as an integer, so "1809" gives 1809. A missing
        /// value or one that does not parse gives -1.
        /// </summary>
        public int WhichWindow10Version()
        {
            int outValue = -1;
            object value = _regSystem.GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");
            if (value == null || !int.TryParse(value.ToString(), out outValue))
            {
                // TryParse sets outValue to 0 when it fails, so -1 is set again to mark the value
                // as unknown.
                outValue = -1;
            }
            return outValue;
        }

        /// <summary>
        /// A release below 1809, including -1 for unknown, always passes. From 1809 on, the Edge
        /// policy value AllowPrelaunch must be present, boxed as an int and equal to 0. So 1903
        /// with no policy gives false, and 1803 gives true whatever the policy is.
        /// </summary>
        public bool IsOkayToSyncEdgeOnWindows1809()
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Validating if Operating System is Window 10 1809 (or above) and AllowPreLaunch GPO is set to zero");
            bool isOkay = false;
            int releaseId = WhichWindow10Version();
            if (releaseId >= 1809)
            {
                object value = _regSystem.GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\MicrosoftEdge\Main", "AllowPrelaunch");
                // The exact type check means a value read back as a string or any other type fails
                // even if it reads "0".
                if (value != null && value.GetType() == typeof(int) && (int)value == 0)
                {
                    isOkay = true;
                }
            }
            else
            {
                isOkay = true;
            }
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Release Id {0} check has return {1}", (releaseId == -1) ? "Not set" : releaseId.ToString(), isOkay));
            return isOkay;
        }

        /// <summary>
        /// Blocks the calling thread until the session event is signalled. The order matters: the
        /// tab setting is written first, masterMgr exists before ProcessConfiguration adds browsers
        /// to it, and LoadMasterList runs only after the browsers and browserDefaults are filled
        /// in.
        /// </summary>
        public void ProcessFavorites()
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Processing Favorites");
            IETabShutdownDelaySetup();

            MitalixLogger.Log(LoggingLevel.INFO, "Loading master lists");
            masterMgr = new MasterListManager(_fileSystem);
            ProcessConfiguration();
            masterMgr.LoadMasterList(_pelvivioConfig.ProcessingFolder, _pelvivioConfig.MasterfileName, browserDefaults, _pelvivioConfig.BrowserSpecificList);

            MitalixLogger.Log(LoggingLevel.INFO, "Started monitoring for changes");
            MitalixProcessMonitor monitor = new MitalixProcessMonitor();
            // ReadOnlyMode from the configuration is passed straight to the monitor.
            monitor.StartMonitoringProcesses(new MitalixProcessMonitorData(masterMgr), _pelvivioConfig.ReadOnlyMode);

            try
            {
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Process event waiting: {0}", commsEventName));
                // OpenExisting throws if the event does not exist. That exception is caught below,
                // so monitoring is stopped straight away instead of waiting.
                using (EventWaitHandle waitHandle = EventWaitHandle.OpenExisting(commsEventName))
                {
                    // There is no timeout, so this returns only once StopProcessFavorites, or any
                    // other holder of the event, sets it.
                    waitHandle.WaitOne();
                }
                MitalixLogger.Log(LoggingLevel.INFO, "Process event waiting...completed");
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Waiting for service event to exit failed");
            }

            MitalixLogger.Log(LoggingLevel.INFO, "Stopped monitoring");
            monitor.StopMonitoringProcesses();
            // Teardown runs here as well, so the registry values are also removed when the wait
            // ends without StopProcessFavorites, for example after the open failed.
            IETabShutdownDelayTeardown();
            MitalixLogger.Log(LoggingLevel.INFO, "Processing Favorites ... Completed");
        }

        /// <summary>
        /// Writes TabShutdownDelay = 0 under HKCU through Microsoft.Win32 directly rather than
        /// through _regSystem. CreateSubKey opens the key or creates it if it is missing.
        /// </summary>
        private void IETabShutdownDelaySetup()
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("IE tab shutdown policy is {0}.", (_pelvivioConfig.IETabShutdownDelay) ? "enabled" : "disabled"));
            if (_pelvivioConfig.IETabShutdownDelay)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Creating TabShutdownDelay.");
                using (var regKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main"))
                {
                    regKey.SetValue("TabShutdownDelay", 0);
                    MitalixLogger.Log(LoggingLevel.INFO, "Created TabShutdownDelay.");
                }
                // On a 64-bit OS the same value is also written under the Wow6432Node path of
                // HKCU.
                if (Environment.Is64BitOperatingSystem)
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Creating TabShutdownDelay WOW6432.");
                    using (var regKey = Registry.CurrentUser.CreateSubKey(@"Software\Wow6432Node\Microsoft\Internet Explorer\Main"))
                    {
                        regKey.SetValue("TabShutdownDelay", 0);
                        MitalixLogger.Log(LoggingLevel.INFO, "Created TabShutdownDelay.");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the values that IETabShutdownDelaySetup wrote, through _regSystem, and is gated
        /// by the same configuration flag.
        /// </summary>
        private void IETabShutdownDelayTeardown()
        {
            string valueName = @"TabShutdownDelay";
            string registryKey = @"Software\Microsoft\Internet Explorer\Main";
            string registryWow64Key = @"Software\Wow6432Node\Microsoft\Internet Explorer\Main";

            MitalixLogger.Log(LoggingLevel.INFO, string.Format("IE tab shutdown policy is {0}.", (_pelvivioConfig.IETabShutdownDelay) ? "enabled" : "disabled"));
            if (_pelvivioConfig.IETabShutdownDelay)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Tearing down TabShutdownDelay.");
                _regSystem.DeleteRegistryValue(MitalixRegistrySystem.RegistryHive.CurrentUser, registryKey, valueName);
                if (Environment.Is64BitOperatingSystem)
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Tearing down TabShutdownDelay WOW6432node.");
                    _regSystem.DeleteRegistryValue(MitalixRegistrySystem.RegistryHive.CurrentUser, registryWow64Key, valueName);
                }
            }
        }

        /// <summary>
        /// OpenExisting is outside any try block, so if the event is missing this throws before the
        /// event is set and ProcessFavorites stays blocked.
        /// </summary>
        public void StopProcessFavorites(bool isLogoff)
        {
            IETabShutdownDelayTeardown();
            MitalixLogger.Log(LoggingLevel.INFO, "Processing Favorites setting comms event.");
            using (EventWaitHandle waitHandle = EventWaitHandle.OpenExisting(commsEventName))
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                if (isLogoff)
                {
                    // This instance is built with null and used only to look up browser process
                    // names.
                    MitalixProcessMonitorData procData = new MitalixProcessMonitorData(null);

                    Dictionary<BrowserName, string> browserList = new Dictionary<BrowserName, string>();

                    // Only browsers registered with masterMgr are checked. A BrowserName with no
                    // case below keeps an empty name and is skipped.
                    foreach (var browserName in masterMgr.BrowsersManaged())
                    {
                        string processName = string.Empty;
                        MitalixLogger.Log(LoggingLevel.INFO, string.Format("Checking browser {0} running", browserName));
                        switch (browserName)
                        {
                            case BrowserName.Chrome: processName = procData.GetChromeName(); break;
                            case BrowserName.Firefox: processName = procData.GetFirefoxName(); break;
                            case BrowserName.IE: processName = procData.GetIEName(); break;
                            case BrowserName.MicrosoftEdge: processName = procData.GetEdgeName(); break;
                        }
                        // GetProcessesByName takes a name without the extension, so "chrome.exe"
                        // becomes "chrome". Lowercasing first means ".EXE" is stripped too.
                        processName = processName.ToLower().Replace(".exe", "");
                        // This check counts processes in every session; the filter for the current
                        // session is applied in the next loop.
                        if (!string.IsNullOrEmpty(processName) && Process.GetProcessesByName(processName).Length > 0) 
                        {
                            browserList.Add(browserName, processName);
                        }
                    }
                    foreach (BrowserName name in browserList.Keys)
                    {
                        // Only processes in this process's session are waited on, so browsers
                        // running in other sessions on the machine are ignored.
                        var sessionProcesses = Process.GetProcessesByName(browserList[name]).Where(x => x.SessionId.Equals(currentProcess.SessionId));
                        MitalixLogger.Log(LoggingLevel.INFO, string.Format("Checking browser {0} stopped", name));
                        foreach (Process item in sessionProcesses)
                        {
                            try{
                                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Checking process {0} exited", item.Id));
                                // WaitForExit has no timeout, so logoff waits as long as the
                                // user's browser stays open. A failure on one process is logged
                                // and the loop moves on.
                                item.WaitForExit();
                            }catch(Exception ex){
                                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown waiting for the browsers to close on logoff.");
                            }
                        }
                        // A browser is synced only after all its session processes are gone, and
                        // only if it was running when checked above.
                        masterMgr.SyncMasterList(name);
                    }
                }
                // Set is called last, so the logoff syncs finish before ProcessFavorites wakes up
                // and stops monitoring.
                waitHandle.Set();
            }
        }

        /// <summary>
        /// Only the Firefox manager is disposed here.
        /// </summary>
        public void Dispose()
        {
            if (firefoxMgr != null)
            {
                firefoxMgr.Dispose();
            }
        }
    }
}
