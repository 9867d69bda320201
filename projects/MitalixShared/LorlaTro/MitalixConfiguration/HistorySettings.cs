namespace LorlaTro.MitalixConfiguration
{
    public class HistorySettings
    {
        public bool HistoryRetention
        {
            get;
            set;
        }

        public HistoryRetentionPolicyOptions HistoryCleardownType
        {
            get;
            set;
        }

        /// <summary>
        /// 10000 days, about 27.4 years, the same default as CookieSettings retention days.
        /// </summary>
        public int HistoryDaysToRetain
        {
            get;
            set;
        } = 10000;
    }
}
