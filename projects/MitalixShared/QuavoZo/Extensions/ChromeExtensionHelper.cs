/*
 * Lists Chrome extension folders and builds a ChromeExtension record for one folder. Each path
 * from GetInstalledExtensions can be passed to GetExtensionDetails, which uses the folder name as
 * the id and asks IExtensionDetails for the name, versions and locales. Directory checks go
 * through the injected IFileSystem.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using LorlaTro.Chrome;
using SolleNor;

namespace QuavoZo.Extensions
{
    public class ChromeExtensionHelper : IExtensionHelper
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtensionDetails _extensionDetail;
        private readonly IQuavoZoHelper _chromeHelper;
        /// <summary>
        /// Default root passed to the profile lookup; %LOCALAPPDATA% is expanded once, when the
        /// object is built.
        /// </summary>
        private readonly string _chromeProfilePath = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\Google\Chrome\User Data");
        /// <summary>
        /// Contains no %VAR% tokens, so expansion leaves it unchanged; its leading backslash
        /// separates it from the profile directory it is appended to.
        /// </summary>
        private readonly string _chromeExtensionPath = Environment.ExpandEnvironmentVariables(@"\Default\Extensions");

        public ChromeExtensionHelper(IFileSystem fileSystem, IExtensionDetails extensionDetail, IQuavoZoHelper chromeHelper)
        {
            _fileSystem = fileSystem;
            _extensionDetail = extensionDetail;
            _chromeHelper = chromeHelper;
        }

        public List<string> GetInstalledExtensions()
        {
            var extensionPath = _chromeHelper.GetChromeProfileDirectory("UserDataDir", _chromeProfilePath) + _chromeExtensionPath;

            MitalixLogger.Log(LoggingLevel.DEBUG, $"Getting installed extensions from: '{extensionPath}'");

            if (!_fileSystem.Directory.Exists(extensionPath))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Failed to find chrome extension path: '{extensionPath}'");
                // A missing folder gives an empty list rather than null, so callers can loop
                // without a check.
                return new List<string>();
            }

            // Only direct subfolders are listed, one per extension id, each as a full path.
            return _fileSystem.Directory.GetDirectories(extensionPath).ToList();
        }

        public ChromeExtension GetExtensionDetails(string extensionRootPath)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, $"Getting extension details for extension under path {extensionRootPath}");

            var chromeExtension = new ChromeExtension();

            // Takes the last path segment, e.g. ...\Extensions\abc gives "abc"; the lookups below
            // key on this id, not the path.
            chromeExtension.ExtensionId = 
                System.IO.Path.GetFileName(extensionRootPath);

            chromeExtension.ExtensionName = 
                _extensionDetail.GetInstalledExtensionName(chromeExtension.ExtensionId);

            chromeExtension.ExtensionVersions =
                _extensionDetail.GetInstalledExtensionVersions(chromeExtension.ExtensionId);

            chromeExtension.Locales =
                _extensionDetail.GetInstalledExtensionLocales(chromeExtension.ExtensionId);

            return chromeExtension;
        }
    }
}
