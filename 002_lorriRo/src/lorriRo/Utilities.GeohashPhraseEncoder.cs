/*
 * Turns latitude/longitude into a geohash code and a word phrase, and back. Encode bisects the
 * longitude and latitude ranges in turn and writes one base-32 character per five bits into a
 * shared static buffer. It then records the cell corners and converts the code to a phrase,
 * cutting it into chunks sized by PhraseLengths and looking each chunk up in the
 * PhraseDictionaries entry for that position. Decode goes the other way: ConvertPhraseToCode maps
 * each word back through ReversePhraseDictionaries, and BuildInfoFromCode replays the bisection
 * with NarrowBounds to rebuild the cell.
 */
using System;
using System.Linq;
using System.Text;
using lorriRo.Data;

namespace lorriRo
{
	/// <summary>
	/// Summary description for Utilities.
	/// </summary>
	public static partial class Utilities
	{
        public partial class GeohashPhraseEncoder
        {
            /// <summary>
            /// One geohash cell: the code and phrase name it, the four corners bound it, and Center
            /// is their midpoint. The overrides present it as a NavDB.GeoSearchable whose location
            /// is the center.
            /// </summary>
            public class GeohashPhraseInfo : NavDB.GeoSearchable
            {
                public string GeohashCode;
                public string GeohashPhrase;
                public Coordinate TopLeft;
                public Coordinate TopRight;
                public Coordinate BottomLeft;
                public Coordinate BottomRight;
                public Coordinate Center;

                public override string ObjectCode { get { return GeohashCode; } }
                public override string ObjectName { get { return GeohashPhrase; } }
                public override string ObjectType { get { return TextTools.ResTxt(1548); } }
                /// <summary>
                /// Reports, as text, the distance between the two western corners, which share a
                /// longitude and so span the cell's north–south extent.
                /// </summary>
                public override string ObjectCity { get { return Geo.FindDistance(BottomLeft, TopLeft, false).ToString(); } }
                public override string ObjectState { get { return "square meters"; } }
                public override string ObjectCityState { get { return ObjectCity; } }
                public override Coordinate ObjectLocation { get { return Center; } }
                /// <summary>
                /// Both matchers use exact, case-sensitive string equality.
                /// </summary>
                public override bool ObjectCodeMatches(string name) { return name == GeohashCode; }
                public override bool ObjectNameMatches(string name) { return name == GeohashPhrase; }
            }

            /// <summary>
            /// Returns null when the phrase maps to no code. Otherwise the cell is rebuilt from the
            /// code, and the phrase is stored exactly as passed in, not upper-cased.
            /// </summary>
            public static GeohashPhraseInfo Decode(string geohashPhrase)
            {
                string geohashCode;
                geohashCode = ConvertPhraseToCode(geohashPhrase);
                if (string.IsNullOrEmpty(geohashCode)) return null;

                var result = BuildInfoFromCode(geohashCode);
                result.GeohashPhrase = geohashPhrase;
                return result;
            }

            private static string ConvertPhraseToCode(string geohashPhrase)
            {
                // Words are compared in upper case and split on single spaces; a null phrase
                // throws here.
                string[] words = geohashPhrase.ToUpper().Split(' ');
                // Sized by the number of phrase dictionaries; a phrase with more words than that
                // is not recognised.
                if (words.Length > PhraseLengths.Count) return null;
                // One slot per dictionary position; slots past the number of words stay null and
                // are skipped when joining.
                string[] mnemonics = new string[PhraseLengths.Count];
                for (int i = 0; i < words.Length; i++)
                {
                    string word = words[i];
                    string mnemonic;
                    // Word i is looked up only in dictionary i. Failing that, only the last word
                    // may be a single raw alphabet character, which is kept as is; anything else
                    // rejects the whole phrase with null.
                    if (ReversePhraseDictionaries[i].TryGetValue(word, out mnemonic)) mnemonics[i] = mnemonic;
                    else if (i >= (words.Length - 1) && word.Length == 1 && "0123456789BCDEFGHJKMNPQRSTUVWXYZ".Contains(word[0])) mnemonics[i] = word;
                    else return null;
                }

                StringBuilder reconstructedString = new StringBuilder(100);
                foreach (var mnemonic in mnemonics)
                {
                    // Joins the filled slots in order, so chunks "AB", "CD" and a raw "E" give
                    // "ABCDE".
                    if (string.IsNullOrEmpty(mnemonic)) continue;
                    reconstructedString.Append(mnemonic);
                }
                return reconstructedString.ToString();
            }

