/*
 * Groups Internet Explorer cleanup options: cookie, data report, Microsoft-specific DOM and
 * history settings created at construction, plus flags for compatibility data, enterprise mode and
 * temporary data, and a temporary data option.
 */
using LorlaTro.BrowserConfigurations;
using static LorlaTro.MitalixConfiguration.MicrosoftDOMSettings;

namespace LorlaTro.MitalixConfiguration
{
    public class InternetExplorerSettings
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

        /// <summary>
        /// Uses MicrosoftDOMSettings instead of the DOMSettings used by the Chrome and Firefox
        /// settings.
        /// </summary>
        public MicrosoftDOMSettings DOMConfiguration
        {
            get;
            set;
        } = new MicrosoftDOMSettings();

        public HistorySettings HistoryConfiguration
        {
            get;
            set;
        } = new HistorySettings();

        public bool CompatabilityDataRemoval
        {
            get;
            set;
        }

        public bool EnterpriseModeCleardown
        {
            get;
            set;
        }

        /// <summary>
        /// False by default, unlike Chrome's TemporaryDataCleardown, which starts true.
        /// </summary>
        public bool TemporaryDataCleardown
        {
            get;
            set;
        }

        public TemporaryDataCleardownOptions TemporaryDataOption
        {
            get;
            set;
        }
    }
}
