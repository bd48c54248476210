using System.Security.Cryptography;
using System.Text;
using Obmevia.Security;
using Xunit;

namespace Tests
{
    public class SecurityCryptorTests
    {
        static SharedSecretCrpytConfig Config(string password, int keyBytes = 32) =>
            new SharedSecretCrpytConfig { Password = password, Salt = "salt-1234", Iterations = 1000, KeyBytes = keyBytes };

        [Fact]
        public void SharedSecretCryptor_RoundTrips_AndFailsWithWrongPassword()
        {
            var secret = SharedSecrectCryptor.Encrypt("机密 message", Config("pw"));
            Assert.NotEqual("机密 message", secret);
            Assert.Equal("机密 message", SharedSecrectCryptor.Decrypt(secret, Config("pw")));
            Assert.Equal(new byte[] { 1, 2, 3 }, SharedSecrectCryptor.Decrypt(SharedSecrectCryptor.Encrypt(new byte[] { 1, 2, 3 }, Config("pw", 16)), Config("pw", 16)));
            Assert.ThrowsAny<CryptographicException>(() => SharedSecrectCryptor.Decrypt(secret, Config("wrong")));
        }

        [Fact]
        public void SharedSecretCryptor_RejectsWeakSettings()
        {
            Assert.Throws<ArgumentException>(() => SharedSecrectCryptor.Encrypt("m", Config("")));
            Assert.Throws<ArgumentException>(() => SharedSecrectCryptor.Encrypt("m", new SharedSecretCrpytConfig { Password = "p", Salt = "short", Iterations = 1000, KeyBytes = 16 }));
            Assert.Throws<ArgumentOutOfRangeException>(() => SharedSecrectCryptor.Encrypt("m", Config("p", 20)));
            Assert.Throws<ArgumentOutOfRangeException>(() => SharedSecrectCryptor.Encrypt("m", new SharedSecretCrpytConfig { Password = "p", Salt = "salt-1234", KeyBytes = 16 }));
        }

        [Fact]
        public void Cryptor_EncryptsAsAesCbc_AndMakesRandomTokens()
        {
            const string iv = "0123456789abcdef", key = "k-16-bytes-long!";
            var encrypted = Cryptor.EncryptString("hello 世界", iv, key);
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            Assert.Equal(Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes("hello 世界"), Encoding.UTF8.GetBytes(iv))), encrypted);
            Assert.Equal("hello 世界", Cryptor.DecryptString(encrypted, iv, key));

            var token = Cryptor.GenerateSecureText();
            Assert.Equal(16, Convert.FromBase64String(token).Length);
            Assert.NotEqual(token, Cryptor.GenerateSecureText());
        }
    }
}
