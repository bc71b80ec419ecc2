/*
 * Draws a georeferenced chart plate onto the map image and decides which chart overlay shows a
 * chart the user picks. Render places the plate's image center at the screen point of its georef
 * center. It combines the map rotation with the plate's own rotation and draws into the locked
 * base image. On a flagged redraw it recenters the map if the plate has left the layer bounds.
 * SetMapModeToChart chooses the plate or geo-diagram controller and fullscreen handling, then
 * ShowChart runs PrepareChart to load, resolve, display and zoom the chart before recording it per
 * airport and scheduling an expiry notice. Static dictionaries shared by both controllers hold
 * diagram scales and per-airport diagram visibility.
 */
using System;
using System.Collections.Generic;

using System.Drawing;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
        {
            #region LayerRender

            internal sealed partial class GeorefPlateRenderer
            {
                /// <summary>
                /// Nothing is drawn unless the layer has both a current chart and georef data. The
                /// plate's image center is mapped onto the screen point of the georef center,
                /// scaled by ComputeScaleRatio and rotated.
                /// </summary>
                internal unsafe void Render()
                {
                    #region Statics

                    double scale;
                    Rectangle mapRect;
                    Point imgCenter, center;

                    Angle rot;

                    Bitmaps.Bitbank bitbank;

                    double sin, cos;
                    int width, height;

                    Rectangle currRect;

                    #endregion

                    if (Layer.CurrentChart != null)
                    {
                        if (Layer.GeoRef != null)
                        {
                            // ActiveLayer is shared by all plate layers, so ShowZoomLevel runs
                            // only when drawing switches to this layer, not on every frame of the
                            // same layer.
                            if (ActiveLayer != Layer)
                            {
                                ActiveLayer = Layer;

                                AviationMap.Instance.ShowZoomLevel();
                            }

                            int centerX, centerY;
                            // The precise screen position of the georef center becomes the anchor
                            // where the plate's image center is placed.
                            MapView.Projection.CoordToScreenXY_Precise(Layer.GeoRef.CenterLocation, out centerX, out centerY);
                            center = new Point(centerX, centerY);

                            // Integer division picks the plate's pivot pixel, e.g. an 801 by 600
                            // bitmap pivots at (400, 300).
                            imgCenter = new Point(Layer.PlateBitbank.Width / 2,
                                Layer.PlateBitbank.Height / 2);
                            // rot starts as the map's own rotation; the plate's rotation may be
                            // added to it below.
                            rot = MapView.MapInfo.Rotation;
                            scale = Layer.ComputeScaleRatio(MapView);
                            mapRect = new Rectangle(0, 0,
                                Layer.PlateBitbank.Width,
                                Layer.PlateBitbank.Height);

                            // The plate's rotation is added only when it is nonzero and is either
                            // a multiple of 90 degrees or the map is not in NonGeorefPlates mode.
                            // For example, a plate rotated 45 degrees in NonGeorefPlates mode is
                            // drawn with the map rotation alone.
                            if (Layer.GeoRef.Rotation._BaseUnits != 0)
                            {
                                if (Layer.GeoRef.Rotation.Degrees % 90 == 0 || AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
                                {
                                    rot.BaseUnits += Layer.GeoRef.Rotation.BaseUnits;
                                }
                            }

                            //Render chart

                            Layer.UpdateChartCorners(MapView, center, imgCenter, scale, rot);

                            // The opacity mask is used only while the map is still, the pixel
                            // filter is off and Opacity is at most 92; otherwise null is passed and
                            // the plate is drawn without it.
                            byte* opacityMask = !MapView.isPanningMap && !Layer.Controller.PixelFilterEnabled && Opacity <= 92u ? Layer.Controller.OpacityMaskBuffer : null;

                            // The locked base image is the destination. The clip range passed
                            // below is inclusive, 0 to Width-1 and 0 to Height-1, so the plate
                            // cannot be written outside the bitmap.
                            bitbank = Layer.LockBaseImageBits(MapView);

                            ImageUtility.RenderGeoPlate(Layer.PlateBitbank,
                                imgCenter.X, imgCenter.Y,
                                mapRect, bitbank,
                                center.X, center.Y,
                                rot.InRadians(), scale, Opacity,
                                0, bitbank.Width - 1, 0, bitbank.Height - 1,
                                opacityMask);

                            // Computes the on-screen bounding box of the rotated, scaled plate.
                            // Math.Abs keeps it positive for angles past 90 degrees. Example: a
                            // 100 by 50 plate at 90 degrees has cos 0 and sin 1, so at scale 2 the
                            // box is 100 wide and 200 high, centered on the georef point.
                            if (Layer.IsFlaggedForRedraw)
                            {
                                //Sizes

                                cos = rot.CosOf();
                                sin = rot.SinOf();

                                width = (int)((Math.Abs(Layer.PlateBitbank.Width * cos) + Math.Abs(Layer.PlateBitbank.Height * sin)) * scale);
                                height = (int)((Math.Abs(Layer.PlateBitbank.Width * sin) + Math.Abs(Layer.PlateBitbank.Height * cos)) * scale);

                                currRect = new Rectangle(center.X - width / 2, center.Y - height / 2, width, height);

                                // If that box misses the layer bounds entirely, the map is
                                // recentered on the plate's georef center and a requery is
                                // requested so the plate comes back into view.
                                if (!Layer.bounds.IntersectsWith(currRect))
                                {
                                    MapView.MapInfo.CenterLocation = Layer.GeoRef.CenterLocation;

                                    //Check requery
                                    MapView.RequeryPending = true;
                                }

                                // Clearing the flag limits this bounds check to one pass per
                                // redraw request.
                                Layer.IsFlaggedForRedraw = false;
                            }
                        }
                    }
                }
            }
            #endregion
        }

        protected class Cropping
        {
            public int FullScale;
            public Coordinate Center;
            public int Scale;
            public Angle Rotation;
        }

        public partial class Controller
        {            
            #region Accessors
            /// <summary>
            /// Keyed by airport code. ShowChart fills it for every chart it shows that is not a
            /// non-fullscreen georef diagram, creating an entry on first view.
            /// </summary>
            public static Dictionary<NavDB.StaticString, PlateSetData> LastChartViewedPerAirport = new Dictionary<NavDB.StaticString, PlateSetData>();

            public readonly GeorefPlateLayer Layer;
            /// <summary>
            /// Forwards to the layer's static ActiveLayer, which Render sets to whichever layer
            /// drew last.
            /// </summary>
            public static GeorefPlateLayer ActiveLayer { get { return GeorefPlateLayer.ActiveLayer; } }

            public FileSet CurrentChart { get { return Layer.CurrentChart; } set { Layer.CurrentChart = value; } }

            /// <summary>
            /// Set by the constructor. The last controller built for a plate-overlay layer replaces
            /// any earlier one.
            /// </summary>
            static Controller plateOverlayInstance;
            public static Controller PlateOverlay
            {
                get { return plateOverlayInstance; }
                private set { plateOverlayInstance = value; }
            }

            /// <summary>
            /// Set by the constructor for any layer that is not a plate overlay, with the last one
            /// built winning.
            /// </summary>
            static Controller geoDiagramOverlayInstance;
            public static Controller GeoDiagramOverlay
            {
                get { return geoDiagramOverlayInstance; }
                private set { geoDiagramOverlayInstance = value; }
            }

            #endregion

            #region Variables

            /// <summary>
            /// Holds keys made of the chart state plus "Airport Diagram" or "Approach Plate".
            /// Because the set is static, each key triggers the expiry notice only once across all
            /// controllers.
            /// </summary>
            static lorriRo.Data.iHashSet<string> expiryNoticeKeys = new Data.iHashSet<string>();

            public ChartList PeerPlates = new ChartList();

            string controllerName;
            public string Name { get { return controllerName; } private set { controllerName = value; } }

            static FileSet lastChartShown;

            /// <summary>
            /// Both are keyed by the airport code's _value. SetDiagramScale reads the initial scale
            /// and writes the result into DiagramScales.
            /// </summary>
            public static Dictionary<uint, int> InitialDiagramScales = new Dictionary<uint, int>();
            public static Dictionary<uint, int> DiagramScales = new Dictionary<uint, int>(); 

            /// <summary>
            /// Explicit per-airport diagram visibility. An airport with no entry falls back to the
            /// app default in ShouldAutoShowDiagram.
            /// </summary>
            static Dictionary<string, bool> airportDiagramVisibility = new Dictionary<string, bool>();

            public static List<NavDB.StaticString> FullscreenAirportDiagramsShown = new List<NavDB.StaticString>();


            static FileSet defaultChart; static bool cropCacheActive;

            bool isEnabled = true;

            System.Drawing.Size cachedSize;
            IntPtr nativeHandle;

            static int cacheBufferSize;
            static unsafe byte* cachedBufferStart;

            unsafe byte* buffer;
            internal bool PixelFilterEnabled = false;

            static ThemedPen greenPen;
            static ThemedPen diagramRenderCache;
            Airport.Details airportDetails;

            internal object LockTarget = "DestroyableBitmapLock";

            List<NavDB.StaticString> missingDiagramAirports = new List<NavDB.StaticString>();
            internal NavDB.StaticString LastAirportCode;

            #endregion

            #region Logic
            public override string ToString()
            {
                return "Controller - [" + Name + "]";
            }

            /// <summary>
            /// Registers this controller as the static PlateOverlay when the layer type is
            /// PlateOverlay; every other layer type registers it as GeoDiagramOverlay.
            /// </summary>
            public Controller(string name, GeorefPlateLayer layer)
            {
                this.Name = name;
                Layer = layer;
                if (layer.MapLayerType == AviationMap.VectorLayerType.PlateOverlay)
                {
                    PlateOverlay = this;
                }
                else GeoDiagramOverlay = this;
            }
            /// <summary>
            /// The main function to call when a user picks a plate
            /// </summary>
            public static void SetMapModeToChart(FileSet chart)
            {
                SetMapModeToChart(chart, true);
            }
            /// <summary>
            /// Fullscreen is considered only when allowed, and then only if the chart kind's
            /// fullscreen default is on or the map is in sketch mode. For example, a diagram with
            /// DefaultDiagramsToFullscreen set opens fullscreen. Georef diagrams that are not
            /// fullscreen go to the geo-diagram overlay; everything else goes to the plate overlay.
            /// </summary>
            public static void SetMapModeToChart(FileSet chart, bool allowFullscreenMode)
            {
                bool isDiagram = chart.IsDiagram;

                if (isDiagram)
                {
                    GeorefPlateLayer.HideAptDiagram = false;
                    SetAirportDiagramVisibility(chart.AirportCode, true);
                }

                bool isFullScreen = allowFullscreenMode ? ((isDiagram && FileSet.DefaultDiagramsToFullscreen) || (!isDiagram && FileSet.DefaultPlatesToFullscreen) || 
                               AviationMap.Instance.IsSketchMode) : false;

                bool isGeoDiag = chart.IsGeorefDiagramNotFullScreen;

                var overlay = isGeoDiag ? Charts.GeorefPlateLayer.GeoDiagramOverlay.Controller :
                    Charts.GeorefPlateLayer.PlateOverlay.Controller;

                // The flight plan counts as unaffected when the chosen overlay has no chart yet or
                // the map is in sketch mode. Only then can a diagram open fullscreen without
                // passing through ShowChart.
                bool flightPlanUnaffected = (overlay.CurrentChart == null
                    || AviationMap.Instance.IsSketchMode);

                if (!FileSet.ShowInFullScreen && isFullScreen && isDiagram && flightPlanUnaffected)
                {
                    // When a fullscreen chart is already open, the chart is shown through the
                    // overlay instead of opening a second fullscreen view.
                    if (GeorefPlateLayer.fullScreenChart == null)
                    {
                        GeorefPlateLayer.ShowFullScreen(chart, overlay);
                    }
                    else overlay.ShowChart(chart, true);
                }
                else
                {
                    if (!isFullScreen)
                    {
                        // Fullscreen state is cleared for non-fullscreen requests before ShowChart
                        // runs, so PrepareChart takes the georef map path.
                        FileSet.ShowInFullScreen = false;
                    }

                    overlay.ShowChart(chart, true);

                    if (isFullScreen) EFIS.Instance.EnsureNotActive();

                    // ShowInFullScreen is checked again after ShowChart because PrepareChart
                    // clears it for charts without georef info. A saved LastMapScale of 0 means
                    // there is no stored view, so scale and center are restored only when it is
                    // nonzero.
                    if (isFullScreen && !FileSet.ShowInFullScreen)
                    {
                        GeorefPlateLayer.ShowFullScreen(chart, overlay);
                        if (chart.LastMapScale != 0)
                        {
                            AviationMap.Instance.SetScale(chart.LastMapScale);
                            AviationMap.Instance.CenterLocationAbs = chart.LastMapCenter;
                        }
                    }
                }
            }
            public static void AutoShowLastSelectedPlate(Airport.Header airport, bool forced)
            {

            }
            public static FileSet LastChartShown { get { return lastChartShown; } private set { lastChartShown = value; } }
            /// <summary>
            /// LastChartShown records the requested chart even if preparation fails. It is set
            /// again on success because PrepareChart can replace the chart through ref with a
            /// loaded or resolved instance. The return value tells whether the map now shows the
            /// chart.
            /// </summary>
            public bool ShowChart(FileSet chart, bool centerMap)
            {
                LastChartShown = chart;

                if (PrepareChart(ref chart, centerMap))
                {
                    AppServices.AppSettings.NotifyChartShown();

                    LastChartShown = chart;

                    if (!chart.IsGeorefDiagramNotFullScreen)
                    {
                        PlateSetData set;
                        // The per-airport set is created on first view and then updated, so it
                        // always reflects the most recent plate shown for that airport.
                        if (!Charts.Controller.LastChartViewedPerAirport.TryGetValue(chart.Airport.AirportCode, out set))
                        {
                            set = new PlateSetData(chart.Airport.AirportCode);
                            Charts.Controller.LastChartViewedPerAirport.Add(chart.Airport.AirportCode, set);
                        }

                        set.SetPlate(chart);
                    }

                    if (chart.HasGeorefInfoAndNotFullscreen)
                    {
                        AviationMap.Instance.EnsureNormalMapMode();
                    }

                    if (!string.IsNullOrEmpty(chart.State))
                    {
                        PairTable.KeyValueEntry state = PairTable.FindEntry(chart.State);

                        string plateType = chart.IsDiagram ? "Airport Diagram" : "Approach Plate";

                        string plateId = chart.State + " " + plateType;

                        // Legends and unexpired charts get no notice. The key is added before the
                        // delayed action is scheduled, so a second ShowChart within the two-second
                        // delay does not queue a duplicate.
                        if (!chart.IsLegend && chart.ExpirationDate < Time.Now && !Controller.expiryNoticeKeys.Contains(plateId))
                        {
                            var notice = new ChartLoadClosure();
                            notice.stateContext = new ChartLoadState();
                            notice.stateContext.stateCode = plateType;
                            notice.stateContext.chartContext = new ChartLoadScope();
                            notice.stateContext.chartContext.chart = chart;
                            notice.stateContext.chartContext.controller = this;

                            Controller.expiryNoticeKeys.Add(plateId);

                            // The notice text, stored in the field named airportCode, is built
                            // from string-table pieces, the state entry's value and key, and the
                            // formatted expiration date. It is shown two seconds later by
                            // notice.Execute.
                            notice.airportCode = plateType + StringTable.Lookup(54078) + state.Value + StringTable.Lookup(44544) + state.Key + StringTable.Lookup(54020)
                                + chart.ExpirationDate.ToString(StringTable.Lookup(45132), AppState.DateFormat);

                            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), new Action(notice.Execute));
                        }
                    }

                    AviationMap.Instance.SetMapChanged("Viewing Chart");
                    return true;
                }
                else
                {
                    AviationMap.Instance.SetMapChanged("No Chart Change");
                    return false;
                }
            }
            private void CheckChartAvailability(string airportCode, string stateCode, FileSet chart)
            {
                var args = new ChartLoadArgs();
                args.controller = this;
                args.airportCodeArg = airportCode;
                args.stateCodeArg = stateCode;
                args.chartArg = chart;

                // While any of these busy conditions hold (input sequence below 7, sync, download,
                // or a visible progress window), the check is retried after two seconds through
                // args.LoadPlate instead of interrupting with a message box.
                if (AviationMap.Instance.InputSequence < 7
                    || AppServices.AppSettings.IsSyncInProgress
                    || AppServices.AppSettings.IsDownloadInProgress
                    || (AppServices.AppSettings.ProgressWindow != null && AppServices.AppSettings.ProgressWindow.Visible))
                {
                    Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), new Action(args.LoadPlate));
                    return;
                }

                iMessageBox.Show(AppState.MainForm, args.airportCodeArg,
                    StringTable.Lookup(54121) + args.stateCodeArg + StringTable.Lookup(54131) + args.chartArg.State + StringTable.Lookup(36853),
                    iMessageBox.Buttons.OK);
            }
            /// <summary>
            /// Replaces the first pinned plate with the same UniqueID by this exact instance, so
            /// the flight plan refers to the loaded object. Later duplicates are left alone, and a
            /// null chart does nothing.
            /// </summary>
            public static void EnsureChartFromFlightPlan(FileSet chart)
            {
                if (chart != null)
                {
                    string uId = chart.UniqueID;

                    int index = 0;
                    for (; index < AppState.ActiveFlightPlan.PinnedPlates.Count; index++)
                    {
                        var current = AppState.ActiveFlightPlan.PinnedPlates[index];

                        if (current.UniqueID == uId)
                        {
                            if (!ReferenceEquals(chart, current)) AppState.ActiveFlightPlan.PinnedPlates[index] = chart;
                            break;
                        }
                    }
                }
            }
            /// <summary>
            /// Runs in a fixed order. It loads the chart, syncs the flight plan, then handles null
            /// and non-georef cases. Next it resolves the airport variant, shows the sketch, and
            /// finally applies zoom. The ref parameter lets callers see the loaded or resolved
            /// chart. It returns false, via ResetToNormalMap, when there is no chart to show.
            /// </summary>
            bool PrepareChart(ref FileSet uninitializedChart, bool centerMap)
            {
                if (uninitializedChart != null && !uninitializedChart.IsLoaded)
                {
                    // The `as` cast yields null if Load returns something other than a FileSet;
                    // that null is then handled by the reset below.
                    uninitializedChart = uninitializedChart.Load() as FileSet;
                }

                EnsureChartFromFlightPlan(uninitializedChart);

                if (AppState.Map.IsNonGeorefPlatesMode)
                {
                    // In NonGeorefPlates mode, replacing a non-georef current chart with a
                    // different one switches the view to the current chart's id first, unless a
                    // fullscreen chart is open.
                    if(CurrentChart != null && !CurrentChart.HasGeorefInfoAndNotFullscreen)
                    {
                        if (uninitializedChart != CurrentChart)
                        {
                            if (!FileSet.ShowInFullScreen)
                            {
                                AppState.ChangeView(CurrentChart.UniqueID);
                            }
                        }
                    }
                }

                if (uninitializedChart == null)
                {
                    return ResetToNormalMap();
                }

                // A chart without georef info cannot be overlaid on the map, so fullscreen state
                // is cleared here. The mode chosen next records NonGeorefPlates for such charts
                // and for fullscreen display.
                if (!uninitializedChart.HasGeorefInfo)
                {
                    FileSet.ShowInFullScreen = false;
                }

                if (!FileSet.ShowInFullScreen && uninitializedChart.HasGeorefInfo)
                {
                    GeorefPlateLayer.TempMapModeType = AppState.MapMode;
                }
                else GeorefPlateLayer.TempMapModeType = AviationMap.ModeType.NonGeorefPlates;

                if (uninitializedChart.ChartType != Charts.Type.Sketch)
                {
                    // Sketches have no airport. Other charts look up their airport, then
                    // ResolveChart may substitute a variant using the night-mode flag; a null
                    // result resets to the normal map.
                    uninitializedChart.Airport = NavDB.Find.AirportByCode(uninitializedChart.AirportCode);

                    uninitializedChart = ResolveChart(uninitializedChart, uninitializedChart.Airport, AppState.IsNightMode, centerMap);

                    if (uninitializedChart == null) return ResetToNormalMap();
                }

                AppServices.AppSettings.CancelCommands();

                if (!uninitializedChart.IsLegend)
                {
                    // In sketch pad mode a sketch chart shows the sketch currently being edited
                    // rather than the stored one. Legends skip ShowSketch entirely.
                    if (uninitializedChart.ChartType == Charts.Type.Sketch && SketchModeManager.Instance.Mode == SketchMode.SketchPad)
                    {
                        AppState.MapEventRouter.ShowSketch(SketchModeManager.Instance.CurrentSketch);
                    }
                    else AppState.MapEventRouter.ShowSketch(uninitializedChart);
                }

                #region Apply Zoom & Position

                bool changed = false;
                if (uninitializedChart.HasGeorefInfoAndNotFullscreen)
                {
                    changed = UpdateChartView(uninitializedChart, centerMap, uninitializedChart.Airport);
                }
                else
                {
                    changed = ActivateChart(uninitializedChart, centerMap, uninitializedChart.Airport);
                }

                // Approach plates clamp the map scale to between 14 and 20 unless tower view is
                // loaded; diagrams keep their own scale.
                if (!uninitializedChart.IsDiagram)
                {
                    if (!AppServices.AppSettings.IsTowerViewLoaded)
                    {
                        AviationMap.Instance.ClampScale(14, 20);
                    }
                }

                // Showing an approach plate on the plate overlay turns the show-plates-on-map
                // setting back on and saves it. Diagrams and sketches leave it unchanged.
                if (!AppState.AppSettings.ShowPlatesOnMap && this == Controller.PlateOverlay)
                {
                    if (uninitializedChart != null)
                    {
                        if (!uninitializedChart.IsDiagram && uninitializedChart.ChartType != Charts.Type.Sketch)
                        {
                            AppState.AppSettings.ShowPlatesOnMap = true;
                            AppState.AppSettings.Save();
                        }
                    }
                }

                // When the chart view changed, the map is clamped to the stored zoom level, and
                // prerendering of that next scale change is skipped.
                if (changed)
                {
                    AppState.Map.SetMapChanged("Attaching Or Detaching Chart To Flight Path");
                    AppState.Map.ImageManager.DoNotPrerenderNextChangeScale = true;
                    AppState.Map.ClampScale(AppState.StateStore.ZoomLevel, AppState.StateStore.ZoomLevel);
                }
                #endregion

                return true;
            }
            /// <summary>
            /// Caps the current map scale at twice the airport's initial diagram scale; it is only
            /// capped from above. Example: initial 5 and map scale 12 give 10, while map scale 8
            /// stays 8. Without an initial scale the current scale is stored unchanged.
            /// </summary>
            public static void SetDiagramScale(NavDB.StaticString aptCode)
            {
                int newScale;

                int oldScale = AppState.Map.Scale;

                int minScale, maxScale;
                if (!InitialDiagramScales.TryGetValue(aptCode._value, out minScale))
                {
                    maxScale = minScale = oldScale;
                }
                else maxScale = 2 * minScale;

                if (oldScale > maxScale) newScale = maxScale;
                else newScale = oldScale;

                DiagramScales[aptCode._value] = newScale;
            }
            public static void SetAirportDiagramVisibility(string airportCode, bool isShowing)
            {
                airportDiagramVisibility[airportCode] = isShowing;
            }
            /// <summary>
            /// Returns true only when the airport has an explicit entry. Otherwise isShowing comes
            /// out false and the caller must supply a default.
            /// </summary>
            public static bool GetAirportDiagramShowing(string airportCode, out bool isShowing)
            {
                if (airportDiagramVisibility.TryGetValue(airportCode, out isShowing))
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// An explicit per-airport choice wins; otherwise the app-wide default for showing
            /// airport diagrams decides.
            /// </summary>
            public static bool ShouldAutoShowDiagram(string airportCode)
            {
                bool isShowing;
                if (!GetAirportDiagramShowing(airportCode, out isShowing))
                {
                    isShowing = AppState.AppSettings.DefaultToShowAptDiagrams;
                }

                return isShowing;
            }
            /// <summary>
            /// Clears the chart and restores normal map mode. It always returns false, so
            /// PrepareChart and ShowChart report that no chart is shown.
            /// </summary>
            bool ResetToNormalMap()
            {
                CurrentChart = null;

                AppState.Map.EnsureNormalMapMode();

                return false;
            }
            #endregion
        }
    }
}
