using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Linq;

using SolleNor;
using LorlaTro.Interfaces;


namespace LorlaTro.BrowserConfigurations
{
    public class FirefoxBrowserConfiguration : IFirefoxConfiguration
    {
        #region Firefox Constants
        public const string FIREFOX_PRIMARY_FOLDER = @"%appdata%\Mozilla\Firefox";
        public const string FIREFOX_SECONDARY_FOLDER = @"%localappdata%\Mozilla\Firefox";
        public const string FIREFOX_SOURCE_FOLDER = @"%appdata%";
        #endregion

        protected bool _createdProfile = false;
        MitalixFileSystem _mitalixFileSystem;

        protected MitalixHomePath _homePathresolver = new MitalixHomePath();

        private List<string> _dbLocations = new List<string>();
        private string _dbFileSpec = string.Empty;

        public FirefoxBrowserConfiguration()
        {
            _mitalixFileSystem = new MitalixFileSystem(new FileSystem());
            foreach (var result in GetProfileFolders(FIREFOX_PRIMARY_FOLDER, FIREFOX_SECONDARY_FOLDER).Values)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, $"Firefox profile folder '{result[0]}' found");
                _dbLocations.Add(result[0]);
            }
        }

        public string GetPlacesFilename()
        {
            return "places.sqlite";
        }

        public string[] GetPlacesLocations()
        {
            return _dbLocations.ToArray();
        }

        public Dictionary<string, string[]> GetProfileFolders(string profileFolder, string secondaryFolder)
        {
            // Profile name mapped to its primary and secondary location
            Dictionary<string, string[]> profilesResult = new Dictionary<string, string[]>();

            // Resolve any home share prior to the profiles.ini file that will be used to find the profile
            string inifile = _homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables($@"{profileFolder}\profiles.ini"));
            MitalixINIHandler ini = new MitalixINIHandler(inifile, _mitalixFileSystem, false);

            if( !ini.iniFileFound )
            {
                // Run the init to check for browser existence and possibly create a profile so we now have one
                InitialiseBrowser();
                ini = new MitalixINIHandler(inifile, _mitalixFileSystem, false);
            }

            if( ini.iniFileFound)
            {
                MitalixINIHandler installs = new MitalixINIHandler(_homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables($@"{profileFolder}\installs.ini")), _mitalixFileSystem, false);

                if (installs.iniFileFound)
                {
                    // Recent versions of Firefox (>66) now use installs.ini to determine the profile that is active
                    // so we need to use the values in installs ini rather than those in profiles.ini
                    // This is just a matter of replacing the path in the profileResult with the Default value in installs.ini

                    foreach (string section in installs.GetSections())
                    {
                        string resultName = installs.GetEntry(section, "Default", ".");
                        MitalixLogger.Log(LoggingLevel.VERBOSE, $"Processing profile folder {section}");

                        string primaryPath = $"{profileFolder}\\{resultName}".Replace("/", @"\");
                        profilesResult.Add(section, new string[] { primaryPath, $"{secondaryFolder}\\{resultName}".Replace("/", @"\") });

                        MitalixLogger.Log(LoggingLevel.VERBOSE, $"Processing profile folder '{section}' ... Completed");
                    }
                }
                else
                {
                    // installs.ini was not found so we just use the profiles.ini (previous behavior)
                    foreach (string section in ini.GetSections().Where(x => x.StartsWith("PROFILE", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        Boolean isRelative = ini.GetEntry(section, "IsRelative", false);
                        string profileName = ini.GetEntry(section, "Name", "Unknown");
                        string profilePath = ini.GetEntry(section, "Path", ".");

                        MitalixLogger.Log(LoggingLevel.VERBOSE, $"Processing profile folder {profileName}");

                        string primaryPath = profilePath;
                        string secondaryPath = profilePath;
                        if (isRelative)
                        {
                            primaryPath = $"{profileFolder}\\{profilePath}".Replace("/", @"\");
                            secondaryPath = $"{secondaryFolder}\\{profilePath}".Replace("/", @"\");
                        }
                        profilesResult.Add(profileName, new string[] { primaryPath, secondaryPath });

                        MitalixLogger.Log(LoggingLevel.VERBOSE, $"Processing profile folder '{profileName}' ... Completed");
                    }
                }

            }
            return profilesResult;
        }

        public Boolean HasProfileBeenCreated
        {
            get; private set;
        }

        public void InitialiseBrowser()
        {
            // Check for the location that stores profiles.ini; note this needs to be run as user context
            string location = _homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables(@"%appdata%\Mozilla\Firefox\profiles.ini"));

            // See if the file exists we use this as valid check for whether firefox is installed and a profile created
            if (!_mitalixFileSystem.FileExists(location))
            {
                CreateProfile();
                HasProfileBeenCreated = true;
            }
        }

        /// <summary>
        /// Creates the installs.ini file and updates firefox's profiles.ini to handle the newer changes in Firefox >66; basically we take the content of profiles.ini and
        /// use that to populate installs.ini rather than worry about where installs.ini is we just copy over relative to where profiles.ini is. We then remove any
        /// sections that we recognise as what firefox has made rather than what we create then we add the section for the original sections.
        /// We remove the section as Firefox regenerates this on restart of Firefox (though on windows 10 it may actually update the values in profiles.ini) we remove 
        /// potential duplicates and just copy what we need to installs and re-add the status lines (locked etc.) into the profiles.ini.
        /// </summary>
        /// <param name="hashTitle"></param>
        /// <returns></returns>
        private bool CreateInstallsFile(string hashTitle)
        {
            // Visit the location of profiles and create the installs.ini file (which is basically a map of profiles.)
            string ini = _homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables(@"%appdata%\Mozilla\Firefox\profiles.ini"));

            if( !_mitalixFileSystem.FileExists(ini))
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, $"Firefox failed to find {ini}");
                return false;
            }

            string profilePath = string.Empty;

            using ( MitalixINIHandler profileIni = new MitalixINIHandler(ini, _mitalixFileSystem, true) )
            {
                profilePath = profileIni.GetEntry("Profile0", "Path", "");

                // Build the install section; 308046B0AF4A39CB is the hash in the calculation for firefox (XP to Windows Mobile) and is used currently extensively 
                // in Firefox; this is actually the title in Firefox > 66, previously used Mozilla Firefox 64 (x86 en-US)
                string section = $"Install{hashTitle}";
                if ( profileIni.GetSections().Where(x => string.Compare(x, "", true) == 0).Count() == 0)
                {
                    profileIni.AddSection(section);
                    profileIni.AddSectionEntry(section, "Default", profilePath);
                    profileIni.AddSectionEntry(section, "Locked", "1");
                }

                profileIni.WriteFile();
            }

            // Now capture the Profile0 entry and put that into the installs.ini file updating only where it has already been
            // created by Firefox; we need to remove the last entry first though so we need a migration step where we handle the differences of where
            // profiles.ini lives to where installs.ini lives
            using ( MitalixINIHandler installIni = new MitalixINIHandler(_homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables(@"%appdata%\Mozilla\Firefox\installs.ini")), _mitalixFileSystem, true) )
            {
                string section = hashTitle;
                if (installIni.GetSections().Where(x => string.Compare(x, "", true) == 0).Count() == 0)
                {
                    installIni.AddSection(section);
                    installIni.AddSectionEntry(section, "Default", profilePath);
                    installIni.AddSectionEntry(section, "Locked", "1");
                }

                installIni.WriteFile();
            }

            return true;
        }

        private bool CreateProfile()
        {
            string location = @"%userprofile%\\AppData\\Local\\Mozilla Firefox";
            location = _mitalixFileSystem.DirectoryExists(location) ? location : @"%programfiles%\Mozilla Firefox";
            location = _mitalixFileSystem.DirectoryExists(location) ? location : @"%programfiles(x86)%\Mozilla Firefox";

            string executable = Environment.ExpandEnvironmentVariables($@"{location}\Firefox.exe");
            if (!_mitalixFileSystem.FileExists(executable))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, $"Cannot find the Firefox.exe under {location}");
                return false;
            }

            using (Process profileSetUp = new Process())
            {
                profileSetUp.StartInfo.FileName = "Firefox.exe";
                profileSetUp.StartInfo.Arguments = "-CreateProfile default";
                profileSetUp.StartInfo.WorkingDirectory = location;
                profileSetUp.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                profileSetUp.Start();
                if (!profileSetUp.WaitForExit(60000))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox failed to create profile.");
                    return false;
                }
                else
                {
                    // We have completed the creation of the Firefox profile but we need to check if this is a '> 66 release' that will need installs.ini created as well as profiles.ini
                    // firefox has been having a continual move of its location so if we are > 66 we use installs.ini otherwise we use profiles.ini
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Firefox checking version string '{executable}'");
                    string fileVersion = FileVersionInfo.GetVersionInfo(executable).ProductVersion;
                    string[] versionParts = fileVersion.Split('.');
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Firefox version string {fileVersion}");

                    if (versionParts.Count() > 2 && int.Parse(versionParts[0]) > 66)
                    {
                        CreateInstallsFile("308046B0AF4A39CB");
                    }
                }
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, "Successfully created a new Firefox profile.");

            return true;
        }
    }
}
