using LorlaTro;
using SolleNor;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VelneNia
{
    public class MitalixINIFile
    {
        private Dictionary<string, Dictionary<string, string>> iniDetails = new Dictionary<string, Dictionary<string, string>>();
        private IMitalixFileSystem _mitalixFileSystem;

        public MitalixINIFile(IMitalixFileSystem mitalixFileSystem)
        {
            _mitalixFileSystem = mitalixFileSystem;
        }

        public bool ReadFile(string folderName, string fileName)
        {
            string fullPath = _mitalixFileSystem.CombinePaths( new List<string> { folderName, fileName });
            int attempts = 0;
            string[] rawData = new string[] { };
            do
            {
                rawData = _mitalixFileSystem.ReadFile(fullPath);
                if (rawData != null && rawData.Count() == 0)
                {
                    Thread.Sleep(500);
                }
                attempts++;
            } while (rawData.Count() == 0 && attempts < 10);

            if (rawData != null && rawData.Count() == 0)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Failed to read file {0}.", fullPath));
                return false;
            }

            string sectionName = "";

            MitalixLogger.Log(LoggingLevel.INFO, $"Loading file {fileName}");
            foreach (var rawLine in rawData?.Where(x => x.Length > 0))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Processing line {rawLine}");
                if (rawLine.StartsWith("["))
                {
                    sectionName = rawLine.Trim(new char[] { '[', ']' });
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Adding section {sectionName}");
                    iniDetails.Add(sectionName, new Dictionary<string, string>());
                }
                else
                {
                    var setting = rawLine.Split('=');
                    if (setting.Length > 1)
                    {
                        var val = rawLine.Substring($"{setting[0]}=".Length);
                        if (iniDetails.ContainsKey(sectionName))
                        {
                            MitalixLogger.Log(LoggingLevel.DEBUG, $"Adding section {sectionName} value name {setting[0]} of value {val}");
                            iniDetails[sectionName].Add(setting[0], val);
                        }
                        else
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, $"Failed to find section {sectionName} for value name {setting[0]} of value {val} in file {folderName} {fileName}");
                            return false;
                        }
                    }
                }
            }
            return true; // success
        }

        public string GetValue(string sectionName, string valueName)
        {
            string ret = string.Empty;
            if (iniDetails.ContainsKey(sectionName) && iniDetails[sectionName].ContainsKey(valueName))
            {
                ret = iniDetails[sectionName][valueName];
            }
            return ret;
        }

        public void SetValue(string sectionName, string valueName, string newValue)
        {
            if (!iniDetails.ContainsKey(sectionName))
            {
                iniDetails.Add(sectionName, new Dictionary<string, string>());
            }
            if (iniDetails.ContainsKey(sectionName))
            {
                if (iniDetails[sectionName].ContainsKey(valueName))
                {
                    iniDetails[sectionName][valueName] = newValue;
                }
                else
                {
                    iniDetails[sectionName].Add(valueName, newValue);
                }
            }
        }

        public bool WriteFile(string folderName, string fileName)
        {
            List<string> rawData = new List<string>();

            foreach (var section in iniDetails.Keys)
            {
                rawData.Add($"[{section}]");
                foreach (var valueName in iniDetails[section].Keys)
                {
                    rawData.Add($"{valueName}={iniDetails[section][valueName]}");
                }
            }
            if (!_mitalixFileSystem.DirectoryExists(folderName))
            {
                _mitalixFileSystem.CreateDirectory(folderName);
            }

            var fileNameSafe = fileName.Replace("\\", "").Replace("/", "").Replace(":", "").Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "");

            fileName = _mitalixFileSystem.CombinePaths( new List<string> { folderName, fileNameSafe });
            return _mitalixFileSystem.WriteToFile(fileName, rawData.ToArray());
        }
    }
}
