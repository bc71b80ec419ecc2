/*
 * Reads, writes and searches center frequency records. CenterFreq stores its fields in a fixed
 * binary order. CenterFreqInfo.Header keeps a cached ID, location name, position and file offset.
 * It grades text queries against those fields, reports its serialized size and a point bounding
 * region, and hands item decoding to CenterFreqInfo.Deserialize. DataSerializer and
 * HeaderSerializer adapt the item and the header to ISerializer by calling their own Serialize and
 * Deserialize methods.
 */
using lorriRo.Data;
using System.IO;

namespace lorriRo
{
    partial class NavDB
    {
        /// <summary>
        /// Structure to store a simple communications frequency
        /// </summary>
        public class CenterFreq
        {
            public string Frequency = "";
            /// <summary>
            /// Serialize does not write AssociatedAirportCode and Deserialize does not read it, so
            /// it is empty after a round trip.
            /// </summary>
            public string AssociatedAirportCode = "";

            public string SpecialUseName = "";
            /// <summary>
            /// Each band flag is stored as its own boolean, so nothing in this class stops more
            /// than one from being set.
            /// </summary>
            public bool IsLow, IsHigh, IsUltraHigh;
            public bool IsMilitary;
            /// <summary>
            /// Reads fields in exactly the order Serialize writes them; changing either side alone
            /// breaks existing files.
            /// </summary>
            internal static CenterFreq Deserialize(BinaryReader reader) => new CenterFreq()
            {
                Frequency = reader.ReadString(),
                IsLow = reader.ReadBoolean(),
                IsHigh = reader.ReadBoolean(),
                IsUltraHigh = reader.ReadBoolean(),
                SpecialUseName = reader.ReadString(),
                IsMilitary = reader.ReadBoolean()
            };

            /// <summary>
            /// Writes six values: Frequency, IsLow, IsHigh, IsUltraHigh, SpecialUseName,
            /// IsMilitary. Deserialize above must read the same sequence.
            /// </summary>
            internal void Serialize(BinaryWriter writer)
            {
                writer.Write(Frequency);
                writer.Write(IsLow);
                writer.Write(IsHigh);
                writer.Write(IsUltraHigh);
                writer.Write(SpecialUseName);
                writer.Write(IsMilitary);
            }
        }

        public partial class CenterFreqInfo : IReferencePoint, IDataFileItem<CenterFreqInfo.Header, CenterFreqInfo>
        {
            public partial struct Header : IDataFileHeader<Header, CenterFreqInfo>
            {
                /// <summary>
                /// Grades searchText against the cached header fields. With idOnly, only an ID
                /// equality or a long-enough prefix of the location name counts, and either one
                /// gives Exact. Otherwise the grade comes from a name test and a combined
                /// ID-and-name test.
                /// </summary>
                public MatchType IsTextMatch(byte[] searchText, bool idOnly)
                {
                    var result = MatchType.None;

                    if (idOnly) // matching against only what was cached
                    {
                        if (searchText == CenterID || searchText == LocationID)
                            result = MatchType.Exact;

                        var textMatch = Utilities.MatchText(searchText, false, LocationName); // test the location name
                        // The length guard stops inputs of three bytes or fewer from matching a
                        // name prefix. For example, a four-byte input that begins the location
                        // name yields Exact.
                        if (searchText.Length > 3 && textMatch >= MatchType.Beginning)
                            result = MatchType.Exact;

                        return result;
                    }

                    var nameMatch = Utilities.MatchText(searchText, false, LocationName);
                    if (nameMatch != MatchType.None)
                        result = nameMatch;

                    // Any hit from this combined test sets Partial, which replaces the grade from
                    // the name-only test above.
                    var tm = Utilities.MatchText(searchText, false, CenterID, LocationName);

                    if (tm != MatchType.None)
                        result = MatchType.Partial;

                    return result;
                }

                /// <summary>
                /// Field layout is CenterID, LocationName, Location in base units, then
                /// FilePosition as an Int32. Deserialize below reads them back in that same order.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    CenterID.SerializeToBinary(writer);
                    LocationName.SerializeToBinary(writer);
                    Location.SerializeBaseUnits(writer);
                    writer.Write(FilePosition);
                }

                public static Header Deserialize(BinaryReader reader)
                {
                    var result = new Header();
                    result.CenterID = StaticString.DeserializeFromBinary(reader);
                    result.LocationName = StaticString.DeserializeFromBinary(reader);
                    result.Location = Coordinate.FromDeserialization(reader);
                    result.FilePosition = reader.ReadInt32();
                    return result;
                }

                long IHasByteSize.GetByteSize()
                {
                    // The size is 48 plus each string's length beyond four. For example, a
                    // CenterID of length 6 and a LocationName of length 10 give 48 + 2 + 6 = 56.
                    int size = 48;

                    if (CenterID.Length > 4)
                        size += CenterID.Length - 4;
                    if (LocationName.Length > 4)
                        size += LocationName.Length - 4;

                    return size;
                }

                GeoRectangle IHasBoundingRegion.GetBoundingRegion()
                {
                    // A single point gives a zero-area rectangle with both corners at Location.
                    return new GeoRectangle(Location, Location);
                }

                CenterFreqInfo IDataFileHeader<Header, CenterFreqInfo>.DeserializeItem(BinaryReader reader)
                {
                    return CenterFreqInfo.Deserialize(reader);
                }
            }

            /// <summary>
            /// Lets the data file handle items through ISerializer. Both methods pass straight to
            /// CenterFreqInfo's own Deserialize and Serialize, and SerializationFormat starts at 1.
            /// </summary>
            public class DataSerializer : ISerializer<CenterFreqInfo>
            {
                private ushort serializationFormat = 1;
                public ushort SerializationFormat { get => serializationFormat; set => serializationFormat = value; }

                private BinaryReader reader;
                public BinaryReader Reader { get => reader; set => reader = value; }

                public CenterFreqInfo Deserialize(BinaryReader reader)
                {
                    return CenterFreqInfo.Deserialize(reader);
                }

                public void Serialize(CenterFreqInfo c, BinaryWriter writer)
                {
                    c.Serialize(writer);
                }
            }

            /// <summary>
            /// Does the same for headers, delegating to Header.Serialize and Header.Deserialize.
            /// </summary>
            public class HeaderSerializer : ISerializer<Header>
            {
                private ushort serializationFormat = 1;
                public ushort SerializationFormat { get => serializationFormat; set => serializationFormat = value; }

                private BinaryReader reader;
                public BinaryReader Reader { get => reader; set => reader = value; }

                public Header Deserialize(BinaryReader reader)
                {
                    return Header.Deserialize(reader);
                }

                public void Serialize(Header hdr, BinaryWriter writer)
                {
                    hdr.Serialize(writer);
                }
            }
        }
    }
}
