/*
 * Switches a map side panel between overlay modes, each chosen by the text of a gallery entry, and
 * keeps shared map-layer flags in step with the active mode. ResolveMode maps entry text to one of
 * several Slot fields, and GetOrCreateMode builds each mode's overlay once and caches it.
 * ApplySelection stores the result in Slot0, lays it out, and sets or clears the global highlight,
 * weather, traffic and airport flags for that mode. OnActivated points the map at Position, and
 * OnDeactivated resets the same globals and may reopen the plate group.
 */
using System;

internal partial class AirportMapLayer : FormBase {
    /// <summary>
    /// When the panel becomes visible and the current mode reports NeedsRedraw, that mode's
    /// OnClosed runs, and a default view also pushes RoutePoint back into the route's selected
    /// waypoint. An instance that is not ActiveInstance closes itself on every visibility change,
    /// whether it became visible or hidden.
    /// </summary>
    private void OnVisibleChanged(object sender, EventArgs e) {
        if ((Visible && Slot0 != null && Slot0.NeedsRedraw)) {
            Slot0.OnClosed();
            if ((Slot0 is AirportMapLayer.DefaultView && RoutePoint != null && AppState.ActiveFlightPlan.Route.SelectedWaypoint != RoutePoint)) {
                AppState.ActiveFlightPlan.Route.SelectedWaypoint = RoutePoint;
                lorriRo.AviationMap.Instance.SetMapChanged(StringTable.Lookup(94065));
            }
        }

        if ((this != ActiveInstance)) {
            CloseWindow();
        }
    }
    /// <summary>
    /// Null until ApplySelection first runs.
    /// </summary>
    public AirportMapLayer.OverlayBase CurrentMode {
        get { return Slot0; }
    }
    /// <summary>
    /// Example: going from the weather mode (Slot3) to the navaid view (Slot6) calls OnOpened on
    /// the weather overlay, clears SelectedAirport, sets IsWeatherFocused to false, and leaves
    /// IsSelectedReportOnScreen unchanged.
    /// </summary>
    protected void ApplySelection(ImageGallery.GalleryEntry entry) {
        // Route altitudes depend only on the entry text, not on which mode is resolved.
        lorriRo.MapLayers.RouteLayer.ShowRouteAltitudes = (entry.Text == StringTable.Lookup(93368));
        AirportMapLayer.OverlayBase previous = Slot0;
        Slot0 = ResolveMode(entry);
        // Choosing the entry of the already active mode returns the same cached overlay, so
        // OnOpened is skipped; on the first selection previous is null.
        if ((previous != null && previous != Slot0)) {
            previous.OnOpened();
        }

        Slot0.Layout();
        AppState.Map.SetMapChanged(StringTable.Lookup(94021));
        // The airspace highlight reads MetaDataGroups[RefreshCount][0], so RefreshCount must index
        // a group and that group must hold at least one result; both are checked before reading
        // it.
        if ((Slot0 == Slot4 && MetaDataGroups.Count > 0 && RefreshCount < MetaDataGroups.Count && MetaDataGroups[RefreshCount].Count > 0)) {
            lorriRo.Data.MetaDataResult first = MetaDataGroups[RefreshCount][0];
            lorriRo.MapLayers.LineShapeSectorLayer.HighlightedAirspaceName = first.Shape.IdName;
            lorriRo.MapLayers.LineShapeSectorLayer.HighlightedAirspaceType = first.Layer.LayerType;
        } else {
            lorriRo.MapLayers.LineShapeSectorLayer.HighlightedAirspaceName = null;
            lorriRo.MapLayers.LineShapeSectorLayer.HighlightedShapes.Clear();
        }

        // Each of these flags belongs to one mode and is cleared or set false whenever another
        // mode is active.
        if ((Slot0 != Slot6)) {
            lorriRo.Adsb.Messages.TrafficReport.IsSelectedReportOnScreen = false;
        }

        if ((Slot0 != Slot1)) {
            lorriRo.Airport.SelectedAirport = null;
        }

        lorriRo.MapLayers.WeatherLayer.IsWeatherFocused = Slot0 == Slot3;
        lorriRo.AviationMap.Instance.SetMapChanged(StringTable.Lookup(94043));
    }
    /// <summary>
    /// The map is first moved to Position only when Position lies outside the current map's
    /// extended bounds, and then the pointer is placed there.
    /// </summary>
    protected override void OnActivated() {
        base.OnActivated();
        if ((!lorriRo.AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr.ContainsCoord(Position))) {
            lorriRo.AviationMap.Instance.ShowOnMap(Position, false);
        }

        AppState.MapEventRouter.Pointer.Set(Position, StringTable.Lookup(94127));
        AppState.Map.SetMapChanged(StringTable.Lookup(94138));
        lorriRo.Log.Info(StringTable.Lookup(94094), new object[] {Position, Target});
    }
    protected override void OnDeactivated() {
        // max counts deactivations and is not reset in this class, so the first two log at info
        // level and the third onward, e.g. max = 3, goes to the rate-limited warning.
        max = max + 1;
        if ((max > 2)) {
            lorriRo.Log.WarnLimited(StringTable.Lookup(94150), new object[] { max });
        } else {
            lorriRo.Log.Info(StringTable.Lookup(94189), new object[0]);
        }

        lorriRo.MapLayers.RouteLayer.ShowRouteAltitudes = false;
        // Records whether the weather mode was active at the moment of deactivation.
        IsSuppressed = Slot0 == Slot3;
        AppState.MapEventRouter.Pointer.Set(lorriRo.Coordinate.Null, StringTable.Lookup(93704));
        RefreshSelection();
        lorriRo.MapLayers.LineShapeSectorLayer.HighlightedAirspaceName = null;
        lorriRo.MapLayers.LineShapeSectorLayer.HighlightedShapes.Clear();
        lorriRo.Adsb.Messages.TrafficReport.IsSelectedReportOnScreen = false;
        lorriRo.Airport.SelectedAirport = null;
        lorriRo.MapLayers.WeatherLayer.IsWeatherFocused = false;
        base.OnDeactivated();
        AppState.Map.SetMapChanged(StringTable.Lookup(93747));
        // IsAvailable is cleared before the plate group opens, so a later deactivation does not
        // open it again unless the flag is set once more.
        if ((IsAvailable)) {
            IsAvailable = false;
            PlateGroup.Open(AppState.MainForm, false);
        }
    }
    private void RefreshSelection() {
        // The panel position is saved only if the panel has moved away from Origin and no
        // DragOverlay is set.
        if ((Location != Origin && DragOverlay == null)) {
            SavePanelPosition();
        }
    }
    /// <summary>
    /// The first matching text wins; two different texts both lead to Slot4, and any text that
    /// matches none of them falls through to the default view in Slot5.
    /// </summary>
    private AirportMapLayer.OverlayBase ResolveMode(ImageGallery.GalleryEntry entry) {
        string key = entry.Text;
        if ((key == StringTable.Lookup(6220))) {
            return GetOrCreateMode(ref Slot1, new Func<AirportMapLayer, AirportMapLayer.OverlayBase>(AirportMapLayer.AirportMenuBuilder.Create));
        }

        if ((key == StringTable.Lookup(93355))) {
            return GetOrCreateMode(ref Slot3, new Func<AirportMapLayer, AirportMapLayer.OverlayBase>(AirportMapLayer.WeatherPanel.Create));
        }

        if ((key == StringTable.Lookup(93388) || key == StringTable.Lookup(93358))) {
            return GetOrCreateMode(ref Slot4, new Func<AirportMapLayer, AirportMapLayer.OverlayBase>(AirportMapLayer.AirspaceInfoPanel.Create));
        }

        if ((key == StringTable.Lookup(93363))) {
            return GetOrCreateMode(ref Slot6, new Func<AirportMapLayer, AirportMapLayer.OverlayBase>(AirportMapLayer.NavaidView.Create));
        }

        return GetOrCreateMode(ref Slot5, new Func<AirportMapLayer, AirportMapLayer.OverlayBase>(AirportMapLayer.DefaultView.Create));
    }
    /// <summary>
    /// The slot is passed by ref so the new overlay is stored in that field, and the factory runs
    /// only while the slot is still null.
    /// </summary>
    private AirportMapLayer.OverlayBase GetOrCreateMode(ref AirportMapLayer.OverlayBase slot, Func<AirportMapLayer, AirportMapLayer.OverlayBase> factory) {
        if ((slot != null)) {
            return slot;
        }

        slot = factory(this);
        return slot;
    }
    private void OnMapTapped(ControlBase control, System.Drawing.Point point) {
        CloseWindow();
    }
    private ImageGallery.GalleryEntry CreateStyledItem(string text) {
        // GetDefaultColor ignores the text, so every entry gets the weather panel's accent color.
        ImageGallery.GalleryEntry entry = ButtonBar.AddEntry(text, (System.Drawing.Color)GetDefaultColor(text));
        this.AddControl<ImageGallery.GalleryEntry>(entry);
        return entry;
    }
    private lorriRo.iColor GetDefaultColor(string text) {
        return AirportMapLayer.WeatherPanel.AccentColor;
    }
    private ToggleImageButton CreateRow(string text, int x, ref int y, Action<ToggleImageButton> onChanged) {
        ToggleImageButton row = ContentPanel.AddControl<ToggleImageButton>(new ToggleImageButton(text, new System.Drawing.Rectangle(x, y, 290, PushButton.DefaultSize)));
        row.TextPadding = 0;
        row.imageGap = 0;
        row.StateChanged += onChanged;
        // Rows stack downward with a 5-pixel gap: if a row's Bottom is 40, the next row starts at
        // y = 45.
        y = row.Bottom + 5;
        return row;
    }
    private PushButton CreateButton(string text, ToggleImageButton row, Action<ControlBase, System.Drawing.Point> onClick) {
        // The button sits at a fixed x of 300, just past a 290-wide row that starts near the left
        // edge, and shares the row's top edge.
        int x = 300;
        int y = row.Location.Y;
        PushButton button = ContentPanel.AddControl<PushButton>(new PushButton(text, x, y, 120));
        button.Click += onClick;
        return button;
    }
    private void ShowRadarLayer(ControlBase control, System.Drawing.Point point) {
        CloseWindow();
        AppServices.AppSettings.ConfigureOverlayLayer(lorriRo.Radar.MapLayer.Instance);
    }
    private void ShowTransOverlay(ControlBase control, System.Drawing.Point point) {
        // Unlike the radar and plate handlers, this one configures the layer before closing the
        // window.
        AppState.MapEventRouter.ShowMapOverlayLayers(3);
        AppServices.AppSettings.ConfigureOverlayLayer(AppState.Map.CurrentMap.TransOverlayLayer);
        CloseWindow();
    }
    private void ShowPlateOverlay(ControlBase control, System.Drawing.Point point) {
        CloseWindow();
        AppServices.AppSettings.ConfigureOverlayLayer(lorriRo.Charts.GeorefPlateLayer.PlateOverlay);
    }
    protected override bool OnLoaded() {
        // Route, plate-group and airspace-check forms are closed before this panel lays itself
        // out.
        FormBase.CloseForms(new FormBase[] { RouteForm.Instance, PlateGroup.Current, AirspaceCheckForm.Current });
        UpdateBounds();
        Refresh();
        IsPanelOpen = true;
        base.OnLoaded();
        return true;
    }
    /// <summary>
    /// Only the first allowed entry becomes DefaultTab; every later call returns false and leaves
    /// it unchanged.
    /// </summary>
    private bool TrySetSelection(ImageGallery.GalleryEntry entry, bool allowed) {
        if (!allowed) {
            return false;
        }

        if (DefaultTab == null) {
            DefaultTab = entry;
            return true;
        }

        return false;
    }
    /// <summary>
    /// Static, so it reads and writes the one RangeMarker setting shared by all instances.
    /// </summary>
    protected static lorriRo.Distance ScaleDistance {
        get { return RangeMarker.ScaleDistance; }
        set { RangeMarker.ScaleDistance = value; }
    }
}
