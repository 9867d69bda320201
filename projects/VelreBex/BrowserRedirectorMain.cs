/*
 * Entry point of the redirector process. It starts logging, loads configuration and license state,
 * then picks one BrowserRedirectorBase subclass from the command-line arguments and calls its
 * ProcessURLRequest. In BHO mode it also installs the Edge UWP package on Windows 10 when policy
 * enables it. It then starts a thread running a Windows Forms loop with the BHOManager, and
 * another that waits on a per-session global event before sending exit messages to the redirector
 * pipes. Any exception from the chosen path is logged, after which logging stops.
 */
using LorlaTro.LicenseSystem;
using LorlaTro.RegistrySystem;
using SolleNor;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace VelreBex
{
    /// <summary>
    /// Main class for browser redirector.
    /// </summary>
    class BrowserRedirectorMain
    {

        #region variables.

        /// <summary>
        /// Registry location read from the 64-bit local machine view to find the folder holding the
        /// package bundle.
        /// </summary>
        private static readonly string _mitalixRootRegKey = @"SOFTWARE\Mitalix";
        private static readonly string _mitalixInstallDirectoryKey = @"WDC Installation Directory";

        /// <summary>
        /// Policy key holding the EnableEdgeUWPApp value; the value is looked up under local
        /// machine first and under current user otherwise.
        /// </summary>
        private static readonly string _browserRedirectorRegKey = @"SOFTWARE\Policies\Mitalix\ZaldeLio\BrowserRedirector";
        private static readonly string _enabledUWPAppRegKey = @"EnableEdgeUWPApp";

        #endregion

        #region entrypoint
        static void Main(string[] args)
        {
            MitalixLogger.StartLogging( true );

            LorlaTro.RegistrySystem.MitalixRegistrySystem mitalixRegSystem = new LorlaTro.RegistrySystem.MitalixRegistrySystem();
            BrowserRedirectorConfiguration configLoaded = new BrowserRedirectorConfiguration(mitalixRegSystem);

            // Logging settings may come from the arguments and are applied before the try block,
            // so an exception here is not caught by it.
            configLoaded.LoadLoggingSettings(args);
            try
            {
                args.ToList().ForEach(x => MitalixLogger.Log(LoggingLevel.INFO, $"Arguments '{x}'."));
                BrowserRedirectorConfigurationSettings configSettings = configLoaded.LoadConfigurationSettings();
                // The license result is passed to every subclass; false makes URL validation allow
                // every URL.
                bool validLicense = new MitalixLicenseSystem(configSettings.LicenseKeys).ValidateMitalixLicense();


                BrowserRedirectorBase browserRedirectorBase;
                //Compare bho.
                if (args != null && args.Length > 0 && args[0].Equals("BHO", StringComparison.CurrentCultureIgnoreCase))
                {

                    // BHO mode is chosen when the first argument is 'BHO' in any case, and it
                    // takes precedence over the single-argument URL case below. ProductName is
                    // read from the local machine hive with an empty default.
                    String productName = mitalixRegSystem
                        .GetRegistryKeyValue(LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"ProductName", String.Empty)
                        .ToString();

                    // Windows 10 is detected by substring; for example, a ProductName of 'Windows
                    // 10 Pro' matches.
                    bool isWindows10 = productName.ToLower().Contains("windows 10");

                    MitalixLogger.Log(LoggingLevel.INFO, $"Windows Version {productName} detected. {(isWindows10 ? string.Empty : "Not ")} Installing UWP application.");

                    if (isWindows10)
                    {
                        InstallBrowserRedirectorUWPApp(mitalixRegSystem);
                    }

                    MitalixLogger.Log(LoggingLevel.INFO, "Main thread of browser redirector to process BHO Requests and handle extension requests.");
                    BHOManager bhoManager = new BHOManager(configSettings, mitalixRegSystem, validLicense);

                    // The BHOManager is handed to a separate thread that runs the form's message
                    // loop, while the main thread goes on to call ProcessURLRequest on the same
                    // object.
                    Thread extensionHandlerThread = new Thread(ProcessExtension);
                    extensionHandlerThread.Start(bhoManager);

                    // Both new threads are foreground threads by default, so the process stays
                    // alive after Main returns until they end.
                    Thread terminationEvent = new Thread(TerminationEvent);
                    terminationEvent.Start();
                    browserRedirectorBase = bhoManager;

                }
                //compare uwp app.
                else if ( args.Length > 1 && args.Contains("MitalixUWP") )
                {
                    // Reached when there are at least two arguments and one of them is exactly
                    // 'MitalixUWP', compared as a whole, case-sensitive element.
                    MitalixLogger.Log(LoggingLevel.INFO, "Edge extension communicating with browser redirector.");
                    browserRedirectorBase = new EdgeManager(configSettings, mitalixRegSystem, validLicense);
                }
                else if ( args != null && args.Length == 1 )
                {
                    // A single argument other than 'BHO' is taken as the URL to redirect.
                    MitalixLogger.Log(LoggingLevel.INFO, "A direct URL request has been sent.");
                    browserRedirectorBase = new BrowserRedirector(args[0], configSettings, mitalixRegSystem, validLicense);
                }
                //chrome /firefox extension
                else
                {
                    // Every remaining case, including no arguments at all, is treated as a Chrome
                    // or Firefox extension request.
                    MitalixLogger.Log(LoggingLevel.INFO, "Chrome/Firefox extension communicating with browser redirector.");
                    browserRedirectorBase = new ExtensionManager(configSettings, mitalixRegSystem, validLicense);
                }
                

                browserRedirectorBase.ProcessURLRequest();
                MitalixLogger.Log(LoggingLevel.INFO, "VelreBex exiting.");
            }
            catch (Exception ex)
            {
                // Exceptions from configuration, licensing or request handling end the run here;
                // the cleanup below still runs.
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown.");
            }

            SolleNor.MitalixLogger.StopLogging();
            // Application.Exit asks every running Windows Forms message loop to close, including
            // the one started for BHO mode.
            System.Windows.Forms.Application.Exit();
        }
        #endregion

        public static void TerminationEvent()
        {
            string globalEvent = string.Empty;
            using (System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess())
            {
                // The event name embeds the session ID, so each Windows session has its own event
                // in the Global namespace.
                globalEvent = string.Format(@"Global\VelreBex_Session_{0}", proc.SessionId);
            }
            
            try
            {
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Process event: {0}", globalEvent));
                // OpenExisting throws if no such event exists yet; the catch logs it and the
                // thread ends without waiting.
                using (EventWaitHandle listener = EventWaitHandle.OpenExisting(globalEvent))
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Browser Redirector event");
                    // Blocks this thread until another process signals the event.
                    listener.WaitOne();

                    MitalixLogger.Log(LoggingLevel.INFO, "Browser Redirector Event raised. Closing Browser Redirector instances.");
                    // A throwaway BrowserRedirector with an empty URL and default settings is
                    // built only to reach StopBrowserRedirectorProcesses, which uses neither.
                    BrowserRedirector redir = new BrowserRedirector(string.Empty, new BrowserRedirectorConfigurationSettings(), new LorlaTro.RegistrySystem.MitalixRegistrySystem(), true);
                    redir.StopBrowserRedirectorProcesses();
                }

            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Waiting for service event to exit failed");
            }
        }

        /// <summary>
        /// Launches the new application to handle extension passing.
        /// </summary>
        /// <param name="extension"></param>
        public static void ProcessExtension(object extension)
        {
            // Visual styles and text rendering must be set before the first form is created on
            // this thread; Run then blocks until the form's message loop ends.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new BrowserRedirectorForm(extension));
        }


        /// <summary>
        /// Installs The browser Redirector UWP app.
        /// </summary>
        /// <param name="mitalixRegSystem"></param>
        private static void InstallBrowserRedirectorUWPApp(IMitalixRegistrySystem mitalixRegSystem)
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Installing UWP app to manage Edge Redirections");

            // Reads from local machine when the policy value exists there, otherwise from current
            // user, so a machine policy overrides a user one.
            LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive hive = mitalixRegSystem.RegistryValueExists(LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive.LocalMachine, _browserRedirectorRegKey, _enabledUWPAppRegKey)
                 ? LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive.LocalMachine
                 : LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive.CurrentUser;

            // A missing value defaults to 0, which disables installation. The value is unboxed to
            // int, so it has to be stored as a DWORD, and this read sits outside the try below.
            if ((int)mitalixRegSystem.GetRegistryKeyValue(hive, _browserRedirectorRegKey, _enabledUWPAppRegKey, 0) != 0 )
            {
                try
                {
                    // Opens the 64-bit registry view explicitly, so the install directory is found
                    // even when running as a 32-bit process.
                    using (RegistryKey localMachineHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) )
                    {
                        using (RegistryKey mitalixRoot = localMachineHive.OpenSubKey(_mitalixRootRegKey) )
                        {
                            object installationDirectoryObject = mitalixRoot.GetValue( _mitalixInstallDirectoryKey );
                            string appPackageName = $"file://{installationDirectoryObject}VelreBex.appxbundle";

                            Uri appPackage = new Uri(appPackageName);

                            PackageManager packageManager = new PackageManager();
                            MitalixLogger.Log(LoggingLevel.INFO, $"Installing package {appPackageName}");

                            // AddPackageAsync runs asynchronously; the Completed handler below
                            // only signals the event, so this thread can block until deployment
                            // finishes.
                            IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> installOperation = packageManager.AddPackageAsync(
                                appPackage, null, DeploymentOptions.None);

                            System.Threading.ManualResetEvent opCompletedEvent = new System.Threading.ManualResetEvent(false);

                            installOperation.Completed = new AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress>(
                                (depProgress, status) => { opCompletedEvent.Set(); });

                            // Wait until operation completes
                            opCompletedEvent.WaitOne();

                            // The status is read after the completion event fires, so it is final;
                            // error details come from the DeploymentResult.
                            if (installOperation.Status == AsyncStatus.Error)
                            {
                                DeploymentResult deploymentResult = installOperation.GetResults();
                                MitalixLogger.Log(LoggingLevel.ERROR, $"Failed to install Browser Redirector UWP App. Exception: {installOperation.ErrorCode}");
                                MitalixLogger.Log(LoggingLevel.ERROR, $"Extended Error code: {deploymentResult.ExtendedErrorCode}");
                                MitalixLogger.Log(LoggingLevel.ERROR, $"Error text: {deploymentResult.ErrorText}.");
                            }
                            else if (installOperation.Status == AsyncStatus.Canceled)
                            {
                                MitalixLogger.Log(LoggingLevel.ERROR, "Failed to install Browser Redirector UWP App. Operation was cancelled.");
                            }
                            else if ( installOperation.Status == AsyncStatus.Completed )
                            {
                                MitalixLogger.Log(LoggingLevel.INFO, $"Successfully installed Browser Redirector UWP App '{installationDirectoryObject}\\VelreBex.appxbundle'");
                            }
                            else
                            {
                                // Any other status is only logged.
                                MitalixLogger.Log(LoggingLevel.INFO, $"Unknown installation status code {installOperation.Status}.");
                            }

                        }
                    }

                }
                catch (Exception ex)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown installing Browser Redirector UWP App.");
                }
            }
            else
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Browser Redirector enable edge uwp app setting is disabled.");
            }

        }

    }
}
