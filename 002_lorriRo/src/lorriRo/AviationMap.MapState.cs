using System;
using lorriRo.MapLayers;

namespace lorriRo
{
  /// <summary>
  /// Provides a map for controlling map rotation and rendering tile layers
  /// </summary>
  public partial class AviationMap
  {
    /// <summary>
    /// Keeps the coordinate inside the area covered by the map.
    /// </summary>
    Coordinate ClampToBounds(Coordinate loc)
    {
      GeoRectangle bounds = GeoRectangle.FullBoundingArea;
      bounds.MinCoordinate.Longitude.BaseUnits -= 23592960;

      int halfScreenFeet = ApproximateScreenWidthDistance.Feet >> 1;
      if (halfScreenFeet < 0)
        halfScreenFeet = 0;

      // One unit of trim per 300,000 half-screen feet, capped at 30; e.g. 1,800,000 ft half-width
      // gives 6 units, each 1,966,080 base units off the east edge.
      int eastTrim = halfScreenFeet / 300000;
      if (eastTrim > 30)
        eastTrim = 30;
      // With a valid GPS fix the east edge is not trimmed, so the map can always centre on the
      // airplane.
      if (AppContext.MapEventRouter.Gps.LastFix.IsValid)
        eastTrim = 0;
      bounds.MaxCoordinate.Longitude.BaseUnits -= eastTrim * 1966080;

      loc.Latitude.BaseUnits = MathUtil.Clamp(loc.Latitude.BaseUnits, bounds.MinCoordinate.Latitude.BaseUnits, bounds.MaxCoordinate.Latitude.BaseUnits);
      // Longitudes past this value are wrapped by one full circle before clamping, so a point
      // slightly across the date line maps to the west side instead of being pinned to the east
      // edge.
      if (loc.Longitude.BaseUnits > 176947200)
        loc.Longitude.BaseUnits -= 707788800;
      loc.Longitude.BaseUnits = MathUtil.Clamp(loc.Longitude.BaseUnits, bounds.MinCoordinate.Longitude.BaseUnits, bounds.MaxCoordinate.Longitude.BaseUnits);
      return loc;
    }

    /// <summary>
    /// Sets the center location of the map.
    /// </summary>
    /// <param name="loc">The new center of the map, not necessariliy the airplane (when not in tracking mode)</param>
    /// <param name="triggerMapRender">True indicates the map is to be rendered as a result of the move.</param>
    public void SetCenterLocation(Coordinate loc, bool triggerMapRender, string reason)
    {
      // Equal locations return before clamping, so no render is flagged and the zoom level is not
      // re-restricted.
      if (centerCoordinate == loc)
        return;

      // Clamping runs before assignment so centerCoordinate never holds an out-of-bounds value.
      loc = ClampToBounds(loc); // can change loc!

      centerCoordinate = loc;
      InitializeCenterLocation();

      if (triggerMapRender)
      {
        SetMapChanged(reason);
      }
      centerChanged = true;

      CenterController.RecordCenterTarget(loc, ApproximateScreenWidthDistance);
      // The zoom level is re-restricted after every move because the allowed range depends on the
      // mode at the new centre.
      ZoomLevel = AppContext.StateStore.RestrictZoomLevel(ZoomLevel, MapModeType);
    }

    void InitializeCenterLocation()
    {
      if (centerCoordinate.IsNull)
      {
        var airplaneLoc = Coordinate.Reference.DefaultLocation;
        if (AirplaneLocation != null)
        {
          if (AirplaneLocation.Location.IsNull)
            AirplaneLocation.Location = Coordinate.Reference.DefaultLocation;
          airplaneLoc = AirplaneLocation.Location;
        }
        Log.Warn("Shouldn't happen anymore in ValidateAirplaneMapOffset, set the _centerLocation to the default location {0}", airplaneLoc);
        centerCoordinate = airplaneLoc;
      }
    }


    /// <summary>
    /// Return true if the current mode given is 'instruments' mode.
    /// </summary>
    public bool IsInstrumentPanelMode { get { return MapModeType == ModeType.InstrumentsPanel; } }

    /// <summary>
    /// Return true if the current mode given is 'nonGeoref' mode.
    /// </summary>
    public bool IsNonGeorefPlatesMode { get { return MapModeType == ModeType.NonGeorefPlates; } }

    /// <summary>
    /// Return true if the current mode is anything but plates or instruments.
    /// </summary>
    public bool IsGeorefMode { get { return MapModeType >= ModeType.Vector || IsProcedureSelectionMode; } }

