// Stand-in for the Windows service that notifies PelvivioSync of process starts and exits (not part of
// this repository). It watches this machine's processes (/proc) and, for each program whose name ends in
// ".exe", sends the service's 276-byte message to the pipe MitalixProcessNotification_<session>:
// int32 process id, parent id, session, 1 started / 0 exited, then the NUL-padded process name; the
// monitor answers with an int32. Usage: mono ProcessNotifier.exe
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

namespace ProcessNotifier
{
    public static class Program
    {
        public static void Main()
        {
            int session = Process.GetCurrentProcess().SessionId;
            var known = new Dictionary<int, Tuple<int, string>>();
            while (true)
            {
                Dictionary<int, Tuple<int, string>> running = RunningPrograms();
                foreach (var started in running.Where(process => !known.ContainsKey(process.Key)))
                {
                    Notify(session, started.Key, started.Value.Item1, true, started.Value.Item2);
                }

                foreach (var exited in known.Where(process => !running.ContainsKey(process.Key)))
                {
                    Notify(session, exited.Key, exited.Value.Item1, false, exited.Value.Item2);
                }

                known = running;
                Thread.Sleep(500);
            }
        }

        /// <summary>The processes running a program named "*.exe": their parent and program name.</summary>
        private static Dictionary<int, Tuple<int, string>> RunningPrograms()
        {
            var programs = new Dictionary<int, Tuple<int, string>>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (!int.TryParse(Path.GetFileName(folder), out int pid))
                    {
                        continue;
                    }

                    string name = File.ReadAllText(Path.Combine(folder, "cmdline")).Split('\0').Select(Path.GetFileName).FirstOrDefault(argument => argument.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    if (name != null && name != "ProcessNotifier.exe")
                    {
                        string stat = File.ReadAllText(Path.Combine(folder, "stat"));
                        int parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                        programs[pid] = Tuple.Create(parent, name);
                    }
                }
                catch (IOException)
                {
                    // the process has gone
                }
            }

            return programs;
        }

        private static void Notify(int session, int pid, int parent, bool started, string name)
        {
            var message = new byte[276];
            BitConverter.GetBytes(pid).CopyTo(message, 0);
            BitConverter.GetBytes(parent).CopyTo(message, 4);
            BitConverter.GetBytes(session).CopyTo(message, 8);
            BitConverter.GetBytes(started ? 1 : 0).CopyTo(message, 12);
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            Array.Copy(nameBytes, 0, message, 16, Math.Min(nameBytes.Length, 259));
            try
            {
                using (var pipe = new NamedPipeClientStream(".", "MitalixProcessNotification_" + session, PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    pipe.Write(message, 0, message.Length);
                    pipe.Read(new byte[4], 0, 4);
                }

                Console.WriteLine("{0} {1} ({2})", started ? "started" : "exited", name, pid);
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} ({1}) {2}: nobody listening ({3})", name, pid, started ? "started" : "exited", e.Message);
            }
        }
    }
}
