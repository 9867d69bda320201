/*
 * Acts as a browser extension helper over standard input and output, exchanging JSON messages that
 * each begin with a 4-byte length. ProcessURLRequest reads requests in a loop and skips one whose
 * RequestId repeats the one just handled. Each remaining request is validated through the base
 * class, and a disallowed one is offered to the main redirector process. A failed hand-off turns
 * the answer into allowed, and Write sends a reply for every handled request. Any exception ends
 * the loop and is only logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LorlaTro.RegistrySystem;
using SolleNor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelreBex
{
    public class ExtensionManager : BrowserRedirectorBase
    {
        /// <summary>
        /// Only an immediately repeated RequestId is skipped; the comparison ignores case under the
        /// current culture.
        /// </summary>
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

                // Reading continues until Read yields null. At end of input the prefix buffer
                // stays all zero, so a zero-length message reaches deserialization.
                while ((result = Read()) != null)
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Read data from pipe.");
                    var browserURL = JsonConvert.DeserializeObject<BrowserURL>(result.ToString());
                    if (string.Equals(previousRequestId, browserURL.RequestId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, $@"Already processed Request Id {browserURL.RequestId}. Skipping.");
                        // A skipped duplicate gets no reply.
                        continue;
                    }

                    MitalixLogger.Log(LoggingLevel.INFO, $@"Processing Request Id {browserURL.RequestId}.");

                    previousRequestId = browserURL.RequestId;

                    var response = ValidateWhetherURLIsAllowedOnBrowser(browserURL);

                    //Response to browser
                    bool processed = true;
                    if (!response.Allowed)
                    { //We need to redirect
                        MitalixLogger.Log(LoggingLevel.INFO, "Communicating with Browser Redirector to handle redirect.");
                        processed = CommunicateWithMainBrowserRedirectorProcess(response);
                    }

                    // If the main process could not take over, the URL is answered as allowed so
                    // the browser still receives a reply it can act on.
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
                // BitConverter reads the prefix in machine byte order, which matches the
                // little-endian prefix that Write produces on little-endian hardware.
                var buffer = new byte[4];
                ReadBytes(stdin, buffer);
                int inputLength = BitConverter.ToInt32(buffer, 0);

                // A negative length makes the allocation below throw, and ProcessURLRequest
                // catches it, logs it and stops reading.
                MitalixLogger.Log(LoggingLevel.INFO, $@"Buffer length {inputLength}");

                // The first 4 bytes contain as integer the length in bytes of the following UTF-8 message
                byte[] inputMessage = new byte[inputLength];

                int msgSize = ReadBytes(stdin, inputMessage);

                // A short read means the input ended mid-message. Rather than null, a request with
                // only Browser set to UNKNOWN is returned, so the loop validates it and continues.
                if (msgSize != inputLength)
                {
                    MitalixLogger.Log(LoggingLevel.WARNING, $@"Unexpected content in buffer {Encoding.UTF8.GetString(inputMessage, 0, msgSize)}");
                    MitalixLogger.Log(LoggingLevel.WARNING, $@"Expected {inputLength} bytes and got {msgSize} bytes.");
                    return JObject.FromObject(new BrowserURL { Browser = "UNKNOWN" });
                }

                MitalixLogger.Log(LoggingLevel.INFO, $@"Buffer contents {Encoding.UTF8.GetString(inputMessage)}");

                return JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(inputMessage));
            }
        }

        /// <summary>
        /// Reads until the buffer is full or the input ends; the number of bytes read.
        /// </summary>
        private static int ReadBytes(Stream stream, byte[] buffer)
        {
            int total = 0, read;
            // Stream.Read may return fewer bytes than asked, hence the loop; a return of 0 marks
            // end of stream and stops early.
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }

            return total;
        }

        public static void Write(URLAllowedResponse data)
        {
            var result = new JObject();
            result["URL"] = data.URL;
            result["TabId"] = data.TabID;
            result["Allowed"] = data.Allowed;
            MitalixLogger.Log(LoggingLevel.INFO, $@"Responding '{data.URL}' from tab id '{data.TabID}' is allowed '{data.Allowed}'");

            // The prefix counts UTF-8 bytes, not characters, of the unindented JSON.
            var msgBuffer = Encoding.UTF8.GetBytes(result.ToString(Formatting.None));

            // The length is written least significant byte first, so a 300-byte message (0x12C) is
            // prefixed 2C 01 00 00 and then followed by the message bytes.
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
