/*
 * Sets and adjusts the map's center and zoom, and supplies weather-shape colors, vector-layer
 * enabling by mode and zoom, zoom limits and airplane state. Center assignments go through the
 * CenterLocation setter to SetCenterLocation. When a CenterModifier exists, the SetModified*
 * methods instead route through OffsetCenterLocationToFocalPoint, which uses a lazily cloned
 * projection (projectionCache) so a chosen coordinate lands under a screen focal point, and then
 * SetScale. FitAreaToScreen turns a geographic rectangle into a target scale and an
 * orientation-padded center, rewrites the map's bounding rectangle, and then either snaps through
 * SetModifiedCenterLocation or animates through ZPAnimator.
 */
using lorriRo.Data;
using static lorriRo.NavDB;
using System;
using System.Collections.Generic;
using System.Drawing;
using static lorriRo.ImageUtility;
using lorriRo.MapLayers;
using Google.Protobuf;

namespace lorriRo
{
	public partial class AviationMap
	{
        /// <summary>
        /// Shapes that do not implement MET.IMetShape get Orange; night mode picks darker variants
        /// for each known class, and an unrecognized class falls back to Orange in both palettes.
        /// </summary>
        private Color565 GetMetShapeColor(GeoShape shape)
        {
            MET.IMetShape metShape = shape as MET.IMetShape;
            if (metShape == null)
                return Color565.Orange;
            if (AppContext.IsNightMode)
            {
                switch (metShape.MetClass)
                {
                    case MET.ClassTypes.Turbulence:
                        return Color565.OrangeDark;
                    case MET.ClassTypes.IFR:
                        return Color565.Gray;
                    case MET.ClassTypes.Ice:
                        return Color565.BlueDark;
                    case MET.ClassTypes.Lightning:
                        return Color565.YellowDark;
                    case MET.ClassTypes.SIGMET:
                        return Color565.RedDark;
                    default:
                        return Color565.Orange;
                }
            }
            switch (metShape.MetClass)
            {
                case MET.ClassTypes.Turbulence:
                    return Color565.Orange;
                case MET.ClassTypes.IFR:
                    return Color565.DarkGray;
                case MET.ClassTypes.Ice:
                    return Color565.Blue;
                case MET.ClassTypes.Lightning:
                    return Color565.Yellow;
                case MET.ClassTypes.SIGMET:
                    return Color565.Red;
                default:
                    return Color565.Orange;
            }
        }

        private bool IsTfrInactive(GeoShape shape)
        {
            // The as-cast yields null for non-TFR shapes, so those (and a null shape) report false
            // rather than inactive.
            Airspace.TFR tfr = shape as Airspace.TFR;
            return tfr != null && !tfr.IsActiveNow;
        }

        private Color565 GetFallbackColor(GeoShape shape)
        {
            return backgroundColor;
        }

        private void HandleMapChanged(int value)
        {
            SetMapChanged(StringLookup.Lookup(42632));
        }

        /// <summary>
        /// A layer is enabled only when the mode has a config for it, the user has not disabled it,
        /// ZoomLevelEquiv lies inclusively between the config's MinDrawZoomLevel and
        /// MaxDrawZoomLevel, and, in quick-draw mode, MaxQuickDrawZoomLevel is at least ZoomLevel;
        /// a layer absent from the mode's configs is disabled.
        /// </summary>
        private void UpdateVectorLayers(MapMode mode)
        {
            foreach (KeyValuePair<VectorLayerType, Map.VectorLayer> pair in vectorLayers)
            {
                VectorLayerType layerType = pair.Key;
                Map.VectorLayer layer = pair.Value;
                bool enabled = false;
                LayerConfig config;
                if (mode.VectorLayerConfigs.TryGetValue(layerType, out config))
                {
                    // Quick-draw is checked against ZoomLevel, while the draw range uses
                    // ZoomLevelEquiv.
                    if ((!QuickDrawMode || config.MaxQuickDrawZoomLevel >= ZoomLevel)
                        && !IsUserDisabled(config.LayerType)
                        && config.MinDrawZoomLevel <= ZoomLevelEquiv
                        && config.MaxDrawZoomLevel >= ZoomLevelEquiv)
                        enabled = true;
                }
                layer.Enabled = enabled;
            }
        }

