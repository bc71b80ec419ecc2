/*
 * Draws a ring around a map location onto the layer manager's merged image, optionally with a
 * leader line from a fixed Center point. Draw and DrawAirportRange feed DrawWithOptions, which
 * works out the ring's screen position and pixel radius and passes them to DrawRing. Static
 * PendingPoint, shared by all instances, holds the last position projected while the mouse was up.
 * During a map drag the ring then follows the pointer's offset instead of being reprojected.
 */
using System;
using System.Drawing;
using lorriRo;
using static lorriRo.NavDB;

class RangeMarker
{
	public Coordinate Origin;
	public Point Center;
	/// <summary>
	/// The gap kept clear around Center: the line starts this far out and is drawn only when the
	/// ring lies farther away than its radius plus Margin.
	/// </summary>
	public int Margin;
	/// <summary>
	/// Reset on each DrawRing call and set only when the leader line is drawn.
	/// </summary>
	public bool HasDrawn;
	public bool UseHighlight;
	public bool AllowLabel;
	public static Distance ScaleDistance;
	public static Point? PendingPoint;
	/// <summary>
	/// Drag start seen by this instance's first draw of a drag; cleared once the mouse is up.
	/// </summary>
	Point? oldMouseDownPoint;
	lorriRo.Airport.Header header;
	public static ThemedPen LinePen = MapStyleCatalog.RoadOutlinePen;
	/// <summary>
	/// HaloPen may be null; when set, it is drawn before LinePen, beneath it.
	/// </summary>
	public static ThemedPen HaloPen = MapStyleCatalog.RoadOutlinePenCompact;

	public RangeMarker(bool allowLabel)
	{
		AllowLabel = allowLabel;
	}

	public void Draw(ImageLayerManager ilm, Coordinate goalCoordinate, int goalRadius, int minGoalRadius)
	{
		DrawWithOptions(ilm, goalCoordinate, goalRadius, minGoalRadius, true, true);
	}

	/// <summary>
	/// Rings the airport, with the leader line from Center, and remembers it. The ring's radius
	/// is half the longest runway, so it encloses the runways; with fuel price tags shown it is at
	/// least 20 pixels, wide enough to clear the airport's tag. An invalid airport draws nothing.
	/// </summary>
	public bool DrawAirportRange(ImageLayerManager ilm, lorriRo.Airport.Header airport, bool showFuelPrices)
	{
		if (!airport.IsValid)
		{
			return false;
		}
		header = airport;
		DrawWithOptions(ilm, airport.Location, airport.MaxRunwayLengthFeet / 2, showFuelPrices ? 20 : 10, true, true);
		return true;
	}

	public void DrawWithOptions(ImageLayerManager ilm, Coordinate goalCoordinate, int goalRadius, int minGoalRadius, bool drawCircle, bool drawLine)
	{
		int x, y;

		Origin = goalCoordinate;
		if (goalRadius < 20)
		{
			goalRadius = 20;
		}
		if (!AllowLabel)
		{
			drawLine = false;
		}
		var map = AviationMap.Instance;
		var screenProjection = map.CurrentMap;
		// The floor of 20 applies to goalRadius before the division. For example, 4000 divided by
		// a ScaleDistance.Feet of 100 gives 40, which beats a minimum of 20. This value becomes
		// DrawRing's radius, and minGoalRadius becomes its floor.
		int labelMinRadius = Math.Max(minGoalRadius, Convert.ToInt32(goalRadius / ScaleDistance.Feet));

		// In a map drag that is not a route drag, the ring moves by the pointer's offset from the
		// drag start: PendingPoint (200,150), start (100,100) and pointer (130,90) give (230,140).
		// Nothing is drawn without a PendingPoint or once the drag start changes.
		if (map.MouseIsDown && !map.IsRouteDragging)
		{
			if (!PendingPoint.HasValue)
			{
				return;
			}
			var mousePosition = Platform.Instance.MousePosition;
			var moveStartPoint = map._moveStartPoint;
			if (!oldMouseDownPoint.HasValue)
			{
				oldMouseDownPoint = moveStartPoint;
			}
			if (oldMouseDownPoint.Value != moveStartPoint)
			{
				return;
			}
			var mouseDownPoint = PendingPoint.Value;
			x = mouseDownPoint.X + (mousePosition.X - moveStartPoint.X);
			y = mouseDownPoint.Y + (mousePosition.Y - moveStartPoint.Y);
		}
		else
		{
			screenProjection.Projection.CoordToScreenXY_Precise(goalCoordinate, out x, out y);
			// PendingPoint is refreshed only with the mouse up, so a route drag leaves the last
			// one in place.
			if (!map.MouseIsDown)
			{
				PendingPoint = new Point(x, y);
				oldMouseDownPoint = null;
			}
		}

		// The pointer target is set on every call that gets past the drag checks.
		AppState.MapEventRouter.Pointer.Set(goalCoordinate, StringTable.Lookup(168585));
		DrawRing(ilm, x, y, labelMinRadius, minGoalRadius, drawCircle, drawLine);
	}

