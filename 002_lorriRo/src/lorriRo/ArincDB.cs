using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;
using static lorriRo.NavDB;

namespace lorriRo {
  /// <summary>
  /// Our interface to the Arinc 424 database dile (data file).
  /// </summary>
  public partial class ArincDB {
    public static int DataFileFormatVersion = 1006;
    public static ArincDB Instance = new ArincDB();

    // Change history:
    //  1001 - First version of DataFile
    //  1002 - Made AirportProcedures into a serializable object.
    //  1003 - Used Approach Procedure for Waypoint Fixes (TarGeoDB version 2005.23)
    //  1004 - First Terminal area procedure (STAR-TERM) - initial release
    //  1005 - FAF (GPS APCH)fix
    //  1006 - SIDS (DEP)

    //  IMPORTANT - NOTE THAT THE REAL FORMAT IS IN Data.DataFile

    public static int CurrentFormatVersion = 1006;
    public static readonly string DatabaseFilepath = Constants.DataDir + "/Procedures.db";
    public static DataFile<AirportProcedures.Header, AirportProcedures> s_DataFile;

    private Charts.FileSet lastChart;
    private IProcedure currentProcedure;

    public static Dictionary<uint, AirportProcedures> ProcedureCache = new Dictionary<uint, AirportProcedures>();
    private static int unmatchedLookups = 0;

    public static Dictionary<uint, int> ProcIndexCache = new Dictionary<uint, int>();

    private static Dictionary<string, int> fixIndexes = new Dictionary<string, int>();

    public static Dictionary<string, bool> FixesUsed = new Dictionary<string, bool>();
    public static Dictionary<string, bool> FixesNotFound = new Dictionary<string, bool>();

    protected static ILoadedProcedure s_LoadingProcedureInProgress;

    public static int FindMinVertSpeedFPM(Speed speed, out int speedFPM) {
      speedFPM = speed.ToDistancePerMinute().Feet; // FPM
      // At 120 kt, about 12,150 ft/min over the ground, tan(5°) ≈ 0.0875 gives about 1,063 ft/min.
      return (int)(speedFPM * Math.Tan(Angle.Degrees2Radians(5)));     // Minimum glide path of 5 degrees => vs == speed * Math.tan(angle)
    }

    public static DataFile<AirportProcedures.Header, AirportProcedures> DataFile {
      get {
        if (s_DataFile == null) {
          if (File.Exists(DatabaseFilepath)) {
            // Opened only if the file exists; otherwise the property stays null and is checked
            // again on every read, so callers must handle a null DataFile.
            if (s_DataFile == null) s_DataFile = new DataFile<AirportProcedures.Header, AirportProcedures>(DatabaseFilepath, new AirportProcedures.Header.Serializer(), null, DataFileFormatVersion, true);
            s_DataFile.Uses4CharacterID = true;
            // The version actually read from the file replaces the compiled-in value.
            CurrentFormatVersion = s_DataFile.FormatVersion;
          }
        }
        return s_DataFile;
      }
    }

    public bool DoesChartHaveProcedures(Charts.FileSet chart) { return FindHeaderIndex(chart.Airport) >= 0; }

    public IProcedure GetProcedureForChart(Charts.FileSet chart) {
      if (chart == null)
        return null;
      // One-entry memo keyed by reference, so only the same FileSet instance hits it; a null
      // result is cached as well.
      if (chart == lastChart)
        return currentProcedure;
      var procs = GetProceduresForAirport(chart.Airport);
      if (procs == null) {
        Log.WarnLimited(StringTable.Lookup(22311), chart);
        currentProcedure = null;
      } else {
        currentProcedure = procs.GetProcedureForChartByName(chart);

        if (currentProcedure == null)
          Log.WarnLimited("ArincDB.GetProcedureForChart - Chart had null procedure!", chart);
      }

      lastChart = chart;
      return currentProcedure;
    }

    /// <summary>
    /// Finds the procedure for the specified airport and chart.
    /// NOTE: This function is not optimized and would be slow to repeatedly call.
    /// </summary>
    public AirportProcedures GetProceduresForChartAirport(Charts.FileSet plate, FlightPlan fp) {
      plate.Load();
      return GetProceduresForAirport(plate.Airport);
    }

    /// <summary>
    /// Finds the procedures for the specified airport
    /// </summary>
    public AirportProcedures GetProceduresForAirport(Airport.Header apt) {
      AirportProcedures ret = null;
      try {
        // Cached by the airport code value; the cache is cleared completely once it holds 7
        // airports, so the 8th lookup starts a new cache.
        if (ProcedureCache.TryGetValue(apt.AirportCode._value, out ret))
          return ret;

        var procIndex = FindHeaderIndex(apt);
        string icao = apt.MoreInfo.ICAO_Code;
        // An airport missing from the file gets an empty AirportProcedures, but only with a
        // non-null ICAO code of up to 5 characters; the empty set is cached too.
        if (procIndex < 0) {
          if (icao == null || icao.Length > 5)
            return null;
          ret = new AirportProcedures { AirportID_ICAO = apt.MoreInfo.ICAO_Code.ToUpper() };    // New one
        } else {
          AirportProcedures.Header info = DataFile.Headers[procIndex];
          ret = DataFile.DeserializeItem(info);
        }
        if (ProcedureCache.Count >= 7)
          ProcedureCache.Clear();
        ProcedureCache.Add(apt.AirportCode._value, ret);
      } catch (Exception err) {
        Log.Error("ArincDB.GetProceduresForAirport(Airport.Header) - exception", apt, err);
        // On any failure the caller still gets an empty set, not null, and nothing is cached; if
        // ICAO_Code itself is null this line throws as well.
        ret = new AirportProcedures { AirportID_ICAO = apt.MoreInfo.ICAO_Code.ToUpper() };    // New one
      }

      return ret;
    }

