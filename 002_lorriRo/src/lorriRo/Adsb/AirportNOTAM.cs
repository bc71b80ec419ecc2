using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;
using static lorriRo.NavDB;

namespace lorriRo.Adsb
{
    /// <summary>
    /// Definitions for an Airport NOTAM.
    /// Physical store is outside of Sqlite. DataFile format is used to allow quick HDD access for this infreqently needed "big" blob of data
    /// </summary>
    public class AirportNOTAM
    {
        /// <summary>
        /// If this file format ever changed, bump the version number and add a loader
        /// </summary>
        public static int DataFileFormatVersion = 200000;

        /// <summary>
        /// Stays null while the file is missing, so each read of AirportNotamData checks the disk
        /// again until the file appears.
        /// </summary>
        private static DataFile<AptNotamHeader, AptNotamList> s_AirportNotamData;

        /// <summary>
        /// A read-only, thread-safe lazy loaded singleton
        /// </summary>
        public static DataFile<AptNotamHeader, AptNotamList> AirportNotamData
		{
			get
			{
				// Double-checked load: the outer test skips the lock once loaded, and the inner
				// test stops two threads that both passed it from each building a DataFile.
				if (s_AirportNotamData == null && File.Exists(DatabaseFilepath))
				{
					lock (s_LockObj)
						if (s_AirportNotamData == null && File.Exists(DatabaseFilepath))
						{
							// Headers key on four-character IDs, matching IdLength and the packed
							// BinNavID.
							s_AirportNotamData = new DataFile<AptNotamHeader, AptNotamList>(DatabaseFilepath, new AptNotamHeader.Serializer(), null, DataFileFormatVersion, false) { Uses4CharacterID = true, };
							// Records the file time only when the data is first loaded, so
							// DatabaseAge reflects the file that was actually opened.
							RefreshDatabaseTimeStamp();
						}
				}

				return s_AirportNotamData;
			}
		}
		/// <summary> Sync object for unstable var AirportNotamData</summary>
		private static object s_LockObj = new object();

		public static readonly string DatabaseFilepath = Constants.DataDir + "Notams/AptNotams.dat";



		/// <summary> Last write time of the database file (UTC)</summary>
		public static DateTime? DatabaseTimeStampUtc;

		/// <summary>
		/// Check the date of the data file to see when it was last modified. (Note: UTC)
		/// </summary>
		public static void RefreshDatabaseTimeStamp()
		{
			try
			{
				DateTime fileDateTime = File.GetLastWriteTime(AirportNOTAM.DatabaseFilepath);
				// Shifts the local write time by the current UTC offset, so the stored value is
				// UTC.
				fileDateTime += (Time.UtcNow - Time.Now);
				DatabaseTimeStampUtc = fileDateTime;
			}
			catch (Exception ex)
			{
				Log.Warn("RefreshTimestampUTC: Could not update database timestamp:\n\nfile={0}\n\nex={1}", DatabaseFilepath, ex);
			}
		}

		public static TimeSpan DatabaseAge
		{
			get
			{
				// With no timestamp recorded, the age reads as zero rather than as very old.
				if (DatabaseTimeStampUtc.HasValue)
					return Time.UtcNow - DatabaseTimeStampUtc.Value;
				return default(TimeSpan);
			}
		}

		/// <summary>
		/// Fixed 8-byte index entry: the packed airport ID followed by the offset of its NOTAM
		/// list.
		/// </summary>
		public struct AptNotamHeader : IHasBoundingRegion, IHasByteSize, IDataFileHeader<AptNotamHeader, AptNotamList>
        {
            //!NOTE This value is used to save on database storage space. It is based on converting 4 ascii prettyID numeric values into a 32 bit unsigned int

            // To convert it back use ConvertUint32ToString

            /// <summary>Airport PrettyID converted MyByte4 to uint32 Binary code</summary>
            internal uint BinNavID;

            /// <summary>Where in the file to seek to get the NOTAM list</summary>
            private int m_FilePosition;

            public int FilePosition { get { return m_FilePosition; } set { m_FilePosition = value; } }

            #region Methods

            public string AirportID { get { return StaticString.ConvertUint32ToString(BinNavID); } }
            public int IdLength { get { return 4;} }

            public override string ToString()
            {
                return "[" + this.AirportID + "Position=" + FilePosition + "]";
            }

            bool IDataFileHeader<AptNotamHeader, AptNotamList>.IsExactIdMatch(uint idCode)
            {
                return idCode == BinNavID;
            }

            #endregion

            #region Serialization

            /// <summary>
            /// Serialize a header
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                // Field order here must match Deserialize, uint then int, 8 bytes in all as
                // GetByteSize reports.
                writer.Write(this.BinNavID);
                writer.Write(this.FilePosition);
            }

            /// <summary>
            /// Deserialize a header
            /// </summary>
            public static AptNotamHeader Deserialize(BinaryReader reader)
            {
                AptNotamHeader o = new AptNotamHeader();
                o.BinNavID = reader.ReadUInt32();
                o.FilePosition = reader.ReadInt32();
                return o;
            }

            public class Serializer : ISerializer<AptNotamHeader>
            {
                private ushort _SerializationFormat = 1;

                public ushort SerializationFormat
                {
                    get { return _SerializationFormat; }
                    set { _SerializationFormat = value; }
                }