    /// <summary>
    /// Return true if an airport diagram or image layer is currently showing.
    /// </summary>
    public bool IsDiagramOrRealviewShowing
    {
      get { return ImageLayer.IsInstanceRendering || Charts.GeorefPlateLayer.GeoDiagramOverlay.IsShowingGeoAptDiagram; }
    }

    /// <summary>
    /// Return true if sketch mode is active.
    /// </summary>
    public bool IsSketchMode
    {
      get { return AppContext.MapEventRouter.Sketch.Mode != 0; }
    }

    /// <summary>
    /// Return true if sketch mode is active and not panning.
    /// </summary>
    public bool IsSketchModeDrawing
    {
      get { return AppContext.MapEventRouter.Sketch.Mode != 0 && !AppContext.MapEventRouter.Sketch.IsPanningOn; }
    }

    // The zoom level of cachedScaleEquiv, worked out with it in UpdateZoomEquivalents.
    int box;

    /// <summary>
    /// Zoom level matching the scale at the latitude of the map center.
    /// </summary>
    public int ZoomLevelEquiv
    {
      get
      {
        // Cache is rebuilt when the centre latitude or the scale changes; ScaleEquiv uses the same
        // test so both values always come from one computation.
        if (CenterLocation.Latitude.BaseUnits != cachedLatitude.BaseUnits || cachedVersion != currentScale)
        {
          UpdateZoomEquivalents();
        }

        return box;
      }
    }

    /// <summary>
    /// Scale adjusted by the cosine of the latitude of the map center.
    /// </summary>
    public int ScaleEquiv
    {
      get
      {
        if (CenterLocation.Latitude.BaseUnits != cachedLatitude.BaseUnits || cachedVersion != currentScale)
        {
          UpdateZoomEquivalents();
        }

        return cachedScaleEquiv;
      }
    }

    void UpdateZoomEquivalents()
    {
      cachedVersion = currentScale;
      cachedLatitude = CenterLocation.Latitude;
      double cosLatitude = CenterLocation.Latitude.CosOf();
      // Scale shrinks by the cosine of latitude, e.g. scale 100,000 at 60° gives 50,000.
      cachedScaleEquiv = (int)(cosLatitude * currentScale);
      box = DetermineZoomLevelForScale(cachedScaleEquiv);
    }

    #region Modes

    /// <summary>
    /// Returns true if this MapMode is type VFR or Custom, false otherwise.
    /// </summary>
    public bool IsVFRorCustom
    {
      get
      {
        var modeType = MapModeType;
        return modeType == ModeType.VFR || modeType == ModeType.Custom;
      }
    }

    /// <summary>
    /// Returns true if current map mode is VFR or IFR modes.
    /// </summary>
    public bool IsVFRorIFR
    {
      get
      {
        var modeType = MapModeType;
        return (modeType >= ModeType.VFR && modeType <= ModeType.HighIFR);
      }
    }

    /// <summary>
    /// Return if Mode is low or high ifr.
    /// </summary>
    public bool IsIFRMode
    {
      get
      {
        var modeType = MapModeType;
        return (modeType == ModeType.LowIFR || modeType == ModeType.HighIFR);
      }
    }

    public static bool IsPlatesModeType(ModeType modeType)
    {
      return (modeType == ModeType.NonGeorefPlates);
    }

    /// <summary>
    /// Returns the class name of the current map mode.
    /// </summary>
    public string CurrentMapModeClass
    {
      get
      {
        var modeType = MapModeType;
        switch (modeType)
        {
          case ModeType.VFR:
          case ModeType.Vector:
          case ModeType.Custom:
            return "vfr";
          case ModeType.LowIFR:
          case ModeType.HighIFR:
            return "ifr";
        }
        return "vfr";
      }
    }

    public MapMode Mode
    {
      get { return currentMapMode; }
    }

