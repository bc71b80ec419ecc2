/*
 * Stores short strings in one shared, growable byte buffer and gives each StaticString a single
 * packed value: the top 8 bits hold the length and the low 24 bits the start offset. WriteString
 * appends text at a shared next index, rounds each entry up to a multiple of four bytes, and grows
 * the buffer by 1 MiB when it would overflow. Update reuses the existing slot when the new text is
 * no longer than the old. StringValue, the indexer and operator == turn the offset and length back
 * into bytes, one byte per character. The static helpers pack up to four characters or bytes into
 * a uint, with the first one in the lowest byte.
 */
using System;
using System.Runtime.CompilerServices;

namespace lorriRo
{
    public partial class NavDB
    {
        public partial struct StaticString
        {
            /// <summary>
            /// Example: "AB" gives 0x41 | 0x42 &lt;&lt; 8 = 0x4241, and an empty value gives 0.
            /// </summary>
            public static uint ConvertString4ToUint32(NavDB.StaticString text4)
            {
                if (text4.Length > 4)
                {
                    Log.Error("StaticString.ConvertString4ToUint32(“{0}”)", new object[]
                    {
                        text4
                    });
                }
                uint result = 0u;
                int shift = 0;
                for (int i = 0; i < text4.Length; i++)
                {
                    result |= (uint)text4[i] << shift;
                    shift += 8;
                }
                return result;
            }

            /// <summary>
            /// A null string returns 0. Text longer than four characters is logged, and only its
            /// first four characters are packed.
            /// </summary>
            public static uint ConvertString4ToUint32(string text4)
            {
                if (text4 == null)
                {
                    return 0u;
                }
                int length = text4.Length;
                if (text4.Length > 4)
                {
                    length = 4;
                    Log.Error("StaticString.ConvertString4ToUint32(“{0}”)", new object[]
                    {
                        text4
                    });
                }
                uint result = 0u;
                int shift = 0;
                for (int i = 0; i < length; i++)
                {
                    result |= (uint)text4[i] << shift;
                    shift += 8;
                }
                return result;
            }

            /// <summary>
            /// Packs raw bytes the same way, so {1, 2} gives 0x0201.
            /// </summary>
            public static uint ConvertBytes4ToUint32(byte[] bytes)
            {
                if (bytes.Length > 4)
                {
                    Log.Error(StringTable.Lookup(1530), new object[]
                    {
                        bytes.Length
                    });
                }
                uint result = 0u;
                int shift = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    result |= (uint)bytes[i] << shift;
                    shift += 8;
                }
                return result;
            }

            /// <summary>
            /// Each byte becomes the char with the same code (0 to 255), so no text encoding is
            /// applied; an empty array gives "".
            /// </summary>
            public static string ConvertBytesToString(byte[] bytes)
            {
                int length = bytes.Length;
                char[] chars = new char[length];
                for (int i = 0; i < length; i++)
                {
                    chars[i] = (char)bytes[i];
                }
                return new string(chars, 0, length);
            }

            /// <summary>
            /// The new buffer is 1 MiB larger, so the first call after start-up takes 786432 bytes
            /// to 1835008. Old contents are copied before the swap. StaticString values hold
            /// offsets, not pointers, so they still read correctly after CharBuffer moves.
            /// </summary>
            private unsafe void GrowBuffer()
            {
                try
                {
                    Log.Error("NavDB.StaticString.AllocateNewBuffer(): old buffer size: {0}", new object[]
                    {
                        bufferBaseSize
                    });
                    int newSize = bufferBaseSize + 1048576;
                    byte* newBuffer = (byte*)(void*)Platform.MemoryManager.VirtualAllocAndLockWrap(newSize + 100, "NavDB.StaticString.AllocateNewBuffer()");
                    Platform.Instance.MemoryCopy((IntPtr)(void*)newBuffer, (IntPtr)(void*)CharBuffer, (uint)bufferBaseSize);
                    CharBuffer = newBuffer;
                    bufferBaseSize = newSize;
                }
                catch (Exception e)
                {
                    Log.Error("NavDB.StaticString.AllocateNewBuffer(): insufficient memory at {0} MB", new object[]
                    {
                        bufferBaseSize,
                        e
                    });
                    // If allocation fails, the failure is passed on, so no write goes past the
                    // buffer or over text that existing values still point at.
                    throw;
                }
            }

