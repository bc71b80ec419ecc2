/*
 * Decides which search results pass the airport filters, and pans and zooms the map so that a
 * start point and a target are framed beside the form. MatchesFilter tests an object against the
 * Find.Filter flags and AircraftProfile.Current, using CanRefuel and HasUsableRunway. RefreshView
 * picks the start point and decides whether to redraw. ScheduleRedraw then queues DrawPath for the
 * next platform tick, where GetLabelPosition gives the free screen area, FitToBounds picks a scale
 * and PanAndZoom applies it. The flags isReset, isDirty, isActive, isPaused and isClosing carry
 * state between these calls, and OnFinalDraw renders the airport layer after each map draw.
 */
using lorriRo;
using lorriRo.Data;
using static lorriRo.NavDB;
using static lorriRo.Utilities;
using static lorriRo.Weather;
using System;
using System.Collections.Generic;
using System.Drawing;

internal partial class AirportDisplay : FormBase, IDisposable, IForm, IAirportView
{
    /// <summary>
    /// Any object whose type differs from the looked-up airport type passes, as does any code with
    /// no valid airport header, so only known airports can be filtered out.
    /// </summary>
    public static bool MatchesFilter(GeoSearchable geoObject)
    {
        if (geoObject.ObjectType != StringTable.Lookup(6220))
            return true;
        lorriRo.Airport.Header airportHeader = Find.AirportByCode(geoObject.ObjectCode);
        if (!airportHeader.IsValid)
            return true;
        AircraftProfile profile = AircraftProfile.Current;
        AirportCriteria criteria = default(AirportCriteria);
        // The criteria are filled in from the header through the ref arguments before any flag is
        // tested.
        AirportCriteria.GetOrCreate(ref airportHeader, ref criteria);
        // The individual filter flags count only in FilteredAirports mode; any other results type
        // falls through to the profile test on the last line.
        if (Find.Filter.ResultsType == Find.ResultsType.FilteredAirports)
        {
            if (Find.Filter.FilterAirportsByLightedRunway && !airportHeader.IsLighted)
                return false;
            if (Find.Filter.FilterAirportsByRunwayLengthType)
            {
                // An airport is rejected as soon as the profile's MinRunwayLength is greater than
                // criteria.ApproachAltitude, before the runway surfaces are checked.
                if (profile.MinRunwayLength > criteria.ApproachAltitude)
                    return false;
                if (!HasUsableRunway(criteria, profile))
                    return false;
            }
            if (Find.Filter.FilterAirportsByFuel && !CanRefuel(criteria, profile))
                return false;
            return !Find.Filter.FilterAirportsByHasPlates || criteria.HasApproachPlates; // Regardless of Airplane Profile
        }
        // Outside filtered mode an airport fails only when water runways are not allowed,
        // HasServices is set and HasHardSurface, HasFuelAvailable and HasLandingFee are all clear.
        return profile.AllowRunways_Water || !criteria.HasServices || criteria.HasHardSurface || criteria.HasFuelAvailable || criteria.HasLandingFee;
    }

    /// <summary>
    /// Each fuel type maps to one criteria flag: Default_100LL to HasAvionics, JetA to HasCustoms,
    /// and every other value to IsMilitary.
    /// </summary>
    protected static bool CanRefuel(AirportCriteria criteria, AircraftProfile profile) => profile.FuelType switch
    {
        AircraftProfile.FuelTypeOption.Default_100LL => criteria.HasAvionics,
        AircraftProfile.FuelTypeOption.JetA => criteria.HasCustoms,
        _ => criteria.IsMilitary
    };

    /// <summary>
    /// The runway kinds are tried in order and the first allowed kind with a matching flag wins; a
    /// profile that allows no kind never has a usable runway.
    /// </summary>
    private static bool HasUsableRunway(AirportCriteria a, AircraftProfile b)
    {
        if (b.AllowRunways_Hard && a.HasHardSurface)
            return true;
        if (b.AllowRunways_Soft && a.HasFuelAvailable)
            return true;
        if (b.AllowRunways_Frozen && a.HasLandingFee)
            return true;
        if (b.AllowRunways_Water && a.HasServices)
            return true;
        return false;
    }

    public GeoSearchable.ResultsList SearchResults
    {
        get { return searchResults; }
        set { searchResults = value; }
    }

    /// <summary>
    /// A single result is returned even with no active marker; with two or more, the active
    /// marker's target is returned, or null if there is no marker.
    /// </summary>
    public GeoSearchable SelectedResult
    {
        get
        {
            if (SearchResults == null || SearchResults.Count == 0)
                return null;
            if (SearchResults.Count == 1)
                return SearchResults[0];
            AirportMarker marker = AirportMarker.ActiveMarker;
            return marker != null ? marker.Target : null;
        }
    }

