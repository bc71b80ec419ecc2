/*
 * Encrypts and decrypts streams with Rijndael, using one key array as both key and IV. The array
 * and MemoryStream helpers all lead into Transform, which wraps one stream in a CryptoStream from
 * CreateCryptoStream and copies the other stream through it.
 */
using System.IO;
using System.Security.Cryptography;
using static lorriRo.Utilities;

internal class CryptoHelper
{
    internal static readonly byte[] DefaultKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    public static byte[] DecryptToArray(byte[] key, Stream input)
    {
        return DecryptToStream(key, input).ToArray();
    }

    public static byte[] EncryptToArray(byte[] key, Stream input)
    {
        return EncryptToStream(key, input).ToArray();
    }

    public static MemoryStream EncryptToStream(byte[] key, Stream input)
    {
        // The capacity is only a starting size: a 1000-byte input reserves 1100 bytes. Reading
        // Length requires a seekable input.
        MemoryStream memoryStream = new MemoryStream((int)(input.Length * 1.1));
        Encrypt(key, input, memoryStream);
        // Disposing the CryptoStream in Transform also closes memoryStream. Its bytes are
        // therefore taken with ToArray, which still works on a closed MemoryStream, and copied
        // into an open stream rewound to the start.
        byte[] data = memoryStream.ToArray();
        MemoryStream result = new MemoryStream(data.Length);
        result.Write(data, 0, data.Length);
        result.Position = 0;
        return result;
    }

    public static MemoryStream DecryptToStream(byte[] key, Stream input)
    {
        MemoryStream memoryStream = new MemoryStream((int)(input.Length * 1.1));
        Decrypt(key, input, memoryStream);
        // Here the CryptoStream wraps input rather than memoryStream, so memoryStream stays open
        // and only needs rewinding.
        memoryStream.Position = 0;
        return memoryStream;
    }

    public static void Decrypt(byte[] key, Stream input, Stream output)
    {
        Transform(key, input, output, false);
    }

    public static void Encrypt(byte[] key, Stream input, Stream output)
    {
        // The arguments are swapped so that the CryptoStream wraps the output in Write mode and
        // the plaintext is written into it.
        Transform(key, output, input, true);
    }

    public static CryptoStream CreateDecryptStream(byte[] key, Stream stream)
    {
        return CreateCryptoStream(key, stream, false);
    }

    public static CryptoStream CreateEncryptStream(byte[] key, Stream stream)
    {
        return CreateCryptoStream(key, stream, true);
    }

    private static CryptoStream CreateCryptoStream(byte[] key, Stream stream, bool encrypt)
    {
        if (key == null)
        {
            key = DefaultKey;
        }
        RijndaelManaged rijndaelManaged = new RijndaelManaged();
        // The same array is passed as both key and IV, so its length must be valid for each.
        ICryptoTransform transform = (encrypt ? rijndaelManaged.CreateEncryptor(key, key) : rijndaelManaged.CreateDecryptor(key, key));
        CryptoStreamMode mode = (encrypt ? CryptoStreamMode.Write : CryptoStreamMode.Read);
        return new CryptoStream(stream, transform, mode);
    }

    public static void Transform(byte[] key, Stream stream, Stream other, bool encrypt)
    {
        // Disposing the CryptoStream flushes the final padded block when encrypting.
        using (CryptoStream cryptoStream = CreateCryptoStream(key, stream, encrypt))
        {
            if (encrypt)
            {
                Streams.CopyStream(other, cryptoStream);
                return;
            }
            Streams.CopyStream(cryptoStream, other);
        }
    }
}
