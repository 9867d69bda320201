using System;

namespace VelreBex
{
    /// <summary>
    /// Marked serializable; all state sits in public auto-properties with no checks.
    /// </summary>
    [Serializable()]
    public class URLAllowedResponse
    {
        public bool Allowed { get; set; }

        public string URL { get; set; }

        public int TabID { get; set; }

        public string AlternativeBrowser { get; set; }

    }
}
