/*
 * Formats named configuration values into readable debug log lines. ConfigDetails pairs a name
 * with a dictionary of arbitrary values. ConfigData holds lower-cased keys, a key type and a
 * display name. OutputDebugString picks a formatting path by key type: it joins string arrays for
 * multi-string keys, and otherwise passes the value's string form through GetConfigValue, which
 * maps numeric codes to descriptions for each key type before logging.
 */
using SolleNor;
using System;
using System.Collections.Generic;

namespace LorlaTro
{
    public class ConfigDetails
    {
        public string name = "";
        /// <summary>
        /// Entries are typed as object, so code reading them must know each entry's actual type
        /// before casting.
        /// </summary>
        public Dictionary<string, object> valuePairs = new Dictionary<string, object>();

        public ConfigDetails(string configName)
        {
            this.name = configName;
        }
    }

    /// <summary>
    /// Class that provides helpful information for objects containing key/value pairs config value that can be used and output to log file
    /// </summary>
    public class ConfigData
    {
        public ConfigKeyType KeyType;
        public string ParentKey = "";
        public string ConfigName = "";
        public string PrintName = "";

        /// <summary>
        /// For printing debug details, name of what you are getting info for
        /// </summary>
        public ConfigData(string parentKey, string configName, ConfigKeyType keyType, string printName)
        {
            // Keys are lower-cased so later comparisons, such as the "filename" check in
            // OutputDebugString, match whatever the input casing; a null parentKey or configName
            // throws here.
            this.ParentKey = parentKey.ToLower();
            this.ConfigName = configName.ToLower();
            this.KeyType = keyType;
            this.PrintName = printName; 
        }

        /// <summary>
        /// Any key type or code not listed below is returned unchanged, so an unknown code such as
        /// "4" for a file-remove type is logged as "4".
        /// </summary>
        protected string GetConfigValue(string value)
        {
            string valueString = value; //setting value as string so can compare it as more properties added
            switch (KeyType)
            {
                case ConfigKeyType.BOOL:
                    // Only the exact string "1" reads as True; "true", "0", "" or anything else
                    // prints False.
                    valueString = (value == "1" ? "True" : "False");
                    break;
                case ConfigKeyType.CLEANDOWN_FILE_REMOVE_TYPE:
                    switch (value)
                    {
                        case "0": valueString = "Do not remove files on disk"; break;
                        case "1": valueString = "Delete files when reference removed"; break;
                        case "2": valueString = "Delete all files"; break;
                    }
                    break;
                case ConfigKeyType.CLEANDOWN_HISTORY_REMOVE_TYPE:
                    switch (value)
                    {
                        case "1": valueString = "Retain specified number of calendar days"; break;
                        case "2": valueString = "Clear All History"; break;
                        case "3": valueString = "Retain specified number of browsing days"; break;
                    }
                    break;
                case ConfigKeyType.CLEANDOWN_COOKIE_REMOVE_TYPE:
                    switch (value)
                    {
                        case "1": valueString = "Retain specified number of calendar days"; break;
                        case "2": valueString = "Clear all cookies"; break;
                        case "3": valueString = "Retain specified number of browsing days"; break;
                    }
                    break;
            }
            return valueString;
        }

        /// <summary>
        /// Output the property name and values to the debug log output
        /// </summary>
        public void OutputDebugString(object value)
        {
            LoggingLevel logLevel = LoggingLevel.DEBUG;
            if ((ParentKey == "filename") || (ConfigName.Contains("thirdpartycookienames")))
            {
                logLevel = LoggingLevel.DEBUG;
            }

            // The type check guards the cast: a MULTISTRING value that is not a string[] falls
            // through to the ToString path. Arrays are comma-joined, so {"a","b"} logs as 'a,b'.
            if (this.KeyType == ConfigKeyType.MULTISTRING && value.GetType() == typeof(string[]))
            {
                MitalixLogger.Log(logLevel, String.Format("\t\t{0} \t: '{1}'", this.PrintName, string.Join(",", (string[])value)));
            }
            else
            {
                // A null value throws on ToString here, and for MULTISTRING keys already on
                // GetType above.
                MitalixLogger.Log(logLevel, String.Format("\t\t{0} \t: '{1}'", this.PrintName, GetConfigValue(value.ToString())));
            }
        }
    }
}
