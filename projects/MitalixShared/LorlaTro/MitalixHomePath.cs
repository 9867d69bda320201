/*
 * Rewrites paths that start with the user's home drive to the home share, using lowercased home
 * drive and share values expanded once at construction; ResolveHomeShare returns lowercased input
 * unchanged when either value is unset or empty.
 */
using System;

namespace LorlaTro
{
    public class MitalixHomePath
    {
        private const string HOMESHARE_ENV_VAR = "%homeshare%";
        private const string HOMEDRIVE_ENV_VAR = "%homedrive%";

        protected string homeShare { get; set; }

        protected string homeDrive { get; set; }

        public MitalixHomePath()
        {
            // An unset variable expands to its own text, so it stays equal to the constant, which
            // ResolveHomeShare checks.
            this.homeShare = Environment.ExpandEnvironmentVariables(HOMESHARE_ENV_VAR).ToLower();
            this.homeDrive = Environment.ExpandEnvironmentVariables(HOMEDRIVE_ENV_VAR).ToLower();
        }

        public MitalixHomePath(string homeShareEnvVar, string homeDriveEnvVar)
        {
            this.homeShare = Environment.ExpandEnvironmentVariables(homeShareEnvVar).ToLower();
            this.homeDrive = Environment.ExpandEnvironmentVariables(homeDriveEnvVar).ToLower();
        }

        public string ResolveHomeShare(string sourceString)
        {
            var returnString = sourceString.ToLower();

            // Source Variable resolution
            if (this.homeShare != HOMESHARE_ENV_VAR 
                && !string.IsNullOrEmpty(this.homeShare)
                && this.homeDrive != HOMEDRIVE_ENV_VAR 
                && !string.IsNullOrEmpty(this.homeDrive) 
                && returnString.StartsWith(this.homeDrive))
            {
                // Replace swaps every occurrence, not only the prefix: with "h:" and "\\srv\home",
                // "H:\Docs" becomes "\\srv\home\docs".
                returnString = returnString.Replace(this.homeDrive, this.homeShare);
            }

            return returnString;
        }
    }
}
