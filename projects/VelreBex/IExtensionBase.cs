namespace VelreBex
{
    using SolleNor;
    using SHDocVw;

    public interface IExtensionBase
    {

        /// <summary>
        /// Start listening for events that happen from the extension
        /// </summary>
        void ProcessURLRequest();

        void LaunchAlternativeBrowser(URLAllowedResponse browserUrlDetails,
            bool waitForBrowserToExit);

        URLAllowedResponse ValidateWhetherURLIsAllowedOnBrowser(BrowserURL browserDetails);
    }
}