            /// <summary>
            /// Always appends and never reuses earlier space. Text is cut to 255 characters to fit
            /// the 8-bit length field, and space is reserved in multiples of four: 5 characters
            /// reserve 8, 255 reserve 256, and an empty string reserves 0.
            /// </summary>
            private unsafe void WriteString(string newStr)
            {
                if (newStr == null)
                {
                    newStr = "";
                }
                int length = newStr.Length;
                if (length > 255)
                {
                    length = 255;
                }
                int reserved = length + 3 >> 2 << 2;
                // One growth always suffices, because a reservation is at most 256 bytes and each
                // growth adds 1 MiB.
                if (s_NextBufferIndex + reserved >= bufferBaseSize)
                {
                    this.GrowBuffer();
                }
                int start = s_NextBufferIndex;
                s_NextBufferIndex += reserved;
                // Puts the length above the start offset: 5 characters at offset 1000 give (5 <<
                // 24) + 1000.
                this._value = (uint)((length << 24) + start);
                int index = this.StartIndex;
                for (int i = 0; i < length; i++)
                {
                    // Only the low byte of each char is stored, so characters above 255 lose their
                    // high bits.
                    CharBuffer[index] = (byte)newStr[i];
                    index++;
                }
            }

            /// <summary>
            /// The index counts from this string's start and is read straight from the buffer, so
            /// only values below Length give this string's characters.
            /// </summary>
            public unsafe char this[int index]
            {
                get
                {
                    return (char)CharBuffer[this.StartIndex + index];
                }
            }

            /// <summary>
            /// A negative length becomes 0 and yields "", but an out-of-range start still throws
            /// ArgumentOutOfRangeException from string.Substring.
            /// </summary>
            public string Substring(int startIndex, int length)
            {
                if (length < 0)
                {
                    length = 0;
                }
                return this.StringValue.Substring(startIndex, length);
            }

            /// <summary>
            /// A negative start becomes 0 and returns the whole text; a start past the end still
            /// throws.
            /// </summary>
            public string Substring(int startIndex)
            {
                if (startIndex < 0)
                {
                    startIndex = 0;
                }
                return this.StringValue.Substring(startIndex);
            }

            public string ToLower()
            {
                return this.StringValue.ToLower();
            }

            public static bool operator !=(byte[] bytes, NavDB.StaticString ss)
            {
                return !(bytes == ss);
            }

            /// <summary>
            /// Compares the length first and then each stored byte, so the match is exact and
            /// case-sensitive: {0x41} equals "A" but not "a".
            /// </summary>
            public static unsafe bool operator ==(byte[] bytes, NavDB.StaticString ss)
            {
                int length = (int)(ss._value >> 24);
                if (bytes.Length != length)
                {
                    return false;
                }
                int index = (int)ss._value & 16777215;
                for (int i = 0; i < length; i++)
                {
                    if (bytes[i] != CharBuffer[index++])
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Hashes only the start offset, so equal text stored at two different offsets gives
            /// two different hashes.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)this._value & 16777215;
            }

            public unsafe byte GetByte(int index)
            {
                return CharBuffer[this.StartIndex + index];
            }

            public static implicit operator string(NavDB.StaticString ss)
            {
                return ss.StringValue;
            }

            /// <summary>
            /// Decodes the length and offset and widens each byte to a char. A zero length returns
            /// "" without allocating, and any other length builds a new string on each call.
            /// </summary>
            public unsafe string StringValue
            {
                get
                {
                    int length = this.Length;
                    if (length == 0)
                    {
                        return "";
                    }
                    char[] chars = new char[length];
                    int start = this.StartIndex;
                    for (int i = 0; i < length; i++)
                    {
                        chars[i] = (char)CharBuffer[start + i];
                    }
                    return new string(chars, 0, this.Length);
                }
            }

            public override string ToString()
            {
                return this.StringValue;
            }

            /// <summary>
            /// Equal text is left alone. Longer text gets a fresh slot through WriteString and
            /// leaves the old bytes untouched. Shorter or equal-length text overwrites in place and
            /// lowers the length, and this shows in every copy that shares the offset: if a copy
            /// still holds "ABCD" after this one is updated to "XY", it reads "XYCD".
            /// </summary>
            public unsafe void Update(string newValue)
            {
                if (newValue == null)
                {
                    newValue = "";
                }
                string current = this.StringValue;
                if (newValue == current)
                {
                    return;
                }
                if (newValue.Length > current.Length)
                {
                    this.WriteString(newValue);
                    return;
                }
                this._value = (uint)(this.StartIndex + (newValue.Length << 24));
                int index = this.StartIndex;
                for (int i = 0; i < newValue.Length; i++)
                {
                    CharBuffer[index] = (byte)newValue[i];
                    index++;
                }
            }

            /// <summary>
            /// bufferBaseSize starts at 786432 and the append position at 0, so the first string
            /// written lands at offset 0.
            /// </summary>
            static StaticString()
            {
                matchingEnabled = false;
                bufferBaseSize = 786432;
                s_NextBufferIndex = 0;
                scratchBuffer = new byte[69000];
                reservedCount = 0;
            }
        }
    }
}
