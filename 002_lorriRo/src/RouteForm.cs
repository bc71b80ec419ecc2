/*
 * Runs a side panel for viewing and changing the target altitude of the selected waypoint in the
 * active flight plan's route. Open creates the single instance, centres the map and shows the form
 * on the next tick. OnStarting then binds to AppState.ActiveFlightPlan, chooses a waypoint and
 * subscribes to plan, route and edit events, and the handlers keep CurrentWaypoint matched to the
 * route selection and redraw the display. The up and down buttons change altitude through
 * StepAltitude on a tap or SetCurrentWaypointToAltitude while held, and both paths end in
 * SetAltitude, which stores the value, syncs the winds query altitude and raises an Edited change.
 * RestoreSettings clears Instance, removes the subscriptions and saves the plan.
 */
using System;
using System.Drawing;
using lorriRo;
using lorriRo.MapLayers;

class RouteForm : FormBase
{
    /// <summary>
    /// The open form, set by Open and OnStarting and cleared in RestoreSettings, so other code can
    /// reach the current route editor or find that none is open.
    /// </summary>
    public static RouteForm Instance = null;

    public const int SnapIncrementFeet = 500;

    public static Altitude DefaultAltitude = Altitude.FromFeet(4000);

    /// <summary>
    /// Used for normal altitude text; warningFont replaces it when terrain clearance is at or below
    /// the warning threshold in UpdateAltitudeDisplay.
    /// </summary>
    private static BitmapFont normalFont = FontScaling.Font16Regular;
    private static BitmapFont warningFont = FontScaling.Font16Bold;

    private Coordinate priorPosition;
    public bool openedFromMap;
    private FlightPlan activePlan;
    private Waypoint currentWaypoint;

    private TextField altitudeField;
    private LabelLayer groundElevationLabel;
    private LabelLayer groundCaptionLabel;
    private PushButton altitudeUpButton;
    private PushButton altitudeDownButton;
    private LabelLayer altitudeCaptionLabel;

    /// <summary>
    /// Set just before WaypointList_SelectionChanged re-selects a waypoint itself, so the next
    /// selection event, caused by that re-selection, is ignored once instead of being handled
    /// again.
    /// </summary>
    private bool reselectingWaypoint;
    private bool windsWereEnabled;
    private Altitude displayedAltitude;
    private bool allAltitudesNull;
    /// <summary>
    /// Stops AnnounceCurrentWaypoint from moving the map pointer again for a waypoint it has
    /// already announced.
    /// </summary>
    private Waypoint lastAnnouncedWaypoint;
    /// <summary>
    /// Last location passed to CenterMapOn; a repeat request for the same location does nothing.
    /// </summary>
    private Coordinate lastCenter;
    /// <summary>
    /// Signed count of consecutive single taps in one direction: positive for up, negative for
    /// down. StepAltitude uses its magnitude to switch from fine to coarse steps.
    /// </summary>
    private int stepCount;

    public Altitude CurrentAltitude = Altitude.Null;
    public Altitude MaxAltitude = Altitude.FromFeet(30000);
    public Altitude MinAltitude = Altitude.FromFeet(-500);
    public readonly Altitude AltitudeStep = Altitude.FromFeet(500);
    public readonly Altitude NegativeAltitudeStep = Altitude.FromFeet(-500);

    #region Properties

    /// <summary>
    /// Replaces any earlier Instance with a new form that remembers the airplane position. Show is
    /// deferred to the next platform tick, so OnStarting, which binds the flight plan, runs after
    /// this method has returned the instance to the caller.
    /// </summary>
    public static RouteForm Open(IForm parent, bool openedFromMap, Coordinate BlueAirplanePosition)
    {
        Instance = new RouteForm(parent);
        Instance.openedFromMap = openedFromMap;
        Instance.Owner = parent;
        Instance.priorPosition = BlueAirplanePosition;

        AviationMap.Instance.ShowOnMap(BlueAirplanePosition, true);

        Platform.Instance.ExecuteOnNextTick(() =>
            {
                Instance.Show();
            });

        return Instance;
    }


    public FlightPlan ActivePlan
    {
        get { return activePlan; }
        private set { activePlan = value; }
    }


    public WaypointList Route
    {
        get
        {
            if (ActivePlan == null)
                return null;

            return ActivePlan.Route;
        }
    }


