/*
 * Draws the aircraft and its range graphics on the map each frame. Render turns the GPS position
 * into a screen point. DrawAirplane then rotates the icon and its mask into reusable bitmaps and
 * places them as an image overlay. After that, the compass rose, the dynamic distance ring that
 * follows the screen focal point, and the fixed distance rings are drawn onto the map's base
 * image. Render sets AirplaneScreenLocation and TrueNorthAngleR first, and every later drawing
 * step reads them, so the steps must run after it in the same pass. Icon and IconMask are static
 * and shared by every instance, while the rotated copies, the overlay handle and the cached ring
 * points belong to each instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using static lorriRo.Charts;
using lorriRo.Data;
using static lorriRo.NavDB;
using static lorriRo.Utilities;

namespace lorriRo.MapLayers
{
	// represent the airplane moving over the map
	public class AirplaneLayer : Map.VectorLayer
	{
		/// <summary>
		/// Bearing read from FlightData; when it has a value, DrawCompassRose marks it with a dot
		/// on the rose edge.
		/// </summary>
		Angle? CourseUpRotation
		{
			get { return FlightData.Instance.CurrentBearing; }
		}

#pragma warning disable  0414 // Value assigned is never used
		private const bool   NEW_MAP_MOVE_METHOD = false;
#pragma warning restore  0414

		/// <summary>
		/// While the map is panning, the dynamic ring is skipped whenever the map scale is below
		/// this value.
		/// </summary>
		public static int    QuickRingScaleThreshold = 2700000;
		/// <summary>
		/// The dynamic ring is not drawn while the application time is earlier than this.
		/// </summary>
		public static Time   EarliestTimeToDrawDynamicDistRing;
		/// <summary>
		/// Overlay alpha for the icon when the map is not panning and the airplane-only setting is
		/// off.
		/// </summary>
		public static int    MaxAlphaFactor = 256;
		internal static ThemedPen BreadCrumbPen = new ThemedPen(iColors.Map.DynamicDistanceRing, 3f);
		/// <summary>
		/// Last ETE value returned by GetDynamicRingEteHours. It is kept across calls and shared by
		/// all instances, and its large start value makes the first change exceed any threshold.
		/// </summary>
		static double        s_LastEteHours = 999999;

		const uint DeviceTrailColor  = 0xFFFF00FF;
		const uint FlytTrailColor    = 0xFF7F007F;

		/// <summary>
		/// Map rotation minus the true north offset, set on each Render. Adding it to a true
		/// bearing gives the on-screen angle used by the rose, the labels and the course line.
		/// </summary>
		public Angle TrueNorthAngleR;
		public bool  ShowDynamicDistanceRings;
		public bool  ShowTimeOnDynamicDistanceRing;
		public bool  ShowFixedDistanceRings;
		public bool  ShowCourseLine;
		public bool  ShowCompassRose;
		public bool  ShowBreadCrumbsToNrst;

		/// Location of the airplane icon center on the screen
		public Point AirplaneScreenLocation;

		string          m_IconFolder;
		string          m_IconBaseFilename;
		public static AlphaBitmap Icon;
		public static Bitmap IconMask;
		ImageLayerManager.ImageLayer m_ImageLayer;
		Bitmap          m_Bitmap;
		Bitmap          m_Mask;
		/// <summary>
		/// Heading, in 3-degree steps, at the last icon rotation. DrawAirplane rotates again only
		/// when the current step differs.
		/// </summary>
		Angle           m_MaskAngle;
		/// <summary>
		/// Maps a zoom level (ZoomLevelEquiv) to ring values; DrawFixedDistanceRings reads each
		/// value in the current distance display unit.
		/// </summary>
		Dictionary<int, int[]> m_FixedRingDistances;
		ThemedPen       m_FixedRingPenA;
		ThemedPen       m_FixedRingPenB;
		ThemedPen       m_FixedRingPenC;
		ThemedPen       m_BearingDotPen;
		ThemedPen       m_NorthArrowPen;
		ThemedPen       m_DynamicDrawLinePenE;
		ThemedPen       m_RoseOutlinePen;
		ThemedPen       m_RosePen;
		ThemedPen       m_DynamicRingPen;
		ThemedPen       m_DynamicDrawLinePenI;
		iColor          m_ArrowTextColor;
		ThemeBrush      m_LabelBrush;
		ThemedPen       m_FlagOutlinePen;
		ThemeBrush      m_DotBrush;
		string[]        m_RoseLabels;
		iColor          m_RoseTextColor;
		iColor          m_RoseTextColorVfr;
		iColor          m_RoseNorthColor;
		/// <summary>
		/// Set by InvalidateIcon so the next DrawAirplane rotates the icon even when the heading
		/// step is unchanged.
		/// </summary>
		bool            m_IconDirty;
		/// <summary>
		/// Last accepted icon position; Render compares against it to ignore one-pixel movement.
		/// </summary>
		Point           m_LastScreenLocation;
		BitmapFont      m_FontSmall;
		BitmapFont      m_Font;
		/// <summary>
		/// Cached screen points for up to three fixed rings, reused while the zoom and the
		/// aircraft's screen position stay the same.
		/// </summary>
		Point[][]       m_FixedRingPoints;
		int             m_FixedRingZoom;
		Point           m_FixedRingCenter;
		/// <summary>
		/// Distance the rose label showed last time. It is passed back to DrawRingDistanceLabel so
		/// that small changes keep the previous value.
		/// </summary>
		Distance        m_RoseLabelDistance;
		/// <summary>
		/// Set when the working bitmaps are reallocated; DrawAirplane then drops the old overlay
		/// and builds a new one on the new bitmaps.
		/// </summary>
		bool            m_RecreateOverlay;
		const int       MIN_ALPHA_FACTOR = 64;
		/// <summary>
		/// Speed used for the course line length. It is updated only on a large enough change, so
		/// the line length does not jump with small speed swings.
		/// </summary>
		int             m_CourseLineKnots;

		/// <summary>
		/// The airplane layer: icon from iconFolder/iconBaseFilename (see SetupIcon), fixed rings
		/// at the distances fixedRingDistances gives for each zoom level.
		/// </summary>
		public AirplaneLayer(string iconFolder, string iconBaseFilename, Dictionary<int, int[]> fixedRingDistances) : base(Map.VectorLayer.Type.AirplaneLayer)
		{
			m_FixedRingDistances = fixedRingDistances;
			m_FixedRingPenA = new ThemedPen(iColors.Map.DistanceRingFill, 2f);
			m_FixedRingPenB = new ThemedPen(iColors.Map.DistanceRingOutline, 4f);
			m_FixedRingPenC = new ThemedPen(iColors.Map.DistanceRingFill, 2f);
			m_BearingDotPen = new ThemedPen(iColors.Map.DistanceRingOutline, 2f);
			m_NorthArrowPen = new ThemedPen(iColors.Map.CompassRoseOutline, 2f);
			m_DynamicDrawLinePenE = new ThemedPen(iColors.Map.CompassRoseInner, 2f);
			m_RoseOutlinePen = new ThemedPen(iColors.Map.CompassRoseInner, 5f);
			m_RosePen = new ThemedPen(iColors.Map.CompassRoseOutline, 3f);
			// The dynamic ring label uses the same static pen as the ring itself.
			m_DynamicRingPen = BreadCrumbPen;
			m_DynamicDrawLinePenI = new ThemedPen(iColors.Map.DynamicDistanceRing, 2f);
			m_FlagOutlinePen = new ThemedPen(iColors.Map.DistanceRingOutline);
			m_LabelBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Dark));
			m_ArrowTextColor = new iColor(iColors.Black, iColors.White);
			m_DotBrush = ThemeBrush.GetOrCreateFromIColor(iColors.Map.CompassBall);
			m_RoseTextColor = iColors.Map.CompassRoseOutline;
			m_RoseTextColorVfr = (iColor)iColors.White;
			m_RoseNorthColor = (iColor)iColors.Red;
			// One label per 30 degrees, clockwise from north.
			m_RoseLabels = new string[] { "N", "3", "6", "E", "12", "15", "S", "21", "24", "W", "30", "33" };
			// Loads the icon last, so the working bitmaps exist before the first Render.
			SetupIcon(iconFolder, iconBaseFilename);
		}

		/// <summary>
		/// Forces DrawAirplane to rotate the icon again on its next call.
		/// </summary>
		void InvalidateIcon()
		{
			m_IconDirty = true;
		}

		public override void DontRender(Map map)
		{
			// Only the overlay needs hiding; everything else is drawn into the base image during
			// Render.
			if (m_ImageLayer != null)
				m_ImageLayer.Visible = false;
		}

		public void SetupIcon(string iconFolder, string iconBaseFilename)
		{
			m_IconFolder = iconFolder;
			m_IconBaseFilename = iconBaseFilename;
			// The check below treats a null Bitmap as a failed load.
			Icon = new AlphaBitmap("IconBitmap" + iconBaseFilename, LoadWithAlphaPixelFormatPremul(Path.Combine(iconFolder, iconBaseFilename + ".png")));
			if (Icon.Bitmap == null)
			{
				// Falls back to a base name from the string table. The mask below is then loaded
				// under that same name, so the icon and its mask stay a matching pair.
				iconBaseFilename = StringTable.Lookup(102550);
				Icon = new AlphaBitmap("IconBitmap" + iconBaseFilename, LoadWithAlphaPixelFormatPremul(Path.Combine(iconFolder, iconBaseFilename + ".png")));
				if (Icon.Bitmap == null)
					throw new Exception(StringTable.Lookup(249907));
			}
			Icon.UsesNightModeBitmap = true;
			// RotateIcon locks the mask with the icon's rectangle, so the mask file must be at
			// least as large as the icon.
			IconMask = LoadWithAlphaPixelFormatPremul(Path.Combine(iconFolder, iconBaseFilename + "-Mask.bmp"));
			// The working bitmaps are reused when the new icon has the same size. Otherwise both
			// are replaced, and the overlay built on them has to be rebuilt.
			if (m_Bitmap == null || m_Bitmap.Size != Icon.Bitmap.Size)
			{
				if (m_Bitmap != null)
					{ m_Bitmap.Dispose(); m_Mask.Dispose(); }
				m_Bitmap = new Bitmap(Icon.Width, Icon.Height, Bitmaps.PixelFormat);
				m_Mask = new Bitmap(IconMask.Width, IconMask.Height, Bitmaps.PixelFormat);
				m_RecreateOverlay = true;
			}
			// A value outside 0..360 never equals a computed 3-degree step, so the next
			// DrawAirplane always rotates the new icon.
			m_MaskAngle = Angle.FromDegrees(-1000);
		} // SetupIcon()

		/// <summary>
		/// Returns the file's bitmap in Bitmaps.PixelFormat. It is returned as loaded when already
		/// in that format, null when the load failed or the format is Undefined, and otherwise as a
		/// new bitmap of that format with the image drawn into it.
		/// </summary>
		Bitmap LoadWithAlphaPixelFormatPremul(string fileName)
		{
			Bitmap loaded = Bitmaps.LoadFromFile(fileName);
			if (loaded == null || loaded.PixelFormat == Bitmaps.PixelFormat)
				return loaded;
			if (loaded.PixelFormat == PixelFormat.Undefined)
				return null;
			// Drawing through a Graphics object lets GDI+ convert the pixels to the target format.
			Bitmap converted = Bitmaps.Create(fileName, loaded.Width, loaded.Height, Bitmaps.PixelFormat);
			using (Graphics graphics = Graphics.FromImage(converted))
			{
				graphics.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);
				graphics.Flush();
			}
			return converted;
		} // LoadWithAlphaPixelFormatPremul()

		public override void Render(Map map)
		{
			// In non-georeferenced plates mode, the layer hides its overlay and draws nothing
			// unless the active plate carries georeference info.
			if (AviationMap.Instance.IsNonGeorefPlatesMode)
			{
				Charts.GeorefPlateLayer plateLayer = Charts.Controller.ActiveLayer;
				if (plateLayer == null || plateLayer.CurrentChart == null || !plateLayer.CurrentChart.HasGeorefInfo)
				{
					if (m_ImageLayer != null)
						m_ImageLayer.Visible = false;
					return;
				}
			}

			int x, y;
			map.Projection.CoordToScreenXY_Precise(map.MapInfo.GpsLocation, out x, out y);
			Point screenLocation = new Point(x, y);
			// ignore one pixel jitter of the icon position
			if (Math.Abs(m_LastScreenLocation.X - x) > 1 || Math.Abs(m_LastScreenLocation.Y - y) > 1)
			{
				// Example: with the last position at (100,100), a new (101,99) keeps (100,100),
				// while a new (102,100) moves the icon.
				AirplaneScreenLocation = screenLocation;
				m_LastScreenLocation = AirplaneScreenLocation;
			}
			else
				AirplaneScreenLocation = m_LastScreenLocation;

			// Computed before the validity check, so it stays current even on frames that draw
			// nothing.
			TrueNorthAngleR = map.Projection.Rotation - map.MapInfo.TrueNorthOffset;
			if (!map.MapInfo.GpsLocation.IsValid)
			{
				if (m_ImageLayer != null)
					m_ImageLayer.Visible = false;
				return;
			}

			// Fonts are fetched on every render, so a change of layout or font scale takes effect
			// at once.
			m_FontSmall = FontScaling.ScaleFont(Constants.IsCompactLayout ? FontScaling.Font11Bold : FontScaling.Font12Bold);
			m_Font = FontScaling.ScaleFont(Constants.IsCompactLayout ? FontScaling.Font12Bold : FontScaling.Font13Bold);
			// The airplane overlay is placed first; with ShowAirplaneOnly nothing else is drawn.
			DrawAirplane(map);
			if (AppServices.AppSettings.ShowAirplaneOnly)
				return;
			// The rose runs before the rings, so rings drawn later on the base image lie over it.
			// This call also updates m_RoseLabelDistance.
			DrawCompassRose(map);
			DrawDynamicDistanceRing(map);
			DrawFixedDistanceRings(map);
		} // Render()

		void DrawDynamicDistanceRing(Map map)
		{
			if (Time.ApplicationTime < EarliestTimeToDrawDynamicDistRing)
				return;
			// While panning, the ring needs a scale of at least QuickRingScaleThreshold. When not
			// panning, it also needs ShowDynamicDistanceRings. Zoom levels of 10 or less never
			// show it.
			if (map.isPanningMap && map.MapInfo.Scale < QuickRingScaleThreshold)
				return;
			if ((!map.isPanningMap && !ShowDynamicDistanceRings) || map.MapInfo.ZoomLevel <= 10)
				return;

			Point center = AirplaneScreenLocation;
			Coordinate centerCoord = map.MapInfo.GpsLocation;
			Coordinate focalCoord;
			Point focalPoint = AviationMap.Instance.GetScreenFocalPoint(out focalCoord);
			bool showLabel = false;
			// Radius is the screen distance from the airplane to the focal point, while distance
			// is the ground distance between the matching coordinates.
			PixelCount radius = new PixelCount(MathUtil.DistanceBetweenPoints((double)center.X, (double)center.Y, (double)focalPoint.X, (double)focalPoint.Y));
			Distance distance = centerCoord.FindDistance(focalCoord);

			// Without the rose, or while panning, the ring is at least 150 px and labeled. With
			// the rose shown, rings of 250 px or less are dropped, since they would lie near the
			// rose's 150 or 200 px radius.
			if (!ShowCompassRose || map.isPanningMap)
			{
				radius = new PixelCount(Math.Max(150, radius.Value));
				showLabel = true;
			}
			else if (radius.Value > 250)
				showLabel = true;
			else
				radius = PixelCount.Zero;

			if (radius.Value <= 0)
				return;
			// Over 5000 px, or beyond 100 nm at 250 px or more, the ring is traced point by point
			// at constant ground distance. Otherwise it is a plain screen circle.
			if (radius.Value > 5000 || (distance > Distance.FromNauticalMiles(100) && radius.Value >= 250))
				DrawDynamicRingGreatCircle(map, radius, showLabel, distance, center, centerCoord, focalPoint);
			else
				DrawDynamicRingCircle(map, radius, showLabel, distance, center, centerCoord, focalPoint);
		} // DrawDynamicDistanceRing()

		/// <summary>
		/// Traces a ring of constant ground distance around the aircraft. It steps the bearing,
		/// projects each point and draws segments until it has swept far enough or has left the
		/// visible area in both directions.
		/// </summary>
		void DrawDynamicRingGreatCircle(Map map, PixelCount radius, bool showLabel, Distance distance, Point center, Coordinate centerCoord, Point focalPoint)
		{
			double circumference = radius.Value * (2 * Math.PI);
			// The step is the bearing change for about 50 px of arc, never less than 2 degrees.
			// Example: radius 1000 px gives a circumference of 6283 px and a step of about 2.9
			// degrees; radius 2000 px gives 1.4, which is raised to 2.
			Angle step = Angle.FromDegrees(50d / circumference * 360d);
			Angle minStep = Angle.FromDegrees(2);
			if (step < minStep)
				step = minStep;

			Angle course = Angle.Zero;
			Distance centerDistance = Distance.Zero;
			// The sweep starts at the bearing from the aircraft toward the map center, so drawing
			// begins on the side facing the view.
			Geo.FindDistanceCourse(centerCoord, map.MapInfo.CenterLocation, out centerDistance, out course);
			// Caps the ground distance at 12152230 feet before any point is projected.
			if (distance.Feet > 12152230)
				distance.Feet = 12152230;

			Angle sweep = Angle.Zero;
			Coordinate first = Geo.FindCoordinateAtDistanceAndBearing(centerCoord, distance, course);
			int x, y;
			map.Projection.CoordToScreenXY(first, out x, out y);
			Point previous = new Point(x, y);
			Point start = previous;
			bool done = false;
			// Segment limit is one full circle of steps (two straight angles) plus two, which
			// bounds the loop even if it never ends by the other tests.
			int maxSegments = 2 + 2 * Angle.StraightAngle.BaseUnits / step.BaseUnits;
			int segment = 0;

			ThemedPen pen = BreadCrumbPen;
			try
			{
				while (!done)
				{
					segment++;
					if (segment > maxSegments)
						break;
					sweep += step;
					Coordinate next = Geo.FindCoordinateAtDistanceAndBearing(centerCoord, distance, course + sweep);
					map.Projection.CoordToScreenXY(next, out x, out y);
					Point nextPoint = new Point(x, y);
					// Each segment is drawn with the ring pen and then again with BlackPen1 over
					// the same line.
					map.ImageManager.BaseImageG.DrawLine(pen, previous.X, previous.Y, nextPoint.X, nextPoint.Y);
					map.ImageManager.BaseImageG.DrawLine(MapStyleCatalog.BlackPen1, previous.X, previous.Y, nextPoint.X, nextPoint.Y);
					// Stops once the sweep passes 5760 base units. A point still inside GeoPoly
					// becomes the start of the next segment; the segment that left the area has
					// already been drawn.
					if (sweep.BaseUnits > 5760)
						done = true;
					else if (map.MapInfo.GeoPoly.ContainsGeoPoint(next))
						previous = nextPoint;
					else if (step.BaseUnits <= 0)
						done = true;
					else
					{
						// left the visible area: sweep the other way from the start point
						step.BaseUnits = -step.BaseUnits;
						// After the first exit, the sweep restarts from the first point in the
						// opposite direction. A second exit, now with a negative step, ends the
						// loop.
						sweep = Angle.Zero;
						previous = start;
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure in projecting or drawing ends the trace with a warning, and the
				// label is still drawn.
				Log.Warn(StringTable.Lookup(249867), ex);
			}
			DrawDynamicRingLabel(map, showLabel, radius, center, focalPoint, centerCoord);
		} // DrawDynamicRingGreatCircle()

		void DrawDynamicRingCircle(Map map, PixelCount radius, bool showLabel, Distance distance, Point center, Coordinate centerCoord, Point focalPoint)
		{
			// Square of side twice the radius, centered on the airplane, drawn with the same two
			// pens as the traced ring.
			Rectangle bounds = new Rectangle(center.X - radius.Value, center.Y - radius.Value, radius.Value * 2, radius.Value * 2);
			map.ImageManager.BaseImageG.DrawEllipse(BreadCrumbPen, bounds);
			map.ImageManager.BaseImageG.DrawEllipse(MapStyleCatalog.BlackPen1, bounds);
			DrawDynamicRingLabel(map, showLabel, radius, center, focalPoint, centerCoord);
		} // DrawDynamicRingCircle()

		void DrawDynamicRingLabel(Map map, bool showLabel, PixelCount radius, Point center, Point focalPoint, Coordinate centerCoord)
		{
			// Screen angle from the airplane to the focal point, in the compass sense that
			// PointOnEllipse uses.
			Angle focalAngle = Angle.FromDegrees(MathUtil.AngleBetweenPoints(center.X, center.Y, focalPoint.X, focalPoint.Y));
			double circumference = radius.Value * (2 * Math.PI);
			Angle labelAngle;
			if (showLabel)
				labelAngle = Angle.FromDegrees(100d / circumference * 360d) + focalAngle;
			else if (map.isPanningMap)
				return;
			else
				labelAngle = map.MapInfo.GpsCourse + TrueNorthAngleR + Angle.FromDegrees(45);
			DrawRingDistanceLabel(map, labelAngle, radius, m_DynamicRingPen, m_DynamicDrawLinePenI, true, center, centerCoord, Distance.Null);
		} // DrawDynamicRingLabel()

		/// <summary>
		/// Turns a distance and a ground speed into ETE text with hysteresis. The stored value
		/// changes only when the new time differs by more than 1 second under one minute, 10
		/// seconds under an hour, or 30 seconds beyond. knots must not be zero; the only caller
		/// here passes 40 or more.
		/// </summary>
		public static string GetDynamicRingEteHours(Distance radius, int knots)
		{
			double hours = radius.InNauticalMiles / knots;
			double change = hours - s_LastEteHours;
			double threshold = hours < 1.0 / 60 ? 1.0 / 3600 : hours < 1d ? 1.0 / 360 : 1.0 / 120;
			if (Math.Abs(change) > threshold)
				s_LastEteHours = hours;
			// Above one minute, the stored value is then replaced by the current time rounded to
			// 10 seconds. Example: 30 nm at 120 knots is 0.25 h, exactly 90 steps of 10 s, shown
			// as 15 minutes.
			if (hours > 1.0 / 60)
				s_LastEteHours = 1.0 / 360 * Math.Round(hours / (1.0 / 360));
			return Time.FromHours(s_LastEteHours).ShortDisplayString();
		} // GetDynamicRingEteHours()

		/// <summary>
		/// Draws a boxed distance label for a ring at a compass angle and returns the distance
		/// shown. A caller can pass that value back as previousDistance on the next frame.
		/// </summary>
		Distance DrawRingDistanceLabel(Map map, Angle angle, PixelCount radius, ThemedPen ringPen, ThemedPen leaderPen, bool allowTime, Point center, Coordinate centerCoord, Distance previousDistance)
		{
			Point ringPoint = PointOnCircle(center, angle, radius);
			Coordinate ringCoord = map.Projection.ScreenXYToCoord(ringPoint.X, ringPoint.Y);
			// The distance is measured on the ground to the coordinate under the ring point, so it
			// follows the projection rather than the pixel radius.
			Distance distance = centerCoord.FindDistance(ringCoord);
			// At 60000 feet or more, the distance is rounded to whole nautical miles.
			if (distance.Feet >= 60000)
				distance = Distance.FromNauticalMiles((int)(distance.InNauticalMiles + 0.5));
			// Keeps the previous value when the new one differs by less than 1/128 of itself. At
			// 60761 feet (10 nm) that tolerance is 474 feet.
			if (previousDistance.IsValid && Math.Abs(distance.Feet - previousDistance.Feet) < distance.Feet >> 7)
				distance = previousDistance;
			Point labelPoint = PointOnCircle(center, angle, new PixelCount(radius.Value + 35));

			string value, units;
			distance.GetText(out value, out units, false, false);
			string text = value + StringTable.Lookup(47022) + units;
			// Time is appended only for callers that allow it, with the setting on, at 40 knots or
			// more and while the measure tool is hidden.
			if (allowTime && ShowTimeOnDynamicDistanceRing && map.MapInfo.GpsSpeedKnots.Knots >= 40 && !AviationMap.MeasureTool.Instance.IsVisible)
				text = text + StringTable.Lookup(46321) + GetDynamicRingEteHours(distance, map.MapInfo.GpsSpeedKnots.Knots);

			// Rings under 300 px get a leader line to a label 35 px outside the ring; larger rings
			// carry the label on the ring itself.
			if (radius.Value < 300)
				map.ImageManager.BaseImageG.DrawLine(leaderPen, ringPoint.X, ringPoint.Y, labelPoint.X, labelPoint.Y);
			else
				labelPoint = ringPoint;

			Size size = m_Font.MeasureLine(text);
			// Centers the box on the label point, with a few pixels of padding added to the right
			// and bottom.
			labelPoint.X -= size.Width / 2;
			labelPoint.Y -= size.Height / 2;
			Rectangle box = new Rectangle(labelPoint.X, labelPoint.Y, size.Width + 3, size.Height + 1);
			map.ImageManager.BaseImageG.FillRectangle(m_LabelBrush, box);
			map.ImageManager.BaseImageG.DrawRectangle(m_FlagOutlinePen, box);
			BitmapFont.FontRenderer.DrawTextInRectangle(text, m_Font, map.ImageManager.BaseImage, m_ArrowTextColor, new Rectangle(labelPoint.X, labelPoint.Y, size.Width, size.Height), 1f);
			return distance;
		} // DrawRingDistanceLabel()

		/// <summary>
		/// When ShowBreadCrumbsToNrst is set, draws a red line from the aircraft to the first
		/// airport the search returns within 100 nm.
		/// </summary>
		void DrawBreadCrumbsToNearest(Map map)
		{
			if (!ShowBreadCrumbsToNrst)
				return;
			List<Airport.SearchResult> airports = NavDB.Find.AirportsByLocation(AppState.StateStore.CurrentLocation, Distance.FromNauticalMiles(100), 1, false, false);
			if (airports.Count > 0)
			{
				int gpsX, gpsY, airportX, airportY;
				map.Projection.CoordToScreenXY(map.MapInfo.GpsLocation, out gpsX, out gpsY);
				map.Projection.CoordToScreenXY(airports[0].ObjectLocation, out airportX, out airportY);
				map.ImageManager.BaseImageG.DrawLine(MapStyleCatalog.RedPen1.CurrentPen, gpsX, gpsY, airportX, airportY);
			}
		} // DrawBreadCrumbsToNearest()

		/// <summary>
		/// Draws the configured fixed range rings for the current zoom level, with a label at the
		/// top of each drawn ring.
		/// </summary>
		void DrawFixedDistanceRings(Map map)
		{
			if (AppServices.AppSettings.HideRangeRings || !ShowFixedDistanceRings)
				return;

			// with the compass rose shown, rings in its band are not drawn
			int minRadius, maxRadius;
			// With the rose shown, rings between 120 and 165 px are skipped. Otherwise MaxValue
			// and MinValue let every radius pass the test below.
			if (ShowCompassRose)
			{
				minRadius = 120;
				maxRadius = 165;
			}
			else
			{
				minRadius = int.MaxValue;
				maxRadius = int.MinValue;
			}

			// Three arrays are allocated once and indexed by ring number, so a zoom level's table
			// entry can hold at most three values.
			if (m_FixedRingPoints == null)
			{
				m_FixedRingPoints = new Point[3][];
				m_FixedRingPoints[0] = new Point[37];
				m_FixedRingPoints[1] = new Point[37];
				m_FixedRingPoints[2] = new Point[37];
			}

			int gpsX, gpsY;
			map.Projection.CoordToScreenXY_Precise(map.MapInfo.GpsLocation, out gpsX, out gpsY);
			Point gpsPoint = new Point(gpsX, gpsY);
			int dx = gpsPoint.X - m_FixedRingCenter.X;
			int dy = gpsPoint.Y - m_FixedRingCenter.Y;
			// Points are rebuilt when the zoom step changes or the aircraft moved more than one
			// pixel; a one-pixel diagonal move gives 1+1=2 and also triggers it. The cache key is
			// stored before the table lookup below.
			bool recalc = m_FixedRingZoom != map.MapInfo.ZoomLevelEquiv || dx * dx + dy * dy > 1;
			if (recalc)
			{
				m_FixedRingZoom = map.MapInfo.ZoomLevelEquiv;
				m_FixedRingCenter = gpsPoint;
			}

			// Zoom levels missing from the table draw no fixed rings.
			if (m_FixedRingDistances == null || !m_FixedRingDistances.ContainsKey(map.MapInfo.ZoomLevelEquiv))
				return;
			int[] distances = m_FixedRingDistances[map.MapInfo.ZoomLevelEquiv];
			for (int ring = 0; ring < distances.Length; ring++)
			{
				Point[] points = m_FixedRingPoints[ring];
				int value = distances[ring];
				Distance radius = Distance.Zero;
				string label = "";
				// Each value is read in the current display unit. In the metric case it is
				// doubled, so a value of 5 gives a ring of 10000 m labeled 10 km.
				Distance.DisplayModeEnum mode = AppState.AppSettings.DistanceDisplayMode;
				if (mode == Distance.DisplayModeEnum.NauticalMiles)
				{
					radius = Distance.FromNauticalMiles(value);
					label = value.ToString() + StringTable.Lookup(10141);
				}
				else if (mode == Distance.DisplayModeEnum.Miles)
				{
					radius = Distance.FromMiles(value);
					label = value.ToString() + StringTable.Lookup(10138);
				}
				else
				{
					radius = Distance.FromMeters(2000 * value);
					int kilometers = value * 2;
					label = kilometers.ToString() + StringTable.Lookup(10210);
				}

				if (recalc)
				{
					// GeoCirclePointsCreate may return a different array through ref; it replaces
					// the cached one so later frames reuse it.
					Map.Drawing.GeoCirclePointsCreate(map.MapInfo.GpsLocation, gpsPoint, radius, map.Projection, 1024, 1024, ref points);
					if (points != m_FixedRingPoints[ring])
						m_FixedRingPoints[ring] = points;
				}

				int labelOffset = 0;
				// The ring's drawn size is taken as the screen distance from the airplane to the
				// ring's first point.
				double screenRadius = MathUtil.DistanceBetweenPoints((double)AirplaneScreenLocation.X, (double)AirplaneScreenLocation.Y, (double)points[0].X, (double)points[0].Y);
				if (screenRadius > maxRadius || screenRadius < minRadius)
				{
					// While panning, one thin pen draws to the base image. Otherwise an outline
					// pen and then a fill pen draw through mapGraphics.
					if (map.isPanningMap)
						map.ImageManager.BaseImageG.DrawLines(m_FixedRingPenA, points);
					else
					{
						map.mapGraphics.DrawLines(m_FixedRingPenB, points);
						map.mapGraphics.DrawLines(m_FixedRingPenC, points);
					}
					// The bearing opposite the map rotation points straight up on screen, so topY
					// is the ring's top and labelOffset its height above the airplane. A skipped
					// ring keeps an offset of 0 and gets no label.
					Angle up = Angle.FromBaseUnits(-map.Projection.Rotation.BaseUnits);
					Coordinate top = Geo.FindCoordinateAtDistanceAndBearing(map.MapInfo.GpsLocation, radius, up);
					int topX, topY;
					map.Projection.CoordToScreenXY(top, out topX, out topY);
					labelOffset = AirplaneScreenLocation.Y - topY;
				}

				if (labelOffset > 0 && !map.isPanningMap)
				{
					Point labelPoint = new Point(AirplaneScreenLocation.X, AirplaneScreenLocation.Y - labelOffset);
					Size labelSize = m_FontSmall.MeasureLine(label);
					labelPoint.X -= labelSize.Width / 2;
					// Raises the label 8 px above the ring's top so the ring stays visible beneath
					// it.
					labelPoint.Y -= labelSize.Height / 2 + 8;
					Rectangle box = new Rectangle(labelPoint.X, labelPoint.Y, labelSize.Width + 1, labelSize.Height + 1);
					map.ImageManager.BaseImageG.FillRectangle(m_LabelBrush, box);
					map.ImageManager.BaseImageG.DrawRectangle(m_FixedRingPenC, box);
					Rectangle textRect = new Rectangle(labelPoint.X, labelPoint.Y, labelSize.Width, labelSize.Height);
					BitmapFont.FontRenderer.DrawTextInRectangle(label, m_FontSmall, map.ImageManager.BaseImage, m_ArrowTextColor, textRect, 1f);
				}

				// Stops early when the map asks to abort rendering.
				if (map.AbortRendering)
					break;
			}
		} // DrawFixedDistanceRings()

		/// <summary>
		/// Draws the compass rose around the airplane: ring, ticks and labels, then a course line
		/// to its edge, a bearing dot, and a distance label just inside it.
		/// </summary>
		void DrawCompassRose(Map map)
		{
			if (AppServices.AppSettings.HideRangeRings || AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
				return;
			if (map.isPanningMap || !ShowCompassRose)
				return;

			bool large = !Constants.IsCompactLayout;
			// Radius is 200 px normally and 150 px in the compact layout.
			int size = 150;
			if (large)
				size += 50;
			PixelCount radiusX = new PixelCount(size);
			PixelCount radiusY = new PixelCount(size);
			PixelCount labelRadius = radiusX;
			Angle north = TrueNorthAngleR;
			// With magnetic bearings, the rose's north turns by the local variation.
			if (AppState.AppSettings.MagneticBearings)
				north += Geo.Variation(map.MapInfo.GpsLocation);

			Rectangle bounds = new Rectangle(AirplaneScreenLocation.X - radiusX.Value, AirplaneScreenLocation.Y - radiusY.Value, 2 * radiusX.Value, 2 * radiusY.Value);
			int majorLength = 11;
			int minorLength = 6;
			int penWidth = 6;
			// The wide pen and its ticks go down first, and the narrower outline-colored pen and
			// shorter ticks go over them, which leaves a border around each stroke.
			map.ImageManager.BaseImageG.DrawEllipse(m_RoseOutlinePen, bounds);
			DrawCompassRoseTicks(map, AirplaneScreenLocation, radiusX, radiusY, majorLength, minorLength, penWidth, north, m_RoseOutlinePen.CurrentColor, large);
			map.ImageManager.BaseImageG.DrawEllipse(m_RosePen, bounds);
			DrawCompassRoseTicks(map, AirplaneScreenLocation, radiusX, radiusY, majorLength - 1, minorLength - 1, penWidth - 2, north, m_RosePen.CurrentColor, large);
			DrawCompassRoseLabels(map, AirplaneScreenLocation, radiusX, radiusY, north, large);

			Angle course = map.MapInfo.GpsCourse + TrueNorthAngleR;
			Point edge = PointOnEllipse(AirplaneScreenLocation, course, radiusX, radiusY);
			// The course line from the airplane to the rose edge appears only at zoom level 6 or
			// more.
			if (map.MapInfo.ZoomLevelEquiv >= 6)
			{
				ThemedPen coursePen = AppState.IsNightMode ? MapStyleCatalog.DarkBluePen2 : MapStyleCatalog.BluePen3;
				map.ImageManager.BaseImageG.DrawLine(coursePen, AirplaneScreenLocation.X, AirplaneScreenLocation.Y, edge.X, edge.Y);
			}

			Angle? bearing = CourseUpRotation;
			if (bearing.HasValue)
			{
				// The dot is drawn on both the base image and mapGraphics, fill first and outline
				// after.
				edge = PointOnEllipse(AirplaneScreenLocation, CourseUpRotation.Value + TrueNorthAngleR, radiusX, radiusY);
				Rectangle dot = new Rectangle(edge.X - 6, edge.Y - 6, 12, 12);
				map.ImageManager.BaseImageG.FillEllipse(m_DotBrush, dot);
				map.mapGraphics.FillEllipse(m_DotBrush, dot);
				map.mapGraphics.DrawEllipse(m_BearingDotPen, dot);
				map.ImageManager.BaseImageG.DrawEllipse(m_BearingDotPen, dot);
			}

			Distance centerDistance;
			Angle labelAngle;
			// The label angle follows the bearing from the map center to the aircraft. Within 1200
			// feet of the center it is fixed at 45 degrees, and while tracking the airplane it
			// turns 90 degrees further; TrueNorthAngleR then turns it to the screen.
			Geo.FindDistanceCourse(map.MapInfo.CenterLocation, AppState.AircraftStatus.Location, out centerDistance, out labelAngle);
			if (centerDistance.Feet < 1200)
				labelAngle = Angle.FromDegrees(45);
			else if (AviationMap.Instance.TrackingAirplane)
				labelAngle.Degrees += 90;
			labelAngle.Degrees += TrueNorthAngleR.Degrees;
			// The label sits 20 px inside the rose ring, with its time part off. The previous
			// distance is fed back to keep the number steady.
			labelRadius.Value -= 20;
			m_RoseLabelDistance = DrawRingDistanceLabel(map, labelAngle, labelRadius, m_BearingDotPen, m_DynamicDrawLinePenE, false, AirplaneScreenLocation, map.MapInfo.GpsLocation, m_RoseLabelDistance);
		} // DrawCompassRose()

		/// <summary>
		/// Writes the twelve rose labels every 30 degrees from rose north, inset 27 or 22 px from
		/// the ring.
		/// </summary>
		void DrawCompassRoseLabels(Map map, Point center, PixelCount radiusX, PixelCount radiusY, Angle north, bool large)
		{
			Bitmap baseImage = map.ImageManager.BaseImage;
			Bitmap overlayImage = map.transOverlayBitmap.Bitmap;
			int inset = large ? 27 : 22;
			BitmapFont font = large ? FontScaling.Font16Regular : FontScaling.Font13Bold;
			Size shortSize = font.MeasureLine(StringTable.Lookup(7825));
			Size longSize = font.MeasureLine(StringTable.Lookup(55957));
			iColor textColor = AviationMap.Instance.IsVFRorCustom ? m_RoseTextColorVfr : m_RoseTextColor;
			// Labels whose center lies within one long label's size of a screen edge are skipped
			// rather than clipped.
			int maxX = Constants.Width - longSize.Width - 1;
			int minX = longSize.Width + 1;
			int maxY = Constants.Height - longSize.Height - 1;
			int minY = longSize.Height + 1;

			for (int degrees = 0; degrees < 360; degrees += 30)
			{
				string label = m_RoseLabels[degrees / 30];
				// Single-character labels use the measured short size, and all others use the long
				// size.
				Size labelSize = label.Length < 2 ? shortSize : longSize;
				Angle angle = Angle.FromDegrees(degrees + north.Degrees);
				Point position = PointOnEllipse(center, angle, new PixelCount(radiusX.Value - inset), new PixelCount(radiusY.Value - inset));
				if (position.X > minX && position.Y > minY && position.X < maxX && position.Y < maxY)
				{
					position.X -= labelSize.Width >> 1;
					position.Y -= labelSize.Height >> 1;
					// North uses m_RoseNorthColor. Each label is drawn on both the base image and
					// the transparent overlay bitmap.
					iColor color = degrees == 0 ? m_RoseNorthColor : textColor;
					BitmapFont.FontRenderer.DrawWithOutline(label, font, baseImage, color, iColors.Black, position.X, position.Y, 2, 1f);
					BitmapFont.FontRenderer.DrawWithOutline(label, font, overlayImage, color, iColors.Black, position.X, position.Y, 2, 1f);
				}
				if (map.AbortRendering)
					break;
			}
		} // DrawCompassRoseLabels()

		/// <summary>
		/// Draws 36 ticks, one every 10 degrees from rose north. Multiples of 90 get a thick long
		/// tick, other multiples of 30 a thin long tick, and the rest a thin short tick. The large
		/// rose lengthens them and widens the pen by one.
		/// </summary>
		void DrawCompassRoseTicks(Map map, Point center, PixelCount radiusX, PixelCount radiusY, int majorLength, int minorLength, int penWidth, Angle north, iColor color, bool large)
		{
			if (large)
			{
				majorLength += 2;
				minorLength += 1;
				penWidth++;
			}
			// Pens are built from the color's current value on each call, so the theme active at
			// draw time is used.
			Pen thickPen = new Pen(color.CurrentColor, (float)penWidth);
			Pen thinPen = new Pen(color.CurrentColor, penWidth / 2f);

			for (int degrees = 0; degrees < 360; degrees += 10)
			{
				Angle angle = Angle.FromDegrees(degrees + north.DegreesD);
				int length;
				Pen pen;
				if (degrees % 90 == 0)
				{
					length = majorLength;
					pen = thickPen;
				}
				else if (degrees % 30 == 0)
				{
					length = majorLength;
					pen = thinPen;
				}
				else
				{
					length = minorLength;
					pen = thinPen;
				}
				Point outer = PointOnEllipse(center, angle, radiusX, radiusY);
				Point inner = PointOnEllipse(center, angle, new PixelCount(radiusX.Value - length), new PixelCount(radiusY.Value - length));
				map.ImageManager.BaseImageG.DrawLine(pen, outer.X, outer.Y, inner.X, inner.Y);
				if (map.AbortRendering)
					break;
			}
		} // DrawCompassRoseTicks()

		Point PointOnCircle(Point center, Angle angle, PixelCount radius)
		{
			return PointOnEllipse(center, angle, radius, radius);
		}

		/// <summary>
		/// Converts a compass angle (0 up, clockwise) and two radii into a screen point. Example: 0
		/// becomes -90 degrees, with cos 0 and sin -1, giving (cx, cy - r); 90 becomes -180, with
		/// cos -1, giving (cx + r, cy).
		/// </summary>
		Point PointOnEllipse(Point center, Angle angle, PixelCount radiusX, PixelCount radiusY)
		{
			Point result = new Point();
			angle = Angle.FromDegrees(-angle.DegreesD - 90d);
			// The two shifts remove 25 bits in total; shifting the trig value by 8 first keeps its
			// product with the radius smaller.
			result.X = center.X - (radiusX.Value * (angle.CosOf_s25() >> 8) >> 17);
			result.Y = center.Y + (radiusY.Value * (angle.SinOf_s25() >> 8) >> 17);
			return result;
		} // PointOnEllipse()

		/// <summary>
		/// Rotates the icon and its mask by angleRadians around their centers at zoom 1 into
		/// m_Bitmap and m_Mask, then loads the rotated mask into the overlay's alpha.
		/// </summary>
		void RotateIcon(double angleRadians)
		{
			BitmapData iconData = null;
			BitmapData maskData = null;
			BitmapData bitmapData = null;
			BitmapData rotatedMaskData = null;
			if (Icon == null)
				return;
			try
			{
				// This one rectangle, taken from the icon's size, is used for all four locks, so
				// all four bitmaps must be at least that large.
				Rectangle rect = new Rectangle(0, 0, Icon.Width, Icon.Height);
				iconData = Icon.Bitmap.LockBits(rect, ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
				maskData = IconMask.LockBits(rect, ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
				bitmapData = m_Bitmap.LockBits(rect, ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
				rotatedMaskData = m_Mask.LockBits(rect, ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
				// The rotated mask is cleared to black before the rotation writes into it.
				ImageUtility.ClearImage(rotatedMaskData.Scan0, rect.Size, iColors.Black);
				double zoom = 1;
				int width = Icon.Width;
				int height = Icon.Height;
				int centerX = Icon.Width / 2;
				int centerY = Icon.Height / 2;
				ImageUtility.RotateFromToIntAccHelper16BitAreaMappedZoom(iconData.Scan0, width, height, centerX, centerY, 0, width, 0, height, iconData.Stride, bitmapData.Scan0, width, height, centerX, centerY, bitmapData.Stride, angleRadians, zoom);
				ImageUtility.RotateFromToIntAccHelper16BitAreaMappedZoom(maskData.Scan0, width, height, centerX, centerY, 0, width, 0, height, maskData.Stride, rotatedMaskData.Scan0, width, height, centerX, centerY, rotatedMaskData.Stride, angleRadians, zoom);
			}
			catch (Exception ex)
			{
				// A failure is logged and the rotation stops; the finally block unlocks only the
				// bitmaps that were actually locked.
				Log.ErrorLimited(StringTable.Lookup(249973), Icon, IconMask, ex);
			}
			finally
			{
				if (iconData != null)
					Icon.Bitmap.UnlockBits(iconData);
				if (maskData != null)
					IconMask.UnlockBits(maskData);
				if (bitmapData != null)
					m_Bitmap.UnlockBits(bitmapData);
				if (rotatedMaskData != null)
					m_Mask.UnlockBits(rotatedMaskData);
			}
			// The overlay's mask is reloaded even after a failed rotation.
			if (m_ImageLayer != null)
				m_ImageLayer.AlphaBitmap.LoadImageMask(m_Mask);
		} // RotateIcon()

		/// <summary>
		/// Places the rotated icon as an overlay and draws the status ring and the course line with
		/// its arrow head.
		/// </summary>
		void DrawAirplane(Map map)
		{
			Angle heading = map.MapInfo.GpsCourse + map.Projection.Rotation - map.MapInfo.TrueNorthOffset;
			heading.Normalize();
			// Rounds the heading to the nearest 3 degrees: 47.6 / 3 = 15.87, which rounds to 16
			// and gives 48. The icon rotates only when this step changes, and it uses the exact
			// heading at that moment.
			Angle maskAngle = Angle.FromDegrees(3 * (int)Math.Round(heading.Degrees360D / 3d));
			if (m_IconDirty || m_MaskAngle != maskAngle)
			{
				m_IconDirty = false;
				RotateIcon(heading.InRadians());
				m_MaskAngle = maskAngle;
			}

			bool noFix = !GPS.Instance.HasFix;
			int alphaFactor = MaxAlphaFactor;
			// While panning or with airplane-only on, the overlay drops to alpha 64 and a small
			// green dot marks the position.
			if (map.isPanningMap || AppServices.AppSettings.ShowAirplaneOnly)
			{
				alphaFactor = MIN_ALPHA_FACTOR;
				Rectangle dot = new Rectangle(AirplaneScreenLocation.X - 4, AirplaneScreenLocation.Y - 4, 7, 7);
				map.ImageManager.BaseImageG.FillEllipse(ColorPalette.GreenPlaneIcon, dot);
				ThemedPen dotPen = MapStyleCatalog.DimRedPen2;
				map.ImageManager.BaseImageG.DrawEllipse(dotPen, dot);
			}

			int iconX = AirplaneScreenLocation.X - Icon.Width / 2;
			int iconY = AirplaneScreenLocation.Y - Icon.Height / 2;
			// After SetupIcon has reallocated the bitmaps, the old overlay is removed so that a
			// new one is made from the current m_Bitmap and m_Mask.
			if (m_RecreateOverlay)
			{
				if (m_ImageLayer != null)
				{
					map.ImageManager.RemoveOverlay(m_ImageLayer);
					m_ImageLayer = null;
				}
				m_RecreateOverlay = false;
			}
			if (m_ImageLayer == null)
			{
				AlphaBitmap overlay = new AlphaBitmap(StringTable.Lookup(250047), m_Bitmap, m_Mask);
				// AddOverlay fills m_ImageLayer through ref; later frames only move it and set its
				// alpha and visibility.
				map.ImageManager.AddOverlay(ref m_ImageLayer, StringTable.Lookup(250002), overlay, alphaFactor, iconX, iconY);
			}
			else
			{
				m_ImageLayer.X = iconX;
				m_ImageLayer.Y = iconY;
				m_ImageLayer.AlphaFactor = alphaFactor;
				m_ImageLayer.Visible = true;
			}

			// Ring around the icon: red with no fix (dim at night), or dark blue when in flight
			// inside the current airport zone with collision alerts enabled.
			if (!map.isPanningMap && !AppServices.AppSettings.ShowAirplaneOnly
				&& (noFix || (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone && FlightPhaseManager.Instance.IsInFlight && !AppState.AppSettings.AreAllCollisionAlertsDisabled)))
			{
				Point location = map.MapInfo.GpsLocationXY;
				int halfWidth = Icon.Width >> 1;
				location.X -= 1 + halfWidth;
				location.Y -= 1 + halfWidth;
				Rectangle ring = new Rectangle(location.X, location.Y, halfWidth * 2, halfWidth * 2);
				ThemedPen ringPen;
				if (noFix)
					ringPen = AppState.IsNightMode ? MapStyleCatalog.DimRedPen2 : MapStyleCatalog.RedPen2;
				else
					ringPen = MapStyleCatalog.DarkBluePen2;
				map.ImageManager.BaseImageG.DrawEllipse(ringPen, ring);
			}

			if (map.isPanningMap || !ShowCourseLine || map.MapInfo.ZoomLevelEquiv < 6 || !GPS.Instance.Course.HasValue)
				return;

			int startX = map.MapInfo.GpsLocationXY.X;
			int startY = map.MapInfo.GpsLocationXY.Y;
			// CourseLineEteLength below 1 gives a fixed 100 px line along the heading. Values 1 to
			// 999 are minutes at the current speed, and 1000 and up are nautical miles plus 1000.
			int eteLength = AppState.AppSettings.CourseLineEteLength;
			Angle lineAngle = heading - Angle.RightAngle;
			bool draw = true;
			int endX, endY;
			if (eteLength >= 1)
			{
				Distance length;
				if (eteLength < 1000)
				{
					int knots = AppState.AircraftStatus.Speed.Knots;
					int change = Math.Abs(m_CourseLineKnots - knots);
					// Speed is taken only when it changed by more than 2 knots and by at least
					// 1/16 of the new speed (10 knots at 160). Example: 5 minutes at 120 knots
					// gives 10 nm, and a setting of 1010 also gives 10 nm.
					if (change > 2 && change >= knots >> 4)
						m_CourseLineKnots = knots;
					length = Distance.FromNauticalMiles(m_CourseLineKnots * eteLength / 60.0);
				}
				else
				{
					m_CourseLineKnots = 0;
					length = Distance.FromNauticalMiles(eteLength - 1000);
				}
				Coordinate end = Geo.FindCoordinateAtDistanceAndBearing(map.MapInfo.GpsLocation, length, map.MapInfo.GpsCourse);
				map.Projection.CoordToScreenXY(end, out endX, out endY);
				int dx = endX - startX;
				int dy = endY - startY;
				int lengthSquared = dx * dx + dy * dy;
				// Lines shorter than 40 px or longer than 4000 px on screen are not drawn; 1600
				// and 16000000 are those lengths squared.
				if (lengthSquared < 1600 || lengthSquared > 16000000)
					draw = false;
			}
			else
			{
				m_CourseLineKnots = 0;
				// lineAngle is the heading minus 90 degrees, so heading 0 gives cos 0 and sin -1:
				// straight up on screen.
				endX = Convert.ToInt32(startX + 100d * lineAngle.CosOf());
				endY = Convert.ToInt32(startY + 100d * lineAngle.SinOf());
			}
			if (!draw)
				return;

			ThemedPen linePen;
			if (FlightPhaseManager.Instance.IsInFlight)
				linePen = AppState.IsNightMode ? MapStyleCatalog.DarkBluePen2 : MapStyleCatalog.BluePen3;
			else
				linePen = AppState.IsNightMode ? MapStyleCatalog.DarkBluePen : MapStyleCatalog.BluePen2;
			map.ImageManager.BaseImageG.DrawLine(linePen, startX, startY, endX, endY);

			// The two 15 px arrow strokes sit at 145 and 215 degrees from the line direction, so
			// they point back along it.
			Angle arrowAngle = lineAngle + Angle.FromDegrees(145);
			map.ImageManager.BaseImageG.DrawLine(linePen, endX, endY, Convert.ToInt32(endX + 15d * arrowAngle.CosOf()), Convert.ToInt32(endY + 15d * arrowAngle.SinOf()));
			arrowAngle += Angle.FromDegrees(70);
			map.ImageManager.BaseImageG.DrawLine(linePen, endX, endY, Convert.ToInt32(endX + 15d * arrowAngle.CosOf()), Convert.ToInt32(endY + 15d * arrowAngle.SinOf()));
		} // DrawAirplane()
	} // class AirplaneLayer
} // namespace lorriRo.MapLayers
