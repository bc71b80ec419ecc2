/*
 * Keeps the airport search settings in one integer on the shared app state. The low byte holds the
 * chosen results type, and bits 8 to 11 hold four on/off airport filters. The filter properties
 * change single bits through SetFlag, while the results type setter rewrites only the low byte, so
 * neither side disturbs the other. Also defines a search result for a bare coordinate, the results
 * type enum and an empty reference point.
 */
namespace lorriRo {
    public partial class NavDB {
        public static partial class Find {

            public static partial class Filter {
                /// <summary>
                /// Returns early when the bit already has the wanted value. Otherwise index picks
                /// the bit: index 9 gives mask 512, which is ORed in to set the bit or ANDed out
                /// through its complement to clear it.
                /// </summary>
                public static void SetFlag(int index, bool val) {
                    if(GetFlag(index) == val) return; //No change

                    var flagVal = 1 << index;

                    if(val) {
                        AppState.StateStore.AirportSearchFilterFlags |= flagVal;
                    }
                    else {
                        AppState.StateStore.AirportSearchFilterFlags &= ~flagVal;
                    }
                }

                public static int SearchScopeFlags() { return AppState.StateStore.AirportSearchFilterFlags; }

                public static ResultsType ResultsType {
                    get {
                        // Only the low byte encodes the type. Any value above AllTypes (6), such
                        // as 7, reads back as FilteredAirports, while 3 reads back as
                        // Intersections.
                        int x = AppState.StateStore.AirportSearchFilterFlags & 0xff;
                        if(x > (int)ResultsType.AllTypes) return ResultsType.FilteredAirports;
                        return (ResultsType)x;
                    }
                    // The 0xff00 mask keeps only bits 8 to 15, so the filter flags survive while
                    // bits above 15 are cleared on assignment.
                    set {
                        // we must tell NavaidLayer when we are searching for fixes due to performance optimization
                        NavaidLayer.IsCurrentlySearchingForFixes = (value == ResultsType.Intersections);

                        // never change search scope flags
                        AppState.StateStore.AirportSearchFilterFlags = (AppState.StateStore.AirportSearchFilterFlags & 0xff00) | (int)value;
                    }
                }

                /// <summary>
                /// Bits 8 to 11 back this property and the three after it, inside the 0xff00 range
                /// that the results type setter preserves.
                /// </summary>
                public static bool FilterAirportsByRunwayLengthType {
                    get { return GetFlag(8); }
                    set { SetFlag(8, value); }
                }

                /// <summary>Filter airports by whether they have fuel.</summary>
                public static bool FilterAirportsByFuel {
                    get { return GetFlag(9); }
                    set { SetFlag(9, value); }
                }

                /// <summary>Filter airports by whether they have a lighted runway.</summary>
                public static bool FilterAirportsByLightedRunway {
                    get { return GetFlag(10); }
                    set { SetFlag(10, value); }
                }

                /// <summary>Filter airports by whether they have plates.</summary>
                public static bool FilterAirportsByHasPlates {
                    get { return GetFlag(11); }
                    set { SetFlag(11, value); }
                }
            }

            /// <summary>
            /// Code and name are the same text built from the coordinate, and both match methods
            /// need exact string equality with it.
            /// </summary>
            public class LatLonSearchResult : GeoSearchable {

                private Coordinate searchLocation;

                public LatLonSearchResult(Coordinate location) {
                    searchLocation = location;
                }

                public override string ObjectCity { get { return ""; } }
                public override string ObjectCode { get { return "lat,lon "+searchLocation.ToSmallString(); } }
                public override bool ObjectCodeMatches(string code) { return ObjectCode == code; }
                public override Coordinate ObjectLocation { get { return searchLocation; } }
                public override string ObjectName { get { return "lat,lon "+ searchLocation.ToSmallString(); } }
                public override bool ObjectNameMatches(string name) { return name == ObjectName; }
                public override string ObjectState { get { return ""; } }
                public override string ObjectType { get { return "lat,lon "; } }
            }

            /// <summary>
            /// The byte base lets a value fit the low byte of the flags. AirportsOnlyUSLike and
            /// PreferredAirports equal FilteredAirports (1), and All and Nearest equal AllTypes
            /// (6).
            /// </summary>
            public enum ResultsType : byte {
                AllAirports, FilteredAirports, NavaidsVORs, Intersections, CustomWaypoints, Airways, AllTypes,
                AirportsOnlyUSLike = FilteredAirports, PreferredAirports = FilteredAirports, All = AllTypes, Nearest = AllTypes
            }
        }

        /// <summary>Represents a null reference point</summary>
        public class NullRefPoint : IReferencePoint {
            /// <summary>
            /// Shared instance with a null ID; assignments to Location are dropped, so it always
            /// reports Coordinate.Null.
            /// </summary>
            public static readonly NullRefPoint Instance = new NullRefPoint();
            public string ID { get { return null; } }
            public Coordinate Location { get { return Coordinate.Null; } set { } }
        }

    }
}
