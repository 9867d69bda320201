using System;

namespace VelneNia.Interfaces
{
    public interface IMitalixProcessDataMonitor
    {
        /// <summary>
        /// Need them on separate lines to make comparison easier, hence asking for getters and not one method returning an array of strings
        /// </summary>
        /// <returns></returns>
        String GetEdgeName();
        /// <summary>
        /// Need them on separate lines to make comparison easier, hence asking for getters and not one method returning an array of strings
        /// </summary>
        /// <returns></returns>
        String GetChromeName();
        /// <summary>
        /// Need them on separate lines to make comparison easier, hence asking for getters and not one method returning an array of strings
        /// </summary>
        /// <returns></returns>
        String GetFirefoxName();
        /// <summary>
        /// Need them on separate lines to make comparison easier, hence asking for getters and not one method returning an array of strings
        /// </summary>
        /// <returns></returns>
        String GetIEName();
        /// <summary>
        /// Takes the process id together with its BrowserName, so one monitor can serve all four
        /// browsers named above; started tells a start from an end.
        /// </summary>
        bool ProcessEvent(int processId, BrowserName browserType, bool started, bool readOnlyMode);
    }
}