            private static string ConvertCodeToPhrase(string geohashCode)
            {
                StringBuilder geohashPhrase = new StringBuilder(100);

                // Index of the next unconsumed character of the code.
                int geohashReconstToCheckIndex = 0;
                for (int dictIndex = 0; dictIndex <= PhraseLengths.Count; dictIndex++)
                {
                    if (geohashReconstToCheckIndex >= geohashCode.Length)
                    {
                        break;
                    }
                    if (dictIndex > PhraseLengths.Count)
                    {
                        geohashPhrase.Append(' ');
                        geohashPhrase.Append(geohashCode.Substring(geohashReconstToCheckIndex));
                        break;
                    }

                    // Despite its name, this is a count of code characters, since it is used as a
                    // Substring length.
                    int bitLength = PhraseLengths[dictIndex];

                    // When fewer characters remain than this position's chunk length, the rest is
                    // appended raw after a space and the phrase ends; ConvertPhraseToCode reads
                    // such a tail back only when it is one character long.
                    if ((geohashReconstToCheckIndex + bitLength) > geohashCode.Length)
                    {
                        geohashPhrase.Append(' ');
                        geohashPhrase.Append(geohashCode.Substring(geohashReconstToCheckIndex));
                        break;
                    }

                    string stringMnemonic = geohashCode.Substring(geohashReconstToCheckIndex, bitLength);
                    string word = PhraseDictionaries[dictIndex][stringMnemonic];
                    // Spaces go between words, never before the first.
                    if (dictIndex > 0) geohashPhrase.Append(' ');
                    geohashPhrase.Append(word);
                    geohashReconstToCheckIndex += bitLength;
                }
                return geohashPhrase.ToString();
            }

            /// <summary>
            /// Halves a [min, max] interval. When the mask's bit is set in the character value, the
            /// upper half is kept by raising min to the midpoint; otherwise max is lowered. For
            /// example, {-180, 180} becomes {0, 180} or {-180, 0}.
            /// </summary>
            static void NarrowBounds(ref double[] minMaxPair, int bit, int mask)
            {
                if ((bit & mask) != 0)
                {
                    minMaxPair[0] = (minMaxPair[0] + minMaxPair[1]) / 2.0;
                    return;
                }
                minMaxPair[1] = (minMaxPair[0] + minMaxPair[1]) / 2.0;
            }

            private static GeohashPhraseInfo BuildInfoFromCode(string geohashCode)
            {
                // Bits alternate longitude first and carry on across character boundaries,
                // matching Encode's order.
                bool isEvenBit = true;
                double[] lat = { -90.0, 90.0 };
                double[] lon = { -180.0, 180.0 };

                for (int geohashCharIndex = 0; geohashCharIndex < geohashCode.Length; geohashCharIndex++)
                {
                    char geohashChar = geohashCode[geohashCharIndex];
                    // The lookup is case-sensitive. A character outside the alphabet gives -1,
                    // whose bits are all set, so every mask then keeps the upper half.
                    int lookup = "0123456789BCDEFGHJKMNPQRSTUVWXYZ".IndexOf(geohashChar);

                    // Each character holds five bits. For code "0" (value 0) every bit is clear,
                    // so longitude is halved three times to [-180, -135] and latitude twice to
                    // [-90, -45].
                    for (int i = 0; i < 5; i++)
                    {
                        int mask = base32Values[i];
                        if (isEvenBit)
                        {
                            NarrowBounds(ref lon, lookup, mask);
                        }
                        else
                        {
                            NarrowBounds(ref lat, lookup, mask);
                        }

                        isEvenBit = !isEvenBit;
                    }
                }

                var info = new GeohashPhraseInfo();
                info.BottomLeft = Coordinate.FromDegrees(lat[0], lon[0]);
                info.BottomRight = Coordinate.FromDegrees(lat[0], lon[1]);
                info.TopLeft = Coordinate.FromDegrees(lat[1], lon[0]);
                info.TopRight = Coordinate.FromDegrees(lat[1], lon[1]);
                // Averages the latitudes and longitudes of opposite corners, giving the midpoint
                // of the final intervals.
                info.Center = Coordinate.FromDegrees((info.TopLeft.Latitude.Degrees + info.BottomRight.Latitude.Degrees) / 2, (info.TopLeft.Longitude.Degrees + info.BottomRight.Longitude.Degrees) / 2);
                info.GeohashCode = geohashCode;

                return info;
            }

