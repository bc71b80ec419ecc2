/*
 * Keeps a list of map markers, each drawn as its own image overlay that shows distance, bearing,
 * elevation and coordinates from the current GPS fix to the marker. AddMarkerInternal creates
 * markers and first replaces any marker with the same name or location. Render then redraws them
 * on each map pass through UpdateMarker, which also reports expired markers for removal. One
 * looked-up name marks the temporary marker: it uses the frontmost overlay manager, its Marker
 * object is reused, and removing it resumes the map's tracking mode. ConfigureImages loads the
 * base panel image and the layout rectangles, and the add and update paths call it whenever no
 * image is loaded yet.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.Drawing;

#endregion

namespace lorriRo.MapLayers
{
    public class MarkerLayer : Map.VectorLayer
    {
        #region Variables

        public const string TempMarkerName = "tempmarker";

    /// <summary>
    /// Set by each constructor call, so the most recently constructed layer is the one returned by
    /// Instance.
    /// </summary>
    private static MarkerLayer instance;
        /// <summary>
        /// List order matters: GetClickedMarker scans from the end, so a later-added marker wins a
        /// hit over an earlier one at the same point.
        /// </summary>
        public List<Marker> Markers = new List<Marker>();
        
        
    /// <summary>
    /// Base panel image. It is copied into each marker's own bitmap before text is drawn, and null
    /// means ConfigureImages has not run yet.
    /// </summary>
    private AlphaBitmap markerImage;
        
        /// <summary>
        /// Initial layout values hold only until the first ConfigureImages call, which replaces all
        /// three with density-specific ones.
        /// </summary>
        private Rectangle backgroundRect = new Rectangle(5, 15, 130, 132);
        
        private Rectangle buttonRect = new Rectangle(116, 0, 96, 86);
        
        /// <summary>
        /// Subtracted from a marker's screen point to place its overlay, so this point of the panel
        /// sits on the marker location.
        /// </summary>
        private Point anchorOffset = new Point(75, 116);
        
        private ImageLayerManager imageLayerManager;
        
        private ImageLayerManager frontmostImageLayerManager;
        
        private bool renderedNightMode;
        
        private bool isHighDensity;
        
        /// <summary>
        /// Kept after the temp marker is removed, so a later temp marker reuses the same object,
        /// bitmap and overlay. ResetMarkers clears it so the panel is rebuilt at the new image
        /// size.
        /// </summary>
        private Marker tempMarker;
        
        private Map activeMap;
        
        /// <summary>
        /// Lets DontRender skip hiding the overlays again when they are already hidden.
        /// </summary>
        private bool markersShown;
        
        private static ThemeBrush notFoundBrush = ThemeBrush.GetOrCreateFromColor(Color.FromArgb(191, 191, 191));
        
        private static iColor textColor = new iColor(iColors.Black, iColors.Gray_Lighter);
        
        internal static BitmapFont labelFont;
        
        internal static BitmapFont coordinateFont;
        
        #endregion

        #region Constructor

        public MarkerLayer(
            ImageLayerManager imageLayerManager,
            ImageLayerManager frontmostImageLayerManager)
            : base(Map.VectorLayer.Type.Markers)
        {
        Instance = this;
            
            this.imageLayerManager = imageLayerManager;
            this.frontmostImageLayerManager = frontmostImageLayerManager;
        }
        #endregion Constructor
        
        #region Configure

        /// <summary>
        /// Loads the marker image and layout for the current display settings,
        /// and rebuilds the markers when the display density has changed.
        /// </summary>
        private void ConfigureImages()
        {
            bool hadImage = markerImage != null;
            bool wasHighDensity = isHighDensity;

            // The old value is saved first so a density flip can be detected below.
            isHighDensity = FontScaling.isHighDensity;
            
            // The file name is assembled from string-table pieces: an extra piece is added in
            // night mode, and the suffix piece depends on density.
            String splitSuffix = isHighDensity ? StringTable.Lookup(48821) : StringTable.Lookup(3404);
            String marker = StringTable.Lookup(253434) + (AppState.IsNightMode ? StringTable.Lookup(172039) : "") +
                StringTable.Lookup(54255) + splitSuffix + StringTable.Lookup(45478);
            markerImage = AlphaBitmap.CreateWithMask(Constants.ImagesDir + marker);

            if (isHighDensity)
            {
                backgroundRect = new Rectangle(5, 9, 117, 104);
                buttonRect = new Rectangle(112, 0, 100, 90);
                anchorOffset = new Point(122, 144);
            }
            else
            {
                backgroundRect = new Rectangle(3, 6, 99, 86);
                buttonRect = new Rectangle(96, 0, 75, 80);
                anchorOffset = new Point(107, 114);
            }

            labelFont = isHighDensity ? FontScaling.Font16Bold : FontScaling.Font13Bold;
            coordinateFont = isHighDensity ? FontScaling.Font14Bold : FontScaling.Font11Bold;

            // Panels are only rebuilt when a density flip happens after an image was already
            // loaded. Existing marker bitmaps were sized from the old image, and the first load
            // has nothing to rebuild.
            if (isHighDensity != wasHighDensity && hadImage)
                ResetMarkers();
        }

        /// <summary>
        /// Resets all overlays associated with this MarkerLayer.
        /// </summary>
        private void ResetMarkers()
        {
            // Works on a copy because RemoveMarker changes Markers while the loop runs. The copy
            // still holds each marker's name, caption, location and expiry for the re-add.
            List<Marker> si = new List<Marker>(Markers);

            foreach (Marker m in si)
                RemoveMarker(m);

            // Cleared so AddMarkerInternal makes a new temp Marker with a bitmap the size of the
            // new image instead of reusing the old one.
            tempMarker = null;

            foreach (Marker m in si)
                AddMarkerInternal(m.UniqueName, m.Caption, m.Location, m.Waypoint, m.IsOnRouteLine, m.ExpireTime);
        }
        #endregion Configure
        
        #region Static members

        public static MarkerLayer Instance
        {
            get
            {
                return instance;
            }
            private set
            {
                instance = value;
            }
        }
        #endregion
        
		public int MarkerCount
		{
			get
			{
				return Markers.Count;
			}
		}

		public void RemoveAllMarkers()
		{
			// Removes from the end through RemoveMarker(Marker), so removing the temp marker also
			// resumes tracking mode. The loop ends when the list is empty.
			while (Markers.Count > 0)
				RemoveMarker(Markers[Markers.Count - 1]);
		}

		public Marker FindNearestMarker(Coordinate coord, PixelCount pixelRadius, out PixelCount pixelsAway)
		{
            Distance aDistancePerPixelX = AppState.Map.ApproxDistancePerPixelX(coord);
            // Converts the pixel radius to ground distance using the horizontal scale at coord. A
            // marker must be strictly closer than this to be returned.
            Distance distance = aDistancePerPixelX * pixelRadius.Value;
            GeoRectangle extendedGeoMbr = AppState.Map.CurrentMap.MapInfo.ExtendedGeoMbr;
            Marker marker = null;
            Distance d = distance;					// If distance to marker is < d, that marker is nearest found so far
            pixelsAway = PixelCount.MaxValue;
            foreach (Marker current in Markers)
            {
                // Markers outside the extended bounds of the current map are ignored even when
                // they fall within the radius.
                if (extendedGeoMbr.ContainsCoord(current.Location))
                {
                    Distance markerDistance = coord.FindDistance(current.Location);
                    if (markerDistance < d)
                    {
                        d = markerDistance;
                        marker = current;
                    }
                }
            }
            if (marker != null)
            {
                // Rounds to the nearest pixel by adding half a pixel's distance before the integer
                // division. For example, 250 ft at 100 ft per pixel gives (250 + 50) / 100 = 3.
                pixelsAway = new PixelCount((d.Feet + (aDistancePerPixelX.Feet >> 1)) / aDistancePerPixelX.Feet);
            }
            return marker;
        }

		public Marker GetClickedMarker(
			int		x,
			int		y,
			ref bool	buttonArea)
		{
			// Hit height is the panel background plus 14. With the low-density layout that is 86 +
			// 14 = 100 pixels.
			int	visibleRowThing =
				backgroundRect.Height + 14;

			// Scans newest first and returns the first visible marker whose area holds the point.
			for (int i = Markers.Count - 1;		i >= 0;			i--)
			{
				Marker m = Markers[i];

				if ((m.ImageLayer == null) ||
					!(m.ImageLayer.Visible))
					continue;
	
				Rectangle	rect =
					new Rectangle(
						m.ImageLayer.X, m.ImageLayer.Y,
						m.Image.Width, visibleRowThing);

				if (!rect.Contains(x, y))
					continue;
				
				// The button rectangle is relative to the overlay's top-left corner. buttonArea is
				// only written when a marker is hit.
				Rectangle	buttonAreaRect =
					new Rectangle(
						rect.X + buttonRect.X, rect.Y + buttonRect.Y,
						buttonRect.Width,      buttonRect.Height);

				buttonArea = buttonAreaRect.Contains(x, y);

				return m;
			}
			return null;
		}

		public void AddTempMarker(Coordinate location, Waypoint waypoint)
		{
			// The temp marker expires five seconds after being added. Render then drops it once
			// UpdateMarker reports it expired.
			AddMarkerInternal(StringTable.Lookup(47566), "", location, waypoint, false, Time.Now.AddSeconds(5));
		}

		public void AddTempMarker(Coordinate location, Waypoint waypoint, bool isOnRouteLine)
		{
			AddMarkerInternal(StringTable.Lookup(47566), "", location, waypoint, isOnRouteLine, Time.Now.AddSeconds(5));
		}

        public void AddMarker(String uniqueName, String caption, Coordinate location, DateTime expireTime)
        {
            AddMarkerInternal(uniqueName, caption, location, null, false, expireTime);
        }

        private void AddMarkerInternal(
            string uniqueName,
            string caption,
            Coordinate location,
            Waypoint waypoint,
            bool isOnRouteLine,
            DateTime expireTime)
        {
            Log.Info(StringTable.Lookup(253382),
                uniqueName, location, waypoint, expireTime);

            if (markerImage == null)
                ConfigureImages();

            try
            {
                // Removing by name and by location first means at most one marker has a given
                // name, and the new marker replaces any marker at the same coordinate.
                RemoveMarker(uniqueName);

                RemoveMarker(location);

				bool	isTempMarker =
					uniqueName == StringTable.Lookup(47566);

                ImageLayerManager ilm = isTempMarker ? frontmostImageLayerManager : imageLayerManager;

                // A reused temp marker keeps its existing bitmap and overlay, and only its data is
                // reconfigured.
                Marker m = isTempMarker && tempMarker != null ? tempMarker : new Marker(uniqueName);

                if (m != tempMarker)
                {
                    m.Image = new AlphaBitmap(StringTable.Lookup(252986), markerImage.Width, markerImage.Height);
                    m.ImageLayer = ilm.CreateOverlay(StringTable.Lookup(252978) + uniqueName, m.Image, 256, 0, 0);
                    // Starts hidden. UpdateMarker then sets visibility from the computed screen
                    // position.
                    m.ImageLayer.Visible = false;

                    if (isTempMarker)
                        tempMarker = m;
                }

                m.Configure(caption, location, waypoint, isOnRouteLine, expireTime);
                // Added to the list before UpdateMarker, with updatePosition true so the panel is
                // drawn from the base image at once. If activeMap is still null, no position is
                // set yet.
                Markers.Add(m);
                UpdateMarker(m, true);
                ilm.AddOverlay(m.ImageLayer);
            }
            catch (Exception)
            { }
        }

        public Marker TempMarker
        {
            get
            {
                return tempMarker;
            }
        }

        public override void DontRender(Map map)
        {
            // Hides the overlays only when they are currently shown. Render shows them again on
            // the next pass.
            if (markersShown)
              SetMarkersVisible(false);
        }

        private void SetMarkersVisible(bool show)
        {
            if (Markers != null)
              if (Markers.Count > 0)
                foreach (Marker m in Markers)
                    if (m.ImageLayer != null)
                        m.ImageLayer.Visible = show;

            markersShown = show;
        }
        
        public override void Render(Map map)
        {
			if (Markers.Count == 0)
				return;

            // Comparing against the stored density and night mode detects a change since the last
            // configure or render. That forces a full panel redraw through updatePosition.
            bool densityChanged = FontScaling.isHighDensity != isHighDensity;
            bool nightModeChanged = renderedNightMode != AppState.IsNightMode;
            bool updatePosition = densityChanged | nightModeChanged;

            // Reconfigures when the density setting or the night-mode state changes, and in
            // that case redraws every panel from the base image.
            if (markerImage == null ||
                densityChanged ||
                nightModeChanged)
                ConfigureImages();

            // Recorded after configuring so the next Render can detect a change in the
            // night-mode state.
            renderedNightMode = AppState.IsNightMode;
            activeMap = map;
						
			List<Marker>	deads =
				new List<Marker>();

            // Visibility set here is then replaced per marker by UpdateMarker's on-screen test.
            SetMarkersVisible(true);

			foreach (Marker m in Markers)
			{
				if (!UpdateMarker(m, updatePosition))
					deads.Add(m);

				// An aborted render returns before the removal loop. Markers found expired so far
				// stay in the list until a later Render.
				if (map.AbortRendering)
					return;
			}

			// Removal happens after the loop because RemoveMarker changes Markers, which cannot
			// change during the foreach.
			foreach (Marker m in deads)
				RemoveMarker(m);
		}

        private bool UpdateMarker(Marker m, bool updatePosition)
        {
            Map currentMap = activeMap;
            // Returns false here before any render has set activeMap, and Render treats that
            // marker as dead.
            if (currentMap == null)
                return false;

            Point currP = Map.Drawing.CoordToScreenPoint_Precise(m.Location, activeMap.Projection);

            if (markerImage == null)
                ConfigureImages();

            Point p = currP;
            // Example with the low-density anchor (107, 114): a marker at screen (300, 200) gets
            // its overlay at (193, 86).
            p.X -= anchorOffset.X;
            m.ImageLayer.X = p.X;
            p.Y -= (anchorOffset.Y);
            m.ImageLayer.Y = p.Y;

            int maxWidth = Constants.Width + 131;
            int maxHeight = Constants.Height + 70;

            // Counts as on screen within a margin of 131 pixels horizontally and 70 vertically
            // beyond each edge, so partly visible panels still draw.
            m.ImageLayer.Visible = p.X > -131 && p.X < maxWidth &&
                p.Y > -70 && p.Y < maxHeight;

            Bitmap bmp = m.Image.Bitmap;

            const int shadow = 4;       // 4 works for both sizes

            using (Graphics gfx = Graphics.FromImage(m.Image.Bitmap))
            {
                // With no valid GPS fix the panel shows a notice and the marker is kept until a
                // fix is available.
                if (!currentMap.MapInfo.GpsLocation.IsValid)
                {
                    gfx.FillRectangle((SolidBrush)ColorPalette.White, backgroundRect);
                    BitmapFont.FontRenderer.DrawText(StringTable.Lookup(252934), labelFont, bmp, iColors.Black, shadow, 3, 1f);
                    // Returns before the expiry check, so no marker expires while the fix is
                    // invalid.
                    return true;
                }

                if (m.ImageLayer.Visible &&
                    m.RecalcDDToMarker(currentMap.MapInfo.GpsLocation, updatePosition))
                {
                    // The base image is copied over the panel only on a layout or theme change or
                    // on the first draw. Other passes just repaint the background rectangle and
                    // the text.
                    if (updatePosition ||
                        !m.HasBeenForceRendered)
                    {
                        m.Image.CopyFrom(markerImage, 0, 0, markerImage.Width, markerImage.Height);
                        m.HasBeenForceRendered = true;
                    }

                    ThemeBrush background = AppState.IsNightMode ? ColorPalette.Black : ColorPalette.White;
                    gfx.FillRectangle((SolidBrush)background, backgroundRect);

                    Altitude elevAlt = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, m.Location);

                    String major = null;
                    String label = null;
                    Distance distance = m.DDToMarker.Distance;
                    distance.GetText(out major, out label);

                    String s = "";
                    int textTop = isHighDensity ? 10 : 7;
                    String newLine = Environment.NewLine;

                    // Text lines are: distance with its unit, then direction with a magnetic or
                    // true suffix piece, then elevation at the marker location.
                    s = s + major + StringTable.Lookup(47022) + label;
                    s = s + newLine + Utilities.Geo.NiceDirection(m.DDToMarker.Bearing, currentMap.MapInfo.GpsLocation, DistanceBearing.MagneticBearings);
                    s += DistanceBearing.MagneticBearings ? StringTable.Lookup(92818) : StringTable.Lookup(92812);
                    s = s + newLine + elevAlt.DisplayString(20);

                    BitmapFont.FontRenderer.DrawText(s, labelFont, bmp, (Color)textColor, shadow, textTop, 1f);
                    Size textArea = labelFont.MeasureLine(s);

                    int yincr = isHighDensity ? 3 : 1;
                    // Coordinates go below the measured text block, with a density-dependent gap
                    // of 3 or 1 pixels.
                    BitmapFont.FontRenderer.DrawText(m.Location.ToMinutesStringNoSpaces(0), coordinateFont, bmp, (Color)textColor, shadow,
                        textTop + textArea.Height + yincr, 1f);
                }

                // An expired marker still gets this pass's drawing. Returning false tells Render
                // to remove it.
                if (Time.Now > m.ExpireTime)
                    return false;
            }

            return true;
        }

		public void RemoveMarkerAt(int index)
		{
			// Out-of-range indexes are ignored.
			if ((index < 0) ||
				(index >= Markers.Count))
				return;

			Marker m = Markers[index];

			// Unlike RemoveMarker(Marker), this path does not call OnResumeTrackingMode when the
			// temp marker is removed.
			Markers.RemoveAt(index);

			if ((m == null) ||
				(m.ImageLayer == null))
				return;

			(m.UniqueName == StringTable.Lookup(47566) ? frontmostImageLayerManager : imageLayerManager).RemoveOverlay(m.ImageLayer);
		}
        
        public void RemoveMarker(Marker m)
        {
            // The overlay is removed even if m was not in the list. The temp-marker check picks
            // the manager the overlay was added to.
            Markers.Remove(m);
            if (m.ImageLayer != null)
            {
                bool isTempMarker = m.UniqueName == StringTable.Lookup(47566);
                (isTempMarker ? frontmostImageLayerManager : imageLayerManager).RemoveOverlay(m.ImageLayer);

                if (isTempMarker && AppState.Map != null)
                  AppState.Map.OnResumeTrackingMode();
            }                
		}

        /// <summary>
        /// True when any listed marker has the temp name, whether or not its overlay is visible.
        /// </summary>
        public bool IsTempMarkerShowing()
        {
            {
                foreach (Marker m in Markers)
                {
                    bool	isTemp =
                        m.UniqueName == StringTable.Lookup(47566);

                    if (isTemp)
                        return true;
                }
            }
            return false;
        }

        public void RemoveTempMarker()
        {
            RemoveMarker(StringTable.Lookup(47566));
        }

        public void RemoveMarker(String uniqueName)
        {
            // Walks backwards so RemoveMarkerAt's shifting of later items does not skip a match.
            for (int i = Markers.Count - 1; i >= 0; i--)
            {
                bool	sameName =
                    Markers[i].UniqueName == uniqueName;

                if (sameName)
                    RemoveMarkerAt(i);
            }
        }

        public Marker GetTempMarker()
        {
			foreach (Marker m in Markers)
                if (m.UniqueName == StringTable.Lookup(47566))
                    return m;

            return null;
        }

        /// <summary>
        /// Removes every marker whose location IsEqualTo the given one. AddMarkerInternal uses this
        /// so two markers never share a coordinate.
        /// </summary>
        public void RemoveMarker(Coordinate location)
        {
			for (int i = Markers.Count - 1;		i >= 0;			i--)
			{
				bool	sameLocation =
					Markers[i].Location.IsEqualTo(location);

                if (sameLocation)
                    RemoveMarkerAt(i);
            }
        }
    }
}