    public ModeType MapModeType
    {
      get
      {
        if (currentMapMode != null)
          return currentMapMode.ModeType;

        return ModeType.Vector; // just a value to make sure it doesn't think it's international
      }
      set
      {
        var oldMode = Mode;
        // Re-setting the current mode only records that the first mode was seen; no render is
        // triggered.
        if (oldMode != null && value == MapModeType)
        {
          if (!IsFirstMapMode.HasValue)
            IsFirstMapMode = true;
          return; // no need to change.
        }

        Charts.GeorefPlateLayer.TempMapModeType = null;
        // Only the first mode change leaves IsFirstMapMode true; later changes set it false.
        IsFirstMapMode = !IsFirstMapMode.HasValue;

        // IFR modes are refused silently without data access; the current mode stays as it was.
        if (IsIfrModeType(value) && !SubscriptionManager.Instance.HasDataAccess)
          return;

        try
        {
          currentMapMode = MapModes[value];

          // The in-progress tile render is aborted because its tiles belong to the old mode.
          AbortInProgressRender("MapModeType#set"); //abort the current tile set
          SetMapChanged("MapModeType#set");
          if (currentMapMode.VisibilityAdjuster != null)
          {
            currentMapMode.VisibilityAdjuster(currentMapMode);
          }

          var modeChanged = mapModeChangedHandlers;
          if (modeChanged != null)
            modeChanged();

          // A zoom re-apply runs so the scale snaps to a level the new mode allows; it is skipped
          // in sketch mode and for Vector.
          if (!Globals.AppSettings.PanToInternational && currentMapMode.ModeType != ModeType.Vector)
          {
            if (!IsSketchMode)
            {
              OnZoomLevelChanging(ZoomLevel);
            }
          }
        }
        catch (Exception ex)
        {
          Log.Error("Could not set map mode {0}: {1}", value, ex);
        }
      }
    }

    #endregion Modes

    /// <summary>
    /// Returns the currently showing tile layer.
    /// </summary>
    public TileLayer2 CurrentTileLayer
    {
      get { return activeRenderRequest != null ? activeRenderRequest.RasterLayer : null; }
    }

    public CustomLocationsLayer DynamicLabelLayer
    {
      get { return (CustomLocationsLayer)vectorLayers[VectorLayerType.DynamicLabels]; }
    }

    public ExtendedRunwayLayer ExtendedRunwayLayer
    {
      get { return (ExtendedRunwayLayer)vectorLayers[VectorLayerType.ExtendedRunway]; }
    }

    /// <summary>
    /// Return true if we are in the process of dragging a route currently.
    /// </summary>
    public bool IsRouteDragging
    {
      get { return SelectedWaypoint != null; }
    }

    /// <summary>
    /// Return true if we are in any zoom or pan animation at all.
    /// </summary>
    public bool IsPanZoomAnimating { get { return ZPAnimator.IsAnimating; } }

    /// <summary>
    /// True if and when the user has changed the map (and started a new render).
    /// </summary>
    public bool MapChanged
    {
      get { return isRenderQueued; }
    }

    /// <summary>
    /// Can be used to notify of a change in the map which would cause the map to
    /// re-render. Mainly used to flag after location changes.
    /// </summary>
    /// <param name="reason"></param>
    public void SetMapChanged(string reason)
    {
      if (!isRenderQueued)
        isRenderQueued = true;
    }

    public MarkerLayer MarkerLayer
    {
      get { return (MarkerLayer)vectorLayers[VectorLayerType.Marker]; }
    }

    public bool MouseIsDown
    {
      get { return IsMapDragging; }
    }

    /// <summary>
    /// Main Orientation of the map.
    /// </summary>
    public Map.OrientationMode Orientation 
    {
      get { return orientationMode; }
      set
      {
        if (orientationMode != value)
        {
          SetMapChanged("Orientation#set");
          orientationMode = value;

          // A track-up switch animates the first rotation only once the map has rendered more than
          // once.
          bool makeFirstChange = (value != Map.OrientationMode.TrackUp ? 
            false :
            CurrentMap.RenderCount > 1);
          ApplyTrackUpRotation(makeFirstChange);
        }
      }
    }

    /// <summary>
    /// Indicates whether the map will draw in a fast mode or not.
    /// </summary>
    public bool QuickDrawMode
    {
      get { return isProjectionChanging; }
      set
      {
        if (isProjectionChanging == value)
          return;
        if (!value)
        {
          // Leaving quick draw delays image combining by 250 ms so the final frames can settle
          // first.
          ImageManager.EarliestTimeToCombine = Time.ApplicationTime + Time.FromMilliseconds(250);
        }
        else
        {
          ClearEarliestTimeForNextRender("QuickDrawMode#set");
        }
        isProjectionChanging = value;

        AbortInProgressRender("QuickDrawMode#set");
      }
    }
    /// <summary>
    /// Set the 'Angle' of the Map in degrees.
    /// </summary>
    public Angle Rotation
    {
      get { return rotationAngle; }
      set
      {
        if (rotationAngle != value)
        {
          rotationAngle = value;
          if (value.IsNull)
            Log.ErrorLimited("User shearMap: {0} vs {1}", rotationAngle, value);
          SetMapChanged("Rotation#set");
        }
      }
    }

