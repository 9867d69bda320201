/*
 * Groups Chrome's cookie, data report, DOM, extension and history settings, each created at
 * construction.
 */
namespace LorlaTro.MitalixConfiguration
{
    public class GoogleChromeSettings
    {
        public CookieSettings CookieConfiguration
        {
            get;
            set;
        } = new CookieSettings();

        public DataReportSettings DataReportConfiguration
        {
            get;
            set;
        } = new DataReportSettings();

        public DOMSettings DOMConfiguration
        {
            get;
            set;
        } = new DOMSettings();

        /// <summary>
        /// Unlike its siblings this is a field, so reflection over properties alone will not find
        /// it.
        /// </summary>
        public ChromeExtensionSettings ExtensionConfiguration = new ChromeExtensionSettings();

        public HistorySettings HistoryConfiguration
        {
            get;
            set;
        } = new HistorySettings();

        /// <summary>
        /// Starts true, whereas the Firefox, Edge and Internet Explorer flags start false.
        /// </summary>
        public bool TemporaryDataCleardown
        {
            get;
            set;
        } = true;
    }
}
