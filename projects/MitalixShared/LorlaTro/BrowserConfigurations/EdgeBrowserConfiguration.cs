using System;
using System.IO;
using LorlaTro.RegistrySystem;
using LorlaTro.Interfaces;

namespace LorlaTro.BrowserConfigurations
{
    /// <summary>
    /// Browser Configuration for Microsoft Edge
    /// Note this was previously called Spartan so these references can be left around
    /// and may crop up in the code.
    /// </summary>
    public class EdgeBrowserConfiguration : IEdgeConfiguration
    {
        private string _dbLocation;
        private string _historyFolder;
        private string _packageLocation;
        private string _edgeLocation;
        private string _edgeSecureLocation;
        private string _spartanLocation = string.Empty;

        public EdgeBrowserConfiguration( IMitalixRegistrySystem regSystem )
        {
            _packageLocation = $@"{Environment.GetEnvironmentVariable("localappdata")}\Packages";
            _edgeLocation = $@"{_packageLocation}\Microsoft.MicrosoftEdge_8wekyb3d8bbwe";
            _edgeSecureLocation = $@"{_edgeLocation}\AC";
            // Double up and cover Edge and Spartan
            _dbLocation = $@"{_edgeSecureLocation}\MicrosoftEdge\User\Default\DataStore\Data\nouser1\120712-0049\DBStore";
            // Double up and cover Edge and Spartan
            _historyFolder = $@"{_edgeSecureLocation}\MicrosoftEdge\User\Default\DownloadHistory";

            // SpartanDB may or may not exist on system but will make sure any we do check for it is actually there
            _spartanLocation = regSystem.GetRegistryKeyValue( MitalixRegistrySystem.RegistryHive.LocalMachine,
                @"SOFTWARE\Mitalix", "WDC Installation Directory")?.ToString();

            // Only assume what the path is for spartan.edb when the _spartanLocation has been correctly set
            // Otherwise there would be an exception
            if (_spartanLocation != null)
            {
                _spartanLocation = Path.Combine(_spartanLocation, "SpartanDb");
            }
        }

        public string FavoritesFolderMustExist()
        {
            return _historyFolder;
        }

        public string FavoritesFilesName()
        {
            return "spartan.edb";
        }

        public string FavoritesLocation()
        {
            return _dbLocation;
        }

        public string SpartanLocation()
        {
            return _spartanLocation;
        }

        public string PackageLocation()
        {
            return _packageLocation;
        }

        public string EdgePackageLocation()
        {
            return _edgeLocation;
        }

        public string EdgeSecureLocation()
        {
            return _edgeSecureLocation;
        }
    }
}
