using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;

namespace lorriRo
{
	/// <summary>
	/// The airport database: a DataFile of Header (searchable, kept in memory) and Details (read
	/// from the file on demand), the ICAO code table stored in the file's custom section, and the
	/// airport enums.
	/// </summary>
	public partial class Airport
	{
		#region Enums
		public enum Surface_Type : byte
		{
			Unknown,
			Asphalt,
			Concrete,
			Brick,
			Macadam,
			Tar,
			Treated,
			Turf,
			Dirt,
			Gravel,
			Clay,
			Sand,
			Snow,
			Ice,
			Water,
			LandingMats,
			SoftNonPerm,
			CompositeMoreThan50PercentPerm,
			CompositeLessThan50PercentPerm,
			OTHER
		}

		public enum Surface_Class : byte
		{
			_Uknown,
			Hard,
			Soft,
			Water,
			Frozen
		}

		public enum Surface_Condition : byte
		{
			Unknown,
			Excellent,
			Good,
			Fair,
			Poor,
			Failed
		}

		public enum Surface_Treatment : byte
		{
			None,
			Grooved,
			PorousFrictionCourse,
			AggregateSealCoat,
			RubberizedSealCoat,
			WireComb
		}

		public enum ILS_Type : byte
		{
			None,
			ILS,
			ILS_DME,
			LOCALIZER,
			LOC_DME,
			LOC_GS,
			LDA,
			LDA_DME,
			SDF,
			SDF_DME,
			MLS,
			ISMLS
		}

		public enum Light_Intensity : byte
		{
			NONE,
			LOW,
			MED,
			HIGH,
			NSTD
		}

		public enum OwnershipType : byte
		{
			Unknown,
			PubliclyOwned,
			PrivatelyOwned,
			MilitaryOwned
		}

		public enum Fuel_Info : byte
		{
			NoFuel,
			HasFuel_TypeUnknown,
			HasFuel_TypeKnown
		}
		#endregion

		#region Data file
		public static string DataFilePath = Constants.NavDBDir + "airport.dat";
		public static int DataFileFormatVersion = 100001;
		public static DataFile<Header, Details> DataFile;

		/// <summary>
		/// ICAO codes of airports whose ICAO code is not their own code (e.g. "KSEA" for "SEA").
		/// </summary>
		public static Dictionary<string, Header> ICAO_Codes = new Dictionary<string, Header>();

		/// <summary>
		/// Airport picked on the map (its details panel is open); null when none.
		/// </summary>
		public static Details SelectedAirport;

		static Airport()
		{
			Initialize(false);
		}

		public static void Initialize(bool forced)
		{
			try
			{
				if (DataFile == null && (forced || Constants.AutoInitializeDataFiles))
					DataFile = new DataFile<Header, Details>(DataFilePath, new Header.Serializer(), new IcaoCodeTable(), DataFileFormatVersion, true, OnDataFileEnabled);
			}
			catch (Exception ex) { Log.Error("Error initializing Airport data file at {0}.  {1}", DataFilePath, ex); }
		}

		/// <summary>
		/// Writes a new airport file from the given airports (the ICAO table from their details).
		/// </summary>
		public static void CreateDataFile(string filepath, List<Details> airports)
		{
			var table = new IcaoCodeTable();
			foreach (Details d in airports)
			{
				if (!string.IsNullOrEmpty(d.ICAO_Code) && d.ICAO_Code != (string)d.AirportHeader.AirportCode)
					table.Codes[d.ICAO_Code] = (string)d.AirportHeader.AirportCode;
			}
			DataFile<Header, Details> file = DataFile<Header, Details>.CreateFromData(filepath, new Header.Serializer(), DataFileFormatVersion, table, airports, true);
			file.File.RemoveUser(file);
			file.Disable();
		}

		private static void OnDataFileEnabled(DataFile<Header, Details> file)
		{
			var table = file.CustomData as IcaoCodeTable;
			ICAO_Codes.Clear();
			if (table == null)
				return;
			foreach (KeyValuePair<string, string> pair in table.Codes)
			{
				Header hdr = file.GetHeader(pair.Value);
				if (hdr.IsValid)
					ICAO_Codes[pair.Key] = hdr;
			}
		}

