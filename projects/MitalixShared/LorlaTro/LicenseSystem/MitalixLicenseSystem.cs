using Licencing;
using SolleNor;

namespace LorlaTro.LicenseSystem
{
    /// <summary>
    /// The licence check: signed licence files against the program's own public key resource.
    /// The licence strings from policy never supply that key: LicenceDecryption's key is a placeholder,
    /// so a key decrypted from a string could be made by anyone.
    /// </summary>
    public class MitalixLicenseSystem : IMitalixLicenseSystem
    {
        public MitalixLicenseSystem(string[] licenceKeys)
        {
        }

        public bool ValidateMitalixLicense()
        {
            using (var security = new Security())
            {
                if (security.Initialize())
                {
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Licensed to {0}", security.Licensee));
                    return true;
                }

                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Licence refused: {0}", security.ErrorMessage ?? "the program holds no public key"));
            }

            return false;
        }
    }
}
