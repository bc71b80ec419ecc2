/*
 * Stores short strings in one unmanaged byte buffer and represents each as a 32-bit handle that
 * packs a 24-bit start offset with an 8-bit length. Strings sit back to back, padded to 4-byte
 * words. A parallel list of lengths in scratchBuffer lets TryFindString walk them in order and,
 * when matching is on, reuse an identical earlier copy. All state is static and shared by every
 * instance, and Create initializes the buffer on first use. Binary reads copy words straight into
 * the buffer when they fit and fall back to Create otherwise.
 */
using System;
using System.IO;
using static lorriRo.Map;
using static lorriRo.Platform;

namespace lorriRo
{
    public partial class NavDB
    {

        public unsafe partial struct StaticString
        {
            /// <summary>
            /// Shared pool of string bytes; every handle's StartIndex points into it.
            /// </summary>
            static unsafe public byte* CharBuffer;


            static bool matchingEnabled = false;
            static int bufferBaseSize = 0;
            static bool isInitialized = false;
            /// <summary>
            /// Cap on how many lengths scratchBuffer records; EnableMatching also compares the next
            /// buffer index against it.
            /// </summary>
            const int maxBufferSize = 69000;

            /// <summary>
            /// One length byte per stored string, in storage order; TryFindString rebuilds each
            /// string's offset by summing the padded lengths.
            /// </summary>
            static byte[] scratchBuffer;
            static int reservedCount = 0;

            /// <summary>
            /// Resume point of the last successful match, kept as a length index and its byte
            /// offset; the two must describe the same string.
            /// </summary>
            static int lastMatchIndex = 0;
            static int lastMatchOffset = 0;
            public static int s_NextBufferIndex = 0;

            /// <summary>
            /// Packed handle: bits 0–23 hold the start offset and bits 24–31 the length. For
            /// example, length 5 at offset 256 is 0x05000100. Zero means the empty string.
            /// </summary>
            public uint _value;

            public static int s_failedMatchCount = 0;
            public static int s_successfulMatchCount = 0;

            /// <summary>
            /// Matching turns on only when it is requested and more than maxBufferSize bytes are
            /// already stored.
            /// </summary>
            public static void EnableMatching(bool enable) { matchingEnabled = enable && s_NextBufferIndex > maxBufferSize; }

            public static StaticString Empty { get { return new StaticString(); } }
            public int StartIndex { get { return (int)(_value & 0xFFFFFF); } }
            public int Length { get { return (int)(_value >> 24); } }

            public bool IsNull { get { return _value == 0; } }
            public bool IsValid { get { return _value > 0; } }

