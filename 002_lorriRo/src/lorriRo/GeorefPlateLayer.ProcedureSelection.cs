/*
 * Chooses which path of an instrument procedure to load for a plate, either through popup menus
 * or, when an auto-select step is given, by moving to a neighbouring path with no menu. It also
 * switches between the map, airport diagrams, pinned charts and full-screen charts.
 * SelectProcedureToLoad stores the procedure, its current path and the result callback in static
 * fields. The menu handlers it registers (ShowTransitionMenu, LoadTransitionPath,
 * InvokeSelectionCallback) read those fields later, when an item is picked, and end in
 * procedureCallback with the procedure, a path ID and the mouse location; LoadPathToFlightPlan has
 * the matching signature. ShowFullScreen guards itself against reentry with fullScreenChart and
 * clears that field on every exit.
 */
using System;
using System.Collections.Generic;
using lorriRo.Application;
using lorriRo.MapLayers;
using Point = System.Drawing.Point;

namespace lorriRo
{
    public partial class Charts
    {
        #region GeorefPlateLayer
        public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
        {
            // Whether the last procedure selection could list transitions in place (set by the
            // selection code, false when it fell back to another menu).
            static bool can;

            #region SelectProcedureToLoad
            /// <summary>
            /// An autoSelectIncr of zero builds and shows a menu. Any other value picks a path with
            /// no UI: positive moves to the path after the current one, negative to the one before,
            /// and both wrap at the ends. Example with paths A, B, C: from B, +1 loads C; from C,
            /// +1 loads A (firstTran1); from A, -1 finds no earlier item, so the loop ends and C
            /// (firstTran) is loaded.
            /// </summary>
            public static void SelectProcedureToLoad(Coordinate coord, Point mouseLoc,
                ArincDB.IProcedure proc, ArincDB.IProcedurePath procPath, Action<ArincDB.IProcedure, string, Point> callback, int autoSelectIncr)
            {
                // State is stored before the null check, because the menu handlers run later and
                // read these fields instead of receiving the procedure as an argument.
                activeProcedure = proc;
                activePath = procPath;
                procedureCallback = callback;

                if (proc == null) return;
                bool autoSelect = autoSelectIncr != 0;
                FileSet chart = proc.Plate;
                var pathIDs = new List<string>(proc.GetAllPathIDs(!autoSelect));
                bool getCurPlateAfter = false;
                string firstTran = null;
                string firstSID = "", firstTran1 = null;

                // Several page files matter only in non-georeferenced plate mode; there the menu
                // also offers page switching, so the single-path shortcut below is skipped.
                bool multipleCharts = AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates && chart.Filenames.Count > 1;
                // With one path and no page choice, the callback fires at once, even in
                // auto-select mode, so stepping has nowhere to move.
                if (!multipleCharts && pathIDs.Count == 1)
                {
                    // no point getting fancy.  There is only one option.
                    InvokeSelectionCallback(coord, mouseLoc, pathIDs[0]);
                    return;
                }
                AppContext.ActiveFlightPlan.GetLoadedPlateProcedure(proc.Plate);
                string path = procPath?.FullID ?? string.Empty;

                PopupMenu menu = null;
                if (!autoSelect)
                    menu = new PopupMenu(StringLookup.Lookup(53534), coord,
                                               mouseLoc, null);

                if (multipleCharts && autoSelect == false)
                {
                    // With exactly two pages, the item jumps straight to the other page, numbered
                    // from 1: Page 0 gives index 1, then 2; Page 1 gives 0, then 1. SelectPage
                    // receives that same 1-based number.
                    if (chart.Filenames.Count == 2)
                    {
                        int index = 0;
                        if (chart.Page == 0) index = 1;
                        index += 1;
                        menu.AddItem($"{StringLookup.Lookup(53616)}{index}", StringLookup.Lookup(44726), index, SelectPage);
                    }
                    else
                    {
                        // With three or more pages, the item opens ShowChartPageMenu instead and
                        // passes the chart as its argument.
                        menu.AddItem(StringLookup.Lookup(53628), StringLookup.Lookup(44726), chart, ShowChartPageMenu);
                    }
                    menu.HighlightLastItem();
                }

                if (proc.PlateType == Charts.Type.Departure && proc.HasMultiTransitions)
                {
                    // Splits a path ID like "ABC.DEF" at its first dot: the dot is at 3, so index
                    // is 4, the transition is "DEF" and sidAirport is "ABC". Without a dot,
                    // IndexOf gives -1 and index is 0, so the whole path becomes the transition
                    // and sidAirport falls back to the looked-up default.
                    int index = 1 + path.IndexOf('.');
                    string transition = ((index > 0) && (index < path.Length)) ? path.Substring(index) : path;
                    string sidAirport = (index > 0) ? path.Substring(0, index - 1) : StringLookup.Lookup(55245);

                    var transition1 = new List<String5>(proc.GetTransition1IDS());
                    var transition2 = new List<String5>(proc.GetTransition2IDS());
                    // A dot-less path with this prefix names only the SID part, so the first
                    // transition2 is appended to form a full path that the loop below can match.
                    if (index <= 0 && path.StartsWith(StringLookup.Lookup(53586)))
                    {
                        // need to find a transition to use.
                        sidAirport = path;
                        if (transition2.Count > 0)
                        {
                            transition = (string)transition2[0];
                            path = sidAirport + StringLookup.Lookup(53589) + transition;
                        }
                    }

                    // firstSID prefixes every transition2 to build the full path ID handed to the
                    // callback; outside this branch it stays empty, so the final auto-select call
                    // passes the bare path ID.
                    firstSID = sidAirport + StringLookup.Lookup(53589);
                    // needTitles is false when sidAirport is the default value; this picks the
                    // shorter first item text and sets the check mark beside it.
                    bool needTitles = (sidAirport != StringLookup.Lookup(55245));

                    // we are on a SID.  If this chart has fewer than two transition2s but several
                    // transition1s, then we really have to show the SID only options.
                    if (transition2.Count < 2 && transition1.Count > 1)
                    {
                        can = false;
                        ShowTransitionMenu(coord, mouseLoc, sidAirport, autoSelectIncr);
                        return;
                    }
                    can = true;
                    if (!autoSelect)
                    {
                        // The first item goes through SelectTransition to open ShowTransitionMenu
                        // for sidAirport, listing transition1s, while the radio items below list
                        // transition2s.
                        if (!needTitles)
                            menu.AddItem(StringLookup.Lookup(53664), menu.CheckImage(needTitles), sidAirport, SelectTransition);
                        else
                            menu.AddItem(StringLookup.Lookup(53591) + sidAirport, menu.CheckImage(needTitles), sidAirport, SelectTransition);
                        menu.HighlightLastItem();
                    }
                    // The stepping rule from the other branch applies here too: getCurPlateAfter
                    // is set on the current transition2 when stepping forward, so the next item is
                    // taken. firstTran holds the previous one for stepping back, and firstTran1
                    // holds the first one for wrapping.
                    foreach (String5 t2 in transition2)
                    {
                        if (firstTran1 == null)
                            firstTran1 = t2.Value;
                        bool display = ((string)t2 == transition);
                        if (!autoSelect)
                        {
                            menu.AddItem((string)t2, menu.RadioImage(display), firstSID + t2.Value, InvokeSelectionCallback);
                            if (display) menu.HighlightLastItem();
                        }
                        else
                        {
                            if (getCurPlateAfter)
                            {
                                InvokeSelectionCallback(coord, mouseLoc, firstSID + t2.Value);
                                return;
                            }
                            else if (display)
                            {
                                if ((autoSelectIncr > 0) && (!getCurPlateAfter))
                                {
                                    getCurPlateAfter = true;
                                }
                                else if (firstTran != null) 
                                {
                                    InvokeSelectionCallback(coord, mouseLoc, firstSID + firstTran);
                                    return;
                                }
                            }
                        }
                        firstTran = t2.Value;
                    }
                }
                else
                {
                    foreach (string tran in pathIDs)
                    {
                        if (firstTran1 == null)
                            firstTran1 = tran;
                        // An item counts as current when it equals the path or extends the current
                        // path's FullID with the separator, so paths built on the selected one are
                        // also marked.
                        bool display = (procPath != null) && ((tran == path) || (tran.StartsWith(procPath.FullID + StringLookup.Lookup(48355))));
                        if (!autoSelect || procPath == null)
                        {
                            if (procPath != null)
                            {
                                menu.AddItem(tran, menu.RadioImage(display), tran, InvokeSelectionCallback);
                                if (display) menu.HighlightLastItem();
                            }
                            else
                            {
                                menu.AddItem(tran, null, tran, InvokeSelectionCallback);
                            }
                        }
                        else
                        {
                            if (getCurPlateAfter)
                            {
                                InvokeSelectionCallback(coord, mouseLoc, tran);
                                return;
                            }
                            else if (display)
                            {
                                if ((autoSelectIncr > 0) && (!getCurPlateAfter))
                                {
                                    getCurPlateAfter = true;
                                }
                                else if (firstTran != null)
                                { 
                                    InvokeSelectionCallback(coord, mouseLoc, firstTran);
                                    return;
                                }
                            }
                        }
                        firstTran = tran;
                    }
                }

                // Reached only when no earlier return fired: the wrap-around case, or no item
                // matched the current path. Stepping forward then takes the first item and
                // stepping back takes the last.
                if (autoSelect)
                {
                    string firstToShow = autoSelectIncr > 0 ? firstTran1 : firstTran;
                    InvokeSelectionCallback(coord, mouseLoc, firstSID + firstToShow);
                }
                else
                {
                    menu.Show();
                }
            }
            /// <summary>
            /// Lists every page numbered from 1 and highlights the current one, since Page counts
            /// from zero (Page 1 highlights item 2).
            /// </summary>
            private static void ShowChartPageMenu(Coordinate coord, Point point, FileSet chart)
            {
                var menu = new PopupMenu(StringLookup.Lookup(53678) + chart.ChartType,
                    coord, point, null);
                for (int i = 1; i <= chart.Filenames.Count; ++i)
                {
                    menu.AddItem(StringLookup.Lookup(53616) + i, null, i, SelectPage);
                    if (i == chart.Page + 1)
                        menu.HighlightLastItem();
                }
                menu.Show();
            }
            /// <summary>
            /// Takes a 1-based page number from the menu and converts it to zero-based for
            /// GoToPage; the upper bound check uses lastChartSet's page count.
            /// </summary>
            private static void SelectPage(Coordinate coord, Point point, int page)
            {
                if (lastChartSet != null && page <= lastChartSet.Filenames.Count)
                    AppContext.MapEventRouter.GoToPage(page - 1);
            }
            private static void SelectTransition(Coordinate coord, Point point, string airportCode)
            {
                ShowTransitionMenu(coord, point, airportCode, 0);
            }
            /// <summary>
            /// Picks a transition1 for activeProcedure with the same auto-select stepping as
            /// SelectProcedureToLoad. Zero shows a menu, positive moves to the next transition1 and
            /// negative to the previous, wrapping to the first or the last.
            /// </summary>
            private static void ShowTransitionMenu(Coordinate coord, Point point, string airportCode, int autoSelectIncr)
            {
                ArincDB.IProcedure proc = activeProcedure;
                bool showMenu = autoSelectIncr == 0;

                PopupMenu menu = null;
                if (showMenu)
                    menu = new PopupMenu(StringLookup.Lookup(53693), coord, point, null);
                String5 sidAirport = new String5(airportCode);
                // When airportCode is not the default value, an extra first item loads the path
                // built from that default, passed as a String5.
                if (showMenu && airportCode != StringLookup.Lookup(55245))
                {
                    menu.AddItem(StringLookup.Lookup(53653), StringLookup.Lookup(54857), new String5(StringLookup.Lookup(55245)), LoadTransitionPath);
                    menu.HighlightLastItem();
                }
                String5 lastTran1 = String5.Empty;

                String5 firstTran1 = (String5)string.Empty;
                bool getNextPlate = false;
                foreach (String5 tran1 in proc.GetTransition1IDS())
                {
                    if (firstTran1.EncodedValue == 0)
                        firstTran1 = tran1;
                    // Items are compared by EncodedValue, so the match against airportCode uses
                    // the String5 encoding of the text.
                    bool display = (tran1.EncodedValue == sidAirport.EncodedValue);

                    if (showMenu)
                    {
                        menu.AddItem((string)tran1, menu.RadioImage(display), tran1, LoadTransitionPath);
                        if (display) menu.HighlightLastItem();
                    }
                    else
                    {
                        // Auto-selection through this menu always records that transitions were
                        // not listed in place.
                        can = false;
                        if (getNextPlate)
                        {
                            LoadTransitionPath(coord, point, tran1);
                            return;
                        }

                        if (display)
                        {
                            if (autoSelectIncr > 0)
                            {
                                getNextPlate = true;
                            }
                            else if (lastTran1.EncodedValue != 0)
                            {
                                LoadTransitionPath(coord, point, lastTran1);
                                return;
                            }
                        }
                    }
                    lastTran1 = tran1;
                }

                // In auto mode this covers wrap-around and the no-match case: forward loads
                // firstTran1, and backward loads lastTran1, which by then holds the final item.
                if (showMenu)
                    menu.Show();
                else
                    LoadTransitionPath(coord, point, autoSelectIncr > 0 ? firstTran1 : lastTran1);
            }
            /// <summary>
            /// Builds the new path by keeping the second transition of activePath and replacing the
            /// first with titleToUse, then hands its FullID to procedureCallback. Relies on
            /// activeProcedure and activePath as set by SelectProcedureToLoad.
            /// </summary>
            private static void LoadTransitionPath(Coordinate coord,
                Point mouseLoc, String5 titleToUse)
            {
                String5 t1, t2;
                activeProcedure.GetPathTransitions(activePath.FullID, out t1, out t2);
                // A path with no second transition reuses its first one, so GetPath receives t1 as
                // the second part.
                if (t2.EncodedValue == 0)
                    t2 = t1;

                // activePath is replaced here, so a later step starts from the newly loaded path.
                activePath = activeProcedure.GetPath(titleToUse, t2);

                procedureCallback(activeProcedure, activePath.FullID, mouseLoc);
            }
            /// <summary>
            /// The menu argument is already a full path ID, so it is passed on unchanged together
            /// with the stored procedure.
            /// </summary>
            private static void InvokeSelectionCallback(Coordinate coord, Point mouseLoc, string menuArg)
            {
                procedureCallback(activeProcedure, menuArg, mouseLoc);
            }
            /// <summary>
            /// Matches the callback signature used by SelectProcedureToLoad, so it can serve as
            /// that callback. It resolves the path ID, loads that path into the active flight plan
            /// and marks the map changed before the layout refresh.
            /// </summary>
            private static void LoadPathToFlightPlan(ArincDB.IProcedure proc,
                string procPath, Point mouseLoc)
            {
                proc.GetPath(procPath).LoadToFlightPlan(AppContext.ActiveFlightPlan);

                AviationMap.Instance.SetMapChanged(StringLookup.Lookup(53733));
                // The menu is reopened only when IsSplitView is false and the active layer is trying to
                // show.
                Globals.AppSettings.RefreshMapLayout();
                if (Globals.AppSettings.IsSplitView)
                    return;
                if (ActiveLayer != null && ActiveLayer.IsTryingToShow)
                    ActiveLayer.ShowChartOptions(mouseLoc, Airport.Header.Null, true);
            }
            #endregion
            /// <summary>
            /// Toggles pinning of CurrentChart. A pinned diagram is hidden first, and split view is
            /// left before the chart options are shown again at the last mouse location.
            /// </summary>
            private void TogglePinnedChart(Coordinate coord, Point point, FileSet chart)
            {
                if (chart.IsDiagram && chart.IsPinned)
                {
                    HideAptDiagram = true;
                    Controller.SetAirportDiagramVisibility(chart.AirportCode, false);
                }
                AppContext.ActiveFlightPlan.TogglePlatePinning(CurrentChart, false);
                if (Globals.AppSettings.IsSplitView)
                    Globals.AppSettings.LeaveSplitView();
                ShowActiveChartOptions(chart, LastMouseLocation, Airport.Header.Null, true);
            }
            /// <summary>
            /// Clearing DefaultDiagramsToFullscreen makes later _ShowDiagram_Smart calls show the
            /// diagram in the map rather than in full screen.
            /// </summary>
            private static void SwitchToMapFromDiagram(Coordinate coord, Point point, object tag)
            {
                FileSet.DefaultDiagramsToFullscreen = false;
                ShowActiveLayer(true);
            }
            /// <summary>
            /// Same exit as SwitchToMapFromDiagram, but it leaves the full-screen preference alone
            /// and tells the router the exit did not come from a diagram.
            /// </summary>
            public static void _GoBackToMap(Coordinate coord, Point mouseLoc, object tag)
            {
                ShowActiveLayer(false);
            }
            private static void ShowActiveLayer(bool fromDiagram)
            {
                AppContext.MapEventRouter.LeaveChartView(ActiveLayer, fromDiagram);
            }
            /// <summary>
            /// Closes the chart view first, then asks for the airport's location to be shown.
            /// </summary>
            private void ShowAirportLocation(Coordinate coord, Point mouseLoc, Airport.Header airportForPlatesIndex)
            {
                Globals.AppSettings.CloseChartView(true);
                Globals.AppSettings.ShowLocation(airportForPlatesIndex.Location, airportForPlatesIndex, false);
            }
            public void _HideDiagram(Coordinate coord, Point mouseLoc, object tag)
            {
                HideAptDiagram = true;
                FileSet.ShowInFullScreen = false;
                GeorefPlateLayer layer = ActiveLayer; // normally this is me, but the user might have 
                // caused a normal non-georef plate to show up since this chart was shown.
                if (layer != null && layer.CurrentChart != null)
                    Controller.SetAirportDiagramVisibility(layer.CurrentChart.AirportCode, false);
                if (CurrentChart != null && CurrentChart.HasGeorefInfoAndNotFullscreen == false)
                    AviationMap.Instance.EnsureNormalMapMode();
                Globals.AppSettings.CloseOpacitySlider(this);
                AppContext.Map.SetMapChanged(StringLookup.Lookup(53749));
            }
            /// <summary>
            /// Goes full screen only when that preference is set and airport details were given;
            /// otherwise it shows the diagram in the map with a null tag.
            /// </summary>
            public static void _ShowDiagram_Smart(Coordinate coord, Point mouseLoc, Airport.Details airportDetails)
            {
                if (FileSet.DefaultDiagramsToFullscreen && airportDetails != null)
                    _ShowFullScreen_Diagrams(coord, mouseLoc, airportDetails);
                else
                    _ShowDiagram(coord, mouseLoc, null);
            }
            /// <summary>
            /// When the active layer is PlateOverlay and the map is not in non-georeferenced plate
            /// mode, the diagram is updated on GeoDiagramOverlay instead. Then the chart's airport
            /// diagram is made visible and HideAptDiagram is cleared, even when no layer is active.
            /// </summary>
            public static void _ShowDiagram(Coordinate coord, Point mouseLoc, object tag)
            {
                AppContext.MapEventRouter.isActive = true;
                if (ActiveLayer != null)
                {
                    GeorefPlateLayer layer = ActiveLayer;
                    if (ReferenceEquals(layer, PlateOverlay) &&
                        AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
                        layer = GeoDiagramOverlay;

                    layer.Controller.UpdateAirportDiagram(Map.Instance, false);

                    if (layer.CurrentChart != null)
                        Charts.Controller.SetAirportDiagramVisibility(layer.CurrentChart.AirportCode, true);
                }
                HideAptDiagram = false;
                AppContext.Map.SetMapChanged(StringLookup.Lookup(53699));
            }
            public static void _ShowFullScreen_Diagrams(Coordinate coord, Point mouseLoc, Airport.Details airportDetails)
            {
                // The full-screen preference is set only when the airport has a diagram; otherwise
                // nothing changes.
                FileSet yellowDiagram = airportDetails.GetAirportDiagram();
                if (yellowDiagram != null)
                {
                    FileSet.DefaultDiagramsToFullscreen = true;
                    ShowFullScreen(yellowDiagram, Charts.Controller.ActiveLayer.Controller);
                }
            }
            /// <summary>
            /// fullScreenChart is non-null only while a call is running, so a nested call logs an
            /// error, resets the field and returns without showing anything. The finally block
            /// clears it on both normal and failing exits.
            /// </summary>
            public static void ShowFullScreen(FileSet chart, Controller controller)
            {
                if (fullScreenChart != null)
                {
                    Log.ErrorLimited(StringLookup.Lookup(53712), chart, fullScreenChart);
                    fullScreenChart = null;
                    return;
                }
                try
                { 
                    fullScreenChart = chart;
                    // Sketch charts skip the view change below, and entry from a diagram or
                    // realview is recorded only for non-sketch charts.
                    bool wasSketch = (chart != null) && (chart.ChartType == Charts.Type.Sketch);
                    WasFullScreenEnteredFromRealview = (AviationMap.Instance.IsDiagramOrRealviewShowing &&
                        !wasSketch);
                    if (!wasSketch)
                    {
                        if (ImageLayer.IsInstanceRendering)
                            AppContext.ChangeView(StringLookup.Lookup(53309));
                        else if (AviationMap.Instance.IsZoomedAirportView)
                            AppContext.ChangeView(StringLookup.Lookup(46755) + (string)AviationMap.Instance.ZoomedAirportInView.Value.AirportCode);
                    }
                    Globals.AppSettings.CloseOpacitySlider(controller.Layer);

                    // With a null chart, only the view change and the slider close happen.
                    // Diagrams switch the map mode to the chart; other charts are shown through
                    // the controller and restore their saved scale and center when LastMapScale is
                    // nonzero.
                    if (chart != null)
                    {
                        if (chart.HasGeorefInfo)
                            FileSet.ShowInFullScreen = true;
                        if (chart.IsDiagram)
                            Controller.SetMapModeToChart(chart);
                        else
                        {
                            controller.ShowChart(chart, true);
                            EFIS.Instance.EnsureNotActive();
                            if (chart.LastMapScale != 0)
                            {
                                AviationMap.Instance.SetScale(chart.LastMapScale);
                                AviationMap.Instance.CenterLocation = chart.LastMapCenter;
                            }
                        }

                        AppContext.Map.SetMapChanged(StringLookup.Lookup(53254));
                    }
                }
                finally
                {
                    fullScreenChart = null;
                }
            }
        }
        #endregion
    }
}