        public Map CurrentMap
        {
            get
            {
                return activeMap;
            }
            set
            {
                activeMap = value;
            }
        }

        public bool CanZoomIn
        {
            get
            {
                int minScale = AppContext.StateStore.FindMinMapScale(MapModeType);
                // Requires Scale to exceed the minimum by 1/16; for example, minScale 1600 gives
                // (1600*17)>>4 = 1700, so a Scale of 1700 already reports false.
                return Scale > (minScale * 17) >> 4;
            }
        }
        public bool CanZoomOut
        {
            get
            {
                int maxScale = AppContext.StateStore.FindMaxMapScale(MapModeType);
                // Requires Scale to stay 1/16 below the maximum; for example, maxScale 3200 gives
                // (3200*15)>>4 = 3000.
                return Scale < (maxScale * 15) >> 4;
            }
        }

        public void SetTerrainLayerOpacity(int opacity)
        {
            // Opacity is multiplied by 0.02, so 50 maps to 1.0; the first throbbing factor comes
            // from the night or day table to match the display mode.
            float scale = opacity * 0.02f; int[] thr = AppContext.IsNightMode ? CurrentMap.ThrobbingFactorsNight : CurrentMap.ThrobbingFactors;
            // For example, opacity 25 gives a factor of 0.5, so ThrobbingOpacity256 is 128 and
            // AlphaFactor is half of thr[0].
            activeMap.ThrobbingOpacity256 = (int)(scale * 256f);
            activeMap.ElevationsOverlayLayer.AlphaFactor = (int)(scale * thr[0]);
			SetMapChanged(@"SetTerrainLayerOpacity");
        }

        public TapHoldAnimator _tapHoldAnimator
		{
			get
			{
				return this.tapHoldAnimator;
			}
			set
			{
				// A new delegate for the same method and target compares equal to the one
				// subscribed earlier, so the removal below detaches it from the previous animator
				// before the field is replaced.
				TapHoldAnimator.TapHoldCompleteEventHandler tapHoldCompleteEventHandler = new TapHoldAnimator.TapHoldCompleteEventHandler(this.PlayClickSound);
				if (this.tapHoldAnimator != null)
				{
					this.tapHoldAnimator.TapHoldComplete -= tapHoldCompleteEventHandler;
				}
				this.tapHoldAnimator = value;
				if (this.tapHoldAnimator != null)
				{
					this.tapHoldAnimator.TapHoldComplete += tapHoldCompleteEventHandler;
				}
			}
		}

		public Speed AirplaneSpeed
		{
			get
			{
				return this.airplaneSpeed;
			}
			set
			{
				this.airplaneSpeed = value;
			}
		}

		public Angle AirplaneCourse
		{
            get
            {
                return this.BaseTrackUpAngle;
            }
            set
            {
                // The course is stored as BaseTrackUpAngle, and a redraw is requested only when
                // the angle actually changes.
                if (value != BaseTrackUpAngle)
                {
                    BaseTrackUpAngle = value;
                    SetMapChanged("AnimCourse");
                }
            }
		}

		public AirplaneLayer AirplaneLayer
		{
			get
			{
                return (AirplaneLayer)vectorLayers[VectorLayerType.Airplane];
			}
		}

		public Coordinate.Reference AirplaneLocation
		{
			get
			{
				return this.airplaneLocation;
			}
		}

		public Altitude AirplaneAltitude
		{
			get
			{
				return this.airplaneAltitude;
			}
		}