    internal void RefreshView(Coordinate location, int zLevel)
    {
        Coordinate start = AppState.StateStore.CurrentLocation;
        Distance distance = Geo.FindDistance(start, location, false);
        bool startOnScreen = IsOnScreen(start);
        bool locationOnScreen = IsOnScreen(location);
        // A pending reset is consumed once: the map is recentred on location at its current scale
        // with multiplier 1.0, and no redraw is queued.
        if (isReset)
        {
            isReset = false;
            Rectangle bounds;
            PanAndZoom(GetLabelPosition(location, location, out bounds), location, 1.0, AviationMap.Instance.Scale);
            return;
        }
        // The start point is replaced when the view is dirty and the points are more than 3 nm
        // apart, or when neither point is on screen and the scale is above twice zLevel; for
        // example, zLevel 5 with scale 11 qualifies.
        if ((isDirty && distance.InNauticalMiles > 3.0) || (!startOnScreen && !locationOnScreen && AviationMap.Instance.Scale > zLevel * 2))
        {
            Coordinate center = SearchCenter;
            if (center.IsValid)
            {
                start = center;
                startOnScreen = IsOnScreen(start);
            }
            else
            {
                // With no valid search center, start becomes location moved by 8192 base units in
                // latitude in portrait mode, or in longitude otherwise, so the two points never
                // coincide.
                start = location;
                startOnScreen = locationOnScreen;
                if (Constants.IsPortraitMode)
                    start.Latitude = Coordinate1.FromBaseUnits(start.Latitude.BaseUnits + 8192);
                else
                    start.Longitude = Coordinate1.FromBaseUnits(start.Longitude.BaseUnits + 8192);
            }
        }
        else
        {
            isActive = true;
        }
        int redrawScale = Math.Min(AviationMap.Instance.Scale, zLevel);
        // When not paused and neither point counts as on screen, isClosing is cleared and nothing
        // is drawn.
        if (!isPaused && !startOnScreen && !locationOnScreen)
        {
            isClosing = false;
            return;
        }
        isPaused = false;
        ScheduleRedraw(start, location, redrawScale);
    }

    internal void ScheduleRedraw(Coordinate start, Coordinate location, int zoomLevel)
    {
        // A set isClosing swallows exactly one scheduled redraw and is then cleared.
        if (isClosing)
        {
            isClosing = false;
            return;
        }
        // The lambda captures the three arguments, so the drawing uses the values passed in even
        // though it runs on the next tick.
        Platform.Instance.ExecuteOnNextTick(new Action(() => DrawPath(start, location, zoomLevel)));
    }

    private bool IsOnScreen(Coordinate location)
    {
        int x, y;
        AviationMap.Instance.Projection.CoordToScreenXY(location, out x, out y);
        // A point inside the edge band (x below 80, y below 40, within 40 px of the right edge or
        // 80 px of the bottom edge) counts as on screen; otherwise it must lie left of formWidth +
        // 7 and above formHeight + 7.
        if (x < 80 || y < 40 || x > Constants.Width - 40 || y > Constants.Height - 80)
            return true;
        return x < formWidth + 7 && y < formHeight + 7;
    }

    private void DrawPath(Coordinate location, Coordinate thisPage, int zoomLevel)
    {
        Rectangle rectangle;
        Point labelPoint = GetLabelPosition(location, thisPage, out rectangle);
        // The redraw render count is set to one past the map's current render count before the fit
        // changes the view.
        AppServices.AppSettings.RedrawRenderCount = AviationMap.Instance.CurrentMap.RenderCount + 1;
        FitToBounds(location, thisPage, rectangle, labelPoint, zoomLevel, isActive);
    }

    private Point GetLabelPosition(Coordinate location, Coordinate closestObject, out Rectangle screen)
    {
        // The form takes the left strip in landscape or the top strip in portrait; when EFIS is
        // active, its viewport edge replaces that strip.
        int left = Constants.IsPortraitMode ? 0 : Width;
        int top = Constants.IsPortraitMode ? Height : 0;
        if (EFIS.Instance.IsActive)
        {
            Rectangle viewport = EFIS.Instance.ViewportBounds;
            if (Constants.IsPortraitMode)
                top = viewport.Bottom;
            else
                left = viewport.Right;
        }
        int centerX = left >> 1;
        int centerY = top >> 1;
        int width = Constants.Width - left - 100;
        int height = Constants.Height - top - 100;
        left += 50;
        top += 50;
        if (Constants.IsPortraitMode)
            centerY -= 50;
        else if (location.Longitude.BaseUnits == closestObject.Longitude.BaseUnits)
            centerX -= 20;
        // The fit rectangle is the rest of the display inset by 50 px per side; for example,
        // landscape Width 300 on a 1000x600 display gives (350, 50, 600, 500).
        screen = new Rectangle(left, top, width, height);
        Angle angle = Angle.Zero;
        Point offset = MathUtil.Rotate(centerX, centerY, angle);
        return new Point((Constants.Width >> 1) + offset.X, (Constants.Height >> 1) + offset.Y);
    }

