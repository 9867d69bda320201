/*
 * Holds Chrome extension cleanup options: whether to remove extensions or their locales, a removal
 * option, and the lists of locales and extensions, both starting as empty lists rather than null.
 */
using System.Collections.Generic;

namespace LorlaTro.MitalixConfiguration
{
    public class ChromeExtensionSettings
    {
        public bool ChromeExtensionRemoveLocales
        {
            get;
            set;
        }

        public bool ChromeExtensionRemoval
        {
            get;
            set;
        }

        public ChromeExtensionRemovalOptions ChromeExtensionRemovalOptions
        {
            get;
            set;
        }

        public List<string> ChromeExtensionLocales
        {
            get;
            set;
        } = new System.Collections.Generic.List<string>();

        public List<string> ChromeExtensions
        {
            get;
            set;
        } = new List<string>();
    }
}