            /// <summary>
            /// Compares each buffer byte, widened to char, with the string's characters; a null
            /// string or a different length gives false.
            /// </summary>
            public unsafe bool Matches(string strValue)
            {
                if (null != strValue)
                {
                    if ((strValue.Length != Length))
                    {
                        return false;
                    }

                    byte* pIter = CharBuffer + StartIndex;

                    for (int i = 0; i < strValue.Length; i++)
                    {
                        if (strValue[i] != (char)*pIter)
                            return false;
                        pIter++;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Byte-wise prefix test; a prefix longer than the string fails, and an empty prefix
            /// succeeds.
            /// </summary>
            public bool StartsWith(byte[] strValue)
            {
                unsafe
                {
                    if (strValue.Length > Length)
                        return false;

                    byte* pIter = CharBuffer + StartIndex;

                    for (int i = 0; i < strValue.Length; i++)
                    {
                        if (strValue[i] != *pIter)
                            return false;
                        pIter++;
                    }

                    return true;
                }
            }

            public static StaticString DeserializeFromBinary(BinaryReader reader)
            {
                byte length = reader.ReadByte();
                int readLength = length;


                StaticString returnedString = new StaticString();
                int strBufferIndex = s_NextBufferIndex;
                // The length is rounded up to whole words; for example, 5 bytes are read as 2
                // words, or 8 bytes.
                int iWordCount = (readLength + 3) >> 2;

                int iCurByte = iWordCount << 2;

                // When the words would run past the buffer end, they are decoded low byte first
                // into characters and handed to Create instead of being copied.
                if (strBufferIndex < 0 || strBufferIndex + iCurByte > bufferBaseSize + 100)
                {
                    char[] chars = new char[readLength];
                    int charIndex = 0;
                    for (; iWordCount > 0; iWordCount--)
                    {
                        uint word = reader.ReadUInt32();
                        for (int b = 0; b < 4 && charIndex < readLength; b++)
                        {
                            chars[charIndex++] = (char)(byte)(word >> (8 * b));
                        }
                    }
                    return Create(new string(chars));
                }

                byte* buffAddress = CharBuffer + strBufferIndex;
                uint* pByte = (uint*)(buffAddress);

                for (; iWordCount > 0; iWordCount--)
                {
                    *pByte = reader.ReadUInt32();
                    pByte++;

                }

                // The length goes in the top byte and the start offset in the low 24 bits.
                returnedString._value = (uint)((readLength << 24) + strBufferIndex);

                // In this case the copied bytes stay in the buffer but s_NextBufferIndex is not
                // advanced, so the next read reuses that space; the returned handle comes from
                // Create instead.
                if (matchingEnabled || s_NextBufferIndex > bufferBaseSize)
                {
                    return Create(returnedString.StringValue);
                }

                // Advances by the padded size and records the length, keeping the buffer layout
                // and scratchBuffer in step for TryFindString.
                s_NextBufferIndex += iCurByte;

                if (reservedCount < maxBufferSize)
                {
                    scratchBuffer[reservedCount++] = length;
                }

                return returnedString;
            }

            public void SerializeToBinary(BinaryWriter writer)
            {
                // Writes the layout DeserializeFromBinary reads: one length byte, then whole
                // words, with the padding bytes included as they sit in the buffer.
                writer.Write((byte)Length);
                byte* buffAddress = CharBuffer + StartIndex;

                uint* buffer = (uint*)buffAddress;



                int wordCount = (Length + 3) >> 2;
                while (wordCount > 0)
                {
                    uint outValue = *buffer;
                    writer.Write(outValue);
                    buffer++;
                    wordCount--;
                }


            }

            public static unsafe void Initialize()
            {

                // The allocation happens only once; later calls only set the flag again.
                if (!isInitialized)
                    CharBuffer = (byte*)(void*)Platform.MemoryManager.VirtualAllocAndLockWrap(bufferBaseSize + 100, StringTable.Lookup(1449));
                isInitialized = true;
            }

            public static StaticString Create(string value)
            {
                if (!isInitialized)
                {
                    Initialize();
                }
                // Null and empty strings both give the zero handle, so IsNull is true for them.
                if (null == value || value == "")
                    return new StaticString();


                if (matchingEnabled)
                {
                    return FindOrAddString(value);
                }
                return AddString(value);
            }

            /// <summary>
            /// WriteString stores the characters. The length is then appended to scratchBuffer only
            /// while it has room, so strings added beyond maxBufferSize entries are never walked by
            /// TryFindString.
            /// </summary>
            private static StaticString AddString(string a_val)
            {
                StaticString returnValue = new StaticString();
                returnValue.WriteString(a_val);

                if (reservedCount < maxBufferSize)
                {
                    byte[] sz = scratchBuffer;
                    byte length = (byte)a_val.Length;
                    sz[reservedCount] = length;
                    reservedCount++;
                }

                return returnValue;
            }

            /// <summary>
            /// Searches first from the last match to the end, then, if that start was not 0, from
            /// the beginning up to it, so lookups resume near the previous hit. A string found by
            /// neither pass is added and counted as a failed match.
            /// </summary>
            private static StaticString FindOrAddString(string value)
            {
                byte[] newData = ConvertStringToByteArray(value);
                int firstCheckIndex = lastMatchIndex;

                if (TryFindString(reservedCount, newData, out StaticString returnValue))
                {
                    return returnValue;
                }

                // Reset, so the second pass starts at the first string and offset 0.
                lastMatchIndex = 0;
                lastMatchOffset = 0;

                if (firstCheckIndex != 0 && TryFindString(firstCheckIndex, newData, out returnValue))
                {
                    return returnValue;
                }
                s_failedMatchCount++;

                return AddString(value);
            }

            private static bool TryFindString(int indexEndingSearch, byte[] newData, out StaticString returnValue)
            {
                int newStringLength = newData.Length;
                int compareOffset = lastMatchOffset;

                // compareOffset tracks the byte offset of string number searchIndex, starting from
                // the saved pair.
                for (int searchIndex = lastMatchIndex; searchIndex < indexEndingSearch; searchIndex++)
                {
                    int checkCount = scratchBuffer[searchIndex];
                    // Cheap checks come first: equal length, then the first byte, before the full
                    // loop from byte 1. newData is never empty here, because Create turns away
                    // empty strings.
                    if (checkCount == newStringLength && CharBuffer[compareOffset] == newData[0])
                    {
                        bool compareSucceeds = true;
                        for (int searchWord = 1; searchWord < checkCount; searchWord++)
                        {
                            if (CharBuffer[compareOffset + searchWord] != newData[searchWord])
                            {
                                compareSucceeds = false;
                                break;
                            }
                        }
                        if (compareSucceeds)
                        {
                            s_successfulMatchCount++;
                            lastMatchIndex = searchIndex;
                            lastMatchOffset = compareOffset;
                            returnValue = new StaticString();
                            returnValue._value = (uint)((checkCount << 24) + compareOffset);
                            return true;
                        }
                    }
                    // Parsed as ((checkCount + 3) >> 2) << 2, the padded size; for example, a
                    // 5-byte string moves the offset on by 8.
                    compareOffset += checkCount + 3 >> 2 << 2;
                }

                // A failed search clears the resume point.
                lastMatchIndex = 0;
                lastMatchOffset = 0;
                returnValue = new StaticString();
                return false;
            }

            public static byte[] ConvertStringToByteArray(string text)
            {
                // Each character keeps only its low 8 bits.
                byte[] retBuffer = new byte[text.Length];
                int i;

                for (i = 0; i < text.Length; i++)
                {
                    retBuffer[i] = (byte)text[i];
                }

                return retBuffer;
            }

            /// <summary>
            /// Turns a packed word into up to four characters, low byte first, with the count set
            /// by the highest non-zero byte. For example, 0x00030201 gives three characters with
            /// codes 1, 2 and 3. Zero gives the empty string.
            /// </summary>
            public static string ConvertUint32ToString(uint data)
            {
                int maxCount;
                uint maxValue;


                if (data == 0) { return ""; }

                char[] returnValue;
                int counter;

                maxValue = 0x00FFFFFF;
                // Tries 4, 3, 2 and then 1 characters, lowering the threshold by one byte at each
                // step; the inner loop runs once per step.
                for (maxCount = 4; maxCount > 0; maxCount--)
                {
                    while (true)
                    {
                        if (data > maxValue)
                        {
                            returnValue = new char[maxCount];
                            for (counter = 0; counter < maxCount; counter++)
                            {

                                returnValue[counter] = (char)(data & 255);

                                data >>= 8;
                            }
                            return new string(returnValue);
                        }
                        maxValue >>= 8;
                        break;
                    }
                }

                return "";
            }
        }
    }
}
