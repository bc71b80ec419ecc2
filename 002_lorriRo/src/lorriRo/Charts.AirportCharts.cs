/*
 * Builds the chart sets for an airport from a per-state condo archive and caches them in
 * NavDB.Cache under a key made from airport, state, folder and prefix. DoChartsExistForAirport
 * only checks whether any matching file exists. LoadAirportCharts groups the non-.geo filenames
 * into FileSets through AddChartFile, keyed by NiceName. It then attaches georeference data from
 * .geo files to sets whose FaaFilename matches, orders the pages in each set and the sets
 * themselves, and numbers the sets. FileSet takes its airport, type and name from a filename
 * regex, and File is one page that orders by page number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using lorriRo.Data;

namespace lorriRo
{
    /// <summary>
    /// NOT THREAD SAFE
    /// </summary>
    public partial class Charts
    {
        public partial class AirportCharts
        {
            /// <summary>
            /// Returns true when the cache holds a non-empty ChartList for this key, or when the
            /// state condo lists at least one file for the airport filter. isFileMissing is only
            /// ever set to true here and never cleared, so callers must initialise it. Any
            /// exception gives false.
            /// </summary>
            public static bool DoChartsExistForAirport(string airportCode, string stateCode, string sourceFolder, string filenamePrefix, ref bool isFileMissing)
            {
                // The key joins the raw arguments with no separators, before stateCode is replaced
                // below, and is built the same way as in LoadAirportCharts so both methods share
                // cache entries.
                string key = "Charts" + airportCode + stateCode + sourceFolder + filenamePrefix;

                if (NavDB.Cache.ContainsKey(key))
                {
                    var cachedCharts = NavDB.Cache.Get(key) as ChartList;
                    // A cached value that is not a ChartList, or is an empty one, counts as no
                    // charts.
                    return cachedCharts != null && cachedCharts.Count > 0;
                }


                // A null or empty code, or one not contained in "NAE" as a substring, is replaced
                // by "US".
                if (string.IsNullOrEmpty(stateCode) || !"NAE".Contains(stateCode))
                    stateCode = "US";

                try
                {
                    var stateCondo = GetCachedStateCondo(stateCode, sourceFolder, filenamePrefix, false);
                    if (stateCondo == null)
                        isFileMissing = true;

                    if (stateCondo != null)
                    {
                        var filter = airportCode;
                        // Only a DBIndex condo gets the looked-up suffix appended to the airport
                        // code; other condo types filter by the bare code.
                        if (stateCondo is CondoFile.DBIndex)
                            filter += StringTable.Lookup(38036);

                        var list = stateCondo.GetFileList(filter);
                        if (list != null && list.Count > 0)
                            return true;
                    }

                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
                
            }

            public static Dictionary<string, AirportCharts> AptChartsCache = new Dictionary<string, AirportCharts>();

            /// <summary>
            /// Returns the cached list with changed=false when present. Otherwise it builds, caches
            /// and re-reads the list. changed ends true only when nothing could be cached: for
            /// example, no condo and zero charts, or an exception, which yields a new empty list.
            /// </summary>
            private ChartList LoadAirportCharts(string airportCode, string stateCode, string sourceFolder, string filenamePrefix, out bool changed)
            {
                CondoFile stateCondo = null;
                string key = "Charts" + airportCode + stateCode + sourceFolder + filenamePrefix;

                if (NavDB.Cache.ContainsKey(key))
                {
                    changed = false;
                    return (ChartList)NavDB.Cache.Get(key);
                }

                // The .cycle file name uses the state code as passed, before the "US" fallback.
                // When the file is absent, every set gets DateTime.MinValue as its expiration.
                string expirationFilename = Path.Combine(sourceFolder, filenamePrefix + stateCode + ".cycle");
                DateTime expirationDate = DateTime.MinValue;
                if (Utilities.Paths.FileExists(expirationFilename))
                    expirationDate = ReadExpirationDate(expirationFilename, "Valid until:");

                if (string.IsNullOrEmpty(stateCode) || !"NAE".Contains(stateCode))
                    stateCode = "US";

                var charts = new ChartList();


                try
                {
                    var fileSets = new Dictionary<string, FileSet>();
                    stateCondo = GetCachedStateCondo(stateCode, sourceFolder, filenamePrefix, true);
                    // A missing condo marks the result as changed. Together with the cache
                    // condition below, an empty result from a missing condo is not cached, so the
                    // next call tries again.
                    changed = stateCondo == null;

                    string filter;
                    if (stateCondo is CondoFile.DBIndex)
                        filter = airportCode + StringTable.Lookup(38036);
                    else
                        filter = (airportCode == null) ? "" : airportCode;

                    var filenames = (stateCondo != null) ? stateCondo.GetFileList(filter) :
                        new List<string>();

                    // First pass: the image files create the sets, so the second pass can find a
                    // set for each .geo file.
                    foreach (var filename in filenames)
                    {
                        if (!filename.EndsWith(".geo"))
                            AddChartFile(airportCode, stateCode, filename, fileSets, stateCondo, expirationDate);
                    }

                    foreach (var filename in filenames)
                    {
                        if (filename.EndsWith(".geo"))
                        {
                            // The text after the looked-up separator, minus the trailing ".geo",
                            // lowercased. Example: a separator at index 5 in a 20-character name
                            // gives Substring(6, 10), which stops just before ".geo" at index 16.
                            // If the separator is absent, IndexOf gives -1 and the substring
                            // starts at 0.
                            var startOfFilename = filename.IndexOf(StringTable.Lookup(46263));
                            var faaFilename = filename.Substring(startOfFilename + 1, filename.Length - startOfFilename - 5).ToLower();
                            // Every set with a matching FaaFilename gets its own GeoRefData, read
                            // afresh from the condo.
                            foreach (var set in fileSets.Values)
                            {
                                if (set.FaaFilename == faaFilename)
                                {
                                    // The flag and an empty GeoRefData are set before the read, so
                                    // they remain in place even when the condo returns no stream
                                    // for this name.
                                    set.HasGeorefInfo = true;
                                    set.GeorefInfo = new GeoRefData();
                                    byte[] buffer;
                                    // The using blocks dispose of the condo stream and the
                                    // BinaryReader once deserialization is done.
                                    using (var file = stateCondo.GetFile(filename, out buffer))
                                    {
                                        if (file != null)
                                        {
                                            using (var reader = new BinaryReader(file))
                                            {
                                                set.GeorefInfo.BinDeserialize(reader);
                                            }
                                        }
                                        else
                                            Log.Warn("Airport chart has GeoRef filename we didn't find in condo - {0}", filename);
                                    }
                                }
                            }
                        }
                    }
    
                    charts = new ChartList(fileSets.Values);
    
                    // A linear check skips Sort when the pages already increase. Example: page
                    // numbers 1,3,2 fail at i=2 because 3>2, and File.CompareTo then sorts them to
                    // 1,2,3.
                    foreach (var set in charts)
                    {
                        if (set.Filenames.Count <= 1)
                            continue;

                        bool isSorted = true;
                        Charts.File lastFile = set.Filenames[0];

                        // sort into increasing page nums
                        for (int i = 1; i < set.Filenames.Count; i++)
                        {
                            var file = set.Filenames[i];
                            if (lastFile.PageNum > file.PageNum)
                            {
                                isSorted = false;
                                break;
                            }

                            lastFile = file;
                        }
    
                        if (!isSorted)
                            set.Filenames.Sort();
                    }

                    // The order of the sets comes from FileSet's own CompareTo.
                    if (charts.Count > 1)
                        charts.Sort();
    
                    // After sorting, each set's Index is set to its 0-based position in the list.
                    int i2 = 0;
                    foreach (var set in charts)
                    {
                        set.Index = i2;
                        i2++;
                    }

                    // The list is cached for 300 when the condo was found, even if the list is
                    // empty, or when any charts were built.
                    if (!changed || charts.Count > 0)
                        NavDB.Cache.Add(key, charts, 300);
                }
                catch (Exception exc)
                {
                    Log.Error("Exception when getting airport charts for '{0}' in '{1}' ({2})", airportCode, stateCode, exc);
                }


                // Reading back from the cache returns the cached instance after a successful load.
                // If nothing was stored, the caller gets changed=true and a new empty list.
                if (NavDB.Cache.ContainsKey(key))
                {
                    changed = false;
                    return (ChartList)NavDB.Cache.Get(key);
                }

                // there are none
                changed = true;
                return new ChartList();
            }


            /// <summary>
            /// Finds datePrefix case-insensitively and takes the text after it up to the next CRLF,
            /// then parses it with Utilities.ParseDate. If the prefix or the CRLF is not found, or
            /// parsing fails or yields MinValue, the result is DateTime.MinValue.
            /// </summary>
            private static DateTime ReadExpirationDate(string filename, string datePrefix)
            {
                string contents = Utilities.ReadTextFile(filename);
                DateTime validDate = DateTime.MinValue;

                int start = contents.ToLower().IndexOf(datePrefix.ToLower());
                if (start > 0)
                {
                    var end = contents.IndexOf("\r\n", start + 1);
                    if (end > 0)
                    {
                        // Length is end minus start minus prefix length. Any whitespace after the
                        // prefix is passed on to ParseDate as it is.
                        string dateStr = contents.Substring(start + datePrefix.Length, end - start - datePrefix.Length);

                        DateTime parsedDate = DateTime.MinValue;
                        try
                        {
                            parsedDate = Utilities.ParseDate(dateStr);
                        }
                        catch (Exception)
                        {
                        }

                        // A parse exception is swallowed, so MinValue here simply means that no
                        // usable date was found.
                        if (parsedDate != DateTime.MinValue)
                            validDate = parsedDate;
                    }
                }

                return validDate;
            }

            /// <summary>
            /// Parses the filename into a new FileSet and works out the page number of this file.
            /// The file is then appended to the set that shares its NiceName, and a new set is
            /// created only for an unseen name.
            /// </summary>
            void AddChartFile(string airportCode, string stateCode, string filename, Dictionary<string, FileSet> fileSets, CondoFile stateCondo, DateTime expirationDate)
            {
                FileSet set = new FileSet();
                set.PopulateFromFilename(filename);
                set.ExpirationDate = expirationDate;

                // The page defaults to 1. The two looked-up markers are removed from NiceName and
                // make the page 2 or 3, so these files merge into the same set as the base name.
                int index = 1;
                FileSet found;

                set.State = stateCode;
                set.AirportCode = airportCode;
                set.CondoFile = stateCondo;

                if (set.NiceName.Contains(StringTable.Lookup(56493)))
                {
                    set.NiceName = set.NiceName.Replace(StringTable.Lookup(56493), "");
                    index = 2;
                }
                else if (set.NiceName.Contains(StringTable.Lookup(56502)))
                {
                    set.NiceName = set.NiceName.Replace(StringTable.Lookup(56502), "");
                    index = 3;
                }
                else
                {
                    int pageNum = filename.IndexOf(StringTable.Lookup(56511));
                    if (pageNum > 0)
                        index = Convert.ToInt32(Conversion.Val(filename.Substring(pageNum + 4, 4)));
                }

                // A filename that the regex did not match leaves NiceName null, and a name emptied
                // by marker removal is also dropped.
                if (string.IsNullOrEmpty(set.NiceName))
                    return;

                // For an existing name the new set is discarded. Only the file is added, so the
                // metadata of a set comes from the first file seen with that name.
                if (fileSets.ContainsKey(set.NiceName))
                    found = fileSets[set.NiceName];
                else
                {
                    found = set;
                    fileSets.Add(found.NiceName, found);
                }

                // Each File keeps a back-reference to the set that owns it.
                found.Filenames.Add(new File(filename, index, found));
            }

            public static Dictionary<string, CondoFile> UncachedAirportResults = new Dictionary<string, CondoFile>();
        }

        

        /// <summary>
        /// Represents an image file of a chart, such as one page of an airport page
        /// </summary>
        public class File : IComparable
        {
            public File(string filename, int pagenum, FileSet chartFiles)
            {
                Filename = filename;
                ChartFiles = chartFiles;
                PageNum = pagenum;
            }

            public string Filename;
            public int PageNum;
            public int X;
            public int Y;
            public int Rotate;
            public FileSet ChartFiles;
            public double Zoom = 1;

            public override string ToString()
            {
                return "File: " + Filename + "-" + PageNum + ".png";
            }

            /// <summary>
            /// Orders by PageNum alone, so pages with equal numbers compare as equal. The argument
            /// is cast directly to File.
            /// </summary>
            public int CompareTo(Object obj)
            {
                return PageNum.CompareTo(((File)obj).PageNum);
            }

        }


        /// <summary>
        /// A List of FileSet whose ContainsChart matches by UniqueID, not by reference, using a
        /// linear scan.
        /// </summary>
        public class ChartList : List<FileSet>
        {
            public ChartList() { }
            public ChartList(int capacity) : base(capacity) { }
            public ChartList(IEnumerable<FileSet> charts) : base(charts) { }

            public bool ContainsChart(FileSet chart)
            {
                string uniqueID = chart.UniqueID;
                foreach (var check in this)
                {
                    if (check.UniqueID == uniqueID)
                        return true;
                }

                return false;
            }
        }


        public partial class FileSet : IComparable, IEquivalence, IHistoryItem
        {
            public Time HistoryIgnoreTimeout;

            /// <summary>
            /// A static counter incremented in the constructor, so the first FileSet created gets
            /// _ID 1.
            /// </summary>
            private static int nextId;
            public int _ID;

            public string AirportCode;

            private Airport.Header airportHeader;

            public string State;
            public int Index;
            public string NiceName;
            private Type chartType;
            public string FaaFilename;
            public CondoFile CondoFile;
            public GeoRefData GeorefInfo;
            public DateTime ExpirationDate = DateTime.MinValue;

            public GeoRectangle? LastRenderedGeoArea;
            public Coordinate LastRenderedTopLeftCorner;
            public Coordinate LastRenderedBottomLeftCorner;
            public Coordinate LastRenderedTopRightCorner;

            public Distance LastDistanceFromMapCenter;
            public Coordinate LastMapCenter;
            public int LastMapScale;

            public bool HasGeorefInfo;
            private static bool defaultNightMode;

            public bool IsNightMode;
            /// <summary>
            /// History additions are ignored while the application time is before
            /// HistoryIgnoreTimeout.
            /// </summary>
            bool lorriRo.Data.IHistoryItem.IgnoreAdd { get { return Time.ApplicationTime < HistoryIgnoreTimeout; } }

            bool isDisplayed;

            public int Page;
            private string cachedKey;
            private static FileSet sharedFileSet;
            private List<File> files = new List<File>();

            public FileSet()
            {
                _ID = ++nextId;
            }

            public override string ToString()
            {
                FlightPlan plan = AppState.ActiveFlightPlan;
                // The procedure and path IDs appear only when the active flight plan has a
                // procedure loaded for this set.
                if (IsProcedureLoaded(plan))
                    return AirportCode + StringTable.Lookup(57162) + _ID + StringTable.Lookup(46917) + ChartType + StringTable.Lookup(36245) + NiceName + StringTable.Lookup(36245) + GetLoadedProcedureID(plan) + StringTable.Lookup(46263) + GetLoadedPathID(plan) + StringTable.Lookup(36853);

                return AirportCode + StringTable.Lookup(57162) + _ID + StringTable.Lookup(46917) + ChartType + StringTable.Lookup(36245) + NiceName + StringTable.Lookup(36853);
            }

            public bool IsPinned
            {
                get { return AppState.ActiveFlightPlan.IsPlatePinned(this); }
            }

            public Airport.Header Airport
            {
                get
                {
                    // The header is looked up by AirportCode on first use and kept afterwards.
                    // Sketch charts never trigger the lookup.
                    if (airportHeader.IsNull && ChartType != Type.Sketch)
                    {
                        // since we don't always know the airport code, now is the time
                        airportHeader = NavDB.Find.AirportByCode(AirportCode);
                    }

                    return airportHeader;
                }
                set
                {
                    airportHeader = value;
                    // Setting the header also brings AirportCode into line with the header's code.
                    if (airportHeader.AirportCode.StringValue != AirportCode)
                        AirportCode = airportHeader.AirportCode.StringValue;
                }
            }


            

            /// <summary>
            /// This sets the ChartType from a chart type code
            /// </summary>
            public void SetChartType(string typeCode)
            {
                ChartType = ParseChartType(typeCode);
            }

            public Type ChartType
            {
                get { return chartType; }
                private set { chartType = value; }
            }

            /// <summary>
            /// An exact match in s_ChartTypeNames is cast through byte, so a name's position must
            /// equal its Type value. Otherwise looked-up alternative codes are tried, and anything
            /// else is logged and becomes Unknown.
            /// </summary>
            public static Type ParseChartType(string typeCode)
            {
                int i = s_ChartTypeNames.IndexOf(typeCode);
                if (i >= 0)
                {
                    return (Type)(byte)i;
                }

                if (typeCode == StringTable.Lookup(44883))
                    return Type.Approach;
                if (typeCode == StringTable.Lookup(44239))
                    return Type.STAR;
                if (typeCode == StringTable.Lookup(57165) || typeCode == StringTable.Lookup(57169))
                    return Type.Diagram;
                if (typeCode == StringTable.Lookup(44890))
                    return Type.Minimums;
                if (typeCode == StringTable.Lookup(44887) || typeCode == StringTable.Lookup(57173) || typeCode == StringTable.Lookup(57177))
                    return Type.Departure;
                if (typeCode == StringTable.Lookup(57181))
                    return Type.Hotspot;
                if (typeCode == StringTable.Lookup(54373))
                    return Type.Legend;
                if (typeCode == StringTable.Lookup(57249))
                    return Type.Unknown;
                if (typeCode == StringTable.Lookup(57253))
                    return Type.Sketch;

                Log.Warn("Unknown airport chart type code: '{0}'", typeCode);
                return Type.Unknown;
            }

            public void PopulateFromFilename(string filename)
            {
                Regex regEx;
                // A new Regex is built on every call. Matching runs on the uppercased filename and
                // reads the named groups AIRPORT, PAGE, CHARTTYPE and CHARTNAME.
                regEx = new Regex(StringTable.Lookup(56460));
                string page;
                Match match = regEx.Match(filename.ToUpper());
                // Without a match, no field is changed, so NiceName stays null and AddChartFile
                // drops the file.
                if (match.Success)
                {
                    AirportCode = match.Groups["AIRPORT"].Value;
                    page = match.Groups["PAGE"].Value;
                    // Lowercased so it compares equal to the lowercased .geo name extracted in
                    // LoadAirportCharts.
                    FaaFilename = page.ToLower();
                    SetChartType(match.Groups["CHARTTYPE"].Value);
                    NiceName = match.Groups["CHARTNAME"].Value.Trim();
                }
            }
        }
    }
}
