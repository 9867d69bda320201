/*
 * Loads licence files made of an XML document, a CRLF and a base64 RSA signature, and returns the
 * parsed XML only after the signature checks out against one RSA key. The key comes from an
 * embedded resource through Initialize or from XML text through initFromData, and one of them must
 * run before GetLicenceFromFile, which otherwise fails on the null key. Rejections are raised as
 * LicenceLoadException; Dispose releases the key.
 */
using System;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml.Linq;

namespace Licencing
{
    class LicenceLoader : IDisposable
    {
        private RSACryptoServiceProvider _key;

        public void Initialize(string keyPath)
        {
            var rsaKey = GetKeyFromResource(keyPath);
            initFromData(rsaKey);
        }

        public void initFromData(string data)
        {
            _key = new RSACryptoServiceProvider();
            var rsaKey = data;
            _key.FromXmlString(rsaKey);
        }

        /// <summary>
        /// Reads in a licence file and tests its signature to ensure that it matches any of the public keys that are available in the tool
        /// </summary>
        public XDocument GetLicenceFromFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new LicenceLoadException(string.Format("File {0} does not exist", fileName));
            }

            var content = string.Empty;
            using(var reader = new StreamReader(fileName))
            {
                content = reader.ReadToEnd();
            }
            
            var splitTag = "</MitalixLicences>";
            // The split point is the first closing root tag directly followed by CRLF, so a file
            // with bare LF line endings finds no match and is rejected.
            var splitIndex = content.IndexOf(splitTag + "\r\n");

            if(splitIndex == -1 || splitIndex == 0 || splitIndex > content.Length - splitTag.Length - 2)
            {
                throw new LicenceLoadException("Input cannot be split");
            }

            // The signed text includes the closing tag but not the CRLF; everything after the CRLF
            // is taken as the signature.
            var xmlString = content.Substring(0, splitIndex + splitTag.Length);
            var hexString = content.Substring(splitIndex + splitTag.Length + 2); // +2 = \r\n

            var encoder = new UTF8Encoding();
            byte[] dataBytes = encoder.GetBytes(xmlString);

            byte[] signedBytes;
            try
            {
                signedBytes = Convert.FromBase64String(hexString);
            }
            catch (FormatException formatException)
            {
                throw new LicenceLoadException("Failed to convert from base 64", formatException);
            }

            // OID for sha256 based signature 
            // http://msdn.microsoft.com/en-us/library/windows/desktop/bb931410(v=vs.85).aspx

            if(signedBytes.Length != 128)
            {
                // A 128-byte signature matches a 1024-bit RSA key, so any other length is refused
                // before verification.
                throw new LicenceLoadException("Base64 string wrong length");
            }

            // Hashes the exact UTF-8 bytes of the XML text with SHA-256 and checks the PKCS#1 v1.5
            // signature, so any change, even to whitespace, fails; verifying before parsing means
            // unsigned XML is never parsed.
            if(!_key.VerifyData(dataBytes, CryptoConfig.MapNameToOID("SHA256"), signedBytes))
            {
                throw new LicenceLoadException ("File signature is invalid");
            }

            XDocument xDocument;
            try
            {
                xDocument = XDocument.Parse(xmlString);
            }
            catch (Exception ex)
            {
                throw new LicenceLoadException("Failed to convert licence to xml", ex);
            }

            // Even correctly signed XML is refused unless its root element has the expected name.
            if(xDocument.Root.Name != "MitalixLicences")
            {
                throw new LicenceLoadException("Licence xml root is incorrect");
            }

            return xDocument;
        }

        /// <summary>
        /// The name must match the full manifest resource name; a missing resource yields a null
        /// stream, turned into ApplicationException.
        /// </summary>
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

        public void Dispose()
        {
            if (_key != null)
            {
                _key.Dispose();
                _key = null;
            }
        }
    }
}
