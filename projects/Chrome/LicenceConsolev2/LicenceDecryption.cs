/*
 * Decrypts a Base64 licence with AES-256 in CBC mode under a fixed key and IV. It returns the
 * plaintext, or an empty string if decryption fails, and keeps the error message in a shared
 * static field.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LicenceConsolev2
{
    class LicenceDecryption
    {
        private static string _key = "__LICENCE_KEY_PLACEHOLDER_{0}{1}__________________________________";
        private static string _seed = "__LICENCE_IV_PLACEHOLDER__";
        /// <summary>
        /// Holds the message of the most recent failed decryption, and a successful call does not
        /// clear it.
        /// </summary>
        public static string exceptionString = "";

        public static string Decrypt(string licenceString)
        {
            var licence = "";
            var key = string.Format(_key, new DateTime(1964,2,29).ToString("yyyy-MM-dd"), "Mitalix");
            
            using (var aesAlg = new AesCryptoServiceProvider())
            {
                aesAlg.KeySize = 256;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.BlockSize = 128;
                aesAlg.Padding = PaddingMode.PKCS7;

                // Characters 2 to 33 give 32 ASCII bytes, which is the 256-bit key, so the
                // formatted string must have at least 34 characters.
                aesAlg.Key = Encoding.ASCII.GetBytes(key.Substring(2,32));
                aesAlg.IV = Encoding.ASCII.GetBytes(_seed.Substring(2,16));

                // Bad Base64, or an empty result read at index 0, throws outside the try below, so
                // the exception reaches the caller.
                var licenceBytes = Convert.FromBase64String(licenceString);

                //Fudge to undo what I thought was an emcryption error
                if (licenceBytes[0] == 0)
                {
                    // The first byte is shifted down by one with wraparound: 0 becomes 255, and 65
                    // becomes 64.
                    licenceBytes[0] = 255;
                }
                else
                {
                    licenceBytes[0] = (byte) (licenceBytes[0] - 1);
                }

                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var memoryStream = new MemoryStream(licenceBytes))
                {
                    try
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (var streamReader = new StreamReader(cryptoStream))
                            {
                                licence = streamReader.ReadToEnd();
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A wrong key, bad padding or corrupt data ends here, and the caller gets
                        // an empty string.
                        exceptionString = exception.Message;
                        licence = "";
                    }
                }
            }
            return licence;
        }
    }
}
