using System;
using System.Drawing;
using static lorriRo.Utilities;
using lorriRo.Data;
namespace lorriRo
{
	public partial class AviationMap {
		/// <summary>
		/// The measure tool is used to measure the distance between two points.
		/// </summary>
		public partial class MeasureTool {
			static ThemedPen highlightPen = new ThemedPen(new iColor(iColors.Green, iColors.Green_Dim));

			public static readonly MeasureTool Instance = new MeasureTool();
			public bool Draw(Bitmap b, bool isQuickDraw) {
				if (!IsVisible || !(Time.ApplicationTime > EarliestDrawTime))
					return IsActive;
				using (var g = Graphics.FromImage(b)) {
					if (EFIS.Instance.IsActive) {
						var mapArea = EFIS.Instance.GetMapArea();
						g.SetClip(mapArea);
					}

					RefreshPoints();

					int x1 = Point1.X;
					int y1 = Point1.Y;
					int x2 = Point2.X;
					int y2 = Point2.Y;

					// Radius of the filled circles for each endpoint.
					int bigRadius = 12;
					int smallRadius = 9;

					// Check to see if one or both points are offscreen.
					bool point1Offscreen = x1 <= 0 || x1 >= Constants.Width || y1 <= 0 || y1 >= Constants.Height;
					bool point2Offscreen = x2 <= 0 || x2 >= Constants.Width || y2 <= 0 || y2 >= Constants.Height;
					if(point1Offscreen || point2Offscreen) {
						// When one end is offscreen only the visible end gets crosshairs; with
						// both offscreen, index 0 marks both.
						if(!point1Offscreen) DraggedPointIndex = 1;
						else if(!point2Offscreen) DraggedPointIndex = 2;
						else DraggedPointIndex = 0;
					}

					if(!isQuickDraw) {
						g.DrawLine(detailLinePen, x1, y1, x2, y2);
						g.DrawLine(highlightPen, x1, y1, x2, y2);
						g.FillEllipse(endpointBrush, new Rectangle(x2 - smallRadius, y2 - smallRadius, 2 * smallRadius, 2 * smallRadius));
						g.FillEllipse(endpointBrush, new Rectangle(x1 - bigRadius, y1 - bigRadius, 2 * bigRadius, 2 * bigRadius));
						g.FillEllipse(ColorPalette.Red, new Rectangle(x1 - smallRadius, y1 - smallRadius, 2 * smallRadius, 2 * smallRadius));
					} else {
						smallRadius = 3;
						g.DrawLine(quickLinePen, x1, y1, x2, y2);
						g.FillEllipse(ColorPalette.Red, new Rectangle(x1 - smallRadius, y1 - smallRadius, 2 * smallRadius, 2 * smallRadius));
					}

					if (IsActive) {
						int vertLineRadius = 100;
						if (DraggedPointIndex == 0 || DraggedPointIndex == 1) {
							g.DrawLine(MapStyleCatalog.RedPen3, x1 - vertLineRadius, y1, x1 + vertLineRadius, y1);
							g.DrawLine(MapStyleCatalog.RedPen3, x1, y1 - vertLineRadius, x1, y1 + vertLineRadius);
						}
						if (DraggedPointIndex == 0 || DraggedPointIndex == 2) {
							g.DrawLine(MapStyleCatalog.RedPen3, x2 - vertLineRadius, y2, x2 + vertLineRadius, y2);
							g.DrawLine(MapStyleCatalog.RedPen3, x2, y2 - vertLineRadius, x2, y2 + vertLineRadius);
						}
					}

					int label_x = (x1 + x2) / 2;
					int label_y = (y1 + y2) / 2;

					var dx = Math.Abs(x2 - x1);
					var dy = Math.Abs(y2-y1);

					if (DraggedPointIndex > 0) {
						int mBaseDistX = x2 - x1;
						int mBaseDistY = y2 - y1;
						// The length is truncated to whole pixels. Example: a 3-4 offset gives 5,
						// and any length below 98 makes f0 negative, clamped to 0.
						double len = (int)Math.Sqrt(mBaseDistX * mBaseDistX + mBaseDistY * mBaseDistY);
						float f0 = -0.7f + (int)len / 140.0f;
						if (f0 < 0) f0 = 0;
						// f2 is the sum of the two weights, so f3 normalises them and the label
						// stays on the segment between the points.
						float f2 = f0 + 1;
						float f1 = 1f;
						// Swapping the weights keeps the label nearest the point that is not
						// dragged. Example: a 238 pixel line gives f0 = 1, so the label sits at
						// the midpoint, and longer lines push it further toward the fixed end.
						if (DraggedPointIndex == 2) {
							f1 = f0;
							f0 = 1f;
						}
						float f3 = 1f / (f2);
						label_x = (int)((x1 * f0 + x2 * f1) * f3);
						label_y = (int)((y1 * f0 + y2 * f1) * f3);
					}
					// Clipping is widened to the whole bitmap so the label can extend past the
					// EFIS map area.
					g.SetClip(new Rectangle(0, 0, Constants.Width, Constants.Height));

					if(!isQuickDraw) {
						var font = FontScaling.isHighDensity ? FontScaling.Font16Bold : FontScaling.Font14Bold;
						string tText, tText2;
						GeoDistance.GetText(out tText, out tText2);

						string headType = AppState.AppSettings.MagneticBearings ? "magnetic" : "true";
						/// Add the bearing, etc:
						// Truncate to integer bearings:
						string labelText = tText + " (" + tText2 + ")  " + Bearing.Degrees360.ToString("000\u00b0") + " " + headType;
						if (AviationMap.Instance.SnapMeasureToolToNextMouseDown)
							labelText = "Paint.MeasuringDistance";

						var size1 = font.MeasureLine(labelText);
						// The label falls back to the distance alone only when inactive and the
						// full text overflows the line's box in both directions.
						if (!IsActive && size1.Width > dx - 30 && size1.Height > dy - 30) {
							labelText = tText; // Maybe we can fit this part at least
							size1 = font.MeasureLine(labelText);
						}
						//x, y: the left, top part of the label
						label_x -= size1.Width / 2;
						label_y -= size1.Height / 2;

						var r = new Rectangle(label_x, label_y, size1.Width + 10, size1.Height + 5);
						// Without EFIS the label is always drawn; with EFIS it is drawn only if it
						// touches the map area.
						bool drawRect = !EFIS.Instance.IsActive;

						// Keep the label from being drawn outside the visible map area.
						if (!drawRect) {
							var mapArea = EFIS.Instance.GetMapArea();
							if (mapArea.IntersectsWith(r))
								drawRect = true;
						}

						if (drawRect) {
							// Make the rectangle at least one pixel taller than the text so it looks a little like a button.
							g.FillRectangle(labelBackgroundBrush, r);
							g.DrawRectangle(outlinePen, r);
							r.Y += 2;   //Make the text located at the very center of r
							BitmapFont.FontRenderer.DrawTextInRectangleFlagged(labelText, font, b, iColors.Black, r, true, 1f);
						}
					}
				}
				// The return value reports whether the tool is active, even when nothing was
				// drawn.
				return IsActive;
			}
		}
	}
}
