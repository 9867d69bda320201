/*
 * Contract for removing extensions by blacklist, by absence from a whitelist, or all at once, and
 * for trimming locales to a kept set.
 */
using System.Collections.Generic;

namespace QuavoZo.Extensions
{
    public interface IExtensionCleaner
    {
        bool RemoveBlackListedExtension(List<string> blacklistedExtensions);
        bool RemoveNonWhiteListedExtension(List<string> whitelistedExtensions);
        bool RemoveExtensionLocales(List<string> localesToKeep);
        bool RemoveAllExtensions();
    }
}
