using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using lorriRo.Data;

namespace lorriRo
{
	/// <summary>
	/// Obstruction (tower, building, wind turbine...) record of the obstruction sector trees.
	/// Heights are in feet; a vertical error of -1 means the accuracy is not known.
	/// </summary>
	public class Obstruction : IDisposable, IHasBoundingRegion, IHasByteSize
	{
		/// <summary>Vertical error assumed when the accuracy is not known, in feet.</summary>
		public const int UnknownAltitudeErrorFeet = 50;
		private const int MslEncodingOffset = 2000;

		public Coordinate Location;
		public ObstructionType Type;
		public LightingType Lighting;
		public MarkingType Marking;
		public int Quantity = 1;
		/// <summary>Height above ground, feet.</summary>
		public int AglFt;
		/// <summary>Top of the obstruction above sea level, feet.</summary>
		public int MslFt;
		/// <summary>Vertical accuracy, feet; 0 exact, -1 unknown.</summary>
		public int AltitudeErrorFt;
		/// <summary>Horizontal accuracy.</summary>
		public Distance LocationError = Distance.Zero;

		public Altitude AGL { get { return Altitude.FromFeet(AglFt); } }
		public Altitude MSL { get { return Altitude.FromFeet(MslFt); } }
		public bool HasAltitudeError { get { return AltitudeErrorFt != 0; } }
		public bool IsAltitudeErrorUknown { get { return AltitudeErrorFt < 0; } }
		private int ErrorFt { get { return AltitudeErrorFt < 0 ? UnknownAltitudeErrorFeet : AltitudeErrorFt; } }
		public Altitude AGL_Min { get { return Altitude.FromFeet(Math.Max(0, AglFt - ErrorFt)); } }
		public Altitude AGL_Max { get { return Altitude.FromFeet(AglFt + ErrorFt); } }
		public Altitude MSL_Min { get { return Altitude.FromFeet(MslFt - ErrorFt); } }
		public Altitude MSL_Max { get { return Altitude.FromFeet(MslFt + ErrorFt); } }
		public ushort MSL_Max_Encoded { get { return ConvertElevationToMSLEncoded(MslFt + ErrorFt); } }

		/// <summary>
		/// MSL feet as stored compactly (offset so that sites below sea level stay positive).
		/// </summary>
		public static ushort ConvertElevationToMSLEncoded(int mslFeet)
		{
			return (ushort)MathUtil.Clamp(mslFeet + MslEncodingOffset, 0, ushort.MaxValue);
		}

		public bool IsEqualTo(Obstruction other)
		{
			return other != null && other.Location == Location && other.AglFt == AglFt && other.MslFt == MslFt && other.Type.TypeIndex == Type.TypeIndex;
		}

		public override string ToString()
		{
			return "Obstruction:[" + Type.DisplayName + "," + AglFt + "ft AGL," + MslFt + "ft MSL," + Location + "]";
		}

		GeoRectangle IHasBoundingRegion.GetBoundingRegion() { return new GeoRectangle(Location, Location); }

		long IHasByteSize.GetByteSize() { return 48; }

		public void Dispose() { }

		/// <summary>
		/// Field order must match Deserialize.
		/// </summary>
		public void Serialize(BinaryWriter writer)
		{
			Location.SerializeBaseUnits(writer);
			writer.Write(Type.TypeIndex);
			writer.Write(Lighting.Code);
			writer.Write(Marking.Code);
			writer.Write((ushort)MathUtil.Clamp(Quantity, 0, ushort.MaxValue));
			writer.Write((ushort)MathUtil.Clamp(AglFt, 0, ushort.MaxValue));
			writer.Write(ConvertElevationToMSLEncoded(MslFt));
			writer.Write((short)AltitudeErrorFt);
			writer.Write((ushort)MathUtil.Clamp(LocationError.Feet, 0, ushort.MaxValue));
		}

		public static Obstruction Deserialize(BinaryReader reader)
		{
			var o = new Obstruction();
			o.Location = Coordinate.FromDeserialization(reader);
			o.Type = new ObstructionType(reader.ReadByte());
			o.Lighting = LightingType.FromCode(reader.ReadChar());
			o.Marking = MarkingType.FromCode(reader.ReadChar());
			o.Quantity = reader.ReadUInt16();
			o.AglFt = reader.ReadUInt16();
			o.MslFt = reader.ReadUInt16() - MslEncodingOffset;
			o.AltitudeErrorFt = reader.ReadInt16();
			o.LocationError = Distance.FromFeet((int)reader.ReadUInt16());
			return o;
		}

		public class SectorSerializer : ISerializer<Obstruction>
		{
			public ushort SerializationFormat { get; set; } = 1;
			public BinaryReader Reader { get; set; }

