using System.Linq;

namespace LorlaTro.JSONHelper
{
    /// <summary>
    /// Members return bool or string, so callers must check each result for failure.
    /// </summary>
    public interface IJSONHelper
    {
        /// <summary>
        /// The JSON file (or string if modified) has the specified keys deleted
        /// Root token should be included in the string, e.g. (profile.1, profile.1.product) you can 
        /// only remove one level deep.
        /// </summary>
        bool DeleteProperty(string jsonFile, string key, string propertyToDelete);
        /// <summary>
        /// The JSON file (or string if modified) has the key, property and value checked and if exists and
        /// not null then removes the value.
        /// </summary>
        bool DeletePropertyValue(string jsonFile, string key, string property, string valueToDelete);
        /// <summary>
        /// Fetch the value of an element from a Key in the path specified.
        /// </summary>
        string GetKeyValueFromJSONStringFile(string jsonFile, string keys);
        /// <summary>
        /// Fetch the value from a string in the key specified.
        /// </summary>
        string GetKeyValueFromRawJSONString(string jsonString, string key);

        // Browser Configurations

        /// <summary>
        /// Obtain the value of a Token e.g. Child Token of a root token
        /// <para>{ "manifest":{ "name":"test-properties", "version":"1", "content":[ *ext-source*, { "type":"module", "path":"some-module-name/js/test-module.js", "cacheImmutable":true }, { "type":"menu-link-ext", "source":"main.js", "position":"before:impressive_results" }, { "type":"sidebar-ext", "source":"main.js", "height":720 } ] } }</para>
        /// <para>token = "manifest" with child token of "name" would retrieve the value "test-properties"</para>                                     
        /// </summary>
        string GetTokenValueFromJSONFile(string jsonFile, string token, string childToken);
    }
}
