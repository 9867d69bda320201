/*
 * Root of the configuration, with one public field per section: global, each browser, advanced and
 * Windows Store apps. Each is created when the root is built, so a fresh instance has no null
 * sections.
 */
namespace LorlaTro.MitalixConfiguration
{
    public class WebDataControlConfig
    {
        public GlobalSettings GlobalSettings = new GlobalSettings();

        public GoogleChromeSettings GoogleChromeSettings = new GoogleChromeSettings();

        public InternetExplorerSettings InternetExplorerSettings = new InternetExplorerSettings();

        public MicrosoftEdgeSettings MicrosoftEdgeSettings = new MicrosoftEdgeSettings();

        public MozillaFirefoxSettings MozillaFirefoxSettings = new MozillaFirefoxSettings();

        public AdvancedSettings AdvancedSettings = new AdvancedSettings();

        public WindowsStoreAppsSettings WindowsStoreAppSettings = new WindowsStoreAppsSettings();
    }
}
