/*
 * Encrypts and decrypts text with AES, using a key and IV built from constant strings. The cipher
 * text is carried as Base64. Decrypt passes text that looks like a JSON object straight through,
 * so plain files can still be read.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Solvira.PatientManager {
    public static class Encryption {
        /// <summary>
        /// The UTF-8 byte length of the string must be a valid AES key size, or assigning it to
        /// aes.Key throws.
        /// </summary>
        private static byte[] EncryptionKey { get { return Encoding.UTF8.GetBytes("PLACEHOLDER_ENCRYPTION_KEY_32CHR"); } }
        private static byte[] EncryptionIV { get { return Encoding.UTF8.GetBytes("PLACEHOLDER_IV16"); } }
        private static Encoding FileEncoding { get { return Encoding.UTF8; } }

        public static string Encrypt(string message)
        {
            string encrypted_message = "";
            byte[] utf8EncodedMessage = FileEncoding.GetBytes(message);

            using (Aes aes = Aes.Create())
            {
                aes.Key = EncryptionKey;
                aes.IV = EncryptionIV;

                using (var memory_stream = new MemoryStream())
                {
                    using (var crypto_stream = new CryptoStream(memory_stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        crypto_stream.Write(utf8EncodedMessage, 0, utf8EncodedMessage.Length);
                        // Closing flushes the final padded block into memory_stream; reading the
                        // array before this would lose the last block.
                        crypto_stream.Close();
                    }

                    // Base64 keeps the binary cipher text safe to store as ordinary text.
                    encrypted_message = System.Convert.ToBase64String(memory_stream.ToArray());
                }
            }

            return encrypted_message;
        }

        public static string Decrypt(string message)
        {
            // To ensure compatibility with files not yet encrypted
            if(message.StartsWith("{") && message.EndsWith("}")) return message;

            string decrypted_message = "";
            // Text that is neither a JSON object nor valid Base64 throws a FormatException to the
            // caller.
            byte[] encryptedBytes = System.Convert.FromBase64String(message);

            using (Aes aes = Aes.Create())
            {
                aes.Key = EncryptionKey;
                aes.IV = EncryptionIV;

                using (var memory_stream = new MemoryStream())
                {
                    using (var crypto_stream = new CryptoStream(memory_stream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        crypto_stream.Write(encryptedBytes, 0, encryptedBytes.Length);
                        // Closing flushes the last block and removes the padding; a mismatched key
                        // or corrupted data throws a CryptographicException at this point.
                        crypto_stream.Close();
                    }

                    decrypted_message = FileEncoding.GetString(memory_stream.ToArray());
                }
            }

            return decrypted_message;
        }
    }
}
