/*
 * Builds the header overlay of a route panel for a procedure or an airway, and declares a navaid
 * row control. The static constructor picks the pens, brushes and fonts, using smaller fonts in
 * compact layout. BuildLayout adds the plate and airport labels, sizes the control from them, and
 * adds a path button when there is a path to expand. Label clicks either raise PathChanged or open
 * the chart menu. Waypoint-label and path-button clicks go through SelectWaypoint, which stores
 * the expanded path and the selection on RoutePanel.Instance and then refreshes it. NavaidItem
 * re-arranges its child controls whenever its height changes and loads its day and night images
 * lazily into shared static fields.
 */
using System;
using System.Drawing;
using System.Threading;

using lorriRo;
using static lorriRo.ArincDB;

internal partial class RoutePanel : FormBase
  {
  public partial class ChartImageFactory : ControlBase
    {
    public delegate void PathChangedHandler(ILoadedRoutePath path);
    public delegate void WaypointSelectedHandler(Waypoint waypoint);

    /// <summary>
    /// Runs once, before the first use of the class. The three fonts are set first and then
    /// replaced with 13-point and small variants when the layout is compact.
    /// </summary>
    static ChartImageFactory()
      {
      PlainSymbol = new ThemedPen(new iColor(iColors.Red_Dim, iColors.Red_Dark), 4f);
      DepartureSymbol = new ThemedPen(new iColor(iColors.Green_Brighter1, iColors.Green), 4f);
      ArrivalSymbol = new ThemedPen(new iColor(iColors.Blue_Lighter, iColors.Blue_Dim), 4f);
      BluePen = new ThemedPen(new iColor(iColors.Blue, iColors.Blue_Darker), 4f);
      NoteColor = new iColor(iColors.Green, iColors.Green);
      BackgroundBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Yellow_VeryPale, Color.FromArgb(32, 20, 0)));
      ButtonSpacing = 30;
      LabelFill = FontScaling.Font14Underline;
      SelectedFill = FontScaling.Font14Regular;
      PlateFill = FontScaling.LargeCoordinateFont;
      if (Constants.IsCompactLayout)
        {
        LabelFill = FontScaling.Font13Underline;
        SelectedFill = FontScaling.Font13Regular;
        PlateFill = FontScaling.SmallLabelFont;
        }
      }

    // this can update the Height, which is used when the overlay is created, so must run very early
    private void BuildLayout()
      {
      // The chart icon is loaded only while it is still null, so later layouts reuse the same
      // bitmap.
      if (ChartIcon == null)
        ChartIcon = new AlphaBitmap(Constants.ImagesDir + StringTable.Lookup(137414), Constants.ImagesDir + StringTable.Lookup(132555));

      int left = 9;
      bool hasProcedure = Procedure != null;
      int frameHeight = 75;
      iColor linkColour = (AppState.IsNightMode ? iColors.UI.TextLink : iColors.UI.TextLink_Dark);

      int width = RoutePanel.detailWidth;
      // The initial frame is 80 pixels tall (75 + 5). Height is recalculated further down from the
      // labels that are actually added.
      SetFrame(null, null, new Rectangle(1, 1, width, frameHeight + 5), null, null);
      // Labels start after the button image. For example, a 33-pixel-wide button gives an x
      // position of 9 + 32 = 41.
      LabelOffset = ButtonImage.Width - 1;
      int labelWidth = width - 57;
      PlateLabel = AddText(new LabelLayer(StringTable.Lookup(132575), new Rectangle(left + LabelOffset, 4, labelWidth, 25), 0, PlateFill, null, TextColor));
      // The airport label exists only when there is a procedure. It sits 2 pixels below the plate
      // label.
      if (hasProcedure)
        AirportLabel = AddText(new LabelLayer(StringTable.Lookup(132134), new Rectangle(left + LabelOffset, PlateLabel.Bottom + 2, labelWidth, 25), 0, null, null, linkColour));

      // When Airway is null, the else branch reads Procedure.Plate, so in that case a procedure
      // has to be present.
      if (Airway != null)
        AddLabel(this, PlateLabel, null, StringTable.Lookup(132141) + (string)Airway.ID, labelWidth, false);
      else
        {
        lorriRo.Charts.FileSet plate = Procedure.Plate;
        lorriRo.Airport.Header airport = Procedure.Plate.Airport;
        string icao = airport.MoreInfo.ICAO_Code;
        AddLabel(this, PlateLabel, plate, icao + StringTable.Lookup(132150) + Procedure.PlateType, labelWidth, false);
        if (hasProcedure)
          AddLabel(this, AirportLabel, plate, plate.NiceName, labelWidth, true);
        }

      // Height is derived from the lowest label. With only the plate label (top 4, height 25,
      // bottom 29) it becomes 39. With the airport label at 31 to 56 it becomes 66.
      Height = 10 + (AirportLabel != null ? AirportLabel.Bottom : PlateLabel.Bottom);
      CreateIconControl(8);

      // The path button is added only when there is a route path or at least one path waypoint.
      // Its Tag holds RoutePath.
      if (!RoutePath.IsEmpty || PathWaypoints.Length != 0)
        {
        ChartButton = AddButton(new PushButton(StringTable.Lookup(132158), new Rectangle(Width - ChartIcon.Width - 9, 4, ChartIcon.Width + 4, ChartIcon.Height + 4), null));
        ChartButton.Image = ChartIcon;
        ChartButton.Click += OnPathButtonClicked;
        ChartButton.Tag = RoutePath;
        }

      if (AppState.ActiveFlightPlan.CurrentTargetWaypoint == null)
        AppState.FlightInfo.EnsureUpdated();  // doing it now in the layout routine means we get valid VNAV values when we ask
      // DrawBackground uses this brush, and falls back to the panel frame style only when it is
      // null.
      BackBrush = (AppState.IsNightMode ? ColorPalette.GrayDarker2 : ColorPalette.GrayLighter2);
      RefreshLayout();
      }

    private void AddLabel(ControlBase owner, LabelLayer label, object tag, string text, int width, bool wrap)
      {
      ConfigureLabel(owner, label, tag, text, width, wrap, OnLabelClicked);
      }

    /// <summary>
    /// Shared by other callers through the click delegate. The label's width is set 50 pixels
    /// narrower than requested. When wrap is true, the wrapped text is measured and the label only
    /// ever grows taller; it is never shrunk.
    /// </summary>
    public static void ConfigureLabel(ControlBase owner, LabelLayer label, object tag, string text, int width, bool wrap, Action<ControlBase, Point> click)
      {
      label.Width = width - 50;
      label.Text = text;
      label.TextColor = (AppState.IsNightMode ? iColors.UI.TextLink : iColors.UI.TextLink_Dark);
      label.Font = FontScaling.Font14BoldUnderline;
      label.IsActive = true;
      label.Tag = tag;
      label.Click += click;
      if (wrap)
        {
        Size size = label.RenderFont.MeasureWrapped(text, label.Width);
        int extra = size.Height - label.Height;
        if (extra > 0)
          label.Height += extra;
        }
      }

    /// <summary>
    /// Clicks left of the label's right edge plus 24 pixels raise PathChanged. Other clicks open
    /// the chart menu for the label's Tag, which is read as a chart file set.
    /// </summary>
    private void OnLabelClicked(ControlBase label, Point pt)
      {
      if (pt.X < label.Right + 24)
        {
        InvokePathChanged();
        return;
        }
      lorriRo.Charts.FileSet chosen = label.Tag as lorriRo.Charts.FileSet;
      lorriRo.Charts.Menu.SelectChart(Coordinate.Null, Platform.Instance.MousePosition, chosen);
      }

    /// <summary>
    /// Appends one waypoint row at top and advances top by ButtonSpacing (30 by default), so
    /// successive calls stack rows downward. Non-procedural pseudo waypoints add nothing and leave
    /// top unchanged.
    /// </summary>
    private void AddWaypointLabel(Waypoint waypoint, bool selected, bool unused, ref int top)
      {
      if (waypoint.IsNonProceduralPseudoWaypoint)
        return;

      BitmapFont font = (selected ? FontScaling.Font14BoldUnderline : LabelFill);
      string text = waypoint.ObjectShortName;
      if (selected)
        text = StringTable.Lookup(38036) + text + StringTable.Lookup(38036);
      // When the name contains the first marker, it is cut at the last occurrence of the second
      // marker.
      if (text.Contains(StringTable.Lookup(20895)))
        {
        int cut = text.LastIndexOf(StringTable.Lookup(48355));
        text = text.Substring(0, cut);
        }

      // An explicitly set target altitude takes precedence. Otherwise the rounded expected
      // altitude is used, if it is valid.
      Altitude altitude = Altitude.Null;
      Altitude targetSet = waypoint._TargetAltitudeSet;
      if (targetSet.IsValid)
        altitude = waypoint.TargetAltitude;
      else
        {
        Altitude expected = waypoint.RoundExpectedAltitude;
        if (expected.IsValid)
          altitude = expected;
        }
      if (altitude.IsValid)
        {
        // The altitude is appended only when it differs from the previous row's altitude.
        // LastAltitude is updated either way, so a run of equal altitudes is shown only on its
        // first row.
        if (LastAltitude != altitude)
          text = text + StringTable.Lookup(48355) + altitude.DisplayString(0) + StringTable.Lookup(36853);
        LastAltitude = altitude;
        }
      // The final approach fix gets an extra suffix after any altitude text.
      if (waypoint.ProcedureElement != null && waypoint.ProcedureElement.IsFAF)
        text += StringTable.Lookup(132101);

      int width = Width - LabelOffset - 23;
      int height = ButtonSpacing;
      LabelLayer label = AddText(new LabelLayer(text, new Rectangle(20 + LabelOffset, top, width, height), 0, font, null, TextColor));
      label.Layer = Layer;
      if (selected)
        label.TextColor = LayoutMetrics.TextHighlight;
      else
        label.TextColor = iColors.UI.TextLink;
      label.IsHighlighted = true;
      label.Tag = waypoint;
      label.Click += OnWaypointLabelClicked;
      top = top + ButtonSpacing;
      }

    private void OnChartClicked(ControlBase label, Point pt)
      {
      InvokePathChanged();
      }

    /// <summary>
    /// Exceptions thrown by PathChanged subscribers are caught and passed to the rate-limited error
    /// log instead of propagating to the click handler.
    /// </summary>
    public void InvokePathChanged()
      {
      try
        {
        if (PathChanged != null)
          PathChanged.Invoke(RoutePath);
        }
      catch (Exception ex)
        {
        Log.ErrorLimited(StringTable.Lookup(132108), new object[] { ex });
        }
      }

    private void OnWaypointLabelClicked(ControlBase label, Point pt)
      {
      Waypoint waypoint = label.Tag as Waypoint;
      SelectWaypoint(waypoint);
      }

    /// <summary>
    /// Closes the open route panel before showing the airport information.
    /// </summary>
    private void ShowAirportHeader(lorriRo.Airport.Header header)
      {
      if (RoutePanel.Instance != null)
        RoutePanel.Instance.Close();
      AppServices.AppSettings.ShowAirportInfo(header);
      }

    private void OnPathButtonClicked(ControlBase label, Point pt)
      {
      SelectWaypoint(null);
      }

    /// <summary>
    /// The waypoint, which is null for the path button, and this overlay are stored on the panel
    /// before RefreshAfterPlanChange, so the refresh sees the new selection.
    /// </summary>
    private void SelectWaypoint(Waypoint waypoint)
      {
      // Uses PathWaypoints[0] when the list has entries. BuildLayout also adds the path
      // button when only RoutePath is non-empty; that path is expanded then.
      AppState.ActiveFlightPlan.ExpandedPath = PathWaypoints.Length != 0 ? PathWaypoints[0].PathOwner : RoutePath;
      RoutePanel.Instance.planState = this;
      RoutePanel.Instance.selectedWaypoint = waypoint;
      RoutePanel.Instance.RefreshAfterPlanChange(StringTable.Lookup(132172));
      }

    /// <summary>
    /// Fills the layout rectangle inset by 2 pixels on each side and 2 pixels at the bottom, then
    /// calls the base drawing so child layers appear on top. Both brushes are cast to SolidBrush.
    /// </summary>
    protected override void DrawBackground(Graphics g, Bitmap dest, int x, int y)
      {
      int px = x + Layout.Left + 2, py = y + Layout.Top;
      int wd = Layout.Width - 4;
      int ht = Layout.Height - 2;
      Rectangle r = new Rectangle(px, py, wd, ht);
      if (BackBrush != null) g.FillRectangle((SolidBrush)BackBrush, r); else g.FillRectangle((SolidBrush)RoutePanel.FrameStyle, r);
      base.DrawBackground(g, dest, x, y);
      }
    }

  // represents a navaid item which has come from the ARINC database (procedures etc.)
  public partial class NavaidItem : ControlBase
    {
    public int Index;
    protected PushButton DetailsButton;
    protected PushButton CollapseButton;
    protected ImageLayer2 ClickTarget;
    protected LabelLayer PlateHeaderLabel;
    protected LabelLayer MidLabel;
    protected LabelLayer InfoLabel;
    protected LabelLayer NoteLabel;
    protected LabelLayer ExtraLabel;
    public ILoadedRoutePath RoutePath;
    public Airway Airway;
    public ILoadedProcedure Procedure;
    public bool IsPrimary;
    public Waypoint Waypoint;
    /// <summary>
    /// Backing delegate for the Changed event. It is updated only through the compare-exchange
    /// loops below.
    /// </summary>
    private ItemChangedHandler Callback;
    private static ThemeBrush BackgroundBrush;
    private static AlphaBitmap ActiveIcon;
    private static AlphaBitmap CollapseIcon;
    /// <summary>
    /// Static, so it is shared by every NavaidItem rather than kept per row.
    /// </summary>
    public static ILoadedRoutePath LastRoutePath;
    private static Altitude CurrentAltitude;
    private static Bitmap BaseImage;
    private static Bitmap AlternateImage;
    public static int ColumnOffset;
    private static BitmapFont LinkFont;
    private static BitmapFont HoverFill;
    private static BitmapFont DescriptionFont;
    private static BitmapFont DisabledFill;

    /// <summary>
    /// Setting an unchanged height does nothing. Any other value re-arranges the child controls for
    /// the new height.
    /// </summary>
    public override int Height
      {
      get { return base.Height; }
      set
        {
        if (base.Height == value) return;
        base.Height = value;
        ApplyHeight();
        }
      }

    private void ApplyHeight()
      {
      // The icon, the five labels and the two buttons are arranged as three separate groups
      // against the same height.
      RoutePanel.ArrangeControls(Height, new ControlBase[] { ClickTarget });
      RoutePanel.ArrangeControls(Height, new ControlBase[] { PlateHeaderLabel, MidLabel, InfoLabel, NoteLabel, ExtraLabel });
      RoutePanel.ArrangeControls(Height, new ControlBase[] { CollapseButton, DetailsButton });
      }

    public static NavaidItem Create(Waypoint waypoint, FieldNotifier notifier, int index)
      {
      return new NavaidItem(waypoint, notifier, index);
      }

    /// <summary>
    /// Lock-free add and remove. Each pass combines or removes the handler, then swaps the result
    /// in only if Callback still holds the value that was read. If another thread changed it in
    /// between, the loop retries with the newer value.
    /// </summary>
    public event ItemChangedHandler Changed
      {
      add
        {
        ItemChangedHandler current = Callback, previous;
        do
          {
          previous = current;
          ItemChangedHandler combined = (ItemChangedHandler)Delegate.Combine(previous, value);
          current = Interlocked.CompareExchange(ref Callback, combined, previous);
          }
        while ((object)current != (object)previous);
        }
      remove
        {
        ItemChangedHandler current = Callback, previous;
        do
          {
          previous = current;
          ItemChangedHandler reduced = (ItemChangedHandler)Delegate.Remove(previous, value);
          current = Interlocked.CompareExchange(ref Callback, reduced, previous);
          }
        while ((object)current != (object)previous);
        }
      }

    /// <summary>
    /// Always reports not fixed, and assignments are ignored.
    /// </summary>
    public override bool IsFixed
      {
      get { return false; }
      set { }
      }

    /// <summary>
    /// Returns the row height from LayoutMetrics.
    /// </summary>
    public static int GetDefaultCount()
      {
      return LayoutMetrics.GetRowHeight();
      }

    private void LoadImages()
      {
      // Both images are loaded together, guarded only by BaseImage, and then shared by all
      // instances.
      if (BaseImage == null)
        {
        BaseImage = Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(132579));
        AlternateImage = Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(132591));
        }
      }

    /// <summary>
    /// The day or night image is chosen when the icon is created, not when it is drawn. The icon is
    /// stored in ClickTarget so that ApplyHeight can position it, and clicking it calls
    /// InvokeCallback.
    /// </summary>
    private ImageLayer2 CreateIcon(int top)
      {
      Bitmap image = (AppState.IsNightMode ? AlternateImage : BaseImage);
      int left = 2;
      Rectangle bounds = new Rectangle(left, top, image.Width, image.Height);
      ClickTarget = this.AddControl<ImageLayer2>(new ImageLayer2(bounds, null));
      ClickTarget.ImageBitmap = image;
      ClickTarget.IsActive = true;
      ClickTarget.Click += InvokeCallback;
      return ClickTarget;
      }

    public override string ToString()
      {
      return string.Concat(new object[] { StringTable.Lookup(132188), Waypoint, StringTable.Lookup(36466), Bounds, StringTable.Lookup(36248) });
      }
    }
  }