	public void DrawRing(ImageLayerManager ilm, int x, int y, int goalRadius, int labelMinRadius, bool drawCircle, bool drawLine)
	{
		// Under base image zoom the line is dropped, and the position is scaled about the zoom
		// center when the pointer has a target; zoom 2 about x 300 moves 350 to 400. The radius
		// scales too, but never below labelMinRadius.
		if (ilm.BaseImageZoom != 1d)
		{
			drawLine = false;
			if (!AppState.MapEventRouter.Pointer.Target.IsNull)
			{
				int goalOffsetX = x - ilm.BaseImageZoomCenterPoint.X;
				int goalOffsetY = y - ilm.BaseImageZoomCenterPoint.Y;
				x = ilm.BaseImageZoomCenterPoint.X + (int)(goalOffsetX * ilm.BaseImageZoom);
				y = ilm.BaseImageZoomCenterPoint.Y + (int)(goalOffsetY * ilm.BaseImageZoom);
			}
			goalRadius = (int)(goalRadius * ilm.BaseImageZoom);
			if (goalRadius < labelMinRadius)
			{
				goalRadius = labelMinRadius;
			}
		}

		if (UseHighlight)
		{
			drawLine = false;
		}

		using (var graphics = Graphics.FromImage(ilm.MergedImage))
		{
			int dx = x - Center.X;
			int dy = y - Center.Y;
			float delta = (float)Math.Sqrt(dx * dx + dy * dy);
			HasDrawn = false;

			// The line follows the unit vector from Center, from Margin out to the ring's edge.
			// With Center (0,0), the ring at (30,40), radius 20 and Margin 10: delta is 50, the
			// line starts at (6,8) and ends at (18,24).
			if (delta > goalRadius + Margin && drawLine)
			{
				float distFraction = 1f / delta;
				var fractionPoint = new System.Drawing.PointF(dx * distFraction, dy * distFraction);

				int startX = Center.X + (int)(fractionPoint.X * Margin);
				int startY = Center.Y + (int)(fractionPoint.Y * Margin);
				int endX = x - (int)(fractionPoint.X * goalRadius);
				int endY = y - (int)(fractionPoint.Y * goalRadius);
				bool fromBottom = startY > endY;
				// Screen y grows downward, so fromBottom means the line rises toward the ring. A
				// change of direction updates NavaidLayer's flag and marks the map changed.
				if (fromBottom != NavaidLayer.IsHighlightLineFromBottom)
				{
					NavaidLayer.IsHighlightLineFromBottom = fromBottom;
					AviationMap.Instance.SetMapChanged(StringTable.Lookup(168604));
				}

				if (HaloPen != null)
				{
					graphics.DrawLine((Pen)HaloPen, startX, startY, endX, endY);
				}
				graphics.DrawLine((Pen)LinePen, startX, startY, endX, endY);
				HasDrawn = true;
			}

			if (drawCircle)
			{
				if (HaloPen != null)
				{
					graphics.DrawEllipse((Pen)HaloPen, x - goalRadius, y - goalRadius, goalRadius * 2, goalRadius * 2);
				}
				graphics.DrawEllipse((Pen)LinePen, x - goalRadius, y - goalRadius, goalRadius * 2, goalRadius * 2);
			}
		}
	}
}
