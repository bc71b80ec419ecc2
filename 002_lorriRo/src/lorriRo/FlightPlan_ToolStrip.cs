/*
 * Static popup-menu and toolbar handlers on the flight plan act on the active plan, map layers,
 * chart controller and settings dialogs. Most share the callback shape (Coordinate, Point, tag)
 * and often ignore the coordinate and point, using only the tag attached to the menu item.
 * Handlers that change the map call SetMapChanged afterwards so it is redrawn. The extended-runway
 * handlers share the static PendingMouseLocation and PendingAirport: ExtendRunway_SelectRunway
 * sets them, and ToggleExtendedRunway reads them to rebuild the same menu. The route-editing
 * handlers add airports, navaids, fixes, custom locations or geographic points, either appended or
 * inserted.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using lorriRo.Application;
using static lorriRo.ArincDB;
using static lorriRo.NavDB;
using lorriRo.MapLayers;
using lorriRo.Data;
using static lorriRo.Charts;

namespace lorriRo
{
    public partial class FlightPlan
    {
        /// <summary>
        /// The button's Tag must hold a Waypoint. The fuel-stop flag always follows the check
        /// state. A waypoint already marked as the takeoff location just closes the active popup.
        /// Otherwise a checked button also marks it as the takeoff location and closes the popup.
        /// An unchecked button leaves the popup open. The route is then recomputed and an Edited
        /// change event is raised.
        /// </summary>
        private static void ApplyWaypointEdit(ToggleImageButton button)
        {
            Waypoint wp = button.Tag as Waypoint;
            wp.IsFuelStop = button.IsChecked;

            bool wasTakeoff = wp.IsTakeOffLocation;
            if (wasTakeoff)
            {
                PopupMenu.CloseActiveInstance();
            }
            else if (button.IsChecked)
            {
                wp.IsTakeOffLocation = true;
                PopupMenu.CloseActiveInstance();
            }
            // The full-analysis flag is set before UpdateRouteData, so that call sees it.
            wp.Route.DoFullAnalysisNextTime = true;
            wp.Route.UpdateRouteData();
            // The event is raised only after the route data is updated, so listeners receive the
            // recomputed route.
            wp.Route.Plan.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Edited, wp));
        }

        private static void ShowChartFileSet(Coordinate coord, Point point, Charts.FileSet chart)
        {
            // The chart's own airport and chart type are passed along with the file set, and both
            // trailing flags are false.
            AppServices.AppSettings.ShowChartAsSplit(chart.Airport, chart.ChartType, chart, false, false);
        }

        private static void ApplyCustomProcedure(Coordinate coord, Point point, ArincDB.ILoadedProcedure chart)
        {
            FlightPlan fp = AppState.ActiveFlightPlan;
            // The plate becomes the custom procedure path, with an empty string as the second
            // argument. Procedures are then reloaded so the plan picks up the new path.
            fp.SetCustomProcPath(chart.Plate, "");
            fp.ReloadProcedures();
        }

        private static void ShowChartOptions(Coordinate coord, Point point, Airport.Header anApt)
        {
            Charts.GeorefPlateLayer.ShowActiveChartOptions(point, anApt, false, false);
        }

        private static void HideActiveChartLayer(Coordinate coord, Point point, object tag)
        {
            // Only the currently active georeferenced plate layer is hidden; other plate layers
            // are left as they are.
            AppState.MapEventRouter.SetLayerVisible(Charts.GeorefPlateLayer.ActiveLayer, false);
        }

        private static void OpenCustomLocation(Coordinate coord, Point point, CustomLocation airport)
        {
            AppServices.AppSettings.ShowCustomLocationEditor(AppState.MainForm, coord, airport, null, false);
        }

        private static void RemoveMarkerAtPoint(Coordinate coord, Point point, lorriRo.MapLayers.Marker mark)
        {
            // A thin wrapper that gives Menu_RemoveMarker the typed-tag callback shape.
            Menu_RemoveMarker(coord, point, mark);
        }

        private static void DragMeasurePoint(Coordinate coord, Point point, Point endPoint)
        {
            AviationMap.MeasureTool measure = AviationMap.MeasureTool.Instance;
            // When the measure tool is hidden, it is switched on only long enough to seed both
            // points, then switched off again.
            if (!measure.IsVisible)
            {
                AviationMap.MeasureTool.Instance.IsActive = true;
                Point? p = RangeMarker.PendingPoint;
                // The start is the pending range-marker point if there is one, or else the screen
                // centre by integer division. A width of 801 gives an x of 400.
                Point start = p.HasValue ? p.Value : new Point(Constants.Width / 2, Constants.Height / 2);
                // The same start and end points are passed twice, first with the flag true and
                // then with it false.
                AviationMap.MeasureTool.Instance.UpdatePoints(true, start, endPoint);
                AviationMap.MeasureTool.Instance.UpdatePoints(false, start, endPoint);
                AviationMap.MeasureTool.Instance.IsActive = false;
            }
            else
            {
                // When the tool is already visible, point index 2 is moved to endPoint and
                // refreshed. The tool is deactivated with index 2 left recorded as the dragged
                // point.
                measure.SelectDragPoint(2, endPoint);
                measure.UpdateSinglePointDrag(false, endPoint);
                measure.RefreshPoints();
                measure.IsActive = false;
                measure.DraggedPointIndex = 2;
            }
        }

        //============================================================================
        // Extended runway unit
        //============================================================================

        private static void SelectExtendRunwayAirport(Coordinate coord, Point point, Airport.Header anApt)
        {
            ExtendRunway_SelectRunway(point, anApt);
        }

        /// <summary>
        /// The location and airport are saved in the static fields so that ToggleExtendedRunway can
        /// reopen this menu at the same place after each change.
        /// </summary>
        public static void ExtendRunway_SelectRunway(Point mouseLoc, Airport.Header airport)
        {
            PendingMouseLocation = mouseLoc;
            PendingAirport = airport;

            bool viewAptChecked, viewRwyChecked;
            // This decides the first menu item: whether the extended-runway layer already holds
            // this airport code.
            viewAptChecked = AppState.Map.ExtendedRunwayLayer.Contains((string)airport.AirportCode);

            Airport.Details aptDetails = airport.MoreInfo;
            // Runways are completed before the list is read, because both the first item and the
            // loop below use it.
            aptDetails.CompleteRunwaysIfNecessary();

            PopupMenu pmenu = new PopupMenu("Extend " + (string)airport.AirportCode + " runways by 6 miles", airport.Location, mouseLoc, AppState.MainForm);
            // When the airport is already extended, the first item's callback only clears this
            // airport's runways and marks the map changed. Otherwise it replaces them with every
            // extendable runway.
            if (viewAptChecked)
                pmenu.AddItem("Update magvar then recompute", "Update magvar in database, then recompute the extended runways", airport.AirportCode.StringValue, ClearExtendedRunways);
            else
                pmenu.AddItem("Extend all runways", "Extend runways and all of their aliases.", aptDetails.AirportCode, aptDetails.Runways, ReplaceExtendedRunways);

            ExtendedRunwayLayer erl = AppState.Map.ExtendedRunwayLayer;
            // The capacity allows one entry per runway end, so 3 runways reserve 6 slots.
            List<RouteRunwayCandidate> requestedRunways = new List<RouteRunwayCandidate>(2 * aptDetails.Runways.Count);
            foreach (AirportRunway rw in aptDetails.Runways)
            {
                // Runways that cannot be extended get no row at all.
                if (!rw.CanBeExtended)
                    continue;

                // The base end is always listed. Its check state comes from whether the layer
                // already holds that direction.
                requestedRunways.Add(new RouteRunwayCandidate() { SortKey = rw.BaseEnd.ID, Runway = rw, IsFlagged = viewRwyChecked = erl.Contains(rw, AirportRunway.RunwayDirection.BaseToReciprocal), Direction = AirportRunway.RunwayDirection.BaseToReciprocal });
                // The reciprocal end gets its own row only when it has an ID, so a runway without
                // one shows a single row.
                if (!String.IsNullOrEmpty(rw.ReciprocalEnd.ID))
                {
                    viewRwyChecked = erl.Contains(rw, AirportRunway.RunwayDirection.ReciprocalToBase);
                    requestedRunways.Add(new RouteRunwayCandidate() { SortKey = rw.ReciprocalEnd.ID, Runway = rw, IsFlagged = viewRwyChecked, Direction = AirportRunway.RunwayDirection.ReciprocalToBase });
                }
            }
            // The rows are ordered by RouteRunwayCandidate's own comparison before being shown.
            requestedRunways.Sort();
            foreach (RouteRunwayCandidate rw in requestedRunways)
            {
                // An estimated runway shows its end ID with a suffix, for example "09 (estimate)".
                string text = rw.Runway.IsRunwayEstimated ? rw.SortKey + " (estimate)" : rw.SortKey;
                pmenu.AddItem(text, pmenu.CheckImage(rw.IsFlagged), rw.Runway, rw.Direction, ToggleExtendedRunway);
            }
            pmenu.Show();
        }

        private static void ToggleExtendedRunway(Coordinate coord, Point point, AirportRunway rw, AirportRunway.RunwayDirection dir)
        {
            // The direction chooses which directional half of the runway is toggled in the layer.
            AirportRunway.DirectionalRunway rw_dir = dir == AirportRunway.RunwayDirection.BaseToReciprocal ? rw.BaseDirection : rw.ReciprocalDirection;
            AppState.Map.ExtendedRunwayLayer.ToggleRunway(rw_dir);
            AppState.Map.SetMapChanged("Refresh after extended runway requested");
            // The menu is rebuilt from the saved fields so the check marks show the new state.
            // This relies on ExtendRunway_SelectRunway having run first.
            ExtendRunway_SelectRunway(PendingMouseLocation, PendingAirport);
        }

        private static void ReplaceExtendedRunways(Coordinate coord, Point point, string airport, List<AirportRunway> runways)
        {
            // The airport is cleared first, so repeating this action does not stack duplicate
            // runways.
            AppState.Map.ExtendedRunwayLayer.ClearRunways(airport);
            foreach (AirportRunway rw in runways)
            {
                if (!rw.CanBeExtended)
                    continue;

                // Both directions are added for every extendable runway.
                AppState.Map.ExtendedRunwayLayer.AddRunway(rw.BaseDirection);
                AppState.Map.ExtendedRunwayLayer.AddRunway(rw.ReciprocalDirection);
            }
            AppState.Map.SetMapChanged("Refresh after update all runways");
        }

        private static void ClearExtendedRunways(Coordinate coord, Point point, string airport)
        {
            // Only this airport's entries are removed; extended runways at other airports stay.
            AppState.Map.ExtendedRunwayLayer.ClearRunways(airport);
            AppState.Map.SetMapChanged("Refresh for update magvar");
        }

        //============================================================================
        // Generic utilities
        //============================================================================

        public static void _SearchNearby(Coordinate coord, Point point, object tag)
        {
            // Only the clicked coordinate is used; the point and tag are ignored.
            NavDB.Find.ShowNearbySearchResults(coord, false, null);
        }

        private static void ZoomToAirportFromMenu(Coordinate coord, Point point, Airport.Header anApt)
        {
            AppState.Map.ZoomToAirportView(anApt);
        }

        public static void ZoomToDiagram(Coordinate coord, Point point, Airport.Header airport)
        {
            // With fullscreen diagrams as the default, the map switches straight to chart mode for
            // the airport diagram, and no zooming is done.
            bool defaultIsFullscreen = Charts.FileSet.DefaultDiagramsToFullscreen;
            if (defaultIsFullscreen)
            {
                Charts.Controller.SetMapModeToChart(airport.MoreInfo.GetAirportDiagram(), true);
                return;
            }

            bool isVisible;
            // isKnown says whether the controller has a diagram state for this airport, and
            // isVisible gives that state.
            bool isKnown = Charts.Controller.GetAirportDiagramShowing(airport.AirportCode.StringValue, out isVisible);
            // A known but hidden diagram only zooms to the airport and stays hidden. An unknown or
            // visible diagram falls through, is made visible and is shown.
            if (isKnown && !isVisible)
            {
                ZoomToAirportFromMenu(coord, point, airport);
                return;
            }
            AppState.Map.ZoomToAirportView(airport);
            Charts.Controller.SetAirportDiagramVisibility(airport.AirportCode.StringValue, true);
            Charts.GeorefPlateLayer._ShowDiagram(coord, point, null);
        }

        public static void _ShowQuickView(Coordinate coord, Point point, bool isOnRouteLine)
        {
            AppServices.AppSettings.ShowLocation(coord, null, isOnRouteLine);
        }

        private static void ResetRouteView(PopupMenu menu)
        {
            // The menu argument is ignored; the session is simply ended.
            AppServices.AppSettings.EndSession();
        }

        //============================================================================
        // Airways
        //============================================================================

        private static void BuildAirwayMenu(Coordinate coord, Point point, Waypoint wp)
        {
            // The menu is built for the airway that owns the clicked waypoint. The delete item is
            // always offered.
            ArincDB.Airway AW = wp.AirwayOwner;
            PopupMenu pmenu = new PopupMenu("Options for " + (string)AW.ID, coord, point, null);
            pmenu.AddItem("Delete " + (string)AW.ID, "Remove this airway from the flight plan", AW, UnloadAirwayFromPlan);
            // Both branches reload the default path. A custom path only changes the label and
            // highlights the item.
            if (AW.IsCustomPath())
            {
                pmenu.AddItem("Restore default path of " + (string)AW.ID, null, AW, ReloadAirwayDefaultPath);
                pmenu.HighlightLastItem();
            }
            else
            {
                pmenu.AddItem("Reload all " + (string)AW.ID, null, AW, ReloadAirwayDefaultPath);
            }

            // The entry and exit items appear only for interior waypoints. Clicking the airway's
            // first or last waypoint omits them.
            if (wp != AW.FirstWaypoint && wp != AW.LastWaypoint)
            {
                pmenu.AddItem("Highlight later " + (string)AW.ID + " navpoints (from " + wp.ObjectShortName + ")", "Remove the filter on reload route action", wp, SetAirwayLaterEntry);
                pmenu.AddItem("Highlight earliest " + (string)AW.ID + " navpoints (from " + wp.ObjectShortName + ")", "Remove the filter on reload route action", wp, SetAirwayEarlierExit);
            }
            pmenu.Show();
        }

        private static void ReloadAirwayDefaultPath(Coordinate coord, Point point, ArincDB.Airway data)
        {
            data.ReloadWithDefaultPath(false);
            // The airway actions mark the map changed through AviationMap.Instance rather than
            // AppState.Map.
            AviationMap.Instance.SetMapChanged("remove waypoint filter");
        }

        private static void UnloadAirwayFromPlan(Coordinate coord, Point point, ArincDB.Airway data)
        {
            data.UnloadFromFlightPlan("left click airway", true);
            AviationMap.Instance.SetMapChanged("remove waypoint filter");
        }

        private static void SetAirwayLaterEntry(Coordinate coord, Point point, Waypoint wp)
        {
            wp.AirwayOwner.SetLaterEntry(wp);
            AviationMap.Instance.SetMapChanged("remove waypoint filter");
        }

        private static void SetAirwayEarlierExit(Coordinate coord, Point point, Waypoint wp)
        {
            wp.AirwayOwner.SetEarlierExit(wp);
            AviationMap.Instance.SetMapChanged("remove waypoint filter");
        }

        public static void Options_SetAltitudes(Coordinate coord, Point point, Waypoint wp)
        {
            try
            {
                // When no waypoint has an altitude, the general altitude settings open instead of
                // the per-waypoint editor.
                if (AppState.ActiveFlightPlan.Route.AreAllAltitudesNull())
                {
                    AppServices.AppSettings.ShowAltitudeSettings(false);
                    return;
                }
                // In simple altitude mode the first route entry is selected. Otherwise the clicked
                // waypoint is selected.
                if (AppState.ActiveFlightPlan.Route.IsSimpleAltitudeMode())
                    AppState.ActiveFlightPlan.Route.SelectedIndex = 0;
                else
                    AppState.ActiveFlightPlan.Route.SelectedWaypoint = wp;

                // A null waypoint skips the seeding below but still opens the editor.
                if (null != wp)
                {
                    Altitude expAlt = wp._TargetAltitudeSet;
                    // An unset target is seeded from the expected altitude, rounded in 100 ft
                    // steps.
                    if (expAlt.IsNull)
                    {
                        expAlt = wp.ExpectedAltitude;
                        wp.TargetAltitude = expAlt.Round(Altitude.FromFeet(100));
                    }
                }
                AppServices.AppSettings.ShowAltitudeEditor(false, wp);
            }
            catch (Exception ex) { Log.ErrorLimited("FlightLevelClimb failed!", wp, ex); }
        }

        //============================================================================
        // Enroute
        //============================================================================

        public static void Menu_AppendWaypointAirport(Coordinate coord, Point point, Airport.Header airport)
        {
            // Only the airport handlers call PrepareRouteChange, and they call it before the
            // instruction. True appends the airport; false inserts it.
            AppServices.AppSettings.PrepareRouteChange();
            AppState.ActiveFlightPlan.ProcessAddAirportPassoverInstruction((string)airport.AirportCode, true);
            // After the route changes, the target is re-detected from the current position and
            // course.
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }

        public static void Menu_InsertWaypointAirport(Coordinate coord, Point point, Airport.Header airport)
        {
            AppServices.AppSettings.PrepareRouteChange();
            AppState.ActiveFlightPlan.ProcessAddAirportPassoverInstruction((string)airport.AirportCode, false);
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }

        public static void Menu_AppendCustomWaypoint(Coordinate coord, Point point, object tag)
        {
            CustomLocation tag_wp = tag as CustomLocation;
            // The waypoint is created for the active route and then bound to the custom location.
            // These handlers do not re-detect the target.
            Waypoint wp = new Waypoint(AppState.ActiveFlightPlan.Route);
            wp.AssociateToCustomLocation(tag_wp);
            AppState.ActiveFlightPlan.AppendRoutePoint(wp, true);
        }

        public static void Menu_InsertCustomWaypoint(Coordinate coord, Point point, object tag)
        {
            CustomLocation tag_wp = tag as CustomLocation;
            Waypoint wp = new Waypoint(AppState.ActiveFlightPlan.Route);
            wp.AssociateToCustomLocation(tag_wp);
            // Insertion passes true and false as the extra flags.
            AppState.ActiveFlightPlan.InsertRoutePoint(wp, true, false);
        }

        public static void Menu_AppendWaypointNavaid(Coordinate coord, Point point, object tag)
        {
            // The tag is cast directly, so anything other than a NavaidInfo.SearchResult throws
            // InvalidCastException. Only the navaid's location ID is passed on.
            AppState.ActiveFlightPlan.ProcessAddNavaidInstruction(((NavaidInfo.SearchResult)tag).Navaid.LocationID, true);
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }

        public static void Menu_InsertWaypointNavaid(Coordinate coord, Point point, object tag)
        {
            AppState.ActiveFlightPlan.ProcessAddNavaidInstruction(((NavaidInfo.SearchResult)tag).Navaid.LocationID, false);
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }

        public static void Menu_AppendWaypointFix(Coordinate coord, Point point, object tag)
        {
            // The fix is added by its name, cast to string. The same direct-cast rule applies to
            // the tag.
            AppState.ActiveFlightPlan.ProcessAddFixInstruction((string)((FixInfo.SearchResult)tag).Fix.FixName, true);
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }

        public static void Menu_InsertWaypointFix(Coordinate coord, Point point, object tag)
        {
            AppState.ActiveFlightPlan.ProcessAddFixInstruction((string)((FixInfo.SearchResult)tag).Fix.FixName, false);
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }

        public static void Menu_AppendWaypointGeoPoint(Coordinate coord, Point point, Coordinate tag)
        {
            // The coordinate tag is added as a geographic point, with the last flag false in both
            // variants.
            AppState.ActiveFlightPlan.ProcessAddGeoPointInstruction(tag, true, false);
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }

        public static void Menu_InsertWaypointGeoPoint(Coordinate coord, Point point, Coordinate tag)
        {
            AppState.ActiveFlightPlan.ProcessAddGeoPointInstruction(tag, false, false);
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }
    }
}
