using System.Collections.Generic;

namespace QuavoZo.Extensions
{
    public class ChromeExtension
    {
        public string ExtensionId { get; set; }
        public string ExtensionName { get; set; }
        public List<string> ExtensionVersions { get; set; } = new List<string>();
        public List<string> Locales { get; set; } = new List<string>();
    }
}
