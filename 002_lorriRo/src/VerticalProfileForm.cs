/*
 * Shows the vertical profile of the current projected route in a floating window, drawn by one
 * VerticalProfile2 kept in a static field so it is reused each time the window opens. The
 * constructor lays out an image layer over four buttons and starts a two-second timer. Each tick
 * re-renders the profile and refreshes the zoom buttons, except in quick-draw map mode.
 * RestoreLocation builds the shared profile on first use, binds its canvas to the image layer and
 * moves the window back to where it was last closed. Tapping the profile turns the tap's
 * horizontal offset into a distance ahead along the current course and recentres the map there.
 */
using lorriRo;
using lorriRo.Application;
using lorriRo.MapControls;
using static lorriRo.RouteData;
using static lorriRo.Utilities;
using System;
using System.Drawing;

internal class VerticalProfileForm : FormBase, lorriRo.Forms.IVerticalProfileView
{
  private ImageLayer2 profileLayer;
  private PushButton zoomOutButton;
  private PushButton zoomInButton;
  private PushButton closeButton;
  private PushButton highlightsButton;
  public const int DefaultLimit = 500;
  /// <summary>
  /// Set by Create and OnLoad. Dispose clears it only while it still refers to the instance being
  /// disposed, so disposing an older window leaves a newer one registered.
  /// </summary>
  private static VerticalProfileForm current;
  /// <summary>
  /// Shared by all instances. It is created once in InitializeProfile and is never reset in this
  /// class.
  /// </summary>
  protected static VerticalProfile2 routeProjection;
  private ITimer refreshTimer;
  /// <summary>
  /// Written in OnClosing and read in RestoreLocation; it stays null until the first close.
  /// </summary>
  private static Point? savedLocation;

  /// <summary>
  /// Uses an `as` cast, so it is null when the shared profile's route is of another type.
  /// </summary>
  public RouteData_CurrentProjection CurrentProjection => VerticalProfileForm.routeProjection.Route as RouteData_CurrentProjection;

  public static VerticalProfileForm Current
  {
    get => VerticalProfileForm.current;
    private set => VerticalProfileForm.current = value;
  }

  public static VerticalProfileForm Create(IForm parent)
  {
    VerticalProfileForm.Current = new VerticalProfileForm(parent);
    VerticalProfileForm.Current.Show();
    return VerticalProfileForm.Current;
  }

  protected VerticalProfileForm(IForm parent)
    : base(parent, false)
  {
    // Right-aligns the window: screen width minus the frame width, which is the profile width plus
    // 8.
    int subviewX = Constants.Width - (VerticalProfileForm.DefaultSize.Width + 8);
    int y = 42;
    VerticalProfileControl instance = VerticalProfileControl.Instance;
    if (instance != null)
    {
      // A control at Y 50 puts the window at 52. One at Y 150 sends it to the top at 2. With no
      // control the default 42 is kept.
      y = instance.Location.Y >= 120 ? 2 : instance.Location.Y + 2;
    }
    if (Constants.IsCompactLayout && Constants.IsPortraitMode)
    {
      this.LayoutControls(subviewX, y);
    }
    else
    {
      this.LayoutControls(subviewX, y);
    }
    this.closeButton.Highlighted = true;
    this.profileLayer.Clickable = true;
    this.profileLayer.Click += new Action<ControlBase, Point>(this.OnProfileClick);
    this.AddControl(this.profileLayer);
    this.refreshTimer = AppServices.AppSettings.CreateTimer(StringTable.Lookup(237328), 2000, new EventHandler(this.OnRefreshTimer));
    this.refreshTimer.Enabled = true;
    this.ActivateForm();
    ControlBase.LinkGroup(new ControlBase[] { this.zoomOutButton, this.zoomInButton, this.highlightsButton, this.closeButton });
  }

  private void OnProfileClick(ControlBase button, Point position)
  {
    Coordinate target = new Coordinate();
    // Tap offset in pixels from the start of the plotted area, relative to the layer and past the
    // profile's padding.
    double tapX = position.X - this.profileLayer.X - VerticalProfileForm.routeProjection.PaddingPixels;
    Size viewSize = VerticalProfileForm.routeProjection.ViewSize;
    // The offset's share of the view width scales the covered distance. Example: a 100 px offset
    // in a 400 px view covering 20 NM gives 5 NM.
    Distance distance = Distance.FromNauticalMiles(tapX / viewSize.Width * VerticalProfileForm.routeProjection.CoveredDistance.InNauticalMiles);
    target = Geo.FindCoordinateAtDistanceAndBearing(AppState.StateStore.CurrentLocation, distance, AppState.StateStore.CurrentCourse);
    AviationMap.Instance.CropScreenToOwnshipAndPoint(target, true, StringTable.Lookup(93379), 12);
    this.Close();
  }