			public Obstruction Deserialize(BinaryReader reader) { return Obstruction.Deserialize(reader); }

			public void Serialize(Obstruction item, BinaryWriter writer) { item.Serialize(writer); }
		}

		#region Types
		/// <summary>
		/// Obstruction kind: an index into NameList, the kind names stored with the obstruction data.
		/// </summary>
		public struct ObstructionType
		{
			public static List<string> NameList = new List<string>();

			public readonly byte TypeIndex;

			public ObstructionType(byte typeIndex) { TypeIndex = typeIndex; }

			/// <summary>The kind of the given name, added to NameList when new.</summary>
			public static ObstructionType FromName(string name)
			{
				int index = NameList.IndexOf(name);
				if (index < 0)
				{
					NameList.Add(name);
					index = NameList.Count - 1;
				}
				return new ObstructionType((byte)index);
			}

			public string DisplayName { get { return TypeIndex < NameList.Count ? NameList[TypeIndex] : "Obstruction"; } }

			public override string ToString() { return DisplayName; }
		}

		/// <summary>
		/// A value of the obstacle data named by a one-letter code; unknown codes give the Unknown value.
		/// </summary>
		public abstract class CodedType<T> where T : CodedType<T>
		{
			private static readonly Dictionary<char, T> s_types = new Dictionary<char, T>();

			public readonly char Code;
			public readonly string DisplayName;

			protected CodedType(char code, string displayName)
			{
				Code = code;
				DisplayName = displayName;
				s_types.Add(code, (T)this);
			}

			protected static T Lookup(char code, T unknown)
			{
				T t;
				return s_types.TryGetValue(code, out t) ? t : unknown;
			}

			public override string ToString() { return DisplayName; }
		}

		/// <summary>
		/// Lighting of an obstruction, by its one-letter code in the obstacle data.
		/// </summary>
		public class LightingType : CodedType<LightingType>
		{
			public static readonly LightingType Red = new LightingType('R', "Red");
			public static readonly LightingType MediumIntensityWhiteStrobeAndRed = new LightingType('D', "Medium intensity white strobe & red");
			public static readonly LightingType HighIntensityWhiteStrobeAndRed = new LightingType('H', "High intensity white strobe & red");
			public static readonly LightingType MediumIntensityWhiteStrobe = new LightingType('M', "Medium intensity white strobe");
			public static readonly LightingType HighIntensityWhiteStrobe = new LightingType('S', "High intensity white strobe");
			public static readonly LightingType Flood = new LightingType('F', "Flood");
			public static readonly LightingType DualMediumCatenary = new LightingType('C', "Dual medium catenary");
			public static readonly LightingType SynchronizedRed = new LightingType('W', "Synchronized red");
			public static readonly LightingType Lighted = new LightingType('L', "Lighted (type unknown)");
			public static readonly LightingType None = new LightingType('N', "None");
			public static readonly LightingType Unknown = new LightingType('U', "Unknown");

			private LightingType(char code, string displayName) : base(code, displayName) { }

			public static LightingType FromCode(char code) { return Lookup(code, Unknown); }

			public bool IsLighted { get { return this != None && this != Unknown; } }
		}

		/// <summary>
		/// Marking of an obstruction, by its one-letter code in the obstacle data.
		/// </summary>
		public class MarkingType : CodedType<MarkingType>
		{
			public static readonly MarkingType OrangeOrWhitePaint = new MarkingType('P', "Orange or orange & white paint");
			public static readonly MarkingType WhitePaint = new MarkingType('W', "White paint only");
			public static readonly MarkingType Marked = new MarkingType('M', "Marked");
			public static readonly MarkingType FlagMarker = new MarkingType('F', "Flag marker");
			public static readonly MarkingType SphericalMarker = new MarkingType('S', "Spherical marker");
			public static readonly MarkingType None = new MarkingType('N', "None");
			public static readonly MarkingType Unknown = new MarkingType('U', "Unknown");

			private MarkingType(char code, string displayName) : base(code, displayName) { }

			public static MarkingType FromCode(char code) { return Lookup(code, Unknown); }
		}
		#endregion

		#region Database
		/// <summary>
		/// The obstruction sector trees, finest first (Obstruction_HiRez, _MedRez, _LowRez); the kind
		/// names are the trees' custom data.
		/// </summary>
		public class Database : IDataSerializer
		{
			public static readonly string[] DetailNames = { "Obstruction_HiRez", "Obstruction_MedRez", "Obstruction_LowRez" };

			private static Database instance;

			public static Database Instance
			{
				get
				{
					if (instance == null)
						instance = new Database(Constants.DataDir + "Obstructions\\");
					return instance;
				}
			}

			public readonly SectorTree<Obstruction>[] DataSet;