            public static GeohashPhraseInfo Encode(double latitude, double longitude, int precision)
            {
                bool isEvenBit = true; // True when bisecting the longitude
                int bit = 0; // character is built 5 bits at a time, and we index into 'base32Values' to get the offset to mask out

                GeohashPhraseInfo result = new GeohashPhraseInfo();

                // encodeBuffer is a static field shared by every call, so it must be emptied
                // before a new code is built.
                encodeBuffer.Length = 0;

                double[] lat = { -90.0, 90.0 }; // reset the minimum and maximum latitude,
                double[] lon = { -180.0, 180.0 }; // and the minimum and maximum longitude to the full possible range

                // Precision counts output characters and is held to 1 through 9, so 0 becomes 1
                // and 12 becomes 9.
                precision = MathUtil.Clamp(precision, 1, 9);

                // repeat until the string is the same length as the precision
                int i = 0;
                while (encodeBuffer.Length < precision)
                {
                    // bisect to find the character of the geohash
                    if (isEvenBit)
                    {
                        // longitude bisection
                        double mid = (lon[0] + lon[1]) / 2;
                        // Strictly greater: a value exactly on the midpoint goes to the lower
                        // half. For latitude 0, longitude 0 and precision 1, the five splits leave
                        // latitude -45..0 and longitude -45..0.
                        if (longitude > mid)
                        {
                            bit |= base32Values[i]; // mask out which bit is high
                            lon[0] = mid;
                        }
                        else lon[1] = mid;
                    }
                    else
                    {
                        // latitude bisection
                        double mid = (lat[0] + lat[1]) / 2;
                        if (latitude > mid)
                        {
                            bit |= base32Values[i]; // mask out which bit is high
                            lat[0] = mid;
                        }
                        else lat[1] = mid;
                    }

                    isEvenBit = !isEvenBit;

                    // Until the fifth bit (i reaching 4), move on to the next mask; after it, the
                    // accumulated value selects one alphabet character.
                    if (i < 4)
                    {
                        i++; // increment the bit by 1
                        continue;
                    }

                    // add the encoded character to the output StringBuilder
                    encodeBuffer.Append("0123456789BCDEFGHJKMNPQRSTUVWXYZ"[bit]);
                    i = 0; // reset the bit
                    bit = 0; // reset the character
                }

                // The loop stops right after a character is appended, so the corners are the
                // bounds left by the last full character.
                result.BottomLeft = Coordinate.FromDegrees(lat[0], lon[0]);
                result.BottomRight = Coordinate.FromDegrees(lat[0], lon[1]);
                result.TopLeft = Coordinate.FromDegrees(lat[1], lon[0]);
                result.TopRight = Coordinate.FromDegrees(lat[1], lon[1]);
                result.Center = Coordinate.FromDegrees((result.TopLeft.Latitude.Degrees + result.BottomRight.Latitude.Degrees) / 2, (result.TopLeft.Longitude.Degrees + result.BottomRight.Longitude.Degrees) / 2);
                result.GeohashCode = encodeBuffer.ToString();
                // The phrase is derived from the finished code, so its word count follows
                // PhraseLengths and the chosen precision.
                result.GeohashPhrase = ConvertCodeToPhrase(result.GeohashCode);

                return result;
            }
        }
    }
}
