using System;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Threading;
using LorlaTro;
using LorlaTro.RegistrySystem;
using SolleNor;
using VelneNia;

namespace PelvivioFav
{
    /// <summary>
    /// PelvivioSync: keeps the managed browsers' favourites in step with the master list for the user's session.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            int returnValue = 1;
            MitalixLogger.StartLogging(false);

            var regSystem = new MitalixRegistrySystem();
            var fileSystem = new MitalixFileSystem(new FileSystem());
            var configuration = new PelvivioFavoritesConfiguration(regSystem, fileSystem);
            if (args.Length > 0)
            {
                configuration.LoadConfiguration(args[0]);
            }
            else
            {
                configuration.LoadConfiguration();
            }

            if (!configuration.CheckLicence())
            {
                MitalixLogger.Log(LoggingLevel.ERROR, "PelvivioSync stops: no valid licence.");
            }
            else
            {
                // On Windows the session service creates these events; it is not part of this program, and Mono
                // shares named events within one process only.
                int sessionId = Process.GetCurrentProcess().SessionId;
                using (new EventWaitHandle(false, EventResetMode.ManualReset, string.Format("Global\\Mitalix_Session_{0}", sessionId)))
                using (new EventWaitHandle(false, EventResetMode.ManualReset, string.Format("Global\\Mitalix_Session_Pipe_{0}", sessionId)))
                using (var processing = new PelvivioFavoritesProcessing(configuration, regSystem, fileSystem))
                {
                    Console.CancelKeyPress += (sender, e) =>
                    {
                        e.Cancel = true;
                        processing.StopProcessFavorites(true);
                    };
                    processing.ProcessFavorites();
                    returnValue = 0;
                }
            }

            MitalixLogger.StopLogging();
            return returnValue;
        }
    }
}
