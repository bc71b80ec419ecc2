/*
 * Draws a side view of a route into a bitmap: a sky gradient, airspace bands, terrain and
 * clearance lines, obstruction marks, an altitude scale and, for one route type, an aircraft
 * overlay with distance markers. Render runs each pass in a fixed order. GetSampleData refreshes
 * the route, sets the vertical range through UpdateRange and converts each elevation sample to
 * pixels that the later drawing steps reuse. Feet map to rows through AltitudeScale and floor, and
 * distances map to columns through PlotWidth, OriginX and the fixed-point scales. Bitmaps are
 * cached by view size and shared by profiles of equal size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using static lorriRo.IntegerFloats;

partial class VerticalProfile2
{
  /// <summary>
  /// Pixel sizes offered as profile presets; SizePresets returns this table or the compact one
  /// below, depending on Constants.IsCompactLayout.
  /// </summary>
  static readonly Size[] standardSizes = new[]
  {
    new Size(80, 40),
    new Size(160, 40),
    new Size(130, 50),
    new Size(260, 50),
    new Size(160, 80),
    new Size(160, 120),
    new Size(240, 120),
    new Size(400, 120),
  };

  static readonly Size[] compactSizes = new[]
  {
    new Size(80, 40),
    new Size(160, 40),
    new Size(120, 50),
    new Size(240, 50),
    new Size(160, 80),
    new Size(180, 75),
    new Size(240, 80),
  };

  /// <summary>
  /// IsWideLayout indexes this by (int)SizeRating, so the entries follow the SizeRatingType order
  /// from Small to VeryTallSuperWide.
  /// </summary>
  static readonly bool[] wideLayouts = new[]
  {
    true,// Small
    true,// SmallWide
    true,// Medium
    false,// MediumWide
    false,// SmallTallWide
    false,// TallWide
    false,// VeryTallWide
    false,// VeryTallSuperWide
  };

  internal static Size[] SizePresets => Constants.IsCompactLayout ? compactSizes : standardSizes;

  /// <summary>
  /// Width is the screen width capped at 1920 (full screen) or 800, and height grows by a quarter
  /// of any width past 1280 on screens taller than 800. Example: a 1920 wide, 1080 high full screen
  /// gives height 320 + 640/4 = 480, and the result is 1910 x 480.
  /// </summary>
  public static Size ComputeViewSize(bool fullScreen)
  {
    int limit = fullScreen ? 1920 : 800;
    int width = Math.Min(Constants.Width, limit),
        height = 320;

    if (width > 1280 && Constants.Height > 800)
      height += (width - 1280) / 4;

    return new Size(width - 10, height);
  }

  /// <summary>
  /// Comes from bitmapCache, so every profile with the same ViewSize draws into these same pixels;
  /// Canvas is its Bitmap and Surface is a Graphics on it.
  /// </summary>
  public AlphaBitmap CachedBitmap;
  public Bitmap Canvas;
  public Graphics Surface;
  /// <summary>
  /// Pixels per foot, set in GetSampleData; the &gt;&gt; 16 shifts applied to its units treat them
  /// as 16 fractional bits.
  /// </summary>
  internal Scalar16 AltitudeScale;
  /// <summary>
  /// Plot pixels per 1024 feet of route distance, as used by DistanceToX and DrawMarker.
  /// </summary>
  Scalar16 distanceScale;
  public readonly Size ViewSize;
  /// <summary>
  /// Pixels per sample with 8 fractional bits; ElevationScale below is its inverse, samples per
  /// pixel, with 16 fractional bits.
  /// </summary>
  internal Scalar8 SampleScale;
  internal Scalar16 ElevationScale;

  const int MaxSamples = 200;
  /// <summary>
  /// A raw feet value treated as "no altitude": AltitudeToY and AltitudeToBottomOffset return -9999
  /// for it.
  /// </summary>
  const int InvalidFeet = 214748364;
  /// <summary>
  /// One entry per route sample, plus possibly a closing entry at PlotWidth; X values are relative
  /// to the plot start, not to OriginX.
  /// </summary>
  List<ImageUtility.ProfileLineSample> samples;
  static readonly Dictionary<Size, AlphaBitmap> bitmapCache = new Dictionary<Size, AlphaBitmap>();
  static VerticalProfile2 instance;

  public SizeRatingType SizeRating;

  public bool IsFullForm => SizeRating == SizeRatingType.FullForm;
  public bool IsWideLayout => wideLayouts[(int)SizeRating];

  public readonly RouteData Route;

  /// <summary>
  /// Anchors and previous results that UpdateRange uses so the vertical range does not jump on
  /// small elevation changes.
  /// </summary>
  public Altitude PreviousCeiling, PreviousFloor, LastCeilingAnchor, LastFloorAnchor;

  int originX;
  public int PlotWidth;
  public Distance CoveredDistance;
  public double DistanceReciprocal;
  public readonly ProfileOverlay Overlay;
  /// <summary>
  /// Lets Render draw even while the map is not rendering; Render itself does not clear it.
  /// </summary>
  public bool NeedsRefresh;
  int paddingPixels;
  List<Point> polyPoints;
  /// <summary>
  /// While set, UpdateRange returns at once, keeping the current ceiling, floor and span.
  /// </summary>
  public bool AltitudesStale;

  public int OriginX
  {
    get { return originX; }
    private set { originX = value; }
  }

  public int PaddingPixels
  {
    get { return paddingPixels; }
    private set { paddingPixels = value; }
  }

  /// <summary>
  /// Range used before UpdateRange first runs: 0 to 500 ft.
  /// </summary>
  public Altitude ceiling = Altitude.FromFeet(500),
                  floor = Altitude.FromFeet(0),
                  span = Altitude.FromFeet(500);

  public int PaddingSampleCount = RouteData.DefaultPaddingSampleCount;
  readonly iColor safeColors = new iColor(iColors.Green, iColors.Green_Dark),
                  warningColors = new iColor(iColors.Yellow, iColors.Yellow_Dark),
                  collisionColors = new iColor(iColors.Red, iColors.Red_Dark),
                  labelColors = new iColor(iColors.White, iColors.Gray);
  public Altitude HighAltitudeLimit = Altitude.FromFeet(11000);

  /// <summary>
  /// Leaves one pixel plus the padding on each side for the plot. Example: size 1910 wide with
  /// padding 10 gives PlotWidth 1889, so each of the 200 samples covers about 9.445 pixels.
  /// </summary>
  public VerticalProfile2(RouteData.RouteType routeType, Size size, SizeRatingType sizeType, int padding)
  {
    Route = RouteData.GetExisting(routeType, MaxSamples);

    SizeRating = sizeType;
    PlotWidth = size.Width - 1 - padding - padding;
    ViewSize = size;
    OriginX = padding;

    CachedBitmap = this.GetBitmap();
    Canvas = this.CachedBitmap.Bitmap;
    this.Surface = Graphics.FromImage(this.Canvas);

    double samplePixels = PlotWidth / (double)MaxSamples;
    SampleScale = new Scalar8 { Value = samplePixels };
    ElevationScale = new Scalar16 { Value = 1d / samplePixels };
    // Lowers the samples-per-pixel scale by one fixed-point unit, so a pixel offset converted back
    // to a sample index rounds slightly down.
    ElevationScale._Units--;

    samples = new List<ImageUtility.ProfileLineSample>(MaxSamples);

    // Only route type 0 gets the aircraft overlay.
    if (routeType == 0)
      Overlay = new ProfileOverlay(this);
  }

  /// <summary>
  /// The first profile of a given size creates the bitmap and names it with its own SizeRating;
  /// later profiles of that size get the same object.
  /// </summary>
  AlphaBitmap GetBitmap()
  {
    AlphaBitmap bitmap;
    if (!bitmapCache.TryGetValue(ViewSize, out bitmap))
    {
      bitmap = new AlphaBitmap(StringTable.Lookup(107866) + SizeRating.ToString(), ViewSize.Width, ViewSize.Height);
      bitmapCache.Add(ViewSize, bitmap);
    }
    return bitmap;
  }

  /// <summary>
  /// Created lazily at the full-screen view size as a FullForm flight plan profile with 10 pixel
  /// padding, with NeedsRefresh set so the first Render draws.
  /// </summary>
  public static VerticalProfile2 GetInstance()
  {
    if (instance == null)
    {
      Size size = ComputeViewSize(true);
      instance = new VerticalProfile2(RouteData.RouteType.FlightPlan, size, SizeRatingType.FullForm, 10);
      instance.NeedsRefresh = true;
    }
    return instance;
  }

  public void Render(bool showScale, bool keepSamples)
  {
    if (!AppState.Map.IsRendering && !NeedsRefresh)
      return;

    // The alert thresholds are copied into RouteData before sampling, since the per-sample
    // elevation thresholds and the buffer band in DrawElevationLines are read from there.
    RouteData.AltitudeBufferWarn = AppState.AppSettings.Alerts.Cruise.Terrain.AglWarnThreshold;
    RouteData.AltitudeBufferInform = AppState.AppSettings.Alerts.Cruise.Terrain.AglInformThreshold;

    // Converts the padding sample count to pixels with the 8-bit sample scale; the overlay uses
    // this as the aircraft's X.
    PaddingPixels = PaddingSampleCount * SampleScale._Units >> 8;

    // With keepSamples the previous samples and scales are reused; otherwise a failed update or an
    // empty range stops the whole pass.
    if (!keepSamples && !this.GetSampleData())
      return;

    Rectangle rect = new Rectangle(0, 0, this.Canvas.Width, this.Canvas.Height);

    // Layers are painted back to front, so each later step covers the earlier ones.
    ImageUtility.GradientFill(this.Canvas, rect, iColors.VerticalProfile.SkyTop, iColors.VerticalProfile.SkyBottom);

    this.DrawAirspace();
    this.DrawElevationLines();
    this.ObstructionBorder();

    if (showScale)
      this.DrawAltitudeScale(showScale);

    if (Overlay != null)
      Overlay.Draw();
  }

  /// <summary>
  /// Returns false, drawing nothing, when the route does not update, the vertical span is not
  /// positive or the covered distance is not positive.
  /// </summary>
  private bool GetSampleData()
  {
    if (!Route.Update())
      return false;

    UpdateRange();

    if (span.Feet <= 0)
      return false;

    AltitudeScale = new Scalar16 { Value = (double)ViewSize.Height / span.Feet };

    // Clearance of 60 ft in pixels, rounded by adding half of 65536, plus one. Example: height 480
    // over a 12000 ft span gives 0.04 px/ft, so 60 ft is 2.4 px, rounded to 2, giving 3.
    int clearancePixels = 1 + ((32768 + AltitudeScale._Units * 60) >> 16);

    CoveredDistance = Route.DistanceCovered;
    if (CoveredDistance.Feet <= 0)
      return false;

    DistanceReciprocal = 1d / CoveredDistance.InNauticalMiles;

    // Math.Max keeps the divisor at least 1 for routes shorter than 1024 feet.
    distanceScale = new Scalar16 { _Units = (PlotWidth << 16) / Math.Max(1, CoveredDistance.Feet >> 10) };

    samples.Clear();

    bool multiple = Route.AreThresholdsVariable;
    int sampleCount = Route.SampleCount;

    // A sample count other than MaxSamples is only logged; the loop still uses the route's count.
    if (sampleCount != MaxSamples)
      Log.Error(StringTable.Lookup(107956), sampleCount, MaxSamples);

    short[] maxElevations = Route.Elevations.MaxElevations;

    Altitude elevation, collisionExtra;
    Route.GetElevationThresholds(0, out elevation, out collisionExtra);
    // Row of the collision threshold lowered by the clearance, capped to the last row; recomputed
    // per sample only when thresholds vary.
    int w = AltitudeToY(collisionExtra) + clearancePixels;
    if (w >= ViewSize.Height)
      w = ViewSize.Height - 1;

    ImageUtility.ProfileLineSample sample = default(ImageUtility.ProfileLineSample);
    for (int z = 0; z < sampleCount; z++)
    {
      if (multiple)
      {
        Route.GetElevationThresholds(z, out elevation, out collisionExtra);
        w = AltitudeToY(collisionExtra) + clearancePixels;
        if (w >= ViewSize.Height)
          w = ViewSize.Height - 1;
      }

      Altitude max = Altitude.FromFeet(maxElevations[z]);

      int maxY = AltitudeToY(max),
          x = (z + 1) * SampleScale._Units >> 8;

      if (x > PlotWidth)
        x = PlotWidth;

      sample = new ImageUtility.ProfileLineSample(x, maxY, w);
      samples.Add(sample);
    }

    // Repeats the last sample at PlotWidth so the line reaches the plot's right edge; with no
    // samples, a default sample is placed there.
    if (sample.X < PlotWidth)
    {
      sample.X = PlotWidth;
      samples.Add(sample);
    }
    return true;
  }

  /// <summary>
  /// Scales each 565 channel by the factor and truncates, so 0.7 keeps 70 percent of each channel.
  /// </summary>
  private ImageUtility.Color565 GetColor565WithBrightness(ImageUtility.Color565 color, double darker)
  {
    int r = (int)(color.R * darker);
    int g = (int)(color.G * darker);
    int b = (int)(color.B * darker);

    return ImageUtility.Color565.FromRGB565Values(r, g, b);
  }

  void DrawElevationLines()
  {
    ImageUtility.Color565 clear = ImageUtility.Color565.FromColor(this.safeColors),
                          darkSafe = this.GetColor565WithBrightness(clear, 0.7);

    ImageUtility.Color565 elevation = ImageUtility.Color565.FromColor(this.warningColors),
                          collision = ImageUtility.Color565.FromColor(this.collisionColors),
                          darkCollision = this.GetColor565WithBrightness(collision, 0.8);

    // Height in pixels of the gap between the inform and warn thresholds, rounded to the nearest
    // pixel. Example: 1000 ft minus 500 ft at 0.04 px/ft gives 20.
    Altitude buffer = RouteData.AltitudeBufferInform - RouteData.AltitudeBufferWarn;
    int bufferPixels = (int)(AltitudeScale.Value * buffer.Feet + 0.5);

    ImageUtility.DrawVerticalProfileLines(this.Canvas,
                                          clear,
                                          elevation, collision,
                                          samples, bufferPixels,
                                          OriginX);
  }

  /// <summary>
  /// Labels the ceiling at the top, then with lines draws grid lines labelled in thousands of feet
  /// from above the floor up to 0.6 interval below the ceiling.
  /// </summary>
  void DrawAltitudeScale(bool drawLines)
  {
    ThemedPen pen = AppState.IsNightMode ? MapStyleCatalog.DarkerGrayPen1 : MapStyleCatalog.GrayPen1;

    int labelOffset = FontDigitWidth >> 1,
        left = 0,
        right = ViewSize.Width - 1;

    Altitude bottom = floor;
    // Levels below sea level are not labelled, so the grid starts at zero or above.
    if (bottom.Feet < 0)
      bottom.Feet = 0;

    DrawAltitudeLabel(ceiling, 0);

    if (drawLines)
      this.Surface.DrawLine(pen, left, 1, right, 1);

    if (!drawLines)
      return;

    int steps = span.Feet / 500;
    if (steps <= 0)
      return;

    // About 70 ft per 500 ft of span, rounded up to 1000, 2000 or the next whole thousand.
    // Example: a 12000 ft span gives 24 steps and 1680, so 2000; a 20000 ft span gives 2800, so
    // 3000.
    int interval = 70 * steps;
    if (interval <= 1100)
      interval = 1000;
    else if (interval <= 2200)
      interval = 2000;
    else
      interval = 1000 * (1 + interval / 1000);

    Altitude level = Altitude.FromFeet(bottom.Feet + interval);
    // Moves the first level up 500 ft when it is not on a whole thousand.
    if (interval > 500 && level.Feet % 1000 != 0)
      level.Feet += 500;

    // Stops the grid 0.6 interval below the ceiling so it does not crowd the ceiling label at the
    // top.
    Altitude limit = Altitude.FromFeet(ceiling.Feet - (int)(interval * 0.6));

    while (level <= limit)
    {
      if (level.Feet > 0)
      {
        int y = AltitudeToY(level);
        this.Surface.DrawLine(pen, left, y, right, y);
        DrawAltitudeLabel(level, y - labelOffset);
      }
      level.Feet += interval;
    }
  }

  /// <summary>
  /// Fills each visible airspace as a band over each of its route intersections; airspaces with an
  /// AGL limit are drawn by DrawAglAirspaces to follow the terrain.
  /// </summary>
  void DrawAirspace()
  {
    Size size = ViewSize;
    int pixelDistCovered = PlotWidth,
        pixelPadding = this.OriginX;

    foreach (RouteData.AirspaceQuery.AirspaceEntry item in Route.Airspaces.List)
    {
      if (!item.IsVisible)
        continue;

      if (item.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL ||
          item.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL)
      {
        this.DrawAglAirspaces(item);
        continue;
      }

      int height = 0;

      // Without a feet-based upper limit the band reaches the top row; without a feet-based lower
      // limit it reaches the bottom row.
      if ((item.HighAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != 0)
        height = AltitudeToY(item.MaxMSL);
      if (height < 0) height = 0;

      int padY = size.Height - 1;
      if ((item.LowAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != 0)
        padY = AltitudeToY(item.LowAltitude);

      foreach (RouteData.AirspaceQuery.AirspaceEntry.IntersectionDistancePair pair in item.Intersections)
      {
        // Entry and exit are 10-bit fractions of the plot. Example: PlotWidth 1000, padding 10,
        // entry 256 and exit 768 give x 258 and width 10 + 751 - 258 = 503.
        int scrX = -2 + pixelPadding + (pair.NormalizedEntryDistance._Units * pixelDistCovered >> 10); //scaled up border
        int scrW = 1 + (pair.NormalizedExitDistance._Units * pixelDistCovered >> 10);
        if (scrW > pixelDistCovered)
          scrW = pixelDistCovered;
        scrW = pixelPadding + scrW - scrX;
        int scrH = padY - height;
        this.Surface.FillRectangle(item.drawColor, scrX, height, scrW, scrH);
      }
    }
  }

  /// <summary>
  /// Builds one polygon per intersection: the top edge runs forward and the bottom edge runs back,
  /// so the outline does not cross itself.
  /// </summary>
  private void DrawAglAirspaces(RouteData.AirspaceQuery.AirspaceEntry entry)
  {
    if (this.polyPoints == null)
      this.polyPoints = new List<Point>(204 * 2 - 6);

    int length = samples.Count - 1;
    foreach (var intersectPair in entry.Intersections)
    {
      Scalar10 normEntry = intersectPair.NormalizedEntryDistance;
      normEntry._Units = MathUtil.Clamp(normEntry._Units, 0, 1024);
      Scalar10 normExit = intersectPair.NormalizedExitDistance;
      normExit._Units = MathUtil.Clamp(normExit._Units, 0, 1024);

      // Fractions clamped to 0..1024 become sample indexes between 0 and the last sample.
      int indexA = (normEntry._Units * length) >> 10,
          indexB = (normExit._Units * length) >> 10,
          indexDistance = 1 + indexB - indexA;
      // This returns from the method, so later intersections of this entry are not drawn either.
      if (indexDistance < 2)
        return;

      bool showAGL = entry.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL,
           showSurface = entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL && entry.LowAltitude.Feet >= 50;

      int i = indexA;
      int highFeet = entry.HighAltitude.Feet;
      // A height difference, so it is scaled without subtracting the floor and is measured up from
      // each terrain sample's MaxY.
      int highHeight = (highFeet * AltitudeScale._Units) >> 16;
      this.polyPoints.Clear();
      if (showAGL)
      {
        for (int count = 0; count < indexDistance; count++)
        {
          ImageUtility.ProfileLineSample sample = this.samples[i];
          int screenX = sample.X,
              screenY = sample.MaxY - highHeight;

          Point point = new Point(screenX, screenY);
          this.polyPoints.Add(point);
          i++;
        }
      }
      else
      {
        int screenHigh = AltitudeToY(entry.MaxMSL);

        this.polyPoints.Add(new Point(this.samples[indexA].X, screenHigh));
        this.polyPoints.Add(new Point(this.samples[indexB].X, screenHigh));
      }
      // A lower AGL limit under 50 ft is drawn down to the bottom row instead of following the
      // terrain.
      if (showSurface)
      {
        highFeet = entry.LowAltitude.Feet;
        highHeight = (highFeet * AltitudeScale._Units) >> 16;
        i = indexB;
        for (int count = indexDistance - 1; count >= 0; count--)
        {
          ImageUtility.ProfileLineSample sample = this.samples[i];
          int screenX = sample.X,
              screenY = sample.MaxY - highHeight;

          Point point = new Point(screenX, screenY);
          this.polyPoints.Add(point);
          i--;
        }
      }
      else
      {
        Size size = this.ViewSize;
        int height = size.Height - 1;
        this.polyPoints.Add(new Point(this.samples[indexB].X, height));

        this.polyPoints.Add(new Point(this.samples[indexA].X, height));
      }

      this.Surface.FillPolygon(entry.drawColor, this.polyPoints.ToArray());
    }
  }

  /// <summary>
  /// Draws a vertical line from each obstruction's base to its top; tops above the start threshold
  /// get a thicker red line drawn under the black one, so they show a red border.
  /// </summary>
  private void ObstructionBorder()
  {
    RouteData.ObstructionQuery obstructions = Route.Obstructions;
    Graphics graphics = this.Surface;
    Point[] points = new Point[2];

    ThemedPen line = MapStyleCatalog.BlackPen1, thresh = MapStyleCatalog.RedPen3;

    Altitude start;
    Altitude end;
    Route.GetElevationThresholds(0, out start, out end);

    bool multiple = Route.AreThresholdsVariable;
    int radius = this.OriginX,
        distCovered = this.PlotWidth;
    if (IsFullForm)
    {
      line = MapStyleCatalog.BlackPen2;
      thresh = MapStyleCatalog.RedPen4;
    }

    foreach (RouteData.ObstructionQuery.Entry sample in obstructions.FilteredList)
    {
      int result = sample.NormalizedDistanceFromStart._Units * distCovered >> 10;

      // With varying thresholds, the pixel offset is turned back into a sample index to read that
      // sample's thresholds, and obstructions outside the sample range are skipped.
      if (multiple)
      {
        int value = result * ElevationScale._Units >> 16;
        if (value >= Route.SampleCount || value < 0)
          continue;
        Route.GetElevationThresholds(value, out start, out end);
      }

      int x = radius + result;
      Altitude maxAlt = sample.Obstruction.MSL_Max;

      int maxY = AltitudeToY(maxAlt);
      bool aboveThreshold = maxAlt > start;
      int minY = AltitudeToY(sample.MSL_Base);

      points[0] = new Point(x, minY);
      points[1] = new Point(x, maxY);

      if (aboveThreshold)
        graphics.DrawLines(thresh, points);

      graphics.DrawLines(line, points);
    }
  }

  /// <summary>
  /// Drops distance to 1024-foot units before scaling, so the position steps in those units.
  /// </summary>
  public int DistanceToX(Distance distance)
  {
    int integer = distance.Feet >> 10;
    return this.OriginX + (integer * distanceScale._Units >> 16);
  }

  public int SampleToX(int result)
  {
    return this.OriginX + (result * SampleScale._Units >> 8);
  }

  public int NormalizedToX(Scalar10 distance)
  {
    return this.OriginX + (this.PlotWidth * distance._Units >> 10);
  }

  /// <summary>
  /// Rows count down from the bottom and are clamped to the view. Example: floor 0 at 0.04 px/ft
  /// puts 5000 ft 200 px up, at row 280 of 480.
  /// </summary>
  public int AltitudeToY(Altitude altitude)
  {
    if (altitude._Feet == InvalidFeet)
      return -9999;

    Size size = this.ViewSize;
    int height = size.Height;
    int heightAboveFloor = (altitude.Feet - this.floor.Feet) * this.AltitudeScale._Units >> 16;
    int y = height - heightAboveFloor;
    if (y >= height)
      y = height - 1;
    else if (y < 0)
      y = 0;

    return y;
  }

  /// <summary>
  /// Inverse of AltitudeToY using the floating scale, without clamping.
  /// </summary>
  public Altitude YToAltitude(int result)
  {
    return Altitude.FromFeet((int)((this.ViewSize.Height - result) / this.AltitudeScale.Value) + this.floor.Feet);
  }

  /// <summary>
  /// Same mapping as AltitudeToY without clamping, so the result can fall outside the view.
  /// </summary>
  public int AltitudeToBottomOffset(Altitude feet)
  {
    if (feet._Feet == InvalidFeet)
      return -9999;

    int integer;
    Size size = this.ViewSize;
    integer = (feet.Feet - this.floor.Feet) * this.AltitudeScale._Units >> 16;

    return size.Height - integer;
  }

  /// <summary>
  /// Pixel sizes depending on screen density; FontHeight also sets the label's distance from the
  /// right edge.
  /// </summary>
  int FontHeight => FontScaling.isHighDensity ? 82 : 69;

  int FontDigitWidth => FontScaling.isHighDensity ? 23 : 20;

  /// <summary>
  /// Labels whole thousands of feet, truncated, so 7500 ft shows as 7; non-positive altitudes get
  /// no label.
  /// </summary>
  public void DrawAltitudeLabel(Altitude altitudeInFt, int y)
  {
    if (altitudeInFt.Feet <= 0)
      return;

    int xPos;
    // Ratings up to Medium put labels at the right; larger ones put them at the left edge.
    if (this.SizeRating <= SizeRatingType.Medium)
      xPos = this.ViewSize.Width - this.FontHeight;
    else
      xPos = 0;

    BitmapFont font = FontScaling.Font14Bold;

    int intVal = altitudeInFt.Feet / 1000;
    string str = intVal.ToString() + StringTable.Lookup(6130);

    this.DrawText(str, font, this.Canvas, this.labelColors, xPos, y);
  }

  protected void DrawText(string val, BitmapFont font, Bitmap bitmap, iColor color, int xPos, int yPos)
  {
    BitmapFont.FontRenderer.DrawWithOutline(val, font, bitmap, color, iColors.Black, xPos, yPos, 2, 1f);
  }

  /// <summary>
  /// The ceiling is HighAltitudeLimit unless terrain comes within 2700 ft of it, in which case it
  /// is terrain plus 3000 ft. The floor is the lowest terrain. Both move 1000 ft outward and are
  /// rounded to 1000 ft.
  /// </summary>
  private void UpdateRange()
  {
    if (AltitudesStale)
      return;

    ceiling = HighAltitudeLimit;

    if (Route.MaxElevation > Altitude.FromFeet(ceiling.Feet - 2700))
      ceiling = Route.MaxElevation + Altitude.FromFeet(3000);

    floor = Route.MinElevation;

    Altitude rawCeiling = ceiling,
             rawFloor = floor,
             nearest = Altitude.FromFeet(1000);

    ceiling += nearest;
    ceiling.Round(nearest);
    floor -= nearest;
    floor.Round(nearest);

    // The ceiling may rise at any time, but it falls only once the raw ceiling is more than 500 ft
    // below the last anchor; the floor mirrors this, so small changes do not rescale the view.
    if (ceiling != PreviousCeiling)
    {
      Altitude change = rawCeiling - LastCeilingAnchor;

      if (ceiling > PreviousCeiling || change.Feet < -500)
        LastCeilingAnchor = rawCeiling;
      else
        ceiling = PreviousCeiling;
    }

    if (floor != PreviousFloor)
    {
      Altitude change = rawFloor - LastFloorAnchor;

      if (floor < PreviousFloor || change.Feet > 500)
        LastFloorAnchor = rawFloor;
      else
        floor = PreviousFloor;
    }

    span = ceiling - floor;
    PreviousCeiling = ceiling;
    PreviousFloor = floor;
  }

  public partial class ProfileOverlay
  {
    public readonly VerticalProfile2 Owner;
    public readonly RouteData.RouteData_CurrentProjection Projection;
    static Bitmap planeBitmap;
    static int planeWidth;
    /// <summary>
    /// Half the icon height, used until LoadIcon reads a bitmap.
    /// </summary>
    static int planeHalfHeight = 8;
    int aircraftX, aircraftY;

    public BitmapFont TextStyle;
    public Distance LabelDistance;
    public double LabelMinutes;
    Point[] arrowPoints;
    ThemedPen primaryPen, secondaryPen;
    ThemeBrush fillBrush;
    iColor textColor;

    /// <summary>
    /// Draws the aircraft, its climb and level lines and the distance markers over the profile of
    /// the current projection, with the owner's label font and colours.
    /// </summary>
    public ProfileOverlay(VerticalProfile2 owner)
    {
      Owner = owner;
      // The as cast leaves Projection null when the owner's route is another type.
      Projection = owner.Route as RouteData.RouteData_CurrentProjection;
      TextStyle = FontScaling.Font14Bold;
      textColor = owner.labelColors;
      fillBrush = ColorPalette.White;
    }

    /// <summary>
    /// Loads the named icon from the images folder, or creates a 29 x 16 bitmap when the file is
    /// absent, and takes the width and half height from it.
    /// </summary>
    public static void LoadIcon(string file)
    {
      string fullFile = Constants.ImagesDir + StringTable.Lookup(45996) + file + StringTable.Lookup(108005);

      if (Utilities.Paths.FileExists(fullFile))
        planeBitmap = Bitmaps.LoadFromFile(fullFile);
      else
        planeBitmap = Bitmaps.Create(StringTable.Lookup(108015), 29, 16);

      if (planeBitmap != null)
      {
        planeWidth = planeBitmap.Width;
        planeHalfHeight = planeBitmap.Height >> 1;
      }
      else
        Log.Error(StringTable.Lookup(107971), fullFile);
    }

    public void Draw()
    {
      // Treats VeryTallWide, VeryTallSuperWide and FullForm as large, which selects thicker pens.
      bool large = Owner.SizeRating >= SizeRatingType.VeryTallWide;

      Altitude altitude = AviationMap.Instance.AirplaneAltitude;
      aircraftY = Owner.AltitudeToY(altitude);
      aircraftX = Owner.PaddingPixels;

      if (altitude.IsValid)
      {
        if (Projection.ClimbAmountPerSampleCount.IsValid)
        {
          // End point 200 samples to the right at the altitude after the climb amount, left
          // unclamped so the line may run off the view.
          int height = Owner.AltitudeToBottomOffset(altitude + Projection.ClimbAmountPerSampleCount),
              width = 200 * Owner.SampleScale._Units >> 8;

          ThemedPen pen = large ? MapStyleCatalog.DarkMagentaPen3 : MapStyleCatalog.DarkMagentaPen2;

          Owner.Surface.DrawLine(pen, aircraftX, aircraftY, aircraftX + width, height);
        }

        // The blue level line at the current altitude is drawn only when the climb amount is
        // nonzero.
        if (Projection.ClimbAmountPerSampleCount._Feet != 0)
        {
          ThemedPen pen = large ? MapStyleCatalog.BluePen3 : MapStyleCatalog.BluePen2;
          Owner.Surface.DrawLine(pen, aircraftX, aircraftY, Owner.ViewSize.Width, aircraftY);
        }

        DrawAircraft(large);
      }

      DrawDistanceMarkers();
    }

    /// <summary>
    /// A right-pointing triangle whose tip is one pixel past the aircraft X: 10/22 px half
    /// height/length on FullForm, 7/14 on other large sizes, 5/10 otherwise.
    /// </summary>
    private void DrawAircraft(bool large)
    {
      int halfHeight = 10,
          length = 22;

      if (Owner.SizeRating < SizeRatingType.FullForm)
      {
        if (large)
        {
          halfHeight = 7;
          length = 14;
        }
        else
        {
          halfHeight = 5;
          length = 10;
        }
      }

      int value = aircraftY;
      if (arrowPoints == null)
        arrowPoints = new Point[3];
      arrowPoints[0] = new Point(aircraftX + 1, value);
      arrowPoints[1] = new Point(aircraftX - length, value - halfHeight);
      arrowPoints[2] = new Point(aircraftX - length, value + halfHeight);

      Owner.Surface.FillPolygon(fillBrush, arrowPoints);

      ThemedPen pen;
      if (Owner.SizeRating != SizeRatingType.FullForm)
        pen = MapStyleCatalog.BlackPen1;
      else
        pen = MapStyleCatalog.BlackPen2;

      Owner.Surface.DrawPolygon(pen, arrowPoints);
    }

    /// <summary>
    /// Places markers at 40 percent of the projected distance. FullForm adds one at 80 percent and
    /// an unlabelled one at zero; other sizes label the single marker only when not wide.
    /// </summary>
    private void DrawDistanceMarkers()
    {
      RouteData.RouteData_CurrentProjection projection = Projection;
      bool isFull = Owner.IsFullForm;
      double fraction = 0.4;

      LabelDistance = Distance.FromFeet((int)(projection.DistanceCovered.Feet * fraction));

      bool hasTime = projection.TimeSpanCovered.IsValid;
      // LabelMinutes is updated only when the time is valid; otherwise the previous value stays.
      if (hasTime)
        LabelMinutes = projection.TimeSpanCovered.ToMinutes() * fraction;

      if (isFull)
      {
        Distance distance = LabelDistance;
        DrawMarker(LabelMinutes, distance, hasTime, true);
        distance.Feet *= 2;
        DrawMarker(0d, distance, false, true);
        DrawMarker(0d, Distance.Zero, false, false);
      }
      else
        DrawMarker(LabelMinutes, LabelDistance, false, !Owner.IsWideLayout);
    }

    /// <summary>
    /// Skips markers within 3 px of the right edge. The text box is centred on the line and moved
    /// left if it would pass the right edge.
    /// </summary>
    private void DrawMarker(double minutes, Distance distance, bool showTime, bool labelled)
    {
      int x = aircraftX + (Owner.distanceScale._Units * (distance.Feet >> 10) >> 16);
      if (x > Owner.ViewSize.Width - 3)
        return;

      string text = null;
      // One decimal only on FullForm and up to 600000 ft.
      int decimals = distance.Feet <= 600000 && Owner.IsFullForm ? 1 : 0;

      if (labelled)
      {
        if (showTime && Owner.IsFullForm)
        {
          string format = minutes >= 30d ? StringTable.Lookup(38031) : StringTable.Lookup(107530);
          text = distance.ToStringNM(decimals) + StringTable.Lookup(48355) + minutes.ToString(format) + StringTable.Lookup(26413);
        }
        else if (Owner.IsFullForm)
          text = distance.ToStringNM(decimals);
        else
          text = ((int)Math.Round(distance.InNauticalMiles)).ToString();
      }

      Size textSize = TextStyle.MeasureLine(text);
      // Labelled lines start below a label-height gap at the top; unlabelled lines run the full
      // height.
      int margin = 2,
          boxWidth = margin * 2 + textSize.Width,
          lineTop = labelled ? (FontScaling.isHighDensity ? 23 : 20) : 0,
          left = x - (boxWidth >> 1),
          overflow = left + boxWidth - Owner.ViewSize.Width;

      if (overflow > 0)
        left -= overflow;

      Owner.Surface.DrawLine(MapStyleCatalog.BluePen1, x, lineTop, x, Owner.ViewSize.Height);

      if (labelled && distance.Feet > 0)
        Owner.DrawText(text, TextStyle, Owner.Canvas, textColor, left + margin, 0);
    }
  }

  /// <summary>
  /// The order matters: layouts are compared with &lt;, &lt;= and &gt;= and index wideLayouts by
  /// value.
  /// </summary>
  public enum SizeRatingType
  {
    Small,
    SmallWide,
    Medium,
    MediumWide,
    SmallTallWide,
    TallWide,
    VeryTallWide,
    VeryTallSuperWide,
    FullForm,
  }

  public struct ShortPair
  {
    public short First;
    public short Second;
  }
}
