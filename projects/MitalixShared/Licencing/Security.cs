/*
 * Verifies signed licence files and decides whether a product licence is present and in date.
 * LicenceLoader holds an RSA public key, loaded from an embedded resource or from key XML text,
 * and needs that key before GetLicenceFromFile can check a file's trailing Base64 SHA-256
 * signature over its XML part. Security builds a loader from a key, scans a fixed licence folder
 * for .lic files and keeps each file that passes verification. It then searches those documents
 * for a matching Product entry, records licensee, expiry or unlimited status in its properties,
 * and leaves a reason in ErrorMessage when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Licencing
{
    /// <summary>
    /// Raised by the loader for every rejection reason; parse and decode failures are passed on as
    /// the inner exception.
    /// </summary>
    [Serializable]
    internal class LicenceLoadException : Exception
    {
        public LicenceLoadException(string message)
            : base(message)
        {
        }

        public LicenceLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Licence loader
    /// </summary>
    internal class LicenceLoader : IDisposable
    {
        /// <summary>
        /// Null until Initialize or initFromData has run and again after Dispose, so one of those
        /// two must come before GetLicenceFromFile.
        /// </summary>
        private System.Security.Cryptography.RSACryptoServiceProvider _key;

        /// <summary>
        /// Initialize the loader
        /// </summary>
        /// <param name="keyPath">Path to public key xml</param>
        public void Initialize(string keyPath)
        {
            var pub = GetKeyFromResource(keyPath);
            initFromData(pub);
        }

        /// <summary>
        /// Replaces any existing key with a new provider loaded from RSA key XML; FromXmlString
        /// throws on malformed XML, which Security turns into a false result.
        /// </summary>
        public void initFromData(string data)
        {
            _key = new System.Security.Cryptography.RSACryptoServiceProvider();
            // ReSharper disable once RedundantAssignment
            var pub = data;
            _key.FromXmlString(data);
        }


        /// <summary>
        /// Get a validated xml licence doc
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public XDocument GetLicenceFromFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new LicenceLoadException(string.Format("File {0} does not exist", fileName));
            }

            string input;
            using (var tr = new StreamReader(fileName))
            {
                input = tr.ReadToEnd();
            }

            // A licence file is the XML text ending in the root's closing tag, then CRLF, then the
            // Base64 signature; the first such occurrence is the split point, so a file with a
            // lone LF after the tag is rejected.
            const string splitStr = "</MitalixLicences>";
            var splitPos = input.IndexOf(splitStr + "\r\n");
            // A position of 0 means there is no XML before the closing tag, so the file is
            // rejected.
            if (splitPos == -1 || splitPos == 0 || splitPos > input.Length - splitStr.Length - 2)
            {
                throw new LicenceLoadException("Input cannot be split");
            }

            // Split out into xml header and signature
            string header = input.Substring(0, splitPos + splitStr.Length);
            // The header keeps the closing tag but drops the CRLF, so the signed text ends at the
            // tag's last character; the signature is everything after it, and the Base64 decoder
            // ignores whitespace such as a trailing newline.
            string signature = input.Substring(splitPos + splitStr.Length + 2);

            // The text is re-encoded as UTF-8 without a byte order mark, so the signer must have
            // signed exactly these bytes rather than the file's raw bytes.
            var headerData = new System.Text.UTF8Encoding().GetBytes(header);
            byte[] signatureData;
            try
            {
                signatureData = Convert.FromBase64String(signature);
            }
            catch (FormatException e)
            {
                throw new LicenceLoadException("Failed to convert from base 64", e);
            }
            // 128 bytes is the signature size of a 1024-bit RSA key, so signatures of any other
            // length are refused before verification.
            if (signatureData.Length != 128)
            {
                throw new LicenceLoadException("Base64 string wrong length");
            }

            // Verify key
            if (!_key.VerifyData(headerData, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), signatureData))
            {
                // Reached when the SHA-256 signature over the header bytes does not verify against
                // the loaded public key; any edit to the header, even whitespace, ends here.
                throw new LicenceLoadException("File signature is invalid");
            }

            XDocument licence;
            // Load the structured data
            try
            {
                // Parsing happens only after the signature check has passed.
                licence = XDocument.Parse(header);
            }
            catch (Exception e)
            {
                throw new LicenceLoadException("Failed to convert licence to xml", e);
            }

            // The root name is checked as well, so a correctly signed XML document with a
            // different root is still rejected.
            if (licence.Root.Name != "MitalixLicences")
            {
                throw new LicenceLoadException("Licence xml root is incorrect");
            }

            return licence;
        }

        // ReSharper disable once UnusedParameter.Local
        private string GetKeyFromResource(string resourcePath)
        {
            // Looks the name up among the executing assembly's manifest resources; a null stream
            // means no resource has that name.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                {
                    throw new ApplicationException("No xml in resources");
                }
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose call do nothing.
            if (_key != null)
            {
                _key.Dispose();
                _key = null;
            }
        }
    }

    /// <summary>
    /// Security class used to gate access to the synchronization engine
    /// </summary>
    internal class Security : IDisposable
    {
        /// <summary>
        /// Holds each file from the licence folder that passed every loader check; files that fail
        /// are dropped without any message.
        /// </summary>
        private readonly List<XDocument> _licenceDocuments = new List<XDocument>();
        /// <summary>
        /// Created fresh by each Initialize or initFromData call and used by GetValidLicence to
        /// load every file.
        /// </summary>
        private LicenceLoader _licenceLoader;
        /// <summary>
        /// Set once a matching, in-date product entry is seen; nothing resets it, and it stops both
        /// search loops.
        /// </summary>
        private bool _licenceFound;

        /// <summary>
        /// Error string if licence was rejected
        /// </summary>
        public string ErrorMessage { get; private set; }
        public string Licensee { get; private set; }
        /// <summary>
        /// When true, ExpiryDate keeps its default value.
        /// </summary>
        public bool Unlimited { get; private set; }
        public DateTime ExpiryDate { get; private set; }

        /// <summary>
        /// Initialize security 
        /// </summary>
        /// <param name="publicKeyResource">Path to public key</param>
        public bool Initialize(string publicKeyResource = @"DataSync.Resource.Publickey.xml")
        {
            // Any failure while creating the key, such as a missing resource or bad key XML,
            // returns false without setting ErrorMessage.
            try
            {
                _licenceLoader = new LicenceLoader();
                _licenceLoader.Initialize(publicKeyResource);
            }
            catch (Exception)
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

        // ReSharper disable once UnusedParameter.Local
        private string GetKeyFromResource(string resourcePath)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                {
                    throw new ApplicationException("No xml in resources");
                }
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private bool GetValidLicence()
        {
            // Licences live in a fixed subfolder of the machine-wide application data folder,
            // shared by all users.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Avanite\Licences";
            if (!System.IO.Directory.Exists(path))
            {
                ErrorMessage = string.Format("Licence path {0} does not exist", path);
                return false;
            }

            // Build list of validated licence documents
            foreach (string s in System.IO.Directory
                .GetFiles(path, "*.lic")
                .Where(x => x.EndsWith(".lic", StringComparison.OrdinalIgnoreCase)))
            {
                // The extension filter above is needed because a three-letter pattern such as
                // *.lic also matches longer extensions that begin with lic; any exception while
                // loading leaves doc null, so one bad file does not stop the scan.
                XDocument doc;
                try
                {
                    doc = _licenceLoader.GetLicenceFromFile(s);
                }
                catch
                {
                    doc = null;
                }

                if (doc != null)
                {
                    _licenceDocuments.Add(doc);
                }
            }

            // Check for valid licences import=DataSync
            foreach (var f in _licenceDocuments)
            {
                // Documents are searched in file enumeration order, and the first with a valid
                // entry for the product supplies Licensee and the expiry fields.
                FindProductLicence(f, "DataSync");
                if (_licenceFound)
                {
                    break;
                }
            }

            if (!_licenceFound)
            {
                ErrorMessage = "No valid licence found";
            }
            return _licenceFound;
        }

        /// <summary>
        /// Scans every Product element with the given Name attribute at any depth and takes the
        /// first one that is unlimited or not yet expired.
        /// </summary>
        private void FindProductLicence(XDocument licenceDoc, string productName)
        {
            foreach (var element in licenceDoc.XPathSelectElements(string.Format("//Product[@Name='{0}']", productName)))
            {
                // An Expiry of unlimited in any letter case wins; other text is parsed with the
                // current culture, and text that fails to parse just makes this entry not count.
                var expiryText = element.Element("Expiry").Value;

                // check unlimited
                if (expiryText.Equals("unlimited", StringComparison.OrdinalIgnoreCase))
                {
                    Unlimited = true;
                    _licenceFound = true;
                }
                else
                {
                    DateTime expiry;
                    if (DateTime.TryParse(expiryText, out expiry))
                    {
                        // Only the date parts are compared, so an expiry falling on today still
                        // counts and one dated yesterday does not.
                        if (expiry.Date >= DateTime.Now.Date)
                        {
                            ExpiryDate = expiry;
                            _licenceFound = true;
                        }
                    }
                }

                if (_licenceFound)
                {
                    // Licensee comes from the same element that matched, and the break stops later
                    // entries from overwriting it.
                    Licensee = element.Element("Licensee").Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Disposes the loader and with it the key; the validated documents and result properties
        /// stay readable.
        /// </summary>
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
