/*
 * Works out what a tap at this.Position refers to and which detail tab to open for it.
 * ResolveSelection converts the position to a screen point and a feet-per-pixel scale, then looks
 * for custom locations, route waypoints, markers, traffic, navaids, fixes, airports, weather and
 * metadata near that point, recording each nearest hit and its pixel distance on this.Callback.
 * Several of these steps snap this.Position onto the hit, so later searches centre on the snapped
 * point, and snappedToCustom keeps a custom location's position from being replaced. A final
 * sequence of TrySetSelection calls, ordered by zoom level and pixel range, picks the tab, with
 * FourthTab as the last call. IsAirportShown and GetTabForKey are helpers for the airport
 * filtering and the restored tab.
 */
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.MapLayers;

internal partial class AirportMapLayer : FormBase
{
    // Methods
    private void ResolveSelection()
    {
        // Feet per screen pixel at the tapped spot. Every pixel distance below is a distance in
        // feet divided by this value.
        ScaleDistance = AppState.Map.ApproxDistancePerPixelX(this.Position);
        int screenX;
        int screenY;
        MapProjection projection = AppState.Map.Projection;
        Coordinate position = this.Position;
        // Screen coordinates of the tap, which is what the custom-location rectangles are tested
        // against.
        projection.CoordToScreenXY_Precise(position, out screenX, out screenY);
        Point clickPoint = new Point(screenX, screenY);
        this.Callback = new ClickHandler();
        int zoom = AppState.Map.ZoomLevelEquiv;
        bool isVectorMode = AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector;

        // Context already set on the layer, such as a valid METAR stub, a traffic report or
        // compact view, requests its tab before any search runs.
        if (this.MetarStub.IsValid)
        {
            this.TrySetSelection(this.SecondTab, true);
        }
        if (this.Traffic != null)
        {
            this.TrySetSelection(this.FifthTab, true);
        }
        if (this.IsCompactView)
        {
            this.TrySetSelection(this.ThirdTab, true);
        }

        this.Destination = null;
        bool snappedToCustom = false;
        if (this.ShowAsPopup && AppState.AppSettings.AreCustomLocationsShown)
        {
            // Two passes over the visible custom locations: exact rendered rectangles first, then
            // expanded ones. An exact hit on one location therefore beats an expanded-rectangle
            // overlap with a neighbour. A hit moves Position onto the location and sets
            // snappedToCustom.
            foreach (lorriRo.Data.CustomLocation customLocation in lorriRo.Data.CustomLocation.Controller.Instance.GetAllVisible(false, null))
            {
                if (customLocation.RenderedRectangle.Contains(clickPoint))
                {
                    snappedToCustom = true;
                    this.Destination = customLocation;
                    this.Position = customLocation.Location;
                    this.TrySetSelection(this.FourthTab, true);
                    break;
                }
            }
            if (this.Destination == null)
            {
                foreach (lorriRo.Data.CustomLocation customLocation in lorriRo.Data.CustomLocation.Controller.Instance.GetAllVisible(false, null))
                {
                    if (customLocation.ExpandedRenderedRectangle.Contains(clickPoint))
                    {
                        snappedToCustom = true;
                        this.Destination = customLocation;
                        this.Position = customLocation.Location;
                        this.TrySetSelection(this.FourthTab, true);
                        break;
                    }
                }
            }
        }

        // A route point with no airport was already chosen, so no waypoint search is done.
        if ((this.RoutePoint != null) && !this.RoutePoint.HasAssociatedAirport)
        {
            this.TrySetSelection(this.FourthTab, true);
        }
        else
        {
            // The search radius is the standard pixel radius in feet plus a 300 ft margin.
            Distance searchDistance = Distance.FromFeet(ScaleDistance.Feet * PixelCount.Standard.Value);
            searchDistance.Feet += 300;
            this.RoutePoint = AppState.ActiveFlightPlan.Route.FindClosestWaypoint(this.Position, searchDistance);
            if (this.RoutePoint != null)
            {
                Coordinate here = this.Position;
                Distance waypointDistance = here.FindDistance(this.RoutePoint.Location);
                // 600 ft is taken off before converting to pixels, and anything inside that margin
                // counts as zero pixels. Example: at 50 ft per pixel, a waypoint 1,600 ft away is
                // (1600 - 600) / 50 = 20 pixels away.
                waypointDistance.Feet -= 600;
                PixelCount waypointPixels = (waypointDistance.Feet <= 0) ? PixelCount.Zero : new PixelCount(waypointDistance.Feet / ScaleDistance.Feet);
                this.Callback.NearestWaypoint.Set(this.RoutePoint, waypointPixels);
                // The position snaps to the waypoint only when it is inside the standard radius
                // and no custom location has already claimed the tap.
                if ((waypointPixels.Value < PixelCount.Standard.Value) && !snappedToCustom)
                {
                    this.Position = this.RoutePoint.Location;
                }
            }
        }

        if (this.CustomTarget != null)
        {
            this.TrySetSelection(this.FourthTab, true);
        }
        else
        {
            // The search range is the standard pixel radius converted to feet at the current
            // scale.
            lorriRo.Data.CustomLocation closestLocation = lorriRo.Data.CustomLocation.Controller.Instance.FindClosestInRangeSelected(this.Position, ScaleDistance * PixelCount.Standard.Value);
            if (closestLocation != null)
            {
                Distance closestDistance = closestLocation.Location.FindDistance(this.Position);
                PixelCount closestPixels = new PixelCount(closestDistance.Feet / ScaleDistance.Feet);
                this.Callback.NearestCustomLocation.Set(closestLocation, closestPixels);
            }
        }

        // A preset marker target also makes its waypoint the route point, replacing any waypoint
        // found above.
        if (this.MarkerTarget != null)
        {
            this.TrySetSelection(this.FourthTab, true);
            this.RoutePoint = this.MarkerTarget.Waypoint;
        }
        else
        {
            this.MarkerTarget = MarkerLayer.Instance.FindNearestMarker(this.Position, PixelCount.Standard, out this.Callback.NearestMarker.PixelDistance);
            // The temporary marker is never reported as a tapped marker.
            if ((this.MarkerTarget != null) && (this.MarkerTarget == MarkerLayer.Instance.TempMarker))
            {
                this.MarkerTarget = null;
            }
            this.Callback.NearestMarker.Item = this.MarkerTarget;
        }

        // A known traffic report becomes a one-item list. Otherwise traffic is searched at the
        // screen point, and the nearest item and its pixel distance go straight into the callback.
        if (this.Traffic != null)
        {
            this.Traffics = new List<lorriRo.Adsb.Messages.TrafficReport>();
            this.Traffics.Add(this.Traffic);
        }
        else
        {
            this.Traffics = FindTrafficAtPoint(clickPoint, out this.Callback.NearestTraffic.Item, out this.Callback.NearestTraffic.PixelDistance);
        }

        this.Navaid = this.FindNearestNavaid(this.Position, out this.Callback.NearestNavaid.Item, out this.Callback.NearestNavaid.PixelDistance);
        // Fixes are considered only when no navaid was found or the nearest one is outside the
        // standard radius, and fixes are included in searches or shown on the map.
        if ((this.Navaid.Location.IsNull || !this.Callback.NearestNavaid.IsWithin(PixelCount.Standard)) && (lorriRo.NavDB.Find.ShouldIncludeFixes || AppState.AppSettings.ShowFixesOnMap))
        {
            // A preset fix is reported as being exactly at the tap.
            if (this.Fix != null)
            {
                this.Callback.NearestFix.Item = this.Fix;
                this.Callback.NearestFix.PixelDistance = PixelCount.Zero;
            }
            else
            {
                this.Fix = FindNearestFix(this.Position, out this.Callback.NearestFix.Item, out this.Callback.NearestFix.PixelDistance);
                // Snapping to the fix needs fixes to be drawn, the fix to be within the standard
                // radius, Position not already moved onto the route point, and no custom-location
                // snap.
                if (AppState.AppSettings.ShowFixesOnMap
                    && (this.Fix != null)
                    && (this.Callback.NearestFix.PixelDistance.Value <= PixelCount.Standard.Value)
                    && ((this.RoutePoint == null) || (this.Position != this.RoutePoint.Location))
                    && !snappedToCustom)
                {
                    this.Position = this.Callback.NearestFix.Item.Location;
                }
            }
        }

        // Weather hits count only when a weather layer is visible, the layer is suppressed, or a
        // manual forecast time is in use.
        bool weatherRelevant = lorriRo.MapLayers.WeatherLayer.IsShownOnMap || IsSuppressed || lorriRo.Weather.IsManualForecastTime;
        bool chartAirportOnMap = false;
        lorriRo.Airport.Header nearestAirport = lorriRo.Airport.Header.Null;
        Distance nearestAirportDistance = Distance.MaxValue;
        // This is built after all the snapping above, so the weather search centres on the snapped
        // position.
        this.NearbyResults = new lorriRo.Weather.SearchResults(this.Position);
        this.NearbyResults.ClosestReportDistance();
        // Headers that are already known select the airport tab and skip the airport search, chart
        // handling and candidate pruning.
        if ((this.Headers != null) && (this.Headers.Count > 0))
        {
            this.TrySetSelection(this.FirstTab, true);
        }
        else
        {
            bool useExtension = isVectorMode;
            List<lorriRo.Airport.SearchResult> airports = lorriRo.NavDB.Find.AirportsByLocationWithExtension(this.Position, PixelCount.Standard, 999, useExtension);
            // In vector mode the extended search runs first. If it finds nothing, the search is
            // retried once without the extension.
            if ((airports.Count == 0) && useExtension)
            {
                useExtension = false;
                airports = lorriRo.NavDB.Find.AirportsByLocationWithExtension(this.Position, PixelCount.Standard, 999, useExtension);
            }
            // With fuel prices shown, the filter's result decides whether the hidden-airport check
            // below is skipped. Otherwise, an airport route point narrows the list to the
            // candidate whose code matches the airport's code or ICAO code, if one is present.
            if (lorriRo.FBO.FuelPriceLayer.ShowFuelPrices)
            {
                this.IsAirportsVisible = this.FilterAirportsWithFuelPrices(airports);
            }
            else if ((this.RoutePoint != null) && (this.RoutePoint.Type == lorriRo.Waypoint.WaypointType.Airport) && this.RoutePoint.HasAssociatedAirport)
            {
                lorriRo.Waypoint.WaypointTypeInfo.AirportWaypointInfo info = this.RoutePoint.TypeInfo as lorriRo.Waypoint.WaypointTypeInfo.AirportWaypointInfo;
                if (info != null)
                {
                    string airportCode = (string)info.Airport.AirportCode;
                    lorriRo.Airport.Header routeAirport = info.Airport;
                    string icaoCode = routeAirport.MoreInfo.ICAO_Code;
                    for (int index = 0; index < airports.Count; index++)
                    {
                        lorriRo.Airport.SearchResult candidate = airports[index];
                        if (((string)candidate.Airport.AirportCode == airportCode) || ((string)candidate.Airport.AirportCode == icaoCode))
                        {
                            airports.Clear();
                            airports.Add(candidate);
                            break;
                        }
                    }
                }
            }
            // More than nine candidates are trimmed from the end by dropping airports that would
            // not be shown, stopping as soon as nine remain. Example: 12 results with hidden ones
            // at indices 11, 8, 5 and 2 lose only 11, 8 and 5. If every airport is shown, the list
            // stays above nine.
            if (airports.Count > 9)
            {
                for (int index = airports.Count - 1; index >= 0; index--)
                {
                    lorriRo.Airport.SearchResult result = airports[index];
                    if (!this.IsAirportShown(result.Airport, isVectorMode, zoom))
                    {
                        airports.RemoveAt(index);
                        if (airports.Count <= 9)
                        {
                            break;
                        }
                    }
                }
            }
            this.Headers = new List<lorriRo.Airport.Header>(airports.Count);
            foreach (lorriRo.Airport.SearchResult result in airports)
            {
                this.Headers.Add(result.Airport);
            }
            lorriRo.Charts.GeorefPlateLayer layer = lorriRo.Charts.Controller.ActiveLayer;
            // A tap inside the area last rendered by the showing chart adds the chart's airport
            // (no duplicate). chartAirportOnMap is then true only if that airport lies in the
            // map's extended bounds.
            if ((layer != null) && layer.IsShowing && (layer.CurrentChart != null) && layer.CurrentChart.LastRenderedGeoArea.HasValue)
            {
                GeoRectangle chartArea = layer.CurrentChart.LastRenderedGeoArea.Value;
                if (chartArea.ContainsCoord(this.Position))
                {
                    lorriRo.Airport.Header chartAirport = layer.CurrentChart.Airport;
                    if (chartAirport.IsValid)
                    {
                        if (!this.Headers.Contains(layer.CurrentChart.Airport))
                        {
                            this.Headers.Add(layer.CurrentChart.Airport);
                        }
                        chartAirportOnMap = AppState.Map.CurrentMap.MapInfo.ExtendedGeoMbr.ContainsCoord(chartAirport.Location);
                    }
                }
            }
        }

        this.IsTrackingAirplane = false;
        if (this.Headers.Count > 0)
        {
            // In non-georeferenced plates mode, the current chart's airport replaces the
            // candidates at distance zero, unless the target is already an airport header.
            if (AviationMap.Instance.IsNonGeorefPlatesMode
                && (lorriRo.Charts.GeorefPlateLayer.ActiveLayer != null)
                && (lorriRo.Charts.GeorefPlateLayer.ActiveLayer.CurrentChart != null)
                && !(this.Target is lorriRo.Airport.Header))
            {
                nearestAirport = lorriRo.Charts.GeorefPlateLayer.ActiveLayer.CurrentChart.Airport;
                nearestAirportDistance = Distance.Zero;
                this.Headers.Clear();
                this.Headers.Add(nearestAirport);
            }
            else
            {
                foreach (lorriRo.Airport.Header header in this.Headers)
                {
                    // Hidden airports are skipped unless the fuel-price filter marked them
                    // visible. The remaining airport closest to Position wins.
                    if (!this.IsAirportsVisible && !this.IsAirportShown(header, isVectorMode, zoom))
                    {
                        continue;
                    }
                    Coordinate here = this.Position;
                    Distance headerDistance = here.FindDistance(header.Location);
                    if (headerDistance < nearestAirportDistance)
                    {
                        nearestAirportDistance = headerDistance;
                        nearestAirport = header;
                    }
                }
            }
            if (nearestAirport.IsValid)
            {
                lorriRo.Charts.GeorefPlateLayer activeLayer = lorriRo.Charts.Controller.ActiveLayer;
                // A showing chart for a different airport takes over as the reported nearest
                // airport.
                if ((activeLayer != null) && activeLayer.IsShowing && (activeLayer.CurrentChart != null) && ((string)activeLayer.CurrentChart.Airport.AirportCode != (string)nearestAirport.AirportCode))
                {
                    nearestAirport = activeLayer.CurrentChart.Airport;
                }
                // A 1500 ft margin is taken off before the pixel conversion. Example: at 100 ft
                // per pixel, an airport 4,000 ft away counts as (4000 - 1500) / 100 = 25 pixels.
                nearestAirportDistance.Feet -= 1500;
                PixelCount airportPixels = (nearestAirportDistance.Feet <= 0) ? PixelCount.Zero : new PixelCount(nearestAirportDistance.Feet / ScaleDistance.Feet);
                this.Callback.NearestAirport.Set(nearestAirport, airportPixels);
            }
            // The flag follows whether the first header has an index from ImageLayer.GetCondoFile.
            lorriRo.CondoFile.SearchableIndex index = ImageLayer.GetCondoFile(this.Headers[0]);
            this.IsTrackingAirplane = index != null;
        }

        this.TrySetSelection(this.ThirdTab, (this.MetaDataGroups.Count > 0) && this.ShowWeather);
        this.IsMetarLoaded = false;
        if (weatherRelevant)
        {
            NexradLayer nexrad = (NexradLayer)AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.Nexrad);
            // IsMetarLoaded is set only when the Nexrad layer has at least one image and is not
            // occluded by radar.
            if ((nexrad.NumberOfImages >= 1) && !nexrad.IsOccludedByRadar)
            {
                this.IsMetarLoaded = true;
            }
        }

