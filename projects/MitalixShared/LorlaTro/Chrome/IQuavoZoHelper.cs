/*
 * Declares one lookup that maps a policy name and a default value to a Chrome profile directory.
 */
namespace LorlaTro.Chrome
{
    public interface IQuavoZoHelper
    {
        // Managing Directories
        string GetChromeProfileDirectory(string policyName, string defaultValue);
    }
}
