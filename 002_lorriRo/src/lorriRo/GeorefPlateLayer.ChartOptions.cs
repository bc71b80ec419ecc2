/*
 * Builds and shows the chart options popup for an airport, first settling which airport and pinned
 * plate to offer. ShowActiveChartOptions tries, in turn, the passed airport, the selected airport,
 * the shown chart's airport and the nearest on-screen take-off waypoint. It then either hands off
 * to the active layer's own options or fills a popup with an approach suggestion, pinned plate
 * entries from _ShowPinnedPlateOptions, a plate-type entry and a warning-prompt entry. With a
 * single resulting item, plate type selection runs directly instead of the menu. The remaining
 * static methods take the (coordinate, point, tag) parameters used by menu item callbacks.
 */
using lorriRo.Application;
using static lorriRo.Application.Settings;
using lorriRo.MapLayers;
using System;
using System.Collections.Generic;
using Point = System.Drawing.Point;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
        {
            #region Chart Option Menu Handling
            /// <summary>
            /// Resolves the airport and shows either the active layer's options or a new popup;
            /// autoLoad suppresses the approach suggestion, and wasPlatesButtonClicked gates the
            /// warning-prompt item.
            /// </summary>
            public static void ShowActiveChartOptions( Point mouseLoc, Airport.Header airport, bool wasPlatesButtonClicked, bool autoLoad )
            {
                // Captured before any fallback replaces the airport, so the later
                // nearest-pinned-plate search runs only when the caller gave no valid airport.
                bool wasAirportValid = airport.IsValid;
                if (!wasAirportValid)
                {
                    if (AppServices.AppSettings.UseSelectedAirport)
                    {
                        var selectedApt = AirportMapLayer.ActiveInstance.CurrentHeader;
                        if (selectedApt.IsValid)
                            airport = selectedApt;
                    }
                }
                
                // Further fallbacks run only while no airport is known and the zoom level is 19 or
                // less.
                if (airport.IsNull && AviationMap.Instance.ZoomLevel <= 19)
                {
                    // Try the airport of the chart being shown
                    var layer = Charts.Controller.ActiveLayer;
                    if (layer != null && layer.IsShowing && layer.CurrentChart != null)
                    {
                        airport = layer.CurrentChart.Airport;
                    }
                    else
                    {
                        // From route
                        var maprect = AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr;
                        // Tracks the take-off waypoint with an associated airport, inside the
                        // extended map bounds, closest to the modified map center;
                        // Distance.MaxValue lets the first match win.
                        Waypoint airportWaypoSugg = null;
                        Distance airportSuggClosestDist = Distance.MaxValue;

                        foreach (var wp in AppState.ActiveFlightPlan.Route)
                            if (wp.IsTakeOffLocation)
                                if (wp.HasAssociatedAirport)
                                    if (maprect.ContainsCoord(wp.Location))
                                    {
                                        Distance dist = Utilities.Geo.FindDistance(AviationMap.Instance.ModifiedCenterLocation, wp.Location, false);
                                        if (dist < airportSuggClosestDist)
                                        {
                                            airportSuggClosestDist = dist;
                                            airportWaypoSugg = wp;
                                        }
                                    }

                        // A matching waypoint can still lack AirportTypeInfo, in which case the
                        // airport stays null.
                        if (airportWaypoSugg != null)
                            if (airportWaypoSugg.AirportTypeInfo != null)
                                airport = airportWaypoSugg.AirportTypeInfo.Airport;
                    }
                }

                // True when the image layer is rendering or the map is in zoomed airport view;
                // otherwise it depends on whether a valid close-up airport is in view.
                bool useCloseUpAirport = ImageLayer.IsInstanceRendering || AviationMap.Instance.IsZoomedAirportView;
                if (!useCloseUpAirport)
                {
                    Airport.Header aSel = AviationMap.Instance.GetCloseupAirportInView();
                    useCloseUpAirport = aSel.IsValid;
                }

                if (!AppServices.AppSettings.AlwaysShowChartMenu)
                {
                    // Unless the chart menu is forced, a layer that is trying to show, or a
                    // close-up airport with a diagram, makes the active layer present its own
                    // options and skips the popup.
                    bool showLayerOptions = ActiveLayer != null && ActiveLayer.IsTryingToShow;
                    if (!showLayerOptions)
                        if (useCloseUpAirport)
                            if (ImageLayer.Instance.CurrentAirport.IsValid)
                                showLayerOptions = ImageLayer.Instance.CurrentAirport.MoreInfo.HasDiagram;

                    if (showLayerOptions)
                    {
                        ActiveLayer.ShowChartOptions(mouseLoc, airport, wasPlatesButtonClicked);
                        return;
                    }
                }

                var menu = new PopupMenu(StringTable.Lookup(54524), Coordinate.Null, mouseLoc, null);

                // Get airport to use
                FileSet pinnedPlateActiveChart = PlateOverlay != null ? PlateOverlay.LastChart : null;
                // Prefers the overlay's last chart, falling back to an on-screen pinned plate for
                // the airport.
                if (pinnedPlateActiveChart == null)
                    pinnedPlateActiveChart = AppState.ActiveFlightPlan.FindOnscreenPinnedPlate(airport);
                // With no airport yet, it comes from the image layer or the pinned plate; a pinned
                // plate for a different airport code is then dropped so the menu doesn't mix
                // airports.
                if (airport.IsNull)
                {
                    if (pinnedPlateActiveChart != null)
                        airport = ImageLayer.IsInstanceRendering ? ImageLayer.Instance.CurrentAirport : pinnedPlateActiveChart.Airport;
                    else
                        airport = ImageLayer.Instance != null ? ImageLayer.Instance.CurrentAirport : Airport.Header.Null;

                    if (airport.IsValid)
                        if (pinnedPlateActiveChart != null)
                            if ((string)pinnedPlateActiveChart.Airport.AirportCode != (string)airport.AirportCode)
                                pinnedPlateActiveChart = null;
                }

                if (airport.IsValid)
                {
                    // True only when the pinned plate is exactly the chart the active layer is
                    // currently showing.
                    bool isShowingApprForAirport = pinnedPlateActiveChart != null && Charts.Controller.ActiveLayer != null &&
                        Charts.Controller.ActiveLayer.IsShowing && Charts.Controller.ActiveLayer.CurrentChart == pinnedPlateActiveChart;

                    if (!isShowingApprForAirport)
                    {
                        GeoRectangle maprect = AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr;
                        // An off-screen airport the caller didn't supply is swapped for the
                        // on-screen pinned plate airport nearest the map center; if no plate is on
                        // screen, the off-screen airport is kept.
                        if (!maprect.ContainsCoord(airport.Location))
                        {
                            if (!wasAirportValid)
                            {
                                Coordinate mapCenter = AviationMap.Instance.ModifiedCenterLocation;
                                // Squared distances keep the nearest-first ordering without a
                                // square root, and long.MaxValue lets the first in-bounds plate
                                // win.
                                long closestDist = long.MaxValue; // squared units
                                foreach (FileSet pinnedPlate in AppState.ActiveFlightPlan.PinnedPlates)
                                {
                                    Coordinate pinnedPlateLoc = pinnedPlate.Airport.Location;
                                    if (maprect.ContainsCoord(pinnedPlateLoc))
                                    {
                                        long dist = Utilities.Geo.FindDistance_SquaredUnits(mapCenter, pinnedPlateLoc);
                                        if (dist < closestDist)
                                        {
                                            closestDist = dist;
                                            airport = pinnedPlate.Airport;
                                            pinnedPlateActiveChart = pinnedPlate;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // An approach suggestion is offered only when not auto-loading, data is
                // accessible, the airport is a landing waypoint past index 1 with no approach
                // loaded, approaches exist and suggestions aren't suppressed.
                if (!autoLoad && SubscriptionManager.Instance.CanAccessData)
                    if (airport.IsValid)
                    {
                        var apt = AppState.ActiveFlightPlan.FindAirportWaypoint((string)airport.AirportCode);
                        if (apt != null)
                            if (apt.IsAirportLanding)
                            {
                                var aptInfo = apt.AirportTypeInfo;
                                if (apt.Index > 1)
                                    if (aptInfo != null)
                                        if (aptInfo.LoadedApproach == null)
                                        {
                                            var aptProcs = ArincDB.Instance.GetProceduresForAirport(airport);
                                            if (aptProcs != null)
                                                if (aptProcs.Approaches.Count > 0)
                                                    if (!AppServices.AppSettings.SuppressApproachSuggestion)
                                                    {
                                                        menu.AddItem(
                                                            StringTable.Lookup(44592) + (string)airport.AirportCode,
                                                            Menu.GetChartMenuIcon(lorriRo.Charts.Type.Approach, true),
                                                            apt,
                                                            Menu._SelectLoadApproach );
                                                        // Highlights the approach suggestion just added.
                                                        menu.HighlightLastItem();
                                                    }
                                        }
                            }

                    }
                
                // Adds the diagram entry and pinned plates for this airport, if any.
                _ShowPinnedPlateOptions(menu, airport, pinnedPlateActiveChart, false);
                
                // An empty menu is filled with the full plate options; otherwise one entry leads
                // to the plate type choice for the airport.
                if (menu.MenuItemsCount == 0)
                    Menu.AddMorePlatesOptions(menu, null, airport, null, false, true, autoLoad, wasPlatesButtonClicked);
                else
                    menu.AddItem(StringTable.Lookup(54472), StringTable.Lookup(44726), airport, Menu.SelectPlateTypeForAirport); 


                // The warning-prompt entry appears only for a plates button click while the
                // warning setting is on.
                if (AppState.MapEventRouter.ShowWarnBeforeLoadPlate )
                    if( wasPlatesButtonClicked )
                        menu.AddItem(StringTable.Lookup(54487), StringTable.Lookup(55080), PromptShowChart); 

                // Avoid '--More Plates Options--'
                if (menu.MenuItemsCount == 1)
                    Menu.SelectPlateType(null, airport, null, false, true, autoLoad, wasPlatesButtonClicked);
                else
                    menu.Show();
            }

            /// <summary>
            /// When the flight plan has plates, asks for confirmation and returns on No; otherwise
            /// shows the chart, then turns off the warning setting and saves it.
            /// </summary>
            private static void PromptShowChart( Coordinate clickedLocation, Point menuLocation, object unused0 )
            {
                if (AppState.ActiveFlightPlan.HasPlates)
                {
                    // Set before ShowModal so it applies to this dialog.
                    iMessageBox.HighlightButtonIndex = 2;
                    if (iMessageBox.ShowModal(null,
                        StringTable.Lookup(55085),
                        StringTable.Lookup(55169),
                        iMessageBox.Buttons.YesNo,
                        StringTable.Lookup(55189),
                        StringTable.Lookup(55197)) == iDialogResult.No)
                    {
                        return;
                    }
                }

                Charts.Controller.ActiveLayer.Controller.ShowChart(null, false);

				// Once cleared and saved, the warning-prompt entry is no longer added to later
				// menus.
				AppState.MapEventRouter.ShowWarnBeforeLoadPlate = false;
                AppState.MapEventRouter.Save();
            }

            /// <summary>
            /// Switches the map mode to the overlay's last chart, so PlateOverlay must be set when
            /// this is invoked.
            /// </summary>
            static void SetChartMapMode( Coordinate coord, Point point, object tag )
            {
                Charts.Controller.SetMapModeToChart(PlateOverlay.LastChart);
            }
            /// <summary>
            /// Zooms to the airport diagram first, then shows the diagram from the airport's extra
            /// info.
            /// </summary>
            static void ShowDiagramAndZoom( Coordinate menuItemLocation, Point menuOnScreenLoc, Airport.Header airport )
            {
                FlightPlan.ZoomToDiagram(menuItemLocation, menuOnScreenLoc, airport);

                _ShowDiagram_Smart(menuItemLocation, menuOnScreenLoc, airport.MoreInfo);
            }

            /// <summary>
            /// Adds plate entries to the menu, prefixed with the airport code: an optional diagram
            /// entry, then this airport's pinned plates with loaded procedures first. Nothing is
            /// added when the plate overlay is null.
            /// </summary>
            public static void _ShowPinnedPlateOptions( PopupMenu menu, Airport.Header airport, FileSet chart, bool showPinned )
            {
                string menuHeader = (string)airport.AirportCode + ": ";

                Charts.Controller pinnedPlate = Charts.Controller.PlateOverlay;
                if (pinnedPlate == null)
                    return;

                FlightPlan flightPlan = AppState.ActiveFlightPlan;

                // The diagram entry is skipped while a georeferenced diagram is showing or the map
                // is in non-georeferenced plates mode, and otherwise needs the airport in the
                // flight plan with a diagram.
                if (ActiveLayer == null || (!ActiveLayer.IsShowingGeoAptDiagram && AviationMap.Instance.MapModeType != lorriRo.AviationMap.ModeType.NonGeorefPlates))
                    if (flightPlan.ContainsAirport(airport.AirportCode))
                        if (airport.MoreInfo.HasDiagram)
                            menu.AddItem(
                                menuHeader + StringTable.Lookup(55269),
                                StringTable.Lookup(55286),
                                airport, ShowDiagramAndZoom );

                // Without pinned plates there is nothing more to list.
                if (flightPlan.PinnedPlates.Count <= 0)
                    return;


                // Show Pinned on ALL Airports
                List<FileSet> appr, others;

                    others = new List<FileSet>(flightPlan.PinnedPlates.Count);
                    appr = new List<FileSet>(flightPlan.PinnedPlates.Count);
                    // Keeps only plates for this airport code, splitting loaded procedures from
                    // the rest.
                    foreach (var fs in flightPlan.PinnedPlates)
                    {
                        if ((string)fs.Airport.AirportCode == (string)airport.AirportCode)
                        {
                            if (flightPlan.IsProcedureLoaded(fs, true))
                                appr.Add(fs);
                            else
                                others.Add(fs);
                        }
                    }

                    if (appr.Count + others.Count == 0)
                        return;
                    // Appending the others after the loaded procedures puts loaded procedures
                    // first in the menu.
                    appr.AddRange(others);

                    bool hidePin = false;
                    // A null active layer counts as not trying to show.
                    bool wasTrying = Charts.Controller.ActiveLayer != null ? Charts.Controller.ActiveLayer.IsTryingToShow : false;
                    foreach (FileSet fs in appr)
                    {
                        // While the layer is trying to show, the given chart is left out.
                        if (wasTrying)
                            if (fs == chart)
                                continue; // don't show current

                        // Get plate text
                        string pgNum = flightPlan.GetPathID(fs);
                        // An empty path ID or "*" gives no note; for example "3" gives the two
                        // looked-up strings wrapped around "3".
                        string pgNoteExtra = string.IsNullOrEmpty(pgNum) || pgNum == "*" ? "" : StringTable.Lookup(46914) + pgNum + StringTable.Lookup(36248);

                        menu.AddItem(
                            menuHeader + StringTable.Lookup(55249) + fs.ChartType + StringTable.Lookup(55255) + fs.NiceName + pgNoteExtra,
                            Menu.GetChartMenuIcon(fs), fs, Menu.SelectChart );                            

                        // hidePin is false here, so each plate entry is highlighted after it is
                        // added.
                        if (!hidePin)
                            menu.HighlightLastItem();
                    }
                
            }

            /// <summary>
            /// Passes null as the chart when the layer isn't showing, so only a visible chart
            /// counts as current.
            /// </summary>
            private void ShowChartOptions( Point mouseLoc, Airport.Header airport, bool wasPlatesButtonClicked )
            {
                FileSet chart = IsShowing ? CurrentChart : null;
                this.ShowActiveChartOptions(chart, mouseLoc, airport, wasPlatesButtonClicked);
            }
            #endregion // Chart Option Menu Handling
	    }
    }
}