			public SectorTree<Obstruction> HiRezData { get { return DataSet[0]; } }

			public ushort SerializationFormat { get; set; } = 1;

			public Database(string directory)
			{
				DataSet = new SectorTree<Obstruction>[DetailNames.Length];
				for (int i = 0; i < DetailNames.Length; i++)
					DataSet[i] = SectorTree<Obstruction>.Create(DetailNames[i], directory + DetailNames[i] + ".dat", new SectorSerializer(), false, this);
			}

			/// <summary>
			/// Writes the kind names (NameList).
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(ObstructionType.NameList.Count);
				foreach (string name in ObstructionType.NameList)
					writer.Write(name);
			}

			public void Deserialize(BinaryReader reader)
			{
				int count = reader.ReadInt32();
				var names = new List<string>(count);
				for (int i = 0; i < count; i++)
					names.Add(reader.ReadString());
				ObstructionType.NameList = names;
			}
		}
		#endregion

		#region Layer
		/// <summary>
		/// Map layer of the obstructions: draws those in view, red when within InformClearance of
		/// the aircraft altitude.
		/// </summary>
		public class Layer : Map.VectorLayer
		{
			/// <summary>Obstructions whose top is within this of the aircraft altitude are drawn as a hazard.</summary>
			public static Altitude InformClearance = Altitude.FromFeet(500);
			/// <summary>Set while the map is in vector mode; obstructions are then shown at any scale.</summary>
			public static bool IsVectorMode;
			public static bool IsShown;

			public static Layer Instance { get; private set; }

			/// <summary>Set when the found obstructions must be searched again at the next render.</summary>
			public bool IsQueryDirty = true;
			public SectorTree<Obstruction> ActiveDataSet;
			public List<Obstruction> ObstructionsInView = new List<Obstruction>();
			private GeoRectangle lastArea = GeoRectangle.Null;
			private readonly int width, height;

			internal Layer(ThemeBrush programColor, ThemeBrush duskColor, int w, int h) : base(Map.VectorLayer.Type.Obstructions)
			{
				Instance = this;
				width = w;
				height = h;
			}

			/// <summary>
			/// Shown in vector mode, and otherwise when the layer is enabled.
			/// </summary>
			public static void UpdateShown()
			{
				IsShown = Instance != null && (IsVectorMode || Instance.Enabled);
			}

			/// <summary>
			/// Detail level for the map scale: the finest tree below 2000 ft per pixel.
			/// </summary>
			public static int DetermineDetailLevel(Map map)
			{
				int feetPerPixel = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation).Feet;
				if (feetPerPixel < 2000)
					return 0;
				return feetPerPixel < 8000 ? 1 : 2;
			}

			/// <summary>
			/// The obstructions of the finest tree within the selection area around a map location.
			/// </summary>
			public static List<Obstruction> FindObstructionsAtMapLocation(Coordinate mapLocation)
			{
				var result = new List<Obstruction>();
				GeoRectangle area = AppState.Map.CurrentMap.FindBoundingRectangle(mapLocation);
				SectorTree<Obstruction> tree = Database.Instance.HiRezData;
				if (tree != null)
					tree.Search(area, ref result);
				return result;
			}

			public override void Render(Map map)
			{
				if (!IsShown)
					return;
				SectorTree<Obstruction> tree = Database.Instance.DataSet[DetermineDetailLevel(map)];
				if (tree != ActiveDataSet)
				{
					if (ActiveDataSet != null)
						ActiveDataSet.IsActive = false;
					ActiveDataSet = tree;
					ActiveDataSet.IsActive = true;
					IsQueryDirty = true;
				}
				GeoRectangle area = map.MapInfo.ExtendedGeoMbr;
				if (IsQueryDirty || lastArea.IsNull || !lastArea.Encloses(area))
				{
					ObstructionsInView.Clear();
					ActiveDataSet.Search(area, ref ObstructionsInView);
					lastArea = area;
					IsQueryDirty = false;
				}
				Altitude aircraft = AppState.AircraftStatus.Altitude;
				Graphics g = map.ImageManager.BaseImageG;
				foreach (Obstruction o in ObstructionsInView)
				{
					int x, y;
					map.Projection.CoordToScreenXY(o.Location, out x, out y);
					if (x < 0 || y < 0 || x >= width || y >= height)
						continue;
					bool hazard = !aircraft.IsNull && (aircraft - o.MSL_Max).Feet < InformClearance.Feet;
					int size = o.AglFt >= 1000 ? 7 : 5;
					Point[] triangle = { new Point(x, y - size), new Point(x - size, y + size), new Point(x + size, y + size) };
					g.FillPolygon(hazard ? Brushes.Red : Brushes.Black, triangle);
				}
			}
		}
		#endregion
	}
}
