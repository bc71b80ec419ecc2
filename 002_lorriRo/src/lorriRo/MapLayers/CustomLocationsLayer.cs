/*
 * Lays out and draws custom-location labels on the map, each with a triangular pointer and a dot
 * at its anchor. Render picks one highlighted location and places each visible label beside its
 * point, trying four corners and moving further out until a spot does not intersect labels already
 * placed this pass. It then draws the overlap markers, pointers and dots, and finally the label
 * bitmaps inside Lock. RenderLabel rebuilds a location's cached bitmap on demand. DrawHighlight
 * runs later through the map's deferred draw action to frame the highlighted label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

using lorriRo.Data;
using lorriRo.Utils;

namespace lorriRo.MapLayers
{
	public class CustomLocationsLayer : Map.VectorLayer
	{
		/// <summary>
		/// The highlight frame is drawn twice: this 7-pixel pen first, then the 3-pixel inner pen
		/// over the same rectangle, giving a two-tone border.
		/// </summary>
		private static ThemedPen highlightOuterPen = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Light), 7f);

		private static ThemedPen highlightInnerPen = new ThemedPen(new iColor(iColors.Orange_Lighter, iColors.Orange_Dark), 3f);

		/// <summary>
		/// Set during the locked draw pass in Render and read by DrawHighlight; it is null when no
		/// highlighted label was placed.
		/// </summary>
		private lorriRo.Data.CustomLocation highlightedLocation;

		/// <summary>
		/// Scratch triangle reused for each pointer: the two base points on the label edge, then
		/// the anchor point.
		/// </summary>
		private Point[] leaderPolygon = new Point[3];

		/// <summary>
		/// Labels placed in the current pass, in placement order; IsAreaFree and FindOverlapping
		/// test new rectangles only against these.
		/// </summary>
		private List<lorriRo.Data.CustomLocation> renderedLocations = new List<lorriRo.Data.CustomLocation>();

		public object Lock = new object();

		public override bool Enabled
		{
			get
			{
				// The setter stores the value even while locations are hidden, so the stored state
				// comes back once the setting is switched on again.
				return AppState.AppSettings.AreCustomLocationsShown ? base.Enabled : false;
			}
			set
			{
				base.Enabled = value;
			}
		}

		public CustomLocationsLayer(Map.VectorLayer.Type layerType)
			: base(layerType)
		{
		}

		public override void Render(Map map)
		{
			renderedLocations.Clear();
			Point screenPt = default(Point);
			int offsetX = 1;
			int offsetY = 0;
			bool placed = false;
			Rectangle rectangle = default(Rectangle);
			int boxWidth = 0;
			int boxHeight = 0;
			lorriRo.Data.CustomLocation curhighlight = null;
			// The highlight comes from the first of these that applies: the visible locations
			// form, the visible editor, or the airport layer's target. The target counts only in
			// default view and when the layer is positioned exactly on it.
			if (CustomLocationsForm.Current != null && CustomLocationsForm.Current.Visible)
			{
				curhighlight = CustomLocationsForm.Current.SelectedLocation;
			}
			else if (LocationEditor.ActiveEditor != null && LocationEditor.ActiveEditor.Visible)
			{
				curhighlight = LocationEditor.ActiveEditor.EditedLocation;
			}
			else if (AppServices.AppSettings.IsRunning)
			{
				AirportMapLayer airportLayer = AirportMapLayer.ActiveInstance;
				lorriRo.Data.CustomLocation target = airportLayer.Target as lorriRo.Data.CustomLocation;
				if (target != null && airportLayer.CurrentMode is AirportMapLayer.DefaultView && airportLayer.Position == target.Location)
				{
					curhighlight = target;
				}
			}
			IEnumerable<lorriRo.Data.CustomLocation> enumerable = (CustomLocationsForm.Current == null || !CustomLocationsForm.Current.Visible) ? lorriRo.Data.CustomLocation.Controller.Instance.GetAllVisible(true, curhighlight) : CustomLocationsForm.Current.CurrentGroup.GetAllVisible(true, curhighlight);
			int minTouchSize = Constants.IsCompactLayout ? 28 : 34;
			int maxDisplayLoops = lorriRo.Data.CustomLocation.MaxDisplayLoops;
			int overflowCount = 0;
			Rectangle screenRect = new Rectangle(0, 0, Constants.Width, Constants.Height);
			bool firstSeen = false;
			foreach (lorriRo.Data.CustomLocation item in enumerable)
			{
				// The first item is always laid out; any later item equal to the highlight is
				// skipped, so it is handled at most once.
				if (firstSeen)
				{
					if (curhighlight == item)
					{
						continue;
					}
				}
				else
				{
					firstSeen = true;
				}
				bool inView = map.MapInfo.GeoPoly.ContainsGeoPoint(item.Location);
				item.Overlapped = null;
				if (!inView)
				{
					item.RenderedRectangle = default(Rectangle);
					item.ExpandedRenderedRectangle = default(Rectangle);
				}
				else
				{
					// The bitmap is rebuilt when flagged dirty, when none exists, or when the name
					// differs from the text it was last drawn with.
					if (item.IsRenderedLabelDirty || item.RenderedLabel == null || item.Name != item.RenderedName)
					{
						RenderLabel(item, item.Size.Template, map);
					}
					if (item.RenderedLabel != null)
					{
						int height = item.RenderedLabel.Height;
						int width = item.RenderedLabel.Width;
						boxWidth = width + 2;
						boxHeight = height + 1;
						// Candidate rectangles move away from the anchor by a quarter of the box
						// height per round. Example: a 15-pixel label gives boxHeight 16 and step
						// 4, so offsetY goes 15, 19, 23 and so on.
						int step = boxHeight >> 2;
						screenPt = Map.Drawing.CoordToScreenPoint(item.Location, map.Projection);
						offsetX = 1;
						offsetY = 15;
						int attempts = 0;
						while (true)
						{
							rectangle = new Rectangle(screenPt.X + offsetX, screenPt.Y - offsetY - height, boxWidth, boxHeight);
							placed = IsAreaFree(ref rectangle);
							if (!placed)
							{
								rectangle = new Rectangle(screenPt.X + offsetX, screenPt.Y + offsetY, boxWidth, boxHeight);
								placed = IsAreaFree(ref rectangle);
							}
							if (!placed)
							{
								rectangle = new Rectangle(screenPt.X - width - offsetX, screenPt.Y - offsetY - height, boxWidth, boxHeight);
								placed = IsAreaFree(ref rectangle);
							}
							if (!placed)
							{
								rectangle = new Rectangle(screenPt.X - width - offsetX, screenPt.Y + offsetY, boxWidth, boxHeight);
								placed = IsAreaFree(ref rectangle);
							}
							if (placed)
							{
								break;
							}
							attempts++;
							if (attempts > maxDisplayLoops)
							{
								// Fallback after maxDisplayLoops rounds, using the last offsetY
								// tried. Bit 0 of overflowCount chooses right or left and bit 1
								// chooses below or above; the count carries over between items. If
								// the blocking label has no overlap marker yet, this item is
								// recorded on it and left unplaced.
								for (int tries = 4; tries > 0; tries--)
								{
									rectangle = new Rectangle(((overflowCount & 1) == 0) ? (screenPt.X + offsetX) : (screenPt.X - width - offsetX), ((overflowCount & 2) == 0) ? (screenPt.Y + offsetY) : (screenPt.Y - offsetY - height), boxWidth, boxHeight);
									lorriRo.Data.CustomLocation overlapped = FindOverlapping(ref rectangle);
									if (overlapped == null)
									{
										placed = true;
										break;
									}
									overflowCount++;
									if (overlapped.Overlapped == null)
									{
										overlapped.Overlapped = item;
										break;
									}
								}
								break;
							}
							offsetY += step;
						}
						// A label is kept only if it lies fully on screen; otherwise its
						// rectangles are cleared.
						if (placed && screenRect.Contains(rectangle))
						{
							item.RenderedRectangle = rectangle;
							// The touch rectangle is grown to minTouchSize around its centre.
							// Example: height 16 with a minimum of 34 gives extra 18, so Y moves
							// up 9 and the height becomes 34.
							int extraHeight = minTouchSize - rectangle.Height;
							if (extraHeight > 1)
							{
								rectangle.Y -= extraHeight >> 1;
								rectangle.Height += extraHeight;
							}
							int extraWidth = minTouchSize - rectangle.Width;
							if (extraWidth > 1)
							{
								rectangle.X -= extraWidth >> 1;
								rectangle.Width += extraWidth;
							}
							item.ExpandedRenderedRectangle = rectangle;
							renderedLocations.Add(item);
							continue;
						}
						item.RenderedRectangle = default(Rectangle);
						item.ExpandedRenderedRectangle = default(Rectangle);
					}
				}
			}
			int leaderInset = Constants.IsCompactLayout ? 7 : 9;
			int dotRadius = Constants.IsCompactLayout ? 3 : 4;
			int dotSize = 2 * dotRadius;
			// Only the size matters here; the position is reset for each location below.
			Rectangle dotRect = new Rectangle(screenPt.X - dotRadius, screenPt.Y - dotRadius, dotSize, dotSize);
			foreach (lorriRo.Data.CustomLocation location in renderedLocations)
			{
				screenPt = Map.Drawing.CoordToScreenPoint(location.Location, map.Projection);
				int edgeY;
				// The pointer leaves from the label's bottom row when the anchor is below the
				// label's top, and from the top row otherwise. It sits leaderInset in from the
				// edge nearest the anchor horizontally.
				if (screenPt.Y > location.RenderedRectangle.Y)
				{
					edgeY = location.RenderedRectangle.Y + location.RenderedLabel.Height - 1;
				}
				else
				{
					edgeY = location.RenderedRectangle.Y;
				}
				int startX;
				int endX;
				if (screenPt.X < location.RenderedRectangle.X)
				{
					startX = location.RenderedRectangle.X + leaderInset;
					endX = startX + leaderInset;
				}
				else
				{
					startX = location.RenderedRectangle.X + location.RenderedLabel.Width - leaderInset;
					endX = startX - leaderInset;
				}
				location.RenderedErasePt1 = new Point(startX, edgeY);
				location.RenderedErasePt2 = new Point(endX, edgeY);
				leaderPolygon[0] = location.RenderedErasePt1;
				leaderPolygon[1] = location.RenderedErasePt2;
				leaderPolygon[2] = new Point(screenPt.X, screenPt.Y);
				// A label that hides another gets a rectangle in that location's colour behind it.
				// The rectangle is 2 wider and 1 taller than the bitmap, so with the X+2, Y+3
				// shift it shows 2 pixels past the label's right and bottom edges.
				if (location.Overlapped != null)
				{
					Rectangle overlapRect = location.RenderedRectangle;
					overlapRect.X += 2;
					overlapRect.Y += 3;
					overlapRect.Width -= 2;
					overlapRect.Height -= 2;
					map.ImageManager.BaseImageG.FillRectangle(location.Overlapped.Color.Tint, overlapRect);
					map.mapGraphics.FillRectangle(location.Overlapped.Color.Tint, overlapRect);
					map.ImageManager.BaseImageG.DrawRectangle(location.Overlapped.Color.Outline, overlapRect);
				}
				map.ImageManager.BaseImageG.FillPolygon(location.Color.Tint, leaderPolygon);
				map.mapGraphics.FillPolygon(location.Color.Tint, leaderPolygon);
				map.ImageManager.BaseImageG.DrawPolygon(location.Color.Outline, leaderPolygon);
				dotRect.X = screenPt.X - dotRadius;
				dotRect.Y = screenPt.Y - dotRadius;
				map.ImageManager.BaseImageG.FillEllipse(location.Color.Tint, dotRect);
				map.ImageManager.BaseImageG.DrawEllipse(location.Color.Outline, dotRect);
			}
			// Label bitmaps are drawn under the same Lock object that RenderLabel takes while it
			// replaces or redraws them.
			lorriRo.Lock.Execute(Lock, StringTable.Lookup(250090), delegate
			{
				highlightedLocation = null;
				for (int j = 0; j < renderedLocations.Count; j++)
				{
					lorriRo.Data.CustomLocation customLocation = renderedLocations[j];
					map.ImageManager.BaseImageG.DrawImage(customLocation.RenderedLabel, customLocation.RenderedRectangle.X, customLocation.RenderedRectangle.Y);
					map.mapGraphics.DrawImage(customLocation.RenderedLabel, customLocation.RenderedRectangle.X, customLocation.RenderedRectangle.Y);
					screenPt = Map.Drawing.CoordToScreenPoint(customLocation.Location, map.Projection);
					// For every label but the highlighted one, a line in the label's colour covers
					// the outline between the pointer's base points, joining the triangle to the
					// label.
					if (customLocation != curhighlight)
					{
						map.ImageManager.BaseImageG.DrawLine(customLocation.Color.Brush, customLocation.RenderedErasePt1.X, customLocation.RenderedErasePt1.Y, customLocation.RenderedErasePt2.X, customLocation.RenderedErasePt2.Y);
						map.mapGraphics.DrawLine(customLocation.Color.Brush, customLocation.RenderedErasePt1.X, customLocation.RenderedErasePt1.Y, customLocation.RenderedErasePt2.X, customLocation.RenderedErasePt2.Y);
					}
					else
					{
						highlightedLocation = customLocation;
						map.DeferredDrawAction += new Action(DrawHighlight);
					}
				}
			});
		}

		private void DrawHighlight()
		{
			if (highlightedLocation == null)
			{
				return;
			}
			Map instance = Map.Instance;
			Rectangle renderedRectangle = highlightedLocation.RenderedRectangle;
			// Only the top and left edges move out by 3; the right and bottom edges of
			// RenderedRectangle stay where they are.
			renderedRectangle.Y -= 3;
			renderedRectangle.X -= 3;
			renderedRectangle.Height += 3;
			renderedRectangle.Width += 3;
			instance.ImageManager.BaseImageG.DrawRectangle(highlightOuterPen, renderedRectangle);
			instance.mapGraphics.DrawRectangle(highlightOuterPen, renderedRectangle);
			instance.ImageManager.BaseImageG.DrawRectangle(highlightInnerPen, renderedRectangle);
			instance.mapGraphics.DrawRectangle(highlightInnerPen, renderedRectangle);
		}

		/// <summary>
		/// Returns true when no label placed so far intersects the area, including when none are
		/// placed. It tests against RenderedRectangle, not the expanded touch rectangle.
		/// </summary>
		private bool IsAreaFree(ref Rectangle area)
		{
			using (List<lorriRo.Data.CustomLocation>.Enumerator enumerator = renderedLocations.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					lorriRo.Data.CustomLocation current = enumerator.Current;
					if (!current.RenderedRectangle.IntersectsWith(area))
					{
						continue;
					}
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the earliest placed label whose rectangle intersects the area, or null.
		/// </summary>
		private lorriRo.Data.CustomLocation FindOverlapping(ref Rectangle area)
		{
			using (List<lorriRo.Data.CustomLocation>.Enumerator enumerator = renderedLocations.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					lorriRo.Data.CustomLocation current = enumerator.Current;
					lorriRo.Data.CustomLocation result;
					if (current.RenderedRectangle.IntersectsWith(area))
					{
						result = current;
						return result;
					}
				}
			}
			return null;
		}

		private void RenderLabel(lorriRo.Data.CustomLocation location, BitmapFont font, Map map)
		{
			// The flag is cleared before the bitmap is rebuilt.
			location.IsRenderedLabelDirty = false;
			lorriRo.Lock.Execute(Lock, StringTable.Lookup(250056), delegate
			{
				lorriRo.Data.CustomLocation.Group group = location.GetGroup();
				AlphaBitmap icon = group.ShowIcon ? location.IconType.Icon.Bitmap : null;
				int iconY = 1;
				bool hasIcon = icon != null;
				// With text hidden, the name is replaced by an empty string, and that empty text
				// is stored as RenderedName.
				string text = group.ShowText ? location.Name : "";
				Size textSize;
				Size size;
				int textX = 0;
				if (text != "")
				{
					textSize = font.MeasureLine(text);
					textSize.Height += 1;
					if (location.Size.Size <= 15)
					{
						// The width is text width plus 4 (small sizes) or plus 5, rounded down to
						// even. Example: width 37 gives 40 for small sizes and 42 otherwise. Small
						// sizes are also 2 pixels shorter.
						size = new Size(((textSize.Width + 4) >> 1) << 1, textSize.Height - 2);
					}
					else
					{
						size = new Size(((textSize.Width + 5) >> 1) << 1, textSize.Height);
					}
				}
				else
				{
					textSize = default(Size);
					size = new Size(2, 2);
				}
				// The icon raises the height to the icon height plus 2 if needed, or else is
				// centred vertically; its width is added on the right.
				if (hasIcon)
				{
					int iconHeight = icon.Height + 2;
					if (size.Height < iconHeight)
					{
						size.Height = iconHeight;
					}
					else
					{
						iconY = (size.Height - icon.Height) >> 1;
					}
					size.Width += icon.Width;
				}
				// The cached bitmap is reused only when its size matches; otherwise it is disposed
				// and recreated.
				if (location.RenderedLabel != null && (location.RenderedLabel.Width != size.Width || location.RenderedLabel.Height != size.Height))
				{
					location.RenderedLabel.Dispose();
					location.RenderedLabel = null;
				}
				if (location.RenderedLabel == null)
				{
					location.RenderedLabel = Bitmaps.Create(StringTable.Lookup(250660), size.Width, size.Height, Bitmaps.PixelFormat);
				}
				location.RenderedFont = font;
				location.RenderedName = text;
				location.IsNightMode = AppState.IsNightMode;
				using (Graphics graphics = Graphics.FromImage(location.RenderedLabel))
				{
					graphics.FillRectangle(location.Color.Tint, 0, 0, size.Width, size.Height);
					textX = location.Size.Size >> 4;
					// The text is inset horizontally by Size/16 and raised by (Size-2)/8 from the
					// vertical centre. Example: size 16 gives x 1 and a 1-pixel lift.
					BitmapFont.FontRenderer.DrawTextInBox(text, font, location.RenderedLabel, location.Color.Highlight, textX, ((size.Height - textSize.Height) >> 1) - ((location.Size.Size - 2) >> 3), textSize.Width + 2, textSize.Height, 0.84f);
					if (hasIcon)
					{
						Rectangle iconRect = new Rectangle(size.Width - icon.Width - 1, iconY, icon.Width, icon.Height);
						graphics.DrawImage(icon.Bitmap, iconRect);
					}
					// The outline uses the last pixel row and column, which Render's pointer lines
					// paint over.
					graphics.DrawRectangle(location.Color.Outline, 0, 0, size.Width - 1, size.Height - 1);
				}
			});
		}
	}
}
