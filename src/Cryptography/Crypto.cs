using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography {
    /// <summary>
    /// Output layout is base64 of salt (32 bytes), IV (16 bytes), then AES-256-CBC ciphertext; the
    /// key comes from PBKDF2 over the salt.
    /// </summary>
    public static class Crypto {
        // This constant determines the number of iterations for the password bytes generation function.
        private const int DerivationIterations = 1000;

        // This constant is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        private const int KeySizeInBits = 256;

        private const int KeySizeInBytes = KeySizeInBits / 8;
        private const int AesBlockSizeInBytes = 128 / 8;

        public static string Encrypt(string plainText, string passPhrase) {
            var saltStringBytes =
                Generate256BitsOfRandomEntropy(); // Generate 32 random bytes and return them as a byte array.
            // Generate 16 random bytes and return them as a byte array.
            var ivStringBytes = Generate128BitsOfRandomEntropy();

            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations)) {
                var keyBytes = password.GetBytes(KeySizeInBytes);
                using (var symmetricKey = CreateSymmetricAlgorithm()) {
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes)) {
                        using (var memoryStream = new MemoryStream()) {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor,
                                CryptoStreamMode.Write)) {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // FlushFinalBlock writes the PKCS7 padding before the buffer is
                                // read; without it the last block would be missing.
                                cryptoStream.FlushFinalBlock();
                                // Create the final bytes as a concatenation of the random salt bytes, the random iv bytes and the cipher bytes.
                                var cipherTextBytes =
                                    saltStringBytes.Concat(ivStringBytes).Concat(memoryStream.ToArray())
                                        .ToArray();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects the layout Encrypt produces; input shorter than 48 bytes or a wrong passphrase
        /// makes decryption throw.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase) {
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);

            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(KeySizeInBytes).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(KeySizeInBytes).Take(AesBlockSizeInBytes).ToArray();
            var cipherTextBytes = cipherTextBytesWithSaltAndIv
                .Skip(KeySizeInBytes + AesBlockSizeInBytes).Take(cipherTextBytesWithSaltAndIv.Length - (KeySizeInBytes + AesBlockSizeInBytes))
                .ToArray();

            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations)) {
                var keyBytes = password.GetBytes(KeySizeInBytes);
                using (var symmetricKey = CreateSymmetricAlgorithm()) {
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes)) {
                        using (var memoryStream = new MemoryStream(cipherTextBytes)) {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor,
                                CryptoStreamMode.Read)) {
                                // Padding makes ciphertext at least as long as the plaintext, so
                                // this buffer is large enough; only decryptedByteCount bytes are
                                // decoded. One Read may return less than is there, so read to the end.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                var decryptedByteCount = cryptoStream.ReadAtLeast(plainTextBytes, plainTextBytes.Length, false);
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        private static SymmetricAlgorithm CreateSymmetricAlgorithm() {
            return new AesManaged
            {
                Mode = CipherMode.CBC,
                BlockSize = 128,
                Padding = PaddingMode.PKCS7
            };
        }

        private static byte[] Generate256BitsOfRandomEntropy() {
            var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider()) {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }

            return randomBytes;
        }

        private static byte[] Generate128BitsOfRandomEntropy() {
            var randomBytes = new byte[16]; // 16 Bytes will give us 128 bits.
            using (var randomNumberGenerator = new RNGCryptoServiceProvider()) {
                // Fill the array with cryptographically secure random bytes.
                randomNumberGenerator.GetBytes(randomBytes);
            }

            return randomBytes;
        }
    }
}