  /// <summary>
  /// Holding either zoom button repeats every 350 ms after a 350 ms delay. The button's own sound
  /// is off because ChangeZoom plays a click only when the index really changes.
  /// </summary>
  private void ConfigureRepeatButton(PushButton button)
  {
    button.AutoRepeat = true;
    button.ClickSound = false;
    button.RepeatDelay = 350;
    button.RepeatInterval = 350;
  }

  private void LayoutControls(int x, int y)
  {
    // The header is shrunk before the frame height is computed from it.
    this.HeaderHeight -= 10;
    // Frame height is the header, plus the profile, plus one button row, plus 12 px of margin.
    this.SetupFrame(x, y, VerticalProfileForm.DefaultSize.Width + 8, this.HeaderHeight + VerticalProfileForm.DefaultSize.Height + PushButton.DefaultSize + 12, StringTable.Lookup(237382));
    this.profileLayer = this.AddControl<ImageLayer2>(new ImageLayer2(new Rectangle(4, TitleBar.TitleBarHeight + 2, VerticalProfileForm.DefaultSize.Width, VerticalProfileForm.DefaultSize.Height), ColorPalette.Black));
    int buttonY = this.profileLayer.Bottom + 3;
    int gap = 6;
    int buttonX = gap;
    // Four equal buttons share the width with five gaps; a 408 px window gives (408 − 30) / 4 = 94
    // px each.
    int buttonWidth = (this.Width - 5 * gap) / 4;
    this.zoomOutButton = this.AddButton(StringTable.Lookup(237438), buttonX, buttonY, buttonWidth, new Action<ControlBase, Point>(this.OnZoomOut));
    buttonX = this.zoomOutButton.Right + gap;
    this.zoomInButton = this.AddButton(StringTable.Lookup(237415), buttonX, buttonY, buttonWidth, new Action<ControlBase, Point>(this.OnZoomIn));
    this.ConfigureRepeatButton(this.zoomOutButton);
    this.ConfigureRepeatButton(this.zoomInButton);
    buttonX = this.zoomInButton.Right + gap;
    this.highlightsButton = this.AddButton(StringTable.Lookup(237424), buttonX, buttonY, buttonWidth, new Action<ControlBase, Point>(this.OnHighlightsSettings));
    buttonX = this.highlightsButton.Right + gap;
    this.closeButton = this.AddButton(StringTable.Lookup(59037), buttonX, buttonY, buttonWidth, new Action<ControlBase, Point>(this.OnCloseClick));
  }

  private void OnCloseClick(ControlBase button, Point position)
  {
    this.Close();
  }

  private void OnHighlightsSettings(ControlBase button, Point position)
  {
    // The window is closed before the settings menu opens.
    this.Close();
    MainMenuController.SettingsMenu_ElevationHighlightsMode(Coordinate.Null, default(Point), this);
  }

  private void OnZoomOut(ControlBase button, Point position)
  {
    this.ChangeZoom(-1);
    this.UpdateZoomButtons();
    this.Invalidate();
  }

  private void OnZoomIn(ControlBase button, Point position)
  {
    this.ChangeZoom(1);
    this.UpdateZoomButtons();
    this.Invalidate();
  }

  private void ChangeZoom(int value)
  {
    int oldZoomIndex = this.CurrentProjection.ZoomIndex;
    this.CurrentProjection.ZoomIndex = oldZoomIndex + value;
    RouteData_CurrentProjection routeProjection = this.CurrentProjection;
    int zoomIndex = routeProjection.ZoomIndex;
    // The stored index is read back after assignment, so no click sounds when the new value was
    // not kept.
    if (oldZoomIndex == zoomIndex)
      return;
    Platform.Instance.PlayClick();
  }