        /// <summary>
        /// Alias that reads and writes CenterLocation unchanged.
        /// </summary>
        public Coordinate CenterLocationAbs { get { return CenterLocation; } set { CenterLocation = value; } }
        public Coordinate CenterLocation
        {
            get { return centerCoordinate; }
			set
			{
                // An equal assignment returns early, so it neither moves the map nor requests a
                // redraw.
                if (centerCoordinate == value)
                    return;
                SetCenterLocation(value, true, "CenterLocation");
            }
        }


        public void SetModifiedCenterLocation(Coordinate c)
        {
            SetModifiedCenterLocation(c, 1.0);
        }

        /// <summary>
        /// Scale is left alone inside the band from 0.75 × the minZoom scale to 1.33 × the maxZoom
        /// scale and otherwise snaps to the exact zoom-level scale; a maxZoom past the table leaves
        /// the upper bound at 999999999. For example, with ScalesPerZoomLevel[minZoom] = 1000 the
        /// lower bound is 750, so Scale 600 becomes 1000 and the ratio is about 1.667.
        /// </summary>
        public void SetModifiedCenterLocationAndClampZoom(Coordinate c, int minZoom, int maxZoom)
        {
            int ourScale, newScale;
            ourScale = (int)Math.Round(ScalesPerZoomLevel[minZoom] * 0.75);
            newScale = 999999999;
            if (maxZoom < ScalesPerZoomLevel.Length)
                newScale = (int)Math.Round(ScalesPerZoomLevel[maxZoom] * 1.33);
            int scale = Scale;
            if (scale < ourScale)
                scale = ScalesPerZoomLevel[minZoom];
            else if (scale > newScale)
                scale = ScalesPerZoomLevel[maxZoom];
            // Inside the band the ratio is 1.0, so only the center moves.
            double ratio = (double)scale / (double)Scale;
            SetModifiedCenterLocation(c, ratio);

        }

        public void SetModifiedCenterLocationAndZoom(Coordinate c, int newZoom)
        {
            // newZoom must be a valid index into ScalesPerZoomLevel.
            int newScale = ScalesPerZoomLevel[newZoom];
            SetModifiedCenterLocationAndScale(c, newScale);
        }

        /// <summary>
        /// Sets the center location of the map and adjusts the location so that the
        /// content around the current user screen or modifier is fixed.
        /// </summary>
        public void SetModifiedCenterLocationAndScale(Coordinate c, int newScale)
        {
            // For example, newScale 2000 at Scale 1000 gives a ratio of 2.0, which
            // SetModifiedCenterLocation multiplies back onto Scale.
            double ratio = (double)newScale / (double)Scale;
            SetModifiedCenterLocation(c, ratio);
        }

        // Gets the center location of the map which is adjusted with the center modifier if it exists.
        public Coordinate GetModifiedCenterLocation(Coordinate ctr)
        {
            // Without a modifier the screen center is the focal point, so no correction is needed.
            if (CenterModifier == null)
                return ctr;
            Point pt = CenterModifier.GetModifiedScreenCenter();
            Coordinate curCtr = CenterLocation;
            // The first call only clones the projection; later calls refresh the cached copy with
            // the live zoom, center, scale and rotation before projecting.
            if (projectionCache == null)
                projectionCache = Projection.Clone(false);
            else
                projectionCache.PreCompute(ZoomLevel, CenterLocation, Scale, Rotation);
            Coordinate c = projectionCache.ScreenXYToCoord(pt.X, pt.Y);
            // diff is the offset from the coordinate under the modified screen point to the true
            // center. For example, a center latitude of 100 with 80 under that point gives diff
            // 20, so a ctr of 500 returns 520.
            var diff = Coordinate.FromBaseUnits(curCtr.Latitude.BaseUnits - c.Latitude.BaseUnits, curCtr.Longitude.BaseUnits - c.Longitude.BaseUnits);
            return ctr + diff;
        }

