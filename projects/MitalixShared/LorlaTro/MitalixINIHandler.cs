/*
 * Loads an INI file into an in-memory map of sections to key/value entries during construction,
 * answers lookups from that map, accepts new sections and entries, and writes the whole map back
 * to the same file through WriteFile. Unless caseSensitive is true, section and key names are
 * upper-cased both when stored and when looked up, so "Main" and "main" match and are written back
 * as "MAIN". Changes stay in memory until WriteFile is called.
 */
namespace LorlaTro
{
    using System.Collections.Generic;
    using System;
    using SolleNor;

    public class MitalixINIHandler : IDisposable
    {
        /// <summary>
        /// Set to true as soon as parsing starts, so it stays true even when reading yields no
        /// lines or parsing later fails.
        /// </summary>
        public bool iniFileFound;

        private IMitalixFileSystem _mitalixFileSystem;

        private bool _caseSensitive;

        private Dictionary<string, Dictionary<string, string>> INISections = new Dictionary<string, Dictionary<string, string>>();

        private string _fileName = string.Empty;

        public MitalixINIHandler(string fileName, IMitalixFileSystem fileSystem, bool caseSensitive = false)
        {
            this._mitalixFileSystem = fileSystem;
            this._fileName = fileName;
            this._caseSensitive = caseSensitive;

            MitalixLogger.Log(LoggingLevel.INFO, $"INI {this._fileName} being processed");
            // Parsing errors, such as a repeated section or key making Dictionary.Add throw, are
            // caught here; sections read before the error are kept.
            try
            {
                if (this._mitalixFileSystem.FileExists(this._fileName))
                {
                    this.SetupIniFile(this._fileName);
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.WARNING, $"INI file '{this._fileName}' does not exist.");
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Processing INI file Failed");
            }
        }

        private void SetupIniFile(string fileName)
        {
            this.iniFileFound = true;
            var fileContent = this._mitalixFileSystem.ReadFile(fileName);
            string sectionKey = string.Empty;
            // Lines before the first section header are ignored, and so are lines without '=',
            // such as blanks or comments.
            foreach (var nextLine in fileContent)
            {
                var localLine = nextLine.Trim();
                if (localLine.StartsWith("["))
                {
                    // Example: "[Main]" becomes "Main", which is stored as "MAIN" unless
                    // case-sensitive.
                    localLine = localLine.Trim('[').Trim(']');
                    this.INISections.Add(this._caseSensitive ? localLine : localLine.ToUpper(), new Dictionary<string, string>());
                    sectionKey = this._caseSensitive ? localLine : localLine.ToUpper();
                }
                else if (!string.IsNullOrEmpty(sectionKey))
                {
                    // Only the first '=' splits, so "path=a=b" gives key "path" and value "a=b".
                    // Nothing is trimmed around '=', so "key = v" stores key "KEY " and value "
                    // v".
                    var splitLine = localLine.Split(new[] { '=' }, 2);
                    if (splitLine.Length == 2)
                    {
                        this.INISections[sectionKey].Add(this._caseSensitive ? splitLine[0] : splitLine[0].ToUpper(), splitLine[1]);
                    }
                }
            }
        }

        public void Dispose()
        {
        }

        public IEnumerable<string> GetSections()
        {
            foreach (var section in this.INISections.Keys)
            {
                yield return section;
            }
        }

        /// <summary>
        /// Only a stored value of exactly "1" reads as true, so "true" gives false; a missing
        /// section or key gives defaultValue.
        /// </summary>
        public bool GetEntry(string section, string sectionEntry, bool defaultValue)
        {
            var returnValue = defaultValue;
            var localSection = this._caseSensitive ? section : section.ToUpper();
            if (this.INISections.ContainsKey(localSection))
            {
                if (this.INISections[localSection].ContainsKey(this._caseSensitive ? sectionEntry : sectionEntry.ToUpper()))
                {
                    returnValue = this.INISections[localSection][this._caseSensitive ? sectionEntry : sectionEntry.ToUpper()] == "1";
                }
            }

            return returnValue;
        }

        public string GetEntry(string section, string sectionEntry, string defaultValue)
        {
            var returnValue = defaultValue;
            var localSection = this._caseSensitive ? section : section.ToUpper();
            if (this.INISections.ContainsKey(localSection))
            {
                if (this.INISections[localSection].ContainsKey(this._caseSensitive ? sectionEntry : sectionEntry.ToUpper()))
                {
                    returnValue = this.INISections[localSection][this._caseSensitive ? sectionEntry : sectionEntry.ToUpper()];
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns false for an existing section and leaves it unchanged.
        /// </summary>
        public bool AddSection(string section)
        {
            var localSection = this._caseSensitive ? section : section.ToUpper();
            if (this.INISections.ContainsKey(localSection))
            {
                // Already exists
                return false;
            }

            this.INISections.Add(localSection, new Dictionary<string, string>());

            return true;
        }

        /// <summary>
        /// Existing entries are never replaced: a missing section or a duplicate key returns false.
        /// </summary>
        public bool AddSectionEntry(string section, string valueName, string valueData)
        {
            var localSection = this._caseSensitive ? section : section.ToUpper();
            var localvalueName = this._caseSensitive ? valueName : valueName.ToUpper();

            if (!this.INISections.ContainsKey(localSection))
            {
                // Section Doesn't Exist
                return false;
            }

            if (this.INISections[localSection].ContainsKey(localvalueName))
            {
                // Entry already exists
                return false;
            }

            this.INISections[localSection].Add(localvalueName, valueData);

            return true;
        }

        /// <summary>
        /// Writes sections in dictionary enumeration order, each followed by a blank line, with
        /// names in their stored form. Lines the parser skipped, such as comments, are not written
        /// back, and the file is overwritten with the result of WriteToFile returned.
        /// </summary>
        public bool WriteFile()
        {
            var fileContents = new List<string>();
            foreach (var section in this.INISections.Keys)
            {
                fileContents.Add($@"[{section}]");
                foreach (var nextSectionEntry in this.INISections[section])
                {
                    fileContents.Add($@"{nextSectionEntry.Key}={nextSectionEntry.Value}");
                }

                fileContents.Add(string.Empty);
            }

            return this._mitalixFileSystem.WriteToFile(this._fileName, fileContents.ToArray());
        }

    }
}