  private void OnRefreshTimer(object sender, EventArgs e)
  {
    // A tick can arrive after disposal; the timer then stops and disposes itself.
    if (this.IsDisposed)
    {
      this.refreshTimer.Enabled = false;
      ITimer timer = this.refreshTimer;
      timer.Dispose();
      return;
    }
    if (!AppState.Map.QuickDrawMode)
    {
      this.UpdateZoomButtons();
      this.Invalidate();
    }
  }

  protected override void OnLoad()
  {
    VerticalProfileForm.Current = this;
    AppServices.AppSettings.TrackFormOpened();
    base.OnLoad();
  }

  protected override void Dispose(bool disposing)
  {
    if (VerticalProfileForm.Current == this)
      VerticalProfileForm.Current = null;
    base.Dispose(disposing);
    // The timer is stopped after the base disposal; the disposed check in OnRefreshTimer handles
    // any tick still queued.
    if (this.refreshTimer != null)
    {
      this.refreshTimer.Enabled = false;
      this.refreshTimer.Dispose();
    }
  }

  protected override void OnClosing()
  {
    // The position is saved before closing so the next window reopens at the same place.
    VerticalProfileForm.savedLocation = new Point?(this.Location);
    base.OnClosing();
    this.Dispose();
  }

  private void InitializeProfile()
  {
    // Built lazily at the default size with a 5,000 ft high-altitude limit, then reused by later
    // windows.
    if (VerticalProfileForm.routeProjection == null)
    {
      Size size = VerticalProfileForm.DefaultSize;
      VerticalProfileForm.routeProjection = new VerticalProfile2(RouteType.CurrentProjection, size, VerticalProfile2.SizeRatingType.FullForm, 0);
      VerticalProfileForm.routeProjection.HighAltitudeLimit = Altitude.FromFeet(5000);
    }
    // The layer takes its size from the canvas, so it matches whatever VerticalProfile2 produced.
    this.profileLayer.ImageBitmap = VerticalProfileForm.routeProjection.Canvas;
    this.profileLayer.Height = VerticalProfileForm.routeProjection.Canvas.Height;
    this.profileLayer.Width = VerticalProfileForm.routeProjection.Canvas.Width;
  }

  protected override void RestoreLocation()
  {
    this.InitializeProfile();
    if (VerticalProfileForm.savedLocation.HasValue)
      this.Location = VerticalProfileForm.savedLocation.Value;
    this.Bounds = new Rectangle(this.Location.X, this.Location.Y, this.Width, this.Height);
    // Renders the first frame and sets the zoom buttons' enabled state before the window appears.
    this.UpdateZoomButtons();
    base.RestoreLocation();
  }

  protected override void OnSizeChanged()
  {
    this.UpdateZoomButtons();
    base.OnSizeChanged();
  }

  protected override void OnRefresh()
  {
    base.OnRefresh();
    if (VerticalProfileForm.routeProjection == null)
      return;
    // Only once the shared profile exists does a refresh resume the alert form's timer.
    if (AlertForm.Instance != null)
      AlertForm.Instance.ResumeTimer();
  }

  protected void UpdateZoomButtons()
  {
    if (VerticalProfileForm.routeProjection == null)
      return;
    // The profile is redrawn before the buttons are updated. Zoom-out stays enabled above the
    // minimum index and zoom-in below the maximum.
    this.MeasureRedraw();
    ContentCanvas.RequestRender(StringTable.Lookup(237399));
    this.zoomOutButton.Enabled = this.CurrentProjection.ZoomIndex > this.CurrentProjection.MinZoomIndex;
    this.zoomInButton.Enabled = this.CurrentProjection.ZoomIndex < this.CurrentProjection.MaxZoomIndex;
  }

  protected void MeasureRedraw()
  {
    if (VerticalProfileForm.routeProjection == null)
      return;
    // The render time in milliseconds, measured with TickCount, is reported to the debug timer.
    int startTicks = Environment.TickCount;
    VerticalProfileForm.routeProjection.Render(true, false);
    int elapsed = Environment.TickCount - startTicks;
    DebugTimer.SetEventResult(StringTable.Lookup(237475), elapsed);
  }

  /// <summary>
  /// Computed once at type initialisation, before any instance exists, so the constructor and
  /// LayoutControls can rely on it.
  /// </summary>
  public static Size DefaultSize = VerticalProfile2.ComputeViewSize(false);
}
