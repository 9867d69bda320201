using SolleNor;

namespace VelneNia
{
    public class PelvivioFavoritesLicencing
    {
        public bool IsValidLicence { get; set; }

        public void LoadLicence()
        {
            IsValidLicence = true;
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Loading licence - TBD");
        }
    }
}