    public void RotateBy(Angle angle)
    {
      if (angle.IsNotZero)
      {
        if (angle.IsValid)
        {
          Rotation = rotationAngle + angle;
        }
        else
        {
          Log.ErrorLimited("Bad! Rotate by {0} when current rotation bool {1}", angle, rotationAngle);
          return;
        }
        
      }
    }

    public void RotateBy(int degrees)
    {
      if (0 != degrees)
        Rotation = Angle.FromDegrees(rotationAngle.Degrees + degrees);
    }

    public RouteLayer RouteLayer
    {
      get { return (RouteLayer)vectorLayers[VectorLayerType.Route]; }
    }

    /// <summary>True indicates the map was or is tracking the airplane, false otherwise.</summary>
    public bool WasTrackingAirplane
    {
      get { return IsTrackUpPending || IsAirplaneTrackingLocked; }
    }

    /// <summary>
    /// Controls whether Airplane Location view is enabled or not.
    /// </summary>
    public bool TrackingAirplane
    {
      get { return IsTrackUpPending; }
      set
      {
        if (IsTrackUpPending == value)
          return;

        // The next track offset applies immediately rather than animating, whether tracking is
        // turned on or off.
        Map.MakeNextTrackOffsetImmediate = true;
        if (value)
        {
          InvokeMapChanged();
          AbortInProgressRender("Track Airplane#set");
          SetMapChanged("TrackingAirplane#set");
        }

        IsTrackUpPending = value;
        if (IsTrackUpPending)
          FixedTrackUpAngle = Angle.Null;

        var autoCenterChanged = autoCenterChangedHandler;
        if (autoCenterChanged != null)
          autoCenterChanged(IsTrackUpPending);

        // A stored resume scale is applied once when tracking resumes, then cleared so it is not
        // reused.
        if (IsTrackUpPending && ResumeTrackingScale > 0)
        {
          ImageManager.DoNotPrerenderNextChangeScale = true;
          SetScale(ResumeTrackingScale);
          ResumeTrackingScale = 0;
        }
      }
    }

    /// <summary>
    /// Return true if the client is disabled for this layer.
    /// </summary>
    public bool IsUserDisabled(VectorLayerType layerType)
    {
      // The set holds disabled layer types, so membership means disabled.
      return activeVectorLayerTypes.Contains(layerType);
    }

    /// <summary>
    /// Disable or enable this layer.
    /// </summary>
    /// <param name="layerType">The layer to disable or enable.</param>
    /// <param name="isDisabled">True to disable, false to enable.</param>
    public void SetUserDisabled(VectorLayerType layerType, bool isDisabled)
    {
      // Returns when the layer is already in the requested state, avoiding a needless render.
      if (activeVectorLayerTypes.Contains(layerType) == isDisabled)
        return;

      SetMapChanged("SetUserDisabled");
      isZoomAnimating = true;
      if (isDisabled)
        activeVectorLayerTypes.Add(layerType);
      else
        activeVectorLayerTypes.Remove(layerType);
    }

    /// <summary>
    /// This sets up the scales per level array.  Done once.
    /// </summary>
    static void InitializeScales()
    {
      const int MAXIMUM_EVER_SCALE = 40000000;
      const int MINIMUM_SCALE = 1500;
      const double SCALE_TO_REZOOM_COEFFICIENT = 0.83;
      const double screenWidthForMaximumScaleZoomLevel = 960.0;

      MaximumScale = MAXIMUM_EVER_SCALE;
      MinimumScale = MINIMUM_SCALE;

      // The dimension used depends on orientation, so the maximum scale differs between landscape
      // and portrait.
      double displayWidthOfSomeScreenDimensionForRescale = Constants.IsLandscapeMode ? Constants.Width : Constants.Height;

      // On displays wider than 960 the maximum scale shrinks proportionally, e.g. width 1920 gives
      // 40,000,000 * 0.5 = 20,000,000.
      if (displayWidthOfSomeScreenDimensionForRescale > screenWidthForMaximumScaleZoomLevel)
      {
        double scale = screenWidthForMaximumScaleZoomLevel / displayWidthOfSomeScreenDimensionForRescale;
        MaximumScale = (int)(MaximumScale * scale);
      }

      // Threshold is 83% of the maximum, e.g. 40,000,000 gives 33,200,000.
      MaximumScaleThreshold = (int)(MaximumScale * SCALE_TO_REZOOM_COEFFICIENT);

      // Entries must stay strictly increasing, since EstimateZoomLevel and
      // DetermineZoomLevelForScale walk the table in order. MaximumScale can drop to 20,000,000 or
      // less on wide screens, which can make the last entry equal to or smaller than the one
      // before it.
      ScalesPerZoomLevel = new int[]
      {
        MinimumScale,
        2100, 
        3000, 4200, 6000, 8600, 12500,  17500, 25000, 35000, 50000, 70000, 100000,
        140000, 200000, 280000, 400000, 600000, 900000, 1500000, 2500000, 5000000, 10000000, 20000000,
        MaximumScale
      };
    }

