/*
 * Contract for listing installed extension folders and reading one folder's details.
 */
using System.Collections.Generic;

namespace QuavoZo.Extensions
{
    public interface IExtensionHelper
    {
        ChromeExtension GetExtensionDetails(string extensionRootPath);
        List<string> GetInstalledExtensions();
    }
}
