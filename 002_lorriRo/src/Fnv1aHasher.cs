/// <summary>
/// Hashes a string to 32 bits in FNV-1a style, mixing in one whole UTF-16 char per step with
/// wrapping multiplies; null hashes to 0.
/// </summary>
internal sealed class Fnv1aHasher
{
    internal static uint Hash(string text)
    {
        uint hash = 0;
        if (text == null)
        {
            return hash;
        }
        hash = 0x811C9DC5;
        unchecked
        {
            for (int i = 0; i < text.Length; i++)
            {
                hash = (text[i] ^ hash) * 16777619;
            }
        }
        return hash;
    }
}
