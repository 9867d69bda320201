using LorlaTro.BrowserConfigurations;
using System.Collections.Generic;

namespace LorlaTro.Interfaces
{

    public interface IChromeConfiguration
    {
        string GetLocation();
    }

    public interface IIEConfiguration
    {
        string GetLinkLocation();

        string GetLocation();

        string GetRegistryLocation();
    }


    public interface IFavoritesConfiguration
    {
        /// <summary>
        /// Each browser pairs a Process flag with its default favorites list; keep both when adding
        /// a browser.
        /// </summary>
        bool ProcessChrome { get; set; }
        DefaultBrowserFavorites ChromeFavoritesDefaultList { get; set; }
        bool ProcessFirefox { get; set; }
        DefaultBrowserFavorites FirefoxFavoritesDefaultList { get; set; }
        bool ProcessEdge { get; set; }
        DefaultBrowserFavorites EdgeFavoritesDefaultList { get; set; }
        bool ProcessIE { get; set; }
        DefaultBrowserFavorites IEFavoritesDefaultList { get; set; }
        /// <summary>
        /// A bool flag, not a delay length.
        /// </summary>
        bool IETabShutdownDelay { get; set; }
        string ProcessingFolder { get; set; }
        string MasterfileName { get; set; }
        bool VerboseLogging { get; set; }
        bool DebugLogging { get; set; }
        string DebugFolder { get; set; }
        /// <summary>
        /// The licence check is exposed here, so favorites processing can test it directly.
        /// </summary>
        bool CheckLicence();
        int GetWindows10ReleaseNumber(); // The Windows 10 Release Number based on Alpha, Beta, TH1, TH2, Redstone, Redstone2
        bool ReadOnlyMode { get; set; }
        /// <summary>
        /// Get-only, so callers cannot replace the list itself.
        /// </summary>
        List<string> BrowserSpecificList { get; }
    }

    public interface IFirefoxConfiguration
    {
        /// <summary>
        /// Callers must handle several places files, not just one.
        /// </summary>
        string[] GetPlacesLocations(); // in Firefox there can be more than one
        string GetPlacesFilename();
        void InitialiseBrowser(); // this will check / load if this is first time in Firefox, and do anything necessary including profile
        /// <summary>
        /// Read after InitialiseBrowser to know whether a profile was made.
        /// </summary>
        bool HasProfileBeenCreated { get; }
    }

    public interface IEdgeConfiguration
    {
        /// <summary>
        /// current location excluding the package
        /// </summary>
        string PackageLocation();

        /// <summary>
        /// current location + package
        /// </summary>
        string EdgePackageLocation();
        /// <summary>
        /// Secure Location of the Edge Configures
        /// </summary>
        string EdgeSecureLocation();

        /// <summary>
        /// The location of the Edge Favorites file
        /// </summary>
        string FavoritesLocation();

        /// <summary>
        /// name of the Edge Favorites file
        /// </summary>
        string FavoritesFilesName();

        /// <summary>
        /// Check for a specific folder to be available
        /// </summary>
        string FavoritesFolderMustExist();

        /// <summary>
        /// Location of the Spartan folder from which to copy the files
        /// </summary>
        string SpartanLocation();

    }

}
