/*
 * Pairs a browser name with a map of default favorites, which starts as an empty dictionary rather
 * than null.
 */
using System.Collections.Generic;

namespace LorlaTro.BrowserConfigurations
{
    public class DefaultBrowserFavorites
    {
        public string BrowserName
        {
            get;
            set;
        }

        public Dictionary<string, string> DefaultFavorites
        {
            get;
            set;
        } = new Dictionary<string, string>();
    }
}
