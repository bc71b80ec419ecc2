/*
 * Represents one freehand pen or highlighter stroke as geographic points plus pen width, palette
 * color index and opacity. While drawing, AddPathPoint filters and straightens incoming points.
 * OnCommandCompleted then collapses tiny strokes to a dot and trims the point array to PathCount,
 * which Serialize needs because it writes every array element after the count. Deserialize reads
 * the same byte order. Render projects the points to screen and draws them in styles set by the
 * static dark, outline and highlight flags, while FindDistanceBaseUnitsSquared and GetBounds
 * support hit testing and bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;




namespace lorriRo.Sketching
{
	public class SketchCommand_Lines : ISketchCommand
	{		
		
		#region Data

		/// <summary>
		/// PathCount is a byte, so 255 is also the largest count it can hold; AddPathPoint refuses
		/// points once this is reached.
		/// </summary>
		public const int MaxPathPoints = 255;


		// Saved data:
		public byte PenWidth;
		/// <summary>
		/// Index into layer.PenColors or layer.HighlighterColors, chosen by IsHighlighter.
		/// </summary>
		public byte PenColorIndex;
		public byte PenOpacity;
		/// <summary>
		/// Number of valid entries at the front of points; only Serialize reads past it, by writing
		/// the whole array.
		/// </summary>
		public byte PathCount;
		/// <summary>
		/// Starts at full capacity for live drawing; OnCommandCompleted and Deserialize replace it
		/// with an array exactly PathCount long.
		/// </summary>
		Coordinate[] points = new Coordinate[MaxPathPoints];

		// Transients:
		public byte ScaledPenWidth;
		public byte ScaledDotWidth;
		/// <summary>
		/// Static and shared by every instance; AddPathPoint switches to it without copying when a
		/// trimmed array is full.
		/// </summary>
		static Coordinate[] sharedPoints = new Coordinate[MaxPathPoints];
		Point[] screenPoints;
		/// <summary>
		/// Last points that AddPathPoint dropped as lying on a straight run, re-checked against
		/// each new point until a bend clears them.
		/// </summary>
		List<Coordinate> pendingPoints = new List<Coordinate>();

		// Rendering settings:
		public static bool IsDarkMode = false;
		public static uint HighlightThreshold = 252;
		public static bool IsOutlineMode = false;
		#endregion
		#region Construction

		#endregion
		#region Command Interface

		public SketchCommandType CommandType { get { return SketchCommandType.Lines; } }
		bool isErased;
		public bool IsErased { get { return isErased; } set { isErased = value; } }
		/// <summary>
		/// Width doubles as the pen-type flag: widths of 11 and up use the highlighter palette and
		/// drawing.
		/// </summary>
		public bool IsHighlighter { get { return PenWidth > 10; } }
		public bool UsesGraphics { get { return false; } }
		public bool ShouldBeSerialized { get { return !IsErased; } }
		/// <summary>
		/// Must follow OnCommandCompleted, whose trimming makes the element count equal the
		/// PathCount written here.
		/// </summary>
		void ISketchCommand.Serialize(BinaryWriter writer)
		{
			writer.Write(PenWidth);
			writer.Write(PenColorIndex);
			writer.Write(PenOpacity);
			writer.Write(PathCount);
			Coordinate[] pathPoints = points;
			for(int i = 0; i < pathPoints.Length; i++)
			{
				Coordinate pathCoordinate = pathPoints[i];
				pathCoordinate.SerializeBaseUnits(writer);
			}
		}
		/// <summary>
		/// The array is sized exactly to PathCount, so a later AddPathPoint finds it full.
		/// </summary>
		public static SketchCommand_Lines Deserialize(BinaryReader reader)
		{
			SketchCommand_Lines result = new SketchCommand_Lines();
			result.PenWidth = reader.ReadByte();
			result.PenColorIndex = reader.ReadByte();
			result.PenOpacity = reader.ReadByte();
			result.PathCount = reader.ReadByte();
			int pathCount = result.PathCount;
			result.points = new Coordinate[pathCount];
			for(int i = 0; i < pathCount; i++)
			{
				result.points[i] = Coordinate.FromDeserialization(reader);
			}
			result.IsErased = false;
			return result;
		}

		////////////////////////////////////////////////////////////////////////////////////////////
		// Erasure:

		public bool AddPathPoint(Coordinate coord)
		{
			// Ignore if line is maxed-out:

			if(PathCount >= MaxPathPoints)
				return false;

			#region Discard if too close to the new point

			// Discard if too close to the new point:

			if(PathCount >= 1)
			{
				// Feet per screen pixel at the new point, so the thresholds below stay constant in
				// pixels at any zoom.
				Distance pixelSize = AviationMap.Instance.ApproxDistancePerPixelX(coord);

				const int MaxExclusionPixels = 14;
				// Half the pen width plus one, capped at 14: a width of 8 gives 5 pixels, a width
				// of 40 gives 21, which is cut to 14.
				int discardPixels = 1 + (ScaledPenWidth >> 1);
				if(discardPixels > MaxExclusionPixels)
					discardPixels = MaxExclusionPixels;
				int discardDistanceFeet = discardPixels * pixelSize.Feet;

				Coordinate finalPathPoint;
				if(PathCount == 1)
					finalPathPoint = points[0];
				else
					finalPathPoint = points[PathCount - 1];
				Distance distanceFromFinalPoint = Utilities.Geo.FindDistance(coord, finalPathPoint, false);
				// Reports success although nothing is stored.
				if(distanceFromFinalPoint.Feet < discardDistanceFeet)
					return true;

				#region Find the intersection, remove any thrown-out points and install the new one
				// With two or more points, the last one is tested for lying on the straight run
				// from the point before it to the new point.
				if(PathCount >= 2)
				{
					IsErased = false;

					bool deletedInbetweenPoints = true;

					// We need the "true" direction of the previous line segment, so we use a very long base:
					MathUtil.DistanceFromLineCalculator lineCalculator = new MathUtil.DistanceFromLineCalculator(points[PathCount - 2], coord, Coordinate1.FromBaseUnits(1966080), true);
					// Adding the last point means the loop re-checks every earlier point dropped
					// from this run as well.
					pendingPoints.Add(finalPathPoint);

					Coordinate intersection = Coordinate.Null;
					// Only a pending point at least the discard distance off the new line can
					// become the replacement corner.
					int mindistance = discardDistanceFeet;

					foreach(Coordinate p in pendingPoints)
					{
						Coordinate line_intersect;

						IntegerFloats.Scalar10 percentToIntersection = lineCalculator.FindNormalizedDistanceFromStartLocation(p, out line_intersect);
						// A projection outside the open range 0 to 1024 stops the scan and keeps
						// the last point.
						if(percentToIntersection._Units <= 0 || percentToIntersection._Units >= 1024)
						{
							deletedInbetweenPoints = false;
							break;
						}

						Distance distance = Utilities.Geo.FindDistance(p, line_intersect, false);
						if(distance.Feet < mindistance)
							continue;

						// The farthest qualifying pending point becomes the corner and blocks
						// removal.
						mindistance = distance.Feet;
						intersection = p;
						deletedInbetweenPoints = false;
					}
					// Reached only when every pending point projects inside the segment within the
					// discard distance; the last point is dropped but stays pending.
					if(deletedInbetweenPoints)						// (truncates starting at pointindex)
						PathCount--;
					else
					{
						// A bend was found: the run restarts, and the last point is replaced by
						// the farthest pending point if one qualified.
						pendingPoints.Clear();
						if(intersection.IsValid)
							points[PathCount - 1] = intersection;

					}
				}
				#endregion
			}
			#endregion

			// Only an array trimmed by OnCommandCompleted or Deserialize can be full here; the
			// switch sets IsErased, so this stroke is no longer serialized.
			if(PathCount >= points.Length)
			{
				points = sharedPoints;
				IsErased = true;
			}

			points[PathCount] = coord;
			PathCount++;
			return true;
		}

		/// <summary>
		/// A segment whose projection parameter lies within 0 to 1024 inclusive is measured to its
		/// foot point; an end point is measured only when its incoming segment missed, and the
		/// first point always is.
		/// </summary>
		public int FindDistanceBaseUnitsSquared(Coordinate coord, int bitShifts, int pixelSizeBU)
		{
			Coordinate closestPoint = Coordinate.Null;
			long minDistanceBUS = long.MaxValue;

			bool hitwasnearest;

			Coordinate endPointPrevious = Coordinate.Null;
			Coordinate1 longIncrementY = Coordinate1.FromDegrees(10);

			for(int i = 0; i < PathCount; i++)
			{
				Coordinate endPoint = points[i];
				hitwasnearest = true;
				if(endPointPrevious.IsValid)
				{
					MathUtil.DistanceFromLineCalculator lineCalculator = new MathUtil.DistanceFromLineCalculator(endPointPrevious, endPoint, longIncrementY, true);
					lineCalculator.InitializeForFindingIntersections();

					Coordinate intersectionLocation;
					IntegerFloats.Scalar10 percentToIntersection = lineCalculator.FindNormalizedDistanceFromStartLocation(coord, out intersectionLocation);

					if(percentToIntersection._Units >= 0 && percentToIntersection._Units <= 1024)
					{
						hitwasnearest = false;

						long testDistanceBUS = Utilities.Geo.FindDistance_SquaredUnits(coord, intersectionLocation);

						if(testDistanceBUS < minDistanceBUS)
						{
							minDistanceBUS = testDistanceBUS;
							closestPoint = intersectionLocation;
						}
					}
				}
				endPointPrevious = endPoint;
				if(hitwasnearest)
				{
					long testDistanceBUS = Utilities.Geo.FindDistance_SquaredUnits(coord, endPoint);
					if(testDistanceBUS < minDistanceBUS)
					{
						minDistanceBUS = testDistanceBUS;
						closestPoint = endPoint;
					}
				}
			}

			// An empty stroke never sets closestPoint, so it reports the largest distance.
			if(closestPoint.IsNull)
				return int.MaxValue;

			// Compensate for the error potential of our estimation:

			long errorSquared = ScaledPenWidth * pixelSizeBU * 3 >> 3;
			errorSquared *= errorSquared;								// (squared)

			minDistanceBUS -= errorSquared;

			if(bitShifts > 0)
				minDistanceBUS >>= bitShifts;

			// The clamp keeps large distances within int after any shift.
			if(minDistanceBUS >= int.MaxValue)
				minDistanceBUS = int.MaxValue;
			return (int)minDistanceBUS;
		}

		public Coordinate FinalPathPoint()
		{
			if(PathCount < 1) return Coordinate.Null;
			return points[PathCount - 1];
		}

		public void OnCommandCompleted()
		{
			// Short strokes whose points all lie close to the first point are reduced to a single dot,
			// and the path array is trimmed to the points actually used.

			IsErased = false;

			if(PathCount <= 4)
			{
				int discardWidthHeight;
				// The dot threshold grows by one pixel per 8 of pen width: a normal screen with
				// width 16 gives 9 + 2 = 11 pixels.
				if(Constants.IsCompactLayout)
					discardWidthHeight = 6 + (ScaledPenWidth >> 3);
				else
					discardWidthHeight = (Constants.IsSmallScreen ? 15 : 9) + (ScaledPenWidth >> 3);

				Distance pixelSize = AviationMap.Instance.ApproxDistancePerPixelX(points[0]);
				int discardDistanceFeet = discardWidthHeight * pixelSize.Feet;

				bool leavealonebiggerthansize = false;
				// Any point at least that far from the first keeps the stroke as drawn.
				for(int i = 1; i < PathCount; i++)
				{
					Distance distance = Utilities.Geo.FindDistance(points[0], points[i], false);
					if(distance.Feet < discardDistanceFeet)
						continue;
					leavealonebiggerthansize = true;
					break;
				}
				if(!leavealonebiggerthansize)
					PathCount = 1;
			}

			// After this trim Serialize can write the array whole, and the next AddPathPoint
			// switches to sharedPoints.
			Coordinate[] newarr = new Coordinate[PathCount];
			Array.Copy(points, newarr, PathCount);
			points = newarr;
		}
		#endregion
		#region Rendering

		/// <summary>
		/// The while loop runs only when PathCount is positive and ends after one pass.
		/// </summary>
		public void Render(SketchLayer layer, Map map, BitmapData imageData, uint[] highlighterMask)
		{
			try
			{
				byte actualPathCount = PathCount;
				while(actualPathCount > 0)
				{
					if(IsOutlineMode && PenWidth == 0) return;

					ImageUtility.Color565 color = (IsHighlighter ? layer.HighlighterColors : layer.PenColors)[PenColorIndex].Color;
					Color modeColor = IsDarkMode ? Color.White : Color.Black;

					// Convert array so that ImageUtility can use it:
					Map.Drawing.FastGeopointArraytoPointArray(points, ref screenPoints, map.Projection, PathCount);

					if(IsHighlighter)
					{
						// Highlighter dot width is 2 plus five eighths of ScaledDotWidth, so 16
						// gives 12.
						if(PathCount == 1)
						{
							// Render dot:
							int dotwidth = 2 + (ScaledDotWidth * 5 >> 3);

							ImageUtility.DrawTransparentDots(imageData, color, screenPoints, dotwidth, highlighterMask, IsDarkMode, HighlightThreshold, modeColor);
						}
						else 
						{
							// Render lines, and then some dots to give everything a nice, soft look:
							ImageUtility.DrawTransparentLines(imageData, color, screenPoints, ScaledDotWidth, highlighterMask, IsDarkMode, HighlightThreshold, modeColor);

							int dotWidth = 1 + (ScaledDotWidth >> 1);

							ImageUtility.DrawTransparentDots(imageData, color, screenPoints, dotWidth, highlighterMask, IsDarkMode, HighlightThreshold, modeColor);
							
						}
					}
					else
					{
						if(PathCount == 1)
						{
							// Pen dot diameter is ScaledDotWidth plus one, with one more on small
							// screens.
							int cutDotDiameter = 1 + (ScaledDotWidth);
							if(Constants.IsSmallScreen)
								cutDotDiameter++;

							if(IsOutlineMode)
							{
								// The outline ring grows with dot size: 1 up to diameter 2, 3 from
								// 10, else 2; a diameter of 5 draws a black dot of 7.
								int outlineDiameter = cutDotDiameter <= 2 ? 1 : cutDotDiameter >= 10 ? 3 : 2;

								// Draw the outline dot:
								cutDotDiameter += outlineDiameter;
								ImageUtility.DrawTransparentDots(imageData, ImageUtility.Color565.Black, screenPoints, cutDotDiameter, null, IsDarkMode, HighlightThreshold, modeColor);
							}
							else
							{
								
								if(map.isPanningMap)
								{
									
									// While panning the dot shrinks to a quarter, but never below
									// 1 pixel.
									cutDotDiameter >>= 2;
									if(cutDotDiameter < 1)
										cutDotDiameter = 1;
								}

								// Draw the colored dot:
								ImageUtility.DrawTransparentDots(imageData, color, screenPoints, cutDotDiameter, null, IsDarkMode, HighlightThreshold, modeColor);
							}

						}
						else
						{
							if(IsOutlineMode)
							{
								// Outline lines are 2 or 4 pixels wider than the pen; the black
								// joint dots take (width + outline) >> 1 by operator precedence.
								int outlineDiamter = ScaledPenWidth >= 4 ? 4 : 2;

								if(ScaledPenWidth > 2)
									ImageUtility.DrawTransparentDots(imageData, ImageUtility.Color565.Black, screenPoints, ScaledPenWidth + outlineDiamter >> 1, null, IsDarkMode, HighlightThreshold, modeColor, 1);

								ImageUtility.DrawLines(imageData, ImageUtility.Color565.Black, screenPoints, ScaledPenWidth + outlineDiamter, false);
							}
							else
							{
								if(ScaledPenWidth >= 4)
									if(!map.isPanningMap)
										// Because we do this, larger pens have fewer edge artifacts (except at bends):
										ImageUtility.DrawTransparentDots(imageData, color, screenPoints, ScaledPenWidth >> 1, null, IsDarkMode, HighlightThreshold, modeColor, 1);

								byte smallestpenwidth = ScaledPenWidth;
								// Panning draws thin lines: 1 pixel below width 5, otherwise 2.
								if(map.isPanningMap)
									smallestpenwidth = smallestpenwidth < 5 ? (byte)1 : (byte)2;
								ImageUtility.DrawLines(imageData, color, screenPoints, smallestpenwidth, false);
							}

						}
					}


					
				actualPathCount = 0;
				}

			}
			catch(Exception e)
			{
				Log.Error("Rendering", new object[] { this, e });
				
				// Later renders then use palette entry 0.
				PenColorIndex = 0;
			}
		}
		#endregion
		#region Undo

		public void OnUndo() { }
		public void OnRedo() { }
		#endregion
		#region Bounds

		/// <summary>
		/// Null for an empty stroke; otherwise a rectangle grown from the first point to cover
		/// every stored point.
		/// </summary>
		public GeoRectangle? GetBounds()
		{
			if(PathCount < 1)
				return null;

			Coordinate citfirst = points[0];
			GeoRectangle result = new GeoRectangle(citfirst, citfirst);
			for(int i = 1; i < PathCount; i++)
			{
				Coordinate location = points[i];
				result.ExtendIfNeeded(location);
			}
			return result;
		}
		#endregion
	}
}
