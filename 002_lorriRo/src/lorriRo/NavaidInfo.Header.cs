/*
 * Defines a compact, serializable summary of a navaid record, along with the full record's binary
 * writer and a search-result wrapper. The summary is used for text search, size estimates and
 * loading the full record. A header is built from a full NavaidInfo with Create, or read back with
 * Deserialize, whose read order mirrors Serialize field for field. Each header carries a
 * FilePosition integer that is written and read with it. DeserializeItem hands the header to
 * NavaidInfo.Deserialize to get the full item, and SearchResult does this at once through DataFile
 * when it is constructed.
 */
using System.Linq;
using System.IO;
using lorriRo.Data;

namespace lorriRo
{
    public partial class NavDB
    {
        public partial class NavaidInfo : IReferencePoint, IDataFileItem<NavaidInfo.Header, NavaidInfo>
        {
            #region Instance header - made so they can be stored within SectorTree
            /// <summary>
            /// A struct, so each assignment or return makes an independent copy; setting
            /// FilePosition on a copy does not change a header already stored elsewhere.
            /// </summary>
            public struct Header : IDataFileHeader<NavaidInfo.Header, NavaidInfo>, IHasBoundingRegion, IHasByteSize
            {

                #region Protected methods
                /// <summary>
                /// Returns the length of Name, not of FacilityId or LocationID.
                /// </summary>
                public int IdLength
                {
                    get { return Name.Length; }
                }
                #endregion
                public StaticString FacilityId;
                public StaticString Name;
                public StaticString City;
                public bool IsVor;
                /// <summary>
                /// LocationID is never written by Serialize; Create copies it from the source
                /// NavaidInfo, while Deserialize rebuilds it from Location.GetUniqueID().
                /// </summary>
                public StaticString LocationID;
                int filePositionValue;
                Coordinate loc;
                public Coordinate Location
                {
                    get { return loc; }
                    set { loc = value; }
                }

                public int FilePosition
                {
                    get { return filePositionValue; }
                    set { filePositionValue = value; }
                }

                /// <summary>
                /// Copies the searchable strings, the location and the VOR flag from a full record;
                /// FilePosition is not set here and keeps its default of 0.
                /// </summary>
                public static Header Create(NavaidInfo info)
                {
                    var hdr = new Header();
                    hdr.Name = StaticString.Create(info.Name);
                    hdr.City = StaticString.Create(info.City);
                    hdr.FacilityId = StaticString.Create(info.FacilityId);
                    hdr.Location = info.Location;
                    hdr.IsVor = info.IsVor;
                    hdr.LocationID = StaticString.Create(info.LocationID);
                    return hdr;
                }

                public override string ToString()
                {
                    return "Navaid " + (string)FacilityId + ":" + (string)Name + ", " + (string)City + ", " + Location + ", position: " + FilePosition + StringTable.Lookup(36248);
                }
 
                #region IHasBoundingRegion Members

                /// <summary>
                /// A navaid is a single point, so its bounding region is a zero-size rectangle with
                /// both corners at Location.
                /// </summary>
                GeoRectangle IHasBoundingRegion.GetBoundingRegion()
                {
                    return new GeoRectangle(Location, Location);
                }

                #endregion

                #region IDataFileHeader<Header,NavaidInfo> Members

                /// <summary>
                /// Navaid headers never match by numeric id, whatever idCode is passed, so lookups
                /// for them depend on IsTextMatch.
                /// </summary>
                bool IDataFileHeader<Header,NavaidInfo>.IsExactIdMatch(uint idCode)
                {
                    return false;
                }

                /// <summary>
                /// With idOnly, an equal FacilityId or LocationID counts as Exact, and so does a
                /// name match of at least Partial when the search text is longer than 3 bytes;
                /// anything else gives None. For example, a 5-byte text that partially matches Name
                /// returns Exact, while a 3-byte text that matches only Name returns None.
                /// </summary>
                public MatchType IsTextMatch(byte[] searchText, bool idOnly)
                {
                    MatchType mt = MatchType.None;
                    if (idOnly)
                    {
                        if (searchText == FacilityId || searchText == LocationID)
                        {
                            mt = MatchType.Exact;
                        }
                        if (searchText.Length > 3 && Utilities.MatchText(searchText, false, Name) >= MatchType.Partial)
                        {
                            mt = MatchType.Exact;
                        }
                        return mt;
                    }
                    // Without idOnly the name result is the starting value, then any FacilityId or
                    // City match replaces it with Partial, even when the name match was Exact.
                    mt = Utilities.MatchText(searchText, false, Name);
                    // This next check is to make sure that if somebody searches an airport identifier, they
                    // get listings that INCLUDE navaids in the same city.
                    if (Utilities.MatchText(searchText, false, FacilityId, City) != MatchType.None)
                    {
                        mt = MatchType.Partial;
                    }
                    return mt;
                }

                /// <summary>
                /// Writes FacilityId, Name, City, IsVor, Location and FilePosition in the exact
                /// order Deserialize reads them; reordering one side alone makes existing data read
                /// into the wrong fields.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    FacilityId.SerializeToBinary(writer);
                    Name.SerializeToBinary(writer);
                    City.SerializeToBinary(writer);
                    writer.Write(IsVor);
                    Location.SerializeBaseUnits(writer);
                    writer.Write(FilePosition);
                }

