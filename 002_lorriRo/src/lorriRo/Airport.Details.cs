using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;

namespace lorriRo
{
	public partial class Airport
	{
		/// <summary>
		/// The full airport record: runways, frequencies, elevation and services. Stored as the item
		/// of the airport DataFile; its header is made from it when the file is written.
		/// </summary>
		public class Details : IDataFileItem<Header, Details>
		{
			public enum CommFreqType : byte
			{
				_None,
				Tower,
				Ground,
				Clearance,
				ATIS,
				AWOS,
				ASOS,
				CTAF,
				Unicom,
				Approach,
				Departure,
				Other
			}

			public class CommFrequency
			{
				public CommFreqType Type;
				public string Frequency;

				public CommFrequency(CommFreqType type, string frequency)
				{
					Type = type;
					Frequency = frequency;
				}

				public override string ToString() { return Type + " " + Frequency; }
			}

			/// <summary>
			/// Directional runways drawn extended on the map (the runway picked for landing).
			/// </summary>
			public static List<AirportRunway.DirectionalRunway> HighlightedRunways = new List<AirportRunway.DirectionalRunway>();

			public string AirportCode;
			public string AirportName;
			public string City;
			public string State;
			public string ICAO_Code;
			public Coordinate Location;
			/// <summary>Field elevation, feet MSL.</summary>
			public int Elevation;
			/// <summary>Traffic pattern altitude, feet MSL; 0 when not published.</summary>
			public int PatternAltitude;
			public OwnershipType Ownership;
			public bool IsPublic;
			public Bool3 HasATC;
			public Bool3 HasRotatingBeacon;
			public bool HasApproachPlates;
			public bool HasWeather;
			public Fuel_Info FuelInfo;
			public bool HasFuelGrade100, HasFuelGrade100LL, HasFuelGrade115, HasJetA, HasJetA1, HasJetA1Plus, HasJetB, HasJetBPlus;
			/// <summary>Location of the closest weather reporting station; Null when none.</summary>
			public Coordinate ClosestWeatherLocation = Coordinate.Null;
			/// <summary>Diameter of the area of the airport's photo image; zero when it has none.</summary>
			public Distance? RealviewImageDiameter = Distance.Zero;
			public List<AirportRunway> Runways = new List<AirportRunway>();
			public List<CommFrequency> CommFrequencies = new List<CommFrequency>();
			/// <summary>Runway chosen for the approach; null when none.</summary>
			public AirportRunway.DirectionalRunway HighlightedRunway;
			public GeoRectangle GeoMBR = GeoRectangle.Null;

			private Header airportHeader;

			public Details() { }

			public Header AirportHeader
			{
				get
				{
					if (airportHeader.IsNull)
					{
						airportHeader = Header.Create(this);
						airportHeader.MoreInfo = this;
					}
					return airportHeader;
				}
			}

			public bool HasRealviewImage { get { return RealviewImageDiameter.HasValue && RealviewImageDiameter.Value.Feet > 0; } }

			/// <summary>
			/// Diameter of the area the airport diagram covers: the runway area.
			/// </summary>
			public Distance? DiagramDiameter { get { return Distance.FromFeet(Radius.Feet * 2); } }

			public IEnumerable<CommFrequency> GetCommFrequencies() { return CommFrequencies; }

			/// <summary>
			/// Half the diagonal of the area covered by the runways.
			/// </summary>
			public Distance Radius
			{
				get
				{
					if (GeoMBR.IsNull)
						MBRCalc();
					if (GeoMBR.IsNull)
						return Distance.Zero;
					return Distance.FromFeet(GeoMBR.GetDiagonalLength().Feet / 2);
				}
			}

			public AirportRunway LongestRunway
			{
				get
				{
					AirportRunway longest = null;
					foreach (AirportRunway r in Runways)
						if (longest == null || r.Length.Feet > longest.Length.Feet)
							longest = r;
					return longest;
				}
			}

			internal Header.HeaderFlags GetHeaderFlags()
			{
				Header.HeaderFlags flags = Header.HeaderFlags.None;
				foreach (AirportRunway r in Runways)
				{
					if (r.LightIntensity != Light_Intensity.NONE)
						flags |= Header.HeaderFlags.Lighted;
					if (AirportRunway.GetRunwaySurfaceClass(r.SurfaceType1) == Surface_Class.Hard)
						flags |= Header.HeaderFlags.HardSurface;
				}
				if (IsPublic)
					flags |= Header.HeaderFlags.Public;
				if (HasWeather)
					flags |= Header.HeaderFlags.Weather;
				return flags;
			}

