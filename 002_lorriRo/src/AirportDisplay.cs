/*
 * Shows a form of nav results around a search center, with a menu for choosing the results type, a
 * row of action buttons and a list of markers. The constructor stores the center and results and
 * clears the shared METAR state before InitializeView resets the static caches, builds the
 * landscape or portrait layout and starts a 2-second timer. Each tick re-sorts the markers by
 * distance once the aircraft has moved far enough. Results-type choices write the shared Filter
 * settings and then schedule a refresh through the static Instance, which is also what lets the
 * timer stop on a form that is no longer current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.Application;
using lorriRo.Data;
using static lorriRo.NavDB.Find;

internal partial class AirportDisplay : FormBase, IDisposable, lorriRo.IForm, IAirportView
{
	/// <summary>
	/// Single shared reference to the current form; static handlers and the refresh timer route
	/// their work through it.
	/// </summary>
	private static AirportDisplay activeInstance;

	/// <summary>
	/// While this holds a positive value, SetSearchCenter ignores new centers.
	/// </summary>
	private Time searchDeadline;

	private bool searchEnabled;

	private lorriRo.Coordinate searchCenter;

	public static iColor AccentColor;

	protected LabelLayer okButton;

	protected TextField resultsList;

	protected BitmapLayer filterField;

	protected PushButton gotoButton;

	protected PushButton footerPanel;

	protected PushButton middlePanel;

	protected PushButton bottomPanel;

	private string regionName;

	private static Dictionary<int, lorriRo.Coordinate> coordinateCache;

	private static int cacheLimit;

	private static Time cacheExpiry;

	private ITimer refreshTimer = null;

	private int formHeight;

	private int formWidth;

	protected static bool cacheEnabled;

	private static string[] resultTypeLabels;

	internal Action<IAirportView, iDialogResult> Completed;

	protected static int savedScale;

	protected bool isBusy = false;

	protected bool isDirty = false;

	protected bool isActive = false;

	protected bool isPaused = false;

	protected bool isClosing;

	private int? pendingScale;

	private static bool isWindowOpen;

	private static lorriRo.Coordinate lastSearchCoordinate;

	protected static List<lorriRo.Weather.Metar.Stub> metarStubs = null;

	protected static Dictionary<ulong, lorriRo.Weather.Metar> metarCache;

	/// <summary>
	/// -1 means no scope flags have been recorded; the constructor stores them only when it is
	/// given processed results.
	/// </summary>
	private int lastScopeFlags = -1;

	private int maxResultCount;

	private PushButton clearButton;

	/// <summary>
	/// Kept in ascending distance order by RefreshNearby, which swaps both the list entries and
	/// their Top positions.
	/// </summary>
	private List<AirportMarker> markers = new List<AirportMarker>();

	private bool isReset = true;

	private lorriRo.NavDB.GeoSearchable.ResultsList searchResults;

	public static lorriRo.Airport.Header CurrentAirport;

	private static ThemedPen airportDataSet;

	private static ThemedPen highlightStyle;

	private static RangeMarker RouteRenderer;

	/// <summary>
	/// Earliest application time at which RefreshNearby may recheck the position, pushed 15 seconds
	/// ahead after each accepted move.
	/// </summary>
	private Time nextPositionCheck = Time.ApplicationTime + Time.FromSeconds(15.0);

	private lorriRo.Coordinate lastPosition = lorriRo.Coordinate.Null;

	private lorriRo.Airport.Header headerInfo;

	private bool hasHeader;

	protected bool autoRefresh = true;

	public static AirportDisplay Instance
	{
		get
		{
			return AirportDisplay.activeInstance;
		}
		private set
		{
			AirportDisplay.activeInstance = value;
		}
	}

	/// <summary>
	/// Does nothing without a current form; otherwise it applies any pending map scale and resumes
	/// aircraft tracking before closing.
	/// </summary>
	public static void ApplyPendingView()
	{
		if (AirportDisplay.Instance == null)
		{
			return;
		}
		if (AirportDisplay.Instance.pendingScale.HasValue)
		{
			lorriRo.AviationMap.Instance.SetScale(AirportDisplay.Instance.pendingScale.Value);
			lorriRo.AviationMap.Instance.TrackingAirplane = true;
		}
		AirportDisplay.Instance.Close();
	}

	internal static AirportDisplay Create(IForm owner, lorriRo.Coordinate center, Action<IAirportView, iDialogResult> onCompleted, bool useSearch, lorriRo.NavDB.GeoSearchable.ResultsList processedResults)
	{
		return new AirportDisplay(owner, center, onCompleted, useSearch, processedResults);
	}

	private AirportDisplay(IForm owner, lorriRo.Coordinate center, Action<IAirportView, iDialogResult> onCompleted, bool useSearch, lorriRo.NavDB.GeoSearchable.ResultsList processedResults) : base(owner, true)
	{
		this.SearchCenter = center;
		AirportDisplay.metarStubs = null;
		// METAR state is static and so is shared by every form, which is why each new form clears
		// it before searching.
		AirportDisplay.metarCache.Clear();
		this.SearchResults = processedResults ?? new lorriRo.NavDB.GeoSearchable.ResultsList();
		this.nextPositionCheck = Time.ApplicationTime + Time.FromSeconds(15.0);
		this.lastPosition = AppState.StateStore.CurrentLocation;
		this.SearchEnabled = useSearch;
		if (processedResults != null)
		{
			this.lastScopeFlags = Filter.SearchScopeFlags();
		}
		// The busy and active flags are set before InitializeView, and Completed is assigned only
		// after the view has been built.
		this.isBusy = true;
		this.isActive = true;
		this.InitializeView();
		this.Completed = onCompleted;
	}

	public void SetSearchCenter(lorriRo.Coordinate center)
	{
		// After the first accepted call sets the deadline 500 ms ahead, the positive value makes
		// later calls return without changing anything.
		if (this.searchDeadline.Milliseconds > 0L)
		{
			return;
		}
		this.SearchCenter = center;
		AirportDisplay.metarStubs = null;
		AirportDisplay.metarCache.Clear();
		// Results and content are discarded and replaced by a single placeholder label until the
		// scheduled refresh repopulates them.
		this.SearchResults = null;
		this.isActive = false;
		this.isDirty = true;
		this.isBusy = false;
		this.ContentPanel.Elements.Clear();
		LabelLayer label = new LabelLayer(StringTable.Lookup(158831), new Rectangle(10, 10, 250, 30), 0, FontScaling.Font14Bold, null, null);
		this.ContentPanel.AddControl(label);
		this.FinishSearch();
		this.searchDeadline = Time.ApplicationTime + Time.FromMilliseconds(500L);
		this.ContentPanel.RequestRedraw(StringTable.Lookup(158793));
		this.ScheduleRefresh();
	}

	public bool SearchEnabled
	{
		get
		{
			return this.searchEnabled;
		}
		private set
		{
			this.searchEnabled = value;
		}
	}

	lorriRo.Coordinate IAirportView.SearchLocation { get { return SearchCenter; } }

	bool IAirportView.IncludeAirways { get { return SearchEnabled; } }

	public lorriRo.Coordinate SearchCenter
	{
		get
		{
			return this.searchCenter;
		}
		private set
		{
			this.searchCenter = value;
		}
	}

	private static void ResetCaches()
	{
		AirportDisplay.cacheExpiry = Time.ApplicationTime + Time.FromMinutes(2.0);
		AirportDisplay.coordinateCache.Clear();
		AircraftProfile current = AircraftProfile.Current;
		// Without a best-glide speed, three quarters of the descend speed is used, because + binds
		// tighter than >>; for example, 100 knots gives (200 + 100) >> 2 = 75.
		int glideSpeed = (current.BestGlideSpeedKnots > 0) ? current.BestGlideSpeedKnots : ((current.DescendSpeedKnots << 1) + current.DescendSpeedKnots >> 2);
		double sinkRate = glideSpeed / current.GlideRatio;
		double num3 = 299.99999400000013 / sinkRate;
		// The limit varies inversely with sinkRate, so a faster sink gives a smaller limit; the
		// cast truncates toward zero.
		AirportDisplay.cacheLimit = (int)(1.6666667 * num3 * 5.392919218525256);
	}

	protected void InitializeView()
	{
		AirportDisplay.ResetCaches();
		// The region suffix depends on night mode and is appended to the icon names of the header
		// bitmaps.
		this.regionName = (AppState.IsNightMode ? StringTable.Lookup(158813) : StringTable.Lookup(45478));
		if (!lorriRo.Constants.IsPortraitMode)
		{
			this.CreateControls();
		}
		else
		{
			this.BuildLayout();
		}
		ControlBase.EqualizeFontSizes(new ControlBase[]
		{
			this.gotoButton,
			this.footerPanel,
			this.middlePanel,
			this.bottomPanel
		});
		this.FinishLayout();
		AirportDisplay.savedScale = lorriRo.AviationMap.Instance.Scale;
		// The timer fires every 2000 ms and calls OnRefreshTick.
		this.refreshTimer = base.MakeTimer(true, 2000, new EventHandler(this.OnRefreshTick));
	}

	private void OnRefreshTick(object sender, EventArgs e)
	{
		// A tick on a form that is no longer the current Instance disables its own timer instead
		// of refreshing.
		if (AirportDisplay.Instance != null && AirportDisplay.Instance == this)
		{
			this.RefreshNearby();
			return;
		}
		this.refreshTimer.Enabled = false;
	}

	protected void RefreshNearby()
	{
		int count = this.markers.Count;
		// The count check guards the markers[0] access below, and nothing is re-sorted before
		// nextPositionCheck has passed.
		if (count > 0 && Time.ApplicationTime > this.nextPositionCheck)
		{
			lorriRo.Coordinate currentLocation = AppState.StateStore.CurrentLocation;
			// With no previous position recorded, the aircraft counts as moved; otherwise it must
			// have moved more than 1500 feet.
			bool moved = true;
			if (!this.lastPosition.IsNull)
			{
				Distance distance = currentLocation.FindDistance(this.lastPosition);
				moved = distance.Feet > 1500;
			}
			if (moved)
			{
				this.nextPositionCheck = Time.ApplicationTime + Time.FromSeconds(15.0);
				this.lastPosition = currentLocation;
				foreach (AirportMarker current in this.markers)
				{
					current.Target.DistanceDirectionTo = new DistanceBearing(currentLocation, current.Target.ObjectLocation);
				}
				bool swapped = true;
				int passes = 0;
				// This bubble sort runs at most four passes (passes 1 to 4). A near entry moves at
				// most one slot toward the front per pass, so widely misordered lists can stay
				// partly unsorted.
				while (swapped && passes <= 3)
				{
					swapped = false;
					passes++;
					AirportMarker previous = this.markers[0];
					for (int i = 1; i < this.markers.Count; i++)
					{
						AirportMarker marker = this.markers[i];
						if (marker.Target.DistanceDirectionTo.Distance < previous.Target.DistanceDirectionTo.Distance)
						{
							swapped = true;
							// The Top values are swapped along with the list entries, so each slot
							// keeps its own Top while the marker in it changes.
							int top = previous.Top;
							previous.Top = marker.Top;
							marker.Top = top;
							this.markers[i] = previous;
							this.markers[i - 1] = marker;
						}
						else
						{
							// previous advances only when there is no swap, so after a swap the
							// farther marker is carried on and compared with the next entry.
							previous = marker;
						}
					}
				}
			}
		}
		// A redraw is requested only when the content panel reports one is needed, whether or not
		// anything moved.
		this.ContentPanel.MarkIdleIfStopped();
		if (this.ContentPanel.NeedsRedraw)
		{
			this.ContentPanel.RequestRedraw(StringTable.Lookup(158888));
		}
	}

	private void CreateControls()
	{
		// Screens at least 590 high get Height − 158 (800 gives 642); shorter ones get a fixed
		// 434.
		this.formHeight = ((lorriRo.Constants.Height >= 590) ? (lorriRo.Constants.Height - 158) : 434);
		this.formWidth = 394;
		base.AddFormBase(0, 0, this.formWidth, this.formHeight, null);
		int left = 5;
		int top = 4;
		int height = 58;
		BitmapLayer menuIcon = this.AddControl<BitmapLayer>(new BitmapLayer(StringTable.Lookup(158910), StringTable.Lookup(158853) + this.regionName, left, top));
		menuIcon.IsToggled = true;
		menuIcon.Click += new Action<ControlBase, Point>(this.OnFilterMenuClick);
		left = menuIcon.Right + 2;
		// The header row holds the menu icon, the results-type label and the filter icon, each
		// placed 2 pixels right of the previous control.
		this.resultsList = this.AddControl<TextField>(new TextField(AirportDisplay.resultTypeLabels[(int)Filter.ResultsType], new Rectangle(left, top, 226, height - 1), 2, FontScaling.Font16Bold));
		this.resultsList.RequiresRedraw = true;
		this.resultsList.IsLocked = true;
		this.resultsList.Click += new Action<ControlBase, Point>(this.OnFilterMenuClick);
		left = this.resultsList.Right + 2;
		this.filterField = this.AddControl<BitmapLayer>(new BitmapLayer(StringTable.Lookup(158867), StringTable.Lookup(158877) + this.regionName, left, top));
		this.filterField.IsToggled = true;
		this.filterField.Click += new Action<ControlBase, Point>(this.OnResultsTypeSelected);
		top = this.resultsList.Bottom + 4;
		int buttonHeight = PushButton.DefaultSize + 12;
		// The panel height leaves 8 pixels plus one button height below it for the button row.
		this.ContentPanel = new ContentPanel2(this, 2, top, this.Width - 4, this.Height - top - 8 - buttonHeight, true);
		this.ContentPanel.IsScrollBarVisible = false;
		this.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(1, top - 1, this.Width - 2, this.ContentPanel.Height + 2), null)).OutlinePen = MapStyleCatalog.BlackPen2;
		int buttonWidth = 92;
		int step = buttonWidth + 5;
		float fontScale = 0.93f;
		// Four 92-wide buttons step by 97, starting at X = 5, 102, 199 and 296, so the last one
		// ends at 388, inside the 394-wide form.
		Rectangle rectangle = new Rectangle(5, this.ContentPanel.Bottom + 4, buttonWidth, buttonHeight);
		this.gotoButton = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(158898), rectangle));
		this.gotoButton.Text_FontSize = fontScale;
		this.gotoButton.Click += new Action<ControlBase, Point>(this.OnRetryClicked);
		rectangle.X += step;
		this.middlePanel = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(158965), rectangle));
		this.middlePanel.Text_FontSize = fontScale;
		this.middlePanel.Click += new Action<ControlBase, Point>(this.OnShowFlightPlanOptions);
		rectangle.X += step;
		this.bottomPanel = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(158954), rectangle));
		this.bottomPanel.Text_FontSize = fontScale;
		this.bottomPanel.Click += new Action<ControlBase, Point>(this.OnFlightPlanSelected);
		rectangle.X += step;
		this.footerPanel = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(1722), rectangle));
		this.footerPanel.Click += new Action<ControlBase, Point>(this.OnScaleRestore);
		this.footerPanel.Highlighted = true;
	}

	private void OnResultsTypeSelected(ControlBase sender, Point location)
	{
		// Clicking the filter icon switches to all airports, enables the cache and clears the
		// search center before refreshing.
		Filter.ResultsType = ResultsType.AllAirports;
		AirportDisplay.cacheEnabled = true;
		this.SearchCenter = lorriRo.Coordinate.Null;
		this.resultsList.Background = (AppState.IsNightMode ? ColorPalette.RedDark : ColorPalette.RedPaler);
		this.ScheduleRefresh();
	}

	private void OnFilterMenuClick(ControlBase sender, Point location)
	{
		AirportDisplay.ShowResultsMenu(this, location, this.SearchEnabled, new Action<lorriRo.Coordinate, Point, ResultsType>(this.OnResultsChosen), new ResultsType[]
		{
			ResultsType.AllAirports,
			ResultsType.FilteredAirports,
			ResultsType.NavaidsVORs,
			ResultsType.Intersections,
			ResultsType.CustomWaypoints,
			ResultsType.Airways,
			ResultsType.AllTypes
		});
	}

	public static void ShowResultsMenu(IForm caller, Point location, bool useGPS, Action<lorriRo.Coordinate, Point, ResultsType> action, params ResultsType[] resultTypes)
	{
		PopupMenu popupMenu = new PopupMenu(StringTable.Lookup(158913), lorriRo.Coordinate.Null, location, caller);
		foreach (ResultsType resultsType in resultTypes)
		{
			// The Airways entry is left out when useGPS is false, which the instance menu passes
			// as SearchEnabled.
			if (!useGPS && resultsType == ResultsType.Airways)
			{
				continue;
			}
			// The radio image marks whichever entry matches the current Filter.ResultsType.
			popupMenu.AddItem<ResultsType>(AirportDisplay.resultTypeLabels[(int)resultsType], popupMenu.RadioImage(Filter.ResultsType == resultsType), resultsType, action);
			if (resultsType == ResultsType.FilteredAirports)
			{
				// The filtered-airports entry gets an extra button, highlighted when that type is
				// active, that opens the filter dialog.
				PushButton ki = new PushButton(StringTable.Lookup(158932), new Rectangle(0, 0, 100, popupMenu.RowHeight - 6));
				if (Filter.ResultsType == resultsType)
				{
					ki.Highlighted = true;
				}
				ki.Click += new Action<ControlBase, Point>(AirportDisplay.OnFilteredAirportsClicked);
				popupMenu.AddControlToLastItem(ki);
			}
		}
		popupMenu.Show();
	}

	/// <summary>
	/// This handler is static because it belongs to a menu button, so it acts on the current
	/// Instance, if any.
	/// </summary>
	private static void OnFilteredAirportsClicked(ControlBase sender, Point p)
	{
		if (AirportDisplay.Instance != null)
		{
			AirportDisplay.Instance.SelectFilteredAirports();
		}
	}

	private void SelectFilteredAirports()
	{
		// The popup is closed first, and then the dialog is forced open even if some filters are
		// already set.
		PopupMenu.ActiveInstance.menuView.Close();
		this.ApplyResultsType(ResultsType.FilteredAirports, true);
	}

	private static void AddResultsMenuItem(PopupMenu menu, ResultsType resultsType, Action<lorriRo.Coordinate, Point, ResultsType> action)
	{
		string item = AirportDisplay.resultTypeLabels[(int)resultsType];
		menu.AddItem<ResultsType>(item, menu.RadioImage(Filter.ResultsType == resultsType), resultsType, action);
	}

	private void OnResultsChosen(lorriRo.Coordinate coordinate, Point location, ResultsType resultsType)
	{
		this.ApplyResultsType(resultsType, false);
	}

	private void ApplyResultsType(ResultsType resultsType, bool forceDialog)
	{
		Filter.ResultsType = resultsType;
		if (resultsType == ResultsType.FilteredAirports)
		{
			// Choosing filtered airports with no filter flag set forces the dialog, since
			// otherwise nothing would be filtered.
			if (!Filter.FilterAirportsByRunwayLengthType && !Filter.FilterAirportsByFuel && !Filter.FilterAirportsByLightedRunway && !Filter.FilterAirportsByHasPlates)
			{
				forceDialog = true;
			}
		}
		if (forceDialog)
		{
			new AirportSearchDialog(this.Location).ShowDialog();
		}
		if (AirportDisplay.Instance != null)
		{
			// The refresh targets the current Instance rather than this form.
			AirportDisplay.Instance.ScheduleRefresh();
		}
	}
}
