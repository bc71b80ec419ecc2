/*
 * Models a navigation fix as a packed name plus a coordinate, kept in a data file whose headers
 * carry all the fix data, with the fix usage packed into the low bits of the latitude. The nested
 * serializer reads headers in bulk, a full FixInfo is rebuilt from its header alone, and text
 * searches match on the fix name. Search results wrap fixes for result lists, and the
 * GeoSearchable base sorts them by distance when one is set and by code otherwise.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using lorriRo.Data;

namespace lorriRo {
    public partial class NavDB {
        public class FixInfo : IReferencePoint, IDataFileItem<FixInfo.Header, FixInfo> {
            public String5 FixName;
            public Coordinate Location;

            public override string ToString() { return "Fix: [FixName="+(string)FixName+"]"; }

            public FixUsage Usage {
                get { return (FixUsage)(byte)(Location.Latitude.BaseUnits & 7); }
                // Shifting right and then left by 4 clears the low four bits before the value is
                // ORed in. Base units 0x1235 with usage 2 become 0x1230 and then 0x1232, which the
                // getter masks with 7 back to 2. Setting usage therefore moves the latitude by
                // fewer than 16 base units.
                set {
    				// remove old value
    				Location.Latitude.BaseUnits = Location.Latitude.BaseUnits >> 4 << 4;
    				// add new value
    				Location.Latitude.BaseUnits = Location.Latitude.BaseUnits | (byte)value;
                }
            }

            public FixInfo() { }

            public FixInfo(FixInfo.Header hdr) {
                FixName = hdr.FixName;
                Location = hdr.Location;
            }

            #region IReferencePoint Implementation
            string IReferencePoint.ID { get { return (string)FixName; } }
            Coordinate IReferencePoint.Location { get { return Location; } set { Location = value; } }
            #endregion

            #region File I/O Socket Support
            public static string DataFilePath = Constants.NavDBDir+"fix3.dat";
            public static DataFile<Header, FixInfo> DataFile;
            public static int DataFileFormatVersion = 100003;
            public static int TotalFixBytes = 0;

            /// <summary>
            /// Runs Initialize(false) on first use of the type, so the data file opens by itself
            /// only when Constants.AutoInitializeDataFiles is set.
            /// </summary>
            static FixInfo() {
                Initialize(false);
            }

            /// <summary>
            /// Builds the shared data file once, and later calls do nothing while DataFile is
            /// non-null. The forced flag bypasses only the auto-initialize setting. If an exception
            /// occurs, it is logged and DataFile stays null.
            /// </summary>
            public static void Initialize(bool forced) {
                try {
                    if(DataFile == null && (forced || Constants.AutoInitializeDataFiles)) {
                        DataFile = new DataFile<Header, FixInfo>(DataFilePath, new Header.Serializer(), null, DataFileFormatVersion, false);
                        DataFile.AllowFullTextMatch = false;
                    }
                } catch(Exception ex) { Log.Error("Error initializing FixInfo data file at {0}.  {1}", DataFilePath, ex); }
            }
            #endregion

            #region IDataFileItem Support
            /// <summary>
            /// hdrMatchResult is ignored. With idOnly set, only a full name match counts and it
            /// yields Exact; otherwise a partial name match yields Partial, never Exact.
            /// </summary>
            public MatchType IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult) {
                MatchType result = MatchType.None;

                // NOTE: FixInfo does NOT implement IDataFileRecord at this time

                if(idOnly) {
                    if(FixName.Matches(searchText)) result = MatchType.Exact;
                }
                else if(FixName.PartiallyMatches(searchText, out var baseNameDoesntMatch)) result = MatchType.Partial;

                return result;
            }

    		/// <summary>
    		/// Follows the same rules as the byte overload. Here idOnly compares the decoded name
    		/// as a plain string, and other searches use Utilities.MatchText with the name as the
    		/// only candidate, reporting any non-None result as Partial.
    		/// </summary>
    		public MatchType IsTextMatch(string searchText, bool idOnly, MatchType hdrMatchResult) {
                MatchType result = MatchType.None;

                // NOTE: FixInfo does NOT implement IDataFileRecord at this time

                if(idOnly) {
                    if(searchText == (string)FixName) result = MatchType.Exact;
                }
                else if(Utilities.MatchText(searchText, true, new string[] { (string)FixName }) != MatchType.None) result = MatchType.Partial;

                return result;
            }
            #endregion

            #region IDataFileItem Members
            Coordinate IDataFileItem<Header, FixInfo>.Location { get { return Location; } }
            Header IDataFileItem<Header, FixInfo>.CreateHeader() { return new Header(this); }

            /// <summary>
            /// The reader is unused, since everything a FixInfo holds comes from its header.
            /// </summary>
            public static FixInfo Deserialize(Header header, BinaryReader reader) {
                return new FixInfo(header);
            }

            /// <summary>
            /// Writes the encoded name and then the usage as one byte. The header's Serialize
            /// writes the name and the full coordinate instead.
            /// </summary>
            public void Serialize(BinaryWriter writer) {
                writer.Write(FixName.EncodedValue);
                writer.Write((byte)Usage);
            }
            #endregion

            public class SearchResult : GeoSearchable {
                private FixInfo mFix;
                /// <summary>
                /// A header-built result is deserialized through DataFile, so the data file must
                /// already be initialized.
                /// </summary>
                public static SearchResult Create(Header fix, DistanceBearing distanceDirectionTo) { return new SearchResult(fix, distanceDirectionTo); }

                public override string ObjectName { get { return mFix.FixName.Value; } }
                public override  bool ObjectNameMatches(string name) { return mFix.FixName.Matches(name); }
                public override string ObjectCity { get { return ""; } }
                public override string ObjectState { get { return ""; } }
                public override string ObjectType { get { return "Waypoint"; } }
                public override string ObjectCode { get { return mFix.FixName.Value; } }
                public override bool   ObjectCodeMatches(string code) { return mFix.FixName.Matches(code); }
                public override Coordinate ObjectLocation { get { return mFix.Location; } }

                public SearchResult(FixInfo fix, DistanceBearing distanceDirectionTo) { mFix = fix; this.DistanceDirectionTo = distanceDirectionTo; }
                public SearchResult(Header hdr, DistanceBearing distanceDirectionTo) { mFix = DataFile.DeserializeItem(hdr); this.DistanceDirectionTo = distanceDirectionTo; }
                public FixInfo Fix { get { return mFix; } set { mFix = value; } }
            }

            /// <summary>
            /// One fix per index entry, written as a 4-byte encoded name followed by the coordinate
            /// base units. Entries are read back singly through Deserialize or in bulk through
            /// Serializer.DeserializeAll.
            /// </summary>
            public struct Header : IDataFileHeader<Header, FixInfo>, IHasBoundingRegion, IHasByteSize {
                public static string    DBFilePath = "fix3.dat";
                public String5     FixName;
                private Coordinate  location;

                private static byte[] emptyBytes = new byte[0];
                private static uint cachedCode;
                private static Dictionary<int, StaticString> staticStrings = new Dictionary<int, StaticString>();

                public Coordinate Location { get { return location; } set { location = value; } }
                public NavDB.FixUsage Usage { get { return (NavDB.FixUsage)(byte)(location.Latitude.BaseUnits & 7); } }

                public int FilePosition { get { return 0; } set { } }
                public int IdLength { get { return 5; } }

                public Header(uint encodedFixName, Coordinate loc) {
                    FixName = new String5() { EncodedValue = encodedFixName };
                    location = loc;
                }
                public Header(FixInfo info) {
                    FixName = info.FixName;
                    location = info.Location;
                }

                /// <summary>
                /// Always false, so lookups by numeric id code never hit a fix header, and matching
                /// goes through IsTextMatch.
                /// </summary>
                bool IDataFileHeader<Header, FixInfo>.IsExactIdMatch(uint idCode) { return false; }
                public MatchType IsTextMatch(byte[] searchText, bool idOnly) {
                    // When PartiallyMatches succeeds, its out flag picks the result: true gives
                    // Exact and false gives Partial. idOnly has no effect here.
                    if(FixName.PartiallyMatches(searchText, out var baseNameDoesntMatch)) return baseNameDoesntMatch ? MatchType.Exact : MatchType.Partial;
                    return MatchType.None;
                }

                public override string ToString() { return "Fix:[FixName="+FixName.Value+",Loc="+Location+"]"; }

                public void Serialize(BinaryWriter writer) {
                    writer.Write(FixName.EncodedValue);
                    Location.SerializeBaseUnits(writer);
                }

                /// <summary>
                /// Reads the fields in the order Serialize writes them, which is the encoded name
                /// and then the coordinate.
                /// </summary>
                public static NavDB.FixInfo.Header Deserialize(BinaryReader reader) {
                    NavDB.FixInfo.Header result = new Header();
                    result.FixName.EncodedValue = reader.ReadUInt32();
                    result.Location = Coordinate.FromDeserialization(reader);
                    return result;
                }

                long IHasByteSize.GetByteSize() {
                    return 16;
                }

                /// <summary>
                /// A fix is a point, so its bounding region is a zero-size rectangle with both
                /// corners at the fix location.
                /// </summary>
                GeoRectangle IHasBoundingRegion.GetBoundingRegion() { return new GeoRectangle(Location, Location); }


                public NavDB.FixInfo DeserializeItem(BinaryReader reader) { return FixInfo.Deserialize(this, reader); }



                public class Serializer : ISerializer<Header>, ISerializerAll<Header> {
                    private ushort serializationFormat = 1;
                    public ushort SerializationFormat { get { return serializationFormat; } set { serializationFormat = value; } }

                    private BinaryReader reader;
                    public BinaryReader Reader { get { return reader; } set { reader = value; } }

                    public Serializer() { }

                    public Header Deserialize(BinaryReader reader) { return NavDB.FixInfo.Header.Deserialize(reader); }

                    public void Serialize(Header hdr, BinaryWriter writer) { hdr.Serialize(writer); }

                    /// <summary>
                    /// The record count comes from headers.Capacity, not from the stream, so the
                    /// caller must size the list's capacity to the number of records. Each record
                    /// takes 12 bytes: a 4-byte name, then 4-byte latitude and longitude base
                    /// units.
                    /// </summary>
                    public void DeserializeAll(BinaryReader reader, List<Header> headers) {
                        Coordinate coord = new Coordinate();
                        uint fixName;

                        int cnt = headers.Capacity;
                        for(int i = 0; i < cnt;i++) {
                            fixName = reader.ReadUInt32();		// no encoding required
                            coord.Latitude.BaseUnits = reader.ReadInt32();
                            coord.Longitude.BaseUnits = reader.ReadInt32();

                            headers.Add(new Header(fixName, coord));
                        }
                    }
                }
            }
        }

        #region GeoSearchable Supporting Types and Sorting Methods
        public abstract partial class GeoSearchable : IComparable, IComparable<GeoSearchable> {
            /// <summary>
            /// Defaults to DistanceBearing.Null, so results whose distance was never set sort by
            /// ObjectCode.
            /// </summary>
            public DistanceBearing DistanceDirectionTo = DistanceBearing.Null;

            public abstract string   ObjectCode  { get; }
            public abstract bool     ObjectCodeMatches(string name);
            public abstract string   ObjectName  { get; }
            public abstract bool     ObjectNameMatches(string name);
            public abstract string   ObjectType  { get; }	//eg airports, fixes, if changing make sure to understand implication
            public virtual  string   ObjectShortName { get { return ObjectCode; } }
            public abstract string   ObjectCity  { get; }
            /// <summary>
            /// For fixes and coordinate results, whose city and state are empty, this gives just ",
            /// ".
            /// </summary>
            public virtual  string   ObjectCityState { get { return ObjectCity + ", " + ObjectState; } }
            public abstract string   ObjectState { get; }
            public abstract Coordinate ObjectLocation { get; }

            public override string ToString() { return "GeoSearchable "+ObjectType+": "+ObjectCode+","+ObjectName+" "+ObjectLocation + ((DistanceDirectionTo.IsValid) ? " dist:"+DistanceDirectionTo.ToString() : "") + "]";  }

            // IComparable Members - allows usage of List.Sort.
            public int CompareTo(GeoSearchable otherSearchResult) {
                if(DistanceDirectionTo.IsValid) {
                    return DistanceDirectionTo.Distance._QuarterFeet.CompareTo(otherSearchResult.DistanceDirectionTo.Distance._QuarterFeet);
                }
                return ObjectCode.CompareTo(otherSearchResult.ObjectCode);
            }

            int IComparable.CompareTo(object obj) {
                // Any argument that is not a GeoSearchable, null included, throws
                // ArgumentException. Other arguments follow the same distance-then-code rule as
                // the typed overload.
                if(!(obj is GeoSearchable)) { throw new ArgumentException("Object compared to is null.");
                } else {
                    GeoSearchable searchable = (GeoSearchable)obj;
                    if(DistanceDirectionTo.IsValid) {
                        return DistanceDirectionTo.Distance._QuarterFeet.CompareTo(searchable.DistanceDirectionTo.Distance._QuarterFeet);
                    } else {
                        return ObjectCode.CompareTo(searchable.ObjectCode);
                    }
                }
            }

            // IComparer Implementation - allows usage of List.Sort
            public class DefaultComparer<T> : IComparer<T> where T : GeoSearchable {
                public static DefaultComparer<T> Instance = new DefaultComparer<T>();

                /// <summary>
                /// Gives the same ordering as CompareTo for sorting typed lists with an explicit
                /// comparer, and g1 alone decides whether distance or code is used.
                /// </summary>
                public int Compare(T g1, T g2) {
                    if(g1.DistanceDirectionTo.IsValid) {
                        return g1.DistanceDirectionTo.Distance._QuarterFeet.CompareTo(g2.DistanceDirectionTo.Distance._QuarterFeet);
                    } else {
                        return g1.ObjectCode.CompareTo(g2.ObjectCode);
                    }
                }
            }
        }
        #endregion
    }
}
