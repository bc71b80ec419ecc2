using System.Collections.Generic;
using System.IO;
using lorriRo;
using lorriRo.Data;

namespace Esectional.Data.Tests
{
	/// <summary>
	/// The small navigation data set shipped in 002_lorriRo/data/navdb (three airports with runways
	/// and frequencies, navaids, fixes, an airway, a departure, a plates index), written with the
	/// code's own serializers; the tests open a copy of it.
	/// </summary>
	public static class NavData
	{
		public static readonly Coordinate Seatac = Coordinate.FromDegrees(47.4490, -122.3093);
		public static readonly Coordinate BoeingField = Coordinate.FromDegrees(47.5300, -122.3020);
		public static readonly Coordinate Everett = Coordinate.FromDegrees(47.9063, -122.2816);

		public const string AirwaysFile = "Airways.db";
		public const string ProceduresFile = "Procedures.db";
		/// <summary>The plates index of the US region (AirportCharts opens "US" plus the index extension).</summary>
		public static string PlatesIndexFile { get { return "US" + CondoFile.SearchableIndex.Extension; } }
		static readonly object openLock = new object();
		static string openDir;

		static string TestDir { get { return Path.GetDirectoryName(typeof(NavData).Assembly.Location) + Path.DirectorySeparatorChar; } }

		/// <summary>The shipped data (002_lorriRo/data/navdb), copied beside the tests.</summary>
		public static string ShippedDir
		{
			get { return Path.Combine(TestDir, "navdb") + Path.DirectorySeparatorChar; }
		}

		/// <summary>
		/// The program's own start on a fresh device folder (tests/Shared/ProgramStart.cs) with the
		/// shipped set installed where the program reads its data (its data and plates folders), as a
		/// data update leaves it. Once per run.
		/// </summary>
		public static string Open()
		{
			lock (openLock)
			{
				if (openDir != null)
					return openDir;
				ProgramStart.InstallData = () => {
					// The code names its files as NavDBDir + name (airport.dat), DataDir + "/" + name
					// (Airways.db) and Path.Combine(PlatesDir, name) (the plates index); the hidden folder
					// names end in no separator, so these are three places here.
					foreach (string file in Directory.GetFiles(ShippedDir))
					{
						string name = Path.GetFileName(file);
						File.Copy(file, Constants.NavDBDir + name, true);
						File.Copy(file, Path.Combine(Constants.DataDir, name), true);
						File.Copy(file, Path.Combine(Constants.PlatesDir, name), true);
					}
				};
				System.GC.KeepAlive(ProgramStart.Window);
				openDir = Constants.NavDBDir;
				return openDir;
			}
		}

		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "esectional-data-" + System.Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Writes the set (the shipped files are this output).</summary>
		public static void Write(string dir)
		{
			Airport.CreateDataFile(dir + "airport.dat", new List<Airport.Details>
			{
				AirportDetails("KSEA", "SEATTLE-TACOMA INTL", "SEATTLE", Seatac, 433, true,
					Runway("16L", "34R", 11901, 150, Airport.Surface_Type.Concrete, Airport.Light_Intensity.HIGH, 47.4638, -122.3081, 47.4312, -122.3081),
					Runway("16C", "34C", 9426, 150, Airport.Surface_Type.Concrete, Airport.Light_Intensity.HIGH, 47.4638, -122.3110, 47.4380, -122.3110)),
				AirportDetails("KBFI", "BOEING FIELD/KING COUNTY INTL", "SEATTLE", BoeingField, 21, true,
					Runway("14R", "32L", 10007, 200, Airport.Surface_Type.Asphalt, Airport.Light_Intensity.HIGH, 47.5420, -122.3150, 47.5160, -122.2920)),
				AirportDetails("KPAE", "SNOHOMISH COUNTY (PAINE FLD)", "EVERETT", Everett, 608, true,
					Runway("16R", "34L", 9010, 150, Airport.Surface_Type.Asphalt, Airport.Light_Intensity.HIGH, 47.9230, -122.2830, 47.8980, -122.2800)),
			});

			DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>.CreateFromData(dir + NavDB.NAVAID_DB, new NavDB.NavaidInfo.Header.Serializer(), NavDB.NavaidInfo.DataFileFormatVersion, null,
				new List<NavDB.NavaidInfo> { Navaid("SEA", "SEATTLE", "VORTAC", 47.4354, -122.3096, "116.80"), Navaid("PAE", "PAINE", "VOR/DME", 47.9198, -122.2779, "110.60") }, false).Disable();

			DataFile<NavDB.FixInfo.Header, NavDB.FixInfo>.CreateFromData(dir + "fix3.dat", new NavDB.FixInfo.Header.Serializer(), NavDB.FixInfo.DataFileFormatVersion, null,
				new List<NavDB.FixInfo> { Fix("ALKIA", 47.5800, -122.4200), Fix("SUMMA", 47.2700, -122.2900) }, false).Disable();

			var airway = new ArincDB.AirwayDef(new String5("V23"), new List<ArincDB.AirwayWaypointDef>
			{
				new ArincDB.AirwayWaypointDef(new String5("SEA"), Coordinate.FromDegrees(47.4354, -122.3096), 3000, 0, 18000),
				new ArincDB.AirwayWaypointDef(new String5("PAE"), Coordinate.FromDegrees(47.9198, -122.2779), 3000, 0, 18000),
			});
			DataFile<ArincDB.AirwayDef.Header, ArincDB.AirwayDef>.CreateFromData(dir + AirwaysFile, new ArincDB.AirwayDef.Header.Serializer(), ArincDB.Airway.DataFileFormatVersion, null,
				new List<ArincDB.AirwayDef> { airway }, true).Disable();

			// Procedures of KSEA: the SUMMA1 departure, runway 16L to SUMMA, then the ALKIA transition.
			var procs = new ArincDB.AirportProcedures { AirportID_ICAO = new String5("KSEA") };
			var departure = new ArincDB.Departure(procs) { ID = "SUMMA1", PlateName = "SUMMA ONE", AirportId = new String5("KSEA") };
			departure.CommonPath.Waypoints.Add(Element('2', "", 10, "RW16L", "G"));
			departure.CommonPath.Waypoints.Add(Element('2', "", 20, "SUMMA", "E"));
			departure.Transitions2 = new Dictionary<String5, ArincDB.ProcedurePath<ArincDB.Departure.DepartureElement>>
			{
				{ new String5("ALKIA"), new ArincDB.Departure.DeparturePath(new String5("ALKIA"), departure,
					new List<ArincDB.Departure.DepartureElement> { Element('3', "ALKIA", 10, "ALKIA", "E") }) },
			};
			procs.Departures.Add(departure);
			procs.Runways.Add("RW16L", new ArincDB.ArincRunway { ID = new String5("RW16L"), Location = Coordinate.FromDegrees(47.4638, -122.3081), ThresholdElevation = 429, Length = 11901 });
			DataFile<ArincDB.AirportProcedures.Header, ArincDB.AirportProcedures>.CreateFromData(dir + ProceduresFile, new ArincDB.AirportProcedures.Header.Serializer(), ArincDB.DataFileFormatVersion, null,
				new List<ArincDB.AirportProcedures> { procs }, true).Disable();

			WritePlates(dir);
			WriteObstructions(dir);
		}

