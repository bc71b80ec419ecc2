/*
 * Coordinates the moving map as a single shared instance. It works out the screen focal point and
 * center, handing off to an optional CenterModifier while that modifier is active. It subscribes
 * the map's own events in Configure, keeps a cached close-up airport, moves and zooms the view to
 * coordinates and airports, and restarts the background render thread. The constructor sets
 * Instance and Presentation, and Configure, Width and Height all go through Presentation, so
 * construction has to come first. Initialize then loads the default map modes, selects VFR and
 * sets up the scales.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using lorriRo.Forms;
using lorriRo.Controls;
using lorriRo.Data;
using lorriRo.Application;

namespace lorriRo
{
	public partial class AviationMap
	{
		/// <summary>
		/// Overrides the focal point and center while IsActive is true. The focal-point getters
		/// below set it back to null as soon as they find it inactive.
		/// </summary>
		public AviationMap.ICenterModifier CenterModifier;

		/// <summary>
		/// Backing store for Instance. The constructor overwrites it, so the most recently
		/// constructed map is the one Instance returns.
		/// </summary>
		private static AviationMap SharedInstance;
		public static AviationMap Instance { get { return SharedInstance; } private set { SharedInstance = value; } }
		AviationMapControl presentationControl;
		public AviationMapControl Presentation { get { return presentationControl; } private set { presentationControl = value; } }
		/// <summary>
		/// Passes the caller's reason string straight on to the presentation control's
		/// RefreshScreen.
		/// </summary>
		public void RefreshPresentation(string reason)
		{ Presentation.RefreshScreen(reason); }

		/// <summary>
		/// Set by ZoomToAirportView. IsZoomedAirportView counts it only while ZoomLevel is 9 or
		/// less.
		/// </summary>
		public System.Nullable<Airport.Header> ZoomedAirportInView;
		/// <summary>
		/// Cached result of GetCloseupAirportInView. It stays valid while airportSearchLocation and
		/// airportSearchZoom still match the current center and zoom.
		/// </summary>
		Airport.Header closeupAirport;
		Coordinate airportSearchLocation;
		int airportSearchZoom;
		Time nextZoomRefreshTime;
		Time lastRenderTime;
		public bool SnapMeasureToolToNextMouseDown;
		public bool IgnoreNextPopupDeactivate;
		bool isProcessingChartQueue;
		Map activeMap;
		TapHoldAnimator tapHoldAnimator;
		public bool _abortInProgressRender;
		Map.RenderRequest currentRenderRequest;
		Map.RenderRequest activeRenderRequest;
		object renderLock;
		Angle BaseTrackUpAngle;
		Coordinate.Reference airplaneLocation;
		Speed airplaneSpeed;
		Altitude airplaneAltitude;
		internal Dictionary<VectorLayerType, Map.VectorLayer> vectorLayers;
		BootLog bootLog;
		string dataDirectory;
		string dataRoot;
		Map.Palette mapPalette;
		WaypointList routeWaypoints;
		string chartPath;
		bool isRouteDirty;
		Map.RenderResults lastRenderResults;
		string screenLabel;
		bool isRenderQueued;
		Thread renderThread;
		MapControl ActiveMapControl;
		Point lastMousePoint;
		Coordinate MouseDownCoordinate;
		internal bool IsMapDragging;
		public Point _moveStartPoint;
		Time moveStartTime;
		Map.OrientationMode orientationMode;
		MapProjection mapProjection;
		bool isProjectionChanging;
		lorriRo.MapLayers.ChartInfoM chartOverlay;
		Angle rotationAngle;
		int PanThreshold;
		internal bool IsAirplaneTrackingLocked;
		bool IsTrackUpPending;
		List<VectorLayerType> activeVectorLayerTypes;
		bool isZoomAnimating;
		int currentZoomLevel;
		int autoTrackInterval;
		AutoTrackMode autoTrackMode;
		internal int InputSequence;
		Point TapOrigin;
		MapMode currentMapMode;
		public bool FreezeMap;
		ImageLayerManager imageLayerManager;
		public Time LastTouchTime;
		List<MapControl> mapControlList;
		Dictionary<ModeType, MapMode> mapModeTable;
		Weather.Controller weatherController;
		bool allowDragRouteLineFlag;
		bool contextMenuFlag;
		AutoCenterChangedEventHandler autoCenterChangedHandler;
		Action beginAutoScrollingHandler;
		Action<lorriRo.MapLayers.ChartInfoM> chartChangedAction;
		Action PreRenderCallback;
		Action PostRenderCallback;
		Action FinishRenderCallback;
		Action endAutoScrollingHandler;
		MapClickedEventHandler mapClickedHandler;
		MapMouseDownEventHandler mapMouseDownHandler;
		Action deferredAction;
		MapRightClickedEventHandler mapRightClickedHandler;
		Action<Map.RenderRequest> renderBeginHandler;
		Action<Map.RenderResults> renderCompleteHandler;
		Action renderCompletedCallback;
		Action mapModeChangedHandlers;
		public bool IsMapControlOrderDirty;
		MapControl activeMapControl;
		iMouseEventArgs LastMouseEvent;
		public ZoomPanAnimator ZPAnimator;
		public bool ClosedPopupOnMouseDown;
		public bool IsMouseDown;
		public bool IsMapPanning;
		public bool IsLastMouseDownRight;
		public bool IsMouseDownOnEFIS;
		public MapProjection MouseDownProjection;
		public System.Nullable<Point> OriginMeasurePointForNextMouseTap;
		int LastRenderCount;
		Time LastPanTime;
		Time LastZoomTime;
		int ZoomStartSequence;
		Point MouseDownPoint;
		bool HasPanned;
		Time holdStartTime;
		Time NextAllowedDragTime;
		int holdFrameCount;
		Time contextOptionsBlockedUntil;
		/// <summary>
		/// Constant false, so any code guarded by it is never taken.
		/// </summary>
		const bool EnableTouchTrace = false;
		Point lastTapPoint;
		Time pinchStartTime;
		bool IsMapChangePending;
		int pinchStartDistance;
		Point pinchCenter;
		bool isMapDragEnabled;
		bool isMapZoomEnabled;
		PinchEventArgs lastPinchEventArgs;
		public bool IsTouchDisabledUntilNextRender;
		Time lastPaintTime;
		double lastPinchScale;
		int lastPinchZoom;
		bool isRouteDragging;
		bool isWaypointDragging;
		lorriRo.MapLayers.Marker lastClickedMarker;
		Time markerClickWindowEnd;
		Time LastDragTime;
		bool isMarkerVisible;
		public Coordinate MouseDownClosestPointOnRoute;
		public WaypointList.RouteLine MouseDownClosestLineOnRoute;
		public Waypoint MouseDownClosestWaypoint;
		bool isAdsbTransmitting;
		int autoRefreshMsec;
		bool instrumentsMode;
		Bitmap instrumentBitmap;
		BitmapData renderBitmapData;
		Time lastBitmapTime;
		bool finalImageLogged;
		bool finalImageCleared;
		bool ShowRouteOverlay;
		Action<Graphics> RouteOverlayRenderer;
		Action imagePainting;
		Action imagePainted;
		long renderFrameId;
		Time lastFrameTime;
		bool isFrameCaptured;
		bool forceDirtyOnRender;
		public int _drawMapControlTimerTicks;
		public bool _isRenderMapInProgress;
		public bool _isRenderAviationMapInProgress;
		int drawFrameCount;
		int drawSkipCount;
		long lastDrawTicks;
		Time drawStartTime;
		Action drawCompleteCallback;
		Action drawFailedCallback;
		Time drawEndTime;
		bool isDrawOverlayEnabled;
		lorriRo.MapLayers.ChartInfoM overlayChart;
		bool isOverlayDirty;
		bool isOverlayVisible;
		public static GeoShape.Database RoadsData;
		public static GeoShape.Database RiversData;
		public static GeoShape.Database HydroData;
		public lorriRo.MapLayers.LineShapeSectorLayer TFRLayer;
		public lorriRo.MapLayers.LineShapeSectorLayer TFRStadiumLayer;
		Coordinate centerCoordinate;
		public int ResumeTrackingScale;
		MapProjection projectionCache;
		public System.Nullable<bool> IsFirstMapMode;
		public ArincDB.ILoadedProcedure PreviewedProcedure;
		bool centerChanged;
		public bool IsBeingTouched;
		/// <summary>
		/// Static scale tables shared by every instance; the shown code does not fill them.
		/// </summary>
		public static int[] ScalesPerZoomLevel;
		public static int MaximumScale;
		public static int MaximumScaleThreshold;
		public static int MinimumScale;
		Coordinate1 cachedLatitude;
		int cachedScale;
		int cachedScaleEquiv;
		System.Nullable<int> deferredZoom;
		int currentScale;
		Time centerChangeTime;
		public bool DisableNextFastZoom;
		public MapProjection _pinchStartedProjection;
		static Time earliestTimeForNextRender;
		public int RenderGisMapCount;
		public int RenderScreenCount;

		iHashSet<int> chartUniqueKeys = new iHashSet<int>();
		public string LastScreenWidthSuffix = "";
		public Distance ApproximateScreenWidthDistance = Distance.FromNauticalMiles(100);
		Queue<lorriRo.MapLayers.ChartInfoM> chartQueue = new Queue<lorriRo.MapLayers.ChartInfoM>();
		public readonly List<IClickableLayer> AirspaceLayers = Map.VectorLayer.AirspaceLayers;
		public readonly List<IClickableLayer> ClickableLayers = new List<IClickableLayer>();
		/// <summary>
		/// Starts at -1 and Coordinate.Null, which no real zoom level or center will match.
		/// </summary>
		int cachedZoomLevel = -1;
		Coordinate cachedCenter = Coordinate.Null;
		object cacheLock = new object();
		public Angle FixedTrackUpAngle = Angle.Null;
		public Angle EfisTrackUpAngle = Angle.Null;
		public List<MapControl> Instruments = new List<MapControl>();
		Time nextRenderTime = Time.Zero;
		public Time _instrumentMinRenderInterval = Time.FromMilliseconds(100);
		public int _drawMapIntervalMsec = 90;
		internal Time instrumentsRefreshTime = Time.Zero;
		long lastRenderedFrame = -1;
		object drawLock = new object();
		List<Action> deferredActions = new List<Action>();
		long lastBlockedTicks = -1;
		long lastCompletedTicks = -1;
		Dictionary<object, string> statusByKey = new Dictionary<object, string>();
		ImageUtility.Color565 backgroundColor = ImageUtility.Color565.FromColor(iColors.Yellow_Dark);
		public bool SetNextResumeTrackingScale = true;
		public Time EarliestTimeToZoomPanAnimate = Time.Zero;
		int cachedVersion = -1;
		/// <summary>
		/// Starts with room for five mode types; more are still allowed.
		/// </summary>
		internal Dictionary<ModeType, bool> modeEnabledFlags = new Dictionary<ModeType, bool>(5);

		/// <summary>
		/// Treats only LowIFR and HighIFR as IFR; every other mode type returns false.
		/// </summary>
		public static bool IsIfrModeType(ModeType mt)
		{ return mt == ModeType.LowIFR || mt == ModeType.HighIFR; }

		/// <summary>
		/// Convenience wrapper that drops the screen point and keeps only the coordinate from
		/// GetScreenFocalPoint.
		/// </summary>
		public Coordinate GetScreenFocalLocation()
		{
			Coordinate coord;
			GetScreenFocalPoint(out coord);
			return coord;
		}
		/// <summary>
		/// Without an active modifier, the focal point is the presentation center, halved by
		/// shifting right one bit: an 800x480 control gives (400, 240), and a 801-wide one rounds
		/// down to 400. The coordinate is the unmodified CenterLocation.
		/// </summary>
		public Point GetScreenFocalPoint(out Coordinate coord)
		{
			if (CenterModifier != null && CenterModifier.IsActive)
				return CenterModifier.GetScreenFocalPoint(out coord);
			CenterModifier = null;
			coord = CenterLocation;
			return new Point(Width >> 1, Height >> 1);
		}
		/// <summary>
		/// Without an active modifier the offset is (0, 0), so callers can add it unconditionally.
		/// </summary>
		public Point GetScreenFocalOffset()
		{
			if (CenterModifier != null && CenterModifier.IsActive)
				return CenterModifier.GetScreenFocalOffset();
			CenterModifier = null;
			return new Point();
		}
		public Coordinate ModifiedCenterLocation { get { return GetModifiedCenterLocation(); } }
		/// <summary>
		/// With an active modifier, projects the modifier's screen center back to a coordinate
		/// through Projection. Unlike the methods around it, this one does not reset CenterModifier
		/// to null.
		/// </summary>
		public Coordinate GetModifiedCenterLocation()
		{
			if (CenterModifier == null || !CenterModifier.IsActive)
				return CenterLocation;
			Point center = GetModifiedScreenCenter();
			return Projection.ScreenXYToCoord(center.X, center.Y);
		}
		/// <summary>
		/// The fallback halves Constants.Width and Constants.Height, not the Presentation size that
		/// GetScreenFocalPoint uses.
		/// </summary>
		public Point GetModifiedScreenCenter()
		{
			if (CenterModifier != null && CenterModifier.IsActive)
				return CenterModifier.GetModifiedScreenCenter();
			CenterModifier = null;
			return new Point(Constants.Width >> 1, Constants.Height >> 1);
		}

		/// <summary>
		/// Configures the presentation, then attaches handlers to the map's events and to
		/// AppState.NightModeChanged. C# events are multicast, so each extra call to Configure adds
		/// every handler again.
		/// </summary>
		public void Configure()
		{
			Presentation.Configure();
			MapClicked += HandleRightClickCoord;
			AutoCenterChanged += RefreshUiSafely;
			MapRightClicked += AviationMap_MapRightClicked;
			MapMouseDown += ResetThrobbing;
			MapMouseUp += RefreshUi;
			BeginAutoScrolling += RefreshUiOnUiThread;
			EndAutoScrolling += RefreshUiFromWorker;
			DrawComplete += ThrottledRefresh;
			ChartChanged += AviationMap_ChartChanged;
			MapModeChanged += AviationMap_MapModeChanged;
			AppState.NightModeChanged += RefreshMapState;
		}
		/// <summary>
		/// Width and Height read live from the presentation control, so they follow any resize.
		/// </summary>
		public int Width { get { return Presentation.Size.Width; } }
		public int Height { get { return Presentation.Size.Height; } }

		/// <summary>
		/// Registers this object as Instance before creating the presentation, so CreateMapControl
		/// already receives a fully registered map.
		/// </summary>
		public AviationMap()
		{
			Instance = this;
			Presentation = AppServices.AppSettings.CreateMapControl(this);
			AutoRefreshMsec = 2000;
			ContextMenuEnabled = true;
			ZPAnimator = new ZoomPanAnimator(this);
			activeVectorLayerTypes = new List<VectorLayerType>();
			IsTrackUpPending = true;
			tapHoldAnimator = new TapHoldAnimator();

			// A compact layout uses a 24-pixel pan threshold; otherwise it is 30.
			PanThreshold = Constants.IsCompactLayout ? 24 : 30;
			mapProjection = new MapProjection.Mercator2();
			// Initial zoom level 23 with a Mercator projection; the scale tables are not set up
			// until Initialize.
			currentZoomLevel = 23;
			vectorLayers = new Dictionary<VectorLayerType, Map.VectorLayer>();
			airplaneLocation = new Coordinate.Reference(Coordinate.Reference.DefaultLocation);
			airplaneAltitude = Altitude.FromFeet(3000);
			BaseTrackUpAngle = Angle.Zero;
			renderLock = new object();
			FreezeMap = false;
			MapControls = new List<MapControl>();

			moveStartTime = Time.ApplicationTime;
			screenLabel = "";
			mapPalette = new Map.Palette(iColors.Map.Land, iColors.Map.Water, iColors.Map.AirportText, iColors.Map.AirportTextOutline, iColors.Map.TileBackground, iColors.Map.TileBackgroundText);
			// LastTouchTime starts ten seconds in the future. Initialize sets it again the same
			// way.
			LastTouchTime = Time.ApplicationTime + Time.FromSeconds(10);

			// Subscribes to a static event on MapProjection, which holds a reference to this
			// instance.
			MapProjection.ScaleChanged += ShowZoomLevel;
		}
		/// <summary>
		/// Replaces the map modes with the hard-coded defaults and selects the VFR entry, then
		/// builds the scale tables.
		/// </summary>
		public void Initialize()
		{
			LastTouchTime = Time.ApplicationTime + Time.FromSeconds(10);
			MapModes = HardCodedMapModes.Defaults();
			currentMapMode = MapModes[ModeType.VFR];
			InitializeScales();
		}

		public bool IsZoomedAirportView { get { return ZoomedAirportInView != null && ZoomLevel <= 9; } }

		/// <summary>
		/// A zoomed airport view returns the stored airport. At ZoomLevel 11 or more it returns
		/// Airport.Header.Null. Otherwise it searches for the nearest airport within
		/// PixelCount.Standard of the modified center, limited to one result. The search runs only
		/// when the center or zoom has changed since the last call; for example, two calls at zoom
		/// 10 with the same center search once.
		/// </summary>
		public Airport.Header GetCloseupAirportInView()
		{
			if (Instance.IsZoomedAirportView)
				return (Airport.Header)ZoomedAirportInView;

			List<Airport.SearchResult> airportsInView;
			if (ZoomLevel >= 11)
				return Airport.Header.Null;
			Coordinate center = ModifiedCenterLocation;
			if (center != airportSearchLocation || ZoomLevel != airportSearchZoom)
			{
				airportSearchLocation = center;
				airportSearchZoom = ZoomLevel;
				airportsInView = NavDB.Find.AirportsByLocation(center, PixelCount.Standard, 1);
				closeupAirport = airportsInView.Count > 0 ? airportsInView[0].Airport : Airport.Header.Null;
			}
			return closeupAirport;
		}
		/// <summary>
		/// Shorthand that uses a default zoom of 14, a range of 8 to 16, and forces geo mode.
		/// </summary>
		public void ShowOnMap(Coordinate loc, bool centerEvenIfInView)
		{
			ShowOnMap(loc, 14, 8, 16, centerEvenIfInView, true);
		}
		/// <summary>
		/// Null coordinates and coordinates outside GeoRectangle.FullBoundingArea are ignored.
		/// Inside the current map's extended bounds, ClampScale gets minZoom as its lower limit;
		/// otherwise it gets defaultZoom. Airplane tracking is switched off and the center moved
		/// only if centering is requested or the point is outside those bounds. Exceptions are
		/// logged through ErrorLimited and not rethrown.
		/// </summary>
		public void ShowOnMap(Coordinate loc, int defaultZoom, int minZoom, int maxZoom, bool centerEvenIfInView, bool forceToGeoMode)
		{
			if (loc.IsNull)
				return;
			if (!GeoRectangle.FullBoundingArea.ContainsCoord(loc))
				return;
			try
			{
				AppState.Map.EnsureNormalMapMode(forceToGeoMode);
				bool loc_isInCurrentMapBounds = AppState.Map.CurrentMap.MapInfo.ExtendedGeoMbr.ContainsCoord(loc);
				if (loc_isInCurrentMapBounds)
					ClampScale(minZoom, maxZoom);
				else
					ClampScale(defaultZoom, maxZoom);
				if (centerEvenIfInView || !loc_isInCurrentMapBounds)
				{
					TrackingAirplane = false;
					SetModifiedCenterLocation(loc);
				}
			}
			catch (Exception e)
			{
				Log.ErrorLimited("Failed to show coordinate {0} on map: {1}", loc, e);
			}
		}
		public bool EnsureNormalMapMode()
		{
			return EnsureNormalMapMode(true);
		}
		/// <summary>
		/// Returns false and changes nothing in georef or sketch mode. The same happens when not
		/// forced, in non-georef plates mode, while the active plate layer's chart has georef info.
		/// Otherwise it restores a saved snapshot if one exists, else switches to the last aviation
		/// map mode, and returns true.
		/// </summary>
		public bool EnsureNormalMapMode(bool forced)
		{
			if (IsGeorefMode || IsSketchMode)
				return false;
			if (!forced && Instance.IsNonGeorefPlatesMode)
			{
				Charts.GeorefPlateLayer GetInstance = Charts.Controller.ActiveLayer;
				if (GetInstance != null && GetInstance.CurrentChart != null && GetInstance.CurrentChart.HasGeorefInfo)
					return false;
			}
			if (!AppState.TryRestoreSnapshot("AviationMap::EnsureNormalMapMode()"))
				lorriRo.Application.MapModeController.SetMode(lorriRo.Application.MapModeController.LastAviationMapMode);
			return true;
		}
		/// <summary>
		/// Returns whether a repaint of the airport view was forced. Showing the same airport again
		/// returns false early while an image layer is rendering.
		/// </summary>
		public bool ZoomToAirportView(Airport.Header airport)
		{
			bool fullScreenMode = false;
			Charts.GeorefPlateLayer.WasFullScreenEnteredFromRealview = fullScreenMode;
			if (Charts.FileSet.DefaultDiagramsToFullscreen)
			{
				if (Charts.GeorefPlateLayer.ActiveLayer != null)
					Charts.GeorefPlateLayer.ActiveLayer._HideDiagram(airport.Location, Platform.Instance.MousePosition, null);
			}
			bool redrawNeeded = ZoomedAirportInView == null || (string)ZoomedAirportInView.Value.AirportCode != (string)airport.AirportCode;
			if (!redrawNeeded)
				if (lorriRo.MapLayers.ImageLayer.IsInstanceRendering)
					return false;

			bool wasChartModelessClosed = EnsureNormalMapMode();
			Distance distFromInView = ModifiedCenterLocation.FindDistance(airport.Location);
			// Any mode change or distance of more than zero feet from the current center forces a
			// repaint.
			bool forcedRepaintAirportView = wasChartModelessClosed || distFromInView.Feet > 0;
			// The fit scale has a floor of 10000: a fitted scale of 6500 becomes 10000. A scale
			// that still differs from Scale also forces a repaint.
			int newScale = airport.MoreInfo.GetScaleToFitFullScreen();
			if (newScale < 10000)
				newScale = 10000;
			forcedRepaintAirportView = forcedRepaintAirportView || newScale != Scale;
			bool wasCloseup = IsZoomedAirportView;
			if (forcedRepaintAirportView)
			{
				if (redrawNeeded && IsGeorefMode && !wasCloseup)
					AppState.ChangeView("AviationMap::EnsureNormalMapMode()");
				// When diagrams default to fullscreen, the short-circuit skips TryRestoreSnapshot
				// and centers on the airport directly. Otherwise centering happens only if no
				// snapshot could be restored.
				if ((AppState.AppSettings.DefaultToShowAptDiagrams && AppState.AppSettings.DefaultDiagramsToFullscreenMode) || !AppState.TryRestoreSnapshot("AviationMap::ZoomToAirportView(" + airport.AirportCode.StringValue))
					SetModifiedCenterLocationAndScale(airport.Location, newScale);
				TrackingAirplane = false;
				ImageManager.DoNotPrerenderNextChangeScale = true;
				SetMapChanged("ZoomToAirport");
			}
			// Records the airport and turns tracking off even when no repaint was forced.
			ZoomedAirportInView = airport;
			TrackingAirplane = false;
			return forcedRepaintAirportView;
		}

		/// <summary>
		/// Clears the tracking lock and marks track-up as pending again. It does nothing if the
		/// lock was not set.
		/// </summary>
		public void OnResumeTrackingMode()
		{
			if (IsAirplaneTrackingLocked)
			{
				IsAirplaneTrackingLocked = false;
				IsTrackUpPending = true;
			}
		}

		/// <summary>
		/// Aborts and unregisters any existing render thread, logging rather than propagating
		/// exceptions from that step. It clears both in-progress flags and starts a fresh
		/// background thread of normal priority that runs RunRenderLoop, with GetStateSummary
		/// supplied to the thread handler.
		/// </summary>
		void RestartRenderThread()
		{
			try
			{
				if (renderThread != null)
				{
					Log.Warn("Killing main map drawing thread after timeout ", lastDrawTicks);
					renderThread.Abort();
					WatchDog.RemoveThread(renderThread.Name);
				}
			}
			catch (Exception e)
			{
				Log.Error("AviationMap::StartRenderThread()", e);
			}
			_isRenderMapInProgress = false;
			_isRenderAviationMapInProgress = false;
			renderThread = ThreadHandler.CreateThread("AviationMap::StartRenderThread()", RunRenderLoop, GetStateSummary);
			renderThread.IsBackground = true;
			renderThread.Priority = ThreadPriority.Normal;
			renderThread.Start();
		}
		/// <summary>
		/// Negation of IsPlatesModeType for the given mode type.
		/// </summary>
		bool IsNonPlatesModeType(ModeType type)
		{ return !IsPlatesModeType(type); }
	}
}
