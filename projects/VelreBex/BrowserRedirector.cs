/*
 * Checks one URL, given at construction, against the shared base rules with no browser named, and
 * hands only a disallowed result to the base launcher for another browser.
 */
using LorlaTro.RegistrySystem;
using SolleNor;

namespace VelreBex
{
    /// <summary>
    /// A URL given on the command line: opened in the browser that owns it.
    /// </summary>
    public class BrowserRedirector : BrowserRedirectorBase
    {
        private readonly string _url;

        public BrowserRedirector(string url, BrowserRedirectorConfigurationSettings configuration, IMitalixRegistrySystem regSystem, bool validLicense)
            : base(configuration, regSystem, validLicense)
        {
            _url = url;
        }

        public override void ProcessURLRequest()
        {
            URLAllowedResponse response = ValidateWhetherURLIsAllowedOnBrowser(new BrowserURL { Browser = string.Empty, URL = _url });
            // An allowed result means no redirect applies, so the method only logs and returns
            // without launching anything.
            if (response.Allowed)
            {
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("No installed browser owns URL '{0}'.", _url));
                return;
            }

            LaunchAlternativeBrowser(response, false);
        }
    }
}