		/// <summary>A tower and a stack near Portland (trees hold latitudes below 46.5N, see the report).</summary>
		public static readonly Coordinate PortlandTower = Coordinate.FromDegrees(45.5220, -122.7330);

		/// <summary>
		/// The finest obstruction tree (Obstruction_HiRez.dat) as SectorTree reads it: format, bounds,
		/// settings and the kind names (Obstruction.Database), the header table's place, the top
		/// sector with its items, then the header table. The code has the parts' serializers only.
		/// </summary>
		static void WriteObstructions(string dir)
		{
			var items = new[]
			{
				new Obstruction { Location = PortlandTower, Type = Obstruction.ObstructionType.FromName("TOWER"), Lighting = Obstruction.LightingType.Red,
					Marking = Obstruction.MarkingType.OrangeOrWhitePaint, AglFt = 1000, MslFt = 1500, AltitudeErrorFt = 20 },
				new Obstruction { Location = Coordinate.FromDegrees(45.5300, -122.7200), Type = Obstruction.ObstructionType.FromName("STACK"),
					Lighting = Obstruction.LightingType.None, Marking = Obstruction.MarkingType.None, Quantity = 2, AglFt = 200, MslFt = 450, AltitudeErrorFt = -1 },
			};
			var database = new Obstruction.Database(dir + "none" + Path.DirectorySeparatorChar);
			using (var w = new BinaryWriter(File.Create(dir + Obstruction.Database.DetailNames[0] + ".dat")))
			{
				w.Write(database.SerializationFormat);
				// Tree-local frame (origin at the world's minimum corner), 136 degrees square.
				var side = Angle.FromBaseUnits_DontNormalize(136 * Angle.BaseUnitsPerDegree);
				new GeoRectangle { MinCoordinate = Coordinate.Null, MaxCoordinate = new Coordinate(side, side) }.Serialize(w);
				new lorriRo.Data.SectorTreeSettings().Serialize(w);
				database.Serialize(w);
				long headerPositionAt = w.BaseStream.Position;
				w.Write(0u);
				uint topSector = (uint)w.BaseStream.Position;
				w.Write((ushort)0);
				new lorriRo.Data.Sector<Obstruction>.HeaderRecordSet(0, 0).Serialize(w);
				w.Write((ushort)items.Length);
				var serializer = new Obstruction.SectorSerializer();
				foreach (Obstruction o in items)
				{
					w.Write(ushort.MaxValue);
					w.Write((ushort)0);
					serializer.Serialize(o, w);
				}
				w.Write((ushort)0);
				uint headerPosition = (uint)w.BaseStream.Position;
				lorriRo.Data.Sector<Obstruction>.HeaderRecord.WriteHeaders(w, new[] { new lorriRo.Data.Sector<Obstruction>.HeaderRecord(0, topSector) });
				w.BaseStream.Position = headerPositionAt;
				w.Write(headerPosition);
			}
		}

