/*
 * Loads an airport's chart files from a plates root and a diagrams root, merges them into
 * AllCharts, and sorts each entry into a per-type list, with a small per-airport instance cache in
 * front. PlateDataPair holds a chart as a serialized string and rebuilds its FileSet from that
 * string on first access; both directions use the active flight plan. GetCachedStateCondo finds a
 * state's searchable index file. It keeps the result either in a local map or in the shared NavDB
 * cache, depending on the caller's flag.
 */
using System.Collections.Generic;
using System.IO;

using lorriRo.Data;

using static lorriRo.Utilities;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class Controller
        {
            public partial class PlateSetData
            {
                public partial class PlateDataPair
                {
                    /// <summary>
                    /// Stores only the serialized form; Plate rebuilds the FileSet from it when
                    /// first read.
                    /// </summary>
                    public static PlateDataPair Create(string data) { return new PlateDataPair(data, null); }
                    public static PlateDataPair Create(FileSet plate)
                    {
                        if (plate == null)
                            return null;
                        // A null plate yields a null pair, not a pair with no data; the live
                        // FileSet is kept with its string so Plate does not need to parse it.
                        return new PlateDataPair(plate.ToSerializedString(AppState.ActiveFlightPlan, true), plate);
                    }
                    private PlateDataPair(string data, FileSet plate) { Data = data; fileSet = plate; }
                    public FileSet Plate
                    {
                        get
                        {
                            // The parsed result is cached; if parsing gives null, the field stays
                            // null and the next read parses again.
                            if (fileSet == null)
                                fileSet = FileSet.FromSerializedString(AppState.ActiveFlightPlan, Data);

                            return fileSet;
                        }
                    }
                }
            }
        }

        public partial class AirportCharts
        {
            private const string StateCodeList = "AK,AL,AR,AZ,CA,CO,CT,DC,DE,FL,GA,HI,IA,ID,IL,IN,KS,KY,LA,MA,MD,ME,MI,MN,MO,MS,MT,NC,ND,NE,NH,NJ,NM,NV,NY,OH,OK,OR,PA,PR,RI,SC,SD,TN,TX,UT,VA,VI,VT,WA,WI,WV,WY";
            public bool ArePlatesMissing, AreDiagramsMissing;
            public ChartList AllCharts;
            public string AirportCode, StateCode;

            #region Dictionaries and Sorting Stuff
            /// <summary>
            /// Expects existing to be present both in AllCharts and in the list chosen by the new
            /// chart's type, so both charts should share a type.
            /// </summary>
            public void ReplaceChart(FileSet existing, FileSet chart) {
                int index = AllCharts.IndexOf(existing);
                AllCharts[index] = chart;
                ChartList list = GetListByType(chart.ChartType);
                index = list.IndexOf(existing);
                list[index] = chart;
            }

            public ChartList GetListByType(Type chartType) {
                switch (chartType) {
                    case Type.Approach: return Approaches;
                    case Type.Departure: return Departures;
                    case Type.STAR: return STARs;
                    case Type.Diagram: return AirportDiagrams;
                    case Type.Minimums: return Minimums;
                    default: return null;
                }
            }

            /// <summary>
            /// Passing no plates directory loads diagrams only, and the result bypasses
            /// AptChartsCache.
            /// </summary>
            public static AirportCharts CreateDiagramsOnly(string airportCode, string stateCode) {
                return new AirportCharts(airportCode, stateCode, null, Constants.AptDiagramsDir);
            }
            public static AirportCharts Create(string airportCode, string stateCode) {
                AirportCharts charts;
                // The cache is keyed by airport code alone, so a different stateCode for a cached
                // airport still returns the cached instance.
                if (AptChartsCache.TryGetValue(airportCode, out charts))
                    return charts;

                charts = new AirportCharts(airportCode, stateCode, Constants.PlatesDir, Constants.AptDiagramsDir);
                // Caps the cache by emptying it completely rather than evicting one entry: with
                // three airports cached, a fourth clears all three and leaves only itself.
                if (AptChartsCache.Count >= 3)
                    AptChartsCache.Clear();

                AptChartsCache.Add(airportCode, charts);
                return charts;
            }

            /// <summary>
            /// Possibly avoids instantiating an AirportCharts.
            /// </summary>
            public static ChartList GetCharts(string airportCode, string stateCode, Type chartType) {
                AirportCharts instance = Create(airportCode, stateCode);
                switch (chartType) {
                    case Type.Approach: return instance.Approaches;
                    case Type.Departure: return instance.Departures;
                    case Type.STAR: return instance.STARs;
                    case Type.Minimums: return instance.Minimums;
                    case Type.Diagram: return instance.AirportDiagrams;
                    default: return null;
                }
            }
            #endregion

            #region Instance Ctor / Fields
            public ChartList AirportDiagrams = new ChartList(), Approaches = new ChartList(),
                Departures = new ChartList(), STARs = new ChartList(), Minimums = new ChartList();
            public AirportCharts(string airportCode, string stateCode, string rootPlatesDirectory, string rootAptDiagramsDirectory)
            {
                AirportCode = airportCode;
                StateCode = stateCode;
                ChartList plateCharts = null;
                // Plates load only when no SubscriptionManager exists or it grants data access;
                // otherwise ArePlatesMissing keeps its default of false.
                if (rootPlatesDirectory != null && (SubscriptionManager.Instance == null || SubscriptionManager.Instance.HasDataAccess))
                    plateCharts = LoadAirportCharts(airportCode, stateCode, rootPlatesDirectory, "", out ArePlatesMissing);

                // Diagrams are read with a looked-up filename prefix, while plates use an empty
                // prefix.
                ChartList diagramCharts = ((rootAptDiagramsDirectory != null) ? LoadAirportCharts(airportCode, stateCode, rootAptDiagramsDirectory, StringTable.Lookup(43891), out AreDiagramsMissing) : null);
                AllCharts = new ChartList();
                if (plateCharts != null)
                    AllCharts.AddRange(plateCharts);

                if (diagramCharts != null)
                    AllCharts.AddRange(diagramCharts);

                foreach (FileSet item in AllCharts) {
                    ChartList listByType = GetListByType(item.ChartType);
                    if (listByType == null)
                        continue;

                    // A diagram empties its type list before being added, and diagrams follow
                    // plates in AllCharts, so that list ends holding only the last such diagram.
                    if (item.IsDiagram)
                        listByType.Clear();

                    listByType.Add(item);
                }
            }
            #endregion

            public static CondoFile GetCachedStateCondo(string stateCode, string rootDirectory, string filenamePrefix, bool addToCache) {
                // The key combines state, directory and prefix, so the same state under another
                // root or prefix is cached separately.
                string cacheKeyForState = StringTable.Lookup(56651) + stateCode + rootDirectory + filenamePrefix;
                if (NavDB.Cache.ContainsKey(cacheKeyForState))
                    return (CondoFile)NavDB.Cache.Get(cacheKeyForState);

                CondoFile condoFile = null;
                // A state with no index file, or one whose index creation threw, gives null; null
                // is never stored, so the file check repeats on each call.
                if (!UncachedAirportResults.TryGetValue(cacheKeyForState, out condoFile)) {
                    if (Utilities.Paths.FileExists(Path.Combine(rootDirectory, filenamePrefix + stateCode + StringTable.Lookup(56662)))) {
                        try {
                            condoFile = CondoFile.SearchableIndex.Create(rootDirectory, filenamePrefix + stateCode);
                        } catch (System.Exception) {
                            // ignored
                        }
                    }

                    // Results not meant for the shared cache are kept locally, so a later call
                    // with addToCache set can promote them without rebuilding the index.
                    if (!addToCache && condoFile != null)
                        UncachedAirportResults.Add(cacheKeyForState, condoFile);
                }

                // An entry whose underlying file has disappeared is dropped from the local map and
                // null is returned.
                if (condoFile != null && !condoFile.CondoFilename.FileExists()) {
                    condoFile = null;
                    if (UncachedAirportResults.ContainsKey(cacheKeyForState))
                        UncachedAirportResults.Remove(cacheKeyForState);
                }

                // Promotion moves the entry out of the local map into NavDB.Cache, so later calls
                // are answered by the first check.
                if (addToCache && condoFile != null) {
                    if (UncachedAirportResults.ContainsKey(cacheKeyForState))
                        UncachedAirportResults.Remove(cacheKeyForState);

                    NavDB.Cache.Add(cacheKeyForState, condoFile, 600);
                }

                return condoFile;
            }
        }
    }
}
