/*
 * Adds a DOM cleardown choice with fixed values 0 to 2; an unset property reads as DoNothing (0).
 */
namespace LorlaTro.MitalixConfiguration
{
    public class MicrosoftDOMSettings : DOMSettings
    {
        public enum MicrosoftDOMCleardownOptions
        {
            DoNothing = 0,
            DoNotRemoveFilesOnDisk = 1,
            DeleteAllFiles = 2,
        }

        public MicrosoftDOMCleardownOptions DOMDataCleardown
        {
            get;
            set;
        }
    }
}