    public static void FitToBounds(Coordinate thisPage, Coordinate location, Rectangle plateBounds, Point popupPoint, int zoomLevel, bool fitToPlate)
    {
        Coordinate separation = Coordinate.FromBaseUnits(Math.Abs(location.Latitude.BaseUnits - thisPage.Latitude.BaseUnits), Math.Abs(location.Longitude.BaseUnits - thisPage.Longitude.BaseUnits));
        // wantedSpan is twice the straight-line separation of the two points, measured in base
        // units.
        double wantedSpan = 2.0 * Math.Sqrt((double)separation.Latitude.BaseUnits * (double)separation.Latitude.BaseUnits + (double)separation.Longitude.BaseUnits * (double)separation.Longitude.BaseUnits);
        AviationMap map = AviationMap.Instance;
        Distance distance = AppState.AircraftStatus.Location.FindDistance(location);
        int distanceNm = (int)distance.InNauticalMiles;
        int zoomIndex;
        // The aircraft's distance to location picks the zoom index: under 100 nm gives 17, under
        // 250 nm gives 18, over 700 nm gives 20, and anything else gives 19; the scale at that
        // index caps zoomLevel.
        if (distanceNm < 100)
            zoomIndex = 17;
        else if (distanceNm < 250)
            zoomIndex = 18;
        else if (distanceNm > 700)
            zoomIndex = 20;
        else
            zoomIndex = 19;
        zoomLevel = Math.Min(zoomLevel, AviationMap.ScalesPerZoomLevel[zoomIndex]);
        Coordinate topLeft = map.Projection.ScreenXYToCoord(plateBounds.X, plateBounds.Y);
        Coordinate bottomRight = map.Projection.ScreenXYToCoord(plateBounds.Right, plateBounds.Bottom);
        Coordinate fitExtent = Coordinate.FromBaseUnits(bottomRight.Latitude.BaseUnits - topLeft.Latitude.BaseUnits, bottomRight.Longitude.BaseUnits - topLeft.Longitude.BaseUnits);
        // fitSpan is the diagonal of plateBounds in base units, so spanRatio below 1 means the
        // points already fit; the ratio is floored at 0.01.
        double fitSpan = Math.Sqrt((double)fitExtent.Latitude.BaseUnits * (double)fitExtent.Latitude.BaseUnits + (double)fitExtent.Longitude.BaseUnits * (double)fitExtent.Longitude.BaseUnits);
        double spanRatio = wantedSpan / fitSpan;
        if (spanRatio < 0.01)
        {
            spanRatio = 0.01;
        }
        // For example, a spanRatio of 1 at scale 4 gives a multiplier of 2.5 and a newScale of 10.
        double scaleMultiplier = 2.5 * spanRatio;
        int newScale = (int)(map.Scale * scaleMultiplier);
        int clampedScale = 0;
        // When the new scale falls below the distance-based minimum, or above the largest scale in
        // ScalesPerZoomLevel, the multiplier is rescaled to match. clampedScale then records the clamped
        // scale to use directly.
        if (newScale < zoomLevel)
        {
            scaleMultiplier *= (double)zoomLevel / (double)newScale;
            clampedScale = zoomLevel;
        }
        else
        {
            int largestScale = AviationMap.ScalesPerZoomLevel[AviationMap.ScalesPerZoomLevel.Length - 1];
            if (newScale > largestScale)
            {
                scaleMultiplier *= (double)largestScale / (double)newScale;
                clampedScale = largestScale;
            }
        }
        if (!fitToPlate)
        {
            // With fitToPlate false, the current scale is kept and the popup offset is left
            // unscaled.
            clampedScale = 0;
            scaleMultiplier = 1.0;
        }
        else if (wantedSpan > 42000.0 && AviationMap.Instance.MapModeType >= AviationMap.ModeType.Vector && (scaleMultiplier < 1.3 && scaleMultiplier > 0.42))
        {
            // For large spans in vector modes, a multiplier between 0.42 and 1.3 is dropped so the
            // map keeps its current scale.
            scaleMultiplier = 1.0;
        }
        if (clampedScale != 0)
        {
            newScale = clampedScale;
        }
        else
        {
            newScale = (int)(map.Scale * scaleMultiplier);
            if (scaleMultiplier != 1.0)
            {
                double ratio = scaleMultiplier;
                bool zoomingIn = scaleMultiplier < 1.0;
                int direction = zoomingIn ? -1 : 1;
                int steppedScale = map.Scale;
                // The loop steps the scale through StepScale for at most 12 tries. It accepts the
                // first scale whose ratio to the target lies strictly between 0.6 and 1.69. If
                // none qualifies, newScale keeps the raw product.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    double step = zoomingIn ? ratio : (1.0 / ratio);
                    // Each attempt steps from the previous stepped scale, not from map.Scale, so
                    // the scale moves further on every try.
                    steppedScale = AppState.MapEventRouter.ComputeNextZoomScale(zoomingIn, direction, steppedScale, step);
                    ratio = (double)newScale / (double)steppedScale;
                    if (ratio > 0.6 && ratio < 1.69)
                    {
                        newScale = steppedScale;
                        break;
                    }
                }
            }
        }
        PanAndZoom(popupPoint, thisPage, scaleMultiplier, newScale);
    }

    private static void PanAndZoom(Point popupPoint, Coordinate location, double scaleMultiplier, int scale)
    {
        AviationMap instance = AviationMap.Instance;
        Coordinate centerLocation = instance.CenterLocation;
        // The popup coordinate is read through the projection before SetScale changes the scale.
        Coordinate popupLocation = instance.Projection.ScreenXYToCoord(popupPoint.X, popupPoint.Y);
        Coordinate offset = Coordinate.FromBaseUnits(centerLocation.Latitude.BaseUnits - popupLocation.Latitude.BaseUnits, centerLocation.Longitude.BaseUnits - popupLocation.Longitude.BaseUnits);
        offset.Latitude = Coordinate1.FromBaseUnits((long)(scaleMultiplier * (double)offset.Latitude.BaseUnits));
        offset.Longitude = Coordinate1.FromBaseUnits((long)(scaleMultiplier * (double)offset.Longitude.BaseUnits));
        // The centre offset is scaled by the same multiplier as the map, so location ends up near
        // popupPoint; for example, an offset of 1000 base units with multiplier 2 becomes 2000.
        Coordinate newCenter = location + offset;
        instance.SetScale(scale);
        instance.TrackingAirplane = false;
        instance.CenterLocation = newCenter;
    }

    /// <summary>
    /// Flips one filter flag and schedules a refresh; location and point play no part in the
    /// result.
    /// </summary>
    private void ToggleFilterFlag(Coordinate location, Point point, int flag)
    {
        bool isSet = Find.Filter.GetFlag(flag);
        Find.Filter.SetFlag(flag, !isSet);
        ScheduleRefresh();
    }

    static AirportDisplay()
    {
        AccentColor = new iColor(iColors.Black, iColors.Gray_Light);
        coordinateCache = new Dictionary<int, Coordinate>();
        cacheLimit = 300;
        cacheEnabled = false;
        resultTypeLabels = new string[] { StringTable.Lookup(159693), StringTable.Lookup(159706), StringTable.Lookup(159279), StringTable.Lookup(173865), StringTable.Lookup(84629), StringTable.Lookup(163474), StringTable.Lookup(159234) };
        metarCache = new Dictionary<ulong, Metar>();
        airportDataSet = RangeMarker.LinePen;
        highlightStyle = RangeMarker.HaloPen;
        RouteRenderer = new RangeMarker(true);
        // The handler is static and is added only once, when the type is first used, so it works
        // for whichever Instance exists at draw time.
        AppState.Map.ImageManager.FinalDraw += new Action<ImageLayerManager>(OnFinalDraw);
    }

    private static void OnFinalDraw(ImageLayerManager v)
    {
        AirportDisplay instance = Instance;
        if (instance != null)
        {
            AviationMap map = AviationMap.Instance;
            // No scale distance is computed and no airport layer is drawn while a pinch is in
            // progress.
            if (map.IsPinchInProgress)
            {
                return;
            }
            // The range scale is measured at the active marker's target, or at SearchCenter when
            // no marker is active.
            Coordinate scaleLocation = (AirportMarker.ActiveMarker != null) ? AirportMarker.ActiveMarker.Target.ObjectLocation : Instance.SearchCenter;
            RangeMarker.ScaleDistance = map.ApproxDistancePerPixelX(scaleLocation);
            Instance.RenderAirportLayer(v);
        }
    }
}
