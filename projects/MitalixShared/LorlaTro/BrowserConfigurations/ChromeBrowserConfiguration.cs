/*
 * Builds the path of Chrome's Default profile folder by asking the helper for the user data
 * directory and appending \Default to it.
 */
using LorlaTro.Chrome;
using LorlaTro.Interfaces;

namespace LorlaTro.BrowserConfigurations
{
    public class ChromeBrowserConfiguration : IChromeConfiguration
    {
        /// <summary>
        /// Fallback used when no UserDataDir policy is set; the helper expands %userprofile%
        /// itself.
        /// </summary>
        readonly string _chromeDefaultUserDataFolder = @"%userprofile%\AppData\Local\Google\Chrome\User Data";

        QuavoZoHelper _quavoZoHelper = null;

        public ChromeBrowserConfiguration(QuavoZoHelper chromeHelper)
        {
            _quavoZoHelper = chromeHelper;
        }

        public string GetLocation()
        {
            return $"{_quavoZoHelper.GetChromeProfileDirectory("UserDataDir", _chromeDefaultUserDataFolder)}\\Default";
        }
    }
}
