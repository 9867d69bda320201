using System;
using System.IO;
using System.Linq;
using System.Text;
using VelreBex;
using LorlaTro.RegistrySystem;
using SolleNor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelreBex
{
    public class ExtensionManager : BrowserRedirectorBase
    {
        private string previousRequestId = "-999";

        public ExtensionManager(BrowserRedirectorConfigurationSettings configuration, IMitalixRegistrySystem regSystem, bool validLicense)
            : base(configuration, regSystem, validLicense)
        {
        }

        public override void ProcessURLRequest()
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Launching extension helper.");

            try
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Reading from pipe.");
                JObject result;

                while ((result = Read()) != null)
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Read data from pipe.");
                    var browserURL = JsonConvert.DeserializeObject<BrowserURL>(result.ToString());
                    if (previousRequestId.Equals(browserURL.RequestId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, $@"Already processed Request Id {browserURL.RequestId}. Skipping.");
                        continue;
                    }

                    MitalixLogger.Log(LoggingLevel.INFO, $@"Processing Request Id {browserURL.RequestId}.");

                    previousRequestId = browserURL.RequestId;

                    var response = ValidateWhetherURLIsAllowedOnBrowser(browserURL);

                    //Response to browser
                    bool processed = true;
                    if (!response.Allowed)
                    { //We need to redirect
                        MitalixLogger.Log(LoggingLevel.INFO, $@"Communicating with Browser Redirector to handle redirect.");
                        processed = CommunicateWithMainBrowserRedirectorProcess(response);
                    }

                    if (!processed)
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, $@"Unable to process {browserURL.URL}. Allowing {browserURL.Browser} to continue.");
                        response.Allowed = true;
                    }

                    Write(response);
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown.");
            }
        }

        public static JObject Read()
        {
            // Open stdin
            using (var stdin = Console.OpenStandardInput())
            {
                var buffer = new byte[4];
                stdin.Read(buffer, 0, 4);
                int inputLength = BitConverter.ToInt32(buffer, 0);

                MitalixLogger.Log(LoggingLevel.INFO, $@"Buffer length {inputLength.ToString()}");

                // The first 4 bytes contain as integer the length of the following message
                char[] inputMessage = new char[inputLength];

                using (var reader = new StreamReader(stdin))
                {
                    int msgSize = reader.Read(inputMessage, 0, inputMessage.Length);

                    if (msgSize != inputLength)
                    {
                        MitalixLogger.Log(LoggingLevel.WARNING, $@"Unexpected content in buffer {new string(inputMessage)}");
                        MitalixLogger.Log(LoggingLevel.WARNING, $@"Expected {inputLength} characters and got {msgSize} characters.");
                        return JObject.FromObject(new BrowserURL { Browser = "UNKNOWN" });
                    }
                }

                MitalixLogger.Log(LoggingLevel.INFO, $@"Buffer contents {new string(inputMessage)}");

                return JsonConvert.DeserializeObject<JObject>(new string(inputMessage));
            }
        }

        public static void Write(URLAllowedResponse data)
        {
            var result = new JObject();
            result["URL"] = data.URL;
            result["TabId"] = data.TabID;
            result["Allowed"] = data.Allowed;
            MitalixLogger.Log(LoggingLevel.INFO, $@"Responding '{data.URL}' from tab id '{data.TabID}' is allowed '{data.Allowed}'");

            var resultat = result.ToString(Formatting.None);
            var msgBuffer = Encoding.UTF8.GetBytes(resultat);

            using (var stdout = Console.OpenStandardOutput())
            {
                //32 bit integer for the message size
                stdout.WriteByte((byte)((msgBuffer.Length >> 0) & 0xFF));
                stdout.WriteByte((byte)((msgBuffer.Length >> 8) & 0xFF));
                stdout.WriteByte((byte)((msgBuffer.Length >> 16) & 0xFF));
                stdout.WriteByte((byte)((msgBuffer.Length >> 24) & 0xFF));
                //Message
                stdout.Write(msgBuffer, 0, msgBuffer.Length);

                stdout.Flush();
            }
            MitalixLogger.Log(LoggingLevel.INFO, "Response sent");
        }
    }
}