    public Waypoint CurrentWaypoint
    {
        get { return currentWaypoint; }
        private set { currentWaypoint = value; }
    }


    /// <summary>
    /// Reads and writes the route's selection directly, so assigning it changes the selected
    /// waypoint and can raise SelectedIndexChanged.
    /// </summary>
    private int CurrentSegmentIndex
    {
        get { return Route.SelectedIndex; }
        set { Route.SelectedIndex = value; }
    }


    private Altitude CurrentTargetAltitude
    {
        get { return CurrentWaypoint.TargetAltitude; }
    }

    #endregion //Properties


    public void RequestRedraw()
    {
        Invalidate();
    }


    private RouteForm(IForm parent)
        : base(parent, false)
    {
        InitializeControls();
    }


    /// <summary>
    /// Registers the label as a drag handle for the form and sets its background from its text
    /// colour and brush.
    /// </summary>
    private void LayoutStandardControl(LabelLayer label)
    {
        AddDragHandle(label);
        label.BackgroundColor = (System.Drawing.Color)label.Text_Color;
        label.BackgroundBrush = label.Background;
    }


    /// <summary>
    /// Lays out two columns on a 270-pixel form anchored to the right screen edge: captions and
    /// ground elevation in a 145-pixel column at x=5, and the up button, altitude field and down
    /// button in a 110-pixel column at x=155. Compact layout makes the form 195 pixels tall instead
    /// of 215 and trims buttons by 5 pixels instead of 15.
    /// </summary>
    private void InitializeControls()
    {
        var PageHeight = Constants.IsCompactLayout ? 195 : 215;
        AddFormBase(Constants.Width - 270, 0, 270, PageHeight, null);

        var x = 5;
        var y = 0;
        var ButtonWidthStd = 145;
        var ButtonWidthNarrow = 110;

        var ButtonHeightStd = PushButton.DefaultSize;
        var ButtonHeightAdjusted = ButtonHeightStd - (Constants.IsCompactLayout ? 5 : 15);

        var RowHeight = ButtonHeightStd + 5;
        var SmallRowHeight = ButtonHeightAdjusted + 5;

        // Altitude caption.
        altitudeCaptionLabel = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(190049), new Rectangle(x, y + 10, ButtonWidthStd, ButtonHeightAdjusted), 0, FontScaling.Font14Bold, null, null));
        LayoutStandardControl(altitudeCaptionLabel);

        y += SmallRowHeight - 10;

        LabelLayer tTopLabel = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(158502), new Rectangle(x, y + 5, ButtonWidthStd, ButtonHeightAdjusted), 0, FontScaling.Font14Bold, null, null));
        LayoutStandardControl(tTopLabel);

        LabelLayer tBottomLabel = this.AddControl<LabelLayer>(new LabelLayer("", new Rectangle(x, y + ButtonHeightAdjusted, ButtonWidthStd, RowHeight - ButtonHeightAdjusted), 0, FontScaling.Font14Bold, null, null));
        LayoutStandardControl(tBottomLabel);

        y += RowHeight;

        // Ground elevation caption and value.
        groundCaptionLabel = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(158516), new Rectangle(x, y, ButtonWidthStd, PushButton.DefaultSize), 0, FontScaling.Font14Bold, null, null));
        LayoutStandardControl(groundCaptionLabel);

        y += SmallRowHeight - 10;

        groundElevationLabel = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(55245), new Rectangle(x, y, ButtonWidthNarrow, ButtonHeightStd - 10), 0, FontScaling.Font16Regular, null, null));
        groundElevationLabel.Text_Antialiased = true;
        LayoutStandardControl(groundElevationLabel);

        y += SmallRowHeight + 5;

        // The charts button spans both columns: 145 + 5 + 110 = 260 pixels.
        AddButton(StringTable.Lookup(59037), x, y, ButtonWidthStd + 5 + ButtonWidthNarrow, new Action<ControlBase, Point>(handleClick_SetCharts));

        #region Altitude Adjustment Buttons

        x += ButtonWidthStd + 5;
        y = 5;

        // With RepeatClicks off, a single tap fires only the click handler, which makes a small
        // accelerating step. Holding fires HeldRepeat for fixed 500-foot steps, and release asks
        // for a full route re-analysis.
        altitudeUpButton = AddButton(StringTable.Lookup(158465), x, y, ButtonWidthNarrow, new Action<ControlBase, Point>(handleClick_AltitudeUpSmall));
        altitudeUpButton.RepeatClicks = false;
        altitudeUpButton.HeldRepeat += handleClick_AltitudeUp;
        altitudeUpButton.Released += handleClick_Reanalyze;

        y += RowHeight;
        altitudeField = this.AddControl<TextField>(new TextField("", new Rectangle(x + 1, y, ButtonWidthNarrow - 1, ButtonHeightAdjusted), 3, FontScaling.Font16Regular));

        y += SmallRowHeight;
        altitudeDownButton = AddButton(StringTable.Lookup(158473), x, y, ButtonWidthNarrow, new Action<ControlBase, Point>(handleClick_AltitudeDownSmall));
        altitudeDownButton.RepeatClicks = false;
        altitudeDownButton.HeldRepeat += handleClick_decreaseAltitude;
        altitudeDownButton.Released += handleClick_Reanalyze;

        #endregion //Altitude Adjustment Buttons

        FinishLayout();
    }


    /// <summary>
    /// Held-repeat handler for the up button; each repeat adds one 500-foot step through
    /// SetCurrentWaypointToAltitude.
    /// </summary>
    private void handleClick_AltitudeUp(ControlBase sender, int c)
    {
        Platform.Instance.PlayClick();
        SetCurrentWaypointToAltitude(Altitude.FromFeet(500));
    }


    private void handleClick_decreaseAltitude(ControlBase sender, int c)
    {
        Platform.Instance.PlayClick();
        SetCurrentWaypointToAltitude(Altitude.FromFeet(-500));
    }

    /// <summary> Set initial boundaries of segment to accomodate all the waypoints. </summary>
    private void InitializeSegmentBoundaries2()
    {
        // Acts only when no waypoint has a target altitude, so an altitude the user has already
        // set is never overwritten.
        var allNull = Route.AreAllAltitudesNull();

        if (!allNull)
            return;

        var seedAltitude = Altitude.MinimumAltitude;

        foreach (var tWaypoint in Route)
            if (tWaypoint.GroundElevation > seedAltitude)
                seedAltitude = tWaypoint.GroundElevation;

        // The seed clears the highest ground elevation on the route by the warning buffer plus 500
        // feet, then rounds to a 500-foot increment. For example, a highest point of 2300 feet
        // gives 2800 feet plus the buffer before rounding.
        seedAltitude = seedAltitude + Waypoint.RouteSubSegment.WarningBuffer + Altitude.FromFeet(500);

        seedAltitude.Round(Altitude.FromFeet(500));

        // Only the first waypoint gets the seed; UpdateRouteData then recomputes the route data
        // from it.
        Route[0].TargetAltitude = seedAltitude;

        Route.UpdateRouteData();
    }


    /// <summary>
    /// Runs when a waypoint-list edit ends. It removes its own subscription once the form is hidden
    /// or the edited list is no longer the active route, so a stale form stops reacting.
    /// </summary>
    private void waypointListChanged(WaypointList list, WaypointList.WaypointListEditEvent e)
    {
        if (!Visible || list != ActivePlan.Route)
        {
            WaypointList.EditManager.Ended -= waypointListChanged;     // Unregister.
            return;
        }

        // Ignores a new or dragged waypoint whose edit was not committed, so the selection only
        // moves to waypoints that stay in the route.
        if (!e.WasEditCommitted && (e.IsWaypointNew || e.WasDragged))
            return;

        if (CurrentWaypoint != e.Waypoint)
            SetCurrentWaypoint(e.Waypoint);

        AnnounceCurrentWaypoint();
    }


    /// <summary>
    /// Reacts only to a click on the waypoint already being edited. It focuses that waypoint,
    /// refreshes it and shows its location.
    /// </summary>
    private void Route_WaypointClicked(WaypointList list, Waypoint e)
    {
        if (CurrentWaypoint != e)
            return;

        Route.IsSelectedWaypointFocused = true;
        AnnounceCurrentWaypoint();
        RefreshCurrentWaypoint();

        AppServices.AppSettings.ShowLocation(CurrentWaypoint.Location, CurrentWaypoint, false);
    }


    private void WaypointList_SelectionChanged(WaypointList list)
    {
        if (reselectingWaypoint)
        {
            reselectingWaypoint = false;
            return;
        }

        // The route lost its selection. The form selects the waypoint before the current one again
        // (index minus one) rather than leaving the panel with nothing to show.
        if (list.SelectedWaypoint == null)
        {
            if (CurrentWaypoint != null)
            {
                reselectingWaypoint = true;

                if (list.Contains(CurrentWaypoint) && CurrentWaypoint.Index > 0)
                    list.SetSelectedIndex(CurrentWaypoint.Index - 1, false);
                else
                    list.SelectedIndex = CurrentWaypoint.Index - 1;
            }
        }
        else if (list.Edited.Waypoint == null || !list.Edited.IsWaypointNew)
        {
            SetCurrentWaypoint(list.SelectedWaypoint);
            AnnounceCurrentWaypoint();
        }

        UpdateAltitudeDisplay();

        ContentCanvas.RequestRender(StringTable.Lookup(158481));
    }


    private void SetCurrentWaypoint(Waypoint newCardSelected)
    {
        CurrentWaypoint = newCardSelected;
        RefreshCurrentWaypoint();
    }


    /// <summary>
    /// Handles changes to the bound plan. An event from any other plan is logged and that plan is
    /// unsubscribed.
    /// </summary>
    private void FlightPlan_FlightPlanChanged(FlightPlan sender, FlightPlan.ChangeEvent e)
    {
        if (sender != ActivePlan)     // Verify the right flight plan.
        {
            Log.Error(StringTable.Lookup(158569), sender, ActivePlan);
            sender.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
            return;
        }

        // For a change other than a load that names a waypoint, the route selection moves to that
        // waypoint if it is still in the route; IndexOf returns -1 for a removed one, which leaves
        // the selection alone.
        if (e.Type != FlightPlan.ChangeEventType.Loaded && e.Waypoint != null)
        {
            int newSelectedIndex = ActivePlan.Route.IndexOf(e.Waypoint);

            if (newSelectedIndex >= 0 && newSelectedIndex != CurrentSegmentIndex)
                CurrentSegmentIndex = newSelectedIndex;
        }

        RefreshCurrentWaypoint();

        AppState.Map.SetMapChanged(StringTable.Lookup(158638));
        RequestRedraw();
    }

    #region Closure Operations

    /// <summary>
    /// Closing cleanup: clears Instance first, ends the forced elevation highlights and route-edit
    /// mode, removes every subscription added in OnStarting, and saves the active plan.
    /// </summary>
    protected override void RestoreSettings()
    {
        Instance = null;     // Forget the instance.

        ElevationHighlightsLayer.IsShowForced = false;

        base.RestoreSettings();

        RouteLayer.Instance.IsBeingEdited = false;

        // Unregister from events.
        if (ActivePlan != null)
        {
            ActivePlan.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
            ActivePlan.Route.SelectedIndexChanged -= WaypointList_SelectionChanged;
            ActivePlan.Route.WaypointClicked -= Route_WaypointClicked;
            WaypointList.EditManager.Ended -= waypointListChanged;

            ActivePlan.SaveActive();
        }

        CurrentWaypoint = null;

        AppState.Map.SetMapChanged(StringTable.Lookup(158592));
    }

    /// <summary>
    /// Records whether the winds layer was on. When the winds database is enabled, it shows the
    /// winds layer at the current waypoint's target altitude and reopens the winds window after 400
    /// ms so it picks up that altitude.
    /// </summary>
    protected override void OnDeactivate()
    {
        base.OnDeactivate();

        windsWereEnabled = lorriRo.Winds.Layer.Enabled;

        if (lorriRo.Winds.Database.IsEnabled)
        {
            lorriRo.Winds.Layer.Enabled = true;
            lorriRo.Winds.Database.Instance.QueryAltitude = CurrentTargetAltitude;

            if (WindsForm.Current != null)
                WindsForm.Current.Close();

            // Reopen the winds window after a short delay.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400L), () =>
            {
                WindsForm.OpenWindow();
            });
        }

        ElevationHighlightsLayer.IsShowForced = true;
    }

    /// <summary>
    /// Turns off the highlights and the winds layer, closes the winds window and clears the map
    /// pointer before the base close runs.
    /// </summary>
    protected override void OnFormClosing()
    {
        ElevationHighlightsLayer.IsShowForced = false;

        if (WindsForm.Current != null)
            WindsForm.Current.Close();

        lorriRo.Winds.Layer.Enabled = false;

        AppState.MapEventRouter.Pointer.Set(Coordinate.Null, StringTable.Lookup(158605));

        base.OnFormClosing();
    }

    /// <summary>
    /// Returns false, so the form does not start, when there is no active plan or its route is
    /// empty. Old handlers are removed before new ones are added, so reopening the form never
    /// registers a handler twice.
    /// </summary>
    protected override bool OnStarting()
    {
        Instance = this;

        lorriRo.Application.MapModeController.SetToLastFullAviationMapMode();

        Left = Constants.Width - Width;
        Top = 22;
        Left = Constants.Width - Width - 2;

        if (ActivePlan != null)           // Unregister from old flight plan, if any.
        {
            ActivePlan.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
            ActivePlan.Route.WaypointClicked -= Route_WaypointClicked;
            ActivePlan.Route.SelectedIndexChanged -= WaypointList_SelectionChanged;
        }

        WaypointList.EditManager.Ended -= waypointListChanged;

        // Register new flight plan.
        ActivePlan = AppState.ActiveFlightPlan;
        if (ActivePlan == null || ActivePlan.Route == null || ActivePlan.Route.Count < 1)
        {
            Log.Error(StringTable.Lookup(158621));
            return false;
        }

        CurrentAltitude = Altitude.Null;

        // Seeding runs before any waypoint is chosen, so the first UpdateAltitudeDisplay already
        // has an altitude to show on a route that had none.
        InitializeSegmentBoundaries2();

        if (CurrentSegmentIndex < 0)
            CurrentSegmentIndex = 0;

        Waypoint tNewWaypoint = ActivePlan.Route.SelectedWaypoint;
        // In flight with nothing selected, the plan's current target waypoint becomes the
        // selection, so the panel opens on the leg being flown.
        if (FlightPhaseManager.Instance.IsInFlight && tNewWaypoint == null)
        {
            AppState.FlightInfo.EnsureUpdated();
            Waypoint targetWaypoint = AppState.ActiveFlightPlan.CurrentTargetWaypoint;
            if (targetWaypoint != null && targetWaypoint != tNewWaypoint)
            {
                Route.SelectedWaypoint = targetWaypoint;
                tNewWaypoint = AppState.ActiveFlightPlan.CurrentTargetWaypoint;
            }
        }

        if (priorPosition.IsValid)
            CenterMapOn(priorPosition);

        if (tNewWaypoint != null)
        {
            SetCurrentWaypoint(tNewWaypoint);
            AnnounceCurrentWaypoint();
        }

        RouteLayer.Instance.IsBeingEdited = true;

        ActivePlan.FlightPlanChanged += FlightPlan_FlightPlanChanged;
        ActivePlan.Route.WaypointClicked += Route_WaypointClicked;
        ActivePlan.Route.SelectedIndexChanged += WaypointList_SelectionChanged;
        WaypointList.EditManager.Ended += waypointListChanged;

        UpdateAltitudeDisplay();

        return base.OnStarting();
    }

    #endregion //Closure Operations

    #region Control Refreshes

    protected override void OnAfterRefresh()
    {
        base.OnAfterRefresh();

        UpdateAltitudeDisplay();
    }

    /// <summary>
    /// Shows the current waypoint's effective altitude and ground elevation. If no waypoint is
    /// current it falls back to the route selection, then to index 0, and it closes the form when
    /// the route is empty.
    /// </summary>
    private void UpdateAltitudeDisplay()
    {
        if (CurrentWaypoint == null)
        {
            WaypointList route = ActivePlan.Route;
            if (route != null)
            {
                if (ActivePlan.Route.SelectedWaypoint == null)
                {
                    if (ActivePlan.Route.Count == 0)
                    {
                        Close();
                        return;
                    }

                    ActivePlan.Route.SetSelectedIndex(0, false);
                }

                SetCurrentWaypoint(ActivePlan.Route.SelectedWaypoint);
            }
        }

        if (CurrentSegmentIndex < 0)
            CurrentSegmentIndex = 0;

        Waypoint waypoint = CurrentWaypoint;
        if (waypoint == null)
        {
            Close();
            return;
        }

        ActivePlan.Route.GetInheritedWaypointAltitude(CurrentWaypoint, true);

        // In simple altitude mode there is one route altitude, so the per-waypoint ground
        // elevation labels are hidden.
        if (Route.IsSimpleAltitudeMode())
        {
            groundCaptionLabel.Visible = false;
            groundElevationLabel.Visible = false;
            altitudeCaptionLabel.Text = StringTable.Lookup(190049);
        }
        else
        {
            groundCaptionLabel.Visible = true;
            groundElevationLabel.Visible = true;
            groundElevationLabel.Text = waypoint.GroundElevation.DisplayString(20);
            altitudeCaptionLabel.Text = StringTable.Lookup(33629);
        }

        Altitude actualTargetAltitude = Route.GetActualWaypointAltitude(waypoint);

        if (actualTargetAltitude.IsNull)
        {
            altitudeField.Text = StringTable.Lookup(158241);
            altitudeField.idz = (iColor)iColors.Gray_Dark;
            altitudeField.Theme = normalFont;
            groundElevationLabel.idz = (iColor)iColors.Black;
            groundElevationLabel.Theme = normalFont;
        }
        else
        {
            System.Drawing.Color textColor = iColors.Black;
            // Clearance is effective altitude minus ground elevation. For example, 3000 feet over
            // 2200-foot terrain gives 800 feet: at or below the warning threshold the text is red
            // and bold, at or below only the inform threshold it is dark red, and above both it is
            // black.
            Altitude clearance = actualTargetAltitude - waypoint.GroundElevation;
            BitmapFont font = normalFont;

            if (clearance <= AppState.AppSettings.Alerts.Cruise.Terrain.AglInformThreshold)
            {
                if (clearance <= AppState.AppSettings.Alerts.Cruise.Terrain.AglWarnThreshold)
                {
                    textColor = iColors.Red;
                    font = warningFont;
                }
                else
                    textColor = System.Drawing.Color.FromArgb(210, 0, 0);
            }

            // On this path the placeholder text is shown and displayedAltitude is not updated.
            if (!altitudeDownButton.Enabled)
            {
                altitudeField.Text = StringTable.Lookup(158251);
                font = normalFont;
                textColor = iColors.Gray_Dark;
            }
            else
            {
                altitudeField.Text = actualTargetAltitude.DisplayString(1);
                displayedAltitude = actualTargetAltitude;
            }

            altitudeField.Theme = font;
            altitudeField.idz = (iColor)textColor;
            groundElevationLabel.Theme = font;
            groundElevationLabel.idz = (iColor)textColor;
        }

        ContentCanvas.RequestRender(StringTable.Lookup(158257));
    }

    /// <summary>
    /// Closes this form and opens the chart plates view in its place.
    /// </summary>
    private void handleClick_SetCharts(ControlBase sender, Point offset)
    {
        Close();

        PlateGroup.Open(AppState.MainForm, openedFromMap);
    }

    /// <summary>
    /// Opens the chart plates view only when the base class actually closed the form.
    /// </summary>
    public override bool TryClose()
    {
        var handled = base.TryClose();

        if (!handled)
            return false;

        PlateGroup.Open(AppState.MainForm, openedFromMap);
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }

    /// <summary>
    /// Falls back to the route's selected waypoint when the current waypoint's index lies past the
    /// route's count. It also recomputes allAltitudesNull.
    /// </summary>
    private void RefreshCurrentWaypoint()
    {
        if (CurrentWaypoint == null)
            return;

        if (CurrentWaypoint.Index > ActivePlan.Route.Count)
            CurrentWaypoint = ActivePlan.Route.SelectedWaypoint;

        ActivePlan.Route.GetInheritedWaypointAltitude(CurrentWaypoint, true);

        allAltitudesNull = ActivePlan.Route.AreAllAltitudesNull();

        RequestRedraw();
    }

    /// <summary>
    /// Moves the map pointer to the current waypoint once per waypoint, and never while a route
    /// edit is in progress.
    /// </summary>
    private void AnnounceCurrentWaypoint()
    {
        if (CurrentWaypoint == null)
            return;

        if (Route.Edited.Waypoint != null || CurrentWaypoint == lastAnnouncedWaypoint)
            return;

        lastAnnouncedWaypoint = CurrentWaypoint;

        AppState.MapEventRouter.Pointer.Set(CurrentWaypoint.Location, StringTable.Lookup(158266));

        AppState.Map.SetMapChanged(StringTable.Lookup(158218));
    }

    /// <summary>
    /// Stops airplane tracking, so the map stays on the given location instead of following the
    /// aircraft.
    /// </summary>
    private void CenterMapOn(Coordinate location)
    {
        if (location == lastCenter)
            return;

        AppState.Map.TrackingAirplane = false;
        AppState.Map.SetModifiedCenterLocation(location);
        AppState.Map.SetMapChanged(StringTable.Lookup(158235));

        lastCenter = location;

        AppState.MapEventRouter.Pointer.Set(location, StringTable.Lookup(158317));
    }

    #endregion //Control Refreshes

    #region Altitude Adjustment Buttons

    /// <summary>
    /// Held-button path. It first resyncs CurrentWaypoint with the route selection and returns if
    /// nothing is selected. On a route with no altitudes at all, it seeds one through
    /// InitializeSegmentBoundaries2 instead of stepping.
    /// </summary>
    private void SetCurrentWaypointToAltitude(Altitude altitudeChange)
    {
        if (CurrentWaypoint != ActivePlan.Route.SelectedWaypoint)
        {
            SetCurrentWaypoint(ActivePlan.Route.SelectedWaypoint);

            if (CurrentWaypoint == null)
                return;
        }

        if (Route.AreAllAltitudesNull())
        {
            InitializeSegmentBoundaries2();

            ActivePlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, CurrentWaypoint));
            RequestRedraw();
        }
        else
        {
            Altitude specifiedAltitude = GetActualAltitude();
            bool increase = altitudeChange._Feet >= 0;
            Waypoint waypoint = CurrentWaypoint;
            Waypoint nextWaypoint = waypoint.NextWaypoint;

            Angle courseToWaypoint;
            // Course comes from the bearing of the leg leaving this waypoint, else the leg
            // arriving at it, else zero.
            if (nextWaypoint != null && nextWaypoint.BearingFromPreviousWaypoint.HasValue)
                courseToWaypoint = nextWaypoint.BearingFromPreviousWaypoint.Value;
            else if (waypoint.BearingFromPreviousWaypoint.HasValue)
                courseToWaypoint = waypoint.BearingFromPreviousWaypoint.Value;
            else
                courseToWaypoint = Angle.Zero;

            if (waypoint.TargetAltitude.IsNull && Route.AreAllAltitudesNull())
            {
                foreach (Waypoint tWaypoint in Route)
                    if (specifiedAltitude < tWaypoint.GroundElevation)
                        specifiedAltitude = tWaypoint.GroundElevation;
            }

            Altitude result = ComputeAltitudeToSet(waypoint.GroundElevation, specifiedAltitude, increase, courseToWaypoint);

            SetAltitude(result.Feet);
        }

        UpdateAltitudeDisplay();
    }

    /// <summary>
    /// Clamps to -500..55000 feet before storing, so 60000 becomes 55000 and -800 becomes -500. The
    /// winds query altitude follows the new value, and the Edited event lets plan listeners,
    /// including this form, refresh.
    /// </summary>
    private void SetAltitude(int feet)
    {
        Altitude altitudeToSet = Altitude.FromFeet(MathUtil.Clamp(feet, -500, 55000));

        SaveAltitude(CurrentWaypoint, altitudeToSet);

        lorriRo.Winds.Database.Instance.QueryAltitude = altitudeToSet;
        lorriRo.Winds.Layer.Enabled = true;

        if (WindsForm.Current != null)
            WindsForm.Current.RefreshAltitudeIndex();

        ActivePlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, CurrentWaypoint));

        AviationMap.SetEarliestTimeForNextRender(StringTable.Lookup(158332), 420);

        UpdateAltitudeDisplay();
        RequestRedraw();
    }

    /// <summary>
    /// Simple mode stores the altitude on the first waypoint. Otherwise a value equal to the
    /// inherited altitude is stored as null, so the waypoint keeps inheriting and does not gain a
    /// redundant override.
    /// </summary>
    private void SaveAltitude(Waypoint selectedWaypoint, Altitude altitudeToSet)
    {
        if (Route.IsSimpleAltitudeMode())
            Route.FirstWaypoint.TargetAltitude = altitudeToSet;
        else
        {
            Waypoint inheritedFrom = Route.GetInheritedWaypointAltitude(selectedWaypoint, true);

            // Same altitude as the one already inherited: no need to store it on this waypoint.
            if (inheritedFrom != null && inheritedFrom.TargetAltitude == altitudeToSet)
                altitudeToSet = Altitude.Null;

            selectedWaypoint.UserSetTargetAltitude(altitudeToSet);
        }

        AppState.Map.SetMapChanged(StringTable.Lookup(158285));

        // Resetting the throbbing start time restarts the map's throb animation cycle.
        AppState.Map.CurrentMap.ThrobbingCycleStartTime = Time.MinimumValue;
    }

    /// <summary>
    /// Snaps the base to the 500-foot grid and moves one 500-foot step up or down. For example,
    /// 4000 gives 4500 up and 3500 down. With no altitude and 1000-foot ground, the base is 1500,
    /// so up gives 2000.
    /// </summary>
    private Altitude ComputeAltitudeToSet(Altitude grndLvl, Altitude specifiedAltitude, bool increase, Angle angleOfTravelTowardsWaypoint)
    {
        // Without a specified altitude, start 500 feet above ground level.
        if (specifiedAltitude.IsNull)
            specifiedAltitude = Altitude.FromFeet(MathUtil.SnapToIncrement(grndLvl.Feet + 500, 500));

        Altitude offset = Altitude.Zero;
        Altitude snapped = Altitude.FromFeet(MathUtil.SnapToIncrement(specifiedAltitude.Feet, 500));
        Altitude step = Altitude.FromFeet(500);

        if (!step.IsValid)
            return snapped;

        Altitude altitude = increase ? snapped + step : snapped - step;

        return Altitude.FromFeet(MathUtil.SnapToIncrement(altitude.Feet, step.Feet, offset.Feet));
    }

    private Altitude GetActualAltitude()
    {
        return ActivePlan.Route.GetActualWaypointAltitude(CurrentWaypoint);
    }

    /// <summary>
    /// Release handler for both altitude buttons: after the altitude has been changed, it requests
    /// a full route analysis and a map update.
    /// </summary>
    private void handleClick_Reanalyze(ControlBase sender, Point offset)
    {
        Route.DoFullAnalysisNextTime = true;

        ActivePlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, CurrentWaypoint));

        AviationMap.Instance.SetMapChanged(StringTable.Lookup(158300));
    }

    private void handleClick_AltitudeUpSmall(ControlBase sender, Point offset)
    {
        StepAltitude(1);
    }

    private void handleClick_AltitudeDownSmall(ControlBase sender, Point offset)
    {
        StepAltitude(-1);
    }

    /// <summary>
    /// Tap path with acceleration. For the first five taps in one direction the step is 60 feet
    /// rounded to 100; from the sixth tap on it is 300 feet rounded to 500. For example, from 4000
    /// the first up tap gives 4060 before rounding to a 100-foot increment.
    /// </summary>
    private void StepAltitude(int direction)
    {
        Platform.Instance.PlayClick();

        // Changing direction restarts the acceleration.
        if (stepCount * direction < 0)
            stepCount = 0;

        stepCount += direction;

        int stepFeet = Math.Abs(stepCount) <= 5 ? 60 : 300;
        int roundFeet = Math.Abs(stepCount) <= 5 ? 100 : 500;

        // The step is taken from the current waypoint's actual altitude, or from its ground
        // elevation when it has none (zero when that is unknown too).
        Altitude baseAltitude = GetActualAltitude();
        if (baseAltitude.IsNull)
            baseAltitude = CurrentWaypoint.GroundElevation;
        if (baseAltitude.IsNull)
            baseAltitude = Altitude.Zero;

        Altitude altitude = Altitude.FromFeet(baseAltitude.Feet + direction * stepFeet);
        altitude.Round(Altitude.FromFeet(roundFeet));

        SetAltitude(altitude.Feet);
    }

    #endregion //Altitude Adjustment Buttons
}
