/*
 * Builds popup-menu entries for an airport's charts: diagrams, approaches, STARs, departures and
 * minimums, plus items for flight-plan airports, nearby airports and a text search. Each chosen
 * item runs back into this class: chart-type items go to SelectChartType, and airport items go to
 * ShowPlatesForAirport or another menu. AddMorePlatesOptions stores the airport in ContextAirport,
 * and SelectChartType later reads it, so that call must come before any chart-type item is chosen.
 * ContextAirportWP decides whether a procedure type may be loaded rather than only viewed, both
 * when items are added and again when one is chosen.
 */
using Airport = lorriRo.Airport;
using lorriRo.Application;
using lorriRo.Data;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace lorriRo
{
    #region Using Directives

    #endregion

    public partial class Charts
    {
        #region Nested type: Menu

        public partial class Menu
        {
            ///////////////////////////////////////////////////////////////////////////

            #region Public Methods

            public static bool AddMorePlatesOptions(PopupMenu menu, Charts.FileSet chart, Airport.Header airport,
                                                    IForm parentForm, bool defaultToCurrent, bool showOtherOptions,
                                                    bool autoLoad, bool wasPlatesButtonClicked)
            {
                // Chart-type items added below carry only a Type as payload, so SelectChartType
                // reads the airport back from this shared field when one is chosen; it must be set
                // before the menu is shown.
                ContextAirport = airport;

                // An invalid airport yields null here, which skips the whole chart branch and
                // leaves only the other-airports item, so the method can still return true.
                AirportCharts airportCharts = airport.IsValid
                                                  ? AirportCharts.Create(airport.AirportCode, airport.State)
                                                  : null;

                try
                {
                    // Every item label for this airport starts with this prefix.
                    string airportCodePrefix = airport.AirportCode + StringTable.Lookup(44962);

                    if (airportCharts != null && airportCharts.AllCharts.Count > 0)
                    {
                        bool allowHighlighting = false;

                        // Without data access, control passes to the VFR-only handler before any
                        // chart items are added, and the result is false, as on the other failure
                        // paths.
                        if (!SubscriptionManager.Instance.HasDataAccess)
                        {
                            AirportSelected_VFR_Only(airportCharts, Platform.Instance.MousePosition, airport);
                            return false;
                        }

                        // GeoDiagram
                        var geoDiagramLayer = Controller.GeoDiagramOverlay.Layer;
                        // In autoLoad mode the diagram entry is left out, and so are minimums
                        // further down, so only approach, STAR and departure items can appear.
                        if (autoLoad == false)
                        {
                            // When diagrams are missing, a download item labelled with the state
                            // code takes the place of the diagram entry, and its payload is the
                            // whole AirportCharts.
                            if (airportCharts.AreDiagramsMissing)
                                menu.AddItem<AirportCharts>
                                    (
                                     StringTable.Lookup(44544) + airportCharts.StateCode + StringTable.Lookup(44546),
                                     Constants.ImagesDir + StringTable.Lookup(44644),
                                     airportCharts, AirportSelected_DiagramsNotDownloaded);
                            else
                            {
                                // showOtherOptions picks between a type item that goes through
                                // SelectChartType and a direct item whose payload is the diagram
                                // list; SelectChartFromList then opens the first chart of that
                                // list.
                                if (showOtherOptions)
                                    AddSubMenuItem(airportCodePrefix, menu, airportCharts.AirportDiagrams,
                                                   Type.Diagram,
                                                   StringTable.Lookup(44669),
                                                   GetChartMenuIcon(airportCharts.AirportDiagrams),
                                                   allowHighlighting, autoLoad);
                                else
                                    menu.AddItem<ChartList>(airportCodePrefix + StringTable.Lookup(44622),
                                                            GetChartMenuIcon(airportCharts.AirportDiagrams),
                                                            airportCharts.AirportDiagrams, SelectChartFromList);
                            }
                        }

                        // Missing plates replace all procedure items with one download item for
                        // the state, in the same way as missing diagrams.
                        if (airportCharts.ArePlatesMissing)
                        {
                            menu.AddItem<AirportCharts>(StringTable.Lookup(44544) + airportCharts.StateCode + StringTable.Lookup(44638),
                                                        Constants.ImagesDir +
                                                        StringTable.Lookup(44726),
                                                        airportCharts, AirportSelected_PlatesNotDownloaded);
                        }
                        else
                        {
                            // AddSubMenuItem adds nothing for an empty list, so only chart types
                            // that have at least one chart appear.
                            AddSubMenuItem(airportCodePrefix, menu, airportCharts.Approaches, Type.Approach,
                                           StringTable.Lookup(44829), GetChartMenuIcon(airportCharts.Approaches),
                                           allowHighlighting, autoLoad);

                            AddSubMenuItem(airportCodePrefix, menu, airportCharts.STARs, Type.STAR,
                                           StringTable.Lookup(44823), Constants.ImagesDir + StringTable.Lookup(44695),
                                           allowHighlighting, autoLoad);

                            AddSubMenuItem(airportCodePrefix, menu, airportCharts.Departures, Type.Departure,
                                           StringTable.Lookup(44904), Constants.ImagesDir + StringTable.Lookup(44682),
                                           allowHighlighting, autoLoad);

                            // Minimums are view-only, so they are skipped when autoLoad is set.
                            if (autoLoad == false)
                                AddSubMenuItem(airportCodePrefix, menu, airportCharts.Minimums, Type.Minimums,
                                               StringTable.Lookup(44839), Constants.ImagesDir + StringTable.Lookup(44774),
                                               allowHighlighting, autoLoad);
                        }
                    }
                    else if (airportCharts != null && airportCharts.AllCharts.Count == 0 &&
                             wasPlatesButtonClicked == true)
                    {
                        // An airport with no charts is reported only when the plates button was
                        // pressed; otherwise control falls through quietly to the other-airports
                        // item.
                        NotifyUserOfMissingCharts(airportCharts);
                        return false;
                    }

                    // Other airports
                    if (autoLoad == false)
                        if (airport.IsValid)
                            menu.AddItem<Airport.Header>(StringTable.Lookup(44788), null, airport, SelectOtherAirports);
                        else
                            menu.AddItem<Airport.Header>(StringTable.Lookup(44742), null, airport,
                                                         SelectOtherAirports);

                    // Reached both when charts were found and when the chart list was empty
                    // without a button press. In autoLoad mode the menu may have received no items
                    // at all and true is still returned.
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception from the chart lookup or menu building is logged through the
                    // rate-limited logger and reported as false.
                    Log.ErrorLimited(StringTable.Lookup(44760), ex);
                    return false;
                }
            }

            // -------------------------------------------------------------------------

            public static void AddSubMenuItem(string prefix, PopupMenu menu, ChartList charts, Type chartType,
                                              string pluralText, string imageFile, bool allowHighlighting,
                                              bool autoLoad)
            {
                // Both callbacks end in SelectChartType and differ only in the autoLoad flag they
                // pass.
                var selectedMethod = autoLoad
                                         ? new Action<Coordinate, Point, Type>(SelectChartType_Load)
                                         : SelectChartType_View;

                int count = charts.Count;

                // An empty list adds no item and never reaches the highlighting check, so
                // charts[0] below always exists.
                if (count == 0)
                    return;

                // In autoLoad mode an item is added only when ContextAirportWP exists and accepts
                // this chart type; if not, the type is left out of the menu.
                if (autoLoad == true && (ContextAirportWP == null || !ContextAirportWP.CanProcedureBeLoaded(chartType)))
                    return;

                // Non-diagram labels include the chart count, so three approaches give prefix +
                // plural text + looked-up separator + 3 + closing text. The diagram label has no
                // count.
                if (chartType != Type.Diagram)
                    menu.AddItem(prefix + pluralText + StringTable.Lookup(48355) + count + StringTable.Lookup(36853), imageFile, chartType,
                                 selectedMethod);
                else
                    menu.AddItem(prefix + StringTable.Lookup(44622), imageFile, chartType, selectedMethod);
                // The new item is highlighted only when highlighting is allowed, a georeferenced
                // layer is active and shows a chart, and that chart's type matches the type of
                // this list.
                if (!allowHighlighting)
                    return;

                GeorefPlateLayer layer = Controller.ActiveLayer;
                if (layer == null)
                    return;

                if (layer.CurrentChart == null)
                    return;

                if (charts[0].ChartType != layer.CurrentChart.ChartType)
                    return;

                menu.HighlightLastItem();
            }

            // -------------------------------------------------------------------------

            private static void SelectChartFromList(Coordinate clickCoord, Point clickPoint, ChartList charts)
            {
                // Only the first chart of the list is used. It is pinned to the active flight plan
                // before ShowChart displays it.
                FileSet chart = charts[0];
                AppState.ActiveFlightPlan.SetPlatePinning(true, chart, false, true);
                AppServices.AppSettings.ShowChart(chart.Airport, chart.ChartType, chart, false, true);
            }

            // -------------------------------------------------------------------------

            public static void SelectChartType_Load(Coordinate clickCoord, Point clickPoint, Type chartType)
            {
                // Callback for items built in autoLoad mode.
                SelectChartType(clickCoord, clickPoint, chartType, true);
            }

            public static void SelectChartType_View(Coordinate clickCoord, Point clickPoint, Type chartType)
            {
                // Callback for items built in view mode.
                SelectChartType(clickCoord, clickPoint, chartType, false);
            }

            public static void SelectChartType(Coordinate clickCoord, Point clickPoint, Type chartType, bool autoLoad)
            {
                // Diagrams bypass the plate list: the browser is closed, called with false here
                // and with true for other types, and the map switches to the first diagram.
                if (chartType == Type.Diagram)
                {
                    if (AppServices.AppSettings.IsChartBrowserVisible)
                        AppServices.AppSettings.CloseChartBrowser(false);

                    // The diagram list is rebuilt from ContextAirport at selection time. If it is
                    // empty, nothing is shown and the method returns.
                    AirportCharts diagrams = AirportCharts.CreateDiagramsOnly(ContextAirport.AirportCode.StringValue,
                                                                              ContextAirport.State);
                    if (diagrams.AirportDiagrams.Count > 0)
                        Controller.SetMapModeToChart(diagrams.AirportDiagrams[0]);
                    return;
                }

                if (AppServices.AppSettings.IsChartBrowserVisible)
                    AppServices.AppSettings.CloseChartBrowser(true);

                // The full chart set is rebuilt for ContextAirport and filtered to the chosen
                // type, so the list reflects the data at the moment of selection.
                ChartList charts = AirportCharts.Create(ContextAirport.AirportCode.StringValue, ContextAirport.State)
                                                .GetListByType(chartType);

                // If the waypoint can no longer load this type, the request becomes a view instead
                // of being dropped.
                if (autoLoad && (ContextAirportWP == null || !ContextAirportWP.CanProcedureBeLoaded(chartType)))
                    autoLoad = false;

                // The list title is the airport code, a looked-up separator and the chart type's
                // name.
                SelectFromPlateList(ContextAirport.AirportCode.StringValue + StringTable.Lookup(43275) + chartType,
                                    ContextAirport, chartType, null, false, charts, false, true, autoLoad);
            }

            // -------------------------------------------------------------------------

            private static void ResetChartView(PopupMenu menu)
            {
                // The menu argument is not read; only the browser reset happens.
                AppServices.AppSettings.ResetChartBrowser();
            }

            public static void _ShowPlateBrowser(Coordinate clickCoord, Point clickPoint,
                                                 object ignore)
            {
                // Opens the chart browser with no airport and an unknown chart type.
                AppServices.AppSettings.ShowChart(Airport.Header.Null, Charts.Type.Unknown, null, false, false);
            }

            public static void SearchForAirport(Coordinate clickCoord, Point clickPoint,
                                                object ignore)
            {
                // Starts a text search with empty initial text near the current location, and the
                // results go to SelectPlatesFromSearchResults.
                NavDB.Find.ObjectsByText(AppState.MainForm, String.Empty, true, false, SelectPlatesFromSearchResults
                    , false, false, AppState.StateStore.CurrentLocation, Coordinate.Null);
            }

            private static void SelectPlatesFromSearchResults(NavDB.GeoSearchable.ResultsList resultsList)
            {
                // The loop runs at most once: it checks the first result and then breaks. An empty
                // list does nothing, and only an airport at index 0 opens plates.
                int count = resultsList.Count;
                for (int i = 0; i < count; i++)
                {
                    if (resultsList[0] is Airport.SearchResult)
                    {
                        SelectPlatesForAirport_View(Coordinate.Null, Platform.Instance.MousePosition,
                                                    ((Airport.SearchResult)resultsList[0]).Airport);
                    }
                    break;
                }
            }

            //---------------------------------------------------------------------------

            public static void SelectFlightPlanAirport_ViewPlates(Coordinate clickCoord, Point clickPoint, object ignore)
            {
                // The menu is shown only when at least one flight-plan airport with charts was
                // added; otherwise the appending call has already shown a message.
                PopupMenu menu = new PopupMenu(StringTable.Lookup(44742), clickCoord, clickPoint, AppState.MainForm);
                if (AppendFlightPlanAirportOptions(menu) == false)
                    return;
                menu.Show();
            }

            //--------------------------------------------------------------------------- 

            public static bool AppendFlightPlanAirportOptions(PopupMenu menu)
            {
                Airport.Header airport;
                AirportCharts airportCharts;
                string airportName;
                List<AirportCharts> charts = new List<AirportCharts>();
                // The HasRoute flag is kept in numAirports; when it is false both scans are
                // skipped and the no-charts message follows.
                bool numAirports = AppState.HasRoute;

                if (numAirports != false)
                {
                    try
                    {
                        // The finally block clears the wait cursor even if a lookup throws.
                        Platform.Instance.SetWaitCursor(true);

                        // Tracks codes already seen across both loops, so an airport that is on
                        // the route and also has pinned plates is listed once. A code is recorded
                        // before the validity and chart checks, so a rejected code is not tried
                        // again.
                        var addedWaypoints = new List<string>();
                        foreach (Waypoint wp in AppState.ActiveFlightPlan.Route)
                        {
                            if (!wp.HasAssociatedAirport)
                                continue;

                            if (addedWaypoints.Contains(wp.ObjectCode))
                                continue;

                            addedWaypoints.Add(wp.ObjectCode);

                            airport = NavDB.Find.AirportByCode(wp.ObjectCode);
                            if (!airport.IsValid)
                                continue;

                            airportCharts = AirportCharts.Create(airport.AirportCode, airport.State);
                            if (airportCharts.AllCharts.Count <= 0)
                                continue;

                            charts.Add(airportCharts);
                        }

                        // Airports of pinned plates are added after the route airports, and only
                        // when a route exists.
                        foreach (FileSet fileSet in AppState.ActiveFlightPlan.PinnedPlates)
                        {
                            if (addedWaypoints.Contains(fileSet.AirportCode))
                                continue;

                            addedWaypoints.Add(fileSet.AirportCode);

                            airport = fileSet.Airport;
                            if (!airport.IsValid)
                                continue;

                            airportCharts = AirportCharts.Create(fileSet.AirportCode, airport.State);
                            if (airportCharts.AllCharts.Count <= 0)
                                continue;

                            charts.Add(airportCharts);
                        }
                    }
                    finally
                    {
                        Platform.Instance.SetWaitCursor(false);
                    }
                }

                // No airport with charts leads to a modal notice and false, so callers can skip
                // showing the menu.
                if (charts.Count == 0)
                {
                    iMessageBox.ShowModal(AppState.MainForm, StringTable.Lookup(43286),
                                          StringTable.Lookup(43358), iMessageBox.Buttons.OK);
                    return false;
                }

                foreach (AirportCharts chart in charts)
                {
                    // The airport is looked up again by code to get its display name.
                    airport = NavDB.Find.AirportByCode(chart.AirportCode);
                    airportName = airport.AirportName;
                    // Names longer than 18 characters are cut to 16 plus a looked-up suffix; a
                    // 25-character name becomes its first 16 characters and that suffix.
                    if (airportName.Length > 18)
                        airportName = airportName.Substring(0, 16) + StringTable.Lookup(43433);

                    menu.AddItem<Airport.Header>(airport.AirportCode.StringValue + StringTable.Lookup(44962) + airportName,
                                                 StringTable.Lookup(43437), airport,
                                                 SelectPlatesForAirport_View);
                }

                return true;
            }

            // -------------------------------------------------------------------------

            public static void NotifyUserOfMissingCharts(AirportCharts charts)
            {
                // A null argument shows nothing.
                if (charts == null)
                    return;

                if (charts.ArePlatesMissing || charts.AreDiagramsMissing)
                {
                    string message;
                    string what;
                    string actionText;

                    // This default text stays when both plates and diagrams are missing, since
                    // neither branch below runs, and in that case no action text is added.
                    what = StringTable.Lookup(43449);
                    actionText = null;

                    // Plates present here means only diagrams are missing; the action text is
                    // offered only with data access.
                    if (charts.ArePlatesMissing == false)
                    {
                        what = StringTable.Lookup(44669);
                        if (SubscriptionManager.Instance.HasDataAccess)
                            actionText = StringTable.Lookup(43413);
                    }

                    // Diagrams present means only plates are missing; this branch overwrites both
                    // values unconditionally.
                    if (charts.AreDiagramsMissing == false)
                    {
                        what = StringTable.Lookup(43413);
                        actionText = StringTable.Lookup(44622);
                    }

                    // The state code is turned into a full name for the message.
                    string state = StateNames.ResolveStateName(charts.StateCode);

                    message = StringTable.Lookup(43488) + what + StringTable.Lookup(43493) + state +
                              StringTable.Lookup(43500);
                    // The action sentence is appended only when one of the branches above set it.
                    if (actionText != null)
                        message = message + StringTable.Lookup(43024) + actionText + StringTable.Lookup(43114);

                    iMessageBox.ShowModal(null, message, StringTable.Lookup(43090), iMessageBox.Buttons.OK);
                    return;
                }

                // Nothing is missing, yet the airport has no charts; the text of the message
                // depends on data access.
                if (SubscriptionManager.Instance.HasDataAccess)
                {
                    iMessageBox.ShowModal(null,
                                          StringTable.Lookup(43178) + charts.AirportCode + StringTable.Lookup(43156),
                                          StringTable.Lookup(43159), iMessageBox.Buttons.OK);
                    return;
                }

                iMessageBox.ShowModal(null, StringTable.Lookup(43239) + charts.AirportCode + StringTable.Lookup(43156),
                                      StringTable.Lookup(43206), iMessageBox.Buttons.OK);
            }


            public static void ViewPlates(Point mouseLoc, Airport.Header airport)
            {
                // Opens the plates flow for the airport in view mode.
                ShowPlatesForAirport(mouseLoc, airport, null, false);
            }

            public static void ViewPlateOptions(Point mouseLoc, Airport.Header airport)
            {
                // Shows the active chart options for the airport directly, without checking for
                // charts.
                GeorefPlateLayer.ShowActiveChartOptions(mouseLoc, airport, false, false);
            }

            // -------------------------------------------------------------------------

            private static void ShowPlateChart(Coordinate clickCoord, Point clickPoint, FileSet chart)
            {
                // Displays a single chart on the plate overlay.
                Controller.PlateOverlay.ShowChart(chart, false);
            }

            public static void SelectPlatesForAirport_Load(Coordinate clickCoord, Point clickPoint,
                                                           Airport.Header airport)
            {
                // Load and View differ only in the flag passed as defaultToCurrent.
                ShowPlatesForAirport(clickPoint, airport, null, true);
            }

            public static void SelectPlatesForAirport_View(Coordinate clickCoord, Point clickPoint,
                                                           Airport.Header airport)
            {
                // View variant used by the flight-plan and search menus.
                ShowPlatesForAirport(clickPoint, airport, null, false);
            }

            private static bool ShowPlatesForAirport(Point clickPoint, Airport.Header airport,
                                                     IForm parentForm, bool defaultToCurrent)
            {
                // The clickPoint argument is replaced by the current mouse position, so later
                // popups open at the cursor.
                Point mouseLoc = Platform.Instance.MousePosition;
                clickPoint = mouseLoc;
                if (parentForm == null)
                    parentForm = AppState.MainForm;

                // Charts are built before the overlay check, so a missing overlay still costs a
                // lookup.
                AirportCharts charts = AirportCharts.Create(airport.AirportCode, airport.State);

                // Without a plate overlay nothing can be shown, so the result is false.
                if (Controller.PlateOverlay == null)
                    return false;

                try
                {
                    if (charts.AllCharts.Count > 0)
                    {
                        if (!SubscriptionManager.Instance.HasDataAccess)
                        {
                            return AirportSelected_VFR_Only(charts, clickPoint, airport);
                        }

                        // Outside defaultToCurrent mode, a landing waypoint for this airport that
                        // has loaded procedures, and more charts than diagrams, leads to the
                        // active chart options instead of the type menu.
                        if (defaultToCurrent == false)
                        {
                            Waypoint airportWaypoint =
                                AppState.ActiveFlightPlan.FindAirportWaypoint(airport.AirportCode);
                            if (airportWaypoint != null && airportWaypoint.IsAirportLanding)
                            {
                                Waypoint.WaypointTypeInfo.AirportWaypointInfo vectorInfo =
                                    airportWaypoint.AirportTypeInfo;
                                if (vectorInfo != null && charts.AllCharts.Count > charts.AirportDiagrams.Count)
                                {
                                    // The loop body returns on its first element, so it only tests
                                    // whether any loaded procedure exists.
                                    foreach (ArincDB.ILoadedProcedure proc in vectorInfo.LoadedProcedures)
                                    {
                                        GeorefPlateLayer.ShowActiveChartOptions(Platform.Instance.MousePosition,
                                                                                airport, false, false);
                                        return true;
                                    }
                                }
                            }
                        }

                        // Otherwise the plate-type menu opens, passing defaultToCurrent on.
                        SelectPlateType(null, airport, null, true, true, defaultToCurrent, false);
                        return true;
                    }

                    // An airport with no charts gets the missing-charts message and false.
                    NotifyUserOfMissingCharts(charts);
                    return false;
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited(StringTable.Lookup(44760), ex);
                    return false;
                }
            }

            // -------------------------------------------------------------------------

            internal static void SelectPlateTypeForAirport(Coordinate clickCoord, Point clickPoint, Airport.Header airport)
            {
                // Opens the plate-type menu for the airport with defaultToCurrent false.
                SelectPlateType(null, airport, null, false, true, false, false);
            }

            //---------------------------------------------------------------------------

            public static void SelectOtherAirports(Coordinate clickCoord, Point clickPoint, Airport.Header airport)
            {
                // Flight-plan airports come first when the route has waypoints. The return value
                // is ignored, so the no-charts notice may appear and the menu is still shown.
                PopupMenu menu = new PopupMenu(StringTable.Lookup(43223), clickCoord, clickPoint, AppState.MainForm);
                if (AppState.ActiveFlightPlan.Route.Count > 0)
                    AppendFlightPlanAirportOptions(menu);

                bool validAirport = airport.IsValid;
                // The item for airports near this one appears only for a valid airport.
                if (validAirport)
                {
                    string airportCode = airport.AirportCode;
                    menu.AddItem<Airport.Header>(string.Concat(StringTable.Lookup(43824), airportCode, StringTable.Lookup(43839)),
                                                 StringTable.Lookup(43437), airport,
                                                 SelectNearbyAirportWithPlates);
                }

                // Airports near the aircraft's current location are always offered, together with
                // a text search item.
                Coordinate location = AppState.StateStore.CurrentLocation;
                menu.AddItem<Coordinate>(StringTable.Lookup(43777), StringTable.Lookup(43785), location,
                                         SelectNearbyAirportWithPlates);
                menu.AddItem(StringTable.Lookup(43798), StringTable.Lookup(43882),
                             new PopupMenu.MenuItemSelectedDelegate(SearchForAirport));
                menu.Show();
            }


            public static void SelectNearbyAirportWithPlates(Coordinate clickCoord, Point clickPoint,
                                                             Airport.Header searchApt)
            {
                // Searches within 50 nautical miles of the given airport and passes it on as the
                // reference airport.
                List<Airport.SearchResult> apts = NavDB.Find.AirportsByLocation(searchApt.Location, Distance.FromNauticalMiles(50), 50, false, false);
                SelectNearbyAirport(searchApt, apts, true);
            }

            public static void SelectNearbyAirportWithPlates(Coordinate clickCoord, Point clickPoint,
                                                             Coordinate searchLoc)
            {
                List<Airport.SearchResult> apts = NavDB.Find.AirportsByLocation(searchLoc, Distance.FromNauticalMiles(50), 50, false, false);
                // The location variant uses the same 50-nautical-mile search but passes a null
                // airport header.
                SelectNearbyAirport(Airport.Header.Null, apts, true);
            }

            #endregion
        }

        #endregion
    }
}
