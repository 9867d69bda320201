using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using VelreBex;
using Xunit;
using Hive = LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive;

namespace Mitalix.Tests
{
    public class BrowserRedirectorTests
    {
        private const string Policy = @"SOFTWARE\Policies\Mitalix\ZaldeLio\BrowserRedirector";

        /// <summary>
        /// The redirector's policy (intranet.example.com belongs to Firefox, chrome-only.example to Chrome), Firefox installed,
        /// and a stand-in firefox.exe on PATH that writes its arguments to a file.
        /// </summary>
        private sealed class Redirection : IDisposable
        {
            private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH");
            public readonly TestPolicyRegistry Registry = new TestPolicyRegistry();
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "mitalixredirect" + Guid.NewGuid().ToString("N"));
            public readonly BrowserRedirectorConfigurationSettings Settings;

            public Redirection()
            {
                Registry.SetValue(Hive.CurrentUser, Policy + @"\URLMappings", "firefox.exe", new[] { "Intranet.Example.com/" });
                Registry.SetValue(Hive.CurrentUser, Policy + @"\URLMappings", "chrome.exe", new[] { "chrome-only.example" });
                Registry.SetValue(Hive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe", "", "firefox.exe");
                Settings = new BrowserRedirectorConfiguration(Registry).LoadConfigurationSettings();
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "firefox.exe"), "#!/bin/sh\necho \"$@\" > \"" + Path.Combine(Folder, "firefox.out") + "\"\n");
                File.SetAttributes(Path.Combine(Folder, "firefox.exe"), FileAttributes.Normal);
                System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(Folder, "firefox.exe") + "\"").WaitForExit();
                Environment.SetEnvironmentVariable("PATH", Folder + Path.PathSeparator + _oldPath);
            }

            public string Launched()
            {
                string output = Path.Combine(Folder, "firefox.out");
                for (int i = 0; i < 100 && !File.Exists(output); i++)
                {
                    Thread.Sleep(100);
                }

                return File.Exists(output) ? File.ReadAllText(output).Trim() : null;
            }

            public Thread StartMainWindow(IExtensionBase extension)
            {
                var thread = new Thread(() => Application.Run(new BrowserRedirectorForm(extension)));
                thread.Start();
                return thread;
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("PATH", _oldPath);
                Registry.Dispose();
                Directory.Delete(Folder, true);
            }
        }

        private static URLAllowedResponse Validate(BrowserRedirectorBase redirector, string browser, string url)
        {
            return redirector.ValidateWhetherURLIsAllowedOnBrowser(new BrowserURL { Browser = browser, URL = url });
        }

        [Fact]
        public void UrlsOpenInTheBrowserThatOwnsThemWhenItIsInstalled()
        {
            using (var redirection = new Redirection())
            {
                var redirector = new BrowserRedirector(string.Empty, redirection.Settings, redirection.Registry, true);

                Assert.True(Validate(redirector, "chrome.exe", "https://www.example.org/").Allowed);
                Assert.True(Validate(redirector, "firefox.exe", "https://intranet.example.com/page").Allowed);
                URLAllowedResponse redirected = Validate(redirector, "chrome.exe", "https://INTRANET.example.com/page");
                Assert.False(redirected.Allowed);
                Assert.Equal("firefox.exe", redirected.AlternativeBrowser);
                Assert.False(Validate(redirector, "chrome.exe", "https://intranet.example.com").Allowed);
                var trailingSlash = new BrowserURL { Browser = "firefox.exe", URL = "https://chrome-only.example/" };
                Assert.True(redirector.ValidateWhetherURLIsAllowedOnBrowser(trailingSlash).Allowed);
                Assert.Equal("https://chrome-only.example", trailingSlash.URL);
                Assert.True(Validate(redirector, "UNKNOWN", "https://intranet.example.com/").Allowed);
                Assert.True(Validate(new BrowserRedirector(string.Empty, redirection.Settings, redirection.Registry, false), "chrome.exe", "https://intranet.example.com/").Allowed);
            }
        }

        /// <summary>A native-messaging frame: the message's length in bytes, then the message in UTF-8.</summary>
        private static byte[] Frame(string browser, string url, string requestId)
        {
            byte[] message = Encoding.UTF8.GetBytes(new JObject { ["Browser"] = browser, ["URL"] = url, ["TabID"] = 7, ["RequestId"] = requestId }.ToString());
            return BitConverter.GetBytes(message.Length).Concat(message).ToArray();
        }

        private static JObject Receive(StandardStreams streams)
        {
            var answer = System.Threading.Tasks.Task.Run(() => JObject.Parse(Encoding.UTF8.GetString(streams.Read(BitConverter.ToInt32(streams.Read(4), 0)))));
            Assert.True(answer.Wait(10000), "no answer");
            return answer.Result;
        }

        [Fact]
        public void ExtensionModeAnswersAndHandsBlockedUrlsToTheMainProcess()
        {
            using (var redirection = new Redirection())
            {
                Thread mainWindow = redirection.StartMainWindow(new BHOManager(redirection.Settings, redirection.Registry, true));
                var extension = new ExtensionManager(redirection.Settings, redirection.Registry, true);
                var answers = new List<JObject>();
                using (var streams = new StandardStreams())
                {
                    var extensionThread = new Thread(extension.ProcessURLRequest);
                    extensionThread.Start();
                    streams.Write(Frame("chrome.exe", "https://www.example.org/", "1").Concat(Frame("chrome.exe", "https://intranet.example.com/page", "2")).ToArray());
                    answers.Add(Receive(streams));
                    answers.Add(Receive(streams));
                    streams.Write(Frame("chrome.exe", "https://intranet.example.com/page", "2").Concat(Frame("UNKNOWN", "https://intranet.example.com/café", "3")).ToArray());
                    answers.Add(Receive(streams));
                    streams.CloseInput();
                    Assert.True(extensionThread.Join(10000));
                }

                Assert.Equal("https://intranet.example.com/page", redirection.Launched());
                extension.CommunicateWithMainBrowserRedirectorProcess(new URLAllowedResponse { URL = "Exit" });
                Assert.True(mainWindow.Join(10000));
                Assert.Equal(new[] { true, false, true }, answers.ConvertAll(answer => (bool)answer["Allowed"]));
                Assert.Equal("https://intranet.example.com/café", (string)answers[2]["URL"]);
            }
        }

        [Fact]
        public void ExtensionModeGoesOnAfterAMessageWithoutRequestId()
        {
            using (var redirection = new Redirection())
            using (var streams = new StandardStreams())
            {
                var extensionThread = new Thread(new ExtensionManager(redirection.Settings, redirection.Registry, true).ProcessURLRequest);
                extensionThread.Start();
                streams.Write(Frame("chrome.exe", "https://www.example.org/a", null));
                Assert.Equal("https://www.example.org/a", (string)Receive(streams)["URL"]);
                streams.Write(Frame("chrome.exe", "https://www.example.org/b", "1"));
                Assert.Equal("https://www.example.org/b", (string)Receive(streams)["URL"]);
                streams.CloseInput();
                Assert.True(extensionThread.Join(10000));
            }
        }

        [Fact]
        public void BhoModeRedirectsInternetExplorerUrlsAndStopsOnExit()
        {
            using (var redirection = new Redirection())
            {
                var bho = new BHOManager(redirection.Settings, redirection.Registry, true);
                Thread mainWindow = redirection.StartMainWindow(bho);
                var bhoThread = new Thread(bho.ProcessURLRequest);
                bhoThread.Start();
                using (var client = new System.IO.Pipes.NamedPipeClientStream(".", "Mitalix_BrowserRedirector_Session" + System.Diagnostics.Process.GetCurrentProcess().SessionId))
                {
                    client.Connect(10000);
                    var writer = new StreamWriter(client);
                    writer.WriteLine("https://intranet.example.com/ie");
                    writer.Flush();
                    Assert.Equal("https://intranet.example.com/ie", redirection.Launched());
                }

                new BrowserRedirector(string.Empty, new BrowserRedirectorConfigurationSettings(), redirection.Registry, true).StopBrowserRedirectorProcesses();

                Assert.Equal("bho True", "bho " + bhoThread.Join(10000));
                Assert.Equal("window True", "window " + mainWindow.Join(10000));
            }
        }

        [Fact]
        public void BhoModeInstallsTheEdgeAppOnWindows10()
        {
            // the program in a process of its own, with a registry of its own: Mono keeps HKCU under HOME, HKLM under MONO_REGISTRY_PATH
            string home = Path.Combine(Path.GetTempPath(), "mitalixbho" + Guid.NewGuid().ToString("N"));
            void Values(string key, string values)
            {
                Directory.CreateDirectory(Path.Combine(home, key));
                File.WriteAllText(Path.Combine(home, key, "values.xml"), "<values>" + values + "</values>");
            }

            Values("machine/LocalMachine/software/microsoft/windows nt/currentversion", "<value name=\"ProductName\" type=\"string\">Windows 10 Enterprise</value>");
            Values(".mono/registry/CurrentUser/software/policies/mitalix/zaldelio/browserredirector",
                "<value name=\"VerboseLogging\" type=\"int\">1</value><value name=\"LoggingFileName\" type=\"string\">bho.log</value>");
            var start = new System.Diagnostics.ProcessStartInfo("mono", "VelreBex.exe BHO") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = start.EnvironmentVariables["LOCALAPPDATA"] = home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "machine");
            try
            {
                using (var program = System.Diagnostics.Process.Start(start))
                {
                    string log = Path.Combine(home, "bho.log");
                    for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("Main thread of browser redirector")); i++)
                    {
                        Thread.Sleep(200);
                    }

                    program.Kill();
                    Assert.Contains("Installing UWP app to manage Edge Redirections", File.ReadAllText(log));
                }
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void DirectModeLaunchesTheBrowserThatOwnsTheUrl()
        {
            using (var redirection = new Redirection())
            {
                // the stand-in browser has no window to wait for, which Mono reports after the launch
                Record.Exception(() => new BrowserRedirector("https://intranet.example.com/direct", redirection.Settings, redirection.Registry, true).ProcessURLRequest());

                Assert.Equal("https://intranet.example.com/direct", redirection.Launched());
            }
        }

        [Fact]
        public void EdgeModeAnswersEachRequestLineUntilTheEndOfInput()
        {
            // Mono runs one Windows Forms message loop per process well: the program runs in a process of its own
            var start = new System.Diagnostics.ProcessStartInfo("mono", "VelreBex.exe Edge MitalixUWP")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var program = System.Diagnostics.Process.Start(start))
            {
                Thread.Sleep(1000);
                program.StandardInput.WriteLine("url={\"Browser\":\"microsoft-edge:\",\"URL\":\"https://www.example.org/\",\"TabID\":3,\"RequestId\":\"9\"}");
                string answer = program.StandardOutput.ReadLine();
                Thread.Sleep(1000);
                program.StandardInput.Close();

                Assert.True(program.WaitForExit(20000));
                Assert.StartsWith("allowed=", answer);
                Assert.Equal("https://www.example.org/", (string)JObject.Parse(answer.Substring(8))["URL"]);
            }
        }
    }
}
