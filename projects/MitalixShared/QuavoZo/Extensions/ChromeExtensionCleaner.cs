using System;
using System.Collections.Generic;
using System.Linq;
using LorlaTro;
using LorlaTro.JSONHelper;
using SolleNor;

namespace QuavoZo.Extensions
{
    /// <summary>
    /// Removes installed Chrome extensions (their folder and their entry in the profile's preferences) and unwanted extension locales.
    /// </summary>
    public class ChromeExtensionCleaner : IExtensionCleaner
    {
        private readonly IExtensionHelper _extensionHelper;
        private readonly IJSONHelper _jsonHelper;
        private readonly IMitalixFileSystem _fileSystem;
        private readonly string _profilePath;

        public ChromeExtensionCleaner(IExtensionHelper extensionHelper, IJSONHelper jsonHelper, IMitalixFileSystem fileSystem, string profilePath)
        {
            _extensionHelper = extensionHelper;
            _jsonHelper = jsonHelper;
            _fileSystem = fileSystem;
            _profilePath = profilePath;
        }

        public bool RemoveBlackListedExtension(List<string> blacklistedExtensions)
        {
            return RemoveExtensions(extension => IsListed(extension, blacklistedExtensions));
        }

        public bool RemoveNonWhiteListedExtension(List<string> whitelistedExtensions)
        {
            return RemoveExtensions(extension => !IsListed(extension, whitelistedExtensions));
        }

        public bool RemoveAllExtensions()
        {
            return RemoveExtensions(extension => true);
        }

        /// <summary>
        /// Deletes the _locales folders that are not kept; the manifest's default_locale always stays.
        /// </summary>
        public bool RemoveExtensionLocales(List<string> localesToKeep)
        {
            bool success = true;
            foreach (string extensionRoot in _extensionHelper.GetInstalledExtensions())
            {
                ChromeExtension extension = _extensionHelper.GetExtensionDetails(extensionRoot);
                foreach (string version in extension.ExtensionVersions)
                {
                    string versionPath = $@"{extensionRoot}\{version}";
                    string defaultLocale = _jsonHelper.GetKeyValueFromJSONStringFile($@"{versionPath}\manifest.json", "default_locale");
                    foreach (string locale in extension.Locales.Distinct())
                    {
                        if (!locale.Equals(defaultLocale, StringComparison.OrdinalIgnoreCase) && !localesToKeep.Contains(locale, StringComparer.OrdinalIgnoreCase))
                        {
                            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Removing locale {locale} of Chrome extension {extension.ExtensionId}");
                            success &= _fileSystem.DeleteDirectory($@"{versionPath}\_locales\{locale}", true);
                        }
                    }
                }
            }

            return success;
        }

        private static bool IsListed(ChromeExtension extension, List<string> extensions)
        {
            return extensions.Any(name => name.Equals(extension.ExtensionId, StringComparison.OrdinalIgnoreCase) ||
                                          name.Equals(extension.ExtensionName, StringComparison.OrdinalIgnoreCase));
        }

        private bool RemoveExtensions(Func<ChromeExtension, bool> toRemove)
        {
            bool success = true;
            foreach (string extensionRoot in _extensionHelper.GetInstalledExtensions())
            {
                ChromeExtension extension = _extensionHelper.GetExtensionDetails(extensionRoot);
                if (!toRemove(extension))
                {
                    continue;
                }

                MitalixLogger.Log(LoggingLevel.INFO, $"Removing Chrome extension {extension.ExtensionName} ({extension.ExtensionId})");
                success &= _fileSystem.DeleteDirectory(extensionRoot, true);
                foreach (string preferences in new[] { "Preferences", "Secure Preferences" })
                {
                    success &= _jsonHelper.DeleteProperty($@"{_profilePath}\{preferences}", "extensions.settings", extension.ExtensionId);
                }
            }

            return success;
        }
    }
}