		static void WritePlates(string dir)
		{
			// Two KSEA plate pages and a KBFI diagram, each a blank page image.
			var blank = new byte[] { 0x89, 0x50, 0x4E, 0x47 };
			CondoFile.Write(dir + PlatesIndexFile, new List<KeyValuePair<string, byte[]>>
			{
				new KeyValuePair<string, byte[]>("KSEA_SUMMA1.png", blank),
				new KeyValuePair<string, byte[]>("KSEA_ILS16L.png", blank),
				new KeyValuePair<string, byte[]>("KBFI_APD.png", blank),
			});
		}

		static Airport.Details AirportDetails(string code, string name, string city, Coordinate loc, int elevation, bool tower, params AirportRunway[] runways)
		{
			var d = new Airport.Details
			{
				AirportCode = code, AirportName = name, City = city, State = "WA", ICAO_Code = code, Location = loc,
				Elevation = elevation, PatternAltitude = elevation + 1000, Ownership = Airport.OwnershipType.PubliclyOwned,
				IsPublic = true, HasATC = tower ? Bool3.Yes : Bool3.No, HasWeather = true, FuelInfo = Airport.Fuel_Info.HasFuel_TypeKnown,
				HasFuelGrade100LL = true, HasJetA = true,
			};
			d.CommFrequencies.Add(new Airport.Details.CommFrequency(Airport.Details.CommFreqType.Tower, "119.90"));
			d.CommFrequencies.Add(new Airport.Details.CommFrequency(Airport.Details.CommFreqType.Ground, "121.70"));
			foreach (AirportRunway r in runways)
			{
				r.AirportCode = code;
				d.Runways.Add(r);
			}
			return d;
		}

		static AirportRunway Runway(string baseId, string recipId, int lengthFt, int widthFt, Airport.Surface_Type surface, Airport.Light_Intensity lights,
			double baseLat, double baseLon, double recipLat, double recipLon)
		{
			var r = new AirportRunway(Airport.Header.Null)
			{
				RunwayIDPair = baseId + "/" + recipId, Length = Distance.FromFeet(lengthFt), Width = Distance.FromFeet(widthFt),
				SurfaceType1 = surface, SurfaceType2 = surface, SurfaceCondition = Airport.Surface_Condition.Good, PavementClassification = "",
				LightIntensity = lights,
			};
			End(r.BaseEnd, baseId, Coordinate.FromDegrees(baseLat, baseLon));
			End(r.ReciprocalEnd, recipId, Coordinate.FromDegrees(recipLat, recipLon));
			return r;
		}

		static void End(AirportRunway.RunwayEndInfo end, string id, Coordinate loc)
		{
			end.ID = id;
			end.Location = end.Threshold = end.Touchdown = loc;
			end.TrueAlignment = end.MarkingsType = end.MarkingsCondition = end.VisualGlideSlopeIndicators = end.VisualRangeEquipment = "";
			end.ApproachLightSystem = end.ControllingObjectDescription = end.ControllingObjectMarklighted = end.ControllingObjectCategory = "";
		}

		static NavDB.NavaidInfo Navaid(string id, string name, string type, double lat, double lon, string freq)
		{
			return new NavDB.NavaidInfo
			{
				uniqueId = id, FacilityId = id, LocationID = id, Name = name, City = "SEATTLE", State = "WA", TypeCodeStr = type,
				Location = Coordinate.FromDegrees(lat, lon), ClassCode = "H", Hours = "", MagneticVariation = "20E", RadioCallName = name,
				MonitoringCategory = "", TACANChannel = "", Frequency = freq, FanMarkerType = "", FanMarkerBearing = "", ProtectedFreqAltitude = "",
				WeatherPhoneNumber = "", FssIdent = "", FssName = "", FssHours = "",
			};
		}

		static ArincDB.Departure.DepartureElement Element(char routeType, string transition, ushort sequence, string fix, string description)
		{
			var e = ArincDB.Departure.DepartureElement.Create();
			e.RouteType = routeType;
			e.TransitionIdentifier = new String5(transition);
			e.SequenceNumber = sequence;
			e.FixID = new String5(fix);
			e.WaypointDescriptionCode = new String5(description);
			return e;
		}

		static NavDB.FixInfo Fix(string name, double lat, double lon)
		{
			return new NavDB.FixInfo { FixName = new String5(name), Location = Coordinate.FromDegrees(lat, lon) };
		}
	}
}
