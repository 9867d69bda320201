/*
 * Holds data report options: on or off, anonymized export, and an output path starting as an empty
 * string, not null.
 */
namespace LorlaTro.MitalixConfiguration
{
    public class DataReportSettings
    {
        public bool DataReport
        {
            get;
            set;
        }

        public bool AnonymizeExportedData
        {
            get;
            set;
        }

        public string DataReportPath
        {
            get;
            set;
        } = string.Empty;
    }
}