                private BinaryReader _Reader;
                public BinaryReader Reader
                {
                    get { return _Reader; }
                    set { _Reader = value; }
                }

				public AptNotamHeader Deserialize(BinaryReader reader)
                {
                    return AptNotamHeader.Deserialize(reader);
                }
				public void Serialize(AptNotamHeader fbo, BinaryWriter writer)
                {
                    fbo.Serialize(writer);
                }
            }
            #endregion

            /// <summary>
            /// Packs the search text the same way as the stored ID, so one integer compare decides
            /// an exact match; there is no partial match.
            /// </summary>
            public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly)
            {
                uint searchBinID = StaticString.ConvertBytes4ToUint32(searchText);
                if (searchBinID == BinNavID)
                    return ResultMatchType.Exact;
                return ResultMatchType.None;
            }
            ResultMatchType IDataFileHeader<AptNotamHeader, AptNotamList>.IsTextMatch(byte[] searchText, bool idOnly)
            {
                uint searchBinID = StaticString.ConvertBytes4ToUint32(searchText);
                if (searchBinID == BinNavID)
                    return ResultMatchType.Exact;
                return ResultMatchType.None;
            }

            /// <summary>
            /// NOTAM entries carry no position, so spatial lookups get the null coordinate and
            /// region.
            /// </summary>
            Coordinate IDataFileHeader<AptNotamHeader, AptNotamList>.Location
            {
                get { return Coordinate.Null; }
            }

            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                return GeoRectangle.Null;
            }

            long IHasByteSize.GetByteSize()
            {
                // Must equal the bytes written by Serialize: 4 for BinNavID plus 4 for
                // FilePosition.
                return 2 * 4; //4 bytes each for public uint BinNavID; & private int m_FilePosition;
            }

            public AptNotamList DeserializeItem(BinaryReader reader)
            {
				// The airport ID comes from the header, because the list body in the file does not
				// store it.
				return AirportNOTAM.AptNotamList.Deserialize(this.AirportID, reader);
            }
        }

        public class AptNotamList : IDataFileItem<AptNotamHeader, AptNotamList>
        {
            #region Fields

            public string AirportID;
            public List<AptNotam> Notams = new List<AptNotam>();

            #endregion

            #region Methods

            public AptNotamHeader CreateHeader()
            {
                // FilePosition is left at zero here; the header carries only the packed airport
                // ID.
                return new AptNotamHeader { BinNavID = StaticString.ConvertString4ToUint32(this.AirportID) };
            }

            /// <summary>
            /// Item-level search never matches, so lookups rely on the header ID alone.
            /// </summary>
            public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                // Don't get detailed NAV info
                return ResultMatchType.None;
            }

            /// <summary>
            /// Serialize the NOTAM list
            /// </summary>
            void IDataFileItem<AptNotamHeader, AptNotamList>.Serialize(BinaryWriter writer)
            {
                // Writes the count first, which Deserialize reads back to size the list and drive
                // its loop.
                writer.Write(Notams.Count);
                foreach (AirportNOTAM.AptNotam notam in Notams)
                    notam.BinSerialize(writer);
            }
            /// <summary>
            /// Deserialize the NOTAM list
            /// </summary>
            public static AptNotamList Deserialize(string airportID, BinaryReader reader)
            {
                AptNotamList notamList = new AptNotamList();
                notamList.AirportID = airportID;

                // The list is presized from this count; a corrupt count can fail the allocation or
                // make reads run past the list.
                int numNotams = reader.ReadInt32();
                notamList.Notams = new List<AptNotam>(numNotams);
                for (int i = 0; i < numNotams; i++)
                {
                    AptNotam a = new AptNotam();
                    a.BinDeserialize(reader);
                    notamList.Notams.Add(a);
                }
                return notamList;
            }

            Coordinate IDataFileItem<AptNotamHeader, AptNotamList>.Location
            {
                get { return Coordinate.Null; }
            }
            #endregion

        }

        /// <summary>
        /// Only NotamID, the two dates and NotamText are stored; airportCode is not written and
        /// stays null after reading.
        /// </summary>
        public class AptNotam : Utilities.IBinSerializable
		{
			/// <summary>The unique ID used by Faa-Digital-Notam-Service. ICAO ID is airportCode</summary>
			public string airportCode;

			/// <summary> ex: 2016-10-31T02:00:00.0000000Z </summary>
			public DateTime CreatedDate;
			public DateTime UpdateDate;

			/// <summary> The unique ID used by Faa-Digital-Notam-Service. ex: "1/1681"</summary>
			public string NotamID;
			public string NotamText;

			public override string ToString()
			{
				return "[" + this.NotamID + "]";
			}

			public void BinSerialize(BinaryWriter writer)
			{
				// BinaryWriter length-prefixes strings, and writing a null NotamID or NotamText
				// throws.
				writer.Write(this.NotamID);
				// Dates are stored as raw ticks, so DateTime.Kind is lost and comes back
				// Unspecified.
				writer.Write(this.CreatedDate.Ticks);
				writer.Write(this.UpdateDate.Ticks);
				writer.Write(this.NotamText);
			}
			public void BinDeserialize(BinaryReader reader)
			{
				this.NotamID = reader.ReadString();
				this.CreatedDate = new DateTime(reader.ReadInt64());
				this.UpdateDate = new DateTime(reader.ReadInt64());
				this.NotamText = reader.ReadString();
			}

		}
    }
}
