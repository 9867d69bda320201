/*
 * Holds cookie cleanup options: a retention flag and policy, a retention period in days, flags for
 * removing tracking, expired and third-party cookies, a list of cookie types to remove, and
 * whether to use the Mitalix third-party list.
 */
using System.Collections.Generic;

namespace LorlaTro.MitalixConfiguration
{
    public class CookieSettings
    {
        public bool CookieRetention
        {
            set;
            get;
        }

        public CookieRetentionPolicyOptions CookieRetentionPolicy
        {
            get;
            set;
        }

        /// <summary>
        /// Starts at 10000 days, about 27 years (10000 / 365), when not set.
        /// </summary>
        public int CookieRetentionDays
        {
            get;
            set;
        } = 10000;

        public bool CookieRemoveKnownTrackingAdvertising
        {
            get;
            set;
        }

        public bool CookieRemoveExpiredCookies
        {
            get;
            set;
        }

        public bool CookieRemoveThirdPartyCookies
        {
            get;
            set;
        }

        public List<string> CookieRemoveSpecifiedTypes
        {
            get;
            set;
        } = new System.Collections.Generic.List<string>();

        public bool UseMitalixThirdPartyList
        {
            get;
            set;
        }
    }
}
