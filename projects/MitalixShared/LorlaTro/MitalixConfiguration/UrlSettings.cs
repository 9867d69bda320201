/*
 * Describes one URL list: whether it is enabled, which kinds of data (cookies, history, DOM) it
 * applies to, and the sites it names, which start as an empty list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LorlaTro.MitalixConfiguration
{
    public class UrlSettings
    {
        public bool EnabledURLSettings
        {
            get;
            set;
        }

        public bool ApplyToCookieData
        {
            get;
            set;
        }

        public bool ApplyToHistoryData
        {
            get;
            set;
        }

        public bool ApplyToDOMData
        {
            get;
            set;
        }

        public List<string> SitesToRemove
        {
            get;
            set;
        } = new List<string>();
    }
}