		/// <summary>
		/// The custom section of the airport file: ICAO code → airport code.
		/// </summary>
		public class IcaoCodeTable : IDataSerializer
		{
			public Dictionary<string, string> Codes = new Dictionary<string, string>();

			public ushort SerializationFormat { get; set; }

			public void Serialize(BinaryWriter writer)
			{
				writer.Write(Codes.Count);
				foreach (KeyValuePair<string, string> pair in Codes)
				{
					writer.Write(pair.Key);
					writer.Write(pair.Value);
				}
			}

			public void Deserialize(BinaryReader reader)
			{
				Codes.Clear();
				int count = reader.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					string icao = reader.ReadString();
					Codes[icao] = reader.ReadString();
				}
			}
		}
		#endregion

		#region Header
		public struct Header : IDataFileHeader<Header, Details>, IHasBoundingRegion, IHasByteSize
		{
			[Flags]
			public enum HeaderFlags : byte
			{
				None = 0,
				Lighted = 1,
				HardSurface = 2,
				Public = 4,
				Weather = 8
			}

			public static readonly Header Null = new Header();

			public NavDB.StaticString AirportCode;
			public NavDB.StaticString AirportName;
			public NavDB.StaticString City;
			public NavDB.StaticString State;
			public HeaderFlags Flags;
			/// <summary>Length of the longest runway, feet.</summary>
			public ushort MaxRunwayLengthFeet;
			private Coordinate location;
			private int filePosition;
			private Details moreInfo;

			public Coordinate Location { get { return location; } set { location = value; } }
			public int FilePosition { get { return filePosition; } set { filePosition = value; } }
			public int IdLength { get { return AirportCode.Length; } }

			public bool IsValid { get { return AirportCode.IsValid; } }
			public bool IsNull { get { return !AirportCode.IsValid; } }
			public bool IsLighted { get { return (Flags & HeaderFlags.Lighted) != 0; } }
			public bool HasHardSurface { get { return (Flags & HeaderFlags.HardSurface) != 0; } }
			public bool IsPublic { get { return (Flags & HeaderFlags.Public) != 0; } }
			public bool HasWeather { get { return (Flags & HeaderFlags.Weather) != 0; } }
			public Distance? MaxMaxRunwayLength { get { return Distance.FromFeet((int)MaxRunwayLengthFeet); } }

			public static bool operator ==(Header a, Header b)
			{
				return a.AirportCode.StringValue == b.AirportCode.StringValue && a.location == b.location;
			}

			public static bool operator !=(Header a, Header b) { return !(a == b); }

			public override bool Equals(object obj) { return obj is Header && (Header)obj == this; }

			public override int GetHashCode() { return AirportCode.StringValue.GetHashCode() ^ location.GetHashCode(); }

			/// <summary>
			/// The full record, read from the data file the first time it is asked for.
			/// </summary>
			public Details MoreInfo
			{
				get
				{
					if (moreInfo == null && IsValid && DataFile != null)
						moreInfo = DataFile.DeserializeItem(this);
					return moreInfo;
				}
				set { moreInfo = value; }
			}

			public List<AirportRunway> Runways
			{
				get
				{
					Details details = MoreInfo;
					return details != null ? details.Runways : new List<AirportRunway>();
				}
			}

			public static Header Create(Details info)
			{
				var hdr = new Header();
				hdr.AirportCode = NavDB.StaticString.Create(info.AirportCode);
				hdr.AirportName = NavDB.StaticString.Create(info.AirportName);
				hdr.City = NavDB.StaticString.Create(info.City);
				hdr.State = NavDB.StaticString.Create(info.State);
				hdr.location = info.Location;
				hdr.Flags = info.GetHeaderFlags();
				AirportRunway longest = info.LongestRunway;
				hdr.MaxRunwayLengthFeet = (ushort)(longest != null ? MathUtil.Clamp(longest.Length.Feet, 0, ushort.MaxValue) : 0);
				return hdr;
			}

			/// <summary>
			/// A header for a landing place that is not in the database (a custom location), named by
			/// the location's ID; it has no record in the file.
			/// </summary>
			public static Header CreateFake(Coordinate loc)
			{
				var hdr = new Header();
				hdr.AirportCode = NavDB.StaticString.Create(loc.GetUniqueID());
				hdr.location = loc;
				hdr.filePosition = -1;
				return hdr;
			}