        /// <summary>
        /// Sets the center location of the map and adjusts the location so that the
        /// content is stretched/shrunk in proportion to the change in scale.
        /// </summary>
        public void SetModifiedCenterLocation(Coordinate c, double scaleRatio)
        {
            if (CenterModifier == null)
            {
                CenterLocation = c;
            }
            else
            {
                Point focalPoint = CenterModifier.GetModifiedScreenCenter();
                // The current Scale is passed, so the focal offset is measured at the existing
                // zoom; the scale change is applied afterward through SetScale.
                OffsetCenterLocationToFocalPoint(focalPoint, c, scaleRatio, Scale);
            }
            centerChangeTime = Time.Zero;
            // The product is truncated by the int cast; for example, Scale 1000 with ratio 0.75
            // gives 750.
            SetScale((int)(Scale * scaleRatio));
        }

        public void SetFocalLocation(Coordinate c)
        {
            if (CenterModifier == null)
            {
                CenterLocation = c;
            }
            else
            {
                Point focalPoint = CenterModifier.GetModifiedScreenCenter();
                Coordinate curCtr;
                // Unlike SetModifiedCenterLocation, this pins c under the modifier's screen focal
                // point at a ratio of 1.0, so only the center moves.
                Point pt = CenterModifier.GetScreenFocalPoint(out curCtr);
                OffsetCenterLocationToFocalPoint(pt, c, 1.0, Scale);
            }
            centerChangeTime = Time.Zero;
            SetScale((int)(Scale * 1.0));
        }

        public void CropScreenToOwnshipAndPoint(Coordinate loc, bool showQV, object focusItem)
        {
            CropScreenToOwnshipAndPoint(loc, showQV, focusItem, 5);
        }
        /// <summary>
        /// Fits a rectangle spanning the aircraft and loc, with a size ratio of 2 when
        /// MapOrientation is 0 and 3 otherwise, snapping without animation. When showQV is set, the
        /// closure carries loc and focusItem to ApplyLocation, which runs 420 ms later.
        /// </summary>
        public void CropScreenToOwnshipAndPoint(Coordinate loc, bool showQV, object focusItem, int minZoom)
		{
			CenterLocationClosure closure = new CenterLocationClosure();
			closure.location = loc;
			closure.context = focusItem;
            GeoRectangle fullArea = GeoRectangle.FromPoints(new Coordinate[] { AppContext.AircraftStatus.Location, closure.location });
            float quadsConst = AppContext.AppSettings.MapOrientation == 0 ? 2f : 3f;
            Instance.FitAreaToScreen(fullArea, quadsConst, true, minZoom);
			if (showQV)
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(420L), new Action(closure.ApplyLocation));
		}

