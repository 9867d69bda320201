using System;

namespace VelneNia.Interfaces
{
   /// <summary>
    /// flags copied frm MSDN to compile code, can be changed to change type of monitoring
    /// </summary>
    [Flags]
    public enum REG_NOTIFY_CHANGE : uint
    {
        /// <summary>
        /// Each value is a single bit so they can be OR'ed together; NAME | LAST_SET gives 0x5.
        /// They match the Win32 REG_NOTIFY_CHANGE_* values, so the combined uint passes through
        /// unchanged.
        /// </summary>
        NAME = 0x1,
        ATTRIBUTES = 0x2,
        LAST_SET = 0x4,
        SECURITY = 0x8
    }
    /// <summary>
    /// Interface class used to allow the Monitor system that just monitors the registry to be re-used for other unrelated registry entries
    /// </summary>
    public interface IMitalixRegMonitorData
    {
        /// <summary>
        /// Key to monitor
        /// </summary>
        /// <returns></returns>
        String GetRegistryKeyToMonitor();
        /// <summary>
        /// Value to monitor within key
        /// </summary>
        /// <returns></returns>
        String GetRegistryValueToMonitor();
        /// <summary>
        /// Filter to apply for detail changes
        /// </summary>
        /// <returns></returns>
        REG_NOTIFY_CHANGE GetRegistryFilter(); 

    }
}
