/*
 * Groups Firefox cleanup options: cookie, data report, DOM and history settings created at
 * construction, and a temporary data flag.
 */
namespace LorlaTro.MitalixConfiguration
{
    public class MozillaFirefoxSettings
    {
        public CookieSettings CookieConfiguration
        {
            set;
            get;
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

        public HistorySettings HistoryConfiguration
        {
            get;
            set;
        } = new HistorySettings();

        /// <summary>
        /// False by default, whereas the Chrome settings start this flag as true.
        /// </summary>
        public bool TemporaryDataCleardown
        {
            get;
            set;
        }
    }
}
