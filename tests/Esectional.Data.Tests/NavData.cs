using System.Collections.Generic;
using System.IO;
using lorriRo;
using lorriRo.Data;

namespace Esectional.Data.Tests
{
	/// <summary>
	/// The small navigation data set shipped in 002_lorriRo/data/navdb (three airports with runways
	/// and frequencies, navaids, fixes, an airway), written with the
	/// code's own serializers; the tests open a copy of it.
	/// </summary>
	public static class NavData
	{
		public static readonly Coordinate Seatac = Coordinate.FromDegrees(47.4490, -122.3093);
		public static readonly Coordinate BoeingField = Coordinate.FromDegrees(47.5300, -122.3020);
		public static readonly Coordinate Everett = Coordinate.FromDegrees(47.9063, -122.2816);

		public const string AirwaysFile = "Airways.db";
		public const string ProceduresFile = "Procedures.db";
		static readonly object openLock = new object();
		static string openDir;

		/// <summary>The shipped data (002_lorriRo/data/navdb), copied beside the tests.</summary>
		public static string ShippedDir
		{
			get { return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "navdb") + Path.DirectorySeparatorChar; }
		}

		/// <summary>Copies the shipped set into a fresh data folder once per run and opens it there.</summary>
		public static string Open()
		{
			lock (openLock)
			{
				if (openDir != null)
					return openDir;
				// The platform the desktop window starts with (managed memory blocks).
				if (Platform.Instance == null)
					Platform.Instance = new lorriRo.Platforms.Platform_iPad();
				// Nothing in the code sets the path separators the file helpers split on.
				if (Utilities.Paths.DirectorySeparatorChars == null)
					Utilities.Paths.DirectorySeparatorChars = new[] { '/', '\\' };
				Constants.AutoInitializeDataFiles = false;
				// As the map window's start does before any data file is read.
				NavDB.StaticString.Initialize();
				string dir = NewFolder();
				foreach (string file in Directory.GetFiles(ShippedDir))
					File.Copy(file, dir + Path.GetFileName(file));
				Constants.NavDBDir = dir;
				Constants.DataDir = dir;
				Airport.DataFilePath = dir + "airport.dat";
				Airport.Initialize(true);
				NavDB.NavaidInfo.DataFilePath = dir + NavDB.NAVAID_DB;
				NavDB.NavaidInfo.Initialize(true);
				NavDB.FixInfo.DataFilePath = dir + "fix3.dat";
				NavDB.FixInfo.Initialize(true);
				openDir = dir;
				return dir;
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
