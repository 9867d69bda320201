using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace LorlaTro.JSONHelper
{
    public class JSONHelper : IJSONHelper
    {
        private IFileSystem _fileSystem;

        public JSONHelper( IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public string GetKeyValueFromJSONStringFile(string jsonFile, string key)
        {
            return GetKeyValueFromJSON(ParseRawString(jsonFile), key);
        }

        public string GetKeyValueFromRawJSONString(string jsonString, string key)
        {
            return GetKeyValueFromJSON(JObject.Parse(jsonString), key);
        }

        private string GetKeyValueFromJSON(JObject json, string key)
        {
            if (key.Contains("*"))
            {
                key = key.Trim('*');
                return json?.Properties()?.FirstOrDefault(x => x.Name.Contains(key))?.Value?.ToString();
            }

            return json?.Properties()?.FirstOrDefault(x => x.Name.Equals(key, StringComparison.CurrentCultureIgnoreCase))?.Value?.ToString();
        }

        public bool DeletePropertyValue(string jsonFile, string key, string property, string valueToDelete)
        {
            JObject json = ParseRawString(jsonFile);

            JObject keyProperty = (JObject)json?.SelectToken(key);
            List<JToken> listToModify = keyProperty?.Property(property)?.Values().ToList();

            if (listToModify == null)
            {
                return false;
            }

            listToModify.RemoveAll(x => x.ToString().Contains(valueToDelete));

            // The above code removeds the key value contained in the property only so we need to recreate the whole key
            keyProperty.Property(property).Remove();
            keyProperty.Add(new JProperty(property, listToModify));

            SerialiseStringToJson(json, jsonFile);

            return true;
        }

        public bool DeleteProperty(string jsonFile, string key, string propertyToDelete)
        {
            JObject json = ParseRawString(jsonFile);
            JObject keyProperty = (JObject)json?.SelectToken(key);

            // Check to see if the location that is being deleted exists delete if it does (not don't worry if it doesn't); clean up if required.
            if ( keyProperty?.Property(propertyToDelete) == null )
            {
                return true;
            }

            keyProperty?.Property(propertyToDelete)?.Remove();

            // Get the current state of the location that contains the deleted element to see if it has been deleted; 
            // we then can return an accurate value for whether the operation has been successful in its deletion
            bool result = keyProperty?.Property(propertyToDelete) == null;

            SerialiseStringToJson(json, jsonFile);

            return result;
        }

        public JArray GetChildObjects(string jsonFile, string key)
        {
            JObject json = ParseRawString( jsonFile );
            return (JArray)json?.SelectToken(key);
        }

        public JArray GetChildObjects(JArray jsonArray, string key)
        {
            foreach (JToken obj in jsonArray)
            {
                JArray result =  (JArray)obj?.SelectToken(key);
                if( result != null )
                {
                    return result;
                }
            }

            return null;
        }

        private JObject ParseRawString(string jsonFile)
        {
            // Check to see if the file exists first
            if (!_fileSystem.File.Exists(jsonFile))
            {
                // The file does not exist so just return null
                return null;
            }

            try
            {
                // The file exists; try and parse the information to create the JSON file object
                return JObject.Parse(_fileSystem.File.ReadAllText(jsonFile));
            }
            catch (JsonReaderException ex)
            {
                SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.ERROR, $"Exception thrown parsing JSON file {jsonFile}, Exception: { ex.Message }");
                return null;
            }
        }

        /// <summary>
        /// Serialise the Input JObject to a file
        /// </summary>
        /// <param name="json"></param>
        /// <param name="jsonFile"></param>
        void SerialiseStringToJson(JObject json, string jsonFile)
        {
            var serializer = new JsonSerializer();
            using (StreamWriter outfile = _fileSystem.FileInfo.FromFileName(jsonFile).CreateText())
            {
                serializer.Serialize(outfile, json);
            }
        }

        public string GetTokenValueFromJSONFile(string jsonFile, string token, string childToken)
        {
            JObject json = ParseRawString(jsonFile);

            // Mitalix naming convention means the token will be upper case plus we want case insensitive but we lose the ability
            // to use the * sugar as it does not exist
            return json?.SelectToken(token.ToLower())?.Value<string>(childToken) ?? string.Empty;
        }
    }
}
