namespace LorlaTro.MitalixConfiguration
{
    // enum to handle the available options for Chromes Extensions
    public enum ChromeExtensionRemovalOptions
    {
        /// <summary>
        /// Explicit values; casting stored integers depends on them staying fixed.
        /// </summary>
        RemoveBlacklistedExtensions = 0,
        RemoveNonWhitelistedExtensions = 1,
        RemoveAllExtensions = 2

    }
}
