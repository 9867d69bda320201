/*
 * Declares a single check that reports whether the licence is valid.
 */
namespace LorlaTro.LicenseSystem
{
    public interface IMitalixLicenseSystem
    {
        bool ValidateMitalixLicense();
    }
}
