/*
 * Decides whether a URL may open in the browser that reported it and, when it may not, starts or
 * focuses the browser the configuration assigns to it. ValidateWhetherURLIsAllowedOnBrowser
 * matches the URL against the configured URL mappings. When another browser owns the URL, it asks
 * ValidateBrowserIsInstalled whether that browser exists. LaunchAlternativeBrowser then reuses an
 * open Internet Explorer window, or starts the browser process and focuses one of its windows.
 * Subclasses supply ProcessURLRequest, and the two named-pipe methods pass requests or exit
 * messages to other redirector processes whose pipe names carry the current session ID.
 */
using SolleNor;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace VelreBex
{
    /// <summary>
    /// Shared logic for the redirector entry points; the configuration, registry access and license
    /// flag are fixed at construction and read by the validation methods.
    /// </summary>
    public abstract class BrowserRedirectorBase : IExtensionBase
    {

        private BrowserRedirectorConfigurationSettings _configuration;
        private LorlaTro.RegistrySystem.IMitalixRegistrySystem _regSystem;
        /// <summary>
        /// When false, ValidateWhetherURLIsAllowedOnBrowser allows every URL without consulting the
        /// mappings.
        /// </summary>
        private bool _validLicense;

        public BrowserRedirectorBase(BrowserRedirectorConfigurationSettings configuration, LorlaTro.RegistrySystem.IMitalixRegistrySystem regSystem, bool validLicense)
        {
            _configuration = configuration;
            _regSystem = regSystem;
            _validLicense = validLicense;
        }

        /// <summary>
        /// Implemented by each subclass as the work the process does once Main has picked that
        /// subclass from the command line.
        /// </summary>
        public abstract void ProcessURLRequest();


        /// <summary>
        /// Validates whether the URL is allowed in the particuar browser based on Browser Redirector Configuration.
        /// </summary>
        /// <param name="browserDetails"></param>
        /// <returns></returns>
        public URLAllowedResponse ValidateWhetherURLIsAllowedOnBrowser(BrowserURL browserDetails)
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Determining whether URL: '{0}' is allowed on browser: '{1}'.",
                browserDetails.URL, browserDetails.Browser));

            // The response starts as allowed and keeps the URL exactly as received, because the
            // trailing-slash trim below runs only after this copy; each early return hands it back
            // unchanged.
            URLAllowedResponse response = new URLAllowedResponse()
            {
                URL = browserDetails.URL,
                TabID = browserDetails.TabID,
                Allowed = true
            };

            if (!_validLicense)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Invalid license detected. Browser redirector not executing.");
                return response;
            }

            // A browser reported as UNKNOWN, in any letter case, cannot be matched to a mapping,
            // so the URL is let through.
            if (browserDetails.Browser.Equals("UNKNOWN", StringComparison.CurrentCultureIgnoreCase))
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Unknown browser detected. Unable to redirect. Allowing URL to continue.");
                return response;
            }

            // TrimEnd strips every trailing slash, so a URL ending in '//' loses both; the trim
            // changes the caller's BrowserURL object, not the response.
            if (browserDetails.URL.EndsWith("/"))
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Removing final '/' off URL.");
                browserDetails.URL = browserDetails.URL.TrimEnd('/');
            }

            // Writes each mapping and its URL patterns to the log on every call, one line per
            // pattern.
            MitalixLogger.Log(LoggingLevel.INFO, "Configuration:");
            _configuration.URLMappings.ForEach(x =>
                {
                    MitalixLogger.Log(LoggingLevel.INFO, $"Browser {x.Browser}. URLS");
                    x.URLs.ForEach(y => MitalixLogger.Log(LoggingLevel.INFO, $"      {y}"));
                    MitalixLogger.Log(LoggingLevel.INFO, "");
                }
            );

            // A mapping matches when any of its patterns occurs anywhere in the lowercased URL;
            // the patterns themselves are not lowercased, so only lowercase patterns can match.
            // For example, a URL ending in '/Reports/Q1' becomes '.../reports/q1' and matches the
            // pattern 'reports'. Where is lazy, so each of the calls below evaluates it again.
            IEnumerable<URLMappings> urls = _configuration.URLMappings.Where(x => x.URLs.Any(y => browserDetails.URL.ToLower().Contains(y)));
            
            // No mapping claims the URL, so any browser may open it.
            if (urls == null || urls.Count() == 0 )
            {
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("URL: '{0}' is allowed on browser: '{1}.", browserDetails.URL, browserDetails.Browser));
                return response;
            }

            //Check if URL is allowed only in the current browser.
            if (urls.FirstOrDefault( x => x.Browser.Equals(browserDetails.Browser, StringComparison.CurrentCultureIgnoreCase)) != null)
            {
                // At least one matching mapping names the current browser, so the URL stays here
                // even when other mappings also match it.
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("URL: '{0}' is allowed on browser: '{1}.", browserDetails.URL, browserDetails.Browser));
                return response;
            }
            
            // No matching mapping names the current browser, so the first match in configuration
            // order decides the alternative browser.
            URLMappings alternativeBrowser = urls.First();
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("URL: '{0}' is allowed on browser: '{1} only.", browserDetails.URL, alternativeBrowser.Browser));
            // The check above found no matching mapping for the current browser, so this
            // comparison yields false here, and the installed check below makes the decision.
            response.Allowed = browserDetails.Browser.Equals(alternativeBrowser.Browser, StringComparison.CurrentCultureIgnoreCase);

            response.AlternativeBrowser = alternativeBrowser.Browser;

            if ( !response.Allowed )
            {
                // If the alternative browser is not installed, the URL is allowed on the current
                // browser instead of being redirected; AlternativeBrowser stays set either way.
                response.Allowed = !ValidateBrowserIsInstalled(response.AlternativeBrowser);
            }

            return response;
        }


        /// <summary>
        /// Launches an alternative browser.
        /// </summary>
        /// <param name="browserUrlDetails"></param>
        public void LaunchAlternativeBrowser(URLAllowedResponse browserUrlDetails, bool waitForBrowserToExit)
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Checking whether browser {0} is already running.", browserUrlDetails.AlternativeBrowser));
            // Takes a snapshot of processes already running under the executable's name before
            // launching. '.exe' is stripped because process names omit it, e.g. 'firefox.exe'
            // becomes 'firefox'. The focus logic below compares against this snapshot.
            System.Diagnostics.Process[] browserProcesses = System.Diagnostics.Process.GetProcessesByName(browserUrlDetails.AlternativeBrowser.Replace(".exe", string.Empty));
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Browser {0}", browserProcesses?.Length == 0 ? "not running." : "is already runing."));
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Launching browser {0} and navigating to URL {1}.", browserUrlDetails.AlternativeBrowser, browserUrlDetails.URL));

            // Internet Explorer gets the URL in a new tab of an existing window when one exists;
            // only in that case is the process start skipped.
            if (LaunchNewTabInInternetExplorer(browserUrlDetails))
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Processed request for Internet Explorer.");
                BringRunningProcessToForeground(browserProcesses, browserUrlDetails.AlternativeBrowser, waitForBrowserToExit);
                return;
            }

            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Actually launching process {0}.", browserUrlDetails.AlternativeBrowser));
            // For Edge, the executable value is joined directly with the URL into a single start
            // string; other browsers get the URL as the command-line argument.
            using (System.Diagnostics.Process browserToLaunch = browserUrlDetails.AlternativeBrowser == Resource.MicrosoftEdgeExecutable
                ? System.Diagnostics.Process.Start(string.Format("{0}{1}", browserUrlDetails.AlternativeBrowser, browserUrlDetails.URL))
                : System.Diagnostics.Process.Start(browserUrlDetails.AlternativeBrowser, browserUrlDetails.URL) )
            {
                // Focusing is skipped for Edge, and returning here still disposes the Process
                // object through the using block.
                if ( browserUrlDetails.AlternativeBrowser == Resource.MicrosoftEdgeExecutable )
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Unable to set the focus for Microsoft Edge.");
                    return;
                }

                //If no browser exists this is the first instance of the browser to spawn and thus we need to set ourselves as the active process. 
                if (browserProcesses != null && browserProcesses.Length == 0)
                {
                    // An empty snapshot means the started process is the first instance, so its
                    // own main window is the one to focus.
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Setting the focus to be the main window of the newly spawned process. Process Id: '{0}'", browserToLaunch.Id));

                    // Waits up to 5000 ms for the new process to reach an idle message loop before
                    // polling for its window.
                    browserToLaunch?.WaitForInputIdle(5000);
                    // Polls every 100 ms. Refresh is needed because Process caches
                    // MainWindowHandle, and the loop ends once a handle appears or the process has
                    // exited.
                    do
                    {
                        //Wait until it is fully loaded.
                        System.Threading.Thread.Sleep(100);
                        browserToLaunch.Refresh();
                        MitalixLogger.Log(LoggingLevel.INFO, "Getting process main window handle.");
                    } while (browserToLaunch.MainWindowHandle == IntPtr.Zero && !browserToLaunch.HasExited);

                    // An exited process has no window to focus, so nothing more is done for it.
                    if (!browserToLaunch.HasExited)
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, "Actually setting the focus.");
                        SwitchToThisWindow(browserToLaunch.MainWindowHandle, true);
                        MitalixLogger.Log(LoggingLevel.INFO, "Focus set on new window.");

                        // Blocks the calling thread until the browser process ends, when the
                        // caller asked for that.
                        if (waitForBrowserToExit)
                        {
                            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Waiting for process {0} to exit.", browserUrlDetails.AlternativeBrowser));
                            browserToLaunch?.WaitForExit();
                        }
                    }

                }
                else
                {
                    // Instances existed before the launch, so focus goes to one of those earlier
                    // processes rather than to the new one.
                    BringRunningProcessToForeground(browserProcesses, browserUrlDetails.AlternativeBrowser, waitForBrowserToExit);
                }
            }

        }


        /// <summary>
        /// Brings the already running process to the foreground.
        /// </summary>
        /// <param name="browserProcesses"></param>
        /// <param name="alternativeBrowserName"></param>
        private void BringRunningProcessToForeground(System.Diagnostics.Process[] browserProcesses, string alternativeBrowserName, bool waitForBrowserToExit )
        {
            // Gives focus to the first process in the snapshot that has a main window, optionally
            // waits for it to exit, and returns. Processes without a window are skipped, and an
            // empty or windowless snapshot only logs the failure.
            MitalixLogger.Log(LoggingLevel.INFO, "Setting the focus to be the main window of already running process.");

            foreach ( var browserToLaunch in browserProcesses)
            {
                // Refresh discards cached process data so MainWindowHandle reflects the current
                // window.
                browserToLaunch.Refresh();
                IntPtr handle = browserToLaunch.MainWindowHandle;

                if (handle == IntPtr.Zero)
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Searching for main window handle.");
                    continue;
                }

                MitalixLogger.Log(LoggingLevel.INFO, "Setting the focus to be the main window of the previous process.");

                MitalixLogger.Log(LoggingLevel.INFO, "Actually setting the focus.");
                SwitchToThisWindow(handle, true);
                MitalixLogger.Log(LoggingLevel.INFO, "Focus set on new window.");

                if (waitForBrowserToExit)
                {
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Waiting for process {0} to exit.", alternativeBrowserName));
                    // Only the focused process is waited on; the loop ends after the first
                    // successful focus.
                    browserToLaunch?.WaitForExit();
                }
                return;
            }
            MitalixLogger.Log(LoggingLevel.INFO, "Unable to set focus to running process.");
        }
        
        /// <summary>
        /// Launches a new tab in internet explorer.
        /// </summary>
        /// <param name="browserUrlDetails"></param>
        /// <returns></returns>
        private bool LaunchNewTabInInternetExplorer(URLAllowedResponse browserUrlDetails)
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Validating if request is for Internet Explorer.");
            // Case-insensitive match against the Internet Explorer executable value; any other
            // browser returns false at once.
            if ( browserUrlDetails.AlternativeBrowser.Equals(Resource.InternetExplorerExecutable, StringComparison.CurrentCultureIgnoreCase))
            {

                MitalixLogger.Log(LoggingLevel.INFO, "Alternative browser is internet explorer. Determining whether an instance is already running.");

                // ShellWindows enumerates open shell windows, which can include File Explorer
                // windows, so each one is filtered by its Name.
                SHDocVw.ShellWindows intExplorer = new SHDocVw.ShellWindows();
                foreach ( SHDocVw.InternetExplorer intExplorerInstance in intExplorer )
                {
                    if (intExplorerInstance.Name.Equals("Internet Explorer", StringComparison.CurrentCultureIgnoreCase) )
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, string.Format("Launching a new tab in internet explorer for url {0}.", browserUrlDetails.URL));
                        // 0x0800 is the navOpenInNewTab navigation flag, so the URL opens as a new
                        // tab of this window; the first matching window wins.
                        intExplorerInstance.Navigate(browserUrlDetails.URL, 0x0800, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                        MitalixLogger.Log(LoggingLevel.INFO, string.Format("Successfully navigated to a new tab in internet explorer for url {0}.", browserUrlDetails.URL));
                        return true;
                    }
                }

                // No Internet Explorer window is open; returning false makes the caller start a
                // new process.
                MitalixLogger.Log(LoggingLevel.INFO, "Unable to find Internet Explorer Process. A new process will be launched.");
            }

            MitalixLogger.Log(LoggingLevel.INFO, "Request is not for Internet Explorer");
            return false;
        }


        /// <summary>
        /// Validates whether the browser executable exists in the system.
        /// </summary>
        /// <param name="browserExe"></param>
        /// <returns></returns>
        public bool ValidateBrowserIsInstalled(string browserExe)
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Validating if browser {0} exists.", browserExe));

            // Defaults to true, so any executable other than Edge, Chrome or Firefox is treated as
            // installed without a check.
            bool browserExists = true;

            // These comparisons are exact and case-sensitive, unlike the case-insensitive browser
            // comparisons elsewhere in this class.
            if (browserExe.Equals(Resource.MicrosoftEdgeExecutable))
            {
                // Edge is detected by the presence of its executable in the fixed SystemApps
                // folder.
                browserExists = System.IO.File.Exists("C:\\Windows\\SystemApps\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\MicrosoftEdge.exe");

                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Windows operating system is {0} ",
                    browserExists ? "Windows 10. Redirecting to browser." : "not Windows 10. Edge does not exist. Cannot redirect to browser."));
            }
            else if (browserExe.Equals(Resource.GoogleChromeExecutable) || browserExe.Equals(Resource.MozillaFirefoxExecutable))
            {
                // Chrome and Firefox count as installed when an App Paths key named after the
                // executable exists under either the current user hive or the local machine hive.
                browserExists = 
                    _regSystem.RegistryKeyExists(LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive.CurrentUser, string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{0}", browserExe) ) ||
                    _regSystem.RegistryKeyExists(LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive.LocalMachine, string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{0}", browserExe));

                MitalixLogger.Log(LoggingLevel.INFO, string.Format("{0} {1} ", browserExe, 
                    browserExists ? "exists. Redirecting to browser." : "does not exist. Cannot redirect to browser."));
            }
            else 
            {
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("{0} exists. Redirecting to browser.", browserExe));
            }

            return browserExists;

        }


        /// <summary>
        /// Stops the Browser Redirector Processes.
        /// </summary>
        public void StopBrowserRedirectorProcesses()
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Closing the main browser redirector process.");
            // First tells the extension-handler process to exit by sending a response whose URL is
            // the text 'Exit' over its pipe. A failure there is logged and returns false, without
            // stopping the next step.
            CommunicateWithMainBrowserRedirectorProcess(new URLAllowedResponse() { URL = "Exit" });

            MitalixLogger.Log(LoggingLevel.INFO, "Closing the BHO process.");
            // This second pipe's name differs from the extension handler's; both embed the session
            // ID, so only processes in the same session are reached.
            using (NamedPipeClientStream clientStream = new NamedPipeClientStream(".", string.Format("Mitalix_BrowserRedirector_Session{0}",
                System.Diagnostics.Process.GetCurrentProcess().SessionId), PipeDirection.InOut, PipeOptions.None))
            {
                // Connect without a timeout blocks until a server on this pipe accepts the
                // connection.
                clientStream.Connect();

                using (StreamWriter sw = new StreamWriter(clientStream))
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Exiting Browser Redirector BHO Handler.");
                    // The exit command is a single text line, flushed so it is written before the
                    // writer and pipe are disposed.
                    sw.WriteLine("Exit");
                    sw.Flush();
                    MitalixLogger.Log(LoggingLevel.INFO, "Exit message sent to Browser Redirector BHO Handler.");
                }
            }

        }

        /// <summary>
        /// Communicates with the main browser redirector process and sends the browser details.
        /// </summary>
        /// <param name="urlDetails"></param>
        /// <returns></returns>
        public bool CommunicateWithMainBrowserRedirectorProcess(URLAllowedResponse urlDetails)
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Communicating with Browser Redirector to handle redirect.");
            using (NamedPipeClientStream clientStream = new NamedPipeClientStream(".", string.Format("Mitalix_BrowserRedirectorExtensionHandler_Session{0}",
                System.Diagnostics.Process.GetCurrentProcess().SessionId), PipeDirection.InOut, PipeOptions.None))
            {
                try
                {
                    // Waits at most 5000 ms for the server; a timeout or any serialization error
                    // lands in the catch and returns false.
                    clientStream.Connect(5000);

                    BinaryFormatter sFormatter = new BinaryFormatter();
                    MitalixLogger.Log(LoggingLevel.INFO, "Sending message.");
                    // The response object is written with BinaryFormatter, so the receiving
                    // process must deserialize the same URLAllowedResponse type.
                    sFormatter.Serialize(clientStream, urlDetails);
                    return true;
                }
                catch (Exception ex)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Failed to communicate with the main browser redirector process.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Win32 call that switches to the given window; both focus paths pass true for fAltTab.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

    }
}
