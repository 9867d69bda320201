/*
 * Groups Edge cleanup options in the same shape as the Internet Explorer settings: cookie, data
 * report, Microsoft DOM and history settings created at construction, plus compatibility,
 * enterprise mode and temporary data options.
 */
namespace LorlaTro.MitalixConfiguration
{
    public class MicrosoftEdgeSettings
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
        /// False by default, as in the Internet Explorer settings and unlike Chrome's.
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
