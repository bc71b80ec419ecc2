/*
 * Part of the FlightPlan class: static and per-plan state, the direct-to workflow, and map popup
 * menus that add waypoints or toggle landings. A direct-to first replaces the active plan with a
 * new empty FlightPlan. It then feeds that plan an instruction string built from the guessed
 * departure point, the user's instruction and an optional altitude suffix. Last, it sets altitudes
 * from the aircraft's state and refreshes the route. The menu code merges nearby search results
 * into a PopupMenu, and the append flag picks which handler each item calls.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Drawing;

using lorriRo.Application;
using lorriRo.Data;
using lorriRo.MapLayers;
using static lorriRo.NavDB;
using static lorriRo.ArincDB;

#endregion

namespace lorriRo
{
    [XmlRoot]
    public partial class FlightPlan
    {
        #region Properties

        private static Airport.Header PendingAirport;
        private static Point PendingMouseLocation;
        private static string cachedActiveSavePath;
        public const string FileExtension = ".ifp";
        private static bool initialized;
        public static Dictionary<string, FlightPlan> Cache;
        private static StringBuilder logBuilder;
        private bool isDirty;
        private static ArincDB.Airway CurrentAirway;
        private static XmlSerializer planSerializer;

        /// <summary>
        /// Static readonly, so its false value is fixed once the type initializes and cannot be
        /// reassigned.
        /// </summary>
        public static readonly bool IsOnlineFilingSupported = false;

        public static int CurrentFormatVersion = 0;
        public static bool IsAcceptingSharedPlansPaused;
        public static bool IsSharingToOtherDevicesNow;
        public static Time EarliestTimeToAcceptSharedPlan;
        public static bool IsAutoUpdatingToSharedFlightPlanInProgress;
        public static string SharedFlightPlanSourceDevice;
        public static List<string> SharedPlanRejectionList;

        private TargetIndexChangedEventHandler targetIndexChangedHandler;
        private FlightPlanChangedEventHandler flightPlanChangedHandler;
        private Waypoint currentTarget;
        private Waypoint currentDeparture;
        private bool EventsSuppressed;
        private WaypointList routeList;
        /// <summary>
        /// XmlSerializer skips this field and every other [XmlIgnore] member, so they hold
        /// runtime-only state that is never written to or read back from a saved plan.
        /// </summary>
        [XmlIgnore]
        public ArincDB.ILoadedRoutePath ExpandedPath;
        [XmlIgnore]
        public string RestorePlanName;
        [XmlIgnore]
        public bool RestorePlanSaved;
        [XmlIgnore]
        public string RestorePlanData;
        [XmlIgnore]
        public string RestorePlates;
        /// <summary>
        /// Public and not marked [XmlIgnore], so XmlSerializer writes and reads it with the plan.
        /// </summary>
        public bool PreserveRestoredPlan = false;
        private bool isEnsuringReasonableAltitude;
        private bool DisplayPending;
        [XmlIgnore]
        public bool IsLoadingProcedureNow = false;
        private Waypoint LastAddedWaypoint;
        /// <summary>
        /// Nullable, so a plan can tell "never set" (null) apart from an explicit false.
        /// </summary>
        public bool? IgnoreAllAltitudes;
        private string dataCache;
        private string arrivalIdent;

        [XmlIgnore]
        public string LastSavedName = "";
        /// <summary>
        /// The element name is fixed so serialized plans keep the tag even if the field is renamed.
        /// </summary>
        [XmlElement("FiledRecordPath")]
        public string FiledRecordPath = "";
        [XmlElement("IsIFR")]
        public bool IsIFR = false;
        [XmlElement("IsSavedToList")]
        public bool IsSavedToList = false;
        [XmlIgnore]
        public bool IsAlternate = false;
        [XmlIgnore]
        public bool IsInitialized = false;
        [XmlIgnore]
        public Waypoint LastDirectToWaypoint = null;
        [XmlIgnore]
        public Time LastDirectToWaypointExpiration = Time.Null;
        [XmlIgnore]
        public bool DisableTurnInfo = false;

        private static int instanceCounter;
        private Waypoint activeWaypoint;
        private Time autoTargetExpiry;
        private Time targetChangeExpiry;
        private static Action<FlightPlan, ChangeEvent> AnyFlightPlanChangedHandler;
        private bool PlatesAreDirty;
        private static bool IfrDisclaimerShown;

        #endregion

        #region DirectTo

        public static bool ExecuteDirectTo(string directToInstructionString)
        {
            Charts.FileSet routeChart = null;

            Altitude cruiseAlt = Altitude.Null;
            string restrictionString = "";
            // The altitude path runs only when there is a router target, the instruction ends with
            // that target's ID, and a target altitude is known.
            if(AppState.MapEventRouter.TargetWaypoint!=null
                && directToInstructionString.EndsWith(AppState.MapEventRouter.TargetWaypoint.ID)
                && AppState.MapEventRouter.TargetWaypointAltitude.HasValue)
            {
                // Ends the in-progress edit on the current plan's route before
                // DirectTo_BeforeApplied replaces that plan.
                AppState.ActiveFlightPlan.Route.Edited.OnEnded(true, false, null);
                cruiseAlt = AppState.MapEventRouter.TargetWaypointAltitude.Value;
                // Captured now so the chart can be shown again after the plan is rebuilt.
                routeChart = Charts.Controller.PlateOverlay.CurrentChart;
                // Builds an "at or above" suffix from the altitude, e.g. 5500 ft gives "/..5500A".
                restrictionString = "/.." + cruiseAlt.Feet + "A";
            }

            // Must run before ProcessInstructionString, because it swaps in the new plan that the
            // next line reads through AppState.ActiveFlightPlan.
            FlightPlan.DirectTo_BeforeApplied();
            // With departure text "/..ABC" and instruction "XYZ", plus the suffix above, this
            // yields "Ich /..ABC D XYZ/..5500A". An empty departure text leaves a double space
            // after "Ich".
            AppState.ActiveFlightPlan.ProcessInstructionString(null, "Ich " + BuildDeparturePointText() + " D " + directToInstructionString + restrictionString, null, false);
            AppServices.AppSettings.Refresh();
            // cruiseAlt is still Altitude.Null unless the target branch ran, so the last
            // waypoint's altitude is only set in that case.
            FlightPlan.DirectTo_AfterApplied(cruiseAlt);

            // Restores the chart that was showing before the plan was replaced.
            if (routeChart!=null)
            {
                Charts.Controller.PlateOverlay.ShowChart(routeChart, false);
            }

            AppState.Map.SetMapChanged("DirectTo");

            // Every path that returns reaches here, so the result is always true.
            return true;
        }

        public static void DirectTo_BeforeApplied()
        {
            // Any previous active plan is dropped from AppState here; only the direct-to route
            // built afterwards remains.
            AppState.ActiveFlightPlan = new FlightPlan();
        }

        public static void DirectTo_AfterApplied(Altitude targetAlt)
        {
            AircraftState s = AppState.AircraftStatus;
            // Altitudes are seeded from the aircraft only before the culminating, descending and
            // landed phases, and only when the current altitude is valid.
            if(!s.FlightPhase.In(FlightPhase.Culminating, FlightPhase.Descending, FlightPhase.Landed))
            {
                if (s.Altitude.IsValid)
                {
                    WaypointList wl = AppState.ActiveFlightPlan.Route;
                    // Levels the whole route at the current altitude first; the first waypoint is
                    // then made the in-flight origin at that same altitude.
                    wl.SetAllUniformAltitude(s.Altitude, false);

                    // Requires the route to hold at least one waypoint at this point.
                    Waypoint wp = wl[0];
                    wp.IsInFlightOrigin = true;
                    wp.TargetAltitude = s.Altitude;
                    wp.ExpectedAltitude = s.Altitude;
                }
            }
            // Runs after the uniform altitudes are set, so the target altitude on the last
            // waypoint is not overwritten.
            if (targetAlt.IsValid)
            {
                AppState.ActiveFlightPlan.Route.LastWaypoint.TargetAltitude = targetAlt;
            }
            // Called last so the refresh sees all of the altitude edits above.
            AppState.ActiveFlightPlan.Route.RefreshRoute(true);
        }

        private static string BuildDeparturePointText()
        {
            string currentPosition = "";
            // The departure text comes from the guessed departure point, which is based on the
            // current route, GPS speed and current location.
            Waypoint from = FlightPlan.GuessDeparturePoint(AppState.ActiveFlightPlan.Route, AppState.Gps.Speed, AppState.StateStore.CurrentLocation);
            if (from.Type == Waypoint.WaypointType.Airport)
            {
                Waypoint.WaypointTypeInfo.AirportWaypointInfo ai = from.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
                // An airport departure is written by airport code, e.g. "/..ABC".
                currentPosition = "/.." + ai.Airport.AirportCode;
            }
            else if (from.Location.IsValid)
            {
                // Any other departure with a valid location is written as decimal coordinates. If
                // the location is invalid, the method returns an empty string.
                currentPosition = "/.." + from.Location.ToDecimalString();
            }
            return currentPosition;
        }

        #endregion

        #region Menu

        public static void Select_ToggleLanding(Coordinate coord, Point point, object tag)
        {
            // Tags that are not a Waypoint end the handler with no change.
            Waypoint wpt = tag as Waypoint;
            if (wpt == null)
            {
                return;
            }

            // The toggle only applies to landable waypoints that are not the route's first
            // waypoint. The change event, route update and target re-detection below still run
            // when it doesn't apply.
            if (wpt.CanLandHere && wpt != wpt.Route.FirstWaypoint)
            {
                // Fly-over is cleared whichever way the landing flag flips.
                wpt.IsFlyOverPoint = false;
                wpt.IsTakeOffLocation = !wpt.IsTakeOffLocation;
                if (!wpt.IsTakeOffLocation)
                {
                    // Turning landing off removes the arrival, approach and departure loaded for
                    // that airport.
                    UnAssignProcedures(wpt);
                }
            }

            wpt.Route.Plan.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Edited, wpt));
            wpt.Route.UpdateRouteData();
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
            AppState.Map.SetMapChanged("");
        }

        public static void UnAssignProcedures(Waypoint aptWP)
        {
            // Non-airport waypoints have no AirportWaypointInfo, so nothing is unassigned for
            // them.
            Waypoint.WaypointTypeInfo.AirportWaypointInfo awi = aptWP.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
            if (awi != null)
            {
                UnAssignLoadedProcedures(awi.LoadedArrival, awi.LoadedApproach, awi.LoadedDeparture);
            }
        }

        private static void UnAssignLoadedProcedures(params ILoadedProcedure[] list)
        {
            for (int i = 0; i < list.Length; i++)
            {
                ILoadedProcedure procedure = list[i];
                // Null entries are skipped, so an airport with only some procedures loaded is
                // handled.
                if (procedure != null)
                {
                    procedure.UnAssign("AddingWaypoint", true);
                }
            }
        }

        public static void Select_AddWaypoint(Coordinate coord, Point point, bool appendToEnd)
        {
            // Results from the general location search come first. The airport search below adds
            // only airports that are missing from this list.
            GeoSearchable.ResultsList searchableList = Find.ObjectsByLocation(coord, PixelCount.Standard, 6, true, true, false, true);
            {
                foreach (Airport.SearchResult sr in Find.AirportsByLocationWithExtension(coord, PixelCount.Standard, 7, true))
                {
                    bool alreadyExistsAirport = false;
                    foreach (GeoSearchable i in searchableList)
                    {
                        // Duplicates are detected by ObjectName alone, so an airport already in
                        // the general results keeps its first entry.
                        if (i.ObjectName == sr.ObjectName)
                        {
                            alreadyExistsAirport = true;
                            break;
                        }
                    }
                    if (alreadyExistsAirport)
                    {
                        continue;
                    }
                    searchableList.Add(sr);
                }
            }
            PopupMenu menu = new PopupMenu((appendToEnd ? "Append" : "Add") + " Fix", coord, point, AppState.MainForm);
            foreach (GeoSearchable searchObj in searchableList)
            {
                if (searchObj is Airport.SearchResult)
                {
                    Airport.SearchResult apr = (Airport.SearchResult)searchObj;
                    // The same label, icon and payload are used either way; appendToEnd only
                    // chooses the append or the insert callback.
                    if (appendToEnd)
                    {
                        menu.AddItem<Airport.Header>("Airport " + apr.Airport.AirportCode + " (" + apr.Airport.AirportName, Constants.ImagesDir + "airport.png", apr.Airport, Menu_AppendWaypointAirport);
                    }
                    else
                    {
                        menu.AddItem<Airport.Header>("Airport " + apr.Airport.AirportCode + " (" + apr.Airport.AirportName, Constants.ImagesDir + "airport.png", apr.Airport, Menu_InsertWaypointAirport);
                    }
                }
                else if (searchObj is NavDB.NavaidInfo.SearchResult)
                {
                    NavDB.NavaidInfo.SearchResult navaid = (NavDB.NavaidInfo.SearchResult)searchObj;
                    if (appendToEnd)
                    {
                        menu.AddItem<NavDB.NavaidInfo.SearchResult>(navaid.Navaid.TypeCode + "-" + navaid.Navaid.FacilityId + " (" + navaid.Navaid.Name, Constants.ImagesDir + "navaid.png", navaid, Menu_AppendWaypointNavaid);
                    }
                    else
                    {
                        menu.AddItem<NavDB.NavaidInfo.SearchResult>(navaid.Navaid.TypeCode + "-" + navaid.Navaid.FacilityId + " (" + navaid.Navaid.Name, Constants.ImagesDir + "navaid.png", navaid, Menu_InsertWaypointNavaid);
                    }
                }
                else if (searchObj is NavDB.FixInfo.SearchResult)
                {
                    NavDB.FixInfo.SearchResult fix = (NavDB.FixInfo.SearchResult)searchObj;
                    if (appendToEnd)
                    {
                        menu.AddItem<NavDB.FixInfo.SearchResult>("Fix " + fix.Fix.FixName, "fix.png", fix, Menu_AppendWaypointFix);
                    }
                    else
                    {
                        menu.AddItem<NavDB.FixInfo.SearchResult>("Fix " + fix.Fix.FixName, "fix.png", fix, Menu_InsertWaypointFix);
                    }
                }
            }
            // At most one custom location is offered: the closest selected one, if any.
            lorriRo.Data.CustomLocation loc = lorriRo.Data.CustomLocation.FindClosestSelected(coord);
            if (loc != null)
            {
                if (appendToEnd)
                {
                    menu.AddItem<lorriRo.Data.CustomLocation>("'" + loc.Name + "'", Constants.ImagesDir + "custom-loc.png", loc, Menu_AppendCustomWaypoint);
                }
                else
                {
                    menu.AddItem<lorriRo.Data.CustomLocation>("'" + loc.Name + "'", Constants.ImagesDir + "custom-loc.png", loc, Menu_InsertCustomWaypoint);
                }
            }
            // The geo-point entry is added unconditionally, so the menu always has at least one
            // item.
            if (appendToEnd)
            {
                menu.AddItem<Coordinate>("Geo-Point " + coord.ToSmallString(), Constants.ImagesDir + "geo-point.png", coord, Menu_AppendWaypointGeoPoint);
            }
            else
            {
                menu.AddItem<Coordinate>("Geo-Point " + coord.ToSmallString(), Constants.ImagesDir + "geo-point.png", coord, Menu_InsertWaypointGeoPoint);
            }
            menu.menuView.QuickMenuContextString = "Map_AddMenu";
            menu.Show();
        }

        private static void ShowChartFromFileSet(Coordinate coord, Point point, Charts.FileSet chart)
        {
            // Shows the file set's chart through app settings, using the airport and chart type
            // stored on the file set itself.
            AppServices.AppSettings.ShowChart(chart.Airport, chart.ChartType, chart, false, false);
        }
        #endregion

        #region Conversion

        public static void ShowFlightPlanningOptions(Point mouseLoc, object item, bool isOnRouteLine, Coordinate coord, Airport.Header airport, Marker marker, bool isCoordOnly, bool isQuickMenu)
        {
            // Forwards to the overload that takes an extra coordinate, passing Coordinate.Null.
            ShowFlightPlanningOptions(mouseLoc, item, isOnRouteLine, coord, airport, marker, isCoordOnly, isQuickMenu, Coordinate.Null);
        }
        #endregion
    }
}
