/*
 * Holds Windows Store app options: a retention flag and a list of apps to exclude, which starts
 * empty.
 */
using System.Collections.Generic;

namespace LorlaTro.MitalixConfiguration
{
    public class WindowsStoreAppsSettings
    {
        public bool WindowsStoreAppsRetention
        {
            get;
            set;
        }

        public List<string> WindowsStoreAppsToExclude
        {
            get;
            set;
        } = new List<string>();
    }
}
