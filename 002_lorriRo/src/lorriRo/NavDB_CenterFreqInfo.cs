/*
 * Holds one center-frequency record and ties it to a shared binary data file. The record carries a
 * center ID, location names, a coordinate, a facility type and a list of CenterFreq entries. The
 * nested Header is the compact index entry that CreateHeader builds from a record, with its text
 * stored as StaticString values. SearchResult takes such a header plus a distance and bearing,
 * loads the full record through the static DataFile, and answers the GeoSearchable queries from
 * that record. Serialize and Deserialize use the same field order, so a change to one needs the
 * same change to the other. DataFile is opened by the static constructor only when
 * auto-initialization is on; otherwise Initialize(true) must run before any SearchResult is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace lorriRo
{
    public partial class NavDB
    {
        public partial class CenterFreqInfo : NavDB.IReferencePoint, lorriRo.Data.IDataFileItem<CenterFreqInfo.Header, NavDB.CenterFreqInfo>, IHasBoundingRegion, IHasByteSize
        {
            public class SearchResult : GeoSearchable
            {
                private NavDB.CenterFreqInfo centerFreqInfo;

                /// <summary>
                /// Forwards to the constructor, so it loads the record from the data file in the
                /// same way.
                /// </summary>
                public static SearchResult Create(CenterFreqInfo.Header centerFreq, DistanceBearing distanceDirectionTo)
                {
                    return new NavDB.CenterFreqInfo.SearchResult(centerFreq, distanceDirectionTo);
                }

                public override string ObjectName
                {
                    get
                    {
                        return this.centerFreqInfo.LocationName;
                    }
                }

                /// <summary>
                /// Plain string equality against CenterID, so the match is exact and
                /// case-sensitive: "abc" does not match "ABC".
                /// </summary>
                public override bool ObjectCodeMatches(string code)
                {
                    return this.centerFreqInfo.CenterID == code;
                }

                public override bool ObjectNameMatches(string name)
                {
                    return this.centerFreqInfo.LocationName == name;
                }

                /// <summary>
                /// These records carry no city, state or type, so the three properties below report
                /// empty strings rather than null.
                /// </summary>
                public override string ObjectCity
                {
                    get
                    {
                        return "";
                    }
                }

                public override string ObjectState
                {
                    get
                    {
                        return "";
                    }
                }

                public override string ObjectType
                {
                    get
                    {
                        return "";
                    }
                }

                public override string ObjectCode
                {
                    get
                    {
                        return this.centerFreqInfo.CenterID;
                    }
                }

                public override Coordinate ObjectLocation
                {
                    get
                    {
                        return this.centerFreqInfo.Location;
                    }
                }

                public SearchResult(CenterFreqInfo.Header hdr, DistanceBearing distanceDirectionTo)
                {
                    // Reads the full record from the static DataFile at once and keeps only that
                    // record, not the header. If Initialize never opened DataFile, it is still
                    // null here and this line throws NullReferenceException.
                    this.centerFreqInfo = NavDB.CenterFreqInfo.DataFile.DeserializeItem(hdr);
                    base.DistanceDirectionTo = distanceDirectionTo;
                }

                /// <summary>
                /// ObjectName, ObjectCode and ObjectLocation all read from this record, so
                /// replacing it changes what they report.
                /// </summary>
                public NavDB.CenterFreqInfo CenterFreq
                {
                    get
                    {
                        return this.centerFreqInfo;
                    }

                    set
                    {
                        this.centerFreqInfo = value;
                    }
                }
            }

            public partial struct Header : lorriRo.Data.IDataFileHeader<CenterFreqInfo.Header, NavDB.CenterFreqInfo>, IHasBoundingRegion, IHasByteSize
            {
                /// <summary>
                /// These three fields refer to text in the shared StaticString byte buffer rather
                /// than holding .NET strings, which keeps each header small.
                /// </summary>
                public NavDB.StaticString CenterID;
                public NavDB.StaticString LocationName;
                public NavDB.StaticString LocationID;
                private Coordinate location;
                private int filePosition;

                /// <summary>
                /// This is the length of the combined LocationID, not of CenterID: for CenterID
                /// "ABC" and LocationName "NORTH" it is 8.
                /// </summary>
                public int IdLength
                {
                    get
                    {
                        return this.LocationID.Length;
                    }
                }

                public Coordinate Location
                {
                    get
                    {
                        return this.location;
                    }

                    set
                    {
                        this.location = value;
                    }
                }

                public int FilePosition
                {
                    get
                    {
                        return this.filePosition;
                    }

                    set
                    {
                        this.filePosition = value;
                    }
                }

                /// <summary>
                /// The header starts from default, and Create does not set FilePosition, so it
                /// stays 0 until something assigns it.
                /// </summary>
                public static NavDB.CenterFreqInfo.Header Create(NavDB.CenterFreqInfo info)
                {
                    NavDB.CenterFreqInfo.Header result = default(NavDB.CenterFreqInfo.Header);
                    result.CenterID = NavDB.StaticString.Create(info.CenterID);
                    result.LocationName = NavDB.StaticString.Create(info.LocationName);
                    result.Location = info.Location;
                    // LocationID is the plain concatenation of the two strings: "ABC" with "NORTH"
                    // gives "ABCNORTH".
                    result.LocationID = NavDB.StaticString.Create(info.CenterID + info.LocationName);
                    return result;
                }

                public override string ToString()
                {
                    return string.Concat(new object[]
                    {
                        "CenterFreqInfo(CenterID = \"",
                        this.CenterID,
                        "\", LocationName = \"",
                        this.LocationName,
                        "\", Location = ",
                        this.Location,
                        ", FilePosition = ",
                        this.FilePosition,
                        ")"
                    });
                }

                /// <summary>
                /// Returns false for every idCode, so lookups by a packed numeric ID never report
                /// an exact match for this record type.
                /// </summary>
                bool lorriRo.Data.IDataFileHeader<CenterFreqInfo.Header, NavDB.CenterFreqInfo>.IsExactIdMatch(uint idCode)
                {
                    return false;
                }
            }

            /// <summary>
            /// Every string field starts as "" because BinaryWriter.Write(string) throws
            /// ArgumentNullException on null. Serialize therefore needs all five fields to stay
            /// non-null.
            /// </summary>
            public string CenterID = "";
            public string LocationName = "";
            public string CenterName = "";
            public string AltLocationName = "";
            public string FacilityType = "";
            public List<NavDB.CenterFreq> Frequencies = new List<NavDB.CenterFreq>();
            /// <summary>
            /// The static constructor sets DataFilePath and DataFileFormatVersion before Initialize
            /// reads them. DataFile stays null until Initialize succeeds.
            /// </summary>
            public static string DataFilePath;
            public static lorriRo.Data.DataFile<CenterFreqInfo.Header, NavDB.CenterFreqInfo> DataFile;
            public static int DataFileFormatVersion;
            private Coordinate location;

            public Coordinate Location
            {
                get
                {
                    return this.location;
                }

                set
                {
                    this.location = value;
                }
            }

            string NavDB.IReferencePoint.ID
            {
                get
                {
                    return this.CenterID;
                }
            }

            Coordinate NavDB.IReferencePoint.Location
            {
                get
                {
                    return this.Location;
                }

                set
                {
                    this.Location = value;
                }
            }

            static CenterFreqInfo()
            {
                // The path and the version must be assigned first, because Initialize passes both
                // to the DataFile constructor. Initialize(false) opens the file only when
                // Constants.AutoInitializeDataFiles is true.
                NavDB.CenterFreqInfo.DataFilePath = Constants.NavDBDir + "/CenterFreqDB_2.dat";
                NavDB.CenterFreqInfo.DataFileFormatVersion = 100005;
                NavDB.CenterFreqInfo.Initialize(false);
            }

            /// <summary>
            /// Does nothing once DataFile exists, so repeated calls are harmless, and forced=true
            /// opens the file even when auto-initialization is off. Any exception while opening is
            /// logged with the path and not rethrown. DataFile then stays null, and SearchResult
            /// construction will throw.
            /// </summary>
            public static void Initialize(bool forced)
            {
                try
                {
                    if (NavDB.CenterFreqInfo.DataFile == null && (forced || Constants.AutoInitializeDataFiles))
                    {
                        NavDB.CenterFreqInfo.DataFile = new lorriRo.Data.DataFile<CenterFreqInfo.Header, NavDB.CenterFreqInfo>(NavDB.CenterFreqInfo.DataFilePath, new NavDB.CenterFreqInfo.HeaderSerializer(), null, NavDB.CenterFreqInfo.DataFileFormatVersion, false);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(StringTable.Lookup(1253), new object[]
                    {
                        NavDB.CenterFreqInfo.DataFilePath,
                        e
                    });
                }
            }

            /// <summary>
            /// Adds no matching of its own: whatever the header-level match produced becomes the
            /// final result.
            /// </summary>
            lorriRo.Data.MatchType lorriRo.Data.IDataFileItem<CenterFreqInfo.Header, NavDB.CenterFreqInfo>.IsTextMatch(byte[] searchText, bool idOnly, lorriRo.Data.MatchType hdrMatchResult)
            {
                return hdrMatchResult;
            }

            Coordinate lorriRo.Data.IDataFileItem<CenterFreqInfo.Header, NavDB.CenterFreqInfo>.Location
            {
                get
                {
                    return this.Location;
                }
            }

            NavDB.CenterFreqInfo.Header lorriRo.Data.IDataFileItem<CenterFreqInfo.Header, NavDB.CenterFreqInfo>.CreateHeader()
            {
                return NavDB.CenterFreqInfo.Header.Create(this);
            }

            /// <summary>
            /// Reads the fields in exactly the order Serialize writes them, with Location between
            /// LocationName and CenterName. A wrong order shifts every later field.
            /// </summary>
            public static NavDB.CenterFreqInfo Deserialize(BinaryReader reader)
            {
                NavDB.CenterFreqInfo result = new NavDB.CenterFreqInfo();
                result.CenterID = reader.ReadString();
                result.LocationName = reader.ReadString();
                result.Location = Coordinate.FromDeserialization(reader);
                result.CenterName = reader.ReadString();
                result.AltLocationName = reader.ReadString();
                result.FacilityType = reader.ReadString();
                int count = reader.ReadInt32();
                // The count read from the file becomes the list capacity, so a negative value
                // makes the List constructor throw ArgumentOutOfRangeException.
                result.Frequencies = new List<NavDB.CenterFreq>(count);
                for (int i = 0; i < count; i++)
                {
                    result.Frequencies.Add(NavDB.CenterFreq.Deserialize(reader));
                }
                return result;
            }

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(this.CenterID);
                writer.Write(this.LocationName);
                Coordinate location = this.Location;
                // The location is written in base units and read back by
                // Coordinate.FromDeserialization, so the two calls must stay paired.
                location.SerializeBaseUnits(writer);
                writer.Write(this.CenterName);
                writer.Write(this.AltLocationName);
                writer.Write(this.FacilityType);
                // The count goes before the entries so that Deserialize knows how many CenterFreq
                // items follow; an empty list writes just 0.
                writer.Write(this.Frequencies.Count);
                // This loop walks Frequencies like a foreach. Changing the list while it is being
                // written makes MoveNext throw InvalidOperationException.
                List<NavDB.CenterFreq>.Enumerator enumerator = this.Frequencies.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        enumerator.Current.Serialize(writer);
                    }
                }
                finally
                {
                    enumerator.Dispose();
                }
            }

            public GeoRectangle GetBoundingRegion()
            {
                throw new NotSupportedException();
            }

            public long GetByteSize()
            {
                throw new NotSupportedException();
            }
        }
    }
}