			/// <summary>
			/// Computes GeoMBR from the airport location and the runway ends.
			/// </summary>
			public void MBRCalc()
			{
				GeoRectangle mbr = new GeoRectangle(Location, Location);
				foreach (AirportRunway r in Runways)
				{
					if (r.BaseEnd != null && r.BaseEnd.Location.IsValid)
						mbr.ExtendIfNeeded(r.BaseEnd.Location);
					if (r.ReciprocalEnd != null && r.ReciprocalEnd.Location.IsValid)
						mbr.ExtendIfNeeded(r.ReciprocalEnd.Location);
				}
				GeoMBR = mbr;
			}

			/// <summary>
			/// Runways whose ends are not in the data get end points estimated from the airport location.
			/// </summary>
			public void CompleteRunwaysIfNecessary() { CompleteRunwaysIfNecessary(false); }

			public void CompleteRunwaysIfNecessary(bool ignoreMagVar)
			{
				foreach (AirportRunway r in Runways)
				{
					if (r.BaseEnd.Location.IsValid && r.ReciprocalEnd.Location.IsValid)
						continue;
					Coordinate baseEnd, reciprocalEnd;
					AirportRunway.GuessRunwayEndPoints(Location, r.ReciprocalEnd.ID, r.Length, out baseEnd, out reciprocalEnd, ignoreMagVar);
					r.BaseEnd.Location = baseEnd;
					r.ReciprocalEnd.Location = reciprocalEnd;
					r.IsRunwayEstimated = true;
					r.ResetDirectionalRunways();
				}
				GeoMBR = GeoRectangle.Null;
			}

			/// <summary>
			/// The better headwind component of either direction of the runway, as a cosine (-1..1).
			/// </summary>
			private static double HeadwindFactor(AirportRunway r, Angle windDirection)
			{
				double best = -1;
				foreach (AirportRunway.DirectionalRunway d in new AirportRunway.DirectionalRunway[] { r.BaseDirection, r.ReciprocalDirection })
				{
					if (d == null)
						continue;
					double f = Math.Cos((windDirection.Degrees - d.TrueAngle.Degrees) * Math.PI / 180.0);
					if (f > best)
						best = f;
				}
				return best;
			}

			/// <summary>
			/// Runways ordered by headwind for the given wind, best first; by length when there is no wind.
			/// </summary>
			public List<AirportRunway> SortRunwaysForBestHeadwind(Angle windDirection)
			{
				var list = new List<AirportRunway>(Runways);
				if (windDirection.IsNull)
				{
					list.Sort((a, b) => b.Length.Feet.CompareTo(a.Length.Feet));
					return list;
				}
				foreach (AirportRunway r in list)
					r.HeadwindRating = (int)Math.Round(HeadwindFactor(r, windDirection) * 100);
				list.Sort((a, b) => b.HeadwindRating != a.HeadwindRating ? b.HeadwindRating.CompareTo(a.HeadwindRating) : b.Length.Feet.CompareTo(a.Length.Feet));
				return list;
			}

			/// <summary>
			/// The runway with the best headwind among those the aircraft may use (length and surface);
			/// the longest runway when none fits or there is no wind.
			/// </summary>
			public AirportRunway GetBestRunway(Angle windDirection, AircraftProfile profile)
			{
				foreach (AirportRunway r in SortRunwaysForBestHeadwind(windDirection))
				{
					if (profile == null)
						return r;
					if (r.Length.Feet < profile.MinRunwayLength)
						continue;
					switch (AirportRunway.GetRunwaySurfaceClass(r.SurfaceType1))
					{
						case Surface_Class.Soft: if (!profile.AllowRunways_Soft) continue; break;
						case Surface_Class.Water: if (!profile.AllowRunways_Water) continue; break;
						case Surface_Class.Frozen: if (!profile.AllowRunways_Frozen) continue; break;
						default: if (!profile.AllowRunways_Hard) continue; break;
					}
					return r;
				}
				return LongestRunway;
			}

			#region Charts
			public Charts.ChartList GetDiagrams()
			{
				return Charts.AirportCharts.GetCharts(AirportCode, State, Charts.Type.Diagram) ?? new Charts.ChartList();
			}

			public bool HasDiagram { get { return GetDiagrams().Count > 0; } }

			/// <summary>
			/// The first airport diagram of the airport; null when it has none.
			/// </summary>
			public Charts.FileSet GetAirportDiagram()
			{
				Charts.ChartList diagrams = GetDiagrams();
				return diagrams.Count > 0 ? diagrams[0] : null;
			}

			/// <summary>
			/// The map scale at which the airport area fills the screen width, from the current scale
			/// and distance per pixel.
			/// </summary>
			public int GetScaleToFitFullScreen()
			{
				Map map = AviationMap.Instance.CurrentMap;
				Distance perPixel = map.ApproxDistancePerPixelX(Location);
				Distance diameter = Distance.FromFeet(Radius.Feet * 2);
				if (diameter.Feet <= 0 && LongestRunway != null)
					diameter = LongestRunway.Length;
				if (perPixel.Feet <= 0 || diameter.Feet <= 0)
					return map.MapInfo.Scale;
				return (int)((long)map.MapInfo.Scale * diameter.Feet / ((long)perPixel.Feet * Constants.Width));
			}
			#endregion

