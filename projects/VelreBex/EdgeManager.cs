/*
 * Serves URL checks for Edge over a Windows app service connection. ProcessURLRequest opens the
 * connection on a separate thread, then blocks the calling thread in a Windows Forms message loop
 * that ends when the service-closed handler calls Application.Exit. Each incoming request carries
 * a BrowserURL as JSON. A new EdgeManager validates it, disallowed URLs are passed to the main
 * redirector process, and a JSON answer goes back over the same connection. The configuration and
 * license flag live in static fields so the static handlers can reach them.
 */
using LorlaTro.RegistrySystem;
using SolleNor;
using Newtonsoft.Json;
using System;
using System.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Application = System.Windows.Forms.Application;
using Thread = System.Threading.Thread;

namespace VelreBex
{
    public class EdgeManager : BrowserRedirectorBase
    {
        /// <summary>
        /// Static so the static request handler can read them. Each constructor call overwrites
        /// both, so the values from the most recently built instance apply to later requests.
        /// </summary>
        private static BrowserRedirectorConfigurationSettings _configuration;
        private static bool _validLicense;
        private static AppServiceConnection _connection = null;


        public EdgeManager(BrowserRedirectorConfigurationSettings configuration, IMitalixRegistrySystem regSystem, bool validLicense) : base(configuration, regSystem, validLicense)
        {
            _configuration = configuration;
            _validLicense = validLicense;
        }

        /// <summary>
        /// This seems to be required to initialise the connection
        /// </summary>
        public override void ProcessURLRequest()
        {
            // The opener is async void, so it cannot be awaited here; the message loop below is
            // what keeps the process alive while the connection waits for requests.
            Thread thr = new Thread(ProcessURLRequestAsync);
            thr.Start(); //Starting a thread
            MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Edge to be processed.");

            // Blocks until Connection_ServiceClosed calls Application.Exit.
            Application.Run();

            MitalixLogger.Log(LoggingLevel.INFO, "Edge processing complete.");
        }

        private static async void ProcessURLRequestAsync()
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Starting Edge Extension Manager");

            _connection = new AppServiceConnection();
            _connection.AppServiceName = "MitalixEdgeNativeMessaging";
            _connection.PackageFamilyName = Package.Current.Id.FamilyName;
            // The lambda reads the static settings at the moment each request arrives, not when
            // the handler is attached.
            _connection.RequestReceived += (sender, e) => Connection_RequestReceived(sender, e, _configuration, _validLicense);
            _connection.ServiceClosed += Connection_ServiceClosed;

            MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Edge connection");
            MitalixLogger.Log(LoggingLevel.INFO, Package.Current.Id.FamilyName);
            // Failure statuses are only logged; the message loop keeps running whatever the
            // outcome.
            var status = await _connection.OpenAsync();
            MitalixLogger.Log(LoggingLevel.INFO, $"Status {status}.");
            switch (status)
            {
                case AppServiceConnectionStatus.Success:
                    MitalixLogger.Log(LoggingLevel.INFO, "Connection established - waiting for requests");
                    break;
                case AppServiceConnectionStatus.AppNotInstalled:
                    MitalixLogger.Log(LoggingLevel.ERROR, "The app AppServicesProvider is not installed.");
                    break;
                case AppServiceConnectionStatus.AppUnavailable:
                    MitalixLogger.Log(LoggingLevel.ERROR, "The app AppServicesProvider is not available.");
                    break;
                case AppServiceConnectionStatus.AppServiceUnavailable:
                    MitalixLogger.Log(LoggingLevel.ERROR, $"The app AppServicesProvider is installed but it does not provide the app service {_connection.AppServiceName}.");
                    break;
                case AppServiceConnectionStatus.Unknown:
                    MitalixLogger.Log(LoggingLevel.ERROR, "An unkown error occurred while we were trying to open an AppServiceConnection.");
                    break;
            }
        }


        private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Edge has closed the connection. Exiting.");
            _connection?.Dispose();

            Application.Exit();
        }

        private static void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args, BrowserRedirectorConfigurationSettings configuration, bool validLicense)
        {
            // Only the first key/value pair of the message is used, and an empty message makes
            // First throw.
            string request = args.Request.Message.First().Key;
            string value = args.Request.Message.First().Value.ToString();

            var browserURL = JsonConvert.DeserializeObject<BrowserURL>(value);
            MitalixLogger.Log(LoggingLevel.INFO, $@"Received message '{request}' with value '{value}'");

            ValueSet ret = new ValueSet();
            // A fresh manager with a new registry system handles each request, which also
            // reassigns the static settings to the same values.
            var manager = new EdgeManager(configuration, new MitalixRegistrySystem(), validLicense);
            var response = manager.ValidateWhetherURLIsAllowedOnBrowser(browserURL);

            bool processed = true;
            if (!response.Allowed)
            {
                processed = manager.CommunicateWithMainBrowserRedirectorProcess(response);
                MitalixLogger.Log(LoggingLevel.INFO, $@"Successfully run alternative browser for URL: '{browserURL.URL}'.");
            }


            // When the hand-off to the main process fails, the URL is reported as allowed so Edge
            // continues the navigation.
            if (!processed)
            {
                MitalixLogger.Log(LoggingLevel.INFO, $@"Unable to process {browserURL.URL}. Allowing {browserURL.Browser} to continue.");
                response.Allowed = true;
            }

            string result = JsonConvert.SerializeObject(response);
            ret.Add("allowed", result);

            // The send is not awaited, so the handler returns before the response is delivered.
            var status = args.Request.SendResponseAsync(ret);
            status.Completed += delegate { return; };
        }
    }
}
