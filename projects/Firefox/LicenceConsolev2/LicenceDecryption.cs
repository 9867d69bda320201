/*
 * Decrypts a base64 licence string with AES-256 in CBC mode and PKCS7 padding, using a key and IV
 * cut from fixed format strings. The first ciphertext byte is shifted down by one before
 * decryption, and an error while reading the decrypted stream is caught, its message kept in
 * exceptionString and an empty string returned.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LicenceConsolev2
{
    class LicenceDecryption
    {
        static string _key = "00ENCRYPTION-KEY-PLACEHOLDER-{0}{1}-PADDING-PADDING";
        static string _seed = "00IV-PLACEHOLDER-PADDING";
        /// <summary>
        /// Set only when decryption fails and never cleared, so after a successful call it can
        /// still hold an earlier failure's message.
        /// </summary>
        public static string exceptionString = "";

        public static string Decrypt(string licenceString)
        {
            string calc = "";

            string keyTmp = string.Format(_key, new DateTime(1964, 02, 29).ToString("yyyy-MM-dd") /*_calcDate seed*/, "Mitalix");

            using (var cryptoProvider = new AesCryptoServiceProvider())
            {
                cryptoProvider.KeySize = 256;
                cryptoProvider.Mode = CipherMode.CBC;
                cryptoProvider.BlockSize = 128;
                cryptoProvider.Padding = PaddingMode.PKCS7;

                // Skips the first two characters and takes the next 32, one ASCII byte each,
                // giving the 32 bytes KeySize 256 needs; the IV likewise takes 16 bytes for the
                // 128-bit block.
                cryptoProvider.Key = Encoding.ASCII.GetBytes(keyTmp.Substring(2, 32));
                cryptoProvider.IV = Encoding.ASCII.GetBytes(_seed.Substring(2, 16));
                // Decrement the encrypted string to unbork it from the way he writes the file using powershell

                byte[] serialNumberB64 = Convert.FromBase64String(licenceString);
                // Wraps instead of overflowing: 0x41 becomes 0x40 and 0x00 becomes 0xFF. Input
                // that is not base64, or decodes to an empty array, throws before the try block,
                // so the caller receives that exception.
                if (serialNumberB64[0] == 0)
                    serialNumberB64[0] = 255;
                else
                    serialNumberB64[0]--;

                ICryptoTransform decryptor = cryptoProvider.CreateDecryptor(cryptoProvider.Key, cryptoProvider.IV);
                using (MemoryStream msDecrypt = new MemoryStream(serialNumberB64))
                {
                    // A wrong key, altered bytes or bad padding surface as exceptions while
                    // reading and end up as an empty result.
                    try
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (var srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream 
                                // and place them in a string.
                                calc = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        exceptionString = e.Message;
                        calc = "";
                    }
                }
            }
            return calc;
        }
    }
}
