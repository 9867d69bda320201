using System;
using System.Diagnostics;
using System.Text;

namespace SolleNor
{
    /// <summary>
    /// Writes the run's statistics and errors to the Windows Application event log.
    /// </summary>
    public class MitalixWebDataEventLogger
    {
        private const string EventSource = "Mitalix Web Data Control";

        public void PostEventStats(bool eventDataCollectionRequired, DateTime start, DateTime end, bool ie, bool ieCookieRemoveFiles,
            bool edge, bool edgeCookieRemoveFiles, bool firefox, bool chrome, int countPrefs)
        {
            if (!eventDataCollectionRequired)
            {
                return;
            }

            var message = new StringBuilder();
            message.AppendLine(string.Format("Started: {0}, finished: {1}, execution time: {2}, since logon: {3}s", start, end, end.Subtract(start), countPrefs));
            message.AppendLine(string.Format("Processed - IE: {0} (cookie files removed: {1}), Edge: {2} (cookie files removed: {3}), Firefox: {4}, Chrome: {5}",
                ie, ieCookieRemoveFiles, edge, edgeCookieRemoveFiles, firefox, chrome));
            foreach (var counter in DataCounters.overallDataCounters.CounterInformation)
            {
                DataRowCounter rows = counter.Value;
                if (rows.totalEntries != 0 || rows.DiskSpaceTotal != 0 || rows.DiskSpaceRemoved != 0)
                {
                    message.AppendLine(string.Format("{0}: entries {1}, removed {2}, expired {3}, third-party {4}, by type {5}, remaining {6}; disk {7} bytes, removed {8} bytes",
                        counter.Key, rows.totalEntries, rows.removedEntries, rows.expiredEntries, rows.removedThirdPartyEntries,
                        rows.removedTypeEntries, rows.remainingEntries, rows.DiskSpaceTotal, rows.DiskSpaceRemoved));
                }
            }

            foreach (var compression in DataCounters.overallDataCounters.compressionInfo)
            {
                if (compression.Value.before != 0)
                {
                    message.AppendLine(string.Format("{0} databases: {1} bytes before, {2} bytes after compression", compression.Key, compression.Value.before, compression.Value.after));
                }
            }

            WriteEntry(message.ToString(), EventLogEntryType.Information);
        }

        public void RaiseGenericError(string message)
        {
            WriteEntry(message, EventLogEntryType.Error);
        }

        private static void WriteEntry(string message, EventLogEntryType entryType)
        {
            try
            {
                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, "Application");
                }

                EventLog.WriteEntry(EventSource, message, entryType);
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, e, "Writing to the Application event log");
            }
        }
    }
}
