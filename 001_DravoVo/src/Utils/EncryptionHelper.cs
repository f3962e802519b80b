/*
 * Turns text into a Base64 AES ciphertext and back, using a key and IV both derived with
 * Rfc2898DeriveBytes from one fixed password and fixed salt. Because nothing varies between calls,
 * the same text always encrypts to the same string, and Decrypt must derive its key and IV in
 * exactly the order Encrypt does. Both methods return null for null, empty or whitespace input and
 * for any exception, so callers cannot tell failure from blank input.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DravoVo.Utils
{
    /// <summary>
    /// Encryption Helper
    /// </summary>
    public abstract class EncryptionHelper
    {
        /// <summary>
        /// Encrypt clear text
        /// </summary>
        /// <param name="clearText"></param>
        /// <returns></returns>
        public static string Encrypt(string clearText)
        {
            string result;
            if (string.IsNullOrWhiteSpace(clearText))
            {
                result = null;
            }
            else
            {
                try
                {
                    string pwd = "PASSWORD_PLACEHOLDER";

                    // Text is encoded as UTF-16 (Encoding.Unicode), and Decrypt decodes with the
                    // same encoding, so the two must change together.
                    var clearBytes = Encoding.Unicode.GetBytes(clearText);
                    using (var aes = Aes.Create())
                    {
                        var pdb = new Rfc2898DeriveBytes(pwd, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                        // The first 32 derived bytes give a 256-bit key and the next 16 the IV;
                        // changing the order or sizes of these calls would make earlier
                        // ciphertexts undecryptable.
                        aes.Key = pdb.GetBytes(32);
                        aes.IV = pdb.GetBytes(16);
                        using (var ms = new MemoryStream())
                        {
                            using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                cs.Write(clearBytes, 0, clearBytes.Length);
                                // Closing the crypto stream writes the final padded block into ms;
                                // reading ms before this would miss it.
                                cs.Close();
                            }
                            clearText = Convert.ToBase64String(ms.ToArray());
                        }
                    }
                    result = clearText;
                }
                catch
                {
                    // Any exception turns into null rather than propagating.
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Decrypt clear text
        /// </summary>
        /// <param name="cipherText"></param>
        /// <returns></returns>
        public static string Decrypt(string cipherText)
        {
            string result;
            if (string.IsNullOrWhiteSpace(cipherText))
            {
                result = null;
            }
            else
            {
                try
                {
                    const string pwd = "PASSWORD_PLACEHOLDER";
                    // Base64 '+' characters that were turned into spaces, as happens when text is
                    // decoded as a URL query value, are put back before parsing.
                    cipherText = cipherText.Replace(" ", "+");
                    // Malformed Base64 throws here, and a wrong key or damaged data fails at
                    // padding removal when cs closes; both end in the catch and return null.
                    var cipherBytes = Convert.FromBase64String(cipherText);
                    using (var aes = Aes.Create())
                    {
                        var pdb = new Rfc2898DeriveBytes(pwd, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                        aes.Key = pdb.GetBytes(32);
                        aes.IV = pdb.GetBytes(16);
                        using (var ms = new MemoryStream())
                        {
                            using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                cs.Write(cipherBytes, 0, cipherBytes.Length);
                                cs.Close();
                            }
                            cipherText = Encoding.Unicode.GetString(ms.ToArray());
                        }
                    }
                    result = cipherText;
                }
                catch
                {
                    result = null;
                }
            }
            return result;
        }
    }
}
