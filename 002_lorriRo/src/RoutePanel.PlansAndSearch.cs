/*
 * Edits the panel's route and the flight plans around it. It finds a nearby airport code while on
 * the ground, turns search results into route waypoints (expanding airway results into their
 * waypoints), swaps between recent and replaced plans, and vertically centres groups of controls.
 * The plan-changing methods call RefreshAfterPlanChange with a table string. The nested
 * ChartImageFactory builds a row for one route path from an icon, labels and a button, and
 * re-centres them whenever its Height changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using lorriRo;

internal partial class RoutePanel : FormBase
{
	/// <summary>
	/// Returns an empty string unless the location is valid and the aircraft is not in flight.
	/// Otherwise it takes the single airport found within 0.6 NM. Any exception also yields the
	/// empty string.
	/// </summary>
	private string GetNearbyAirportCode()
	{
		string result = "";
		try
		{
			if (AppState.AircraftStatus.Location.IsValid && !lorriRo.FlightPhaseManager.Instance.IsInFlight)
			{
				List<lorriRo.Airport.SearchResult> list = lorriRo.NavDB.Find.AirportsByLocation(AppState.AircraftStatus.Location, lorriRo.Distance.FromNauticalMiles(0.6), 1, false, false);
				if (list != null && list.Count == 1)
				{
					lorriRo.Airport.SearchResult searchResult = list[0];
					if (searchResult != null)
					{
						string text = searchResult.Airport.MoreInfo.ICAO_Code;
						// The ICAO code is searched again by code. It is accepted only if that
						// search resolves to this same airport, so a code that would resolve to
						// something else is never returned.
						lorriRo.NavDB.GeoSearchable geoSearchable = lorriRo.NavDB.Find.ObjectByCode(text, lorriRo.NavDB.Find.Filter.ResultsType, true, true, AppState.AircraftStatus.Location);
						if (geoSearchable is lorriRo.Airport.SearchResult && geoSearchable.ObjectCode == searchResult.ObjectCode)
						{
							result = text + StringTable.Lookup(47022);
						}
					}
				}
			}
		}
		catch
		{
		}
		return result;
	}

	/// <summary>
	/// Converted results are inserted at the front of the route in result order. For results A, B,
	/// C they land at indexes 0, 1, 2, ahead of the existing waypoints. A result that converts to
	/// null is skipped and does not advance insertAt.
	/// </summary>
	private void AddSearchResultsToPlan(lorriRo.NavDB.GeoSearchable.ResultsList results)
	{
		if (results.Count <= 0)
		{
			return;
		}
		int insertAt = 0;
		List<lorriRo.Waypoint> airwayPlaceholders = new List<lorriRo.Waypoint>();
		foreach (lorriRo.NavDB.GeoSearchable current in results)
		{
			lorriRo.Waypoint waypoint = lorriRo.FlightPlan.SelectedObjectToWaypoint(RouteWaypoints, current);
			if (waypoint != null)
			{
				if (waypoint.AirwayOwner != null)
				{
					airwayPlaceholders.Add(waypoint);
				}
				RouteWaypoints.Insert(insertAt, waypoint);
				insertAt++;
			}
		}
		// Each airway result first went in as a single waypoint. Here the entry at
		// placeholder.Index - 1 is removed and the airway loads its own waypoints from that index.
		// Index is read after the take-off end points are removed, so that removal has to come
		// first.
		foreach (lorriRo.Waypoint placeholder in airwayPlaceholders)
		{
			RouteWaypoints._RemoveTakeOffEndPoints(false);
			int index = placeholder.Index - 1;
			RouteWaypoints.RemoveAt(index);
			placeholder.AirwayOwner.LoadToFlightPlan(ref index);
		}
		RefreshAfterPlanChange(StringTable.Lookup(137967));
		// On the ground with no GPS fix, the first route waypoint becomes the current location,
		// which later nearby searches use as their anchor.
		if (!lorriRo.FlightPhaseManager.Instance.IsInFlight && !lorriRo.GPS.Instance.HasFix && RouteWaypoints.Count > 0)
		{
			AppState.StateStore.CurrentLocation = RouteWaypoints[0].Location;
		}
	}

	private void CloseWindow(ControlBase sender, Point point)
	{
		Close();
		AppServices.AppSettings.Refresh();
	}

	/// <summary>
	/// With no recent plans it does nothing, and with one it loads that plan directly. Otherwise it
	/// shows a menu with one item per name, and each item calls LoadPlanByName with its name.
	/// </summary>
	private void ShowRecentPlansMenu(ControlBase sender, Point point)
	{
		if (AppState.RecentPlans.Count == 0)
		{
			return;
		}
		if (AppState.RecentPlans.Count == 1)
		{
			LoadPlanByName(lorriRo.Coordinate.Null, point, AppState.RecentPlans[0]);
			return;
		}
		lorriRo.Application.PopupMenu popupMenu = new lorriRo.Application.PopupMenu(StringTable.Lookup(137980), lorriRo.Coordinate.Null, point, this);
		foreach (string text in AppState.RecentPlans)
		{
			popupMenu.AddItem<string>(text, null, text, LoadPlanByName);
		}
		popupMenu.Show();
	}

	/// <summary>
	/// Keeps RecentPlans most-recent-first with no duplicates. The requested name is removed, and
	/// the plan being replaced goes to the front unless it has the same name. The replaced plan is
	/// the active one if it has a route and is saved, otherwise ReplacedPlan. Example: recent [B,
	/// C] with saved active A, loading C gives [A, B].
	/// </summary>
	private void LoadPlanByName(lorriRo.Coordinate location, Point point, string planName)
	{
		AppState.RecentPlans.Remove(planName);
		lorriRo.FlightPlan plan = AppState.ActiveFlightPlan;
		if (plan.Route.Count == 0 || !plan.IsSavedToList)
		{
			plan = AppState.ReplacedPlan;
		}
		if (plan != null && plan.Route.Count > 0 && plan.IsSavedToList)
		{
			string text = plan.Name;
			AppState.RecentPlans.Remove(text);
			if (text != planName)
			{
				AppState.RecentPlans.Insert(0, text);
			}
		}
		lorriRo.FlightPlan loadedPlan = lorriRo.FlightPlan.LoadByName(planName, true);
		loadedPlan.IsAlternate = true;
		FlightPlanPicker.PrepareFlightPlan(loadedPlan, !AppState.ActiveFlightPlan.IsSavedToList);
		AppState.ActiveFlightPlan.SaveActive();
		AppState.DisplayState.Save();
		AppState.NotifyViewChanged();
		RefreshAfterPlanChange(StringTable.Lookup(137938));
	}

	/// <summary>
	/// Makes ReplacedPlan active again, saves it and refreshes the views. Does nothing when there
	/// is no replaced plan.
	/// </summary>
	private void SaveCurrentPlan(ControlBase sender, Point point)
	{
		if (AppState.ReplacedPlan == null)
		{
			return;
		}
		AppState.ActiveFlightPlan = AppState.ReplacedPlan;
		AppState.ActiveFlightPlan.SaveActive();
		AppState.DisplayState.Save();
		AppState.NotifyViewChanged();
		RefreshAfterPlanChange(StringTable.Lookup(132388));
	}

	private void OnSearchNearby(ControlBase sender, Point point)
	{
		SearchNearbyObjects();
	}

	private void SearchNearbyObjects()
	{
		// The search is anchored at the last route waypoint when the route has one, otherwise at
		// the current location.
		lorriRo.Coordinate location = AppState.StateStore.CurrentLocation;
		if (RouteWaypoints.Count > 0)
		{
			location = RouteWaypoints[RouteWaypoints.Count - 1].Location;
		}
		bool hasRoute = RouteWaypoints.Count > 0;
		lorriRo.NavDB.Find.ObjectsByText(this, "", false, false, InsertSearchResults, true, hasRoute, location, lorriRo.Coordinate.Null);
	}

	/// <summary>
	/// Take-off end points are removed before anything is added. A lone airway result loads its
	/// segment at the end of the plan. Any other lone object goes at the plan's suggested insertion
	/// index or at the end. Multiple results are all appended in order.
	/// </summary>
	private void InsertSearchResults(lorriRo.NavDB.GeoSearchable.ResultsList results)
	{
		if (results.Count <= 0)
		{
			return;
		}
		RouteWaypoints._RemoveTakeOffEndPoints(false);
		if (results.Count == 1)
		{
			lorriRo.NavDB.GeoSearchable result = results[0];
			if (result.ObjectType == StringTable.Lookup(50816))
			{
				LoadAirwaySegment(RouteWaypoints.Plan, result as lorriRo.ArincDB.AirwayDef.SearchResult);
			}
			else
			{
				int insertionIndex = AppState.ActiveFlightPlan.DetermineWaypointInsertionIndex(null, result.ObjectLocation);
				lorriRo.Waypoint waypoint = lorriRo.FlightPlan.SelectedObjectToWaypoint(RouteWaypoints, result);
				// A negative insertion index means there is no better slot, so the waypoint is
				// appended without asking. Otherwise a Yes answer appends and any other answer
				// inserts at the index.
				bool append = insertionIndex < 0;
				if (!append)
				{
					append = lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(132408), StringTable.Lookup(132433), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(132521), StringTable.Lookup(132532)) == lorriRo.iDialogResult.Yes;
				}
				if (append)
				{
					RouteWaypoints.Add(waypoint);
				}
				else
				{
					RouteWaypoints.Insert(insertionIndex, waypoint);
				}
			}
		}
		else
		{
			// Each airway becomes a placeholder waypoint at the result's location that owns the
			// airway. The second loop replaces each placeholder with the airway's waypoints, the
			// same way as in AddSearchResultsToPlan.
			List<lorriRo.Waypoint> airwayPlaceholders = new List<lorriRo.Waypoint>();
			foreach (lorriRo.NavDB.GeoSearchable current in results)
			{
				if (current.ObjectType == StringTable.Lookup(50816))
				{
					lorriRo.ArincDB.AirwayDef.SearchResult airwayResult = current as lorriRo.ArincDB.AirwayDef.SearchResult;
					lorriRo.Waypoint placeholder = new lorriRo.Waypoint(RouteWaypoints);
					placeholder.AssociateToCoordinate(airwayResult.ObjectLocation);
					placeholder.PathOwner = new lorriRo.ArincDB.Airway(RouteWaypoints.Plan, airwayResult.Airway);
					RouteWaypoints.Add(placeholder);
					airwayPlaceholders.Add(placeholder);
				}
				else
				{
					RouteWaypoints.Add(lorriRo.FlightPlan.SelectedObjectToWaypoint(RouteWaypoints, current));
				}
			}
			foreach (lorriRo.Waypoint placeholder in airwayPlaceholders)
			{
				int index = placeholder.Index - 1;
				RouteWaypoints.RemoveAt(placeholder.Index - 1);
				placeholder.AirwayOwner.LoadToFlightPlan(ref index);
			}
		}
		// Listeners are told about the addition once, after all insertions, with no specific
		// waypoint attached.
		flightPlan.RaiseChangedEvent(new lorriRo.FlightPlan.ChangeEvent(lorriRo.FlightPlan.ChangeEventType.Added, null));
		RefreshAfterPlanChange(StringTable.Lookup(132485));
	}

	private void LoadAirwaySegment(lorriRo.FlightPlan plan, lorriRo.ArincDB.AirwayDef.SearchResult airwayResult)
	{
		// The airway is loaded starting at index Route.Count, i.e. appended. The result's entry
		// and required indexes bound which part of the airway is loaded.
		lorriRo.ArincDB.Airway airway = new lorriRo.ArincDB.Airway(plan, airwayResult.Airway);
		int index = plan.Route.Count;
		airway.LoadToFlightPlan(ref index, -1, airwayResult.EntryIndex, airwayResult.RequiredIndex);
	}

	/// <summary>
	/// Null controls are skipped. The whole group is shifted by one offset so that its span, from
	/// the smallest Top to the largest Bottom, is centred within height.
	/// </summary>
	private static void ArrangeControls(int height, params ControlBase[] controls)
	{
		ControlBase first = null;
		ControlBase last = null;
		foreach (ControlBase control in controls)
		{
			if (control != null)
			{
				if (first == null || control.Top < first.Top)
				{
					first = control;
				}
				if (last == null || control.Bottom > last.Bottom)
				{
					last = control;
				}
			}
		}
		// If every control is null, there is nothing to measure or move.
		if (first == null)
		{
			return;
		}
		int offset = ComputeCenteredOffset(height, first.Top, last.Bottom);
		foreach (ControlBase control in controls)
		{
			if (control != null)
			{
				control.Top += offset;
			}
		}
	}

	/// <summary>
	/// Example: available 40, start 5, end 25. The span is 20, and (40 - 20) / 2 - 5 gives 5, so
	/// the group moves to 10..30 with 10 free above and below. If the span exceeds the height the
	/// offset still centres it, e.g. available 10 gives -10, so the group moves to -5..15.
	/// </summary>
	private static int ComputeCenteredOffset(int available, int start, int end)
	{
		int span = end - start;
		return (available - span) / 2 - start;
	}

	private void ClearRoute()
	{
		RouteWaypoints.RefreshRoute(true);
		RefreshAfterPlanChange(StringTable.Lookup(132499));
	}

	public partial class ChartImageFactory : ControlBase
	{
		public static ThemedPen PlainSymbol;

		public static ThemedPen DepartureSymbol;

		public static ThemedPen ArrivalSymbol;

		public static ThemedPen BluePen;

		private static Bitmap ButtonImage;

		private static Bitmap HighlightIcon;

		protected PushButton ChartButton;

		protected ImageLayer2 iconControl;

		protected LabelLayer PlateLabel;

		protected LabelLayer AirportLabel;

		public lorriRo.ArincDB.ILoadedRoutePath RoutePath;

		public lorriRo.ArincDB.Airway Airway;

		public lorriRo.ArincDB.ILoadedProcedure Procedure;

		private lorriRo.Waypoint[] PathWaypoints;

		private PathChangedHandler PathChanged;

		private static lorriRo.iColor NoteColor;

		private static ThemeBrush BackgroundBrush;

		private static int ButtonSpacing;

		private static lorriRo.AlphaBitmap ChartIcon;

		private lorriRo.Altitude LastAltitude = lorriRo.Altitude.Null;

		private int LabelOffset = 53;

		private static BitmapFont LabelFill;

		private static BitmapFont SelectedFill;

		private static BitmapFont PlateFill;

		/// <summary>
		/// A path that is not a procedure, such as an airway, gets BluePen. Approach plates get
		/// PlainSymbol and departure plates get DepartureSymbol. Every other plate type falls
		/// through to ArrivalSymbol.
		/// </summary>
		public static ThemedPen GetSymbolForRoute(lorriRo.ArincDB.ILoadedRoutePath routePath)
		{
			lorriRo.ArincDB.ILoadedProcedure procedure = routePath as lorriRo.ArincDB.ILoadedProcedure;
			if (procedure == null)
			{
				return BluePen;
			}
			lorriRo.Charts.Type plateType = procedure.PlateType;
			if (plateType == lorriRo.Charts.Type.Approach)
			{
				return PlainSymbol;
			}
			if (plateType == lorriRo.Charts.Type.Departure)
			{
				return DepartureSymbol;
			}
			return ArrivalSymbol;
		}

		private void LoadImages()
		{
			// The bitmaps are static and shared by all instances. They are loaded on the first
			// construction only, and a null ButtonImage marks them as not yet loaded.
			if (ButtonImage == null)
			{
				ButtonImage = lorriRo.Bitmaps.LoadFromFile(lorriRo.Constants.ImagesDir + StringTable.Lookup(132579));
				HighlightIcon = lorriRo.Bitmaps.LoadFromFile(lorriRo.Constants.ImagesDir + StringTable.Lookup(132591));
			}
		}

		private ImageLayer2 CreateIconControl(int top)
		{
			// The bitmap is chosen from night mode at creation time. The icon sits 2 pixels from
			// the left and clicking it calls OnChartClicked.
			Bitmap bitmap = AppState.IsNightMode ? HighlightIcon : ButtonImage;
			int left = 2;
			Rectangle bounds = new Rectangle(left, top, bitmap.Width, bitmap.Height);
			iconControl = this.AddControl<ImageLayer2>(new ImageLayer2(bounds, null));
			iconControl.ImageBitmap = bitmap;
			iconControl.IsSelectable = true;
			iconControl.Click += OnChartClicked;
			return iconControl;
		}

		/// <summary>
		/// The constructor is private, so instances come only from here. That guarantees
		/// BuildLayout runs right after the fields are set.
		/// </summary>
		public static ChartImageFactory Create(lorriRo.ArincDB.ILoadedRoutePath routePath, List<lorriRo.Waypoint> waypoints, FieldNotifier notifier)
		{
			ChartImageFactory chartImageFactory = new ChartImageFactory(routePath, waypoints, notifier);
			chartImageFactory.BuildLayout();
			return chartImageFactory;
		}

		private ChartImageFactory(lorriRo.ArincDB.ILoadedRoutePath routePath, List<lorriRo.Waypoint> waypoints, FieldNotifier notifier)
		{
			LoadImages();
			RoutePath = routePath;
			Airway = routePath as lorriRo.ArincDB.Airway;
			Procedure = routePath as lorriRo.ArincDB.ILoadedProcedure;
			// The array copy keeps this row's waypoints fixed even if the caller later changes its
			// list.
			PathWaypoints = waypoints.ToArray();
			Parent = notifier;
		}

		public override int Height
		{
			get
			{
				return base.Height;
			}
			set
			{
				// Re-layout happens only when the height actually changes.
				if (base.Height == value)
				{
					return;
				}
				base.Height = value;
				RefreshLayout();
			}
		}

		/// <summary>
		/// The three groups are centred separately. The two labels move as one block, keeping their
		/// spacing.
		/// </summary>
		private void RefreshLayout()
		{
			RoutePanel.ArrangeControls(Height, iconControl);
			RoutePanel.ArrangeControls(Height, PlateLabel, AirportLabel);
			RoutePanel.ArrangeControls(Height, ChartButton);
		}

		/// <summary>
		/// Handlers are combined and removed without a lock. If PathChanged changed between the
		/// read and the compare-exchange, the loop retries with the newer value, so no concurrent
		/// change is lost.
		/// </summary>
		public event PathChangedHandler Clicked
		{
			add
			{
				PathChangedHandler current = PathChanged;
				PathChangedHandler original;
				do
				{
					original = current;
					PathChangedHandler combined = (PathChangedHandler)Delegate.Combine(original, value);
					current = Interlocked.CompareExchange(ref PathChanged, combined, original);
				}
				while (current != original);
			}
			remove
			{
				PathChangedHandler current = PathChanged;
				PathChangedHandler original;
				do
				{
					original = current;
					PathChangedHandler reduced = (PathChangedHandler)Delegate.Remove(original, value);
					current = Interlocked.CompareExchange(ref PathChanged, reduced, original);
				}
				while (current != original);
			}
		}

		/// <summary>
		/// The row itself can never be selected, and assignments to IsSelectable are ignored.
		/// </summary>
		public override bool IsSelectable
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		public override string ToString()
		{
			return StringTable.Lookup(132545) + Procedure + StringTable.Lookup(36245) + Area + StringTable.Lookup(36248);
		}
	}
}