        // When no custom location was tapped, the nearest visible one within the standard radius
        // is taken. The range is scaled by the fixed factor and squared, so it can be compared
        // with FindDistance_SquaredUnits values without square roots.
        if ((this.Destination == null) && AppState.AppSettings.AreCustomLocationsShown)
        {
            int standardPixels = PixelCount.Standard.Value;
            Distance distancePerPixel = AppState.Map.CurrentMap.ApproxDistancePerPixelX(this.Position);
            Distance range = Distance.FromFeet(standardPixels * distancePerPixel.Feet);
            long rangeUnits = (long)(range.Feet * 5.392919218525256);
            long rangeSquared = rangeUnits * rangeUnits;
            long bestSquared = long.MaxValue;
            foreach (lorriRo.Data.CustomLocation location in lorriRo.Data.CustomLocation.Controller.Instance.GetAllVisible(false, null))
            {
                long distanceSquared = lorriRo.Utilities.Geo.FindDistance_SquaredUnits(this.Position, location.Location);
                if ((distanceSquared < rangeSquared) && (distanceSquared < bestSquared))
                {
                    bestSquared = distanceSquared;
                    this.Destination = location;
                }
            }
        }

        this.Obstructions = lorriRo.Obstruction.Layer.FindObstructionsAtMapLocation(this.Position);
        // An animatable radar layer sets IsTafLoaded while animating and IsNavLoaded otherwise.
        if (weatherRelevant && ((lorriRo.Radar.MapLayer)AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.Radar)).CanAnimate())
        {
            if (lorriRo.Radar.MapLayer.IsAnimatingNow)
            {
                this.IsTafLoaded = true;
            }
            else
            {
                this.IsNavLoaded = true;
            }
        }

        this.ResolveNearestWeather(this.NearbyResults.Metars, this.NearbyResults.TAFs, out this.Callback.NearestPoint.Item, out this.Callback.NearestPoint.PixelDistance);
        // The first metadata group whose first result's layer is enabled wins. Failing that, the
        // first group is used, but it is marked invalid outside VFR mode. Each group is indexed at
        // [0], so groups must be non-empty.
        if (this.MetaDataGroups.Count > 0)
        {
            foreach (List<lorriRo.Data.MetaDataResult> firstSet in this.MetaDataGroups)
            {
                if (firstSet[0].Layer.Enabled)
                {
                    this.Callback.NearestMetaData.Set(firstSet, PixelCount.Zero);
                    break;
                }
            }
            if (this.Callback.NearestMetaData.Item == null)
            {
                this.Callback.NearestMetaData.Set(this.MetaDataGroups[0], PixelCount.Zero);
                if (AviationMap.Instance.MapModeType != AviationMap.ModeType.VFR)
                {
                    this.Callback.NearestMetaData.IsValid = false;
                }
            }
        }

        // The tab picked last time is preferred again when its item is still in range. A null key
        // yields nothing.
        ImageGallery.GalleryEntry item = this.GetTabForKey(AirportMapLayer.LastSelectedKey, zoom);
        if (item != null)
        {
            this.TrySetSelection(item, true);
        }
        // Route points with an airport open the airport tab, and all others open FourthTab.
        ImageGallery.GalleryEntry waypointTab = ((this.RoutePoint != null) && this.RoutePoint.HasAssociatedAirport) ? this.FirstTab : this.FourthTab;
        // When the waypoint tab wins and the default tab is the airport tab, Headers is replaced
        // by the route point's airport if the current header shows a different code and the lookup
        // is valid.
        if (this.TrySetSelection(waypointTab, this.Callback.NearestWaypoint.IsWithin(PixelCount.Near)) && (this.DefaultTab == this.FirstTab))
        {
            lorriRo.Airport.Header currentHeader = this.CurrentHeader;
            if (currentHeader.AirportCode.StringValue != this.RoutePoint.ObjectCode)
            {
                lorriRo.Airport.Header routeAirport = lorriRo.NavDB.Find.AirportByCode(this.RoutePoint.ObjectCode);
                if (routeAirport.IsValid)
                {
                    this.Headers.Clear();
                    this.Headers.Add(routeAirport);
                }
            }
        }
        if (lorriRo.Weather.IsManualForecastTime)
        {
            this.TrySetSelection(this.SecondTab, this.Callback.NearestPoint.IsWithin(PixelCount.Standard));
        }
        // From here the checks run from tight to loose: near ranges and lower zoom levels first,
        // then standard ranges. The zoom limits 15 to 19 gate traffic, airports and navaids.
        if ((zoom <= 17) && this.TrySetSelection(this.FifthTab, this.Callback.NearestTraffic.IsWithin(PixelCount.Near)))
        {
            this.Traffic = this.Callback.NearestTraffic.Item;
        }
        this.TrySetSelection(this.FirstTab, chartAirportOnMap && this.Callback.NearestAirport.IsWithin(PixelCount.Standard));
        PixelCount airportRange = (zoom <= 18) ? PixelCount.Standard : PixelCount.Near;
        this.TrySetSelection(this.FirstTab, this.Callback.NearestAirport.IsWithin(airportRange));
        this.TrySetSelection(this.FourthTab, this.Callback.NearestMarker.IsWithin(PixelCount.Standard) || this.Callback.NearestCustomLocation.IsWithin(PixelCount.Standard));
        if ((zoom <= 19) && this.TrySetSelection(this.FifthTab, this.Callback.NearestTraffic.IsWithin(PixelCount.Standard)))
        {
            this.Traffic = this.Callback.NearestTraffic.Item;
        }
        if (zoom <= 17)
        {
            this.TrySetSelection(this.FourthTab, this.Callback.NearestNavaid.IsWithin(PixelCount.Near));
        }
        if (zoom <= 15)
        {
            this.TrySetSelection(this.FourthTab, this.Callback.NearestNavaid.IsWithin(PixelCount.Standard));
        }
        if (weatherRelevant)
        {
            this.TrySetSelection(this.SecondTab, this.Callback.NearestPoint.IsWithin(PixelCount.Standard));
        }
        this.TrySetSelection(this.FirstTab, this.Callback.NearestAirport.IsWithin(PixelCount.Standard));
        this.TrySetSelection(waypointTab, this.Callback.NearestWaypoint.IsWithin(PixelCount.Standard));
        this.TrySetSelection(this.ThirdTab, this.Callback.NearestMetaData.IsValid && this.Callback.NearestMetaData.IsWithin(PixelCount.Zero));
        // FourthTab is the unconditional last call in the sequence.
        this.TrySetSelection(this.FourthTab, true);
    }

    /// <summary>
    /// With checkLayerVisibility set, which callers pass as vector mode, the airport layer decides
    /// and zoom is ignored. Otherwise zoom 21 and up hides every airport, 17 to 20 shows only
    /// public ones, and anything lower shows all.
    /// </summary>
    private bool IsAirportShown(lorriRo.Airport.Header header, bool checkLayerVisibility, int zoom)
    {
        if (checkLayerVisibility)
        {
            return AirportLayer.IsAirportVisible((string)header.AirportCode);
        }
        if (zoom >= 21)
        {
            return false;
        }
        if (zoom >= 17)
        {
            return header.MoreInfo.IsPublic;
        }
        return true;
    }

    /// <summary>
    /// Maps a stored tab key to its tab only when that tab's item is in range. Weather also
    /// requires the weather layer shown or suppressed, and the FourthTab key always maps. Unknown
    /// or null keys return null.
    /// </summary>
    private ImageGallery.GalleryEntry GetTabForKey(string key, float zoom)
    {
        if (key == null)
        {
            return null;
        }
        if (key == StringTable.Lookup(6220))
        {
            if (!this.Callback.NearestAirport.IsWithin(PixelCount.Standard))
            {
                return null;
            }
            return this.FirstTab;
        }
        if (key == StringTable.Lookup(93355))
        {
            if (!lorriRo.MapLayers.WeatherLayer.IsShownOnMap && !IsSuppressed)
            {
                return null;
            }
            if (this.Callback.NearestPoint.IsWithin(PixelCount.Standard))
            {
                return this.SecondTab;
            }
            return null;
        }
        if (key == StringTable.Lookup(93358))
        {
            if (this.Callback.NearestMetaData.IsWithin(PixelCount.Zero))
            {
                return this.ThirdTab;
            }
            return null;
        }
        if (key == StringTable.Lookup(93363))
        {
            if (this.Callback.NearestTraffic.IsWithin(PixelCount.Standard))
            {
                return this.FifthTab;
            }
            return null;
        }
        if (key == StringTable.Lookup(93368))
        {
            return this.FourthTab;
        }
        return null;
    }
}
