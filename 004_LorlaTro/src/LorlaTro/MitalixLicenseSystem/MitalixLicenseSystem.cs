using System;
using Licencing;
using LicenceConsolev2;
using SolleNor;

namespace LorlaTro.LicenseSystem
{
    /// <summary>
    /// The licence check: signed licence files against the program's public key resource, or against
    /// the public key that a licence string from policy decrypts to.
    /// </summary>
    public class MitalixLicenseSystem : IMitalixLicenseSystem
    {
        private readonly string[] _licenceKeys;

        public MitalixLicenseSystem(string[] licenceKeys)
        {
            _licenceKeys = licenceKeys ?? new string[0];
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

            foreach (string licenceKey in _licenceKeys)
            {
                string publicKey;
                try
                {
                    publicKey = LicenceDecryption.Decrypt(licenceKey);
                }
                catch (FormatException e)
                {
                    publicKey = string.Empty;
                    LicenceDecryption.exceptionString = e.Message;
                }

                if (string.IsNullOrEmpty(publicKey))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Licence refused: the licence string cannot be decrypted ({0})", LicenceDecryption.exceptionString));
                    continue;
                }

                using (var security = new Security())
                {
                    if (security.initFromData(publicKey))
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, string.Format("Licensed to {0}", security.Licensee));
                        return true;
                    }

                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Licence refused: {0}", security.ErrorMessage ?? "the licence string holds no public key"));
                }
            }

            return false;
        }
    }
}
