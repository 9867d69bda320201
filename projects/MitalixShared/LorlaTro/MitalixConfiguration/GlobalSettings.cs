/*
 * Holds settings shared by the whole configuration: a license list and a debug log file name, both
 * starting empty rather than null, plus debug and verbose logging flags.
 */
using System.Collections.Generic;

namespace LorlaTro.MitalixConfiguration
{
    public class GlobalSettings
    {
        public List<string> Licenses
        {
            get;
            set;
        } = new List<string>();

        public string DebugLogFileName
        {
            get;set;
        } = string.Empty;

        public bool DebugLoggingEnabled
        {
            get;
            set;
        }

        public bool VerboseLoggingEnabled
        {
            get;
            set;
        }
    }
}