    /// <summary>
    /// Uses a cache to quickly find the index to AirportProcedures.Header for the specified 'a'.  Note that this index can change whenever we modify the procedures database!
    /// </summary>
    private int FindHeaderIndex(Airport.Header airport) {
      if (DataFile == null)
        return -1;
      int ret;
      // Misses are cached as -1 too, and the cache is never cleared here, so an entry can go stale
      // if the data file's headers change.
      if (ProcIndexCache.TryGetValue(airport.AirportCode._value, out ret))
        return ret;
      ret = SearchHeaderIndex(airport);
      ProcIndexCache.Add(airport.AirportCode._value, ret);
      return ret;
    }

    /// <summary>
    /// Finds the index of the AirportProcedures for the specified Airport.Header by searching the headers from the end.
    /// </summary>
    private int SearchHeaderIndex(Airport.Header airport) {

      string idIcao = airport.MoreInfo.ICAO_Code;
      string id4Char = airport.AirportCode.StringValue;

      if (id4Char.Length > 4) {
        unmatchedLookups++;
        return -1;
      }

      var idIndex = NavDB.StaticString.ConvertString4ToUint32(idIcao);
      var idIndex4 = NavDB.StaticString.ConvertString4ToUint32(id4Char);

      // Searches from the last header backwards, so when two headers share an id the later one
      // wins; for each header the ICAO id is checked before the 4-character code.
      int min = DataFile.Headers.Count - 1;
      while (min >= 0) {
        var info = DataFile.Headers[min];
        if (info.IdCode == idIndex)
          return min;
        // Fall back to 4 char
        if (info.IdCode == idIndex4)
          return min;
        min--;
      }

      return -1;
    }

    public ArincDB() { }

    /// <summary>
    /// Since procedures don't have airport codes we use a mapping from the path name to see if there is a procedure forthe chart AirportCode
    /// </summary>
    public static string GetPlateBaseName(Charts.FileSet plate) { return GetBaseName(plate.FaaFilename); }

    /// <summary>
    /// Converts from a file name to a base name (used to lookup path - NOT as a dictionary since there can be multiple paths per base name)
    /// </summary>
    static public string GetBaseName(string chartName) {
      // Cuts the extension, lowercases, then keeps the text before the first underscore, e.g.
      // "ABC_ILS12.PDF" gives "abc".
      var x = chartName.IndexOf('.');
      string name;
      if (x > 0)
        name = chartName.Substring(0, x).ToLower();
      else
        name = chartName.ToLower();
      int i = name.IndexOf('_');
      if (i < 0)
        return name;

      return name.Substring(0, i);
    }

    private static void IndexFixNames(params string[] args) {
      // Indexes start at 1; a repeated name throws because Dictionary.Add rejects duplicate keys.
      int index = 1;
      foreach (string arg in args)
        fixIndexes.Add(arg, index++);
    }

    /// <summary>
    /// Registers the use of a fix (adds the fixName to a HashTable for later use)
    /// </summary>
    public static void RegisterFixUse(string fixName) {
      if (FixesUsed.ContainsKey(fixName))
        return;
      FixesUsed.Add(fixName, true);
    }


    /// <summary>
    /// Initializes the path, adds the waypoint to the flight plan and maintains the appropriate global waypoint state.
    /// </summary>
    public static Waypoint InsertWaypointToFlightPlan(IProcedurePath path, ProcedureElement p, FlightPlan fp, ref int index, System.Collections.Generic.List<Waypoint> waypoints, ILoadedProcedure loadedProc, ProcedureElement prevEl) {
      // index must be at least 1, because the element is built relative to the route waypoint just
      // before the insert point.
      var atWP = fp.Route[index - 1];
      Waypoint wp = p.CreateWaypoint(path, fp, atWP);
      if (wp == null)
        return null;
      // The altitude is set from the previous element before the waypoint is inserted.
      p.SetWaypointTargetAltitude(wp, prevEl);
      wp.ProcedureOwner = loadedProc;
      wp.ProcedureElement = p;
      wp.ProcedureElementSeqNumber = p.SequenceNumber;
      _InsertWaypoint(wp, fp, ref index, waypoints, loadedProc);
      return wp;
    }

    /// <summary>
    /// Adds the specified waypoint to the flight plan (maintains the appropriate global waypoint state)
    /// </summary>
    protected static void _InsertWaypoint(Waypoint wp, FlightPlan fp, ref int index, System.Collections.Generic.List<Waypoint> waypoints, ILoadedProcedure loadedProc) {
      if (wp != null) {
        // index is advanced after each insert so that consecutive calls keep the waypoints in
        // procedure order; a null waypoint is skipped and index stays the same.
        fp.Route.Insert(index, wp);
        waypoints.Add(wp);
        index++;
      }
    }
  }
}
