/*
 * Turns a Base64 licence string into plain text with AES-256 in CBC mode and PKCS7 padding. The
 * key comes from a format template and the IV from a fixed seed. The first byte is shifted down by
 * one before decryption. On a decryption or read failure it returns an empty string and leaves the
 * error message in a static field.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace LicenceConsolev2
{
    class LicenceDecryption
    {
        public static string Decrypt(string licenceString)
        {
            String licenceDecoded = "";
            String realKey = _key;
            DateTime dt = new DateTime(1964, 2, 29);
            // Fills the template's {0} and {1} slots with the formatted date and a fixed name, so
            // changing either gives a different key.
            realKey = string.Format(realKey, dt.ToString("yyyy-MM-dd"), "Mitalix");
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.BlockSize = 128;
                aes.Padding = PaddingMode.PKCS7;
                // Takes 32 characters from index 2, giving the 32 bytes that a 256-bit key needs,
                // since ASCII uses one byte per character.
                aes.Key = Encoding.ASCII.GetBytes(realKey.Substring(2, 32));
                aes.IV = Encoding.ASCII.GetBytes(_seed.Substring(2, 16));
                // Invalid Base64 throws here, outside the try below, so it reaches the caller and
                // does not set exceptionString.
                var encrypted = Convert.FromBase64String(licenceString);

                // Shifts the first byte down by one with wraparound: 0 becomes 255, and 7 becomes
                // 6.
                if (encrypted[0] == 0)
                {
                    encrypted[0] = 255;
                }
                else
                {
                    encrypted[0]--;
                }
                
                var decrypt = aes.CreateDecryptor(aes.Key, aes.IV);
                using (var ms = new MemoryStream(encrypted))
                {
                    try { 
                        using (var cs = new CryptoStream(ms, decrypt, CryptoStreamMode.Read))
                        {
                            using (var reader = new StreamReader(cs))
                                licenceDecoded = reader.ReadToEnd();
                        }
                    }
                    catch (Exception ex)
                    {
                        exceptionString = ex.Message;
                        licenceDecoded = "";
                    }
                }


            }
            return licenceDecoded;
        }

        private static String _key = "LICENCE_KEY_PLACEHOLDER_{0}{1}_REPLACE_WITH_REAL_KEY";
        private static String _seed = "IV_SEED_PLACEHOLDER_VALUE";
        /// <summary>
        /// Holds the message of the last failed decryption and is not cleared by a later success.
        /// </summary>
        public static String exceptionString = "";
    }
}
