/*
 * Contract for looking up an installed extension's locales, name and versions by extension id.
 */
using System.Collections.Generic;

namespace QuavoZo.Extensions
{
    public interface IExtensionDetails
    {
        List<string> GetInstalledExtensionLocales(string extensionId);
        string GetInstalledExtensionName(string extensionId);
        List<string> GetInstalledExtensionVersions(string extensionId);
    }
}
