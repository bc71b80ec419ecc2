/*
 * Holds the state of a map layer that draws either approach plates or georeferenced airport
 * diagrams. The constructor registers each instance in a static slot, PlateOverlay or
 * GeoDiagramOverlay, according to its layer type, and a static ActiveLayer marks which one the
 * user is working with. Setting CurrentChart saves the crop and history of the outgoing chart,
 * swaps the chart, raises ChartChanged and remembers the newest chart in a static shared by both
 * layers. The visibility properties combine Enabled, IsShowSuppressed, the chart and
 * HideAptDiagram. Opacity and colour inversion live in the app settings, with separate values for
 * each map mode.
 */
using lorriRo.Application;
using static lorriRo.ArincDB;
using lorriRo.Data;
using static lorriRo.Map;
using static lorriRo.Platform;
using System;
using System.Drawing;
using AviationMap = lorriRo.AviationMap;
using VectorLayer = lorriRo.Map.VectorLayer;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class GeorefPlateLayer : VectorLayer, IHasOpacity
        {
            /// <summary>
            /// Built in the constructor from the layer type's name and this layer; ToString reports
            /// its Name.
            /// </summary>
            public readonly Controller Controller;
            public static Time EarliestTimeForDiagramToRender;
            /// <summary>
            /// Set to true by OnMapRefresh each time DataUpdateManager raises UpdateCompleted;
            /// nothing here clears it.
            /// </summary>
            internal static bool MapRefreshPending;
            /// <summary>
            /// Null means the kind of the last loaded chart is unknown. When it is set and no
            /// temporary map mode is active, the AreColorsInverted getter picks the non-georef or
            /// georef plate flag from it instead of from the map mode.
            /// </summary>
            public bool? IsLastLoadedChart_NonGeoRef = null;
            static AviationMap.ModeType? tempMapModeType;
            /// <summary>
            /// This layer owns the bitmap: the PlateBitbank setter releases the old bits before
            /// storing new ones.
            /// </summary>
            Bitmaps.Bitbank plateBitbank;
            FileSet currentChart;
            public bool RemoveCurrentChart;
            internal Charts.GeoRefData GeoRef;
            System.Drawing.Rectangle bounds;
            internal bool IsFlaggedForRedraw;
            internal int CachedScale;
            Bitmaps.Bitbank overlayBitbank;
            System.Drawing.Bitmap baseBitmap;
            internal AviationMap.VectorLayerType MapLayerType;
            /// <summary>
            /// Static, so both layers share it; the diagram layer's constructor replaces the
            /// initial true with the user's default setting.
            /// </summary>
            static bool hideAptDiagram = true;
            static GeorefPlateLayer activeLayer;
            internal bool IsChartVisible;
            bool isShowSuppressed;
            public Time TimeToCheckForNextPlate;
            internal GeoRectangle CoverageRectangle;
            bool isOnScreen;
            float screenCoverage;
            bool isRedrawNeeded;
            FileSet pendingChart;
            static System.Drawing.Point LastMouseLocation;
            FileSet cropChart;
            static bool isCropCached;
            /// <summary>
            /// Static and written only with non-null charts, so LastChart returns the newest chart
            /// shown on either layer.
            /// </summary>
            static FileSet lastChartSet;
            static ArincDB.IProcedure activeProcedure;
            static ArincDB.IProcedurePath activePath;
            static Action<ArincDB.IProcedure, string, System.Drawing.Point> procedureCallback;
            static bool isProcedureActive;
            public static bool WasFullScreenEnteredFromRealview;
            internal static FileSet fullScreenChart;
            public static string OpacityFormChartClass;
            double mapScale = 1;

            public static bool ShowPlateOverlay
            {
                get
                {
                    return AppState.AppSettings.ShowPlatesOnMap;
                }
            }

            /// <summary>
            /// Runs once for the type; the handler is static, so the subscription does not depend
            /// on any layer instance.
            /// </summary>
            static GeorefPlateLayer()
            {
                isProcedureActive = false;
                DataUpdateManager.UpdateCompleted += new Action(OnMapRefresh);
            }

            private static void OnMapRefresh()
            {
                MapRefreshPending = true;
            }

            /// <summary>
            /// Get/Set the temporary map mode type that colors the background chart that is drawn.
            /// </summary>
            public static AviationMap.ModeType? TempMapModeType { 
                get { return tempMapModeType; } 
                // Null always clears the temporary mode, because null never equals the map's
                // current mode. Assigning the current mode itself is ignored and keeps any
                // temporary mode set before.
                set { 
                    if (value != AviationMap.Instance.MapModeType) 
                        tempMapModeType = value;
                }
            }

            public bool IsShowing
            {
                get
                {
                    // For the diagram layer a true HideAptDiagram also blocks showing; the plate
                    // layer ignores that flag.
                    return Enabled != false && IsShowSuppressed && CurrentChart != null && (!HideAptDiagram || this != GeoDiagramOverlay);
                }
            }

            public bool IsTryingToShow
            {
                get
                {
                    // Same as IsShowing but without the hide check, so a hidden diagram layer with
                    // a chart still counts as trying to show.
                    return Enabled != false && IsShowSuppressed && CurrentChart != null;
                }
            }

            public bool IsShowingPlate
            {
                get
                {
                    if (Enabled != false && IsShowSuppressed && CurrentChart != null)
                    {
                        // A georef diagram that is not full screen is drawn as a diagram, not a
                        // plate, so it makes this false.
                        return !CurrentChart.IsGeorefDiagramNotFullScreen;
                    }
                    return false;
                }
            }
            public bool IsShowingGeoAptDiagram
            {
                get
                {
                    // Requires a georef diagram that is not full screen and the diagram layer not
                    // hidden, on either layer instance.
                    return Enabled != false && IsShowSuppressed && CurrentChart != null && !HideAptDiagram && CurrentChart.IsGeorefDiagramNotFullScreen;
                }
            }
            public bool IsPlateSelected { get { return CurrentChart != null && !CurrentChart.IsDiagram; } }
            public bool IsDiagramSelected { get { return CurrentChart != null && CurrentChart.IsDiagram; } }
            #region IHasOpacity
            /// <summary>
            /// Nothing needs tidying when the opacity form closes.
            /// </summary>
            public void OnOpacityFormClosed()
            {
            }
            public bool CanInvertColors
            {
                get
                {
                    return true;
                }
            }
            public void InvertColors()
            {
                // Flips the flag for the current map mode, asks the map to redraw, and saves the
                // settings so the choice persists.
                AreColorsInverted = !AreColorsInverted;
                Log.Info("Inverting colors to", AreColorsInverted);
                AviationMap.Instance.SetMapChanged("InvertColors");
                AppState.AppSettings.Save();
            }
            public string GetCaption()
            {
                // Any layer other than PlateOverlay is captioned as the diagram.
                if (this == PlateOverlay)
                {
                    return "Plate Opacity";
                }
                return "Diagram Opacity";
            }
            public void SetOpacity(int opacity)
            {
                // The value is stored in the settings and the map is marked changed for a redraw;
                // unlike InvertColors, nothing is saved here.
                Opacity = opacity;
                AppState.Map.SetMapChanged("SetOpacity");
            }
            public int MinOpacity
            {
                get
                {
                    return 0;
                }
            }
            public int MaxOpacity
            {
                get { return 100; }
            }
            public int Opacity
            {
                get
                {
                    // Each map mode keeps its own plate and diagram opacity, so switching modes
                    // changes the value returned here.
                    var os = AppState.AppSettings.Opacities.GetSettings(AppState.Map.MapModeType);

                    if (this == GeorefPlateLayer.PlateOverlay)
                    {
                        return os.PlateOpacity;
                    }
                    return os.DiagramOpacity;
                }
                set
                {
                    // Writes to the bucket of the map's real mode; the 0 to 100 range from
                    // MinOpacity and MaxOpacity is not enforced.
                    var os = AppState.AppSettings.Opacities.GetSettings(AppState.Map.MapModeType);
                    if (this == GeorefPlateLayer.PlateOverlay)
                    {
                        os.PlateOpacity = value;
                        return;
                    }
                    os.DiagramOpacity = value;
                }
            }
            #endregion IHasOpacity
            public bool AreColorsInverted
            {
                get
                {
                    bool invert;
                    // Reads use the temporary mode when one is set, so a chart drawn with another
                    // mode's colours gets that mode's inversion flag.
                    AviationMap.ModeType modeType = AppState.Map.MapModeType;
                    if (TempMapModeType.HasValue)
                    {
                        modeType = TempMapModeType.Value;
                    }
                    var os = AppState.AppSettings.Opacities.GetSettings(modeType);

                    // The diagram layer always uses the diagram flag, whatever the mode or chart
                    // kind.
                    if (this == GeorefPlateLayer.GeoDiagramOverlay)
                    {
                        return os.DiagramColorsInverted;
                    }
                    else if (IsLastLoadedChart_NonGeoRef != null && GeorefPlateLayer.TempMapModeType == null)
                    {
                        if (IsLastLoadedChart_NonGeoRef.Value)
                        {
                            return os.NonGeoPlateColorsInverted;
                        }
                        return os.PlateColorsInverted;
                    }

                    // Otherwise the mode decides: NonGeorefPlates reads the non-georef flag, and
                    // every other mode reads the georef plate flag.
                    switch (modeType)
                    {
                        case AviationMap.ModeType.NonGeorefPlates:
                            invert = os.NonGeoPlateColorsInverted;
                            break;
                        default:
                            invert = os.PlateColorsInverted;
                            break;
                    }
                    return invert;
                }
                set
                {
                    // The setter ignores TempMapModeType and IsLastLoadedChart_NonGeoRef and
                    // writes into the settings of the map's real mode, choosing the flag by that
                    // mode alone.
                    AviationMap.ModeType modeType = AppState.Map.MapModeType;
                    var os = AppState.AppSettings.Opacities.GetSettings(modeType);
                    if (this == GeorefPlateLayer.GeoDiagramOverlay)
                    {
                        os.DiagramColorsInverted = value;
                    }
                    else
                    {
                        if (modeType == AviationMap.ModeType.NonGeorefPlates)
                        {
                            os.NonGeoPlateColorsInverted = value;
                        }
                        else
                        {
                            os.PlateColorsInverted = value;
                        }
                    }
                }
            }
            internal Bitmaps.Bitbank PlateBitbank
            {
                get
                {
                    return plateBitbank;
                }
                set
                {
                    // Assigning the same bits is a no-op; releasing them first would free the
                    // bitmap being assigned.
                    if (plateBitbank.pBits == value.pBits)
                    {
                        return;
                    }
                    // An empty bank has nothing to release.
                    if (!plateBitbank.IsNull)
                    {
                        Bitmaps.Bitbank.ReleaseBBbitmap(ref plateBitbank);
                    }
                    plateBitbank = value;
                }
            }
            public FileSet LastChart
            {
                get
                {
                    return lastChartSet;
                }
            }
            public FileSet CurrentChart
            {
                get
                {
                    return currentChart;
                }
                set
                {
                    // Assigning the current chart does nothing, so no crop saving, event or zoom
                    // update happens.
                    if (currentChart == value)
                    {
                        return;
                    }
                    AppState.MapEventRouter.MissedApproachReferencePoint = null;
                    // The second check below returns early if this call has already made the chart
                    // current.
                    Charts.Controller.EnsureChartFromFlightPlan(value);
                    if (currentChart == value)
                    {
                        return;
                    }
                    // Both calls read the outgoing chart, so they must run before currentChart is
                    // replaced.
                    Charts.CachePlateCropping(currentChart);
                    PersistNonGeoChartCrop();
                    currentChart = value;
                    // Raised for a null chart too, so listeners also learn when a chart is
                    // cleared.
                    if (ChartChanged != null)
                    {
                        ChartChanged(this);
                    }
                    // Clearing to null leaves lastChartSet as it was, and the zoom level is
                    // refreshed only for the active layer.
                    if (currentChart != null)
                    {
                        lastChartSet = value;
                        if (this == ActiveLayer)
                        {
                            AppState.Map.ShowZoomLevel();
                        }
                    }
                }
            }

            /// <summary>
            /// Persist the map center and scale of the current non-georef chart
            /// </summary>
            public void PersistNonGeoChartCrop()
            {
                // Only non-legend charts viewed in NonGeorefPlates mode have their scale and
                // centre saved; in other modes this does nothing.
                if (CurrentChart != null &&
                    !CurrentChart.IsLegend &&
                    AviationMap.Instance.IsNonGeorefPlatesMode
                    )
                {
                    CurrentChart.LastMapScale = AviationMap.Instance.Scale;
                    CurrentChart.LastMapCenter = AviationMap.Instance.CenterLocation;
                    // For sketches the history gets the current sketch, and only when the sketch
                    // layer is in SketchPad mode. Every other chart type adds the chart itself.
                    if (CurrentChart.ChartType == Charts.Type.Sketch)
                    {
                        if (SketchModeManager.Instance.CurrentSketch != null)
                        {
                            if (SketchModeManager.Instance.ActiveLayer.Mode == SketchMode.SketchPad)
                            {
                                AppState.MapEventRouter.AddHistoryItem(SketchModeManager.Instance.CurrentSketch);
                            }
                        }
                    }
                    else
                    {
                        AppState.MapEventRouter.AddHistoryItem(CurrentChart);
                    }
                }
            }
            /// <summary>
            /// Hook up for client code to know when the chart changed...
            /// </summary>
            public event Action<GeorefPlateLayer> ChartChanged;

            public static bool HideAptDiagram
            {
                get
                {
                    return hideAptDiagram;
                }
                set
                {
                    // Assigning the same value has no effect; there is no event or redraw here.
                    if (hideAptDiagram != value)
                    {
                        hideAptDiagram = value;
                    }
                }
            }
            public bool IsTempHidden
            {
                get
                {
                    // Only the diagram layer can be temporarily hidden; this is always false for
                    // the plate layer.
                    return this == GeoDiagramOverlay && HideAptDiagram;
                }
            }
            public static GeorefPlateLayer ActiveLayer
            {
                get
                {
                    return activeLayer;
                }
                set
                {
                    GeorefPlateLayer oldActiveLayer = activeLayer;
                    if (oldActiveLayer == value)
                    {
                        return;
                    }
                    // Outside plate mode (NonGeorefPlates), leaving with PlateOverlay showing a diagram clears
                    // that chart, so a diagram does not stay on the plate layer.
                    if (AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
                    {
                        // Runs before activeLayer changes, so it checks the outgoing layer. A
                        // diagram left on PlateOverlay outside NonGeorefPlates mode is cleared
                        // through CurrentChart, which also saves its crop and raises ChartChanged.
                        if (activeLayer != null && activeLayer.CurrentChart != null && activeLayer == PlateOverlay && activeLayer.CurrentChart.IsDiagram)
                        {
                            activeLayer.CurrentChart = null;
                        }
                    }
                    activeLayer = value;
                }
            }
            public static GeorefPlateLayer GeoDiagramOverlay
            {
                // Set only by the constructor; constructing a second layer of the same type
                // replaces the earlier one here.
                get;
                private set;
            }
            public static GeorefPlateLayer PlateOverlay
            {
                get;
                private set;
            }

            public GeorefPlateLayer(AviationMap.VectorLayerType type, int width, int height) : base(VectorLayer.Type.GeorefPlates)
            {
                MapLayerType = type;
                // The diagram layer becomes active at construction, which runs the ActiveLayer
                // setter's clearing check on any previous active layer. HideAptDiagram is then set
                // from the user's default.
                if (type == AviationMap.VectorLayerType.AirportDiagrams)
                {
                    GeoDiagramOverlay = this;
                    ActiveLayer = this;
                    HideAptDiagram = !AppState.AppSettings.DefaultToShowAptDiagrams;
                }
                else
                {
                    PlateOverlay = this;
                }
                // Covers the given width and height with its origin at 0,0.
                bounds = new System.Drawing.Rectangle(0, 0, width, height);

                Controller = new Controller(type.ToString(), this);
            }
            public override string ToString()
            {
                return "VectorLayer type GeorefPlateLayer " + Controller.Name + "{";
            }
            protected override void OnEnabledChanged()
            {
                // Clears the missed approach reference point whenever the layer is enabled or
                // disabled, before the base class handles the change.
                AppState.MapEventRouter.MissedApproachReferencePoint = null;
                base.OnEnabledChanged();
            }
            bool IsShowSuppressed
            {
                get
                {
                    return isShowSuppressed;
                }
                set
                {
                    // Only a real change clears the missed approach point, schedules
                    // UpdateMapOverlays for the next tick and raises ChartChanged. The event fires
                    // even though the chart itself stays the same.
                    if (value == isShowSuppressed)
                    {
                        return;
                    }
                    isShowSuppressed = value;
                    AppState.MapEventRouter.MissedApproachReferencePoint = null;
                    Platform.Instance.ExecuteOnNextTick(new Action(AppState.MapEventRouter.UpdateMapOverlays));
                    if (ChartChanged != null)
                    {
                        ChartChanged(this);
                    }
                }
            }
            public bool IsOnScreen
            {
                get
                {
                    return isOnScreen;
                }
                private set
                {
                    isOnScreen = value;
                }
            }
            public float ScreenCoverageRatio
            {
                get
                {
                    return screenCoverage;
                }
                private set
                {
                    screenCoverage = value;
                }
            }
        }
    }
}
