/*
 * Draws raster aviation chart tiles as a Mercator map layer. Each render reads the map mode, picks
 * the chart type (mode) for the zoom, and orders the charts in view. It then draws them front to
 * back through a one-bit-per-pixel coverage mask, so a later chart only fills pixels that earlier
 * charts left open. Render calls _DrawWithMask, which either redraws the last render's charts or
 * calls DetermineChartsInScope (through _RegulateZoom) and draws each chart via
 * _FindDelimitingWindossClippedDisplayAreaHorizAndVert, _DrawChartAtScale and _DrawChart. Tiles
 * come from the nested BitmapCache, which decodes them into fixed memory blocks and reuses the
 * least recently used block. Chart tables, scope lists, the mask and the pinned top chart are
 * state shared between renders and menu handlers.
 */
namespace lorriRo.MapLayers
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;

	public partial class TileLayer2 : Map.VectorLayer
	{
		/// <summary>
		/// Set by _OnModeSelected when the user picks mode 0 while the top chart is of another
		/// type. _RegulateZoom clears it once type 0 is no longer in m_ChartTypeInScope. While it
		/// is set, _GetMapScope stops skipping type-0 charts that miss the view center.
		/// </summary>
		bool _forcedToFirstMode;
		/// <summary>
		/// Read only by GetModeDisplayName, to choose between _currentMode and defaultMode.
		/// </summary>
		bool _currentModeChangedByUser;
		int _renderCounter;
		Time _lastRenderTime;
		int _lastRenderedMode;

		/// <summary>
		/// The setter counts consecutive renders in one mode. A change of mode resets the count to
		/// 0 before the increment, so the first render in a new mode leaves it at 1. For example,
		/// modes 1, 1, 0, 0 give counts 1, 2, 1, 2. _GetMapScope treats mode 0 with a count of 2 or
		/// more as settled.
		/// </summary>
		public int LastRenderedMode {
			get { return _lastRenderedMode; }
			set {
				int prev = _lastRenderedMode;
				if(prev != value) {
					_lastRenderedMode = value;
					LastRenderModeCount = 0;
				}
				++LastRenderModeCount;
			}
		}

		public int LastRenderModeCount;

		/// <summary>
		/// Caches for _GetChartMapSetStorageIndexAsString, so each mode key string is built only
		/// once. The second dictionary is keyed by custom map name.
		/// </summary>
		static Dictionary<AviationMap.ModeType, string> s_GetMapModeFile3 = new Dictionary<AviationMap.ModeType, string>();
		static Dictionary<string, string> s_LastModeMsg3 = new Dictionary<string, string>();

		public bool CenterMapOnNextRender;
		public MapProjection.Mercator2 UtilityProjection;

		public static bool DisableSnap;
		public static double SnapErrorThreshold = 0.22;

		Bitmaps.Bitbank _basebbmp;
		Bitmap _bmp;
		int _basebmpscale;
		bool? _workInFlightOnly;
		/// <summary>
		/// Shared by all instances and allocated by the first constructor.
		/// _ConvertEdgeToTransparent uses it as its scratch mask of 4x4 cells.
		/// </summary>
		protected static unsafe byte* s_TransparentBuffer;
		/// <summary>
		/// The map's render count at the last _DrawWithMask. IsVisible compares it with the current
		/// count.
		/// </summary>
		static int s_RenderedLayerIndex;
		string[] _typeName;
		int _currentMode;
		Time _currentModeInvalidAfterTime;
		public int ZoomClearance;
		public bool DoesNextForcedModeZoomIn;
		public bool IsForcedModeTogglingActive;

		public List<ChartInfoM>[] ChartsTable;

		const int c_TileSize = 256;
		/// <summary>
		/// Equal to 1/256, so multiplying by it divides a pixel length by the tile size.
		/// </summary>
		const double c_InvTileSize = 0.00390625;

		public List<ChartInfoM> Composites;
		public List<ChartInfoM> WACs;
		public List<ChartInfoM> Sectionals;
		public List<ChartInfoM> TACs;

		ChartInfoM _topMostChart;
		ChartInfoM _forcedTopMostChart;
		int[] _zoomMinVFRList;
		int[] _zoomMaxVFRList;
		int[] _zoomClearanceVFR;
		GeoRectangle tileBounds;
		Coordinate _lastRenderedCenter;
		Time _modeChangeTime;
		double _lastScaleRatio;
		Angle _lastRenderedRotation;
		ChartInfoM _opChart;
		bool _coverageReported;
		bool _coverageSufficient;
		uint _coveredBits;
		Time _coverageRecheckTime;
		int _coverageScale;
		uint _coverageCount;
		uint _coverageTotalBits;
		/// <summary>
		/// These fractions of _coverageTotalBits are computed once, when _coverageMask is first
		/// allocated in _FindTopMostChartSectionalFromMap.
		/// </summary>
		uint _coverageThreshold67;
		uint _coverageThreshold99;
		uint _coverageThresholdAlt67;
		uint _coverageThreshold35;
		Map _lastMap;
		string _RootDir;
		/// <summary>
		/// One bit per screen pixel, row-major with row length Constants.Width. The extra last word
		/// holds the count of set bits, which _MergeThroughCoverage maintains.
		/// </summary>
		uint[] _coverageMask;
		AviationMap.ModeType? _lastSelectedModeType;
		/// <summary>
		/// The prioritization table for the current mode key. Its array is indexed by chart type.
		/// </summary>
		List<TileEntry>[] _modeTileEntries;
		const int c_PrioritizationFileVersion = 1000;
		/// <summary>
		/// Filled from files in the static constructor and again after a data update. It is keyed
		/// by the string from _GetChartMapSetStorageIndexAsString.
		/// </summary>
		static Dictionary<string, List<TileEntry>[]> s_MapScopePrioritizationTable = new Dictionary<string, List<TileEntry>[]>();
		/// <summary>
		/// Counts the non-composite charts that _GetChartCondos loads while one chart table is
		/// being built. A count of zero makes _FindTopMostChartSectionalFromMap report that no
		/// charts were loaded.
		/// </summary>
		int _zoomChangeWhileRendering;
		/// <summary>
		/// Set by MakeMapModeSticky. While the map scale equals _myScaleStickyOrigin and no mode is
		/// forced, _RegulateZoom reuses the remembered zoom and mode instead of deriving them.
		/// </summary>
		int _myScaleStickyOrigin;
		int _myZoomStickyOrigin;
		int _myModeStickyOrigin;

		public static int LastMinKScale = 40;
		public static Dictionary<string, bool> s_MissingItemsCheckedOrWarned = new Dictionary<string, bool>();

		/// <summary>
		/// GetModeDisplayName clamps this to _maxMode. Unless the user changed the mode, the name
		/// shown is therefore that of the highest mode, for example _typeName[2] in VFR.
		/// </summary>
		int defaultMode = int.MaxValue;
		uint[] _maskTransparentBits = {0xffffff00, 0xffff0000, 0xff00ff00, 0xff0000ff};
		/// <summary>
		/// Display names indexed by mode. Each array has _maxMode + 1 entries: three for VFR, two
		/// for each IFR mode, one for custom maps.
		/// </summary>
		string[] _typeNameVFR = { StringTable.Lookup(82880), StringTable.Lookup(82934), StringTable.Lookup(82884) };
		string[] _typeNameLowIFR = { StringTable.Lookup(238390), StringTable.Lookup(238396) };
		string[] _typeNameHighIFR = { StringTable.Lookup(238390), StringTable.Lookup(238344) };
		string[] _typeNameCustom = { StringTable.Lookup(41397) };
		public int _maxMode = 2;
		AviationMap.ModeType _lastModeType = AviationMap.ModeType._None;
		string _lastModeTableKey = "";
		int _naturalMode = 1;
		/// <summary>
		/// A value of -1 means no mode is forced.
		/// </summary>
		int _forcedMode = -1;
		public int PreferredForcedMode = -1;
		public int NaturalModeWhenForced = -1;
		public Dictionary<string, List<ChartInfoM>[]> ChartsTableRegistry = new Dictionary<string, List<ChartInfoM>[]>();
		public VfrChartType[] Modes = { VfrChartType.TAC, VfrChartType.Sectional, VfrChartType.WAC, VfrChartType.Composite };
		List<ChartInfoM> m_ChartsDrawn = new List<ChartInfoM>();
		List<ChartInfoM> m_ChartsOnScreen = new List<ChartInfoM>();
		List<ChartInfoM> m_ScopeSectionalInsideImage = new List<ChartInfoM>();
		List<int> m_ChartTypesOnScreen = new List<int>();
		public List<ChartInfoM> ChartsRendered = new List<ChartInfoM>();
		public List<ChartInfoM> ChartsInScope = new List<ChartInfoM>();
		public List<ChartInfoM> PeerOptions = new List<ChartInfoM>();
		List<List<ChartInfoM>> m_XChartsInScope = new List<List<ChartInfoM>>();
		List<List<ChartInfoM>> m_PrioritizedChartsInScope = new List<List<ChartInfoM>>();
		List<int> m_ChartTypeInScope = new List<int>();
		/// <summary>
		/// For each chart-type index, beg and end give the inclusive zoomEquiv range in which that
		/// type's charts are in scope. Pref is the highest zoomEquiv before the natural mode steps
		/// to the next index. With the VFR values, zoomEquiv 15 is above 13, so the mode is 1. At
		/// 18 it is 2, and at 22 it is 3 (Composite, in scope only from 20).
		/// </summary>
		int[] _begZoomVFR = { 0, 0, 12, 20 };
		int[] _endZoomVFR = { 17, 20, 21, 99 };
		int[] _prefZoomVFR = { 13, 17, 21, 99 };
		int[] _begZoomIFRlow = { 0, 0, 21 };
		int[] _endZoomIFRlow = { 20, 20, 99 };
		int[] _prefZoomIFRlow = { 15, 20, 99 };
		int[] _begZoomIFRhigh = { 0, 0, 22 };
		int[] _endZoomIFRhigh = { 21, 21, 99 };
		int[] _prefZoomIFRhigh = { 15, 21, 99 };
		/// <summary>
		/// Custom maps have one type, in scope at every zoom from 0 to 99.
		/// </summary>
		int[] _begZoomCustom = new int[2];
		int[] _endZoomCustom = { 99, 99 };
		int[] _prefZoomCustom = { 99, 99 };
		/// <summary>
		/// Scratch for the four screen corners of the tile being drawn. It is reused for every
		/// tile.
		/// </summary>
		Point[] _corners = new Point[4];
		/// <summary>
		/// One legend index per map mode type, created on the first GetLegendsInScope call for that
		/// type.
		/// </summary>
		Dictionary<AviationMap.ModeType, CondoFile.TextFileIndex> legendIndexCache = new Dictionary<AviationMap.ModeType, CondoFile.TextFileIndex>();
		/// <summary>
		/// The first missing-chart check waits until 15 seconds after the map event router started.
		/// </summary>
		Time _missingChartsCheckTime = AppState.MapEventRouter.StartTime + Time.FromSeconds(15);

		/// <summary>
		/// Runs before any instance exists. It loads the prioritization tables and reloads them
		/// through OnMapDataUpdated whenever a data update completes.
		/// </summary>
		static TileLayer2()
		{
			DataUpdateManager.UpdateCompleted += OnMapDataUpdated;
			_LoadPrioritizationTables();
		}

		/// <summary>
		/// Each construction replaces Instance. The utility projection is marked non-main because
		/// it only computes pixel sizes for zoom level and snap decisions. The transparency buffer
		/// is allocated once, by the first instance.
		/// </summary>
		public unsafe TileLayer2(string rootDir) : base(Map.VectorLayer.Type.MercatorTiles)
		{
			Instance = this;
			_RootDir = rootDir;
			UtilityProjection = new MapProjection.Mercator2(true);
			UtilityProjection.IsMain = false;

			if(s_TransparentBuffer == null)
				s_TransparentBuffer = (byte*)(void*)Platform.MemoryManager.VirtualAllocAndLockWrap(20800, StringTable.Lookup(238357));
		}

		public static TileLayer2 Instance { get; private set; }

		/// <summary>
		/// For example, with RenderGisMapCount 10, an index of 9 or 10 gives true and an index of 8
		/// gives false.
		/// </summary>
		public static bool IsVisible {
			get {
				if(s_RenderedLayerIndex < AppState.Map.RenderGisMapCount - 1)
					return false;
				return true;
			}
		}

		public ChartInfoM TopMostChart {
			get { return _topMostChart; }
			set {
				if(_topMostChart != value)
					_topMostChart = value;
			}
		}

		public ChartInfoM ForcedTopMostChart {
			get { return _forcedTopMostChart; }
			set {
				if(_forcedTopMostChart != value) {
					_forcedTopMostChart = value;
					if(IsVisible && _forcedTopMostChart != null) AviationMap.Instance.ShowZoomLevel();
				}
			}
		}

		/// <summary>
		/// The clamp keeps the index inside _typeName even when defaultMode is int.MaxValue.
		/// </summary>
		public string GetModeDisplayName()
		{
			int every = _currentModeChangedByUser ? _currentMode : defaultMode;
			int inAny = MathUtil.Clamp(every, 0, _maxMode);
			return _typeName[inAny];
		}

		/// <summary>
		/// Modes above _maxMode, such as the VFR composite at index 3, have no entry in _typeName,
		/// so a fixed string is returned instead.
		/// </summary>
		private string GetModeDisplayNameSafe()
		{
			if(_currentMode > _maxMode)
				return StringTable.Lookup(238380);
			return _typeName[_currentMode];
		}

		/// <summary>
		/// Negative values are stored as 0.
		/// </summary>
		public int CurrentMode {
			get { return _currentMode; }
			set {
				if(value < 0)
					value = 0;

				if(_currentMode == value)
					return;
				_currentMode = value;
			}
		}

		private void _ResetModeTime() {
			_currentModeInvalidAfterTime = Time.Zero;
			AppState.Map.ShowZoomLevel();
		}

		public int NaturalMode {
			get { return _naturalMode; }
			set {
				if(_naturalMode != value)
					_naturalMode = value;
			}
		}

		/// <summary>
		/// Setting a non-negative mode also records it as PreferredForcedMode. Setting -1 leaves
		/// that record in place, so _RegulateZoom can restore the forced mode when the zoom returns
		/// into its range. For example, TAC (0) forced, then zoom 19, gives ForcedMode -1; zooming
		/// back to 15 gives ForcedMode 0 again.
		/// </summary>
		public int ForcedMode {
			get { return _forcedMode; }
			set {
				if(_forcedMode != value) {
					_forcedMode = value;
					if(value >= 0 && PreferredForcedMode != value)
						PreferredForcedMode = value;
				}
			}
		}

		/// <summary>
		/// Builds the map-selection popup. It holds a legends entry, one radio item per chart type
		/// in scope, a peer-chart submenu entry, and an airport diagram toggle when a georeferenced
		/// diagram is showing.
		/// </summary>
		public void UserSelectMap()
		{
			lorriRo.Application.PopupMenu menu = new lorriRo.Application.PopupMenu(StringTable.Lookup(237693), AviationMap.Instance.CenterLocation, Platform.Instance.MousePosition, null);
			menu.AddItem(StringTable.Lookup(92872), menu.ForwardImgPath, new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(Charts.Menu.SelectBrowseLegends));

			// Sorted, then reversed, so the highest type index is listed first.
			List<int> modes = new List<int>(m_ChartTypeInScope);
			modes.Sort();
			modes.Reverse();
			foreach(int mode in modes) {
				string name = _typeName[mode];
				string suffix = "";
				// The forced mode gets one suffix. When a mode is forced, the natural mode gets
				// the other.
				if(mode == ForcedMode)
					suffix = StringTable.Lookup(237640);
				else if(ForcedMode >= 0 && mode == NaturalMode)
					suffix = StringTable.Lookup(237650);
				menu.AddItem<int>(name + suffix, menu.RadioImage(mode == CurrentMode), mode, new Action<Coordinate, Point, int>(_OnModeSelected));
				if(mode == NaturalMode)
					menu.HighlightLastItem();
			}

			// Peer charts are offered only when there are at least two and the first has the
			// current type, which must be a real mode (not above _maxMode).
			if(PeerOptions.Count > 1 && PeerOptions[0].TypeValue == CurrentMode && CurrentMode <= _maxMode) {
				menu.AddItem(StringTable.Lookup(237661) + GetModeDisplayName() + StringTable.Lookup(237733), null, new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(_ShowPeerChartsMenu));
			}

			Charts.GeorefPlateLayer plateLayer = Charts.Controller.ActiveLayer;
			if(plateLayer != null && plateLayer.IsShowing && plateLayer.CurrentChart != null && plateLayer.CurrentChart.IsGeorefDiagramNotFullScreen) {
				if(Charts.GeorefPlateLayer.HideAptDiagram) {
					menu.AddItem<Airport.Details>(StringTable.Lookup(237739), menu.CheckImage(false), plateLayer.CurrentChart.Airport.MoreInfo, new Action<Coordinate, Point, Airport.Details>(Charts.GeorefPlateLayer._ShowDiagram_Smart));
				}
				else {
					menu.AddItem(StringTable.Lookup(237739), menu.CheckImage(true), new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(plateLayer._HideDiagram));
				}
			}
			menu.Show();
		}

		private int _CompareDisplayNames(ChartInfoM a, ChartInfoM b)
		{
			return a.DisplayName.CompareTo(b.DisplayName);
		}

		private void _ShowPeerChartsMenu(Coordinate location, Point point, object tag)
		{
			// Sorts a copy, so PeerOptions keeps its order. Fewer than two peers leaves nothing to
			// choose between.
			List<ChartInfoM> charts = new List<ChartInfoM>(PeerOptions);
			if(charts.Count < 2)
				return;
			charts.Sort(_CompareDisplayNames);
			lorriRo.Application.PopupMenu menu = new lorriRo.Application.PopupMenu(StringTable.Lookup(237696) + GetModeDisplayName(), AviationMap.Instance.CenterLocation, Platform.Instance.MousePosition, null);
			foreach(ChartInfoM chart in charts) {
				menu.AddItem<ChartInfoM>(chart.DisplayName, menu.RadioImage(chart == TopMostChart), chart, new Action<Coordinate, Point, ChartInfoM>(_OnPeerChartSelected));
			}
			menu.Show();
		}

		/// <summary>
		/// Pins the chosen chart as both forced and current top chart. Zeroing the timers and
		/// marking the map changed makes the next render use it.
		/// </summary>
		private void _OnPeerChartSelected(Coordinate location, Point point, ChartInfoM chart)
		{
			ForcedTopMostChart = chart;
			TopMostChart = chart;
			_coverageRecheckTime = Time.Zero;
			_modeChangeTime = Time.Zero;
			AppState.Map.SetMapChanged(StringTable.Lookup(237710));
		}

		/// <summary>
		/// Picking the natural mode clears every kind of forcing, PreferredForcedMode included. Any
		/// other mode records NaturalModeWhenForced, so _RegulateZoom can stop the toggling once
		/// the natural mode moves. Pinned charts are dropped either way, so the next render chooses
		/// a top chart for the new mode.
		/// </summary>
		private void _OnModeSelected(Coordinate location, Point point, int mode)
		{
			_forcedToFirstMode = false;
			if(mode != NaturalMode) {
				NaturalModeWhenForced = NaturalMode;
				ForcedMode = mode;
				IsForcedModeTogglingActive = true;
			}
			else {
				ForcedMode = -1;
				PreferredForcedMode = -1;
				IsForcedModeTogglingActive = false;
			}
			if(TopMostChart != null) {
				// Switching to mode 0 from a chart of another type also caps ZoomLevel at 16.
				if(TopMostChart.TypeValue != 0 && mode == 0) {
					_forcedToFirstMode = true;
					if(AviationMap.Instance.ZoomLevel > 16)
						AviationMap.Instance.ZoomLevel = 16;
				}
				ForcedTopMostChart = null;
				TopMostChart = null;
			}
			_coverageRecheckTime = Time.Zero;
			_modeChangeTime = Time.Zero;
			AppState.Map.SetMapChanged(StringTable.Lookup(237710));
		}

		/// <summary>
		/// Uses the charts from the last render only. Before the first render the list is empty.
		/// </summary>
		public List<ChartInfoM> GetVisibleChartsAtGeoPoint(Coordinate location)
		{
			List<ChartInfoM> visible = new List<ChartInfoM>();
			if(_lastMap == null)
				return visible;
			int x = 0, y = 0;
			_lastMap.Projection.CoordToScreenXY(location, out x, out y);
			foreach(ChartInfoM chart in ChartsRendered) {
				if(chart.ImageGeoRectangle.ContainsCoord(location))
					visible.Add(chart);
			}
			return visible;
		}

		/// <summary>
		/// The order of choice is as follows. A lone rendered chart wins. When tracking with a
		/// valid position, charts at the map center are searched unless the pinned chart already
		/// contains the center. When not tracking and the pinned chart was not rendered, charts
		/// under the airplane (if it is in view) are tried, else the chart covering most of the
		/// view. If that leaves nothing, the pinned chart is used, then the nearest rendered chart
		/// containing the airplane.
		/// </summary>
		public ChartInfoM FindBestChart(Coordinate airplaneLocation, Coordinate mapCenter, bool airplaneTrackingMode, GeoPoly mapGeoPoly, ChartInfoM prevSelectedChart)
		{
			List<ChartInfoM> _XchartsInScope;
			ChartInfoM bestChart = null;

			if(ChartsRendered.Count == 1)
			{
				bestChart = ChartsRendered[0];
			}
			else if(airplaneLocation.IsValid && airplaneTrackingMode) // in flight with good GPS fix
			{
				if(ForcedTopMostChart == null || !ForcedTopMostChart.ImageGeoRectangle.ContainsCoord(mapCenter))
				{
					_XchartsInScope = _FindChartsInScope(mapCenter, prevSelectedChart);
					bestChart = _BurnChart(_XchartsInScope, true);
				}
			}
			else if(!ChartsRendered.Contains(ForcedTopMostChart))
			{
				// if airplane is in view, then favor chart plane is in
				_XchartsInScope = null;
				if(airplaneLocation.IsValid && mapGeoPoly.ContainsGeoPoint(airplaneLocation))
				{
					_XchartsInScope = _FindChartsInScope(airplaneLocation, prevSelectedChart);
				}
				if(_XchartsInScope != null && _XchartsInScope.Count > 0)
				{
					bestChart = _BurnChart(_XchartsInScope, true);
				}
				else
				{
					bestChart = _BurnChart(ChartsRendered, false);
				}
			}
			if(bestChart == null)
			{
				if(ForcedTopMostChart != null)
					bestChart = ForcedTopMostChart;
				else
					bestChart = _FindClosestSectional(airplaneLocation);
			}
			return bestChart;
		}

		/// <summary>
		/// Returns each chart of XchartsInScope whose image rectangle holds any aim point, each
		/// chart at most once. aimPointsAroundAirplane is cleared and refilled: the location, plus
		/// eight offset points when the distance is positive. The callers shown pass Distance.Zero,
		/// so only the location itself is tested.
		/// </summary>
		private List<ChartInfoM> _FindChartsInScope(Coordinate forecastLocation, Distance airplaneTraveling, List<ChartInfoM> XchartsInScope, List<Coordinate> aimPointsAroundAirplane)
		{
			List<ChartInfoM> visited = new List<ChartInfoM>(); // returns

			int latitude = forecastLocation.Latitude.BaseUnits;
			int longitude = forecastLocation.Longitude.BaseUnits;
			aimPointsAroundAirplane.Clear();
			aimPointsAroundAirplane.Add(forecastLocation);
			if(airplaneTraveling.Feet > 0)
			{
				// The distance is turned into an angle in coordinate base units, so the same value
				// offsets latitude and longitude.
				int scopeLatLon = Coordinate1.FromRadians(airplaneTraveling.InRadians).BaseUnits;
				// build a set of points around the primary unit to search
				for(int j = 0; j < 8; j++)
				{
					switch(j)
					{
					case 0: aimPointsAroundAirplane.Add(Coordinate.FromBaseUnits(latitude, longitude - scopeLatLon)); break;
					case 1: aimPointsAroundAirplane.Add(Coordinate.FromBaseUnits(latitude, longitude - scopeLatLon)); break;
					case 2: aimPointsAroundAirplane.Add(Coordinate.FromBaseUnits(latitude + scopeLatLon, longitude - scopeLatLon)); break;
					case 3: aimPointsAroundAirplane.Add(Coordinate.FromBaseUnits(latitude, longitude + scopeLatLon)); break;
					case 4: aimPointsAroundAirplane.Add(Coordinate.FromBaseUnits(latitude + scopeLatLon, longitude + scopeLatLon)); break;
					case 5: aimPointsAroundAirplane.Add(Coordinate.FromBaseUnits(latitude - scopeLatLon, longitude - scopeLatLon)); break;
					case 6: aimPointsAroundAirplane.Add(Coordinate.FromBaseUnits(latitude - scopeLatLon, longitude + scopeLatLon)); break;
					case 7: aimPointsAroundAirplane.Add(Coordinate.FromBaseUnits(latitude, longitude + scopeLatLon)); break;
					}
				}
			}
			foreach(ChartInfoM chart in XchartsInScope)
			{
				foreach(Coordinate aimPoint in aimPointsAroundAirplane)
				{
					if(chart.ImageGeoRectangle.ContainsCoord(aimPoint))
					{
						visited.Add(chart);
						break;
					}
				}
			}
			return visited;
		}

		/// <summary>
		/// A pinned chart that was rendered is tested on its own first, so it wins whenever it
		/// contains the point. Otherwise every rendered chart is tested.
		/// </summary>
		private List<ChartInfoM> _FindChartsInScope(Coordinate coordinate, ChartInfoM chart) {
			List<ChartInfoM> xchartsInScope;
			List<Coordinate> aimPoints = new List<Coordinate>(9); // 3x3 search

			if(ForcedTopMostChart == chart && ChartsRendered.Contains(chart)) {
				List<ChartInfoM> @in = new List<ChartInfoM>();
				@in.Add(chart);
				xchartsInScope = _FindChartsInScope(coordinate, Distance.Zero, @in, aimPoints);
				if(xchartsInScope.Count > 0)
					return xchartsInScope;
			}
			xchartsInScope = _FindChartsInScope(coordinate, Distance.Zero, ChartsRendered, aimPoints);
			return xchartsInScope;
		}

		/// <summary>
		/// Considers every rendered chart whose rectangle contains the point, of any type, and
		/// keeps the one whose image center is nearest. It returns null when none contains the
		/// point.
		/// </summary>
		private ChartInfoM _FindClosestSectional(Coordinate airplaneLocation) { // returns closest chart containing given point
			ChartInfoM closestChart = null;
			Distance closestDist = Distance.MaxValue;

			foreach(ChartInfoM chart in ChartsRendered) {
				if(chart.ImageGeoRectangle.ContainsCoord(airplaneLocation)) {
					Distance dist = Distance.BetweenCoords(chart.ImageGeoRectangle.GetCenter(), airplaneLocation);
					if(dist < closestDist) {
						closestDist = dist;
						closestChart = chart;
					}
				}
			}
			return closestChart;
		}

		/// <summary>
		/// Builds the corners of a width-by-height box scaled by scale, turns them about pointF,
		/// and returns their axis-aligned bounds. alias receives the corners in ring order TL, TR,
		/// BR, BL. The halving truncates, so a width of 257 gives a half-width of 128 before
		/// scaling.
		/// </summary>
		private static Rectangle _LargestInsetBoundingBoxForRotatedRectangle(PointF pointF, double scale, int width, int height, double sin, double cos, ref Point[] alias)
		{
			int halfWidth = (int)Math.Round(scale * (width >> 1));
			int halfHeight = (int)Math.Round(scale * (height >> 1));
			Point p1 = _RotationAt(sin, cos, pointF, new Point(-halfWidth, -halfHeight));
			Point p2 = _RotationAt(sin, cos, pointF, new Point(halfWidth, -halfHeight));
			Point p3 = _RotationAt(sin, cos, pointF, new Point(-halfWidth, halfHeight));
			Point p4 = _RotationAt(sin, cos, pointF, new Point(halfWidth, halfHeight));
			alias[0] = p1;
			alias[1] = p2;
			alias[2] = p4;
			alias[3] = p3;
			return _FindEnclosingRectangle(p1, p2, p3, p4);
		}

		/// <summary>
		/// Applies a 2D rotation to the offset, then adds pointF and rounds to the nearest pixel.
		/// With sin 1 and cos 0, the offset (10, 0) becomes (0, 10).
		/// </summary>
		private static Point _RotationAt(double sin, double cos, PointF pointF, Point point)
		{
			double Xrot = (point.X * cos) - (point.Y * sin);
			double Yrot = (point.X * sin) + (point.Y * cos);
			int Xdisplay = (int)Math.Round((pointF.X + Xrot));
			int Ydisplay = (int)Math.Round((pointF.Y + Yrot));
			return new Point(Xdisplay, Ydisplay);
		}

		/// <summary>
		/// The size is max minus min, so a single point gives a 0x0 rectangle at that point.
		/// </summary>
		private static Rectangle _FindEnclosingRectangle(params Point[] points)
		{
			int minX = int.MaxValue,
				minY = int.MaxValue,
				maxX = int.MinValue,
				maxY = int.MinValue;
			for(int n = 0; n < points.Length; n++)
			{
				Point point = points[n];
				if(point.X < minX)
				{
					minX = point.X;
				}
				if(point.X > maxX)
				{
					maxX = point.X;
				}
				if(point.Y < minY)
				{
					minY = point.Y;
				}
				if(point.Y > maxY)
				{
					maxY = point.Y;
				}
			}
			return new Rectangle(minX, minY, maxX - minX, maxY - minY);
		}

		/// <summary>
		/// LastRenderedMode is set after the draw, so its counter counts completed renders in one
		/// mode.
		/// </summary>
		public override void Render(Map map)
		{
			_DrawWithMask(map);
			LastRenderedMode = CurrentMode;
		}

		/// <summary>
		/// One raster render: (re)loads the chart tables when the map mode changed, then draws the
		/// charts front to back through the screen coverage mask, so a chart only fills the
		/// pixels that the charts drawn before it left open. When the view has barely moved the
		/// charts of the last render are drawn again in their order; otherwise the top chart and
		/// the charts in scope (DetermineChartsInScope) are drawn, the top chart first.
		/// </summary>
		private void _DrawWithMask(Map map)
		{
			_lastMap = map;
			// IsVisible: the tiles were drawn in the latest map render (or the one before).
			s_RenderedLayerIndex = AppState.Map.RenderGisMapCount;
			// Chart tables are (re)loaded on first use and whenever the map's mode type differs
			// from the one they were built for.
			if(ChartsTable == null || _lastModeType != AviationMap.Instance.MapModeType)
				_FindTopMostChartSectionalFromMap();
			// The loader catches its own exceptions, so a failed load leaves the tables null and
			// the render stops here.
			if(ChartsTable == null || _coverageMask == null)
				return;

			tileBounds = map.MapInfo.GeoPoly.GeoMbr;
			// The mask and the scope lists are per render. Every render starts with no pixel
			// covered.
			Array.Clear(_coverageMask, 0, _coverageMask.Length);
			_coveredBits = 0;
			_coverageSufficient = false;
			m_ChartsDrawn.Clear();
			m_ChartsOnScreen.Clear();
			m_ChartTypesOnScreen.Clear();

			// The charts of the last render are kept only at the same scale; a zoom can change
			// the chart type.
			int variance = 0;
			bool sameScale = map.MapInfo.Scale == _lastRenderedScale;
			_lastRenderedScale = map.MapInfo.Scale;
			// The fresh path runs when the scale changed, or when reusing the last charts drew
			// nothing.
			if(!sameScale || !_UpdateScopePrioritization(map, ref variance))
			{
				// A failed reuse attempt can leave charts in m_ChartsOnScreen without drawing
				// them, so the lists are emptied again before a new scope is built.
				Array.Clear(_coverageMask, 0, _coverageMask.Length);
				m_ChartsDrawn.Clear();
				m_ChartsOnScreen.Clear();
				m_ChartTypesOnScreen.Clear();
				ChartInfoM topMost = DetermineChartsInScope(m_ChartsOnScreen, m_ChartTypesOnScreen, map.MapInfo.ZoomLevelEquiv, map.MapInfo.Scale, map.Projection);
				TopMostChart = topMost;
				if(topMost != null)
				{
					// The top chart is moved to the front so it is drawn first and claims its
					// pixels before any other chart.
					m_ChartsOnScreen.Remove(topMost);
					m_ChartsOnScreen.Insert(0, topMost);
				}
				foreach(ChartInfoM chart in m_ChartsOnScreen)
				{
					// An aborted render stops the loop, so ChartsRendered then lists only the
					// charts actually drawn.
					if(map.AbortRendering)
						break;
					_FindDelimitingWindossClippedDisplayAreaHorizAndVert(map, chart);
				}
				_CheckCoverage(map);
			}

			// These are copies, so clearing the working lists on the next render does not change
			// the published lists.
			ChartsInScope = new List<ChartInfoM>(m_ChartsOnScreen);
			ChartsRendered = new List<ChartInfoM>(m_ChartsDrawn);
			_lastRenderedCenter = map.MapInfo.CenterLocation;
			_lastRenderedRotation = map.MapInfo.Rotation;
			_CheckForMissingCharts(map);
		}

		/// <summary>
		/// The best of the given charts: among charts that hold the point of interest
		/// (holdsPoint) the top chart if it is one of them, else the first of the current mode,
		/// else the first; otherwise the chart that covers the most of the view.
		/// </summary>
		private ChartInfoM _BurnChart(List<ChartInfoM> charts, bool holdsPoint)
		{
			if(charts == null || charts.Count == 0)
				return null;
			if(!holdsPoint)
				return _GetMapScope(new List<ChartInfoM>(charts), -1, false);
			if(TopMostChart != null && charts.Contains(TopMostChart))
				return TopMostChart;
			foreach(ChartInfoM chart in charts)
			{
				if(chart.TypeValue == CurrentMode)
					return chart;
			}
			return charts[0];
		}

		/// <summary>
		/// The name of a tile in a chart's archive: zoom level, then column and row of the
		/// 256-pixel tile.
		/// </summary>
		private static string _TileName(int zoomLevel, int x, int y)
		{
			// For example, zoom 3, column 5, row 7 gives "3/5_7.jpg".
			return zoomLevel + "/" + x + "_" + y + ".jpg";
		}

		/// <summary>
		/// A screen-sized scratch image in permanent memory. It is reallocated only when the base
		/// image size changes.
		/// </summary>
		Bitmaps.Bitbank _chartScratch;
		int _lastRenderedScale;

		/// <summary>
		/// Draws the chart's tiles of one zoom level, rotated with the map and scaled by
		/// pixelScale, into a scratch image, then copies its pixels onto the base image where the
		/// coverage mask is still open, marking them covered. True when any tile was drawn.
		/// </summary>
		private unsafe bool _DrawChart(Map map, ChartInfoM chart, int zoomLevel, double pixelScale)
		{
			CondoFile.BinFileIndex condo = BitmapCache.GetCondoFile(chart.ComboDirectory, chart.ComboFilename);
			MapProjection.Mercator2 projection = map.Projection as MapProjection.Mercator2;
			if(condo == null || projection == null)
				return false;

			Bitmaps.Bitbank baseBank = _GetBaseBitbank(map);
			// The scratch image must match the base image pixel for pixel, because
			// _MergeThroughCoverage walks both with the same x and y.
			if(_chartScratch.IsNull || _chartScratch.Width != baseBank.Width || _chartScratch.Height != baseBank.Height)
			{
				_chartScratch = default(Bitmaps.Bitbank);
				_chartScratch.Width = baseBank.Width;
				_chartScratch.Height = baseBank.Height;
				_chartScratch.Pitch = baseBank.Width * Bitmaps.PixelFormatByteSize;
				_chartScratch.BitsPerPixel = Bitmaps.PixelFormatBitSize;
				_chartScratch.pBits = Platform.MemoryManager.AllocatePermanent(_chartScratch.Pitch * _chartScratch.Height, "TileLayer2 chart scratch");
			}
			// The scratch image is filled with the magenta key color before each chart. The merge
			// skips that color, so only pixels covered by tiles reach the base image.
			uint transparent = ImageUtility.PixelFromColor(Color.FromArgb(255, 0, 255));
			ImageUtility.ClearImage(_chartScratch.pBits, new Size(_chartScratch.Width, _chartScratch.Height), Color.FromArgb(255, 0, 255));

			// The chart's pixel size at this zoom level is the full image size times that level's
			// factor.
			double factor = chart.ZoomLevelFactors[zoomLevel];
			int levelWidth = (int)Math.Round(chart.ImageWidth * factor);
			int levelHeight = (int)Math.Round(chart.ImageHeight * factor);
			int originX, originY;
			// The chart's projected top-left corner is the origin that every tile is placed and
			// turned around.
			projection.CoordToScreenXY_Precise(chart.TopLeftLatLon, out originX, out originY);
			Point origin = new Point(originX, originY);
			Point LL, UR;
			// Gets the range of tile columns and rows that can touch the screen, clamped to this
			// level's tile count. A tile covers 256 times pixelScale screen pixels.
			_FindScreenBoundsFromMapProjection(map, origin, c_TileSize * pixelScale, levelWidth, levelHeight, out LL, out UR);

			double angle = projection.Rotation.InRadians();
			// Multiplying sin and cos by pixelScale makes one product both rotate and scale. At
			// angle 0 and pixelScale 1.5, tile column 2 (u = 512) lands 768 pixels right of the
			// origin.
			double cos = Math.Cos(angle) * pixelScale;
			double sin = Math.Sin(angle) * pixelScale;
			int darkenFactor = AppState.IsNightMode ? 50 : 0;
			int bpp = Bitmaps.PixelFormatByteSize;
			bool drawn = false;
			for(int ty = LL.Y; ty <= UR.Y; ty++)
			{
				for(int tx = LL.X; tx <= UR.X; tx++)
				{
					if(map.AbortRendering)
						return drawn;
					// The tile's screen box: its four corners turned with the map around the
					// chart's top-left corner.
					int u0 = tx * c_TileSize, v0 = ty * c_TileSize;
					for(int n = 0; n < 4; n++)
					{
						// n = 0 to 3 gives the tile-local corners (0,0), (256,0), (256,256),
						// (0,256): top-left, top-right, bottom-right, bottom-left.
						int u = u0 + ((n == 1 || n == 2) ? c_TileSize : 0);
						int v = v0 + (n >= 2 ? c_TileSize : 0);
						_corners[n] = new Point(originX + (int)Math.Round(u * cos - v * sin), originY + (int)Math.Round(u * sin + v * cos));
					}
					Rectangle box = FindEnclosingRectangle(_corners[0], _corners[1], _corners[2], _corners[3]);
					// One extra pixel on each side covers rounding. The box is then clipped to the
					// scratch image, and a tile wholly off screen is skipped.
					box.Inflate(1, 1);
					box.Intersect(new Rectangle(0, 0, _chartScratch.Width, _chartScratch.Height));
					if(box.Width <= 0 || box.Height <= 0)
						continue;

					bool isCached = false;
					// Loaded in the foreground (backgroundLoad false). A tile that is missing, or
					// still shows the loading placeholder, is left transparent.
					BitmapCache.TileData tile = BitmapCache.BitmapGet(condo, _TileName(zoomLevel, tx, ty), false, ref isCached, darkenFactor);
					if(tile.Image.pBits == IntPtr.Zero || tile.Image.pBits == BitmapCache.LoadingBBbitmap.pBits)
						continue;

					// Only the box is handed to the rotation, so it walks the tile's pixels alone.
					Bitmaps.Bitbank dest = _chartScratch;
					// The sub-image starts at the box's first pixel but keeps the scratch image's
					// pitch, so each row still steps through the full-width buffer.
					dest.pBits = _chartScratch.pBits + box.Y * _chartScratch.Pitch + box.X * bpp;
					dest.Width = box.Width;
					dest.Height = box.Height;
					// The tile's top-left corner, relative to the box, is where the rotation
					// places the tile's origin.
					Point destOrigin = new Point(_corners[0].X - box.X, _corners[0].Y - box.Y);
					ImageUtility.RotateFromToWrapper(tile.Image, new Point(0, 0), new Rectangle(0, 0, tile.Image.Width, tile.Image.Height), dest, destOrigin, angle, pixelScale, transparent);
					drawn = true;
				}
			}
			// Merged once per chart, after all its tiles are in the scratch image.
			if(drawn)
				_MergeThroughCoverage(baseBank, _chartScratch, transparent);
			return drawn;
		}

		/// <summary>
		/// Copies the non-transparent pixels of src onto dest where the coverage mask bit is
		/// clear, setting the bit; the mask's last word counts the covered bits.
		/// </summary>
		private unsafe void _MergeThroughCoverage(Bitmaps.Bitbank dest, Bitmaps.Bitbank src, uint transparent)
		{
			int bpp = Bitmaps.PixelFormatByteSize;
			// Clipped to Constants.Width and Constants.Height, because the mask is sized from
			// those values and not from the image.
			int width = Math.Min(dest.Width, Constants.Width);
			int height = Math.Min(dest.Height, Constants.Height);
			uint count = _coverageMask[_coverageMask.Length - 1];
			for(int y = 0; y < height; y++)
			{
				byte* s = (byte*)src.pBits + y * src.Pitch;
				byte* d = (byte*)dest.pBits + y * dest.Pitch;
				int bit = y * Constants.Width;
				for(int x = 0; x < width; x++, s += bpp, d += bpp, bit++)
				{
					// With 2-byte pixels only the low 16 bits are read, and the key color is
					// compared in that format.
					uint pixel = bpp == 4 ? *(uint*)s : *(ushort*)s;
					if(pixel == transparent)
						continue;
					// The bit number is y * Constants.Width + x. For example, pixel (40, 0) is bit
					// 40, which is bit 8 of word 1.
					uint coverageBit = 1u << (bit & 31);
					if((_coverageMask[bit >> 5] & coverageBit) != 0)
						continue;
					_coverageMask[bit >> 5] |= coverageBit;
					count++;
					if(bpp == 4)
						*(uint*)d = pixel;
					else
						*(ushort*)d = (ushort)pixel;
				}
			}
			_coverageMask[_coverageMask.Length - 1] = count;
			_coveredBits = count;
		}

		/// <summary>
		/// Every mode except Custom uses its enum name. A custom mode key also carries the custom
		/// map name, so each custom chart set gets its own prioritization and table entries.
		/// </summary>
		private static string _GetChartMapSetStorageIndexAsString(AviationMap.ModeType type)
		{
			string key;
			if(type == AviationMap.ModeType.Custom) {
				string customMapName = AppState.StateStore.CustomMapName;
				if(!s_LastModeMsg3.TryGetValue(customMapName, out key)) {
					key = StringTable.Lookup(237796) + customMapName;
					s_LastModeMsg3.Add(customMapName, key);
				}
			}
			else if(!s_GetMapModeFile3.TryGetValue(type, out key)) {
				key = type.ToString();
				s_GetMapModeFile3.Add(type, key);
			}
			return key;
		}

		/// <summary>
		/// Fills chartsInScope and chartTypesInScope with the charts on screen, in drawing
		/// priority, and returns the top chart. It first calls _RegulateZoom, which sets
		/// CurrentMode and builds m_PrioritizedChartsInScope for this zoom.
		/// </summary>
		public ChartInfoM DetermineChartsInScope(List<ChartInfoM> chartsInScope, List<int> chartTypesInScope, int zoomLevelEquiv, int mapScale, MapProjection projection)
		{
			_RegulateZoom(zoomLevelEquiv, mapScale);

			// A pinned chart of another type than the current mode is kept only while it was in
			// the last scope. With no forced mode, it is also dropped when its type is not the
			// natural mode.
			if(ForcedTopMostChart != null && ForcedTopMostChart.TypeValue != CurrentMode) {
				if(!ChartsInScope.Contains(ForcedTopMostChart))
					ForcedTopMostChart = null;
			}
			if(ForcedTopMostChart != null && ForcedMode < 0 && ForcedTopMostChart.TypeValue != NaturalMode)
				ForcedTopMostChart = null;

			ChartInfoM topMost = ForcedTopMostChart;
			if(topMost == null)
				topMost = TopMostChart;
			// An unpinned top chart from an earlier render is kept only if its type matches the
			// current mode.
			if(topMost != null && topMost.TypeValue != CurrentMode && topMost != ForcedTopMostChart)
				topMost = null;

			if(topMost != null) {
				// Adding the top chart first puts it at the head of the scope list. A top chart
				// that is off screen is unpinned and dropped.
				if(!_ProjectToScreenCoverage(projection, topMost, chartsInScope, chartTypesInScope)) {
					ForcedTopMostChart = null;
					topMost = null;
				}
				else if(ForcedTopMostChart == null && topMost.TypeValue == 0) {
					if(!topMost.ImageGeoRectangle.ContainsCoord(projection.ScreenArea.GetCenter()))
						topMost = null;
				}
			}

			// Groups are visited in priority order. Within a group, charts of that type drawn last
			// time come first, so the draw order stays stable between renders, then come the
			// group's other charts. Duplicates and off-screen charts are rejected by
			// _ProjectToScreenCoverage.
			foreach(List<ChartInfoM> chartsForChartType in m_PrioritizedChartsInScope)
			{
				if(chartsForChartType.Count == 0)
					continue;
				int chartType = chartsForChartType[0].TypeValue; // these charts, all of same type
				foreach(ChartInfoM rendered in ChartsRendered)
				{
					if(rendered != topMost && rendered.TypeValue == chartType && rendered.MapMode == _lastModeType)
						_ProjectToScreenCoverage(projection, rendered, chartsInScope, chartTypesInScope);
				}
				foreach(ChartInfoM another in chartsForChartType)
				{
					if(another != topMost)
						_ProjectToScreenCoverage(projection, another, chartsInScope, chartTypesInScope);
				}
			}

			// Without a top chart, the first chart enclosing the view, or else the one covering
			// most of it, is taken from the current mode. Failing that, each higher mode up to
			// _maxMode is tried, and then any type.
			if(topMost == null)
			{
				topMost = _GetMapScope(chartsInScope, CurrentMode, false);
				int mode = CurrentMode + 1;
				while(topMost == null && mode <= _maxMode)
				{
					topMost = _GetMapScope(chartsInScope, mode, false);
					++mode;
				}
				if(topMost == null)
					topMost = _GetMapScope(chartsInScope, -1, false);
			}

			// A one-shot request. In custom mode with nothing in view, it centers the map on the
			// first chart of the first priority group. The zoom factor keeps the chart's height
			// within 0.7 to 1.4 times the view height. For example, a chart 0.35° tall in a 1°
			// view gives ratio 0.35 and factor 0.5.
			if(CenterMapOnNextRender)
			{
				CenterMapOnNextRender = false;
				if(topMost == null && chartsInScope.Count == 0 && _lastModeType == AviationMap.ModeType.Custom && m_PrioritizedChartsInScope.Count > 0)
				{
					List<ChartInfoM> firstGroup = m_PrioritizedChartsInScope[0];
					if(firstGroup.Count > 0)
					{
						ChartInfoM bestchart = firstGroup[0];
						double zoomFactor = 1d;
						Coordinate1 height = bestchart.ImageGeoRectangle.GetHeight();
						double chartHeight = height.Degrees;
						height = AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr.GetHeight();
						double ratio = chartHeight / height.Degrees;
						if(ratio < 0.7)
							zoomFactor = ratio / 0.7;
						else if(ratio > 1.4)
							zoomFactor = ratio / 1.4;
						AviationMap.Instance.TrackingAirplane = false;
						AviationMap.Instance.SetModifiedCenterLocation(bestchart.CenterLatLon, zoomFactor);
					}
				}
			}

			// When the second chart does not enclose the view, the first later chart of the same
			// type that does is swapped into second place. The chart drawn right after the top one
			// then fills as much as possible.
			if(chartsInScope.Count >= 3)
			{
				int topType = chartsInScope[1].TypeValue;
				if(!chartsInScope[1].ImageGeoRectangle.Encloses(tileBounds))
				{
					for(int nth = 2; nth < chartsInScope.Count; ++nth)
					{
						if(chartsInScope[nth].TypeValue == topType && chartsInScope[nth].ImageGeoRectangle.Encloses(tileBounds))
						{
							ChartInfoM enclosing = chartsInScope[nth];
							chartsInScope[nth] = chartsInScope[1];
							chartsInScope[1] = enclosing;
							break;
						}
					}
				}
			}
			return topMost;
		}

		/// <summary>
		/// Reuses the last render's charts when the view barely moved: the old center lies within 5
		/// pixels of screen center and rotation changed by at most 2°. For example, a 3-pixel shift
		/// with a 1° turn counts as stable. Each chart is redrawn in its previous order, and
		/// PerceivedMapVariance counts the charts drawn. The method returns true only if at least
		/// one chart was drawn.
		/// </summary>
		private bool _UpdateScopePrioritization(Map map, ref int PerceivedMapVariance)
		{
			int centerX = Constants.Width >> 1;
			int centerY = Constants.Height >> 1;
			bool isStable = map.MapInfo.CenterLocation == _lastRenderedCenter && map.MapInfo.Rotation == _lastRenderedRotation;
			if(!isStable)
			{
				int x, y;
				map.Projection.CoordToScreenXY(_lastRenderedCenter, out x, out y);
				int deltaX = Math.Abs(x - centerX);
				int deltaY = Math.Abs(y - centerY);
				Angle deltaRotation = map.MapInfo.Rotation - _lastRenderedRotation;
				if(deltaX < 5 && deltaY < 5 && Math.Abs(deltaRotation.Degrees) <= 2)
					isStable = true;
			}
			if(!isStable)
				return false;

			foreach(ChartInfoM chart in ChartsRendered)
			{
				if(_ProjectToScreenCoverage(map.Projection, chart, m_ChartsOnScreen, m_ChartTypesOnScreen))
				{
					if(_FindDelimitingWindossClippedDisplayAreaHorizAndVert(map, chart))
						PerceivedMapVariance = PerceivedMapVariance + 1;
				}
			}
			if(PerceivedMapVariance > 0)
			{
				_CheckCoverage(map);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Once a report has been made, later calls return at once. A report is made only when the
		/// uncovered pixels number between 201 and 4099, meaning the view is almost but not fully
		/// covered. It marks the map changed, sets a recheck for 10 s later, and remembers the
		/// scale.
		/// </summary>
		private void _CheckCoverage(Map map)
		{
			if(_coverageReported)
				return;
			_coverageCount = _coverageMask[_coverageMask.Length - 1];
			uint uncovered = _coverageTotalBits - _coverageCount;
			if(uncovered <= 200u || uncovered >= 4100u)
				return;
			_coverageReported = true;
			AviationMap.Instance.SetMapChanged(StringTable.Lookup(237804));
			_coverageRecheckTime = Time.ApplicationTime + Time.FromMilliseconds(10000L);
			_coverageScale = map.MapInfo.Scale;
		}

		/// <summary>
		/// Draws one chart through the coverage mask if it can still add anything. It returns true
		/// only when tiles were drawn. It also records the chart's zoom level and scaling error and
		/// may schedule a scale snap for the top chart.
		/// </summary>
		private bool _FindDelimitingWindossClippedDisplayAreaHorizAndVert(Map map, ChartInfoM chart)
		{
			_coverageCount = _coverageMask[_coverageMask.Length - 1];
			// Coverage counts as enough when the mask is full. Below that, a chart of a lower type
			// than the current mode is skipped above the alternate 67% mark, and a chart of
			// another type at 99%. With 384,000 bits and 300,000 covered, a chart of the current
			// mode is still drawn, while one of a lower type is skipped.
			if(_coverageCount >= _coverageThreshold67)
			{
				bool nearlyFull = _coverageCount >= _coverageThreshold99;
				_coverageSufficient = _coverageCount >= _coverageTotalBits;
				if(!_coverageSufficient)
				{
					_coverageSufficient = chart.TypeValue < CurrentMode && _coveredBits > _coverageThresholdAlt67;
					if(!_coverageSufficient)
						_coverageSufficient = !(chart.TypeValue == CurrentMode) & nearlyFull;
				}
				if(_coverageSufficient)
					return false;
			}

			// A chart of a lower type than the first drawn chart is skipped when a drawn chart of
			// higher type contains both its corners.
			if(m_ChartsDrawn.Count > 0 && chart.TypeValue < m_ChartsDrawn[0].TypeValue)
			{
				foreach(ChartInfoM drawn in m_ChartsDrawn)
				{
					if(chart.TypeValue < drawn.TypeValue
						&& drawn.ImageGeoRectangle.ContainsCoord(chart.TopLeftLatLon)
						&& drawn.ImageGeoRectangle.ContainsCoord(chart.BottomRightLatLon))
						return false; // already hidden below a drawn chart
				}
			}

			UtilityProjection.PreCompute(map.MapInfo.ZoomLevel, map.MapInfo.CenterLocation, Constants.Width, Constants.Height, 3272d, (double)map.MapInfo.Scale, Angle.Zero);
			// The chart zoom level whose pixel size is closest to the view's. -1 means the chart
			// has no usable level and is not drawn.
			int zoomLevel = chart.FindClosestZoomLevel(Coordinate1.FromBaseUnits((int)Math.Round(UtilityProjection.PixelSizeLg_BU)));
			if(zoomLevel == -1)
				return false;
			// pixelScale is the chart pixel's ground size over the screen pixel's. At 1.2, each
			// chart pixel is drawn 1.2 screen pixels wide. relativeSize is one pixel as a fraction
			// of the chart width: a 10,000-pixel chart at scale 1 gives 0.0001.
			double pixelScale = chart.ZoomLevelPixelSizesLgBU[zoomLevel] / UtilityProjection.PixelSizeLg_BU;
			double relativeSize = 1d / (pixelScale * chart.ImageWidth);
			chart.LastZoomLevel = zoomLevel;

			if(_DrawChartAtScale(map, chart, zoomLevel, pixelScale))
			{
				m_ChartsDrawn.Add(chart);
				if(TopMostChart == null)
					TopMostChart = chart;
				double error = Math.Abs(pixelScale - 1d);
				chart.LastScalingError = error;
				// Only the top chart is snapped, and not while panning. The error must exceed 0.7
				// times relativeSize and stay under the limit: 0.412 above scale 700000, otherwise
				// 0.3.
				if(chart == TopMostChart && !DisableSnap && !map.isPanningMap)
				{
					double threshold = 0.7 * relativeSize;
					if(error > threshold && !map.AbortRendering)
					{
						AviationMap aviationMap = AviationMap.Instance;
						double snapLimit = map.MapInfo.Scale > 700000 ? 0.412 : 0.3;
						if(error < snapLimit && aviationMap.Scale < AviationMap.MaximumScale)
						{
							int targetScale = map.MapInfo.Scale;
							ChartInfoM snapChart = TopMostChart;
							// Runs 300 ms later. It does nothing if the scale or the top chart
							// changed, or if quick draw or a mouse press is active. Otherwise it
							// zooms only when the snapped scale differs from the current one by
							// more than the threshold.
							Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(300L), () =>
							{
								if(aviationMap.Scale != targetScale)
									return;
								if(snapChart != TopMostChart)
									return;
								if(aviationMap.QuickDrawMode || aviationMap.MouseIsDown)
									return;
								int snappedScale = SnapScaleToBestZoomLevel(zoomLevel, chart, UtilityProjection, aviationMap.Scale);
								if(Math.Abs((double)snappedScale / (double)aviationMap.Scale - 1d) > threshold)
									_A_AttemptZoom(snappedScale);
							});
						}
					}
				}
				return true;
			}
			// A top chart that draws nothing gives up the top slot, with a rate-limited warning.
			if(chart == TopMostChart)
			{
				Log.WarnLimited(40, StringTable.Lookup(237822), TopMostChart);
				TopMostChart = null;
			}
			return false;
		}

		/// <summary>
		/// Finds the map scale at which the chart's level pixel size matches the view's within half
		/// a chart pixel. The answer is cached in ZoomLevelMapScales when no value was cached yet.
		/// It re-precomputes prj, so prj is left at the last scale it tried, and that scale is
		/// returned.
		/// </summary>
		public int SnapScaleToBestZoomLevel(int bestZoomLevel, ChartInfoM chart, MapProjection prj, int nextScale) {
			if(bestZoomLevel == -1)
				return prj.MapScale;

			if(prj.MapScale != nextScale)
				prj.PreCompute((double)nextScale);
			double lambda = chart.ZoomLevelPixelSizesLgBU[bestZoomLevel] / prj.PixelSizeLg_BU;
			double relativeSize = 1d / (lambda * chart.ImageWidth);
			chart.LastZoomLevel = bestZoomLevel;
			double error = Math.Abs(lambda - 1d);
			bool isCached = chart.ZoomLevelMapScales[bestZoomLevel] != 0;
			double tolerance = 0.5 * relativeSize; // hysteresis
			if(error > tolerance)
			{
				int lastMapScale = prj.MapScale;
				double rememberedScale = chart.ZoomLevelMapScales[bestZoomLevel];
				if(rememberedScale <= 0d)
					rememberedScale = lastMapScale * lambda;

				bool search = true;
				// At the last zoom level, with a cached scale below the requested one, the
				// requested scale is kept without searching.
				if(isCached && nextScale > rememberedScale && bestZoomLevel >= chart.ZoomLevelMapScales.Length - 1)
				{
					rememberedScale = nextScale;
					search = false;
				}
				if(search)
				{
					int step = 0;
					int tries = 0;
					while(true)
					{
						prj.PreCompute(rememberedScale);
						lambda = chart.ZoomLevelPixelSizesLgBU[bestZoomLevel] / prj.PixelSizeLg_BU;
						error = Math.Abs(lambda - 1d);
						if(++tries > 12)
							break;
						if(error <= tolerance)
							break;
						// A weighted step between the current guess s and s times lambda. At step
						// 0 it is (2s + 5sλ)/7, so λ 1.1 and s 100000 give about 107143. The
						// weight on sλ shrinks each step. The search stops within tolerance or
						// after 12 tries.
						rememberedScale = ((2 + step) * rememberedScale + 5d * rememberedScale * lambda) / (step + 7);
						step++;
					}
				}
				int maxScaleForBestChart = (int)Math.Round(rememberedScale);
				if(maxScaleForBestChart > AviationMap.MaximumScale)
					maxScaleForBestChart = AviationMap.MaximumScale;
				if(!isCached)
					chart.ZoomLevelMapScales[bestZoomLevel] = maxScaleForBestChart;
			}
			chart.LastScalingError = error;
			return prj.MapScale;
		}

		/// <summary>
		/// Records the target scale, its zoom level and the current mode as sticky, so
		/// _RegulateZoom keeps this mode after the snap. The zoom level is found for the scale
		/// times cos(latitude): at 60° and scale 200000, it is looked up for 100000. The render in
		/// progress is aborted before the new scale is set.
		/// </summary>
		void _A_AttemptZoom(int a) {
			if(AviationMap.Instance.Scale == a)
				return;
			AviationMap map = AviationMap.Instance;
			Coordinate mapCenter = map.CenterLocation;
			int cosLat = (int)(mapCenter.Latitude.CosOf() * a);
			int zoomLevel = map.DetermineZoomLevelForScale(cosLat);
			MakeMapModeSticky(zoomLevel, a, CurrentMode);
			map.AbortInProgressRender(StringTable.Lookup(238368));
			AviationMap.Instance.SetScale(a); // user meant to change the map scale, so do this..
		}

		/// <summary>
		/// Works out which tile columns and rows of a level can fall on screen. The screen corners
		/// are turned back by the map rotation and bounded, and the chart origin is moved into that
		/// box's frame. LL starts up to one tile early and UR is clamped to the level's last tile.
		/// With origin.X -600, LL.X is 1. With maxWidth 1000, the last tile index is 3.
		/// </summary>
		private void _FindScreenBoundsFromMapProjection(Map map, Point centerOnScreen, double scale, int maxWidth, int maxHeight, out Point LL, out Point UR)
		{
			double invScale = 1d / scale;
			MapProjection.Mercator2 projection = map.Projection as MapProjection.Mercator2;
			Point origin = _RotateToScreen(projection, centerOnScreen.X, centerOnScreen.Y);
			int width = map.ImageManager.Size.Width;
			int height = map.ImageManager.Size.Height;
			Point topLeft = new Point();
			Point topRight = _RotateToScreen(projection, width, 0);
			Point bottomLeft = _RotateToScreen(projection, 0, height);
			Point bottomRight = _RotateToScreen(projection, width, height);
			Rectangle bounds = FindEnclosingRectangle(topLeft, topRight, bottomLeft, bottomRight);
			origin.X = origin.X - bounds.X;
			origin.Y -= bounds.Y;
			bounds.X = 0;
			bounds.Y = 0;
			LL = new Point();
			LL.X = Math.Max(0, -1 - (int)(origin.X * invScale));
			LL.Y = Math.Max(0, -1 - (int)(origin.Y * invScale));
			Point start = new Point();
			start.X = (int)(LL.X * scale + origin.X);
			start.Y = (int)(LL.Y * scale + origin.Y);
			UR = new Point();
			int maxTileX = (int)Math.Ceiling(maxWidth * c_InvTileSize) - 1;
			int maxTileY = (int)Math.Ceiling(maxHeight * c_InvTileSize) - 1;
			UR.X = Math.Min(maxTileX, 1 + (int)((bounds.Width - start.X) * invScale + LL.X));
			UR.Y = Math.Min(maxTileY, 1 + (int)((bounds.Height - start.Y) * invScale + LL.Y));
		}

		/// <summary>
		/// Scales within 0.0005 of 1 are drawn as exactly 1. Each chart drawn increments
		/// _basebmpscale.
		/// </summary>
		private bool _DrawChartAtScale(Map map, ChartInfoM chart, int zoomLevel, double pixelScale)
		{
			if(Math.Abs(pixelScale - 1d) < 0.0005)
				pixelScale = 1d;
			chart.LastPixelScale = pixelScale;
			bool drawn = _DrawChart(map, chart, zoomLevel, pixelScale);
			if(drawn)
				_basebmpscale++;
			return drawn;
		}

		/// <summary>
		/// The pixel pointer, size and pitch of the base image are read through LockBits. They are
		/// rebuilt only when the map hands over a different base image object.
		/// </summary>
		private Bitmaps.Bitbank _GetBaseBitbank(Map map)
		{
			if(_bmp == null || _bmp != map.ImageManager.BaseImage)
			{
				_bmp = map.ImageManager.BaseImage;
				BitmapData data = _bmp.LockBits(new Rectangle(0, 0, _bmp.Width, _bmp.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
				_basebbmp = default(Bitmaps.Bitbank);
				_basebbmp.pBits = data.Scan0;
				_basebbmp.Width = data.Width;
				_basebbmp.Height = data.Height;
				_basebbmp.Pitch = data.Stride;
				_basebbmp.BitsPerPixel = Bitmaps.PixelFormatBitSize;
				_bmp.UnlockBits(data);
			}
			return _basebbmp;
		}

		public Rectangle FindEnclosingRectangle(Point p1, Point p2, Point p3, Point p4)
		{
			int minX = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
			int minY = Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
			int maxX = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
			int maxY = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));
			return new Rectangle(minX, minY, maxX - minX, maxY - minY);
		}

		/// <summary>
		/// Rotates by the projection's negative rotation coefficients, taking screen pixels into
		/// the unrotated frame.
		/// </summary>
		private Point _RotateToScreen(MapProjection.Mercator2 projection, int x, int y)
		{
			double rotatedX = x * projection.CosNegRotate - y * projection.SinNegRotate;
			double rotatedY = x * projection.SinNegRotate + y * projection.CosNegRotate;
			return new Point((int)Math.Round(rotatedX), (int)Math.Round(rotatedY));
		}

		/// <summary>
		/// Every mode type other than the two IFR types, custom included, uses the third legend
		/// file.
		/// </summary>
		private string _GetLegendFileName()
		{
			AviationMap.ModeType type = _lastModeType;
			if(type == AviationMap.ModeType.LowIFR)
				return StringTable.Lookup(238449);
			if(type == AviationMap.ModeType.HighIFR)
				return StringTable.Lookup(238463);
			return StringTable.Lookup(238414);
		}

		/// <summary>
		/// A copy of the LegendFiles in use at last call to GetLegendsInScope()
		/// </summary>
		public CondoFile.TextFileIndex GetLegendsInScope(bool logit)
		{
			List<ChartInfoM> visible;
			CondoFile.TextFileIndex tfi = null;
			AviationMap.ModeType type = AviationMap.Instance.MapModeType;
			// The file name is taken from _lastModeType when the index for a mode type is first
			// created, and is kept from then on.
			if (!legendIndexCache.TryGetValue(type, out tfi))
			{
				string dir = Constants.DataDir + StringTable.Lookup(54559);
				string legendFile = _GetLegendFileName();
				tfi = new CondoFile.TextFileIndex();
				legendIndexCache.Add(type, tfi);
				tfi.Initialize(dir, legendFile);
			}
			// The in-scope list and selection are cleared on every call, so the returned index
			// reflects only the current ChartsRendered.
			List<CondoFile.TextFileIndex.MapLegend> mapLegends = tfi.LegendsCurrentlyInScope;
			mapLegends.Clear();
			tfi.LegendCurrentlySelected = null;
			tfi.SharedLegend = null;
			visible = new List<ChartInfoM>(ChartsRendered);
			if (visible.Count == 0 && TopMostChart != null)
			{
				// use TopMostChart if no chart is visible
				Log.Warn(StringTable.Lookup(238425), TopMostChart);
				visible.Add(TopMostChart);
			}
			foreach (ChartInfoM chart in visible)
			{
				List<string> baseNames = ChartInfoM.GetLegendBaseNamesFromChartFilename(chart.ComboFilename);
				foreach (string name in baseNames)
				{
					if (logit)
						Log.Info(StringTable.Lookup(238563), tfi.LegendIndex.Count, name);
					foreach (KeyValuePair<string, CondoFile.TextFileIndex.MapLegend> kvp in tfi.LegendIndex)
					{
						if (name == kvp.Key)
						{
							// A matching key of 8 characters or fewer that lacks the looked-up
							// substring is stored as the shared legend rather than listed.
							if (kvp.Key.Length <= 8 && !kvp.Key.Contains(StringTable.Lookup(54255)))
							{
								tfi.SharedLegend = kvp.Value;
								continue;
							}
							mapLegends.Add(kvp.Value);
						}
					}
				}
			}
			// When charts are rendered but no legend matched, the method calls itself once with
			// logging on. That call passes true, so it does not repeat.
			if (!logit)
			{
				if (ChartsRendered.Count > 0 && CurrentMode <= _maxMode
					&& tfi.LegendsCurrentlyInScope.Count == 0 && tfi.SharedLegend == null)
				{
					GetLegendsInScope(true);
				}
			}
			return tfi;
		}

		/// <summary>
		/// Resets the top chart and points the per-mode names, zoom tables, prioritization entries
		/// and chart table at the map's current mode type. Tables are built on first use of each
		/// key. Exceptions are logged, not rethrown.
		/// </summary>
		private void _FindTopMostChartSectionalFromMap() {
			try {
				if(TopMostChart != null)
					TopMostChart = null;

				AviationMap.ModeType newModeType = AviationMap.Instance.MapModeType;
				// Mode types ordered before VFR fall back to the last selected type, or to VFR the
				// first time.
				if(newModeType < AviationMap.ModeType.VFR)
				{
					if(!_lastSelectedModeType.HasValue)
						newModeType = AviationMap.ModeType.VFR; // a safety
					else
						newModeType = _lastSelectedModeType.Value;
				}
				_lastSelectedModeType = newModeType;

				_lastModeType = AviationMap.Instance.MapModeType;
				_lastModeTableKey = _GetChartMapSetStorageIndexAsString(_lastModeType);
				s_MapScopePrioritizationTable.TryGetValue(_lastModeTableKey, out _modeTileEntries);
				_modeChangeTime = Time.Zero;
				_coverageRecheckTime = Time.Zero;

				if(newModeType == AviationMap.ModeType.VFR)
				{
					_maxMode = 2; // TAC, Sectional, WAC are index 0,1,2
					_typeName = _typeNameVFR;
					_zoomClearanceVFR = _prefZoomVFR;
					_zoomMinVFRList = _begZoomVFR;
					_zoomMaxVFRList = _endZoomVFR;
				}
				else if(newModeType == AviationMap.ModeType.LowIFR)
				{ // low Enroute
					_maxMode = 1;
					_typeName = _typeNameLowIFR;
					_zoomClearanceVFR = _prefZoomIFRlow;
					_zoomMinVFRList = _begZoomIFRlow;
					_zoomMaxVFRList = _endZoomIFRlow;
				}
				else if(newModeType == AviationMap.ModeType.HighIFR)
				{ // high Enroute
					_maxMode = 1;
					_typeName = _typeNameHighIFR;
					_zoomClearanceVFR = _prefZoomIFRhigh;
					_zoomMinVFRList = _begZoomIFRhigh;
					_zoomMaxVFRList = _endZoomIFRhigh;
				}
				else
				{
					// user-added maps for Custom MapMode type
					_maxMode = 0;
					_typeName = _typeNameCustom;
					_zoomClearanceVFR = _prefZoomCustom;
					_zoomMinVFRList = _begZoomCustom;
					_zoomMaxVFRList = _endZoomCustom;
				}
				// Until _RegulateZoom runs, the natural mode is the composite index, _maxMode + 1.
				NaturalMode = _maxMode + 1;
				if(_coverageMask == null)
				{
					// Rounded up to whole 32-bit words, plus one count word. An 800x480 screen
					// gives 384000 bits, 12000 words plus 1, and a 67% mark of 257280.
					_coverageMask = new uint[1 + ((Constants.Height * Constants.Width + 31) >> 5)];
					_coverageTotalBits = (uint)((_coverageMask.Length - 1) * 32);
					_coverageThreshold35 = (uint)(_coverageTotalBits * 0.35);
					_coverageThresholdAlt67 = (uint)(_coverageTotalBits * 0.67);
					_coverageThreshold67 = (uint)(_coverageTotalBits * 0.67);
					_coverageThreshold99 = (uint)(_coverageTotalBits * 0.99);
				}
				string lastMode = newModeType.ToString();
				// Custom charts are keyed by map name as well, and the working lists are emptied
				// so charts of another custom set do not carry over.
				if(newModeType == AviationMap.ModeType.Custom)
				{
					lastMode = lastMode + StringTable.Lookup(46263) + AppState.StateStore.CustomMapName;
					m_ChartsDrawn.Clear();
					m_ChartsOnScreen.Clear();
					m_ChartTypesOnScreen.Clear();
					ChartsInScope.Clear();
					ChartsRendered.Clear();
				}
				// A table stays in ChartsTableRegistry until OnMapDataUpdated clears the registry.
				if(!ChartsTableRegistry.TryGetValue(lastMode, out ChartsTable)) {
					_zoomChangeWhileRendering = 0;
					if(newModeType == AviationMap.ModeType.VFR) {
						// Built in type order TAC, Sectional, WAC, Composite, so each list's index
						// equals its VfrChartType value and mode number.
						ChartsTable = new List<ChartInfoM>[] { _GetChartCondos(VfrChartType.TAC, _RootDir + StringTable.Lookup(89421), "", false, newModeType),
														   _GetChartCondos(VfrChartType.Sectional, _RootDir + StringTable.Lookup(89455), "", false, newModeType),
														   _GetChartCondos(VfrChartType.WAC, _RootDir + StringTable.Lookup(89428), "", false, newModeType),
														   _GetChartCondos(VfrChartType.Composite, Constants.StaticDataDir + StringTable.Lookup(238538), StringTable.Lookup(238552), true, newModeType) };
						if(_zoomChangeWhileRendering == 0) {
							AppState.MapEventRouter.ReportNoChartsLoaded(StringTable.Lookup(41389));
						}
					}
					else if(newModeType == AviationMap.ModeType.LowIFR) {
						ChartsTable = new List<ChartInfoM>[] { _GetChartCondos(IfrChartType.Inset, _RootDir + StringTable.Lookup(89493), StringTable.Lookup(178543), false, newModeType),
														   _GetChartCondos(IfrChartType.Enroute, _RootDir + StringTable.Lookup(89493), StringTable.Lookup(238112), false, newModeType),
														   _GetChartCondos(IfrChartType.Composite, Constants.StaticDataDir + StringTable.Lookup(238538), StringTable.Lookup(238120), true, newModeType) };
						if(_zoomChangeWhileRendering == 0) {
							AppState.MapEventRouter.ReportNoChartsLoaded(StringTable.Lookup(238131));
						}
					}
					else if(newModeType == AviationMap.ModeType.HighIFR) {
						ChartsTable = new List<ChartInfoM>[] { _GetChartCondos(IfrChartType.Inset, _RootDir + StringTable.Lookup(89408), StringTable.Lookup(178619), false, newModeType),
														   _GetChartCondos(IfrChartType.Enroute, _RootDir + StringTable.Lookup(89408), StringTable.Lookup(238083), false, newModeType),
														   _GetChartCondos(IfrChartType.Composite, Constants.StaticDataDir + StringTable.Lookup(238538), StringTable.Lookup(238092), true, newModeType) };
					}
					else {
						// user added maps for Custom MapModeType
						string customMapDirName = _RootDir + StringTable.Lookup(101372) + AppState.StateStore.CustomMapName;
						try {
							// When the custom directory is missing, the alternate directory is
							// used. _GetChartCondos logs if that one is missing too.
							if(!Directory.Exists(customMapDirName)) {
								if(Constants.CustomDir2 != null) {
									customMapDirName = Constants.CustomDir2 + AppState.StateStore.CustomMapName;
									Directory.Exists(customMapDirName);
								}
							}
						}
						catch(Exception exp) { Log.Error(StringTable.Lookup(238104), customMapDirName, exp); }
						// The same directory is loaded into slots 0 to 2, so each index the mode
						// lookups use holds a list.
						ChartsTable = new List<ChartInfoM>[] { _GetChartCondos(CustomChartType.Custom, customMapDirName, "", false, newModeType),
														   _GetChartCondos(CustomChartType.Custom, customMapDirName, "", false, newModeType),
														   _GetChartCondos(CustomChartType.Custom, customMapDirName, "", false, newModeType) };
					}
					ChartsTableRegistry.Add(lastMode, ChartsTable);
				}
				// The tile cache is set up on the first table load.
				if(!BitmapCache.IsInitialized)
					BitmapCache.Initialize(Constants.ImagesDir + StringTable.Lookup(238152));
			}
			catch(Exception exp)
			{
				Log.Info(StringTable.Lookup(238164), exp);
			}
		}

		private static void _LoadPrioritizationTables()
		{
			s_MapScopePrioritizationTable.Clear();
			_LoadPrioritizationTable(AviationMap.ModeType.VFR);
			_LoadPrioritizationTable(AviationMap.ModeType.LowIFR);
			_LoadPrioritizationTable(AviationMap.ModeType.HighIFR);
			_LoadPrioritizationTable(AviationMap.ModeType.Custom);
		}

		/// <summary>
		/// File layout: Int32 version (must be 1000), Int32 table count, then per table an Int32
		/// entry count followed by entries. Each entry has two BinaryReader strings, an Int16
		/// priority and two serialized coordinates. A missing file or a wrong version leaves this
		/// mode without a table. The streams are closed in every case.
		/// </summary>
		private static void _LoadPrioritizationTable(AviationMap.ModeType type)
		{
			string path = Constants.StaticDataDir + StringTable.Lookup(238268) + type.ToString() + StringTable.Lookup(238217);
			if(!File.Exists(path))
				return;
			FileStream stream = new FileStream(path, FileMode.Open);
			BinaryReader reader = new BinaryReader(stream);
			try {
				int version = reader.ReadInt32();
				if(version != c_PrioritizationFileVersion) {
					Log.Error(StringTable.Lookup(238231), version, c_PrioritizationFileVersion);
					return;
				}
				int tableCount = reader.ReadInt32();
				List<TileEntry>[] tables = new List<TileEntry>[tableCount];
				for(int t = 0; t < tableCount; t++) {
					int entryCount = reader.ReadInt32();
					List<TileEntry> entries = new List<TileEntry>(entryCount);
					tables[t] = entries;
					for(int e = 0; e < entryCount; e++) {
						string key = reader.ReadString();
						string name = reader.ReadString();
						short priority = reader.ReadInt16();
						Coordinate topLeft = Coordinate.FromDeserialization(reader);
						Coordinate bottomRight = Coordinate.FromDeserialization(reader);
						TileEntry entry = default(TileEntry);
						entry.Key = key;
						entry.Name = name;
						entry.Priority = priority;
						entry.Bounds = new GeoRectangle(topLeft, bottomRight);
						entries.Add(entry);
					}
				}
				s_MapScopePrioritizationTable.Add(_GetChartMapSetStorageIndexAsString(type), tables);
			}
			finally {
				reader.Close();
				stream.Close();
			}
		}

		/// <summary>
		/// Clears the chart tables and reloads the prioritization files. Tables are rebuilt the
		/// next time _FindTopMostChartSectionalFromMap runs.
		/// </summary>
		public static void OnMapDataUpdated()
		{
			if(Instance != null) {
				Instance.ChartsTableRegistry.Clear();
				_LoadPrioritizationTables();
			}
		}

		/// <summary>
		/// Loads each file in dir that matches the prefix and pattern. Files that fail to load are
		/// skipped. The mode is tagged on each chart, and non-composite charts are counted. An
		/// empty composite set schedules a prompt for the next tick.
		/// </summary>
		private List<ChartInfoM> _GetChartCondos(object chartType, string dir, string filePrefix, bool isComposite, AviationMap.ModeType mode)
		{
			List<ChartInfoM> charts = new List<ChartInfoM>();
			if(Directory.Exists(dir)) {
				string[] files = Directory.GetFiles(dir, filePrefix + StringTable.Lookup(238283));
				for(int i = 0; i < files.Length; i++) {
					ChartInfoM chart = ChartInfoM.LoadFromFile(chartType, files[i]);
					if(chart != null) {
						if(!isComposite)
							_zoomChangeWhileRendering++;
						chart.MapMode = mode;
						charts.Add(chart);
					}
				}
			}
			else {
				Log.WarnLimited(StringTable.Lookup(238289), chartType, dir);
			}
			if(isComposite && charts.Count == 0)
				Platform.Instance.ExecuteOnNextTick(_TellUserToDownloadChartsInBackground);
			return charts;
		}

		private void _TellUserToDownloadChartsInBackground()
		{
			// In flight the user only gets a message. On the ground a yes/no dialog can open the
			// download catalog.
			if(FlightPhaseManager.Instance.IsInFlight)
			{
				AppState.MapEventRouter.MessageView.AddMessage(5d, StringTable.Lookup(240945));
				return;
			}
			if(iMessageBox.ShowModal(null, StringTable.Lookup(240903) + AviationMap.Instance.Mode.ModeName + StringTable.Lookup(241000),
				StringTable.Lookup(241077), iMessageBox.Buttons.YesNo, StringTable.Lookup(56695), StringTable.Lookup(2132)) == iDialogResult.Yes)
			{
				AppServices.AppSettings.ShowDownloadCatalog();
			}
		}

		/// <summary>
		/// Yields chart types 0 to 2 only. The list at index 3 is not included.
		/// </summary>
		public IEnumerable<ChartInfoM> GetAllCharts()
		{
			for(int i = 0; i <= 2; i++)
			{
				foreach(ChartInfoM chart in ChartsTable[i])
					yield return chart;
			}
		}

		public void MakeMapModeSticky(int zoomEquiv, int mapScale, int mode)
		{
			_myZoomStickyOrigin = zoomEquiv;
			_myScaleStickyOrigin = mapScale;
			_myModeStickyOrigin = mode;
		}

		/// <summary>
		/// Derives the natural and current modes from zoomEquiv, applies any forced mode that is
		/// within its zoom range, and rebuilds the in-scope chart lists in priority order for the
		/// current mode.
		/// </summary>
		void _RegulateZoom(int zoomEquiv, int mapScale)
		{
			int naturalMode = 0;
			bool sticky = false;
			if(_myScaleStickyOrigin != 0 && mapScale == _myScaleStickyOrigin && ForcedMode < 0)
			{
				zoomEquiv = _myZoomStickyOrigin;
				naturalMode = _myModeStickyOrigin;
				sticky = true;
			}
			if(!sticky)
			{
				_myScaleStickyOrigin = 0;
				// Steps up while the zoom is past each type's preferred limit. With VFR limits
				// {13, 17, 21, 99}, zoom 15 stops at 1.
				for(; zoomEquiv > _zoomClearanceVFR[naturalMode]; naturalMode++) ;
			}
			if(naturalMode >= _zoomClearanceVFR.Length) { naturalMode--; }
			NaturalMode = naturalMode;

			// ZoomClearance is how many zoom steps remain before the next type. Zoom 15 in mode 1
			// gives 17 - 15 = 2.
			ZoomClearance = naturalMode >= 0 ? _zoomClearanceVFR[naturalMode] - zoomEquiv : 0;

			// Forced toggling ends once the natural mode differs from the one recorded when the
			// mode was forced.
			if(ForcedMode > -1 && NaturalMode != NaturalModeWhenForced) {
				IsForcedModeTogglingActive = false;
			}

			int mode = NaturalMode;
			int preferredForcedMode = ForcedMode;
			if(PreferredForcedMode > -1)
				preferredForcedMode = PreferredForcedMode;
			if(preferredForcedMode > -1)
			{
				int min = _zoomMinVFRList[preferredForcedMode];
				int max = _zoomMaxVFRList[preferredForcedMode];
				// The forced mode applies only inside its own zoom range. Outside it, ForcedMode
				// becomes -1, and PreferredForcedMode stays for a later return.
				if(zoomEquiv < min || zoomEquiv > max)
					preferredForcedMode = -1; // forced mode is out of its zoom range
				else
					mode = preferredForcedMode;
			}
			ForcedMode = preferredForcedMode;
			CurrentMode = mode;

			m_XChartsInScope.Clear();
			// Includes index _maxMode + 1, the composite slot. At VFR zoom 15, TAC (0 to 17),
			// Sectional (0 to 20) and WAC (12 to 21) are in scope, and Composite (from 20) is not.
			for(int i = 0; i <= (_maxMode + 1); i++)
			{
				if(zoomEquiv < _zoomMinVFRList[i]) continue;
				if(zoomEquiv > _zoomMaxVFRList[i]) continue;
				m_XChartsInScope.Add(ChartsTable[i]);
			}

			m_PrioritizedChartsInScope.Clear();
			if(_maxMode == 2) // VFR TAC Sectional WAC
			{
				// The current mode's charts come first. Others follow in the fixed order given for
				// that mode. For example, Sectional mode orders Sectional, WAC, Composite, TAC.
				if(CurrentMode == 0)
					_BuildScopeMinKScaleLayers(0, 1, 2, 3);
				else if(CurrentMode == 1)
					_BuildScopeMinKScaleLayers(1, 2, 3, 0);
				else if(CurrentMode == 2)
					_BuildScopeMinKScaleLayers(2, 3, 1, 0);
				else
					_BuildScopeMinKScaleLayers(3, 2, 1, 0);
			}
			else
			{
				if(CurrentMode == 0)
					_BuildScopeMinKScaleLayers(0, 1, 2);
				else if(CurrentMode == 1)
					_BuildScopeMinKScaleLayers(1, 2, 0);
				else
					_BuildScopeMinKScaleLayers(2, 1, 0);
			}

			if(_forcedToFirstMode && !m_ChartTypeInScope.Contains(0))
				_forcedToFirstMode = false;
		}

		void _BuildScopeMinKScaleLayers(params int[] priorities)
		{
			// priorities is the order of chart types based on map mode
			for(int i = 0; i < priorities.Length; i++)
			{
				// Membership is by list reference, so a type is added only if its list entered
				// m_XChartsInScope for this zoom.
				List<ChartInfoM> charts = ChartsTable[priorities[i]];
				if(m_XChartsInScope.Contains(charts))
					m_PrioritizedChartsInScope.Add(charts);
			}
		}

		/// <summary>
		/// Warns about charts listed in the prioritization table for the current mode that
		/// intersect the extended view but are neither loaded nor already warned about. Checks
		/// start after the initial delay and then run at most every 3 s while something is missing.
		/// Exceptions are logged, rate-limited.
		/// </summary>
		private void _CheckForMissingCharts(Map map)
		{
			try
			{
				if(Time.ApplicationTime < _missingChartsCheckTime)
					return;
				if(AppState.MapEventRouter.SuppressChartWarnings)
					return;

				string tableKey = _GetChartMapSetStorageIndexAsString(AviationMap.Instance.MapModeType);
				List<TileEntry>[] tables;
				s_MapScopePrioritizationTable.TryGetValue(tableKey, out tables);
				if(tables == null)
				{
					Log.WarnLimited(StringTable.Lookup(241037), AviationMap.Instance.MapModeType);
					return;
				}
				List<TileEntry> entries = tables[_currentMode];

				List<TileEntry> missing = new List<TileEntry>();
				foreach(TileEntry x in entries)
				{
					if(map.MapInfo.ExtendedGeoMbr.Intersects(x.Bounds))
						missing.Add(x);
				}
				List<ChartInfoM> loadedCharts = ChartsTable[_currentMode];
				// Walks backwards, so RemoveAt does not shift entries that are still unvisited.
				for(int index = missing.Count - 1; index >= 0; index--)
				{
					string map_name = missing[index].Key;
					// A table Key is matched against a loaded chart's NiceChartName.
					if(s_MissingItemsCheckedOrWarned.ContainsKey(map_name)) {
						missing.RemoveAt(index);
						continue;
					}
					foreach(ChartInfoM loaded in loadedCharts)
					{
						if(loaded.NiceChartName == map_name)
						{
							missing.RemoveAt(index);
							break;
						}
					}
				}
				if(missing.Count <= 0)
					return;

				_missingChartsCheckTime = Time.ApplicationTime + Time.FromSeconds(3);
				bool askUser = !FlightPhaseManager.Instance.IsInFlight;
				// In IFR mode the user is asked only when there is data access.
				if(askUser && AviationMap.Instance.IsIFRMode)
				{
					if(!SubscriptionManager.Instance.HasDataAccess)
						askUser = false;
				}
				// AppState.IsRunning marks a prompt in progress, which the prompt clears when it
				// closes. Keys are marked as warned only on this path. Otherwise a message follows
				// after 700 ms.
				if(askUser && !AppState.IsRunning)
				{
					AppState.IsRunning = true;
					foreach(TileEntry x in missing)
					{
						s_MissingItemsCheckedOrWarned.Add(x.Key, true);
					}
					Platform.Instance.ExecuteOnNextTick(_A_UserInfotainmentApp_DisplayWithMoreTimeInAppToUpdate);
				}
				else
				{
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(700L), _A_UserInfotainmentApp_TellUserNationalChartPackageNotUpdated);
				}
			}
			catch(Exception exp)
			{
				Log.ErrorLimited(StringTable.Lookup(241127), _currentMode, GetModeDisplayNameSafe(), exp);
			}
		}

		/// <summary>
		/// Returns the first chart of the candidate type that encloses the view (any type when -1).
		/// Failing that, and unless enclosingOnly, it returns the one whose overlap with the view
		/// has the largest area in base units squared, with ties keeping the earlier chart.
		/// </summary>
		private ChartInfoM _GetMapScope(List<ChartInfoM> XmapScope, int candidateMapScope, bool enclosingOnly)
		{
			foreach(ChartInfoM chart in XmapScope)
			{
				if(candidateMapScope >= 0 && chart.TypeValue != candidateMapScope)
					continue;
				if(chart.ImageGeoRectangle.Encloses(tileBounds))
					return chart;
			}
			if(enclosingOnly)
				return null;

			long largestArea = 0;
			ChartInfoM bestChart = null;
			ChartInfoM skipped = null;
			foreach(ChartInfoM chart in XmapScope)
			{
				if(candidateMapScope >= 0 && chart.TypeValue != candidateMapScope)
					continue;
				if(!chart.ImageGeoRectangle.Intersects(tileBounds))
					continue;
				GeoRectangle eMbr = GeoRectangle.FindIntersection(chart.ImageGeoRectangle, tileBounds);
				long area = (long)eMbr.GetHeight().BaseUnits * (long)eMbr.GetWidth().BaseUnits;
				if(area <= largestArea)
					continue;
				// Mode 0 counts as settled after two or more renders in mode 0 with mode 0 forced.
				bool settledOnFirstMode = LastRenderedMode == 0 && LastRenderModeCount >= 2 && ForcedMode == 0;
				if(!settledOnFirstMode)
				{
					// Unless forced or settled, a type-0 chart that misses the view center is
					// passed over when mode 0 is sought among several charts. The last one passed
					// over is removed from the caller's list.
					if(!_forcedToFirstMode && chart.TypeValue == 0 && candidateMapScope == 0 && XmapScope.Count > 1
						&& !chart.ImageGeoRectangle.ContainsCoord(tileBounds.GetCenter()))
					{
						skipped = chart;
						continue;
					}
				}
				largestArea = area;
				bestChart = chart;
			}
			if(skipped != null)
				XmapScope.Remove(skipped);
			return bestChart;
		}

		/// <summary>
		/// Adds the chart to scopeRange only if it intersects the screen area and is not already
		/// listed. Custom maps also reject a chart with the same center, bottom-right corner and
		/// name. The chart's type is recorded once if it is a real mode. Returns true only when the
		/// chart was added.
		/// </summary>
		private bool _ProjectToScreenCoverage(MapProjection projection, ChartInfoM chart, List<ChartInfoM> scopeRange, List<int> typeRange)
		{
			if(!projection.ScreenArea.Intersects(chart.ImageGeoRectangle))
				return false;

			if(scopeRange.Contains(chart))
				return false;

			if(_lastModeType == AviationMap.ModeType.Custom)
			{
				foreach(ChartInfoM seen in scopeRange)
				{
					if(seen.CenterLatLon == chart.CenterLatLon && seen.BottomRightLatLon == chart.BottomRightLatLon && seen.DisplayName == chart.DisplayName)
					{
						Log.WarnLimited(StringTable.Lookup(241112), chart);
						return false;
					}
				}
			}
			scopeRange.Add(chart);

			if(typeRange != null)
			{
				if(chart.TypeValue <= _maxMode && !typeRange.Contains(chart.TypeValue))
					typeRange.Add(chart.TypeValue);
			}

			return true;
		}

		private void _ResetModeChangeTime()
		{
			_modeChangeTime = Time.Zero;
		}

		private void _A_UserInfotainmentApp_DisplayWithMoreTimeInAppToUpdate()
		{
			try
			{
				if(iMessageBox.ShowModal(null, StringTable.Lookup(240703) + GetModeDisplayNameSafe() + StringTable.Lookup(240745),
					StringTable.Lookup(240784), iMessageBox.Buttons.YesNo, StringTable.Lookup(56695), StringTable.Lookup(56644)) == iDialogResult.Yes)
				{
					AppServices.AppSettings.ShowDownloadCatalog();
				}
			}
			finally { AppState.IsRunning = false; }
		}

		private void _A_UserInfotainmentApp_TellUserNationalChartPackageNotUpdated()
		{
			AppState.MapEventRouter.MessageView.AddMessage(3d, StringTable.Lookup(240871) + GetModeDisplayNameSafe());
		}

		public static class ImageProcessing
		{
			public static string TileMaskFolder = Constants.SDCard + StringTable.Lookup(240833);

			public static byte[] LoadCompressedBitMask(CondoFile.BinFileIndex cf, string filename, BitmapCache.TileData td, out int dataLength)
			{
				return _LoadCompressedBitMask(_GetMaskFilePath(cf, filename), td, out dataLength);
			}

			private static string _GetMaskFilePath(CondoFile.BinFileIndex cf, string filename)
			{
				// Masks live in one folder per condo file under TileMaskFolder, created if needed.
				string folder = TileMaskFolder + cf.CondoFilename.Filename + StringTable.Lookup(61571);
				Utilities.Paths.EnsureDirectoryExists(folder);
				return folder + filename + StringTable.Lookup(240890);
			}

			/// <summary>
			/// Reads an Int32 length, then that many bytes into the shared decode buffer, grown to
			/// at least 20000 bytes. The array returned is that shared buffer. It can be longer
			/// than the data, so callers must use dataLength. A missing file gives null and 0.
			/// </summary>
			public static byte[] _LoadCompressedBitMask(string filepath, BitmapCache.TileData td, out int dataLength)
			{
				if(!File.Exists(filepath))
				{
					dataLength = 0;
					return null;
				}
				FileStream stream = new FileStream(filepath, FileMode.Open);
				BinaryReader reader = new BinaryReader(stream);
				dataLength = reader.ReadInt32();
				if(CondoFile.BinFileIndex.DecodeBuffer == null || CondoFile.BinFileIndex.DecodeBuffer.Length < dataLength)
					CondoFile.BinFileIndex.DecodeBuffer = new byte[Math.Max(20000, dataLength)];
				reader.Read(CondoFile.BinFileIndex.DecodeBuffer, 0, dataLength);
				stream.Close();
				return CondoFile.BinFileIndex.DecodeBuffer;
			}
		}

		/// <summary>
		/// Keeps decoded tiles in fixed memory blocks. Keys combine the darken factor, the condo
		/// path and the tile name, so day and night versions are separate entries. Every access to
		/// the dictionaries goes through LockObject.
		/// </summary>
		public class BitmapCache
		{
			private const int TileBitmapSize = 258;
			private const uint c_TransparentColor = 0xFFFF00FF;

			public static int MAX_CACHED_BITMAPS = 80;
			public static int MAX_LOADING_QUEUE = 15;
			public static Bitmaps.Bitbank LoadingBBbitmap;
			public static DateTime LoaderThreadSeemsLockedNow = DateTime.MaxValue;
			private static LinkedList<BitmapCacheItem> s_LoadingQueue = new LinkedList<BitmapCacheItem>();
			private static Dictionary<string, BitmapCacheItem> s_Cache = new Dictionary<string, BitmapCacheItem>(MAX_CACHED_BITMAPS);
			public static Platform.MemoryManager _memoryManager;
			private static Dictionary<string, CondoFile.BinFileIndex> s_CondoFiles = new Dictionary<string, CondoFile.BinFileIndex>();
			private static bool s_LoaderRunning = false;
			public static bool IsInitialized;
			public static object LockObject = new object();

			public static event NewBitmapsLoadedEventHandler NewBitmapsLoaded;

			public delegate void NewBitmapsLoadedEventHandler(int bitmapCount);

			public static void Initialize(string loadingBitmapFilename)
			{
				Lock.Execute(LockObject, StringTable.Lookup(240844), () =>
				{
					// One block holds a 258x258 image plus a mask of 17 words per row. With 4-byte
					// pixels that is 266256 + 17544 = 283800 bytes. The allocator gets one block
					// more than MAX_CACHED_BITMAPS.
					uint blockSize = (uint)(Bitmaps.PixelFormatByteSize * TileBitmapSize * TileBitmapSize);
					uint maskWordsPerRow = 17u;
					uint maskSize = (uint)TileBitmapSize * (maskWordsPerRow * 4u);
					blockSize += maskSize;
					_memoryManager = new Platform.MemoryManager(blockSize, MAX_CACHED_BITMAPS + 1);
					LoadingBBbitmap = new Bitmaps.Bitbank(StringTable.Lookup(241499), 1, 1);
					IsInitialized = true;
				});
			}

			/// <summary>
			/// When more than MAX_LOADING_QUEUE items are queued, the oldest queued one is evicted.
			/// Otherwise nothing is evicted until the cache holds MAX_CACHED_BITMAPS items, after
			/// which the least recently used item is. The caller takes over the returned item's
			/// memory block.
			/// </summary>
			private static BitmapCacheItem _TakeSlotToReuse()
			{
				if(s_LoadingQueue.Count > MAX_LOADING_QUEUE)
					return _RemoveItem(s_LoadingQueue.First.Value);
				if(s_Cache.Count < MAX_CACHED_BITMAPS)
					return null;

				long oldest = long.MaxValue;
				BitmapCacheItem oldestItem = null;
				foreach(string key in s_Cache.Keys)
				{
					BitmapCacheItem item = s_Cache[key];
					if(item.LastUsed < oldest)
					{
						oldest = item.LastUsed;
						oldestItem = item;
					}
				}
				return _RemoveItem(oldestItem);
			}

			private static BitmapCacheItem _RemoveItem(BitmapCacheItem item)
			{
				if(s_LoadingQueue.Contains(item))
					s_LoadingQueue.Remove(item);
				s_Cache.Remove(item.FilenameKey);
				return item;
			}

			public static TileData BitmapGet(CondoFile.BinFileIndex condoFile, string filename, bool backgroundLoad, ref bool isCached, int darkenFactor)
			{
				return _BitmapGet(condoFile, filename, backgroundLoad, ref isCached, darkenFactor);
			}

			/// <summary>
			/// A miss creates an item in a reused block, or in block number s_Cache.Count. A
			/// foreground load decodes at once. A background load only queues the item, and the
			/// loading placeholder is returned until it loads. isCached is written back as false
			/// after a foreground load, true after queuing, and unchanged on a hit.
			/// </summary>
			public static TileData _BitmapGet(CondoFile.BinFileIndex condoFile, string filename, bool backgroundLoad, ref bool isCached, int darkenFactor)
			{
				bool cached = isCached;
				TileData data = default(TileData);
				Lock.Execute(LockObject, StringTable.Lookup(240863), () =>
				{
					string key = darkenFactor.ToString() + condoFile.CondoFilename.Filepath + filename;
					BitmapCacheItem item;
					if(s_Cache.ContainsKey(key))
					{
						item = s_Cache[key];
					}
					else
					{
						BitmapCacheItem reused = _TakeSlotToReuse();
						item = new BitmapCacheItem(condoFile, filename, key, darkenFactor);
						if(reused != null)
							item.BitmapBlockNum = reused.BitmapBlockNum;
						else
							item.BitmapBlockNum = s_Cache.Count;
						s_Cache.Add(key, item);
						if(backgroundLoad)
						{
							s_LoadingQueue.AddLast(item);
							cached = !item.IsLoaded;
						}
						else
						{
							item.Data = LoadBitmapFromCondoFile(condoFile, filename, item.BitmapBlockNum, item.DarkenFactor);
							item.IsLoaded = item.Data.Image.pBits != IntPtr.Zero;
							cached = false;
						}
					}
					// Each access refreshes LastUsed, which orders eviction.
					item.LastUsed = Time.Now.Ticks;
					if(item.IsLoaded)
						data = item.Data;
					else
						data.Image = LoadingBBbitmap;
				});
				isCached = cached;
				return data;
			}

			/// <summary>
			/// Looks for a near-magenta pixel (red and blue above 251, green below 4) on the image
			/// border. Pixels are indexed by width, and corners are checked twice. For example,
			/// 0x00FD02FC (red 253, green 2, blue 252) counts.
			/// </summary>
			private static unsafe bool _HasTransparentEdge(Bitmaps.Bitbank image)
			{
				uint* pixels = (uint*)(void*)image.pBits;
				int width = image.Width;
				int height = image.Height;
				int count = 2 * height + 2 * width;
				int[] edge = new int[count];
				int i = 0;
				for(int x = 0; x < width; x++)
					edge[i++] = x;
				int bottom = (height - 1) * width;
				for(int x = 0; x < width; x++)
					edge[i++] = bottom++;
				for(int y = 0; y < height; y++)
					edge[i++] = y * width;
				int right = width - 1;
				for(int y = 0; y < height; y++)
					edge[i++] = right + y * width;
				for(int n = 0; n < count; n++)
				{
					uint pixel = pixels[edge[n]];
					uint red = pixel >> 16 & 255u;
					uint green = pixel >> 8 & 255u;
					uint blue = pixel & 255u;
					if(red > 251u && blue > 251u && green < 4u)
						return true;
				}
				return false;
			}

			/// <summary>
			/// Keys magenta areas in two passes over a mask of 4x4 pixel cells that has a one-cell
			/// border. Pass one turns strong magenta (red and blue more than 80 above green)
			/// transparent and flags its cell. Pass two turns weaker tints transparent only next to
			/// a flagged cell. For example, r140 g100 b135 fails pass one (limit 180) but passes
			/// two (limit 130) when next to a flagged cell.
			/// </summary>
			private static unsafe void _ConvertEdgeToTransparent(Bitmaps.Bitbank image, byte* mask)
			{
				uint* pixels = (uint*)(void*)image.pBits;
				uint* p = pixels;
				int width = image.Width;
				int height = image.Height;
				int rowPadding = image.Pitch / Bitmaps.PixelFormatByteSize - width;
				// For a 258x258 tile the mask is 67 by 67 cells, 4489 bytes.
				int maskPitch = 3 + (width >> 2);
				int maskBytes = maskPitch * (3 + (height >> 2));
				for(int m = 0; m < maskBytes; m++)
					mask[m] = 0;
				for(int y = 0; y < height; y++)
				{
					int maskRow = maskPitch * (1 + (y >> 2)) + 1;
					for(int x = 0; x < width; x++)
					{
						uint pixel = *p;
						uint red = pixel >> 16 & 255u;
						uint green = pixel >> 8 & 255u;
						uint blue = pixel & 255u;
						if(green < 120u)
						{
							uint limit = green + 80u;
							if(red > limit && blue > limit)
							{
								*p = c_TransparentColor;
								mask[maskRow + (x >> 2)] = 1;
							}
						}
						p++;
					}
					p += rowPadding;
				}

				p = pixels;
				for(int y = 0; y < height; y++)
				{
					for(int x = 0; x < width; x++)
					{
						uint pixel = *p;
						if(pixel != c_TransparentColor)
						{
							uint green = pixel >> 8 & 255u;
							uint red = pixel >> 16 & 255u;
							uint blue = pixel & 255u;
							if(green < 220u)
							{
								uint limit = green + (uint)(green < 120u ? 30 : green < 200u ? 25 : 20);
								if(red > limit && blue > limit)
								{
									int maskX = 1 + (x >> 2);
									int maskY = 1 + (y >> 2);
									for(int dy = -1; dy <= 1; dy++)
									{
										int maskIndex = maskPitch * (maskY + dy) + maskX;
										for(int dx = -1; dx <= 1; dx++)
										{
											if(mask[maskIndex + dx] != 0)
											{
												*p = c_TransparentColor;
												// Setting both counters to 2 leaves both neighbour
												// loops after the first flagged cell.
												dx = 2;
												dy = 2;
											}
										}
									}
								}
							}
						}
						p++;
					}
					p += rowPadding;
				}
			}

			/// <summary>
			/// Cached by lowercased file name. A file that fails to initialize is not cached, so it
			/// is tried again on each call.
			/// </summary>
			public static CondoFile.BinFileIndex GetCondoFile(string condofilePath, string condofilename)
			{
				string key = condofilename.ToLower();
				if(s_CondoFiles.ContainsKey(key))
					return s_CondoFiles[key];
				CondoFile.BinFileIndex condoFile = new CondoFile.BinFileIndex();
				if(condoFile.Initialize(condofilePath, condofilename))
					s_CondoFiles.Add(key, condoFile);
				else
					condoFile = null;
				return condoFile;
			}

			public static TileData LoadBitmapFromCondoFile(CondoFile.BinFileIndex condoFile, string filename, int bitmapBlockNum, int darkenFactor)
			{
				return _LoadBitmapFromCondoFile(condoFile, filename, bitmapBlockNum, darkenFactor);
			}

			/// <summary>
			/// Decodes the JPEG directly into the given memory block. A decode failure is logged
			/// and leaves pBits zero, which callers treat as no tile. Tiles under 260 pixels with a
			/// magenta border are keyed, and night mode darkens the image. The stream is closed in
			/// every case.
			/// </summary>
			private static unsafe TileData _LoadBitmapFromCondoFile(CondoFile.BinFileIndex condoFile, string filename, int bitmapBlockNum, int darkenFactor)
			{
				byte[] jpegData, maskData;
				int maskLength;
				MemoryStream stream = condoFile.GetFile(filename, out jpegData, out maskData, out maskLength);
				TileData tile = default(TileData);
				if(stream == null)
					return tile;
				try
				{
					int width = 0;
					int height = 0;
					int pitch = 0;
					IntPtr blockPtr = _memoryManager.GetBlockPointer(bitmapBlockNum);
					if(ImageUtility.JpegDecode(jpegData, blockPtr, ref width, ref height, ref pitch) == 0)
					{
						tile.Image.Width = width;
						tile.Image.Height = height;
						tile.Image.Pitch = pitch;
						tile.Image.BitsPerPixel = Bitmaps.PixelFormatBitSize;
						tile.Image.pBits = blockPtr;
					}
					else
					{
						Log.WarnLimited(StringTable.Lookup(241463), filename, blockPtr, condoFile);
					}
					if(tile.Image.pBits != IntPtr.Zero)
					{
						if(_HasTransparentEdge(tile.Image) && tile.Image.Width < 260 && tile.Image.Height < 260)
							_ConvertEdgeToTransparent(tile.Image, TileLayer2.s_TransparentBuffer);
						if(darkenFactor != 0)
							ImageUtility.DarkenBitmap50(tile.Image);
					}
					return tile;
				}
				finally
				{
					stream.Close();
					stream.Dispose();
				}
			}

			private static Bitmaps.Bitbank _CreateBitbankFromBytes(byte[] data, int width, int height, int pitch, int bitmapBlockNum)
			{
				Bitmaps.Bitbank bitbank = default(Bitmaps.Bitbank);
				bitbank.Width = width;
				bitbank.Height = height;
				bitbank.Pitch = pitch;
				bitbank.BitsPerPixel = Bitmaps.PixelFormatBitSize;
				bitbank.pBits = _memoryManager.CopyToBlock(data, bitmapBlockNum, bitbank.Pitch * bitbank.Height);
				return bitbank;
			}

			private static Bitmaps.Bitbank _CreateBitbankFromBitmap(string name, Bitmap source, int bitmapBlockNum)
			{
				// Drawing the source into a new bitmap converts it to Bitmaps.PixelFormat before
				// its pixels are copied into the block.
				Bitmap bitmap = Bitmaps.Create(name, source.Width, source.Height, Bitmaps.PixelFormat);
				using(Graphics graphics = Graphics.FromImage(bitmap))
				{
					graphics.DrawImage(source, 0, 0, source.Width, source.Height);
					graphics.Flush();
				}
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
				Bitmaps.Bitbank bitbank = default(Bitmaps.Bitbank);
				bitbank.Width = bitmap.Width;
				bitbank.Height = bitmap.Height;
				bitbank.Pitch = data.Stride;
				bitbank.BitsPerPixel = Bitmaps.PixelFormatBitSize;
				bitbank.pBits = _memoryManager.CopyToBlock(data.Scan0, bitmapBlockNum, bitbank.Pitch * bitbank.Height);
				bitmap.UnlockBits(data);
				bitmap.Dispose();
				return bitbank;
			}

			/// <summary>
			/// Unpacks 2-bit values, 16 per word, lowest bits first. A byte whose top two bits are
			/// set holds three literal values, high pair first: 0xE4 gives 2, 1, 0. Any other byte
			/// is a run of (code &gt;&gt; 2) + 1 copies of its low two bits: 0x0D gives four 1s. A
			/// final partly filled word is not written.
			/// </summary>
			public static unsafe uint* LoadCompressedMaskTo2bppFormat(byte[] compressed, int compressedLength, int width, int height, IntPtr formattedPtr)
			{
				uint* output = (uint*)(void*)formattedPtr;
				int wordIndex = 0;
				uint word = 0u;
				int bitShift = 0;
				for(int f = 0; f < compressedLength; f++)
				{
					byte code = compressed[f];
					if((code & 192) == 192)
					{
						// three literal 2-bit values
						for(int i = 2; i >= 0; i--)
						{
							word |= (uint)(((code >> (i * 2)) & 3) << bitShift);
							bitShift += 2;
							if(bitShift >= 32)
							{
								output[wordIndex] = word;
								wordIndex++;
								word = 0u;
								bitShift = 0;
							}
						}
					}
					else
					{
						// run of one 2-bit value
						int run = (code >> 2) + 1;
						uint value = code & 3u;
						for(; run > 0; run--)
						{
							word |= value << bitShift;
							bitShift += 2;
							if(bitShift < 32)
								continue;
							output[wordIndex] = word;
							wordIndex++;
							word = 0u;
							bitShift = 0;
						}
					}
				}
				return output;
			}

			public struct TileData
			{
				public Bitmaps.Bitbank Image;
				public IntPtr Mask;

				public int Width {
					get { return this.Image.Width; }
				}

				public int Height {
					get { return this.Image.Height; }
				}

				public bool HasMask {
					get { return Mask != IntPtr.Zero; }
				}
			}

			public class BitmapCacheItem
			{
				public CondoFile.BinFileIndex CondoFile;
				public string Filename;
				public TileData Data;
				public bool IsLoaded;
				public string FilenameKey;
				public int DarkenFactor;
				/// <summary>
				/// Stays -1 until _BitmapGet assigns a block.
				/// </summary>
				public int BitmapBlockNum = -1;
				public long LastUsed = Time.Now.Ticks;

				public BitmapCacheItem(CondoFile.BinFileIndex condoFile, string filename, string filenameKey, int darkenFactor)
				{
					this.CondoFile = condoFile;
					Filename = filename;
					FilenameKey = filenameKey;
					DarkenFactor = darkenFactor;
					this.Data = default(TileData);
				}
			}
		}

		public static class MinKScale
		{
			public static int VFR = 40;
			public static int IFR_Low = 60;
			public static int IFR_High = 90;
		}

		/// <summary>
		/// One record from a prioritization file. _CheckForMissingCharts compares Key with loaded
		/// chart names and Bounds with the view.
		/// </summary>
		private struct TileEntry
		{
			public string Key;
			public string Name;
			public short Priority;
			public GeoRectangle Bounds;

			public override string ToString()
			{
				return string.Concat(new object[] { StringTable.Lookup(126055), Key, StringTable.Lookup(36245), Priority, StringTable.Lookup(84033) });
			}
		}

		/// <summary>
		/// The values match the ChartsTable slots that _FindTopMostChartSectionalFromMap builds
		/// each chart list into.
		/// </summary>
		public enum CustomChartType : int
		{
			_None = -1,
			Custom = 0,
		}

		public enum IfrChartType : int
		{
			_None = -1,
			Inset = 0,
			Enroute = 1,
			Composite = 2,
		}

		public enum VfrChartType : int
		{
			_None = -1,
			TAC = 0,
			Sectional = 1,
			WAC = 2,
			Composite = 3,
		}
	}
}
