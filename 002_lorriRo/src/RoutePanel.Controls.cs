/*
 * Builds the route panel's list from the active flight plan. Each waypoint, or each collapsed run
 * of a procedure or airway, becomes one row, with a waypoint label between each pair of rows, an
 * outlined bracket around rows that share a route path, and action buttons and wind-forecast text
 * below. CreateControls walks RouteWaypoints once. As it goes it keeps running state: the open
 * bracket (openPath and openPathControl), the previous row and the previous label.
 * MakeWaypointWithArrow lines each new label up against that state. Vertical layout is tracked
 * through the ref top cursor and the pop field, which the button helpers move downward as they add
 * controls. The other methods are tap handlers, a highlight helper and those button helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using static lorriRo.ArincDB;
using static lorriRo.Charts;
using lorriRo.Data;

internal partial class RoutePanel : FormBase
{
    /// <summary>
    /// Rebuilds every control in ContentPanel from scratch, so it can be called again after any
    /// plan change; all layout state below is reset first.
    /// </summary>
    protected override void CreateControls()
    {
        base.CreateControls();
        CurrentLabel = null;
        pop = 20;
        flightPlan = AppState.ActiveFlightPlan;
        UpdatePlanInfo();
        if (PrintButton != null)
        {
            // The print button's text depends only on whether the route has any entries.
            PrintButton.Text = flightPlan.Route.Count > 0 ? StringTable.Lookup(135583) : StringTable.Lookup(137490);
        }
        // BeginUpdate is paired with EndUpdate in the finally block, so an exception while
        // building rows still ends the update batch.
        try
        {
            BeginUpdate();
            ContentPanel.ClearControls();
            NameBox.Text = AppState.ActiveFlightPlan.Name;
            // A borderless, active 100x40 layer pinned to the top-right corner of the content
            // area.
            headerButton = ContentPanel.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(ContentPanel.Width - 100, 0, 100, 40), null));
            headerButton.OutlinePen = null;
            headerButton.IsActive = true;
            int section = 0;
            // The tappable aircraft label only appears when there is more than one profile to
            // choose from. It pushes every later row down by headerOffset (40).
            if (AircraftProfile.Profiles.Count > 1)
            {
                LabelLayer aircraftLabel = ContentPanel.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(137500) + AircraftProfile.Current.DisplayName, new Rectangle(40, 0, 380, 50), 0, FontScaling.Font16Underline, null, iColors.UI.TextLink));
                aircraftLabel.IsHighlighted = true;
                aircraftLabel.IsActive = true;
                aircraftLabel.Tapped += new Action<ControlBase, Point>(OnAircraftTapped);
                headerOffset = 40;
            }
            else
            {
                headerOffset = 0;
            }
            // Reused buffer for the waypoints of each collapsed path, cleared before each
            // collapse.
            List<Waypoint> pathWaypoints = new List<Waypoint>();
            List<RouteInfoPanel> waypointLabels = new List<RouteInfoPanel>(RouteWaypoints.Count);
            int top = 7 + headerOffset;
            ControlBase control = null;
            ControlBase previousControl = null;
            RouteInfoPanel lastLabel = null;
            RouteInfoPanel previousLabel = null;
            // openPath is the route path whose bracket is still open, and openPathControl is the
            // row where that bracket starts. A bracket is drawn once a row with a different owner
            // appears.
            ILoadedRoutePath openPath = null;
            ControlBase openPathControl = null;
            NavaidItem.LastRoutePath = null;
            pow = 0;
            bool hasFuelStop = false;
            int labelY;
            int labelX;
            // index can also be advanced inside the body when a collapsed path swallows the
            // waypoints that follow it.
            for (int index = 0; index < RouteWaypoints.Count; index++)
            {
                Waypoint waypoint = RouteWaypoints[index];
                // Pseudo waypoints get no row and no label of their own.
                if (waypoint.IsNonProceduralPseudoWaypoint)
                {
                    continue;
                }
                Waypoint.WaypointTypeInfo.AirportWaypointInfo airportTypeInfo = waypoint.AirportTypeInfo;
                if (airportTypeInfo != null)
                {
                    ILoadedProcedure loadedProcedure = null;
                    // An approach, or an empty arrival, that has no waypoints of its own still
                    // gets a row for its plate, if the plan allows that plate to be loaded.
                    if (airportTypeInfo.LoadedApproach != null && airportTypeInfo.LoadedApproach.Waypoints.Count == 0)
                    {
                        loadedProcedure = airportTypeInfo.LoadedApproach;
                    }
                    else if (airportTypeInfo.LoadedArrival != null && airportTypeInfo.LoadedArrival.IsEmpty && airportTypeInfo.LoadedArrival.Waypoints.Count == 0)
                    {
                        loadedProcedure = airportTypeInfo.LoadedArrival;
                    }
                    if (loadedProcedure != null && RouteWaypoints.Plan.CanProcedureBeLoaded(loadedProcedure.Plate, true))
                    {
                        control = CreateRouteItem(section, loadedProcedure, loadedProcedure.Waypoints, 0, ref top);
                        // A procedure row ends any bracket still open. The bracket runs from the
                        // start row's top to 2 pixels above this row, and its outline pen comes
                        // from the path's route symbol.
                        if (openPath != null)
                        {
                            int height = control.Top - openPathControl.Top - 2;
                            if (waypoint.PathOwner != null)
                            {
                                control.Location = new Point(control.Location.X, control.Location.Y + 2);
                                top += 2;
                            }
                            int right = flightPlan.ExpandedPath == openPath ? openPathControl.Right : lastLabel.ContentRight;
                            Rectangle bracket = new Rectangle(openPathControl.Left + LayoutMetrics.BorderWidth + 1, openPathControl.Top, right - LayoutMetrics.BorderWidth - 3, height);
                            ContentPanel.AddControl<OutlinedLayer>(new OutlinedLayer(bracket, null)).OutlinePen = ChartImageFactory.GetSymbolForRoute(openPath);
                            openPath = null;
                        }
                        // The procedure itself then opens a new bracket starting at its row.
                        openPathControl = control;
                        openPath = loadedProcedure;
                    }
                }
                // A path that is not the plan's ExpandedPath collapses into a single row. The
                // inner loop gathers the waypoint and every following waypoint with the same
                // owner, and pseudo waypoints in between are walked over but not listed. index is
                // left on the last waypoint consumed.
                if (waypoint.PathOwner != null && waypoint.PathOwner != flightPlan.ExpandedPath)
                {
                    pathWaypoints.Clear();
                    ILoadedRoutePath pathOwner = waypoint.PathOwner;
                    Waypoint pathWaypoint = waypoint;
                    while (true)
                    {
                        if (!pathWaypoint.IsNonProceduralPseudoWaypoint)
                        {
                            pathWaypoints.Add(pathWaypoint);
                        }
                        pathWaypoint = index < RouteWaypoints.Count - 1 ? RouteWaypoints[index + 1] : null;
                        if (pathWaypoint == null || (pathWaypoint.PathOwner != pathOwner && !pathWaypoint.IsNonProceduralPseudoWaypoint))
                        {
                            break;
                        }
                        index++;
                    }
                    top++;
                    control = CreateRouteItem(section, pathOwner, pathWaypoints, 0, ref top);
                }
                else if (waypoint.PathOwner != null)
                {
                    bool isOtherPath = waypoint.PathOwner != openPath;
                    control = CreateNavaidItem(section, waypoint, isOtherPath, 0, ref top);
                }
                else
                {
                    // A waypoint that belongs to no path gets a plain tag.
                    control = CreateWaypointTag(section, waypoint, 0, ref top);
                }
                if (lastLabel != null)
                {
                    if (!isNarrow)
                    {
                        // (a + b) >> 1 is the mean height of the previous row and this row,
                        // because + binds tighter than >>. For example, heights 40 and 60 give 50.
                        // A 56-high label gives a difference of 6, so this row grows to 66; a
                        // 44-high label would grow by 6 instead.
                        int middle = previousControl.Height + control.Height >> 1;
                        int difference = lastLabel.Height - middle;
                        if (difference >= 0)
                        {
                            control.Height += difference;
                            top += difference;
                        }
                        else
                        {
                            lastLabel.Height -= difference;
                        }
                    }
                    // In portrait mode the minimum width is fixed (250 compact, 480 otherwise). In
                    // landscape it is the label's left edge less a margin (45 compact, 15
                    // otherwise).
                    minimumWidth = Constants.IsPortraitMode ? (Constants.IsCompactLayout ? 250 : 480) : lastLabel.Left - (Constants.IsCompactLayout ? 45 : 15);
                }
                if (!isNarrow && previousControl != null)
                {
                    // In the wide layout each row overlaps the previous one by 1 pixel, so their
                    // borders merge.
                    control.Top = previousControl.Bottom - 1;
                }
                // Leaving the open path closes its bracket. In the narrow layout the bracket ends
                // at the label's top, since labels sit below rows there. When the new row starts
                // another path, it is nudged down 2 pixels so the two brackets do not touch.
                if (waypoint.PathOwner != openPath)
                {
                    if (openPath != null)
                    {
                        int height = (isNarrow ? lastLabel : control).Top - openPathControl.Top - 2;
                        if (waypoint.PathOwner != null)
                        {
                            control.Location = new Point(control.Location.X, control.Location.Y + 2);
                            top += 2;
                        }
                        int right = flightPlan.ExpandedPath == openPath && isNarrow ? lastLabel.ContentRight : openPathControl.Right;
                        Rectangle bracket = new Rectangle(openPathControl.Left + LayoutMetrics.BorderWidth + 1, openPathControl.Top, right - LayoutMetrics.BorderWidth - 3, height);
                        ContentPanel.AddControl<OutlinedLayer>(new OutlinedLayer(bracket, null)).OutlinePen = ChartImageFactory.GetSymbolForRoute(openPath);
                        openPath = null;
                    }
                    // A row with an owner opens a new bracket for that owner.
                    if (waypoint.PathOwner != null)
                    {
                        openPathControl = control;
                        openPath = waypoint.PathOwner;
                    }
                }
                // A departure with no waypoints of its own is added after the airport row and
                // opens its own bracket. Both checks on the plate are evaluated because & does not
                // short-circuit.
                if (airportTypeInfo != null && airportTypeInfo.LoadedDeparture != null && airportTypeInfo.LoadedDeparture.Waypoints.Count == 0)
                {
                    ILoadedProcedure loadedDeparture = airportTypeInfo.LoadedDeparture;
                    if (flightPlan.IsProcedureLoaded(loadedDeparture.Plate, false) & flightPlan.CanProcedureBeLoaded(loadedDeparture.Plate, true))
                    {
                        control = CreateRouteItem(section, loadedDeparture, loadedDeparture.Waypoints, 0, ref top);
                        openPathControl = control;
                        openPath = loadedDeparture;
                    }
                }

                // Finds the next waypoint that is not a pseudo waypoint. A label with an arrow is
                // only made when such a waypoint exists, so the final row gets none here.
                Waypoint nextWaypoint = null;
                if (index < RouteWaypoints.Count - 1)
                {
                    int next = 1;
                    nextWaypoint = RouteWaypoints[index + next];
                    while (nextWaypoint != null && nextWaypoint.IsNonProceduralPseudoWaypoint)
                    {
                        next++;
                        nextWaypoint = RouteWaypoints[index + next];
                    }
                }
                if (nextWaypoint != null)
                {
                    // A fuel-stop landing anywhere except the first waypoint makes the loop add a
                    // closing label for the last waypoint after the loop ends.
                    if (!ReferenceEquals(waypoint, RouteWaypoints.FirstWaypoint) && waypoint.IsLanding && waypoint.IsFuelStop)
                    {
                        hasFuelStop = true;
                    }
                    MakeWaypointWithArrow(waypointLabels, section, waypoint, nextWaypoint, control, previousLabel, ref lastLabel, out labelY, out labelX, ref top);
                }
                // These become the previous label and row that the next pass aligns against.
                previousLabel = lastLabel;
                previousControl = control;
                section++;
            }

            // If the route produced no rows, the last control in the panel (the header or aircraft
            // label) serves as the anchor for what follows.
            ControlBase lastControl = control;
            if (control == null)
            {
                lastControl = ContentPanel.Controls[ContentPanel.Controls.Count - 1];
            }
            // The fuel-stop closing label is placed with the same narrow or wide rules as
            // MakeWaypointWithArrow, but with no next waypoint.
            if (hasFuelStop)
            {
                if (isNarrow)
                {
                    labelY = control.Bottom - 1;
                    labelX = 1;
                }
                else
                {
                    labelY = lastLabel == null ? control.Bounds.Top + (InstanceCount - 1) / 2 : lastLabel.Bottom - 1;
                    labelX = control.Right - 1;
                }
                lastLabel = CreateWaypointLabel(section, RouteWaypoints.LastWaypoint, null, labelX, labelY, false, false);
                waypointLabels.Add(lastLabel);
                lastControl = lastLabel;
            }
            top = 60;
            int left = 3;
            // The buttons go 7 pixels below the last row or label. Wind text is only shown when
            // there are at least two waypoints.
            if (RouteWaypoints.Count > 0 && lastLabel != null && control != null)
            {
                top = lastControl.Top + lastControl.Height + 7;
                pop = top;
                PushButton actionButton = AddRouteButtons();
                if (RouteWaypoints.Count > 1)
                {
                    // minimumWidth is clamped to at least 5.
                    if (minimumWidth < 5)
                    {
                        minimumWidth = 5;
                    }
                    // Winds count as available only if some waypoint has an altitude, the winds
                    // database is enabled, and the query offset is below the forecast limit.
                    // Otherwise the red-link text is shown instead.
                    bool windsAvailable = !RouteWaypoints.AreAllAltitudesNull() && lorriRo.Winds.Database.IsEnabled && lorriRo.Winds.Database.Instance.QueryMinutesAhead < lorriRo.Winds.Database.MaxMinutesAhead;
                    string windSourceText = windsAvailable ? StringTable.Lookup(137537) : StringTable.Lookup(137575);
                    top = actionButton.Bottom + 12;
                    iColor textLink = windsAvailable ? iColors.UI.TextLink : iColors.UI.RedLink;
                    LabelLayer windLabel = RegisterControl(new LabelLayer(windSourceText, new Rectangle(left, top, detailWidth, 40), 0, FontScaling.Font10Italic, null, textLink)) as LabelLayer;
                    windLabel.IsActive = true;
                    windLabel.Tapped += new Action<ControlBase, Point>(ActivateDefaultMapMode);
                    if (windsAvailable)
                    {
                        // The forecast line overlaps the wind label by 7 pixels and shows the
                        // forecast time together with the local UTC offset.
                        top = windLabel.Bottom - 7;
                        string dateTimeTextFromMinutesAhead = lorriRo.Winds.Database.Instance.GetDateTimeTextFromMinutesAhead(lorriRo.Winds.Database.Instance.QueryMinutesAhead, true);
                        string forecastText = StringTable.Lookup(137562) + dateTimeTextFromMinutesAhead + StringTable.Lookup(44544) + Time.GetTimeZoneUTCOffset() + StringTable.Lookup(36853);
                        LabelLayer forecastLabel = RegisterControl(new LabelLayer(forecastText, new Rectangle(left, top, ContentPanel.Width - left - 5, 40), 0, FontScaling.Font12Bold, null, iColors.UI.TextLink)) as LabelLayer;
                        forecastLabel.IsActive = true;
                        forecastLabel.Tapped += new Action<ControlBase, Point>(ActivateDefaultMapMode);
                    }
                    lastControl = ContentPanel.Controls[ContentPanel.Controls.Count - 1];
                    top = lastControl.Bottom + 5;
                }
            }
            // An empty route shows the plan buttons and a search label at left 250 instead of the
            // route buttons.
            if (RouteWaypoints.Count == 0)
            {
                bool hasReplacedPlan = AppState.ReplacedPlan != null;
                int buttonLeft = 250;
                pop = top;
                AddPlanButtons(hasReplacedPlan, buttonLeft);
                AddLabel(StringTable.Lookup(137645), buttonLeft, !hasReplacedPlan, new Action<ControlBase, Point>(SearchFromMap));
            }
            else if (lastLabel == null)
            {
                pop = lastControl.Bounds.Top + lastControl.Bounds.Height + 8;
                AddRouteButtons();
            }
            // Runs after the rows are built so the current target is re-detected from the present
            // location and course.
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
        }
        finally
        {
            EndUpdate();
        }
        AppState.Map.SetMapChanged(StringTable.Lookup(137663));
        ContentPanel.Invalidate();
    }

    /// <summary>
    /// Creates the label between a row and its following waypoint and lines it up with the previous
    /// label. The label parameter comes in as the previous label and goes out as the new one; top
    /// is only advanced in the narrow layout. isTarget is true only while in flight and when
    /// nextWaypoint is the plan's current target.
    /// </summary>
    private void MakeWaypointWithArrow(List<RouteInfoPanel> labels, int section, Waypoint waypoint, Waypoint nextWaypoint, ControlBase control, RouteInfoPanel previousLabel, ref RouteInfoPanel label, out int labelY, out int labelX, ref int top)
    {
        Waypoint target = AppState.ActiveFlightPlan.CurrentTargetWaypoint;
        bool isTarget = ReferenceEquals(nextWaypoint, target) && FlightPhaseManager.Instance.IsInFlight;
        // In the narrow layout the label goes under the row at x = 1. Otherwise it goes to the
        // right of the row, starting 1 pixel under the previous label, or near the row's top for
        // the first label.
        if (isNarrow)
        {
            labelY = control.Bottom - 1;
            labelX = 1;
        }
        else
        {
            labelY = label == null ? control.Bounds.Top + (InstanceCount - 1) / 2 : label.Bottom - 1;
            labelX = control.Right - 1;
        }
        label = CreateWaypointLabel(section, waypoint, nextWaypoint, labelX, labelY, control is ChartImageFactory, isTarget);
        labels.Add(label);
        if (isNarrow)
        {
            top = label.Bottom - 1;
            return;
        }
        // middle is the row's vertical centre: top 100 and bottom 160 give 130.
        int middle = control.Top + control.Bottom >> 1;
        if (previousLabel == null)
        {
            // The first label starts at the row's middle.
            label.Top = middle;
            return;
        }
        // Otherwise, whichever of the row and the previous label ends first is stretched to meet
        // the other. With middle 130, a previous label ending at 140 grows the row by 10. One
        // ending at 120 grows that label by 10, to end at 130. The new label then starts 1 pixel
        // above that bottom.
        int offset = previousLabel.Bottom - middle;
        if (offset > 0)
        {
            control.Height += offset;
        }
        else
        {
            previousLabel.Height -= offset;
        }
        label.Top = previousLabel.Bottom - 1;
    }

    /// <summary>
    /// Adds a recent-plans button when there are recent plans, and a save button when a replaced
    /// plan exists. pop moves to 20 pixels below the last one added and is returned; it is
    /// unchanged if neither button is added.
    /// </summary>
    private int AddPlanButtons(bool hasReplacedPlan, int buttonLeft)
    {
        PushButton lastButton = null;
        if (AppState.RecentPlans.Count > 0)
        {
            routeButton = AddLabel(StringTable.Lookup(137612), buttonLeft, false, new Action<ControlBase, Point>(ShowRecentPlansMenu));
            lastButton = routeButton;
        }
        if (hasReplacedPlan)
        {
            addButton = AddLabel(StringTable.Lookup(137627), buttonLeft, true, new Action<ControlBase, Point>(SaveCurrentPlan));
            lastButton = addButton;
        }
        if (lastButton != null)
        {
            pop = lastButton.Bottom + 20;
        }
        return pop;
    }

    private void OpenAirportChart(ControlBase control, Point point)
    {
        // The tapped control's Tag carries the chart's FileSet. Nothing happens if the plan has no
        // airport waypoint with that code.
        FileSet chartFile = control.Tag as FileSet;
        Waypoint airport = AppState.ActiveFlightPlan.FindAirportWaypoint(chartFile.AirportCode);
        if (airport == null)
        {
            return;
        }
        // The airport is made a landing before the chart opens, if it is not one already.
        if (!airport.IsAirportLanding)
        {
            FlightPlan.Select_ToggleLanding(Coordinate.Null, point, airport);
        }
        Close();
        AppServices.AppSettings.ShowChart(chartFile.Airport, chartFile.ChartType, chartFile, true, true);
    }

    private void ClearPinnedPlates(ControlBase control, Point point)
    {
        // Pinned plates are cleared only when the user answers Yes. The plan is then saved, the
        // panel refreshed, and the plan shared again if sharing to other devices is on.
        iDialogResult result = iMessageBox.ShowModal(null, StringTable.Lookup(137705), StringTable.Lookup(137675), iMessageBox.Buttons.YesNo, StringTable.Lookup(137250), StringTable.Lookup(56644));
        if (result == iDialogResult.Yes)
        {
            AppState.ActiveFlightPlan.ClearAllPinnedPlates(false);
            AppState.ActiveFlightPlan.SaveActive();
            RefreshAfterPlanChange(StringTable.Lookup(138248));
            if (FlightPlan.IsSharingToOtherDevicesNow)
            {
                DataSharing.Instance.ShareFlightPlan(AppState.ActiveFlightPlan, false);
            }
        }
    }

    private void ShowChartOnMap(ControlBase control, Point point)
    {
        // Controls whose Tag is not a FileSet are ignored.
        FileSet fileSet = control.Tag as FileSet;
        if (fileSet != null)
        {
            lorriRo.Charts.Controller.SetMapModeToChart(fileSet);
        }
    }

    private void OnAircraftTapped(ControlBase control, Point point)
    {
        SelectAircraftProfile(Coordinate.Null, Platform.Instance.MousePosition, null);
    }

    /// <summary>
    /// Sets Highlighted on each button and returns true if at least one of them changed; an empty
    /// array returns false.
    /// </summary>
    private bool SetChecked(bool isChecked, params PushButton[] buttons)
    {
        bool changed = false;
        for (int i = 0; i < buttons.Length; i++)
        {
            PushButton button = buttons[i];
            if (button.Highlighted != isChecked)
            {
                changed = true;
                button.Highlighted = isChecked;
            }
        }
        return changed;
    }

    /// <summary>
    /// Adds a search-nearby button, then a pinned-plates button when data access is allowed and the
    /// route has more than one waypoint, then the plan buttons. It returns the last of the first
    /// two added, which is also stored in CurrentLabel.
    /// </summary>
    private PushButton AddRouteButtons()
    {
        bool hasReplacedPlan = AppState.ReplacedPlan != null;
        int buttonLeft = 186;
        downButton = AddLabel(StringTable.Lookup(50354), buttonLeft, false, new Action<ControlBase, Point>(OnSearchNearby));
        CurrentLabel = downButton;
        if (SubscriptionManager.Instance.CanAccessData && RouteWaypoints.Count > 1)
        {
            pinnedButton = AddLabel(StringTable.Lookup(137263), buttonLeft, AppState.ActiveFlightPlan.PinnedPlates.Count > 0, new Action<ControlBase, Point>(CloseWindow));
            CurrentLabel = pinnedButton;
        }
        AddPlanButtons(hasReplacedPlan, buttonLeft);
        return CurrentLabel;
    }
}
