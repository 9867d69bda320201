/*
 * Holds a single DOMCleardown flag, false unless set.
 */
namespace LorlaTro.MitalixConfiguration
{
    public class DOMSettings
    {
        public bool DOMCleardown
        {
            get;
            set;
        }
    }
}
