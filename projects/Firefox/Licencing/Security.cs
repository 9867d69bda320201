/*
 * Decides whether this machine holds a valid licence for one product. It sets up a LicenceLoader
 * with a public key from a resource or from XML text, loads each signed .lic file in a folder
 * under the common application data directory, and searches them for a matching, unexpired product
 * entry. Files that fail to load are skipped silently. The outcome is left in the public
 * properties, with ErrorMessage explaining a false result; Dispose releases the loader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using System.Xml.XPath;
using Licencing;


namespace Licencing
{
    class Security : IDisposable
    {
        public string ErrorMessage { get; private set; }
        public string Licensee { get; private set; }
        public bool Unlimited { get; private set; }
        public DateTime ExpiryDate { get; private set; }

        private LicenceLoader _licenceLoader;
        private List<XDocument> _licenceDocuments = new List<XDocument>();
        /// <summary>
        /// Neither this flag nor _licenceDocuments is reset, so a second initialisation adds the
        /// same documents again and keeps a licence found earlier.
        /// </summary>
        private bool _licenceFound = false;

        /// <summary>
        /// Returns false without setting ErrorMessage when the key cannot be loaded; otherwise
        /// returns the result of the licence search.
        /// </summary>
        public bool Initialize(string publicKeyResource = "DataSync.Resource.Publickey.xml")
        {
            try
            {
                _licenceLoader = new LicenceLoader();
                _licenceLoader.Initialize(publicKeyResource);
            }
            catch(Exception)
            {
                return false;
            }

            return GetValidLicence();
        }

        public bool initFromData(string publicKeyData)
        {
            try
            {
                _licenceLoader = new LicenceLoader();
                _licenceLoader.initFromData(publicKeyData);
            }
            catch (Exception)
            {
                return false;
            }

            return GetValidLicence();
        }

        private string GetKeyFromResource(string resourcePath)
        {
            using(var projectKey = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                if(projectKey == null)
                {
                    throw new ApplicationException("No xml in resources");
                }

                using(var streamReader = new StreamReader(projectKey)) // input as a string for cleaner code
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Gathers all of the licence documents and determines if a valid licence for the project exists
        /// </summary>
        private bool GetValidLicence()
        {
            var licencePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Avanite\Licences";

            if(!Directory.Exists(licencePath))
            {
                ErrorMessage = string.Format("Licence path {0} does not exist", licencePath);
                return false;
            }

            // A three-letter pattern such as *.lic also matches longer extensions on Windows, so
            // EndsWith keeps only names that really end in .lic, ignoring case.
            foreach (var licencePathFileName in Directory.GetFiles(licencePath, "*.lic").Where(x => x.EndsWith(".lic", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument licenceDoc;
                try
                {
                    licenceDoc = _licenceLoader.GetLicenceFromFile(licencePathFileName);
                }
                catch
                {
                    licenceDoc = null;
                }

                if(licenceDoc != null)
                {
                    _licenceDocuments.Add(licenceDoc);
                }
            }

            // Documents are searched in file order and the first one holding a usable product
            // entry wins.
            foreach(var document in _licenceDocuments)
            {
                FindProductLicence(document, "DataSync");
                if(_licenceFound)
                {
                    break;
                }
            }

            if(!_licenceFound)
            {
                ErrorMessage = "No valid licence found";
            }

            return _licenceFound;
        }

        /// <summary>
        /// Looks for a product licence in the given xml licence document - sets local variables accordingly
        /// </summary>
        private void FindProductLicence(XDocument licenceDoc, string productName)
        {
            // Matches Product elements at any depth whose Name attribute equals productName
            // exactly. A matched element lacking Expiry, or a found one lacking Licensee, throws a
            // NullReferenceException that GetValidLicence does not catch.
            foreach(var productLicence in licenceDoc.XPathSelectElements(string.Format("//Product[@Name='{0}']", productName)))
            {
                var expiry = productLicence.Element("Expiry").Value;
                // "unlimited" in any letter case sets Unlimited and leaves ExpiryDate at its
                // default.
                if(expiry.Equals("unlimited", StringComparison.OrdinalIgnoreCase))
                {
                    Unlimited = true;
                    _licenceFound = true;
                }
                else
                {
                    DateTime date;
                    // Parsed with the current culture; text that does not parse is ignored and the
                    // next matching element is tried.
                    if(DateTime.TryParse(expiry, out date))
                    {
                        // Only the day part is compared, so a licence expiring today still counts
                        // until local midnight.
                        if(date.Date >= DateTime.Now.Date)
                        {
                            ExpiryDate = date;
                            _licenceFound = true;
                        }
                    }
                }

                if(_licenceFound)
                {
                    Licensee = productLicence.Element("Licensee").Value;
                    break;
                }
            }
        }

        public void Dispose()
        {
            if (_licenceLoader != null)
            {
                _licenceLoader.Dispose();
                _licenceLoader = null;
            }
        }
    }
}
