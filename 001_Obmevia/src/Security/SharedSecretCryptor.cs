/*
 * Encrypts with AES using a key and a 16-byte IV that are both derived from a password, salt and
 * iteration count through Rfc2898DeriveBytes. The byte-array Encrypt and Decrypt process the whole
 * message in a single TransformFinalBlock call. The string overloads wrap them with UTF-8 for the
 * plain text and Base64 for the ciphertext. The config overloads rederive the key and IV on every
 * call, and because the IV comes from the same derivation as the key, one config and one message
 * always give the same ciphertext.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Obmevia.Security
{
    /// <summary>
    /// 基于密码的密钥加密配置
    /// </summary>
    public class SharedSecretCrpytConfig
    {
        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// 盐
        /// </summary>
        /// <remarks>长度至少为8字节</remarks>
        public string Salt { get; set; }

        /// <summary>
        /// 迭代次数
        /// </summary>
        /// <remarks>该数值至少为1000</remarks>
        public int Iterations { get; set; }

        /// <summary>
        /// 密钥的长度，单位为字节
        /// </summary>
        /// <remarks>该数值应为16、24或32（对应128、192或256位密钥）</remarks>
        public int KeyBytes { get; set; }
    }

    /// <summary>
    /// 基于密码的密钥加密器
    /// </summary>
    public static class SharedSecrectCryptor
    {
        /// <summary>
        /// IV size in bytes, equal to the AES block size.
        /// </summary>
        private const int IvLength = 16;

        /// <summary>
        /// 生成密钥与初始化向量
        /// </summary>
        public static void GenerateKeyIv(SharedSecretCrpytConfig config, out byte[] key, out byte[] iv)
        {
            // SharedSecretCrpytConfig checks nothing when its properties are set; all validation
            // happens in the byte-array overload at the end of this chain.
            GenerateKeyIv(config.Password, config.Salt, config.Iterations, config.KeyBytes, out key, out iv);
        }

        /// <summary>
        /// 生成密钥与初始化向量
        /// </summary>
        public static void GenerateKeyIv(string password, string salt, int iterations, int keyBytes, out byte[] key, out byte[] iv)
        {
            GenerateKeyIv(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(salt), iterations, keyBytes, out key, out iv);
        }

        /// <summary>
        /// 生成密钥与初始化向量
        /// </summary>
        /// <param name="password">密码</param>
        /// <param name="salt">盐，长度至少8字节</param>
        /// <param name="iterations">迭代次数，至少1000</param>
        /// <param name="keyBytes">Key的字节数，应为16、24、32之一</param>
        /// <param name="key">生成的key</param>
        /// <param name="iv">生成的"初始向量"</param>
        /// <exception cref="ArgumentException"></exception>
        public static void GenerateKeyIv(byte[] password, byte[] salt, int iterations, int keyBytes, out byte[] key, out byte[] iv)
        {
            // Checks run in the order password, salt, key size, then iterations, so an unsupported
            // key size is reported even when iterations is also out of range.
            if (password == null || password.Length == 0)
            {
                throw new ArgumentException("password shouldn't be null or empty.");
            }

            if (salt == null || salt.Length < 8)
            {
                throw new ArgumentException("salt should be 8 or more bytes.");
            }

            switch (keyBytes)
            {
                case 16:
                case 24:
                case 32:
                {
                    // Only values below 1 are rejected here.
                    if (iterations < 1)
                    {
                        throw new ArgumentOutOfRangeException(nameof(iterations), "iterations must be greater than 1.");
                    }

                    var deriveBytes = new Rfc2898DeriveBytes(password, salt, iterations);
                    // Key and IV are consecutive slices of one PBKDF2 output stream, so swapping
                    // these two calls or changing keyBytes changes both values. For example, with
                    // keyBytes 32 the key is output bytes 0 to 31 and the IV is bytes 32 to 47.
                    key = deriveBytes.GetBytes(keyBytes);
                    iv = deriveBytes.GetBytes(IvLength);
                    return;
                }
                default:
                    // http://msdn.microsoft.com/en-us/library/system.security.cryptography.aesmanaged.aspx
                    throw new ArgumentOutOfRangeException(nameof(keyBytes), "key must be 16 or 24 or 32 bytes.");
            }
        }

        /// <summary>
        /// 使用密钥加密
        /// </summary>
        public static string Encrypt(string message, SharedSecretCrpytConfig config)
        {
            // Every call repeats the full key derivation, so each message pays the cost of the
            // configured Iterations.
            GenerateKeyIv(config, out var key, out var iv);
            return Encrypt(message, key, iv);
        }

        /// <summary>
        /// 使用密钥加密
        /// </summary>
        public static byte[] Encrypt(byte[] message, SharedSecretCrpytConfig config)
        {
            GenerateKeyIv(config, out var key, out var iv);
            return Encrypt(message, key, iv);
        }

        /// <summary>
        /// 使用密钥加密
        /// </summary>
        public static string Encrypt(string message, byte[] key, byte[] iv)
        {
            var data = Encoding.UTF8.GetBytes(message);
            // Returns Base64 so the ciphertext can be stored as text; Decrypt(string, byte[],
            // byte[]) expects exactly this form.
            return Convert.ToBase64String(Encrypt(data, key, iv));
        }

        /// <summary>
        /// 使用密钥加密
        /// </summary>
        public static byte[] Encrypt(byte[] message, byte[] key, byte[] iv)
        {
            // AesManaged defaults to CBC with PKCS7 padding, so the output is the message length
            // rounded up to the next multiple of 16 bytes. An empty message gives 16 bytes, and a
            // 16-byte message gives 32.
            using (var aes = new AesManaged())
            {
                using (var encryptor = aes.CreateEncryptor(key, iv))
                {
                    return encryptor.TransformFinalBlock(message, 0, message.Length);
                }
            }
        }

        /// <summary>
        /// 使用密钥解密
        /// </summary>
        /// <returns>
        /// 解密后的消息
        /// </returns>
        public static string Decrypt(string message, SharedSecretCrpytConfig config)
        {
            GenerateKeyIv(config, out var key, out var iv);
            return Decrypt(message, key, iv);
        }

        /// <summary>
        /// 使用密钥解密
        /// </summary>
        /// <returns>
        /// 解密后的消息
        /// </returns>
        public static byte[] Decrypt(byte[] message, SharedSecretCrpytConfig config)
        {
            GenerateKeyIv(config, out var key, out var iv);
            return Decrypt(message, key, iv);
        }

        /// <summary>
        /// 使用密钥解密
        /// </summary>
        /// <returns>
        /// 解密后的消息
        /// </returns>
        public static string Decrypt(string message, byte[] key, byte[] iv)
        {
            var data = Convert.FromBase64String(message);
            // Reads the plain text back as UTF-8, matching the encoding used by Encrypt(string,
            // byte[], byte[]).
            return Encoding.UTF8.GetString(Decrypt(data, key, iv));
        }

        /// <summary>
        /// 使用密钥解密
        /// </summary>
        /// <returns>
        /// 解密后的消息
        /// </returns>
        public static byte[] Decrypt(byte[] message, byte[] key, byte[] iv)
        {
            using (var aes = new AesManaged())
            {
                using (var decryptor = aes.CreateDecryptor(key, iv))
                {
                    // PKCS7 padding is checked and removed here, so a wrong key or IV, or altered
                    // data, usually throws CryptographicException instead of returning wrong
                    // bytes.
                    return decryptor.TransformFinalBlock(message, 0, message.Length);
                }
            }
        }
    }
}
