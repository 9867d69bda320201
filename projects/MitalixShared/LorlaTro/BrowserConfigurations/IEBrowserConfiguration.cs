/*
 * Works out the Internet Explorer favorites folder, its links subfolder and a favorites menu-order
 * registry path once in the constructor, then returns them unchanged through three getters.
 */
using System;
using System.IO;
using LorlaTro.Interfaces;

namespace LorlaTro.BrowserConfigurations
{
    public class IEBrowserConfiguration : IIEConfiguration
    {
        private string _sourceFolder = string.Empty;
        private string _linkSourceFolder = string.Empty;
        private string _registryLocation = string.Empty;

        public IEBrowserConfiguration( )
        {
            _sourceFolder = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            if (string.IsNullOrEmpty(_sourceFolder))
            {
                // the folder Windows uses, where the system names none (as Mono does)
                _sourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "favorites");
            }
            // The links path is lower-cased while the favorites folder keeps its case, so callers
            // get the two paths in different casing.
            _linkSourceFolder = Path.Combine(_sourceFolder, "links").ToLower();
            // Holds only the subkey path with no hive.
            _registryLocation = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MenuOrder\Favorites";
        }

        public string GetLinkLocation()
        {
            return _linkSourceFolder;
        }

        public string GetLocation()
        {
            return _sourceFolder;
        }

        public string GetRegistryLocation()
        {
            return _registryLocation;
        }
    }
}