    /// <param name="minZoom"></param>
    /// <param name="maxZoom"></param>
    public void ClampScale(int minZoom, int maxZoom)
    {
      // Zoom-in limit sits 25% below the scale of minZoom, so small overshoots from pinch or
      // animation are tolerated before snapping back; minZoom must be a valid index into
      // ScalesPerZoomLevel.
      int zoomInScale = (int)Math.Round(ScalesPerZoomLevel[minZoom] * 0.75);
      // Sentinel for "no zoom-out limit" when maxZoom is past the last level; the product of any
      // table scale and 1.33 stays below it.
      int zoomOutScale = 999999999;
      if (maxZoom < ScalesPerZoomLevel.Length)
        zoomOutScale = (int)Math.Round(ScalesPerZoomLevel[maxZoom] * 1.33);

      // Zoom-in is checked first and returns, so when both limits are crossed minZoom wins.
      if (Scale < zoomInScale)
      {
        ZoomLevel = minZoom;
        return;
      }

      if (Scale > zoomOutScale)
        ZoomLevel = maxZoom;
    }

    #region Zoom Level

    public int ZoomLevel
    {
      get { return currentZoomLevel; }

      set
      {
        // A currentScale of 0 means no scale has been applied yet, so the first assignment always
        // goes through even if the level matches.
        if (currentZoomLevel == value && currentScale != 0)
          return;

        OnZoomLevelChanging(value);
      }
    }

    public double EstimateZoomLevel()
    {
      int scale = Scale;
      ClampToZoomRange(ref scale);

      int levelCount = ScalesPerZoomLevel.Length;
      for (int level = 0; level < levelCount; level++)
      {
        int levelScale = ScalesPerZoomLevel[level];
        if (scale > levelScale)
          continue;

        // A scale at or below the smallest table entry maps to level 0 with no fraction.
        if (level == 0)
          return level;

        int previousScale = ScalesPerZoomLevel[level - 1];
        double span = levelScale - previousScale;
        // Linear interpolation between neighbouring levels, e.g. scale 5100 lies between 4200
        // (level 3) and 6000 (level 4): fraction 900/1800 = 0.5, giving 3.5.
        double fraction = (scale - previousScale) / span;
        return level - 1 + fraction;
      }
      // Only reached when the scale is above every table entry.
      return ScalesPerZoomLevel.Length - 1;
    }

    public void OnZoomLevelChanging(int newZoomLevel)
    {
      int scale;

      // Out-of-range levels are clamped to the table rather than throwing, so callers may pass -1
      // or Length.
      newZoomLevel = MathUtil.Clamp(newZoomLevel, 0, ScalesPerZoomLevel.Length - 1);
      scale = ScalesPerZoomLevel[newZoomLevel];

      // Sketch mode may adjust both the level and the scale by ref before they are applied.
      if (IsSketchMode)
      {
        SketchModeManager.Instance.OnZoomLevelChanging(ref newZoomLevel, ref scale);
      }

      const int DURATION_MILLIS = 300;
      var screenCenterPoint = new System.Drawing.Point(Width >> 1, Height >> 1);

      // The scale is applied before currentZoomLevel is updated, so during the render the old
      // level is still visible to readers.
      ApplyScaleAndRender(scale, screenCenterPoint, DURATION_MILLIS, newZoomLevel);
      if (currentZoomLevel != newZoomLevel)
      {
        currentZoomLevel = newZoomLevel;

        // Persists state only when the level really changed, not on every re-apply of the same
        // level.
        AppContext.StateStore.SaveIfNeeded(false);
      }
      MarkerLayer.RemoveTempMarker();
    }

    #endregion


  }
}
