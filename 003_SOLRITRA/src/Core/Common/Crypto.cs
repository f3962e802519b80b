/*
 * Provides two symmetric encryption pairs that catch every exception instead of passing it to the
 * caller. The byte-array pair hashes a password with SHA-256, splits the 32-byte digest into two
 * 16-byte halves for an AES transform, streams the data through a CryptoStream and returns null on
 * failure. The string pair builds a 24-byte key from a fixed template and uses a fixed 24-byte IV
 * with 192-bit-block Rijndael. It exchanges the ciphertext as Base64 and returns an empty string
 * on failure. Each Encrypt is undone only by the Decrypt of the same pair with the same password
 * or key.
 */
namespace SOLRITRA.Core.Common
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Allow cryptographic conversion
    /// </summary>
    public class Crypto
    {
        /// <summary>
        /// Decrypts the specified input bytes.
        /// </summary>
        /// <param name="encryptedBytes">The input bytes.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public static byte[] Decrypt(byte[] encryptedBytes, string password)
        {
            // Any exception, such as a null password or input, or ciphertext whose padding does
            // not check out, is swallowed and reported as null.
            try
            {
                var sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider();
                var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));

                var iv = new byte[16];
                var key = new byte[16];

                System.Buffer.BlockCopy(hash, 0, iv, 0, 16);
                System.Buffer.BlockCopy(hash, 16, key, 0, 16);

                // CreateDecryptor takes the key first, so the first 16 hash bytes, held in iv, act
                // as the AES-128 key and the last 16 act as the IV. Encrypt passes them in the
                // same order, which keeps the two methods compatible.
                using (ICryptoTransform decryptor = new System.Security.Cryptography.AesCryptoServiceProvider().CreateDecryptor(iv, key))
                using (var ms = new System.IO.MemoryStream(encryptedBytes))
                using (var result = new System.IO.MemoryStream())
                {
                    using (var cs = new System.Security.Cryptography.CryptoStream(ms, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        // Reading to the end lets the CryptoStream process the final block and
                        // strip its padding before the bytes are copied out.
                        cs.CopyTo(result);
                    }

                    return result.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Encrypts the specified input bytes.
        /// </summary>
        /// <param name="inputBytes">The input bytes.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public static byte[] Encrypt(byte[] inputBytes, string password)
        {
            try
            {
                var sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider();
                var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));

                var iv = new byte[16];
                var key = new byte[16];

                System.Buffer.BlockCopy(hash, 0, iv, 0, 16);

                System.Buffer.BlockCopy(hash, 16, key, 0, 16);

                using (ICryptoTransform encryptor = new System.Security.Cryptography.AesCryptoServiceProvider().CreateEncryptor(iv, key))
                using (var result = new System.IO.MemoryStream())
                {
                    // The CryptoStream must be disposed before result.ToArray, because disposal
                    // writes the final padded block; reading earlier would lose the tail.
                    using (var cs = new System.Security.Cryptography.CryptoStream(result, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cs.Write(inputBytes, 0, inputBytes.Length);
                    }

                    return result.ToArray();
                }
            }

            catch
            {
            }

            // Reached only when the try block threw.
            return null;
        }

        /// <summary>
        /// Decrypts the specified plain text.
        /// </summary>
        /// <param name="plainText">The plain text.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public static string Decrypt(string plainText, string key = "")
        {
            try
            {
                if (string.IsNullOrEmpty(plainText)) return string.Empty;

                // The prefix takes four characters, so only the first 20 characters of key affect
                // the result, and shorter keys are filled out with template text. The template
                // alone is 26 characters, so Substring cannot run short.
                var key64 = $"KEY?{key}PLACEHOLDER-KEY-TEMPLATE-X".Substring(0, 24);
                // ASCII encoding turns the 24 characters into the 24 bytes a 192-bit key needs,
                // with any non-ASCII character becoming '?'. The IV string likewise yields the 24
                // bytes a 192-bit block requires.
                using (var myRijndael = new System.Security.Cryptography.RijndaelManaged
                {
                    KeySize = 192,
                    BlockSize = 192,
                    Key = new System.Text.ASCIIEncoding().GetBytes(key64),
                    IV = new System.Text.ASCIIEncoding().GetBytes("IV-PLACEHOLDER-24-CHARS!")
                })
                {
                    // plainText holds Base64 ciphertext as produced by the string Encrypt; invalid
                    // Base64 ends in the catch.
                    var cryptogram = System.Convert.FromBase64String(plainText);

                    var bytesFromDecryptedCryptogram = myRijndael.CreateDecryptor().TransformFinalBlock(cryptogram, 0, cryptogram.Length);

                    return System.Text.UTF8Encoding.UTF8.GetString(bytesFromDecryptedCryptogram);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Encrypts the specified cipher text.
        /// </summary>
        /// <param name="cipherText">The cipher text.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public static string Encrypt(string cipherText, string key = "")
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText)) return string.Empty;

                // Built exactly as in Decrypt; the two must stay identical or strings encrypted
                // here will no longer decrypt.
                var key64 = $"KEY?{key}PLACEHOLDER-KEY-TEMPLATE-X".Substring(0, 24);

                using (var myRijndael = new System.Security.Cryptography.RijndaelManaged { KeySize = 192, BlockSize = 192, Key = System.Text.Encoding.ASCII.GetBytes(key64) })
                {
                    myRijndael.IV = new System.Text.ASCIIEncoding().GetBytes("IV-PLACEHOLDER-24-CHARS!");

                    var bytesStreamToEncrypt = System.Text.Encoding.UTF8.GetBytes(cipherText);

                    // Padding rounds the UTF-8 bytes up to whole 24-byte blocks, so 10 input bytes
                    // become one 24-byte block, which is 32 Base64 characters.
                    var encryptedBytesStream = myRijndael.CreateEncryptor().TransformFinalBlock(bytesStreamToEncrypt, 0, bytesStreamToEncrypt.Length);

                    return System.Convert.ToBase64String(encryptedBytesStream);
                }
            }
            catch
            {
            }

            return string.Empty;
        }
    }
}
