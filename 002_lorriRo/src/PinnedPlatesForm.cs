/*
 * A dialog lists, for each route waypoint marked as a take-off location with a valid airport, that
 * airport's STAR, approach and departure plates, with toggle icons to load or unload procedures
 * and labels that open charts. PrepareRoute closes competing forms, makes sure an active flight
 * plan exists, registers the instance in the static Current and requests a refresh. RefreshPlates
 * calls RebuildPinnedPlates to group pinned plates into WaypointPlates by waypoint id or airport
 * code, then builds one section per airport with CreateAirportSection and AddPlatesToSection. A
 * static PlanChanged handler refreshes the visible Current instance on the next tick, and the
 * scroll offset is static so it carries over between instances.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal class PinnedPlatesForm : FormBase
{
	public static PinnedPlatesForm Current;
	public static iColor HighlightColor;
	public static ThemedPen HighlightPen;
	public static iColor BorderColor;
	private PlateDialogResult _Result;
	protected PushButton showPlatesButton;
	protected PushButton showProceduresButton;
	protected PushButton showLinksButton;
	private bool _WasShown;
	private bool _IsClosing;
	/// <summary>
	/// Shared by all instances: OnFormClosed saves the content scroll position here and
	/// PrepareRoute restores it, so reopening the dialog returns to the same place.
	/// </summary>
	private static int _SavedScrollOffset;
	private bool _IsPortrait;
	public static int NoIndex;
	private FlightPlan _FlightPlan;
	/// <summary>
	/// Keyed by waypoint IdNumber and filled by RebuildPinnedPlates. RefreshPlates looks sections
	/// up here by the route waypoint's id.
	/// </summary>
	private Dictionary<int, WaypointPlates> _PlatesByWaypoint;
	/// <summary>
	/// Holds pinned plates for which FindWaypointToLoadProcedure found no route waypoint, keyed by
	/// airport code.
	/// </summary>
	private Dictionary<string, WaypointPlates> _PlatesByAirport;
	private static ThemeBrush _LabelBrush;
	private static ThemeBrush _PlateBrush;
	private static ThemedPen _SeparatorPen;
	private static bool _IsCompactPortrait;

	static PinnedPlatesForm()
	{
		HighlightColor = new iColor(iColors.Black, iColors.Gray_Light);
		HighlightPen = new ThemedPen(new iColor(Color.FromArgb(42, 20, 0), iColors.Gray_Light), 1f);
		BorderColor = new iColor(iColors.Gray_Dark, iColors.Black);
		NoIndex = -1;
		_LabelBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
		_PlateBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker2));
		_SeparatorPen = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Light));
		// The subscription is made once per type rather than per instance, so the handler is
		// static and reaches the open form through Current.
		AppState.PlanChanged += OnPlanChanged;
		_IsCompactPortrait = Constants.IsPortraitMode && Constants.IsCompactLayout;
	}

	/// <summary>
	/// The dictionaries are created here, before any refresh can call RebuildPinnedPlates.
	/// </summary>
	protected PinnedPlatesForm(IForm owner) : base(owner, true)
	{
		_IsPortrait = Constants.IsCompactLayout && Constants.IsPortraitMode;
		_PlatesByWaypoint = new Dictionary<int, WaypointPlates>();
		_PlatesByAirport = new Dictionary<string, WaypointPlates>();
		BuildLayout();
	}

	protected PinnedPlatesForm() : this(null)
	{
	}

	/// <summary>
	/// Blocks in ShowDialog, then returns _Result, which BuildLayout resets to None.
	/// </summary>
	public PlateDialogResult ShowAndGetResult()
	{
		ShowDialog();
		return _Result;
	}

	public static PinnedPlatesForm Create(IForm owner)
	{
		return new PinnedPlatesForm(owner);
	}

	public WaypointList Route
	{
		get
		{
			return AppState.ActiveFlightPlan.Route;
		}
	}

	/// <summary>
	/// Clears the form and lays out, from top to bottom, a draggable title, a content panel and one
	/// row of three buttons. The buttons are positioned relative to Content, so Content has to be
	/// created before them.
	/// </summary>
	protected void BuildLayout()
	{
		ClearContent();

		int sideMargin = 5;
		int contentWidth = Constants.Width - 2 * sideMargin;
		int x = sideMargin;
		int startY = 10;
		int titleHeight = PushButton.DefaultSize + 5;

		LabelLayer title = this.AddControl(new LabelLayer(StringTable.Lookup(157616), new Rectangle(x - 2, startY - 8, Width - 10, titleHeight), 0, FontScaling.Font16Bold, null, null));
		title.TextColor = (iColor)(AppState.IsNightMode ? iColors.Black : iColors.Gray_Lighter2);
		title.CanTouchDrag = true;
		title.CanMouseDrag = true;

		startY += titleHeight + 5;
		// The content panel fills the space under the title and leaves one button height plus 25
		// pixels for the button row.
		int contentHeight = Height - startY - (PushButton.DefaultSize + 25);
		bool isSmallArea = Constants.Width < 540;

		Content = new ContentPanel2((IForm)this, x, startY, contentWidth, contentHeight, isSmallArea);
		this.AddControl(new OutlinedLayer(new Rectangle(x - 3, startY - 2, Content.Width + Content.LeftMargin + 4, Content.Height + 4), null)).OutlinePen = MapStyleCatalog.BlackPen2;

		// Example: with a Width of 620, the first two buttons are 600 / 3 + 10 = 210 wide and the
		// third is 30 narrower, at 180.
		int buttonWidth = (Width - 20) / 3;
		buttonWidth += 10;
		x = 5;

		showPlatesButton = CreateBottomButton(StringTable.Lookup(157584), OnShowPlatesClick, buttonWidth, ref x);
		showPlatesButton.Height += 15;
		showProceduresButton = CreateBottomButton(StringTable.Lookup(190049), OnShowProceduresClick, buttonWidth, ref x);
		showProceduresButton.Highlighted = true;
		showProceduresButton.Height += 15;
		buttonWidth -= 30;
		showLinksButton = CreateBottomButton(StringTable.Lookup(59037), OnShowLinksClick, buttonWidth, ref x);
		showLinksButton.Height += 15;
		ControlBase.GroupButtons(showPlatesButton, showProceduresButton, showLinksButton);

		_Result = PlateDialogResult.None;
		FinishLayout();
	}

	/// <summary>
	/// Places a button just below Content and advances x past it with a 5-pixel gap, so the order
	/// of calls fixes the left-to-right order.
	/// </summary>
	private PushButton CreateBottomButton(string text, Action<ControlBase, Point> action, int width, ref int x)
	{
		int y = Content.Bottom + 5;
		PushButton button = CreateButton(text, x, y, width, action);
		x = button.RightEdge + 5;
		return button;
	}

	/// <summary>
	/// The order of steps matters. Competing forms close and settings popups are dismissed first. A
	/// missing flight plan is created before Route is read, because Route dereferences
	/// AppState.ActiveFlightPlan. Only then is the instance registered as Current and a refresh
	/// requested.
	/// </summary>
	protected override bool PrepareRoute()
	{
		FormBase.CloseForms(RoutePanel.Instance, RouteForm.Instance, PlateGroup.Current, AirspaceCheckForm.Current, WindsForm.Current);

		if (lorriRo.Winds.Database.IsReadyForUse)
		{
			lorriRo.Winds.Database.Instance.SetQueryMinutesAheadToDefault(false);
		}

		AppServices.AppSettings.ClosePopups();
		AppServices.AppSettings.PrepareRouteChange();
		AppState.MainForm.CenterAndMaximizeChildForm(this);

		if (AppState.ActiveFlightPlan == null)
		{
			AppState.ActiveFlightPlan = new FlightPlan();
			// The guessed departure point is appended to the new plan only when it is an airport
			// landing.
			Waypoint departurePoint = FlightPlan.GuessDeparturePoint(Route, AppState.Gps.Speed, AppState.StateStore.CurrentLocation);
			if (departurePoint.IsAirportLanding)
			{
				AppState.ActiveFlightPlan.AppendRoutePoint(departurePoint, true);
			}
		}
		Route.UpdateRouteData();

		_WasShown = true;
		_IsClosing = false;
		Current = this;
		ContentCanvas.ArmClickWindow();
		RequestRefresh();
		// The saved offset is applied after the refresh request, which restores the previous
		// scroll position.
		Content.ViewportOffset = _SavedScrollOffset;

		return base.PrepareRoute();
	}

	protected override void OnFormEvent(EventArgs e)
	{
		base.OnFormEvent(e);
	}

	protected override void OnFormClosed()
	{
		// Captured before base.OnFormClosed runs, so the next instance can restore it.
		_SavedScrollOffset = Content.ViewportOffset;
		base.OnFormClosed();
		AppState.Map.StartRendering(this, StringTable.Lookup(157666));
		lorriRo.Application.AutoTaxiController.NotifyFlightPlanFormClosed();
		AppState.ActiveFlightPlan.SaveActive();
	}

	private void OnShowLinksClick(ControlBase _, Point __)
	{
		ShowOnMapAndClose();
	}

	private void ShowOnMapAndClose()
	{
		try
		{
			AppState.Map.SetMapChanged(StringTable.Lookup(135974));
			AppState.MapEventRouter.RaiseRouteChanged();
			Close();
		}
		catch (Exception ex)
		{
			Log.ErrorLimited(StringTable.Lookup(157693), ex);
		}
	}

	/// <summary>
	/// Asks for confirmation. Only a Yes answer clears every pinned plate from the active plan,
	/// saves it and refreshes the dialog.
	/// </summary>
	private void OnShowPlatesClick(ControlBase _, Point __)
	{
		iMessageBox.HighlightButtonIndex = 2;
		iDialogResult answer = iMessageBox.ShowModal(null, StringTable.Lookup(157232), StringTable.Lookup(157205), iMessageBox.Buttons.YesNo, StringTable.Lookup(157584), StringTable.Lookup(56644));
		if (answer != iDialogResult.Yes)
			return;

		AppState.ActiveFlightPlan.ClearAllPinnedPlates(true);
		AppState.ActiveFlightPlan.SaveActive();
		NotifyShareStatus(StringTable.Lookup(138248));

		if (FlightPlan.IsSharingToOtherDevicesNow)
		{
			lorriRo.Data.DataSharing.Instance.ShareFlightPlan(AppState.ActiveFlightPlan, false);
		}
	}

	private void OnShowProceduresClick(ControlBase _, Point __)
	{
		Close();
		AppServices.AppSettings.ShowProcedures();
	}

	/// <summary>
	/// Recomputes flight plan statistics, refreshes this form, re-renders the canvas with the given
	/// reason, and pushes the active plan to other devices when sharing is on.
	/// </summary>
	internal void NotifyShareStatus(string reason)
	{
		AppState.FlightInfo.UpdateFlightPlanStats(true);
		RequestRefresh();
		ContentCanvas.RequestRender(reason);

		if (FlightPlan.IsSharingToOtherDevicesNow)
		{
			lorriRo.Data.DataSharing.Instance.ShareFlightPlan(AppState.ActiveFlightPlan, false);
		}
	}

	/// <summary>
	/// Rebuilds both lookups from the active plan's pinned plates and skips any plate the plan
	/// cannot load. The first/last flags are set when a group is created and are not updated by
	/// later plates in the same group. Each plate is loaded, then passed to Assign, which picks its
	/// slot.
	/// </summary>
	private void RebuildPinnedPlates()
	{
		_PlatesByWaypoint.Clear();
		_PlatesByAirport.Clear();

		foreach (lorriRo.Charts.FileSet fileSet in AppState.ActiveFlightPlan.PinnedPlates)
		{
			if (!_FlightPlan.CanProcedureBeLoaded(fileSet, true)) continue;

			Waypoint waypoint = _FlightPlan.FindWaypointToLoadProcedure(fileSet);
			bool hasWaypoint = waypoint != null;
			bool isAirportLanding = hasWaypoint && waypoint.IsAirportLanding;

			WaypointPlates plates;
			if (waypoint != null)
			{
				if (!_PlatesByWaypoint.TryGetValue(waypoint.IdNumber, out plates))
				{
					// In this code a waypoint counts as the first leg when its Index is 1.
					bool isFirst = waypoint != null && waypoint.Index == 1;
					bool isLast = waypoint == AppState.ActiveFlightPlan.Route.LastWaypoint;
					plates = new WaypointPlates {
													Airport = fileSet.Airport,
													HasWaypoint = hasWaypoint,
													IsAirportLanding = isAirportLanding,
													IsFirstLeg = isFirst,
													IsLastWaypoint = isLast
												};
					_PlatesByWaypoint.Add(waypoint.IdNumber, plates);
				}
			}
			else if (!_PlatesByAirport.TryGetValue(fileSet.AirportCode, out plates))
			{
				bool isFirst = waypoint != null && waypoint.Index == 1;
				bool isLast = waypoint == AppState.ActiveFlightPlan.Route.LastWaypoint;
				plates = new WaypointPlates {
												Airport = fileSet.Airport,
												HasWaypoint = hasWaypoint,
												IsAirportLanding = isAirportLanding,
												IsFirstLeg = isFirst,
												IsLastWaypoint = isLast
											};
				_PlatesByAirport.Add(fileSet.AirportCode, plates);
			}

			fileSet.Load();
			plates.Assign(AppState.ActiveFlightPlan, fileSet);
		}
	}

	/// <summary>
	/// With a selected plate, hasAnyPlates is true and the result says whether that chart has an
	/// ARINC procedure. Without one, the result is true if any of the airport's charts of this type
	/// has a procedure. Example: three approach charts where only one has a procedure gives true,
	/// with hasAnyPlates true.
	/// </summary>
	private bool ArePlatesAvailable(Airport.Header airport, lorriRo.Charts.Type chartType, lorriRo.Charts.FileSet selectedPlate, out bool hasAnyPlates)
	{
		if (selectedPlate != null)
		{
			hasAnyPlates = true;
			return ArincDB.Instance.GetProcedureForChart(selectedPlate) != null;
		}

		lorriRo.Charts.ChartList charts = lorriRo.Charts.AirportCharts.GetCharts((string)airport.AirportCode, airport.State, chartType);
		hasAnyPlates = charts.Count > 0;
		if (!hasAnyPlates)
		{
			return false;
		}

		foreach (lorriRo.Charts.FileSet fileSet in charts)
		{
			if (ArincDB.Instance.GetProcedureForChart(fileSet) != null)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Adds one row: an optional toggle icon and a label button that carries the plate, or a
	/// PlateListItem, as Data. It returns false and adds nothing only when no plate is selected and
	/// the airport has no charts of this type. Each row advances y by the row size plus 5; for
	/// example, a DefaultSize of 40 gives a size of 52 and a step of 57.
	/// </summary>
	private bool AddPlatesToSection(OutlinedLayer section, Airport.Header airport, lorriRo.Charts.Type chartType, lorriRo.Charts.FileSet fileSet,
										int x, ref int y, bool enabled, bool isFirstLeg, bool isLastWaypoint)
	{
		int size = (int)(1.3 * PushButton.DefaultSize);
		object tag = fileSet;

		bool hasAnyPlates;
		bool showIcon = ArePlatesAvailable(airport, chartType, fileSet, out hasAnyPlates) & enabled;
		if (showIcon)
		{
			// The icon is hidden for a STAR or approach on a first-leg waypoint, and for a
			// departure on the last waypoint.
			if (isFirstLeg && (chartType == lorriRo.Charts.Type.STAR || chartType == lorriRo.Charts.Type.Approach))
			{
				showIcon = false;
			}
			if (isLastWaypoint && chartType == lorriRo.Charts.Type.Departure)
			{
				showIcon = false;
			}
		}

		string text;
		if (fileSet != null)
		{
			tag = fileSet;
			text = chartType + StringTable.Lookup(44962) + fileSet.NiceName;
		}
		else
		{
			if (!hasAnyPlates) return false;

			// With no plate chosen, the row is tagged with airport and type, and the click
			// handlers branch on this Data type to show a chart list instead.
			PlateListItem item = default(PlateListItem);
			item.Airport = airport;
			item.ChartType = chartType;
			tag = item;
			text = chartType + StringTable.Lookup(157297);
		}

		if (showIcon)
		{
			ToggleImageButton icon = section.AddControl(new ToggleImageButton("", null, new Rectangle(x, y - 3, size, size), StringTable.Lookup(160006)));
			icon.outerPadding = 0;
			icon.innerPadding = 0;
			icon.iconSize = 0;
			icon.imageGap = 0;
			icon.Data = tag;
			// Checked only when this plate's procedure is already loaded into the active flight
			// plan.
			icon.IsChecked = fileSet != null && fileSet.IsProcedureLoaded(AppState.ActiveFlightPlan);
			icon.Click += OnPlateIconClick;
		}

		// The label always starts 50 pixels right of the icon column, even when no icon is shown,
		// so labels line up across rows.
		x += 50;

		section.AddControl(new PushButton(text, new Rectangle(x, y, section.ClientWidth - x - 4, size), OnPlateLabelClick)).Data = tag;

		y = y + (size + 5);

		return true;
	}

	/// <summary>
	/// For a specific plate, closes the dialog, pins the plate and opens its chart. Otherwise it
	/// opens the list of the airport's charts of that type.
	/// </summary>
	private void OnPlateLabelClick(ControlBase _, Point __)
	{
		var fileSet = _.Data as lorriRo.Charts.FileSet;
		if (fileSet != null)
		{
			Close();
			AppState.ActiveFlightPlan.SetPlatePinning(true, fileSet, false, true);
			AppServices.AppSettings.ShowChart(fileSet.Airport, fileSet.ChartType, fileSet, false, true);
			return;
		}

		ShowPlateList((PlateListItem)_.Data);
	}

	private void ShowPlateList(PlateListItem item)
	{
		Airport.Header airport = item.Airport;
		lorriRo.Charts.ChartList chartList = lorriRo.Charts.AirportCharts.Create(airport.AirportCode.StringValue, airport.State).GetListByType(item.ChartType);
		lorriRo.Charts.Menu.SelectFromPlateList((string)item.Airport.AirportCode + StringTable.Lookup(43275) + item.ChartType, airport, item.ChartType, null, false, chartList, false, true, true);
	}

	/// <summary>
	/// Works as a toggle. The plate is pinned first. If its procedure is already loaded, it is
	/// unassigned and the dialog stays open, refreshed. Otherwise, when the airport is on the
	/// route, that waypoint is made a landing if needed, the dialog closes and the chart opens. If
	/// the airport is not on the route, the method returns with only the pin applied.
	/// </summary>
	private void OnPlateIconClick(ControlBase _, Point point)
	{
		var fileSet = _.Data as lorriRo.Charts.FileSet;
		if (fileSet != null)
		{
			AppState.ActiveFlightPlan.SetPlatePinning(true, fileSet, false, true);
			ArincDB.ILoadedProcedure procedure = AppState.ActiveFlightPlan.GetLoadedPlateProcedure(fileSet);
			if (procedure != null)
			{
				procedure.UnAssign(StringTable.Lookup(157249), true);
				NotifyShareStatus(StringTable.Lookup(157050));
				return;
			}

			Waypoint waypoint = AppState.ActiveFlightPlan.FindAirportWaypoint(fileSet.AirportCode);
			if (waypoint == null) return;

			if (!waypoint.IsAirportLanding)
			{
				FlightPlan.Select_ToggleLanding(Coordinate.Null, point, waypoint);
			}
			Close();
			AppServices.AppSettings.ShowChart(fileSet.Airport, fileSet.ChartType, fileSet, true, true);
			return;
		}

		((ToggleImageButton)_).IsChecked = false;
		ShowPlateList((PlateListItem)_.Data);
	}

	/// <summary>
	/// Builds an airport's outlined section with a clickable title, and returns through bottom the
	/// y where rows start. The height of 100 is a placeholder that RefreshPlates replaces once the
	/// rows are added.
	/// </summary>
	private OutlinedLayer CreateAirportSection(Airport.Header airport, int x, int y, out int bottom)
	{
		ThemeBrush background = AppState.IsNightMode ? ColorPalette.GrayDarker : ColorPalette.GrayLighter;

		OutlinedLayer section = new OutlinedLayer(new Rectangle(2, y, Content.Width - 6, 100), null);
		section.OutlinePen = AppState.IsNightMode ? MapStyleCatalog.GrayPen2 : MapStyleCatalog.BlackPen2;
		section.BackBrush = background;
		bottom = 2;

		string name = (string)airport.AirportName;
		x += 5;

		int maxLength;
		// Example: a client width of 450 on a non-high-density screen gives maxLength 20, so a
		// 30-character name keeps its first 18 characters plus the looked-up suffix.
		if (section.ClientWidth < 500)
		{
			maxLength = FontScaling.isHighDensity ? 18 : 20;
		}
		else
		{
			maxLength = FontScaling.isHighDensity ? 23 : 26;
		}
		if (name.Length > maxLength)
		{
			name = name.Substring(0, maxLength - 2) + StringTable.Lookup(43433);
		}

		LabelLayer title = section.AddControl(new LabelLayer((string)airport.AirportCode + StringTable.Lookup(44962) + name, new Rectangle(x, bottom, section.ClientWidth - x - 10, 45), 0, FontScaling.Font16BoldUnderline, null, iColors.UI.TextLink));
		title.IsActive = true;
		title.Data = airport;
		title.Click += OnAirportTitleClick;
		bottom = title.BottomEdge + 5;

		return section;
	}

	/// <summary>
	/// Closes the dialog and centres the map on the airport stored in the title's Data.
	/// </summary>
	private void OnAirportTitleClick(ControlBase _, Point __)
	{
		Close();
		var airport = (Airport.Header)_.Data;
		AppServices.AppSettings.ShowOnMap(airport.Location, airport, false);
	}

	/// <summary>
	/// Rebuilds all content between BeginUpdate and an EndUpdate in the finally block. If building
	/// fails, the error is logged and the content may be partial.
	/// </summary>
	protected override void RefreshPlates()
	{
		base.RefreshPlates();
		_FlightPlan = AppState.ActiveFlightPlan;
		try
		{
			BeginUpdate();
			Content.ClearControls();
			bool anyShown = false;
			RebuildPinnedPlates();
			int sectionY = 10;
			int x = 2;

			foreach (Waypoint waypoint in _FlightPlan.Route)
			{
				// Only waypoints marked as take-off locations with a valid associated airport get
				// a section.
				if (!waypoint.IsTakeOffLocation) continue;

				Airport.Header airport = waypoint.GetAssociatedAirport(false);
				if (!airport.IsValid) continue;

				int y;
				OutlinedLayer section = CreateAirportSection(airport, x, sectionY, out y);
				bool shown = false;

				if (lorriRo.Charts.AirportCharts.Create(airport.AirportCode.StringValue, airport.State).ArePlatesMissing)
				{
					shown = true;
					LabelLayer message = section.AddControl(new LabelLayer(StringTable.Lookup(157150) + airport.State + StringTable.Lookup(156715), new Rectangle(x, y, section.ClientWidth - 2 * x, PushButton.DefaultSize), 0, FontScaling.Font14BoldUnderline, null, (iColor)iColors.Red_Dim));
					message.IsActive = true;
					message.Click += OnMissingPlatesClick;
					y += PushButton.DefaultSize + 5;
				}
				else
				{
					WaypointPlates plates;
					if (!_PlatesByWaypoint.TryGetValue(waypoint.IdNumber, out plates))
					{
						// A waypoint with no pinned plates gets an empty group, so every flag is
						// false and each row offers the airport's available charts.
						plates = new WaypointPlates { Airport = airport };
					}

					// Arrival rows need a preceding waypoint, so they start from Index 2. A
					// departure row is skipped on the route's last waypoint. For example, the
					// first waypoint shows only its departure row.
					if (waypoint.Index > 1)
					{
						shown |= AddPlatesToSection(section, airport, lorriRo.Charts.Type.STAR, plates.StarFileSet, x, ref y, true, plates.IsFirstLeg, plates.IsLastWaypoint);
						shown |= AddPlatesToSection(section, airport, lorriRo.Charts.Type.Approach, plates.ApproachFileSet, x, ref y, true, plates.IsFirstLeg, plates.IsLastWaypoint);
					}
					if (waypoint != waypoint.Route.LastWaypoint)
					{
						shown |= AddPlatesToSection(section, airport, lorriRo.Charts.Type.Departure, plates.DepartureFileSet, x, ref y, true, plates.IsFirstLeg, plates.IsLastWaypoint);
					}
				}

				// A section is added only if at least one row was created. Its height comes from
				// the final y, and the next section starts 7 pixels below it.
				if (shown)
				{
					anyShown = true;
					Content.AddControl(section);
					section.Height = y + 5;
					sectionY = section.BottomEdge + 7;
				}
			}

			if (!anyShown)
			{
				Content.AddControl(new LabelLayer(StringTable.Lookup(157261), new Rectangle(10, 10, Content.Width - 20, 60), 0, FontScaling.Font14Bold, null, (iColor)iColors.Red_Pale));
			}

			// The clear-all button is enabled only while the plan has pinned plates.
			showPlatesButton.Enabled = AppState.ActiveFlightPlan.PinnedPlates.Count > 0;
			AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
		}
		catch (Exception ex)
		{
			Log.ErrorLimited(StringTable.Lookup(157371), ex);
		}
		finally
		{
			EndUpdate();
		}

		AppState.Map.SetMapChanged(StringTable.Lookup(157419));
		Content.Invalidate();
	}

	private void OnMissingPlatesClick(ControlBase _, Point __)
	{
		Close();
		lorriRo.Application.MainMenuController.Select_CheckForUpdates(Coordinate.Null, Platform.Instance.MousePosition, null);
	}

	/// <summary>
	/// Defers the refresh to the next tick, and only when an instance is current and visible.
	/// </summary>
	private static void OnPlanChanged(FlightPlan plan)
	{
		if (Current != null && Current.Visible)
		{
			Platform.Instance.ExecuteOnNextTick(new Action(Current.RequestRefresh));
		}
	}

	public void OnWaypointChosen(Coordinate location, Point point, Waypoint waypoint)
	{
		try
		{
			AppServices.AppSettings.ShowOnMap(waypoint.Location, waypoint, false);
			Close();
		}
		catch (Exception ex)
		{
			Log.ErrorLimited(StringTable.Lookup(137771), waypoint, ex);
		}
	}

	/// <summary>
	/// Holds one primary plate slot each for STAR, approach and departure, plus an ordered list of
	/// extra plates.
	/// </summary>
	private class WaypointPlates
	{
		public Airport.Header Airport;
		public bool IsFirstLeg;
		public bool IsLastWaypoint;
		public bool HasWaypoint;
		public bool IsAirportLanding;

		public lorriRo.Charts.FileSet StarFileSet;

		public lorriRo.Charts.FileSet ApproachFileSet;

		public lorriRo.Charts.FileSet DepartureFileSet;

		private List<lorriRo.Charts.FileSet> _ExtraPlates;

		/// <summary>
		/// Any type other than Approach or Departure maps to the STAR slot.
		/// </summary>
		public lorriRo.Charts.FileSet GetFileSet(lorriRo.Charts.Type type)
		{
			if (type == lorriRo.Charts.Type.Approach)
				return ApproachFileSet;
			if (type == lorriRo.Charts.Type.Departure)
				return DepartureFileSet;
			return StarFileSet;
		}

		/// <summary>
		/// Places a plate in a slot or among the extras. At a non-landing airport, every plate goes
		/// to the extras. If the slot is taken and the new plate's procedure is not loaded, the new
		/// plate goes to the extras. If it is loaded, the occupant is inserted at the front of the
		/// extras and the new plate takes the slot, unless a first-leg or last-waypoint flag blocks
		/// that type. Example: the approach slot holds A, and B's approach is loaded on a non-first
		/// leg, so A moves to the front of the extras and B takes the slot.
		/// </summary>
		public void Assign(FlightPlan plan, lorriRo.Charts.FileSet item)
		{
			bool isProcedureLoaded = item.IsProcedureLoaded(plan);

			if (!IsAirportLanding)
			{
				TrackPlate(item, false);
				return;
			}

			var chartType = item.ChartType;
			var current = GetFileSet(chartType);

			if (current != null && isProcedureLoaded)
			{
				TrackPlate(current, true);
			}

			if (!isProcedureLoaded && current != null)
			{
				TrackPlate(item, false);
				return;
			}

			if (chartType == lorriRo.Charts.Type.Approach && !IsFirstLeg)
			{
				ApproachFileSet = item;
				return;
			}

			if (chartType == lorriRo.Charts.Type.STAR && !IsFirstLeg)
			{
				StarFileSet = item;
				return;
			}

			if (chartType == lorriRo.Charts.Type.Departure && !IsLastWaypoint)
			{
				DepartureFileSet = item;
				return;
			}

			TrackPlate(item, false);
		}

		private void TrackPlate(lorriRo.Charts.FileSet value, bool isProcedureLoaded)
		{
			if (value == null) return;

			if (_ExtraPlates == null)
			{
				_ExtraPlates = new List<lorriRo.Charts.FileSet>();
			}

			// Passing true puts the plate at the front of the list; otherwise it is appended.
			if (isProcedureLoaded) _ExtraPlates.Insert(0, value);
			else _ExtraPlates.Add(value);
		}

		/// <summary>
		/// Yields nothing when no extras were tracked.
		/// </summary>
		public IEnumerable<lorriRo.Charts.FileSet> EnumerateFileSets()
		{
			if (_ExtraPlates == null)
				yield break;

			foreach (var fileSet in _ExtraPlates)
			{
				yield return fileSet;
			}
		}
	}

	public enum PlateDialogResult
	{
		None = 0,
		Accept = 1,
		Cancel = 2,
	}

	/// <summary>
	/// The Data tag on rows that have no chosen plate, telling the click handlers which airport and
	/// chart type to list.
	/// </summary>
	private struct PlateListItem
	{
		public Airport.Header Airport;
		public lorriRo.Charts.Type ChartType;
	}
}
