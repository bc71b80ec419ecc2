/*
 * Opens one floating info panel for a tapped map point, with tabs and a toolbar, and keeps it in
 * step with app-wide state. The static ShowPanel and RequestClose let at most one panel be open at
 * a time and ignore requests that come within 400 ms of the previous one. The constructor sorts
 * the incoming data object into typed fields, then BuildLayout places the panel, builds the tabs
 * and enables each tab only when it has content. On close, ResetSelection remembers the chosen tab
 * for 60 seconds and turns settings updates back on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using lorriRo;
using lorriRo.Adsb.Messages;
using static lorriRo.Airport;
using lorriRo.Data;
using static lorriRo.NavDB;
using static lorriRo.Weather;

internal partial class AirportMapLayer : FormBase
{
	/// <summary>
	/// The one open panel; ShowPanel sets it, and ResetSelection clears it only when the closing
	/// panel is this same instance.
	/// </summary>
	public static AirportMapLayer ActiveInstance;

	public static bool IsAvailable;

	public static bool IsDrawPending;

	private static bool NeedsRelayout;

	private static Time NextRefreshTime;

	/// <summary>
	/// Label text of the tab chosen when the last panel closed; ShowPanel clears it once
	/// NextAutoCloseTime has passed.
	/// </summary>
	private static string LastSelectedKey;

	private static Time NextAutoCloseTime;

	public bool ShowAsPopup;

	public object Target;

	private Coordinate Position2;

	public lorriRo.MapLayers.Marker MarkerTarget;

	public CustomLocation CustomTarget;

	private Waypoint RoutePoint2;

	public TrafficReport Traffic;

	public static bool ShowRouteLine;

	public bool ShowTerrain;

	public bool ShowWeather;

	public CustomLocation Destination;

	protected List<TrafficReport> Traffics;

	protected SearchResults NearbyResults;

	protected lorriRo.Weather.Metar.Stub MetarStub;

	protected lorriRo.Weather.Taf.Stub TafStub;

	protected lorriRo.Weather.Taf DecodedTaf;

	protected NavaidInfo Navaid;

	protected FixInfo Fix;

	protected int HeaderIndex;

	protected List<Header> Headers;

	protected bool IsAirportsVisible;

	protected bool IsTrackingAirplane;

	protected int RefreshCount;

	protected List<List<MetaDataResult>> MetaDataGroups;

	protected bool IsMetarLoaded;

	protected bool IsTafLoaded;

	protected bool IsNavLoaded;

	protected bool IsObstructionsLoaded;

	protected List<Obstruction> Obstructions;

	private static Time SuppressUntil;

	private static readonly Size PanelSize;

	private static Point RightPanelPosition;

	private static Point LeftPanelPosition;

	public static ThemedPen ActivePage;

	public static iColor Accent;

	protected ImageGallery ButtonBar;

	private ImageGallery.GalleryEntry FirstTab;

	private ImageGallery.GalleryEntry SecondTab;

	private ImageGallery.GalleryEntry ThirdTab;

	private ImageGallery.GalleryEntry FourthTab;

	private ImageGallery.GalleryEntry FifthTab;

	private ActiveTool DragOverlay;

	protected ImageLayer2 Toolbar;

	private Point Origin;

	private AlphaBitmap DayIcon;

	private AlphaBitmap NightIcon;

	private OverlayBase Slot0;

	private int SlotIndex;

	private OverlayBase Slot1;

	private OverlayBase Slot2;

	private OverlayBase Slot3;

	private OverlayBase Slot4;

	private OverlayBase Slot5;

	private OverlayBase Slot6;

	protected bool IsPanelOpen;

	private ImageGallery.GalleryEntry DefaultTab;

	public ClickHandler Callback;

	private bool IsCompactView;

	private static ThemedPen DayPage;

	private static ThemedPen NightPage;

	private static RangeMarker ViewStateHolder;

	private Point[] Corners;

	public static void LoadBitmaps()
	{
		// These five lookups are the same ones used for the tab labels in BuildLayout. Each is
		// combined with three suffixes, the first of them empty, so 15 files are loaded in total.
		string[] pages = new string[5]
		{
			StringTable.Lookup(6220),
			StringTable.Lookup(93355),
			StringTable.Lookup(93358),
			StringTable.Lookup(93363),
			StringTable.Lookup(93368)
		};
		string[] suffixes = new string[3]
		{
			"",
			StringTable.Lookup(118363),
			StringTable.Lookup(118353)
		};
		string prefix = Constants.ImagesDir + StringTable.Lookup(118336);
		foreach (string page in pages)
		{
			foreach (string suffix in suffixes)
			{
				Bitmaps.LoadFromFile(prefix + page + StringTable.Lookup(118349) + suffix + StringTable.Lookup(45478));
			}
		}
	}

	public static void ShowPanel(Coordinate coord, object data, bool highlightOnRoute, bool canAddToFlightPlan)
	{
		// A false result means a close happened less than 400 ms ago, so this request is dropped
		// instead of reopening the panel.
		if (!RequestClose())
		{
			return;
		}
		// A remembered tab outlives only a short gap: ResetSelection sets this deadline 60 s after
		// close.
		if (Time.ApplicationTime > NextAutoCloseTime)
		{
			LastSelectedKey = null;
		}
		// Starts the 400 ms window during which RequestClose refuses to close the new panel.
		NextRefreshTime = Time.ApplicationTime + Time.FromMilliseconds(400L);
		Log.Info(StringTable.Lookup(93372), highlightOnRoute, coord, data);
		ActiveInstance = new AirportMapLayer(null, coord, data, highlightOnRoute, canAddToFlightPlan);
		ActiveInstance.Show();
		// Turned back on in ResetSelection when this panel closes.
		AppServices.AppSettings.SetUpdatesEnabled(false);
	}

	/// <summary>
	/// Returns true when no panel is open or the open one is being closed. Returns false only while
	/// the 400 ms window from the last open or close is still running.
	/// </summary>
	public static bool RequestClose()
	{
		AirportMapLayer activeInstance = ActiveInstance;
		if (activeInstance != null)
		{
			if (Time.ApplicationTime < NextRefreshTime)
			{
				return false;
			}
			NextRefreshTime = Time.ApplicationTime + Time.FromMilliseconds(400L);
			if (AppState.IsUiThread)
			{
				ActiveInstance.CloseWindow();
			}
			else
			{
				// When called off the UI thread, the close is queued on the UI thread, so the
				// panel may still be open when this returns true.
				AppServices.InvokeOnUiThread(StringTable.Lookup(93330), ActiveInstance.CloseWindow);
			}
			return true;
		}
		return true;
	}

	public void CloseWindow()
	{
		ResetSelection();
		Close();
	}

	protected override void OnClose()
	{
		TrafficReport selectedReport = TrafficReport.SelectedReport;
		if (selectedReport != null)
		{
			TrafficReport.SelectedReport = null;
		}
		NavaidLayer.HighlightedFix = null;
		if (IsDrawPending)
		{
			AviationMap.Instance.TrackingAirplane = true;
			IsDrawPending = false;
		}
		// Runs a second time after CloseWindow, but then does nothing, because ActiveInstance no
		// longer points at this panel.
		ResetSelection();
		base.OnClose();
	}

	private void ResetSelection()
	{
		try
		{
			if (ActiveInstance == this)
			{
				ActiveInstance = null;
				AviationMap.Instance.CombineAndDraw();
				// If the default tab is still selected, a remembered key that differs from it is
				// dropped. Any other selection is remembered by its label text.
				if (ButtonBar.Selected == DefaultTab)
				{
					if (LastSelectedKey != ButtonBar.Selected.Text)
					{
						LastSelectedKey = null;
					}
				}
				else
				{
					LastSelectedKey = ButtonBar.Selected.Text;
				}
				NextAutoCloseTime = Time.ApplicationTime + Time.FromSeconds(60);
				AppServices.AppSettings.SetUpdatesEnabled(true);
			}
		}
		catch (Exception ex)
		{
			// Exceptions here are logged and not rethrown, so closing the panel still goes ahead.
			Log.Warn(StringTable.Lookup(93338), ex);
		}
	}

	public Coordinate Position
	{
		get
		{
			return Position2;
		}
		set
		{
			Position2 = value;
		}
	}

	public Waypoint RoutePoint
	{
		get
		{
			return RoutePoint2;
		}
		set
		{
			RoutePoint2 = value;
		}
	}

	public Header CurrentHeader
	{
		get
		{
			// An index past the end gives Header.Null instead of throwing.
			if (HeaderIndex >= Headers.Count)
			{
				return Header.Null;
			}
			return Headers[HeaderIndex];
		}
	}

	public static bool IsSuppressed
	{
		get
		{
			return Time.ApplicationTime < SuppressUntil;
		}
		set
		{
			// Setting true suppresses for 2 s from now. Setting false resets the deadline to
			// Time.Zero.
			SuppressUntil = ((!value) ? Time.Zero : (Time.ApplicationTime + Time.FromSeconds(2)));
		}
	}

	private static Point GetDefaultPosition()
	{
		// Portrait puts the panel at the bottom, centred across the screen. For example, width 800
		// and panel width 300 give x = 250. Landscape puts it at the top right, raised 4 px in the
		// compact layout.
		if (Constants.IsPortraitMode)
		{
			return new Point((Constants.Width - PanelSize.Width) / 2, Constants.Height - PanelSize.Height);
		}
		if (!Constants.IsCompactLayout)
		{
			return new Point(Constants.Width - PanelSize.Width, 0);
		}
		return new Point(Constants.Width - PanelSize.Width, -4);
	}

	private static Point GetOriginPosition()
	{
		return new Point(0, 0);
	}

	private AirportMapLayer(IForm parentForm, Coordinate coord, object data, bool highlightOnRoute, bool canAddToFlightPlan)
		: base(parentForm, true)
	{
		Position = coord;
		ShowAsPopup = canAddToFlightPlan;
		Target = data;
		// Target keeps the object as passed in, while the local data is replaced below by the
		// object the panel should describe.
		FixInfo.SearchResult searchResult = data as FixInfo.SearchResult;
		if (searchResult != null)
		{
			Fix = searchResult.Fix;
		}
		RoutePoint = data as Waypoint;
		if (RoutePoint != null)
		{
			Header associatedAirport = RoutePoint.GetAssociatedAirport(false);
			if (associatedAirport.IsValid)
			{
				// A waypoint with a valid associated airport is shown as that airport. RoutePoint
				// still holds the waypoint.
				data = associatedAirport;
			}
		}
		else if (data is GeoSearchable)
		{
			if (data is lorriRo.Airport.SearchResult)
			{
				data = ((lorriRo.Airport.SearchResult)data).Airport;
			}
			else
			{
				// Other searchables become this marker string, which further down sets
				// LastSelectedKey to the fourth tab's label.
				data = StringTable.Lookup(6388);
			}
		}
		MarkerTarget = data as lorriRo.MapLayers.Marker;
		CustomTarget = data as CustomLocation;
		Traffic = data as TrafficReport;
		if (Traffic == null)
		{
			// Clears the previous traffic selection whenever the panel is not about traffic.
			TrafficReport.LastSelectedReport = null;
		}
		ZOrder = 80;
		if (data is Header)
		{
			Header header = (Header)data;
			if (header.IsValid)
			{
				Headers = new List<Header>(1);
				Headers.Add((Header)data);
			}
		}
		ShowRouteLine = highlightOnRoute;
		if (data is string)
		{
			string text = data.ToString();
			if (text == StringTable.Lookup(83701))
			{
				ShowTerrain = true;
			}
			else if (text == StringTable.Lookup(93379))
			{
				ShowWeather = true;
			}
			else if (text == StringTable.Lookup(6388))
			{
				LastSelectedKey = StringTable.Lookup(93368);
			}
		}
		else if (data is lorriRo.Weather.Metar.Stub)
		{
			MetarStub = (lorriRo.Weather.Metar.Stub)data;
		}
		// A marker without a waypoint of its own takes the marker's waypoint, and its route-line
		// flag overrides highlightOnRoute.
		if (MarkerTarget != null && RoutePoint == null)
		{
			RoutePoint = MarkerTarget.Waypoint;
			ShowRouteLine = MarkerTarget.IsOnRouteLine;
		}
		BuildLayout();
	}

	/// <summary>
	/// Returns false and changes nothing when the stub is null, cannot be deserialized, has no
	/// winds, or has no airport. Otherwise it replaces the panel content with a METAR panel.
	/// </summary>
	protected bool LoadMetar()
	{
		if (MetarStub.IsNull)
		{
			return false;
		}
		lorriRo.Weather.Metar metar = lorriRo.Weather.Metar.Data.DeserializeItem(MetarStub);
		if (metar == null)
		{
			return false;
		}
		metar.ParseDetails();
		if (metar.Winds == null)
		{
			return false;
		}
		Header airport = metar.Airport;
		if (airport.IsNull)
		{
			return false;
		}
		RefreshSelection();
		ContentCanvas.ClearChildren();
		ActiveTool.ComputeLayout(out Size size, out Rectangle overlayBounds, out Rectangle firstBounds, out Rectangle secondBounds, out Rectangle thirdBounds);
		Size = size;
		ContentCanvas.Size = size;
		DragOverlay = new ActiveTool(overlayBounds, this, airport, metar);
		DragOverlay.BuildPanel(firstBounds, secondBounds, thirdBounds);
		ContentCanvas.AddChild2(DragOverlay);
		Point location = ScreenLocation;
		// Pulls the panel back onto the screen. For example, Right = 820 on an 800 px screen moves
		// it 20 px left; the same applies to the bottom edge.
		int overflowX = Right - Constants.Width;
		if (overflowX > 0)
		{
			location.X -= overflowX;
		}
		int overflowY = Bottom - Constants.Height;
		if (overflowY > 0)
		{
			location.Y -= overflowY;
		}
		ScreenLocation = location;
		// With DragOverlay now set, UpdateBounds no longer moves the panel.
		Origin = ScreenLocation;
		SetFrame(Origin.X, Origin.Y, size.Width, size.Height, null);
		return true;
	}

	/// <summary>
	/// Each side has its own stored position. The stored position is chosen by which half of the
	/// screen the target is in.
	/// </summary>
	private Point GetPanelPosition()
	{
		if (IsOnRightSide())
		{
			return LeftPanelPosition;
		}
		return RightPanelPosition;
	}

	/// <summary>
	/// In the compact layout, a position is stored only when the panel lies in the half of the
	/// screen away from the target. The other layouts always store it.
	/// </summary>
	private void SavePanelPosition()
	{
		Point point;
		if (IsOnRightSide())
		{
			if (Constants.IsCompactLayout)
			{
				point = ScreenLocation;
				if (Constants.IsPortraitMode)
				{
					if (point.Y + Height > Constants.Height / 2)
					{
						return;
					}
				}
				else if (point.X + Width > Constants.Width / 2)
				{
					return;
				}
			}
			LeftPanelPosition = ScreenLocation;
			return;
		}
		if (Constants.IsCompactLayout)
		{
			point = ScreenLocation;
			if (Constants.IsPortraitMode)
			{
				if (point.Y < Constants.Height / 2)
				{
					return;
				}
			}
			else if (point.X < Constants.Width / 2)
			{
				return;
			}
		}
		RightPanelPosition = ScreenLocation;
	}

	private bool IsOnRightSide()
	{
		MapProjection projection = AppState.Map.Projection;
		projection.CoordToScreenXY(Position, out int x, out int y);
		AlertForm alert = AlertForm.Instance;
		if (alert != null && alert.Visible && alert.IsExpanded)
		{
			int alertX = alert.Left + alert.Width / 2;
			int alertY = alert.Top + alert.Height / 2;
			// With an expanded alert on screen, the test point is the midpoint between the target
			// and the alert's centre. For example, x = 600 and alert centre 200 give 400.
			x = (x + alertX) >> 1;
			y = (y + alertY) >> 1;
		}
		if (Constants.IsPortraitMode)
		{
			// In portrait, "right side" means the lower half.
			return y > Constants.Height / 2;
		}
		if (Constants.IsCompactLayout)
		{
			// Compact layout shifts the point 40 px right. On an 800 px screen, x = 361 gives 401
			// > 400, so the result is true.
			return x + 40 > Constants.Width / 2;
		}
		return x > Constants.Width / 2;
	}

	private void UpdateBounds()
	{
		if (DragOverlay != null)
		{
			return;
		}
		Origin = GetPanelPosition();
		if (!Constants.IsCompactLayout)
		{
			Rectangle rectangle = new Rectangle(Origin.X, Origin.Y, Width, Height);
			AviationMap.Instance.Projection.CoordToScreenXY_Precise(Position, out var x, out var y);
			Point screenPoint = new Point(x, y);
			// If the panel would cover the target point, it moves to the top-left corner when the
			// target is on the right, and to the default position otherwise.
			if (rectangle.Contains(screenPoint))
			{
				Origin = (IsOnRightSide() ? GetOriginPosition() : GetDefaultPosition());
			}
		}
		Bounds = new Rectangle(Origin.X, Origin.Y, Width, Height);
	}

	protected void BuildLayout()
	{
		// Runs before SetFrame, so the bounds are worked out from the current Width and Height.
		UpdateBounds();
		SetFrame(Origin.X, Origin.Y, PanelSize.Width, PanelSize.Height, null);
		ContentCanvas.BorderPen = MapStyleCatalog.BlackPen1;
		ButtonBar = this.AddChild2(new ImageGallery(new Rectangle(2, 2, Width - 4, Height - 5), null, ContentCanvas));
		// NeedsRelayout marks a rebuild that goes straight to the METAR panel further down; that
		// rebuild gets no drag handle.
		if (!NeedsRelayout)
		{
			AddDragHandle(ButtonBar);
		}
		MetaDataGroups = GetAirspaceGroups(Position);
		FirstTab = CreateStyledItem(StringTable.Lookup(6220));
		SecondTab = CreateStyledItem(StringTable.Lookup(93355));
		ThirdTab = ((!IsCompactView) ? CreateStyledItem(StringTable.Lookup(93358)) : CreateStyledItem(StringTable.Lookup(93388)));
		FourthTab = CreateStyledItem(StringTable.Lookup(93368));
		FifthTab = CreateStyledItem(StringTable.Lookup(93363));
		ButtonBar.SelectionChanged += ApplySelection;
		// A 61×50 toolbar in the bottom-right corner with a 1 px right margin.
		Toolbar = this.AddChild2(new ImageLayer2(new Rectangle(Width - 61 - 1, Height - 50, 61, 50), null));
		DayIcon = new AlphaBitmap(StringTable.Lookup(93957), Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(93973)));
		NightIcon = new AlphaBitmap(StringTable.Lookup(93392), Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(93988)));
		DayIcon.UsesNightModeBitmap = true;
		NightIcon.UsesNightModeBitmap = true;
		Toolbar.AlphaImage = DayIcon;
		Toolbar.Clickable = true;
		Toolbar.Tapped += OnMapTapped;
		// Pressing shows the night icon and releasing restores the day icon, so the button looks
		// pressed while it is held.
		Toolbar.PointerDown += OnNightModeClicked;
		Toolbar.PointerUp += OnDayModeClicked;
		if (LocationEditor.ActiveEditor != null)
		{
			TrySetSelection(FourthTab, LocationEditor.ActiveEditor.Visible);
		}
		ResolveSelection();
		if (ShowTerrain)
		{
			ButtonBar.Selected = SecondTab;
		}
		else
		{
			ButtonBar.Selected = DefaultTab ?? FourthTab;
		}
		// Tabs with no content are disabled, such as a panel with no airport header or no nearby
		// results.
		FirstTab.Enabled = Headers.Count > 0;
		ThirdTab.Enabled = MetaDataGroups.Count > 0;
		FifthTab.Enabled = Traffics.Count > 0;
		SecondTab.Enabled = NearbyResults.Count > 0;
		if (NeedsRelayout)
		{
			// The flag is cleared before LoadMetar, so only one rebuild loads the METAR panel.
			NeedsRelayout = false;
			LoadMetar();
		}
		FinishLayout();
		// Calls OnVisibleChanged once every 1000 ms while the panel is shown.
		SetTimer(true, 1000, OnVisibleChanged);
	}

	private void OnDayModeClicked(ControlBase control, Point point)
	{
		Toolbar.AlphaImage = DayIcon;
	}

	private void OnNightModeClicked(ControlBase control, Point point)
	{
		Toolbar.AlphaImage = NightIcon;
	}
}
