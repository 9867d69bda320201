using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using LorlaTro.RegistrySystem;
using SolleNor;

namespace VelreBex
{
    /// <summary>
    /// The main process: serves the Internet Explorer add-on's pipe, one URL per line, until "Exit".
    /// </summary>
    public class BHOManager : BrowserRedirectorBase
    {
        public BHOManager(BrowserRedirectorConfigurationSettings configuration, IMitalixRegistrySystem regSystem, bool validLicense)
            : base(configuration, regSystem, validLicense)
        {
        }

        public override void ProcessURLRequest()
        {
            string pipeName = string.Format("Mitalix_BrowserRedirector_Session{0}", Process.GetCurrentProcess().SessionId);
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
            {
                while (true)
                {
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Waiting for Internet Explorer on pipe {0}.", pipeName));
                    server.WaitForConnection();
                    var reader = new StreamReader(server, Encoding.UTF8, false, 1024, true);
                    string url;
                    while ((url = reader.ReadLine()) != null)
                    {
                        if (url == "Exit")
                        {
                            MitalixLogger.Log(LoggingLevel.INFO, "Exit received: stopping the BHO handler.");
                            return;
                        }

                        URLAllowedResponse response = ValidateWhetherURLIsAllowedOnBrowser(new BrowserURL { Browser = Resource.InternetExplorerExecutable, URL = url });
                        try
                        {
                            if (!response.Allowed)
                            {
                                LaunchAlternativeBrowser(response, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            MitalixLogger.Log(LoggingLevel.WARNING, ex, string.Format("Launching {0} for {1}", response.AlternativeBrowser, url));
                        }
                    }

                    server.Disconnect();
                }
            }
        }
    }
}