                public static Header Deserialize(BinaryReader reader)
                {
                    var hdr = new Header();
                    hdr.FacilityId = StaticString.DeserializeFromBinary(reader);
                    hdr.Name = StaticString.DeserializeFromBinary(reader);
                    hdr.City = StaticString.DeserializeFromBinary(reader);
                    hdr.IsVor = reader.ReadBoolean();
                    hdr.Location = Coordinate.FromDeserialization(reader);
                    // LocationID is derived rather than read from the stream, so it can only be
                    // computed after Location has been set on the line above.
                    hdr.LocationID = StaticString.Create(hdr.Location.GetUniqueID());
                    hdr.FilePosition = reader.ReadInt32();
                    return hdr;
                }

                #region IHasByteSize Members

                /// <summary>
                /// Estimates the header's size as a fixed 48 bytes plus every character beyond the
                /// first 4 in FacilityId, Name and City. For example, lengths 3, 5 and 11 give 48 +
                /// 0 + 1 + 7 = 56. LocationID is not counted.
                /// </summary>
                long IHasByteSize.GetByteSize()
                {
                    int length = 48;
                    if ((FacilityId).Length > 4) length += (FacilityId).Length - 4;
                    if ((Name).Length > 4) length += (Name).Length - 4;
                    if ((City).Length > 4) length += (City).Length - 4;
                    return length;
                }

                #endregion
                #region IDataFileHeader<Header,NavaidInfo> Members


                /// <summary>
                /// Passes this header to NavaidInfo.Deserialize, so the full item is read with the
                /// header's own fields at hand.
                /// </summary>
                NavaidInfo IDataFileHeader<Header, NavaidInfo>.DeserializeItem(BinaryReader reader)
                {
                    return NavaidInfo.Deserialize(this, reader);
                }

                #endregion
                #endregion
                /// <summary>
                /// Adapts the header's static Deserialize and instance Serialize to ISerializer;
                /// both calls pass straight through to the header.
                /// </summary>
                public class Serializer : ISerializer<NavaidInfo.Header>
                {
                    ushort formatVersion = 1;
                    BinaryReader streamReader;

                    public ushort SerializationFormat
                    {
                        get { return formatVersion; }
                        set { formatVersion = value; }
                    }

                    public System.IO.BinaryReader Reader
                    {
                        get { return streamReader; }
                        set { streamReader = value; }
                    }

                    public NavaidInfo.Header Deserialize(System.IO.BinaryReader reader)
                    {
                        return Header.Deserialize(reader);
                    }

                    public void Serialize(NavaidInfo.Header hdr, System.IO.BinaryWriter writer)
                    {
                        hdr.Serialize(writer);
                    }
                }

            }

            #endregion

            #region Public methods

            /// <summary>
            /// Writes the full record's detail fields in a fixed order that forms the record
            /// layout, starting with uniqueId and storing EffectiveDate as its Ticks count; any
            /// reader of this layout depends on that exact order.
            /// </summary>
            public void Serialize(System.IO.BinaryWriter writer)
            {
                writer.Write(uniqueId);
                writer.Write(TypeCodeStr);
                writer.Write(EffectiveDate.Ticks);
                writer.Write(State);
                writer.Write(ClassCode);
                writer.Write(Hours);
                writer.Write(Elevation);
                writer.Write(MagneticVariation);
                writer.Write(RadioCallName);
                writer.Write(SimulVoiceFeature);
                writer.Write(AutomaticVoiceId);
                writer.Write(MonitoringCategory);
                writer.Write(TACANChannel);
                writer.Write(Frequency);
                writer.Write(FanMarkerType);
                writer.Write(FanMarkerBearing);
                writer.Write(ProtectedFreqAltitude);
                writer.Write(ZmarkerAvail);
                writer.Write(WeatherPhoneNumber);
                writer.Write(FssIdent);
                writer.Write(FssName);
                writer.Write(FssHours);
            }

            #endregion

            #region SearchResult nested class
            /// <summary>
            /// Wraps a full NavaidInfo for geographic search results; every overridden member reads
            /// from Navaid, so Navaid must be set before any of them is used.
            /// </summary>
            public class SearchResult : NavDB.GeoSearchable
            {
                public override string ObjectName
                {
                    get { return Navaid.Name; }
                }

                public override bool ObjectCodeMatches(string code)
                {
                    return Navaid.FacilityId == code;
                }

                public override bool ObjectNameMatches(string name)
                {
                    return Navaid.Name == name;
                }

                public override string ObjectCity
                {
                    get { return Navaid.City; }
                }

                public override string ObjectState
                {
                    get { return Navaid.State; }
                }

                public override string ObjectType
                {
                    get { return Navaid.TypeCodeStr; }
                }

                public override string ObjectCode
                {
                    get { return Navaid.FacilityId; }
                }

                public override Coordinate ObjectLocation
                {
                    get { return Navaid.Location; }
                }

                /// <summary>
                /// Loads the full record at construction by calling DataFile.DeserializeItem once
                /// for the given header, so each result holds the complete NavaidInfo rather than
                /// just the header.
                /// </summary>
                public SearchResult(NavaidInfo.Header hdr, DistanceBearing distanceDirectionTo)
                {
                    Navaid = NavaidInfo.DataFile.DeserializeItem(hdr);
                    this.DistanceDirectionTo = distanceDirectionTo;
                }

                public static SearchResult Create(NavaidInfo.Header navaid, DistanceBearing distanceDirectionTo)
                {
                    return new SearchResult(navaid, distanceDirectionTo);
                }

                NavaidInfo navaidItem;
                public NavaidInfo Navaid
                {
                    get { return navaidItem; }
                    set { navaidItem = value; }
                }
            }
            #endregion
        }
    }
}
