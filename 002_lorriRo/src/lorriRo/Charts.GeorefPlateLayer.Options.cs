/*
 * Builds the popup menus for an airport's active chart or diagram and runs the actions those menus
 * call: fullscreen toggles, sketch mode, opening charts and loading instrument procedures.
 * ShowActiveChartOptions picks a chart and then builds either a diagram menu or a plate menu,
 * depending on IsGeorefDiagram. The shared isCropCached flag links two calls.
 * ToggleDiagramFullscreenMode sets it when it switches back to the map, and the next
 * ShowActiveChartOptions call reads it once, clears it and treats the diagram as requested. The
 * procedure entry points keep the chart, the callback and the path in static fields, which
 * LoadProcedureAtPoint and LoadProcedure read later, so these fields must be set before those two
 * run.
 */
using System;
using System.Windows.Forms;
using lorriRo.Application;
using static lorriRo.Map;
using lorriRo.MapLayers;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class GeorefPlateLayer : VectorLayer, IHasOpacity
        {

            #region Airport and instrument approach options

            /// <summary>
            /// Chooses a chart, records it in cropChart and LastMouseLocation, and shows a menu
            /// whose items depend on fullscreen state, phone mode, data access and whether the
            /// diagram is currently requested.
            /// </summary>
            public void ShowActiveChartOptions(Charts.FileSet currentChart, System.Drawing.Point mouseLoc, Airport.Header airport, bool wasPlatesButtonClicked)
            {
                // in case the user moved away from where the map marker was pinned, and is opening the active plate optionsk, we should re-pin the litte window
                if (airport.IsValid)
                {
                    // A chart from another airport is not trusted, so the one pinned on screen for
                    // this airport is used in its place.
                    if (currentChart == null || currentChart.Airport.AirportCode != airport.AirportCode)
                    {
                        currentChart = AppState.ActiveFlightPlan.FindOnscreenPinnedPlate(airport);
                    }
                    // When the airport is valid but has no chart, the plate type picker opens
                    // instead of an options menu.
                    if (currentChart == null)
                    {
                        Charts.Menu.SelectPlateType(currentChart, airport, null, false, true, false, wasPlatesButtonClicked);
                        return;
                    }
                }

                // The diagram counts as requested either when a chart exists and the active layer
                // is showing, or when an earlier fullscreen toggle left isCropCached set.
                bool airportDiagramRequested = (currentChart != null && Charts.GeorefPlateLayer.ActiveLayer.IsShowing) || isCropCached;

                // The cached flag is read only once, so a later call without a new toggle depends
                // on the active layer alone.
                isCropCached = false;

                // Fallback order: the diagram of the zoomed airport view comes first, and then the
                // diagram of the close-up airport in view, if that airport is valid.
                if (!airportDiagramRequested || currentChart == null)
                {
                    bool diagramFound = false;
                    if (AviationMap.Instance.IsZoomedAirportView)
                    {
                        var airport1 = lorriRo.MapLayers.ImageLayer.Instance.CurrentAirport;
                        if (airport1.MoreInfo.HasDiagram)
                        {
                            currentChart = airport1.MoreInfo.GetAirportDiagram();
                            diagramFound = true;
                        }
                    }
                    if (!diagramFound)
                    {
                        var airport2 = AviationMap.Instance.GetCloseupAirportInView();
                        if (airport2.IsValid && airport2.MoreInfo.HasDiagram)
                        {
                            currentChart = airport2.MoreInfo.GetAirportDiagram();
                        }
                    }
                }

                if (currentChart == null)
                    return; // plate had been called active, but not any more?...


                LastMouseLocation = mouseLoc;
                cropChart = currentChart;

                // An invalid or null header from the caller is replaced by the chart's own
                // airport, because later items pass airport.MoreInfo.
                if (airport.IsNull) airport = currentChart.Airport;

                string title = currentChart.AirportCode + " procedures Options";

                // Georef diagrams get their own menu, which returns early, so everything below
                // this block applies only to plates.
                if (currentChart.IsGeorefDiagram)
                {
                    var mnu = new lorriRo.Application.PopupMenu(title + " Diagram", Coordinate.Null, mouseLoc, null);
                    // This branch covers the diagram drawn on the map, not fullscreen. The label
                    // of the open item follows DefaultDiagramsToFullscreen, so it says which mode
                    // the diagram will open in.
                    if (currentChart.HasGeorefInfoAndNotFullscreen)
                    {
                        // A hidden or unrequested diagram is offered for opening. A visible one is
                        // offered Hide, plus a fullscreen toggle shown unchecked.
                        if (HideAptDiagram || !airportDiagramRequested) // this section is for the airport diagram
                        {
                            string label = (FileSet.DefaultDiagramsToFullscreen ? "Open in FULLSCREEN " : "Open in DRAG-WINDOW ") + currentChart.AirportCode;
                            mnu.AddItem(label, "1367.png", airport.MoreInfo, _ShowDiagram_Smart);
                        }
                        else
                        {
                            mnu.AddItem("Hide Diagram", "Common__Close_16x16.png", _HideDiagram);
                            mnu.AddItem("Fullscreen Mode", mnu.CheckImage(false), airport.MoreInfo, ToggleDiagramFullscreenMode);
                        }
                    }
                    else if (!AppServices.AppSettings.IsPhone)
                    {
                        // In fullscreen, the highlighted first item returns to the map. The
                        // checked fullscreen toggle appears only while ShowInFullScreen is set.
                        mnu.AddItem("Fullscreen Off", StringLookup.Lookup(54857), _GoBackToMap);
                        mnu.HighlightLastItem();
                        if (FileSet.ShowInFullScreen)
                            mnu.AddItem("Fullscreen Mode", mnu.CheckImage(true), airport.MoreInfo, ToggleDiagramFullscreenMode);
                    }

                    Charts.GeorefPlateLayer.AddPlateSketchMenuOption(mnu, currentChart);

                    if (SubscriptionManager.Instance.HasDataAccess)
                    {
                        if (!AppServices.AppSettings.IsPhone)
                        {
                            _ShowPinnedPlateOptions(mnu, airport, currentChart, false);
                            mnu.AddItem(StringLookup.Lookup(54472), "506.png", airport, Charts.Menu.SelectPlateTypeForAirport);
                        }
                    }

                    // Opacity applies only to a diagram drawn over the map. In fullscreen, night
                    // mode (colour inversion) is offered in its place.
                    if (airportDiagramRequested)
                    {
                        if (currentChart.HasGeorefInfoAndNotFullscreen)
                        {
                            mnu.AddItem("Opacity: " + ((IHasOpacity)Charts.Controller.ActiveLayer).Opacity + "%", "Mouse_Wheel_16x16.png", OpenDiagramChart);
                        }
                        else
                        {
                            mnu.AddItem("Night Mode", mnu.CheckImage(ActiveLayer.AreColorsInverted), currentChart, _InvertColors);
                        }
                    }

                    // The prompt to show the chart appears only when the diagram is hidden, the
                    // map event router is ready and the diagram was not requested. Its wording
                    // depends on whether the plates button opened the menu.
                    if (HideAptDiagram)
                    {
                        if (AppState.MapEventRouter.IsInitialized)
                        {
                            if (!airportDiagramRequested)
                            {
                                mnu.AddItem(StringLookup.Lookup(54929) + (wasPlatesButtonClicked ? StringLookup.Lookup(54942) : StringLookup.Lookup(54935)) + StringLookup.Lookup(55011), "Common__Close_16x16.png", PromptShowChart);
                            }
                        }
                    }

                    mnu.Show();
                    return;
                }


                var plateMnu = new lorriRo.Application.PopupMenu(title + " Plate", Coordinate.Null, mouseLoc, null);
                bool plateOptionsAdded = false;
                // plateOptionsAdded becomes true for any non-fullscreen chart while plates are
                // shown on the map, even a diagram that gets no Hide item. This stops the
                // Fullscreen Off fallback below.
                if (currentChart.HasGeorefInfoAndNotFullscreen)
                {
                    if (AppState.AppSettings.ShowPlatesOnMap && !AppServices.AppSettings.IsPhone)
                    {
                        plateOptionsAdded = true;
                        if (!currentChart.IsDiagram)
                        {
                            plateMnu.AddItem("Hide Plate", "Common__Close_16x16.png", _HideApproaches);
                            plateMnu.AddItem("Show in Fullscreen", plateMnu.CheckImage(false), currentChart, OnTogglePlateFullscreen);
                        }
                    }
                }

                // The fallback applies only when the block above added nothing and the diagram is
                // requested. It puts a highlighted exit from fullscreen first.
                if (!plateOptionsAdded && !AppServices.AppSettings.IsPhone && airportDiagramRequested)
                {
                    plateMnu.AddItem("Fullscreen Off", StringLookup.Lookup(54857), _GoBackToMap);
                    plateMnu.HighlightLastItem();
                    if (Charts.FileSet.ShowInFullScreen)
                        plateMnu.AddItem("Show in Fullscreen", plateMnu.CheckImage(true), currentChart, OnTogglePlateFullscreen);
                }


                if (!AppServices.AppSettings.IsPhone)
                {
                    // Pinned plate options prefer the layer's own CurrentChart, and use the chosen
                    // chart only when that is null.
                    _ShowPinnedPlateOptions(plateMnu, airport, CurrentChart ?? currentChart, false);
                }

                if (!AppServices.AppSettings.IsPhone)
                {
                    // The procedure item is added only when the flight plan can load this chart's
                    // procedure and the chart is the layer's CurrentChart. It is checked when the
                    // procedure is already loaded.
                    if (AppState.ActiveFlightPlan.CanProcedureBeLoaded(currentChart, true))
                    {
                        if (CurrentChart == currentChart)
                        {
                            if (AppState.ActiveFlightPlan.IsProcedureLoaded(currentChart, true))
                            {
                                plateMnu.AddItem(currentChart.ChartType + StringLookup.Lookup(53542) + currentChart.NiceName, plateMnu.CheckImage(true), currentChart, OpenChart);
                            }
                            else
                            {
                                plateMnu.AddItem("Select Procedure: " + currentChart.ChartType + " - " + currentChart.NiceName, plateMnu.CheckImage(false), currentChart, OpenChart);
                            }
                        }
                    }
                }

                Charts.GeorefPlateLayer.AddPlateSketchMenuOption(plateMnu, currentChart);
                if (!AppServices.AppSettings.IsPhone)
                    plateMnu.AddItem(StringLookup.Lookup(54472), "506.png", currentChart, SelectPlateChart);

                // IsShowing is the layer's own state. Opacity or night mode is chosen the same way
                // as in the diagram menu.
                if (IsShowing) // opacity options
                {
                    if (currentChart.HasGeorefInfoAndNotFullscreen)
                    {
                        plateMnu.AddItem("Opacity: " + ((IHasOpacity)Charts.Controller.ActiveLayer).Opacity + "%", "Mouse_Wheel_16x16.png", OpenDiagramChart);
                    }
                    else
                    {
                        plateMnu.AddItem("Night Mode", plateMnu.CheckImage(ActiveLayer.AreColorsInverted), currentChart, _InvertColors);
                    }
                }

                plateMnu.Show();
                plateMnu.Closed += OnMenuClosed;

            }

            /// <summary>
            /// Returns true only when it added an item. That takes an active, showing layer, sketch
            /// mode enabled in Constants and the map in NonGeorefPlates mode. Otherwise the menu is
            /// left as it was.
            /// </summary>
            public static bool AddPlateSketchMenuOption(lorriRo.Application.PopupMenu menu, Charts.FileSet currentChart)
            {
                if (Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.IsShowing && Constants.IsSketchModeEnabled)
                {
                    if (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
                    {
                        menu.AddItem("To draw, first rotate plate to horizontal", "506.png", currentChart, EnableSketchMode);
                        return true;
                    }

                    return false;
                }

                return false;
            }

            /// <summary>
            /// Turns on sketch display and saves it in the settings before it starts sketch mode,
            /// so the sketches stay visible once drawing begins.
            /// </summary>
            private static void EnableSketchMode(Coordinate coord, System.Drawing.Point mouseLoc, Charts.FileSet chart)
            {
                AppState.AppSettings.ShowSketchesOnMap = true;
                AppState.AppSettings.Save();

                lorriRo.Application.MapModeController.StartSketchMode(SketchMode.PlateDiagram, chart);
            }

            #endregion Airport and instrument approach options


            #region LoadDragHoverCached__Setup
            /// <summary>
            /// Opens the plate through the settings service, using the plate's own airport and
            /// chart type.
            /// </summary>
            private void OpenChart(Coordinate coord, System.Drawing.Point mouseLoc, Charts.FileSet plate)
            {
                AppServices.AppSettings.ShowChart(plate.Airport, plate.ChartType, plate, false, false);
            }

            private void OnMenuClosed(object sender, EventArgs e)
            {
            }

            /// <summary>
            /// A georef diagram that is not fullscreen goes to the diagram overlay with true. Every
            /// other chart goes to the plate overlay with false.
            /// </summary>
            private static void ShowChartOverlay(Coordinate coord, System.Drawing.Point mouseLoc, Charts.FileSet plate)
            {
                if (plate.IsGeorefDiagramNotFullScreen)
                {
                    Charts.Controller.GeoDiagramOverlay.ShowChart(plate, true); // show non-full screen
                }
                else
                {
                    Charts.Controller.PlateOverlay.ShowChart(plate, false);
                }
            }

            private void OnTogglePlateFullscreen(Coordinate coord, System.Drawing.Point mouseLoc, Charts.FileSet plate)
            {
                TogglePlateFullscreenMode();
            }

            /// <summary>
            /// When a plate is showing, DefaultPlatesToFullscreen is already true and the map is
            /// not in non-georef plates mode, the plate is only reshown fullscreen and the default
            /// is left as it is. Otherwise the default is flipped and the shown plate follows it.
            /// For example, a plate showing with the default false flips to true and goes
            /// fullscreen. With the default true in non-georef mode, it flips to false and the
            /// active layer is reshown.
            /// </summary>
            public static void TogglePlateFullscreenMode()
            {
                bool isShowingPlate = ActiveLayer != null && ActiveLayer.IsShowingPlate;

                if (isShowingPlate && Charts.FileSet.DefaultPlatesToFullscreen && !AviationMap.Instance.IsNonGeorefPlatesMode)
                {
                    ShowFullScreen(Charts.Controller.ActiveLayer.CurrentChart, Charts.Controller.ActiveLayer.Controller);
                    return;
                }

                Charts.FileSet.DefaultPlatesToFullscreen = !Charts.FileSet.DefaultPlatesToFullscreen;

                if (isShowingPlate)
                {
                    if (Charts.FileSet.DefaultPlatesToFullscreen)
                    {
                        ShowFullScreen(Charts.Controller.ActiveLayer.CurrentChart, Charts.Controller.ActiveLayer.Controller);
                        return;
                    }
                    ShowActiveLayer(true);
                }
            }

            /// <summary>
            /// The default is flipped first, so it changes even when no diagram overlay exists and
            /// the method returns early.
            /// </summary>
            public static void ToggleDiagramFullscreenMode(Coordinate coord, System.Drawing.Point mouseLoc, Airport.Details airportDetails)
            {
                Charts.FileSet.DefaultDiagramsToFullscreen = !Charts.FileSet.DefaultDiagramsToFullscreen;

                Charts.Controller diagramOverlay = Charts.Controller.GeoDiagramOverlay;
                if (diagramOverlay == null)
                    return;

                // With no details given, the airport comes from the image layer while it is
                // rendering, and otherwise from the overlay's current chart. An invalid airport
                // ends the call.
                if (airportDetails == null)
                {
                    Airport.Header airport = lorriRo.MapLayers.ImageLayer.IsInstanceRendering
                        ? lorriRo.MapLayers.ImageLayer.Instance.CurrentAirport
                        : (diagramOverlay.CurrentChart != null ? diagramOverlay.CurrentChart.Airport : Airport.Header.Null);
                    airportDetails = airport.IsValid ? airport.MoreInfo : null;
                }

                if (airportDetails == null)
                    return;

                // The diagram is made visible before either path runs, so both the fullscreen path
                // and the map path have a diagram to show.
                HideAptDiagram = false;
                Charts.Controller.SetAirportDiagramVisibility(airportDetails.AirportCode, true);

                if (Charts.FileSet.DefaultDiagramsToFullscreen)
                {
                    _ShowFullScreen_Diagrams(coord, mouseLoc, airportDetails);
                    return;
                }

                // Going back to the map sets isCropCached, so the next options menu treats the
                // diagram as requested and offers Hide and Opacity, not Open.
                SwitchToMapFromDiagram(coord, mouseLoc, airportDetails);
                isCropCached = true;
            }

            #endregion LoadDragHoverCached__Setup

            /// <summary>
            /// Unassigns the procedure when one is given. If the active layer is still trying to
            /// show, the chart options are reopened with no airport, so the chart is picked again.
            /// </summary>
            private static void UnassignProcedure(Coordinate coord, System.Drawing.Point mouseLoc, ArincDB.ILoadedProcedure procedure)
            {
                if (procedure != null)
                {
                    procedure.UnAssign("ARINC Unassigned because no plate appeared to have been actively selected", true);
                }

                if (ActiveLayer != null && ActiveLayer.IsTryingToShow)
                {
                    ActiveLayer.ShowChartOptions(mouseLoc, Airport.Header.Null, true);
                }
            }

            /// <summary>
            /// Sets the callback to LoadPathToFlightPlan and records the chart. activeProcedure and
            /// activePath keep whatever values they last held, and activePath is what LoadProcedure
            /// passes on.
            /// </summary>
            public static void LoadProcedureForPlate(Charts.FileSet plate, System.Drawing.Point mouseLoc)
            {
                procedureCallback = LoadPathToFlightPlan;

                lastChartSet = plate;

                LoadProcedureAtPoint(mouseLoc);
            }


            /// <summary>
            /// Stores the caller's callback along with the chosen path and its procedure.
            /// LoadProcedure passes on the path as stored here.
            /// </summary>
            public static void SelectProcedureForPlate(Charts.FileSet plate, ArincDB.IProcedurePath path, System.Drawing.Point mouseLoc, Action<ArincDB.IProcedure, string, System.Drawing.Point> callback)
            {
                procedureCallback = callback;

                lastChartSet = plate;

                activeProcedure = path.Procedure;
                activePath = path;

                LoadProcedureAtPoint(mouseLoc);
            }

            private static void OpenChartDirect(Coordinate coord, System.Drawing.Point mouseLoc, Charts.FileSet plate)
            {
                AppServices.AppSettings.ShowChart(plate.Airport, plate.ChartType, plate, false, false);
            }

            /// <summary>
            /// Looks up the procedure for lastChartSet in the ARINC database, so lastChartSet must
            /// be set first. No map coordinate is passed.
            /// </summary>
            private static void LoadProcedureAtPoint(System.Drawing.Point mouseLoc)
            {
                ArincDB.IProcedure procedure = ArincDB.Instance.GetProcedureForChart(lastChartSet);
                LoadProcedure(Coordinate.Null, mouseLoc, procedure);
            }

            /// <summary>
            /// Passes on the stored activePath and procedureCallback, and 0 as the last argument.
            /// </summary>
            private static void LoadProcedure(Coordinate coord, System.Drawing.Point mouseLoc, ArincDB.IProcedure procedure)
            {
                SelectProcedureToLoad(coord, mouseLoc, procedure, activePath, procedureCallback, 0);
            }
        }
    }
}