			public bool MatchState(string stateCode)
			{
				return State.Matches(stateCode);
			}

			public override string ToString()
			{
				return "Airport:[" + (string)AirportCode + "," + (string)AirportName + "," + Location + "]";
			}

			#region IDataFileHeader Members
			public bool IsExactIdMatch(uint idCode)
			{
				return AirportCode.Length <= 4 && NavDB.StaticString.ConvertString4ToUint32(AirportCode) == idCode;
			}

			/// <summary>
			/// Id search: the code equal to the text is Exact, equal but for letter case Exact_IgnoreCase,
			/// starting with it Partial. Full-text search: the text anywhere in name or city.
			/// </summary>
			public MatchType IsTextMatch(byte[] searchText, bool idOnly)
			{
				if (idOnly)
				{
					MatchType mt = Utilities.MatchText(searchText, true, AirportCode);
					if (mt == MatchType.None && searchText.Length == AirportCode.Length && string.Equals(NavDB.StaticString.ConvertBytesToString(searchText), (string)AirportCode, StringComparison.OrdinalIgnoreCase))
						mt = MatchType.Exact_IgnoreCase;
					return mt;
				}
				return Utilities.MatchText(searchText, false, AirportName, City);
			}

			public Details DeserializeItem(BinaryReader reader)
			{
				return Details.Deserialize(this, reader);
			}
			#endregion

			GeoRectangle IHasBoundingRegion.GetBoundingRegion()
			{
				return new GeoRectangle(Location, Location);
			}

			long IHasByteSize.GetByteSize()
			{
				return 32 + AirportCode.Length + AirportName.Length + City.Length + State.Length;
			}

			public void Serialize(BinaryWriter writer)
			{
				AirportCode.SerializeToBinary(writer);
				AirportName.SerializeToBinary(writer);
				City.SerializeToBinary(writer);
				State.SerializeToBinary(writer);
				writer.Write((byte)Flags);
				writer.Write(MaxRunwayLengthFeet);
				Location.SerializeBaseUnits(writer);
				writer.Write(FilePosition);
			}

			public static Header Deserialize(BinaryReader reader)
			{
				var hdr = new Header();
				hdr.AirportCode = NavDB.StaticString.DeserializeFromBinary(reader);
				hdr.AirportName = NavDB.StaticString.DeserializeFromBinary(reader);
				hdr.City = NavDB.StaticString.DeserializeFromBinary(reader);
				hdr.State = NavDB.StaticString.DeserializeFromBinary(reader);
				hdr.Flags = (HeaderFlags)reader.ReadByte();
				hdr.MaxRunwayLengthFeet = reader.ReadUInt16();
				hdr.location = Coordinate.FromDeserialization(reader);
				hdr.filePosition = reader.ReadInt32();
				return hdr;
			}

			public class Serializer : ISerializer<Header>
			{
				public ushort SerializationFormat { get; set; }
				public BinaryReader Reader { get; set; }

				public Header Deserialize(BinaryReader reader) { return Header.Deserialize(reader); }

				public void Serialize(Header hdr, BinaryWriter writer) { hdr.Serialize(writer); }
			}
		}
		#endregion

		#region Search result
		public class SearchResult : NavDB.GeoSearchable
		{
			public Header Airport;

			public SearchResult(Header airport, DistanceBearing distanceDirectionTo)
			{
				Airport = airport;
				DistanceDirectionTo = distanceDirectionTo;
			}

			public static SearchResult Create(Header airport, DistanceBearing distanceDirectionTo)
			{
				return new SearchResult(airport, distanceDirectionTo);
			}

			public override string ObjectCode { get { return (string)Airport.AirportCode; } }
			public override bool ObjectCodeMatches(string code) { return Airport.AirportCode.Matches(code); }
			public override string ObjectName { get { return (string)Airport.AirportName; } }
			public override bool ObjectNameMatches(string name) { return Airport.AirportName.Matches(name); }
			public override string ObjectType { get { return "Airport"; } }
			public override string ObjectCity { get { return (string)Airport.City; } }
			public override string ObjectState { get { return (string)Airport.State; } }
			public override Coordinate ObjectLocation { get { return Airport.Location; } }
		}
		#endregion
	}
}
