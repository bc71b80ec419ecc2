/*
 * Packs up to five characters into one 32-bit value, six bits each, with the first character in
 * the lowest bits. Characters 32 through 93 map to codes 1 through 62 by subtracting 31; code 0
 * ends the string, so decoding stops at the first zero group. Equality and hashing use the whole
 * value, while decoding, Length and string matching look only at the low 30 bits.
 */
namespace lorriRo {
    public struct String5 {
        /// <summary>
        /// Encoded value 0 decodes to the empty string.
        /// </summary>
        public static String5 Empty = new String5(0);

        public uint EncodedValue;

        public String5 (string val) {
            EncodedValue = EncodeString(val);
        }

        public String5(uint encodedValue) {
            EncodedValue = encodedValue;
        }

        public string Value {
            get {
                return Decode(EncodedValue);
            }
        }

        public override string ToString () {
            return Value;
        }

        public override int GetHashCode()
        {
            return (int)EncodedValue;
        }

        public override bool Equals(object obj)
        {
			if (!(obj is String5))
				return false;

            return ((String5)obj).EncodedValue == EncodedValue;
        }

        public static implicit operator string (String5 str5) {
            return Decode(str5.EncodedValue);
        }

        public static implicit operator String5(string str) {
            return new String5(EncodeString(str));
        }

        /// <summary>
        /// Index 0 reads the lowest six bits; past the stored length the group is 0 and yields char
        /// 31.
        /// </summary>
        public char this[int index] {
            get {
                int shift = index * 6;
                return (char)((ushort)31 + ((EncodedValue >> shift) & 0b111111));
            }
        }

        /// <summary>
        /// Counts six-bit groups up to the highest nonzero one in the low 30 bits; for "AB" (2274)
        /// this gives 2.
        /// </summary>
        public int Length {
            get {
                int result = 0;
                uint temp = EncodedValue & 0b111111111111111111111111111111;
                while (temp != 0) {
                    result++;
                    temp >>= 6;
                }
                return result;
            }
        }

        /// <summary>
        /// A null argument is treated as empty and matches only a value whose low 30 bits are all
        /// zero.
        /// </summary>
        public bool Matches (string strVal) {
            if (strVal == null)
                strVal = "";                

            if (strVal.Length > 5)
                return false;

            int remaining = (int)EncodedValue & 0b111111111111111111111111111111;
            string strMatching = strVal;
            int i = 0;
            while (i < strMatching.Length) {
                char c = strMatching[i];
                int value = (ushort)((remaining & 0b111111) + (ushort)31);
                if (value != c)
                    return false;
                remaining >>= 6;
				i++;
            }
			// Bits left over mean the stored string is longer than strVal.
			return remaining == 0;
        }

        /// <summary>
        /// The length check rejects any array whose length differs from Length before bytes are
        /// compared with decoded characters.
        /// </summary>
        public bool Matches (byte[] strBytes) {
            if (strBytes.Length != Length)
                return false;

            int remaining = 0;
            int i = 0;
			while (i < strBytes.Length) {
                byte c = strBytes[i];

                byte value = (byte)((ushort)31 + ((EncodedValue >> remaining) & 0b111111));
                if (c != value)
                    return false;
                
                remaining += 6;
                i++;
            }

            return true;
        }

        /// <summary>
        /// Succeeds when each byte equals the decoded character at its position; isFullMatch is set
        /// only when the lengths are also equal. An empty array returns true.
        /// </summary>
        public bool PartiallyMatches(byte[] strBytes, out bool isFullMatch) {
            isFullMatch = false;

            int remaining = 0;
            int i = 0;
			while (i < strBytes.Length) {
                byte c = strBytes[i];

                uint value = EncodedValue >> remaining;
                if (c != (byte)((ushort)31 + (value & 0b111111)))
                    return false;

                remaining += 6;
                i++;
            }
            isFullMatch = strBytes.Length == Length;            
            return true;
        }

        /// <summary>
        /// Example "AB": 'A' (65) becomes 34 and 'B' (66) becomes 35; working from the last
        /// character, result is 35, then 35 &lt;&lt; 6 | 34 = 2274. Null encodes as 0 and longer
        /// strings are cut to five characters.
        /// </summary>
        public static uint EncodeString (string strVal) {
            if (strVal == null)
                return 0;

            if (strVal.Length > 5) {
                Log.WarnLimited("String is too long to encode: {0}: {1}", strVal.Length, strVal);
                strVal = strVal.Substring(0, 5);
            }

            string strLocal = (strVal);
            uint result = 0;
            int i = strLocal.Length - 1;
            bool dirty = false;
            while (i >= 0) {
                int c = strLocal[i];
                result <<= 6;
                // A character outside 32..93 leaves its slot as 0, and only the first such
                // character is logged.
                if (c >= 32 && c <= 93) {
                    uint local = (uint)(c - 31 & 0b111111);
                    result |= local;
                } else if (!dirty) {
                    dirty = true;
                    Log.WarnLimited("String {2} contains unencodable character '{1}' at {0}", i, c, strVal);
                }
                i--;
            }
            
            return result;
        }

        /// <summary>
        /// Reverses EncodeString: 2274 &amp; 63 = 34 gives 'A', then 2274 &gt;&gt; 6 = 35 gives
        /// 'B'. At most five groups fit in 30 bits, so temp is never overrun.
        /// </summary>
        public static string Decode (uint encodedValue) {
            char[] temp = new char[5];
            int i = 0;
            encodedValue &= 0b111111111111111111111111111111;

            while (encodedValue != 0) {
                char nextChar = (char)((encodedValue & 0b111111) + (ushort)31);
                temp[i] = nextChar;
                encodedValue >>= 6;
                i++;
            }

            return new string(temp, 0, i);
        }
    }
}
