namespace LorlaTro.MitalixConfiguration
{
    public class MicrosoftDOMSettings : DOMSettings
    {
        public enum MicrosoftrDOMCleardownOptions
        {
            DoNothing = 0,
            DoNotRemoveFilesOnDisk = 1,
            DeleteAllFiles = 2,
        }

        public MicrosoftrDOMCleardownOptions DOMDataCleardown
        {
            get;
            set;
        }
    }
}
