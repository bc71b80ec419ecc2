/*
 * Special-use airspace records are stored in a data file, each split into a header and a body. The
 * header holds the ID and file position as two Int32 values. The body holds the text fields and a
 * counted list of contacts. The static constructor sets the file path and format version, then
 * opens the shared DataFile once through Header.Serializer. DataFile turns a header into a full
 * record via DeserializeItem, which copies the ID from the header because the body does not store
 * it. Headers report a null location and region and never match text or IDs.
 */
using lorriRo.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    partial class NavDB
    {
        /// <summary>
        /// Structure to store special-use airspace information
        /// </summary>
        public class SuaInfo : IDataFileItem<SuaInfo.Header, SuaInfo>
        {
            /// <summary>
            /// This value is filled from the header on read, because Serialize leaves it out of the
            /// record body.
            /// </summary>
            public int ID;
            public string AirspaceType;
            public string Name;
            public string TimesOfUseText;
            public string AltitudeText;
            public string ExclusionText;
            public string Remarks;

            /// <summary>
            /// Stored as an Int32 count followed by five fields per contact.
            /// </summary>
            public List<SuaContact> Contacts = new List<SuaContact>();

            public override string ToString()
            {
                // For example, an ID of 42 gives "ID: 42.".
                return "ID: " + ID + ".";
            }

            #region Static File Management

            public static string DataFilePath;
            public static DataFile<Header, SuaInfo> DataFile;
            public static int DataFileFormatVersion;

            /// <summary>
            /// Runs once, before SuaInfo is first constructed or any static member is first used,
            /// so the data file opens at that point.
            /// </summary>
            static SuaInfo()
            {
                DataFilePath = Constants.NavDBDir + @"SuaData.dat";
                DataFileFormatVersion = 100003; 
                Initialize();
            }

            /// <summary>
            /// Returns at once when DataFile already exists, so repeat calls are harmless. It opens
            /// the file only when AutoInitializeDataFiles is set. A failure is logged and leaves
            /// DataFile null, so a later call tries again.
            /// </summary>
            public static void Initialize()
            {
                try
                {
                    if (DataFile != null)
                        return;

                    if (Constants.AutoInitializeDataFiles)
                        DataFile = new DataFile<SuaInfo.Header, SuaInfo>(DataFilePath, new Header.Serializer(), null, DataFileFormatVersion, true);
                }
                catch (Exception ex)
                {
                    Log.Error("DataFile Loading Error {0}: {1}", DataFilePath, ex);
                }
            }
            #endregion

            #region IDataFileItem Members

            #region IDataFileItem Members
            /// <summary>
            /// Returns the header's grade unchanged. Note that the header's own IsTextMatch always
            /// returns None.
            /// </summary>
            MatchType IDataFileItem<Header, SuaInfo>.IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult)
            {
                return hdrMatchResult;
            }

            /// <summary>
            /// Records carry no position, so Location is Coordinate.Null.
            /// </summary>
            Coordinate IDataFileItem<Header, SuaInfo>.Location
            { get { return Coordinate.Null; } }
            #endregion

            Header IDataFileItem<Header, SuaInfo>.CreateHeader() { return new Header(this); }

            /// <summary>
            /// Every string field, including each contact's strings, must be non-null, because
            /// BinaryWriter.Write(string) throws ArgumentNullException on null. The write order
            /// must match Deserialize.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(AirspaceType);
                writer.Write(Name);
                writer.Write(TimesOfUseText);
                writer.Write(AltitudeText);
                writer.Write(ExclusionText);
                writer.Write(Remarks);
                writer.Write(Contacts.Count);
                foreach (var c in Contacts)
                {
                    writer.Write(c.FacilityName);
                    writer.Write(c.Frequency);
                    writer.Write(c.ChartFlag);
                    writer.Write(c.Sector);
                    writer.Write(c.Altitude);
                }
            }

            /// <summary>
            /// Reads the body in the order Serialize writes it, taking ID from hdr because the body
            /// omits it.
            /// </summary>
            public static SuaInfo Deserialize(Header hdr, BinaryReader reader)
            {
                var result = new SuaInfo();
                int count, t = 0;
                result.ID = hdr.ID;
                result.AirspaceType = reader.ReadString();
                result.Name = reader.ReadString();
                result.TimesOfUseText = reader.ReadString();
                result.AltitudeText = reader.ReadString();
                result.ExclusionText = reader.ReadString();
                result.Remarks = reader.ReadString();
                count = reader.ReadInt32();
                // The list capacity is preset from the stored count. A count of 0 gives an empty
                // list, and a negative count makes the List constructor throw
                // ArgumentOutOfRangeException.
                result.Contacts = new List<SuaContact>(count);
                while (t < count)
                {
                    var c = new SuaContact();
                    c.FacilityName = reader.ReadString();
                    c.Frequency = reader.ReadString();
                    c.ChartFlag = reader.ReadBoolean();
                    c.Sector = reader.ReadString();
                    c.Altitude = reader.ReadString();
                    result.Contacts.Add(c);
                    ++t;
                }

                return result;
            }
            #endregion

            #region Nested Header Class

            /// <summary>
            /// A fixed-size index entry made of two Int32 values: ID and FilePosition.
            /// </summary>
            public struct Header : IDataFileHeader<Header, SuaInfo>, IHasBoundingRegion, IHasByteSize
            {
                public int ID;
                private int filePosition;

                public int FilePosition { get { return filePosition; } set { filePosition = value; } }

                /// <summary>
                /// The ID is a four-byte int.
                /// </summary>
                public int IdLength { get { return sizeof(int); } }

                public Header(SuaInfo info)
                {
                    this.ID = info.ID;
                    // The position stays 0 until it is set through FilePosition.
                    filePosition = 0;
                }

                public override string ToString()
                {
                    return "ID: " + ID + ".";
                }

                /// <summary>
                /// Writes exactly eight bytes, which matches GetByteSize.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    writer.Write(ID);
                    writer.Write(FilePosition);
                }

                public static Header Deserialize(BinaryReader reader)
                {
                    var result = new Header();
                    result.ID = reader.ReadInt32();
                    result.FilePosition = reader.ReadInt32();
                    return result;
                }

                #region IDataFileHeader<Header,SuaInfo> Members

                long IHasByteSize.GetByteSize()
                {
                    // 4 + 4 = 8 bytes, covering the two Int32 values that Serialize writes.
                    return (sizeof(int) + sizeof(int));
                }

                GeoRectangle IHasBoundingRegion.GetBoundingRegion()
                {
                    // Returns a null region because a header holds no coordinates.
                    return GeoRectangle.Null;
                }

                SuaInfo IDataFileHeader<Header, SuaInfo>.DeserializeItem(BinaryReader reader)
                {
                    return SuaInfo.Deserialize(this, reader);
                }

                /// <summary>
                /// Never reports an ID match, whatever idCode is.
                /// </summary>
                bool IDataFileHeader<Header, SuaInfo>.IsExactIdMatch(uint idCode)
                {
                    return false;
                }

                MatchType IDataFileHeader<Header, SuaInfo>.IsTextMatch(byte[] searchText, bool idOnly)
                {
                    return MatchType.None;
                }

                Coordinate IDataFileHeader<Header, SuaInfo>.Location
                { get { return Coordinate.Null; } }
                #endregion

                /// <summary>
                /// Initialize passes this serializer to DataFile. SerializationFormat starts at 1,
                /// and both methods delegate to Header's own Serialize and Deserialize.
                /// </summary>
                public class Serializer : ISerializer<Header>
                {
                    private ushort serializationFormat = 1;
                    public ushort SerializationFormat { get => serializationFormat; set => serializationFormat = value; }

                    private BinaryReader reader;
                    public BinaryReader Reader { get => reader; set => reader = value; }

                    #region ISerializer Member

                    public Header Deserialize(BinaryReader reader)
                    {
                        return Header.Deserialize(reader);
                    }

                    public void Serialize(Header hdr, BinaryWriter writer)
                    {
                        hdr.Serialize(writer);
                    }
                    #endregion
                }
            }
            #endregion
        }
        /// <summary>
        /// Structure to store SUA controlling agency contact information.
        /// </summary>
        public class SuaContact
        {
            /// <summary>
            /// On disk these fields appear in the order FacilityName, Frequency, ChartFlag, Sector,
            /// Altitude, and each string must be non-null when written.
            /// </summary>
            public string FacilityName;
            public string Frequency;
            public bool ChartFlag;
            public string Sector;
            public string Altitude;
        }
    }
}
