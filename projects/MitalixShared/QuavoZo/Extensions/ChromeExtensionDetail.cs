/*
 * Resolves display names, version folder names and locale folder names for installed Chrome
 * extensions by reading the extension folders under a Chrome profile directory. The constructor
 * builds that Extensions directory path once and stores it, and every public method then joins the
 * extension id onto it. Name lookup reads manifest.json first. If the name is a "__MSG_…__"
 * message reference, it falls back to _locales\<locale>\messages.json, and it substitutes one
 * $placeholder$ from that file where one is defined.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using LorlaTro.Chrome;
using LorlaTro.JSONHelper;
using SolleNor;

namespace QuavoZo.Extensions
{
    public class ChromeExtensionDetail : IExtensionDetails
    {
        private readonly IFileSystem _fileSystem;
        private readonly IQuavoZoHelper _quavoZoHelper;
        private readonly string _chromeProfilePath;
        /// <summary>
        /// Contains no %VAR% tokens, so it stays "\Default\Extensions" and is appended to the
        /// directory the helper returns.
        /// </summary>
        private readonly string _chromeExtensionPath = Environment.ExpandEnvironmentVariables(@"\Default\Extensions");

        public ChromeExtensionDetail(IFileSystem fileSystem, IQuavoZoHelper quavoZoHelper)
        {
            _fileSystem = fileSystem;
            _quavoZoHelper = quavoZoHelper;
            // Computed once here, so a later change of the profile location is not seen by this
            // instance.
            _chromeProfilePath = GetChromeExtensionProfilePath();
        }

        public string GetInstalledExtensionName(string extensionId)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, $"Getting chrome extension name for chrome extension id: {extensionId}");

            var extensionName = "UnknownExtension";

            if (!_fileSystem.Directory.Exists(_chromeProfilePath))
            {
                MitalixLogger.Log(LoggingLevel.WARNING, $"Failed to get extension name for extension id: {extensionId}");
                return extensionName;
            }

            var chromeExtensionIdPath = $@"{_chromeProfilePath}\{extensionId}";

            // Each subfolder of the id folder is one installed version, and they are tried in the
            // order the file system returns them.
            foreach (var extensionVersion in _fileSystem.Directory.GetDirectories(chromeExtensionIdPath))
            {
                extensionName = GetExtensionNameFromManifest(extensionVersion);

                // A missing manifest or name stops the search at once with "UnknownExtension";
                // remaining version folders are not tried.
                if (string.IsNullOrEmpty(extensionName))
                {
                    MitalixLogger.Log(LoggingLevel.WARNING, $"Failed to get extension name for extension id: {extensionId}");
                    return "UnknownExtension";
                }

                // Any name without "MSG" is taken as literal text, for example "My Tool" is
                // returned as is.
                if (!extensionName.Contains("MSG"))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Found extension name for extension id: {extensionId}, name: {extensionName}");
                    return extensionName;
                }

                // Turns "__MSG_appName__" into "appName" by stripping the prefix and then every
                // remaining "__".
                var extensionKey = extensionName.Replace("__MSG_", "");
                extensionKey = extensionKey.Replace("__", "");

                // English locales are tried first, in the listed order en, en_GB, en_US.
                extensionName = GetExtensionNameFromLocales(
                    extensionVersion, new List<string>
                        {
                            $@"{extensionVersion}\_locales\en",
                            $@"{extensionVersion}\_locales\en_GB",
                            $@"{extensionVersion}\_locales\en_US"
                        }, extensionKey);

                if (!extensionName.Equals(string.Empty))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Found extension - Name: {extensionName}, Version: {extensionVersion.Substring(extensionVersion.LastIndexOf(@"\") + 1)}");
                    return extensionName;
                }

                // Falls back to every locale folder present, in enumeration order, so a
                // non-English name can be returned. If that also fails, the loop moves to the next
                // version folder.
                if (_fileSystem.Directory.Exists($@"{extensionVersion}\_locales"))
                {
                    extensionName = GetExtensionNameFromLocales(
                        extensionVersion,
                        _fileSystem.Directory.GetDirectories($@"{extensionVersion}\_locales").ToList(),
                        extensionKey);

                    if (!extensionName.Equals(string.Empty))
                    {
                        MitalixLogger.Log(LoggingLevel.DEBUG, $"Found extension - Name: {extensionName}, Version: {extensionVersion.Substring(extensionVersion.LastIndexOf(@"\") + 1)}");
                        return extensionName;
                    }
                }
            }

            MitalixLogger.Log(LoggingLevel.WARNING, $"Failed to get extension name for extension id: {extensionId}");
            return "UnknownExtension";
        }

        private string GetExtensionNameFromManifest(string extensionVersionPath)
        {
            var jsonStringPath = $@"{extensionVersionPath}\manifest.json";

            if (!_fileSystem.File.Exists(jsonStringPath))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Manifest file: {jsonStringPath}, does not exist.");
                return string.Empty;
            }

            var jsonHelper = new JSONHelper(_fileSystem);

            var extensionName = jsonHelper.GetKeyValueFromJSONStringFile($@"{extensionVersionPath}\manifest.json", "name");

            if (extensionName != null)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Found extension - Name: {extensionName}, Version: {extensionVersionPath.Substring(extensionVersionPath.LastIndexOf(@"\") + 1)}");
                return extensionName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first locale whose messages.json has the key, reading that entry's "message"
        /// field. A locale file without the key is skipped. Empty string means no listed locale
        /// matched.
        /// </summary>
        private string GetExtensionNameFromLocales(string extensionVersionPath, List<string> localePaths, string key)
        {
            foreach (var localePath in localePaths)
            {
                var messageJsonPath = localePath + @"\messages.json";

                if (!_fileSystem.File.Exists(messageJsonPath))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Locale file: {messageJsonPath}, does not exist, continuing to next locale.");
                    continue;
                }

                // A fresh JSONHelper per file; the same instance is passed on for placeholder
                // lookup in that file.
                var jsonHelper = new JSONHelper(_fileSystem);

                var extensionName = jsonHelper.GetKeyValueFromJSONStringFile(messageJsonPath, key);

                if (extensionName != null)
                {
                    extensionName = jsonHelper.GetKeyValueFromRawJSONString(extensionName, "message");

                    return ReplacePlaceholderText(messageJsonPath, extensionName, key, jsonHelper);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The json parameter is the messages.json path. Splitting "Save $SITE$ now" on '$' gives
        /// ["Save ", "SITE", " now"]. The code then reads "&lt;key&gt;.placeholders.SITE" →
        /// "content" and replaces "$SITE$" with it. Only the first placeholder is handled, and the
        /// text is left unchanged if no content is found.
        /// </summary>
        private string ReplacePlaceholderText(string json, string extensionName, string key, JSONHelper jsonHelper)
        {
            var placeholders = extensionName.Split('$').ToList();

            if (placeholders.Count > 1)
            {
                var placeholderValue = jsonHelper.GetTokenValueFromJSONFile(json, $"{key}.placeholders.{placeholders[1]}", "content");

                extensionName = string.IsNullOrEmpty(placeholderValue) ? extensionName : extensionName.Replace($"${placeholders[1]}$", placeholderValue);
            }

            return extensionName;
        }

        public List<string> GetInstalledExtensionVersions(string extensionId)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, $"Getting chrome extension version for chrome extension id: {extensionId}");

            var extensionVersions = new List<string>();

            var chromeExtensionIdPath = $@"{_chromeProfilePath}\{extensionId}";

            // Versions are reported as bare folder names, for example "1.2.3_0", not full paths.
            foreach (var extensionVersionPath in _fileSystem.Directory.GetDirectories(chromeExtensionIdPath))
            {

                var extensionVersion = System.IO.Path.GetFileName(extensionVersionPath);

                MitalixLogger.Log(LoggingLevel.DEBUG, $"Detected version: {extensionVersion} for chrome extension id: {extensionId}");

                extensionVersions.Add(extensionVersion);

            }

            return extensionVersions;
        }

        /// <summary>
        /// Locale names are collected across all version folders, so a locale shared by two
        /// versions appears twice. Versions without a _locales folder add nothing.
        /// </summary>
        public List<string> GetInstalledExtensionLocales(string extensionId)
        {
            var locales = new List<string>();

            var chromeExtensionIdPath = $@"{_chromeProfilePath}\{extensionId}";

            foreach (var extensionVersion in _fileSystem.Directory.GetDirectories(chromeExtensionIdPath))
            {
                var extensionLocalePath = $@"{extensionVersion}\_locales";

                if (!_fileSystem.Directory.Exists(extensionLocalePath)) continue;

                _fileSystem.Directory.GetDirectories(extensionLocalePath).ToList().ForEach(x => 
                    locales.Add(System.IO.Path.GetFileName(x)));

                // The count logged is the running total so far, not the count for this version.
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Detected {locales.Count} locales, for chrome extension id: {extensionId}");
            }

            return locales;
        }

        private string GetChromeExtensionProfilePath()
        {
            // %LOCALAPPDATA% is expanded here, giving the default Chrome user-data location, which
            // is passed to the helper together with the "UserDataDir" setting name.
            var userDataDir = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\Google\Chrome\User Data");

            var chromeExtensionProfilePath = _quavoZoHelper.GetChromeProfileDirectory("UserDataDir", userDataDir) +_chromeExtensionPath;

            MitalixLogger.Log(LoggingLevel.DEBUG, $"Chrome extension path set to '{chromeExtensionProfilePath}'");

            return chromeExtensionProfilePath;
        }
    }
}
