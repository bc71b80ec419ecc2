/*
 * Rijndael encryption and decryption over streams. The byte-array and MemoryStream helpers buffer
 * the whole result in memory, and the three-stream overloads copy between streams the caller
 * supplies. GetEncryptor and GetDecryptor return a CryptoStream for callers that stream the data
 * themselves. Every path goes through GetEncryptOrDecryptStream, which uses DefaultKey when the
 * key is null.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace lorriRo.Utils
{
    public class EncryptionUtility
    {
        internal static readonly byte[] DefaultKey = Encoding.ASCII.GetBytes("REPLACE_WITH_KEY");

        public static byte[] DecryptToBytes(byte[] key, Stream encryptedData)
        {
            // ToArray copies the whole buffer whatever the position, and it still works after the
            // MemoryStream has been closed.
            return EncryptionUtility.Decrypt(key, encryptedData).ToArray();
        }

        public static byte[] EncryptToBytes(byte[] key, Stream unencryptedData)
        {
            return EncryptionUtility.Encrypt(key, unencryptedData).ToArray();
        }

        public static MemoryStream Encrypt(byte[] key, Stream unencryptedData)
        {
            // The capacity is only a presize of 10% over the input length, so 1000 bytes gives
            // 1100 and the stream grows if needed. Reading Length requires a seekable input.
            MemoryStream encryptedOutputStream = new MemoryStream((int)((double)unencryptedData.Length * 1.1));
            Encrypt(key, unencryptedData, encryptedOutputStream);
            // When encrypting, the CryptoStream wraps this stream and closes it on dispose, so
            // callers read the result with ToArray rather than by seeking.
            return encryptedOutputStream;
        }

        public static MemoryStream Decrypt(byte[] key, Stream encryptedData)
        {
            MemoryStream decryptedOutputStream = new MemoryStream((int)((double)encryptedData.Length * 1.1));
            // Here the CryptoStream wraps the input, so the input is closed afterwards while this
            // output stream stays open.
            Decrypt(key, encryptedData, decryptedOutputStream);
            return decryptedOutputStream;
        }

        /// <summary>
        /// Decrypt the input stream into the output stream
        /// </summary>
        /// <param name="key">Key to decrypt with</param>
        /// <param name="encryptedInput"></param>
        /// <param name="decryptedOutput"></param>
        public static void Decrypt(byte[] key, Stream encryptedInput, Stream decryptedOutput)
        {
            EncryptOrDecrypt(key, encryptedInput, decryptedOutput, false);
        }

        public static void Encrypt(byte[] key, Stream unencryptedData, Stream encryptedOutput)
        {
            EncryptOrDecrypt(key, encryptedOutput, unencryptedData, true);
        }

        public static CryptoStream GetDecryptor(byte[] key, Stream encryptedInputStream)
        {
            return GetEncryptOrDecryptStream(key, encryptedInputStream, false);
        }

        public static CryptoStream GetEncryptor(byte[] key, Stream encryptedOutputStream)
        {
            return GetEncryptOrDecryptStream(key, encryptedOutputStream, true);
        }

        private static CryptoStream GetEncryptOrDecryptStream(byte[] key, Stream encryptedStream, bool writingToEncrypted)
        {
            if (key == null)
                key = EncryptionUtility.DefaultKey;
            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            // When encrypting, data is written through the transform into the wrapped stream; when
            // decrypting, it is read out of the wrapped stream.
            ICryptoTransform transform = !writingToEncrypted ? rijndaelManaged.CreateDecryptor(key, key) : rijndaelManaged.CreateEncryptor(key, key);
            CryptoStreamMode mode = writingToEncrypted ? CryptoStreamMode.Write : CryptoStreamMode.Read;
            return new CryptoStream(encryptedStream, transform, mode);
        }

        public static void EncryptOrDecrypt(byte[] key, Stream encryptedStream, Stream decryptedStream, bool encryptedIsOutput)
        {
            // Disposing the CryptoStream writes the final padded block, so encrypted output is
            // incomplete until this using block ends. Disposing also closes the stream it wraps.
            using (CryptoStream cryptoStream = GetEncryptOrDecryptStream(key, encryptedStream, encryptedIsOutput))
            {
                if (encryptedIsOutput)
                    StreamUtility.CopyStream(decryptedStream, cryptoStream);
                else
                    StreamUtility.CopyStream(cryptoStream, decryptedStream);
            }
        }


    }
}
