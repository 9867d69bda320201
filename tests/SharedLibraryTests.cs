using System;
using System.IO;
using SolleNor;
using Xunit;

namespace Mitalix.Tests
{
    public class SharedLibraryTests
    {
        [Fact]
        public void FileLoggerWritesTheLoggedLinesAtOrAboveTheLevel()
        {
            string folder = Path.Combine(Path.GetTempPath(), "MitalixLog" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string oldLocalAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            Environment.SetEnvironmentVariable("LOCALAPPDATA", folder);
            try
            {
                MitalixLogger.StartLogging(true);
                MitalixLogger.SetLoggingLevel(LoggingLevel.VERBOSE);
                MitalixLogger.AddFileLogger("test.log", LogType.General);
                MitalixLogger.Log(LoggingLevel.INFO, "kept at info");
                MitalixLogger.Log(LoggingLevel.DEBUG, "dropped at debug");
                MitalixLogger.StopLogging();

                string log = File.ReadAllText(Path.Combine(folder, "test.log"));
                Assert.Contains(" Log File appended to", log);
                Assert.Contains("INFO    : kept at info", log);
                Assert.DoesNotContain("dropped at debug", log);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LOCALAPPDATA", oldLocalAppData);
                Directory.Delete(folder, true);
            }
        }
    }
}
