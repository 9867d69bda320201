using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using SolleNor;

namespace VelreBex
{
    /// <summary>
    /// The hidden window of the main process: serves the extension handlers' pipe and opens each redirected URL
    /// in its alternative browser; "Exit" closes it.
    /// </summary>
    public class BrowserRedirectorForm : Form
    {
        private readonly IExtensionBase _extension;

        public BrowserRedirectorForm(object extension)
        {
            _extension = (IExtensionBase)extension;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// The pipe is served once the window can take the messages that close it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            new Thread(ServeExtensionHandlers) { IsBackground = true }.Start();
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            base.SetVisibleCore(false);
        }

        private void ServeExtensionHandlers()
        {
            string pipeName = string.Format("Mitalix_BrowserRedirectorExtensionHandler_Session{0}", Process.GetCurrentProcess().SessionId);
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
            {
                while (true)
                {
                    server.WaitForConnection();
                    var response = (URLAllowedResponse)new BinaryFormatter().Deserialize(server);
                    server.Disconnect();
                    if (response.URL == "Exit")
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, "Exit received: closing the extension handler.");
                        BeginInvoke(new Action(Close));
                        return;
                    }

                    try
                    {
                        _extension.LaunchAlternativeBrowser(response, false);
                    }
                    catch (Exception ex)
                    {
                        MitalixLogger.Log(LoggingLevel.WARNING, ex, string.Format("Launching {0} for {1}", response.AlternativeBrowser, response.URL));
                    }
                }
            }
        }
    }
}