			#region IDataFileItem Members
			Coordinate IDataFileItem<Header, Details>.Location { get { return Location; } }

			public Header CreateHeader() { return Header.Create(this); }

			public MatchType IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult)
			{
				string text = NavDB.StaticString.ConvertBytesToString(searchText);
				if (text == AirportCode || text == ICAO_Code)
					return MatchType.Exact;
				if (string.Equals(text, AirportCode, StringComparison.OrdinalIgnoreCase) || string.Equals(text, ICAO_Code, StringComparison.OrdinalIgnoreCase))
					return MatchType.Exact_IgnoreCase;
				if (idOnly)
					return MatchType.None;
				return Utilities.MatchText(text, false, AirportName ?? "", City ?? "");
			}

			/// <summary>
			/// Item layout; the code, name, city, state and location are in the header.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(ICAO_Code ?? "");
				writer.Write(Elevation);
				writer.Write(PatternAltitude);
				writer.Write((byte)Ownership);
				writer.Write(IsPublic);
				writer.Write((byte)HasATC);
				writer.Write((byte)HasRotatingBeacon);
				writer.Write(HasApproachPlates);
				writer.Write(HasWeather);
				writer.Write((byte)FuelInfo);
				bool[] fuels = { HasFuelGrade100, HasFuelGrade100LL, HasFuelGrade115, HasJetA, HasJetA1, HasJetA1Plus, HasJetB, HasJetBPlus };
				byte fuelBits = 0;
				for (int i = 0; i < fuels.Length; i++)
					if (fuels[i])
						fuelBits |= (byte)(1 << i);
				writer.Write(fuelBits);
				writer.Write(ClosestWeatherLocation.IsValid);
				if (ClosestWeatherLocation.IsValid)
					ClosestWeatherLocation.SerializeBaseUnits(writer);
				writer.Write(HasRealviewImage ? RealviewImageDiameter.Value.Feet : 0);
				writer.Write((byte)CommFrequencies.Count);
				foreach (CommFrequency f in CommFrequencies)
				{
					writer.Write((byte)f.Type);
					writer.Write(f.Frequency ?? "");
				}
				writer.Write((byte)Runways.Count);
				foreach (AirportRunway r in Runways)
					r.Serialize(writer, Location);
			}

			public static Details Deserialize(Header header, BinaryReader reader)
			{
				var d = new Details();
				d.airportHeader = header;
				d.airportHeader.MoreInfo = d;
				d.AirportCode = (string)header.AirportCode;
				d.AirportName = (string)header.AirportName;
				d.City = (string)header.City;
				d.State = (string)header.State;
				d.Location = header.Location;
				d.ICAO_Code = reader.ReadString();
				d.Elevation = reader.ReadInt32();
				d.PatternAltitude = reader.ReadInt32();
				d.Ownership = (OwnershipType)reader.ReadByte();
				d.IsPublic = reader.ReadBoolean();
				d.HasATC = (Bool3)reader.ReadByte();
				d.HasRotatingBeacon = (Bool3)reader.ReadByte();
				d.HasApproachPlates = reader.ReadBoolean();
				d.HasWeather = reader.ReadBoolean();
				d.FuelInfo = (Fuel_Info)reader.ReadByte();
				byte fuelBits = reader.ReadByte();
				d.HasFuelGrade100 = (fuelBits & 1) != 0;
				d.HasFuelGrade100LL = (fuelBits & 2) != 0;
				d.HasFuelGrade115 = (fuelBits & 4) != 0;
				d.HasJetA = (fuelBits & 8) != 0;
				d.HasJetA1 = (fuelBits & 16) != 0;
				d.HasJetA1Plus = (fuelBits & 32) != 0;
				d.HasJetB = (fuelBits & 64) != 0;
				d.HasJetBPlus = (fuelBits & 128) != 0;
				if (reader.ReadBoolean())
					d.ClosestWeatherLocation = Coordinate.FromDeserialization(reader);
				d.RealviewImageDiameter = Distance.FromFeet(reader.ReadInt32());
				int freqCount = reader.ReadByte();
				for (int i = 0; i < freqCount; i++)
				{
					var type = (CommFreqType)reader.ReadByte();
					d.CommFrequencies.Add(new CommFrequency(type, reader.ReadString()));
				}
				int runwayCount = reader.ReadByte();
				for (int i = 0; i < runwayCount; i++)
					d.Runways.Add(AirportRunway.Deserialize(d.airportHeader, reader));
				return d;
			}
			#endregion

			public override string ToString() { return "AirportDetails:[" + AirportCode + "," + AirportName + "]"; }
		}
	}
}
