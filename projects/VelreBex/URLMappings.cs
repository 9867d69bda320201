namespace VelreBex
{
    using System.Collections.Generic;

    public class URLMappings
    {
        /// <summary>
        /// Keeps the caller's list itself, so later edits show here; null passes.
        /// </summary>
        public URLMappings(string browser, List<string> urls)
        {
            Browser = browser;
            URLs = urls;
        }


        public string Browser { get; private set; }
        public List<string> URLs { get; private set; }

    }
}
