/*
 * Provides AES encryption and decryption where the key and IV are given as UTF-8 strings and the
 * ciphertext travels as Base64. It also supplies a source of 16 random bytes. EncryptString and
 * DecryptString turn text into bytes and pass them to the private Encrypt and Decrypt. Those push
 * the data through a CryptoStream into a MemoryStream and return the collected bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Obmevia.Security
{
    public static class Cryptor
    {
        #region 生成随机串

        /// <summary>
        /// Fills a 16-byte buffer from the cryptographic random number generator, the same size as
        /// one AES block.
        /// </summary>
        public static byte[] GenerateSecureBytes()
        {
            var random = new byte[16];

            new RNGCryptoServiceProvider().GetBytes(random);

            return random;
        }

        public static string GenerateSecureText()
        {
            return Convert.ToBase64String(GenerateSecureBytes());
        }

        #endregion

        #region 加密

        public static string EncryptString(string clearText, string iVector, string iKey)
        {
            var plainText = Encoding.UTF8.GetBytes(clearText);

            // Validity depends on the UTF-8 byte counts, not character counts: the key string must
            // encode to 16, 24 or 32 bytes and the IV string to 16 bytes, or CreateEncryptor
            // throws.
            var iv = Encoding.UTF8.GetBytes(iVector);
            var key = Encoding.UTF8.GetBytes(iKey);

            return Convert.ToBase64String(Encrypt(plainText, key, iv));
        }

        private static byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            var algorithm = Aes.Create();
            var stream = new MemoryStream();
            var cryptoStream = new CryptoStream(stream, algorithm.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            // Closing the CryptoStream writes the final padded block into the MemoryStream, so it
            // must come before ToArray; ToArray still works on the closed MemoryStream.
            cryptoStream.Close();

            return stream.ToArray();
        }

        #endregion

        #region 解密

        public static string DecryptString(string encryptedText, string iVector, string iKey)
        {
            // Needs the same iv and key strings that produced the text; closing the stream in
            // Decrypt checks and strips the padding, so a wrong key usually throws there.
            var encrypted = Convert.FromBase64String(encryptedText);
            var iv = Encoding.UTF8.GetBytes(iVector);
            var key = Encoding.UTF8.GetBytes(iKey);

            var plainText = Decrypt(encrypted, key, iv);

            return Encoding.UTF8.GetString(plainText, 0, plainText.Length);
        }

        private static byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            var algorithm = Aes.Create();
            var stream = new MemoryStream();
            var cryptoStream = new CryptoStream(stream, algorithm.CreateDecryptor(key, iv), CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            cryptoStream.Close();

            return stream.ToArray();
        }
        #endregion
    }
}
