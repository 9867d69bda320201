using System;
using LorlaTro.RegistrySystem;

namespace LorlaTro.Chrome
{
    public class QuavoZoHelper : IQuavoZoHelper
    {
        IMitalixRegistrySystem _mitalixRegistrySystem;

        public QuavoZoHelper( IMitalixRegistrySystem registrySystem )
        {
            _mitalixRegistrySystem = registrySystem;
        }

        public string GetChromeProfileDirectory(string policyName, string defaultValue)
        {
            string cacheLocation = defaultValue;
            string keyLocation = @"SOFTWARE\POLICIES\GOOGLE\CHROME";

            // Check if local machine policy exists
            if (_mitalixRegistrySystem.RegistryKeyExists(MitalixRegistrySystem.RegistryHive.LocalMachine,
                keyLocation) &&
                _mitalixRegistrySystem.GetValueNames(MitalixRegistrySystem.RegistryHive.LocalMachine,
                    keyLocation).Contains(policyName))
            {
                SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.VERBOSE, "Chrome group policy is set for local machine.");
                cacheLocation = _mitalixRegistrySystem.GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive.LocalMachine,
                   keyLocation, policyName).ToString();
            }
            // Check if current user policy exists
            else if (_mitalixRegistrySystem.RegistryKeyExists(MitalixRegistrySystem.RegistryHive.CurrentUser,
                keyLocation) &&
                _mitalixRegistrySystem.GetValueNames(MitalixRegistrySystem.RegistryHive.CurrentUser,
                    keyLocation).Contains(policyName))
            {
                SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.VERBOSE, "Chrome group policy is set for current user.");
                cacheLocation = _mitalixRegistrySystem.GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive.CurrentUser,
                    keyLocation, policyName).ToString();
            }

            // Resolve chrome variables
            cacheLocation = ResolveChromeVariables(cacheLocation);

            SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.VERBOSE, $"Setting the google chrome cache location to be {cacheLocation}");

            return cacheLocation;
        }

        /// <summary>
        /// Resolves Chrome variables and any windows environment variables
        /// </summary>
        /// <param name="sourceString">The string to be processed</param>
        /// <returns>The resolved string</returns>
        private string ResolveChromeVariables(string sourceString)
        {
            SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.VERBOSE,$"Replacing any chrome variables in {sourceString} and expanding environment variables");

            string result = sourceString.ToLower();

            // Ok lets check and resolve our chrome variables first of all            
            result = result.Replace("${user_name}", "%USERNAME%")
                .Replace("${machine_name}", "%COMPUTERNAME%")
                .Replace("${local_app_data}", "%LOCALAPPDATA%")
                .Replace("${roaming_app_data}", "%APPDATA%")
                .Replace("${profile}", "%USERPROFILE%")
                .Replace("${global_app_data}", "%PROGRAMDATA%")
                .Replace("${program_files}", "%PROGRAMFILES%")
                .Replace("${client_name}", "%CLIENTNAME%")
                .Replace("${session_name}", "%SESSIONNAME%");

            // The documents variable has no matching Windows environment variable so it is replaced with the personal folder path.
            result = result.Replace("${documents}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));

            // Now expand any remaining Windows environment variables such as %homepath%, %homedrive%, %systemroot%
            result = System.Environment.ExpandEnvironmentVariables(result);

            SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.VERBOSE, $"Replaced string {result}");

            // Lower case the results as we are all the same for now and we need as this has a habit of breaking settings
            return result.ToLower();
        }
    }
}