        public int FitAreaToScreen(GeoRectangle fullArea, double sizeRatio, bool snapIt)
        {
            return FitAreaToScreen(fullArea, sizeRatio, snapIt, 0);
        }
        public int FitAreaToScreen(GeoRectangle fullArea, double sizeRatio, bool snapIt, int minZoom)
        {
            return FitAreaToScreen(fullArea, sizeRatio, snapIt, false, minZoom);
        }
        public int FitAreaToScreen(GeoRectangle fullArea, double sizeRatio, bool snapIt, bool forceAnim, int minZoom)
        {
			// Leaving tracking saves the current Scale as ResumeTrackingScale only when
			// SetNextResumeTrackingScale was already set; the flag is then set for the next fit.
			if (TrackingAirplane)
			{
                if (SetNextResumeTrackingScale)
                    ResumeTrackingScale = Scale;
                SetNextResumeTrackingScale = true;
				TrackingAirplane = false;
			}

			// Before EarliestTimeToZoomPanAnimate, animated requests are turned into snaps.
			if (!snapIt && Time.ApplicationTime < EarliestTimeToZoomPanAnimate)
				snapIt = true;
            double vpad = Globals.AppSettings.IsSplitView ? 70 : 20;
            bool flipAngles = true;
            // A rotation of 270 sets both flags; 90 marks course-down only and 180 marks north-up
            // only.
            bool isCourseDown = Rotation.Degrees == 90 || Rotation.Degrees360 == 270;
            bool isNorthUp = Rotation.Degrees == 180 || Rotation.Degrees360 == 270;
            if (Constants.IsLandscapeMode)
            {
                if (Globals.AppSettings.IsSplitView)
                {
                    // Landscape split view uses its own padding (40, or 60 for non-georeferenced
                    // plates, when course-down; otherwise 170) and offsets along width instead of
                    // height.
                    vpad = isCourseDown ? MapModeType == ModeType.NonGeorefPlates ? 60 : 40 : 170;
                    if (MapModeType == ModeType.NonGeorefPlates && !isCourseDown)
                        sizeRatio *= 0.9;
                    flipAngles = false;
                }
            }
            Coordinate center = fullArea.GetCenter();
            var mapBase = CurrentMap.MapInfo.GeoPoly.GeoMbr;
            Coordinate1 mapSzLat = mapBase.GetHeight(); Coordinate1 mapSzLon = mapBase.GetWidth();
            int w = Constants.Width; int h = Constants.Height;
            // With a non-full-screen EFIS the map gets half the screen, so one screen dimension
            // and the matching map extent are halved.
            if (EFIS.Instance.IsActive && !EFIS.Instance.IsFullScreen)
            {
                if (Constants.IsPortraitMode)
                {
                    h >>= 1;
                    mapSzLat.BaseUnits >>= 1;
                }
                else
                {
                    w >>= 1;
                    mapSzLon.BaseUnits >>= 1;
                }
            }
            Coordinate1 szLat = fullArea.GetHeight();
            // ratLat holds the longitude-extent ratio and ratLon the latitude-extent ratio; the
            // larger one drives scaleMult so both dimensions fit. For example, an area half the
            // map's width and a quarter of its height with sizeRatio 2 gives scaleMult 1.0.
            double ratLat = (double)fullArea.GetWidth().BaseUnits / (double)mapSzLon.BaseUnits;
            double ratLon = (double)szLat.BaseUnits / (double)mapSzLat.BaseUnits;
            double portraitPad = 0;
            int portraitVOffs = 0;
            double scaleMult = sizeRatio * (ratLat > ratLon ? ratLat : ratLon);
            if (Constants.IsLandscapeMode && !isCourseDown)
            {
                if (Globals.AppSettings.IsSplitView)
                {
                    GeoRectangle wholeArea = fullArea;
                    if (wholeArea.GetWidth().BaseUnits > wholeArea.GetHeight().BaseUnits)
                        scaleMult *= 1.3;
                }
            }
            // A change within 1% is treated as no scale change.
            bool doNotScale = scaleMult > 0.99 && scaleMult < 1.01;
            if (doNotScale) { scaleMult = 1f; }
            int targetScale = (int)(Scale * scaleMult);
            // The target scale is raised to at least the minZoom scale; zlRat is the ratio
            // actually applied after that limit.
            int minRel = ScalesPerZoomLevel[minZoom];
            if (targetScale < minRel)
                targetScale = minRel;
            double zlRat = (double)targetScale / (double)Scale;
            if (flipAngles)
            {
                if (isCourseDown)
                {
                    // The center is shifted so the area sits off-center: offset = scaleMult × map
                    // extent ÷ (screen size ÷ vpad). For example, h 800 and vpad 20 give a pad of
                    // 40, so a map latitude extent of 40000 at scaleMult 1 shifts by 1000 base
                    // units; north-up reverses the sign.
                    portraitPad = (double)h / vpad;
                    portraitVOffs = (int)(scaleMult * mapSzLat.BaseUnits / portraitPad);
                    if (isNorthUp) portraitVOffs *= -1;
                    center.Longitude.BaseUnits += portraitVOffs;
                }
                else
                {
                    portraitPad = (double)h / vpad;
                    portraitVOffs = (int)(scaleMult * mapSzLat.BaseUnits / portraitPad);
                    if (isNorthUp) portraitVOffs *= -1;
                    center.Latitude.BaseUnits -= portraitVOffs;
                }
            }
            else
            {
                if (isCourseDown)
                {
                    // The non-flipped branch measures the offset against screen width and the
                    // longitude extent.
                    portraitPad = (double)w / vpad;
                    portraitVOffs = (int)(scaleMult * mapSzLon.BaseUnits / portraitPad);
                    if (isNorthUp) portraitVOffs *= -1;
                    center.Latitude.BaseUnits += portraitVOffs;
                }
                else
                {
                    portraitPad = (double)w / vpad;
                    portraitVOffs = (int)(scaleMult * mapSzLon.BaseUnits / portraitPad);
                    if (isNorthUp) portraitVOffs *= -1;
                    center.Longitude.BaseUnits += portraitVOffs;
                }
            }
            Coordinate mapSize = mapBase.GetSize();
            // The rectangle keeps its center while both extents are multiplied by zlRat.
            mapSize.Latitude.BaseUnits = (int)(mapSize.Latitude.BaseUnits * zlRat);
            mapSize.Longitude.BaseUnits = (int)(mapSize.Longitude.BaseUnits * zlRat);
            mapBase = GeoRectangle.FromCenterAndSize(mapBase.GetCenter(), mapSize);
            // The map's bounding rectangle is rewritten in place scaled by the scale change the
            // fit makes (zlRat, after the minZoom limit), so later fits measure against the new
            // extent.
            CurrentMap.MapInfo.GeoPoly.GeoMbr = mapBase;
            Coordinate focalCtr;
            GetScreenFocalPoint(out focalCtr);
            // At an unchanged scale with the focal point already within 2000 base units on both
            // axes, the fit is treated as done: pending and render-delay flags are cleared and the
            // current Scale is returned without moving.
            if (doNotScale)
            {
                Coordinate c2 = center - focalCtr;
                if (Math.Abs(c2.Latitude.BaseUnits) < 2000 &&
                    Math.Abs(c2.Longitude.BaseUnits) < 2000)
                {
                    AppContext.MapEventRouter.IsZoomToFitPending = false;
                    ClearEarliestTimeForNextRender("Same location");
                    QuickDrawMode = false;
                    ImageManager.EarliestTimeToCombine = Time.Zero;
                    return Scale;
                }
            }
            if (focalCtr != center || Scale != targetScale)
            {
                // Snapping applies the center and ratio immediately, clears the quick-draw and
                // render-delay flags, and schedules NotifyMapChanged one second later; otherwise
                // ZPAnimator moves to the center and target scale over time.
                if (snapIt)
                {
                    DisableNextFastZoom = true;
                    SetModifiedCenterLocation(center, zlRat);
                    QuickDrawMode = false;
                    AppContext.MapEventRouter.IsZoomToFitPending = false;
                    ImageManager.EarliestTimeToCombine = Time.Zero;
                    ClearEarliestTimeForNextRender("Snap to rc");
                    SetMapChanged("Quickview2Landscape");
                    Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1000L), new Action(NotifyMapChanged));
                }
                else
                {
                    ZPAnimator.Start(center, targetScale, true, forceAnim, 1f);
                }
            }
            // The clamped target scale is returned even when neither branch moved the map.
            return targetScale;
        }

        // This method takes the screen focal point, calculates its effect on the current center location, and applies the results.
        public void OffsetCenterLocationToFocalPoint(Point focalPoint, Coordinate ctr, double scaleRatio, int newScale)
        {
            Coordinate c2 = default(Coordinate), center = CenterLocation;
            if (projectionCache == null)
                projectionCache = Projection.Clone(false);
            else
                projectionCache.PreCompute(ZoomLevel, CenterLocation, newScale, Rotation);
            Coordinate c = projectionCache.ScreenXYToCoord(focalPoint.X, focalPoint.Y);
            c2 = Coordinate.FromBaseUnits(center.Latitude.BaseUnits - c.Latitude.BaseUnits, center.Longitude.BaseUnits - c.Longitude.BaseUnits);
            center = ctr + c2;
            if (newScale != Scale)
                SetScale(newScale);
            TrackingAirplane = false;
            CenterLocation = center;
        }
	}
}
