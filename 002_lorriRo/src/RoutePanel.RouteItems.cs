/*
 * Builds the controls of the route panel's scrolling content and the context menu for a route
 * path. Every control goes through RegisterControl into ContentPanel, and the row builders advance
 * a caller-owned y by each control's height so that items stack top to bottom. The static
 * constructor sets up theme colors and fonts shared by all instances. It also subscribes once to
 * flight plan changes, which are handed to the next tick only while the visible instance shows the
 * changed plan. Menu actions change the plan and then call RefreshAfterPlanChange.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using lorriRo;
using static lorriRo.ArincDB;
using lorriRo.Application;

internal partial class RoutePanel : FormBase
{
    /// <summary>
    /// Lays out labels left to right, wrapping to a new row when the next one would pass
    /// LabelSpacing. For example, with the previous label's Right at 120, a width of 80 and
    /// LabelSpacing at 300, 120 + 10 + 80 = 210 fits, so x becomes 130. On a wrap, x stays 5 and
    /// pop moves to 10 below the previous label.
    /// </summary>
    private PushButton AddLabel(string text, int width, bool highlighted, Action<ControlBase, Point> onClick)
    {
        int x = 5;

        if (CurrentLabel != null)
        {
            int available = LabelSpacing;
            if (CurrentLabel.Right + 10 + width <= available)
                x = CurrentLabel.Right + 10;
            else
                pop = CurrentLabel.Bottom + 10;
        }

        // The row position pop carries over between calls, so the first label is placed at
        // whatever pop currently holds.
        CurrentLabel = RegisterControl(new PushButton(text, x, pop, width)) as PushButton;
        CurrentLabel.Highlighted = highlighted;
        CurrentLabel.Click += onClick;
        CurrentLabel.Height += 10;
        return CurrentLabel;
    }

    /// <summary>
    /// Returns its argument unchanged so that callers can add the control and cast it in one
    /// expression.
    /// </summary>
    private ControlBase RegisterControl(ControlBase control)
    {
        ContentPanel.AddControl(control);
        return control;
    }

    /// <summary>
    /// Runs once for the type, so the change subscription below is never added twice, however many
    /// panels are built.
    /// </summary>
    static RoutePanel()
    {
        ActiveLabel = null;
        png = new iColor(iColors.Black, iColors.Gray_Light);
        Background = new ThemedPen(new iColor(Color.FromArgb(42, 20, 0), iColors.Gray_Light), 1f);
        HeaderColor = new iColor(iColors.Gray_Lighter3, iColors.Black);
        InstanceCount = -1;
        ButtonStyle = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
        HoverStyle = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker2));
        DefaultPen = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Light));
        TextFont = FontScaling.Font14Regular;
        SmallTextFont = FontScaling.Font14Bold;
        FrameStyle = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Darker3));
        AccentStyle = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Blue_LightPaler, iColors.Blue_DarkerDuller));
        FlightPlan.AnyFlightPlanChanged += OnAnyFlightPlanChanged;
        IsCompactLayout = Constants.IsPortraitMode && Constants.IsCompactLayout;

        TextFont = FontScaling.Font14Regular;
        SmallTextFont = FontScaling.Font14Bold;
        // Compact layout is true only in portrait mode with the compact setting, and it swaps in
        // smaller fonts.
        if (IsCompactLayout)
        {
            TextFont = FontScaling.Font11Regular;
            SmallTextFont = FontScaling.Font12Bold;
        }
    }

    /// <summary>
    /// Ignores changes to any plan other than the one the visible instance displays; the cast to
    /// object makes this a reference comparison. Notification is deferred to the next tick rather
    /// than run inside the change event.
    /// </summary>
    private static void OnAnyFlightPlanChanged(FlightPlan plan, FlightPlan.ChangeEvent eventType)
    {
        ChangeHandler handler = new ChangeHandler();
        handler.Change = eventType;

        if (Instance != null &&
            Instance.Visible && (object)Instance.flightPlan == plan)
        {
            Platform.Instance.ExecuteOnNextTick(handler.Notify);
        }
    }

    /// <summary>
    /// Draws a three-row frame with time, fuel and distance totals, using labels in the left column
    /// and values in the right. Totals are read from the route's last waypoint, so RouteWaypoints
    /// must have one.
    /// </summary>
    private OutlinedLayer DrawTimeAndFuel(int x, int y, Distance trackDistance)
    {
        int labelWidth = FontScaling.isHighDensity ? 110 : 95;
        int valueWidth = FontScaling.isHighDensity ? 125 : 110;
        int rowHeight = FontScaling.isHighDensity ? 28 : 24;

        if (IsCompactLayout)
        {
            labelWidth = 95;
            valueWidth = 132;
            rowHeight = FontScaling.isHighDensity ? 30 : 24;
        }

        string prefix = StringTable.Lookup(137277);

        OutlinedLayer frame = RegisterControl(new OutlinedLayer(
            new Rectangle(x - 2, y, ContentPanel.Width - x - 2, 3 * rowHeight), FrameStyle)) as OutlinedLayer;
        frame.OutlinePen = MapStyleCatalog.DarkerGrayPen1;
        // The coordinates below are relative to the frame, so x and y are reset. The value column
        // then starts at 2 + labelWidth + 2, for example 99 when labelWidth is 95.
        x = 2;
        y = 0;
        int valueX = x + labelWidth + 2;

        ControlBase time = frame.AddControl<LabelLayer>(new LabelLayer(
            prefix + StringTable.Lookup(137232), new Rectangle(x, y, labelWidth, rowHeight), 0, TextFont, null, png));
        ControlBase fuel = frame.AddControl<LabelLayer>(new LabelLayer(
            prefix + StringTable.Lookup(137226), new Rectangle(x, y + rowHeight, labelWidth, rowHeight), 0, TextFont, null, png));
        ControlBase distance = frame.AddControl<LabelLayer>(new LabelLayer(
            prefix + StringTable.Lookup(137220), new Rectangle(x, y + 2 * rowHeight, labelWidth, rowHeight), 0, TextFont, null, png));
        // Font sizes are equalized separately for the label column and the value column.
        ControlBase.EqualizeFontSizes(new ControlBase[] { time, fuel, distance });

        string timeText = RouteWaypoints.LastWaypoint.TimeOffsetFromStart.DisplayHHMMSS(true, true);
        time = frame.AddControl<LabelLayer>(new LabelLayer(
            timeText, new Rectangle(valueX, y, valueWidth, rowHeight), 0, SmallTextFont, null, png));

        double fuelBurned = RouteWaypoints.LastWaypoint.FuelBurnedSinceStart;
        string fuelFormat;
        // Fuel up to 99.9 uses one format string and larger amounts use the same format as the
        // distance.
        if (fuelBurned <= 99.9)
            fuelFormat = StringTable.Lookup(43680);
        else
            fuelFormat = StringTable.Lookup(26410);

        fuel = frame.AddControl<LabelLayer>(new LabelLayer(
            fuelBurned.ToString(fuelFormat) + StringTable.Lookup(47022) + AppState.AppSettings.FuelUnitAbbrev,
            new Rectangle(valueX, y + rowHeight, valueWidth, rowHeight), 0, SmallTextFont, null, png));
        distance = frame.AddControl<LabelLayer>(new LabelLayer(
            trackDistance.ToString(StringTable.Lookup(26410)),
            new Rectangle(valueX, y + 2 * rowHeight, valueWidth, rowHeight), 0, SmallTextFont, null, png));
        ControlBase.EqualizeFontSizes(new ControlBase[] { time, fuel, distance });

        return frame;
    }

    private RouteInfoPanel CreateWaypointLabel(int sequence, Waypoint wpt, Waypoint nextWpt, int x, int y, bool departure, bool arrival)
    {
        RouteInfoPanel panel = RouteInfoPanel.Create(wpt, departure, arrival, isNarrow);

        panel.Name = StringTable.Lookup(137238) + sequence.ToString();
        panel.Location = new Point(x, y);
        ContentPanel.AddControl(panel);
        return panel;
    }

    private LayoutMetrics CreateWaypointTag(int sequence, Waypoint wpt, int x, ref int y)
    {
        // Wide layouts indent the tag by 92 pixels; narrow layouts use no indent.
        int indent = isNarrow ? 0 : 92;
        LayoutMetrics tag = LayoutMetrics.Create(wpt, this, indent);

        Rectangle bounds = tag.Area;
        // The height is kept in the shared static InstanceCount, so each row builder overwrites
        // it.
        InstanceCount = bounds.Height;
        tag.Name = StringTable.Lookup(137326) + sequence.ToString();
        tag.Location = new Point(x, y);
        tag.Activated += ShowWaypointMenu;
        ContentPanel.AddControl(tag);
        // Moves y down by the height minus one, so consecutive rows overlap by one pixel: a
        // 40-pixel tag advances y by 39.
        y = y + (InstanceCount - 1);
        return tag;
    }

    private NavaidItem CreateNavaidItem(int sequence, Waypoint wpt, bool departure, int x, ref int y)
    {
        // pow is passed to the new item and then incremented, giving each navaid item created a
        // successive value.
        NavaidItem item = NavaidItem.Create(wpt, this, pow);

        pow = pow + 1;
        Rectangle bounds = item.Area;
        InstanceCount = bounds.Height;
        item.Name = StringTable.Lookup(137289) + sequence.ToString();
        item.Location = new Point(x, y);
        item.Changed += ShowWaypointMenu;
        ContentPanel.AddControl(item);
        y = y + (InstanceCount - 1);
        return item;
    }

    private ChartImageFactory CreateRouteItem(int sequence, ILoadedRoutePath path, List<Waypoint> waypoints, int x, ref int y)
    {
        ChartImageFactory item = ChartImageFactory.Create(path, waypoints, this);

        Rectangle bounds = item.Area;
        InstanceCount = bounds.Height;
        item.Name = StringTable.Lookup(137381) + sequence.ToString();
        item.Location = new Point(x, y);
        item.Clicked += ShowRouteMenu;
        ContentPanel.AddControl(item);
        // Unlike the waypoint rows, route items advance y by their height plus two, leaving a
        // 2-pixel gap below.
        y = y + (InstanceCount + 2);
        return item;
    }

    /// <summary>
    /// Builds the route path's menu at the mouse position; a null path shows no menu.
    /// </summary>
    private void ShowRouteMenu(ILoadedRoutePath path)
    {
        if (path == null)
            return;

        Point pointLocation = Platform.Instance.MousePosition;
        PopupMenu menu = new PopupMenu(StringTable.Lookup(50317), Coordinate.Null, pointLocation, this);

        // Sets the shared chart-menu airport before the items are added, falling back to the null
        // header when the path has no airport.
        lorriRo.Charts.Menu.ContextAirport = path.Airport != null
            ? path.Airport.GetAssociatedAirport(true)
            : lorriRo.Airport.Header.Null;

        // Every path type except airways gets the edit entry first, and it is highlighted.
        if (!(path is Airway))
        {
            menu.AddItem<ILoadedRoutePath>(StringTable.Lookup(137404) + path.PathType,
                lorriRo.Charts.Menu.GetChartMenuIcon(path), path, lorriRo.Charts.Menu.SelectChartEdit);
            menu.HighlightLastItem();
        }
        menu.AddItem<ILoadedRoutePath>(StringTable.Lookup(137351) + path.PathType,
            Constants.ImagesDir + StringTable.Lookup(49304), path, UnassignRoutePath);

        if (path is Airway)
        {
            // Airways always get a reload entry, which is highlighted only for a custom path.
            if (path.IsCustomPath())
            {
                menu.AddItem<Airway>(StringTable.Lookup(137359), null, path as Airway, ReloadAirway);
                menu.HighlightLastItem();
            }
            else
            {
                menu.AddItem<Airway>(StringTable.Lookup(137443), null, path as Airway, ReloadAirway);
            }
        }

        // The apply and expand entries appear when the path is not empty or still has waypoints,
        // and the apply entry only for a customized procedure.
        if (!path.IsEmpty || path.Waypoints.Count > 0)
        {
            var proc = path as ILoadedProcedure;
            if (proc != null && IsCustomizedProcedure(proc))
            {
                menu.AddItem<ILoadedProcedure>(StringTable.Lookup(48377) + path.PathType,
                    StringTable.Lookup(48331), proc, ApplyProcedure);
            }

            menu.AddItem<ILoadedRoutePath>(StringTable.Lookup(137470) + path.PathType,
                StringTable.Lookup(137414), path, ExpandRoute);
        }

        if (path.FirstWaypoint != null)
            menu.AddItem(StringTable.Lookup(137429), null, new PopupMenu.MenuItemSelectedDelegate(ShowIfrDisclaimer));

        // This entry is added even when FirstWaypoint is null, unlike the disclaimer entry above.
        menu.AddItem<Waypoint>(StringTable.Lookup(138025), StringTable.Lookup(48358), path.FirstWaypoint, SearchProcedureWaypoint);
        menu.Show();
    }

    private void ShowIfrDisclaimer(Coordinate coordinate, Point pointLocation, object tag)
    {
        AppState.ActiveFlightPlan.ShowIFRDisclaimer(true);
    }

    private bool IsCustomizedProcedure(ILoadedProcedure procedure)
    {
        return procedure.IsCustomized();
    }

    private void ExpandRoute(Coordinate coordinate, Point pointLocation, ILoadedRoutePath path)
    {
        // Writes to the app's active flight plan rather than to this panel's flightPlan field.
        AppState.ActiveFlightPlan.ExpandedPath = path;
        RefreshAfterPlanChange(StringTable.Lookup(137984));
    }

    private void ReloadAirway(Coordinate coordinate, Point pointLocation, Airway airway)
    {
        airway.ReloadWithDefaultPath(false);
        RefreshAfterPlanChange(StringTable.Lookup(137997));
    }

    private void ApplyProcedure(Coordinate coordinate, Point pointLocation, ILoadedProcedure procedure)
    {
        // Clears the custom path with an empty string, reloads the procedures, and announces an
        // Edited change for the procedure's airport before refreshing the panel.
        flightPlan.SetCustomProcPath(procedure.Plate, "");
        flightPlan.ReloadProcedures();
        flightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(
            FlightPlan.ChangeEventType.Edited, procedure.Airport));
        RefreshAfterPlanChange(StringTable.Lookup(138081));
    }
}
