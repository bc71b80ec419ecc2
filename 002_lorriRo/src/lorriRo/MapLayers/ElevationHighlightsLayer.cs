/*
 * Draws a terrain highlight overlay that marks ground rising close to a reference altitude, which
 * is either the map's altitude or, while the route is edited, a waypoint's altitude. On each
 * render the layer checks a series of gates and compares the current inputs with those of the last
 * rebuild, so that redrawing is skipped when nothing has changed enough. ElevationSampler picks an
 * elevation grid detail level, aligns it to the view and rates each grid cell.
 * ElevationShapeBuilder turns rating changes between neighbouring cells into screen rectangles and
 * corner triangles. The layer fills these shapes into Bitmap3's per-pixel colour index buffer,
 * which is blended onto the map later. Both nested helpers hold a reference to the layer and read
 * its private fields, so sample counts and the reference altitude must be set before they use
 * them.
 */
using static lorriRo.NavDB;
using lorriRo.Elevations;
using System;
using System.Drawing.Imaging;
using static lorriRo.Utilities.Geo;
using Color=System.Drawing.Color;
using Graphics = System.Drawing.Graphics;
using Image = System.Drawing.Image;

namespace lorriRo.MapLayers
{
	public partial class ElevationHighlightsLayer : Map.VectorLayer
	{
		/// <summary>
		/// Set by the constructor, so it refers to the most recently constructed layer.
		/// </summary>
		public static ElevationHighlightsLayer Instance { get; private set; }
		
		/// <summary>
		/// RenderShapes tests this first; when it is false nothing is built and Render clears the
		/// overlay.
		/// </summary>
		public static bool ShownOnMap => AppState.AppSettings.ShowTerrainOnMap || IsShowForced;
		public static bool IsShowForced;

		/// <summary>
		/// Captured from ElevationHighlightsSettings.Instance at construction, and the sampler
		/// reads the inform and warn buffers from it. RenderShapes reads the static Instance
		/// directly instead.
		/// </summary>
		private ElevationHighlightsSettings settings;

		private int width = Constants.Width;
		private int height = Constants.Height;

		private ThemeBrush vectorBitmap;
		private ThemeBrush blockMaskBitmap;
		/// <summary>
		/// Position matches the colour index used in Bitmap3: 0 has no brush, 1 is the block mask
		/// and 2 is the vector bitmap.
		/// </summary>
		private ThemeBrush[] bitmaps;
		/// <summary>
		/// Latitude counts rows of the rating grid and longitude counts columns; both are written
		/// only through SetSampleCounts.
		/// </summary>
		private int latitudeSampleCount;
		private int longitudeSampleCount;
		/// <summary>
		/// Last valid row and column indices, used by MarkEllipse to clip the ellipse to the grid.
		/// </summary>
		private int maxLatitudeIndex;
		private int maxLongitudeIndex;
		private ElevationSampler sampler;
		private ElevationShapeBuilder shapeBuilder;
		/// <summary>
		/// Altitude that the inform and warn buffers are subtracted from; it is chosen again on
		/// every RenderShapes pass.
		/// </summary>
		private Altitude referenceAltitude;
		private Coordinate gpsLocation;
		private bool lastIsBeingEdited;

		/// <summary>
		/// Starts at -1 so the first rebuild differs from any real scale and computes
		/// movementThreshold.
		/// </summary>
		private int lastScale = -1;
		private Coordinate lastCenterLocation;

		/// <summary>
		/// Inputs recorded at the last full rebuild; RenderShapes compares them with the current
		/// values to decide whether the shapes already drawn can stay.
		/// </summary>
		private int lastDistanceNm;
		/// <summary>
		/// Largest drift of the map centre, per axis in coordinate base units, that does not force
		/// a rebuild.
		/// </summary>
		private Coordinate1 movementThreshold;
		private Altitude lastAltitude;
		private Altitude lastInformBuffer;
		private Angle lastRotation;
		private bool lastCenteredOnGpsFix;
		private FlightPhase lastFlightPhase;

		/// <summary>
		/// Starts true so the first pass rebuilds. Render sets it again whenever drawing fails or
		/// is aborted, so a half-built overlay is never reused.
		/// </summary>
		private bool needsRefresh = true;
		
		private Bitmap3 overlayBitmap;
		
		/// <summary>
		/// Time of the last successful rebuild; it lets RenderShapes hold back altitude-driven
		/// rebuilds for 4000 ms while flying.
		/// </summary>
		private Time lastRenderTime = Time.MinimumValue;

		private Graphics graphics;
		private MapProjection projection;

		/// <summary>
		/// Filled after each sampling pass, from SampledArea spread over the layer's width and
		/// height in pixels.
		/// </summary>
		private double maxLatitudeRadians;
		private double minLongitudeRadians;
		private double latitudeRadiansPerPixel;
		private double longitudeRadiansPerPixel;
		
		/// <summary>
		/// Records the two brushes and the pixel size, then creates the sampler and shape builder
		/// with a reference back to this layer. The ElevationHighlightsSettings instance must
		/// already be set, because it is captured here.
		/// </summary>
		internal ElevationHighlightsLayer(ThemeBrush blockMaskBitmap, ThemeBrush vectorBitmap, int width, int height) : base(Map.VectorLayer.Type.ElevationHighlights)
		{
			MeasureRenderTime = true;
			this.vectorBitmap = vectorBitmap;
			
			this.blockMaskBitmap = blockMaskBitmap;
			bitmaps = new ThemeBrush[] {null, this.blockMaskBitmap, this.vectorBitmap};
			
			settings = ElevationHighlightsSettings.Instance;
			this.height = height;
			this.width = width;
			
			Instance = this;
			sampler = new ElevationSampler(this);
			shapeBuilder = new ElevationShapeBuilder(this);
		}
		
		/// <summary>
		/// x is the number of latitude samples (grid rows) and y the number of longitude samples
		/// (grid columns); the maximum indices are one less than each count.
		/// </summary>
		private void SetSampleCounts(int x, int y)
		{
			latitudeSampleCount = x;
			longitudeSampleCount = y;
			maxLatitudeIndex = latitudeSampleCount - 1;
			maxLongitudeIndex = longitudeSampleCount - 1;
		}
		
		internal GeoRectangle SampledArea => sampler.SampledArea;
		
		public bool IsRendered { get; private set; }
		
		/// <summary>
		/// Publishes whether shapes were drawn. A false result forces a rebuild next time and
		/// empties the overlay. An abort during drawing also forces a rebuild even if shapes were
		/// produced.
		/// </summary>
		public override void Render(Map map)
		{
			IsRendered = RenderShapes(map);
			
			if(!IsRendered)
			{
				needsRefresh = true;
				overlayBitmap.Clear();
			}
			
			if(map.AbortRendering)
			{
				needsRefresh = true;
			}
		}
		
		private bool RenderShapes(Map map)
		{
			// Taken before any gate returns, because Render clears this bitmap whenever the result
			// is false.
			overlayBitmap = map.ElevationsOverlay.BitmapData as Bitmap3;
		
			if(!ShownOnMap)
			{
				return false;
			}
			
			if(!map.ElevationsOverlayLayer.Visible)
			{
				return false;
			}
			
			var flightPhase = FlightPhaseManager.Instance.CurrentPhase;
			
			if(ElevationHighlightsSettings.Instance.DistanceInNauticalMiles <= 0)
			{
				needsRefresh = true;
				return false;
			}
			
			bool isBeingEdited = RouteLayer.Instance != null && RouteLayer.Instance.IsBeingEdited;
			
			// Outside route editing, flight phases ordered at or before Descending draw nothing.
			if(!isBeingEdited && FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Descending)
			{
				return false;
			}
			
			// While the map is being panned, drawing goes on only if the route has an edited
			// waypoint.
			if(map.isPanningMap)
			{
				if(AppState.ActiveFlightPlan.Route.Edited.Waypoint == null)
				{
					return false;
				}
			}
			
			graphics = map.mapGraphics;
			projection = map.Projection;
			
			referenceAltitude = Altitude.Null;
			
			WaypointList activeRoute = AppState.ActiveFlightPlan.Route;
			
			// While editing, ratings refer to the selected waypoint's altitude, or to the first
			// waypoint's altitude when none is selected. Otherwise they refer to the map altitude.
			if(isBeingEdited)
			{
				var selectedWP = activeRoute.SelectedWaypoint;
				
				referenceAltitude = selectedWP != null
					? activeRoute.GetActualWaypointAltitude(selectedWP)
					: activeRoute.GetActualWaypointAltitude(activeRoute.FirstWaypoint);
			}
			else
			{
				referenceAltitude = map.MapInfo.Altitude;
			}

			// A missing reference altitude, or one above 31000 ft, disables the overlay.
			if(referenceAltitude.IsNull || referenceAltitude.Feet > 31000)
			{
				return false;
			}
			
			gpsLocation = map.MapInfo.GpsLocation;
			
			int scale = map.MapInfo.Scale;
			
			bool centeredOnGpsFix = FlightPhaseManager.Instance.IsInFlight && map.MapInfo.CenterOnGpsLocation;
			
			var centerLocation = map.MapInfo.CenterLocation;

			// The shapes already drawn can be kept only if no refresh is pending and the editing
			// state, flight phase, range setting and GPS centring all match the last rebuild.
			if(!needsRefresh
					&& isBeingEdited == lastIsBeingEdited
					&& flightPhase == lastFlightPhase
					&& ElevationHighlightsLayer.ElevationHighlightsSettings.Instance.DistanceInNauticalMiles == lastDistanceNm
					&& centeredOnGpsFix == lastCenteredOnGpsFix)
			{
				if(lastInformBuffer == ElevationHighlightsLayer.ElevationHighlightsSettings.Instance.InformBuffer)
				{
					var epsilonChange = Altitude.FromFeet(Math.Abs(referenceAltitude.Feet - lastAltitude.Feet));
				
					// With 12 or more shapes, a 60 ft change in reference altitude is enough to
					// rebuild; with fewer shapes it takes more than 120 ft. For example, a climb
					// from 4000 to 4100 ft rebuilds 20 shapes but not 5.
					var epsilonThreshold = Altitude.FromFeet(shapeBuilder.ShapeCount >= 12 ? 60 : 120);

					var thresholdExceeded = epsilonChange > epsilonThreshold;
					
					if(thresholdExceeded)
					{
						// While not editing, an altitude change counts only if at least 4000 ms
						// have passed since the last rebuild.
						if(!isBeingEdited && (Time.ApplicationTime - lastRenderTime).Milliseconds < 4000)
						{
							thresholdExceeded = false;
						}
					}
					
					if(!thresholdExceeded)
					{
						if(map.MapInfo.Rotation == lastRotation)
						{
							// Centre drift is measured separately on each axis in base units, and
							// it must stay below movementThreshold on both axes at the same scale
							// for the old shapes to be reused.
							var distanceLt = Math.Abs(centerLocation.Latitude.BaseUnits - lastCenterLocation.Latitude.BaseUnits);
							var distanceLg = Math.Abs(centerLocation.Longitude.BaseUnits - lastCenterLocation.Longitude.BaseUnits);
				
							var distanceThreshold = movementThreshold.BaseUnits;
				
							if(distanceLt < distanceThreshold && distanceLg < distanceThreshold && scale == lastScale)
							{
								// The overlay is left as drawn, and the result depends on whether
								// the last rebuild produced any shapes.
								return shapeBuilder.ShapeCount > 0;
							}
						}
					}
				}
			}
			
			// Scales below 32000 draw nothing. This runs after the reuse check, so it only stops a
			// rebuild.
			if(scale < 32000)
			{
				return false;
			}
			
			// Cleared before the work starts. If a later step fails or is aborted, Render sets it
			// again.
			needsRefresh = false;
			
			DebugTimer.StartEvent(StringTable.Lookup(250677));
			
			overlayBitmap.Clear();
			
			DebugTimer.EndEvent(StringTable.Lookup(250677));
			
			// Recorded before sampling, so an early return below still counts these inputs as the
			// last state. needsRefresh from Render then forces the rebuild.
			lastFlightPhase = flightPhase;
			lastDistanceNm = ElevationHighlightsLayer.ElevationHighlightsSettings.Instance.DistanceInNauticalMiles;
			lastIsBeingEdited = isBeingEdited;
			lastAltitude = referenceAltitude;
			lastInformBuffer = ElevationHighlightsLayer.ElevationHighlightsSettings.Instance.InformBuffer;
			lastRotation = map.MapInfo.Rotation;
			lastCenterLocation = centerLocation;
			lastCenteredOnGpsFix = centeredOnGpsFix;
			
			// The threshold is two pixels' worth of ground in coordinate base units and is
			// recomputed only when the scale changes. For example, 300 ft per pixel at 3 ft per
			// base unit gives 2 × 100 = 200 units.
			if(scale != lastScale)
			{
				Distance distancePerPixel;
				int axisSampleDistanceUnits;
				
				distancePerPixel = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
				
                axisSampleDistanceUnits = 
                    (2 * (int)(distancePerPixel.Feet / Utilities.Geo.FeetPerCoordinateBaseUnit));

				movementThreshold = Coordinate1.FromBaseUnits(axisSampleDistanceUnits);
			}
			
			lastScale = scale;
			
			if(map.AbortRendering)
			{
				return false;
			}
			
			DebugTimer.StartEvent(StringTable.Lookup(250635));
			
			// Returns null when no elevation map is available, the grid is smaller than 15 samples
			// on either side, the editing altitude is missing, the aircraft is too far from the
			// view, or sampling fails.
			ElevationRating[,] profileRatings = sampler.GetElevationRatings(map, false);
			
			DebugTimer.EndEvent(StringTable.Lookup(250635));
			
			if(profileRatings == null)
			{
				return false;
			}
	
			// Uses SampledArea as aligned by the sampler call just made. These values must be read
			// after GetElevationRatings.
			maxLatitudeRadians = SampledArea.MaxCoordinate.Latitude.Radians;
			minLongitudeRadians = SampledArea.MinCoordinate.Longitude.Radians;
			latitudeRadiansPerPixel = (SampledArea.MaxCoordinate.Latitude.Radians - SampledArea.MinCoordinate.Latitude.Radians) / height;
			longitudeRadiansPerPixel = (SampledArea.MaxCoordinate.Longitude.Radians - SampledArea.MinCoordinate.Longitude.Radians) / width;
			
			if(map.AbortRendering)
			{
				return false;
			}
			
			DebugTimer.StartEvent(StringTable.Lookup(250646));
			
			// Fills the four shape lists and sets ShapeCount.
			shapeBuilder.BuildShapes(map, profileRatings);
			
			DebugTimer.EndEvent(StringTable.Lookup(250646));
			
			if(shapeBuilder.ShapeCount <= 0)
			{
				return false;
			}
			
			// Marks the buffer as holding data, so that _BlendToBitmap draws it and the next Clear
			// zeroes it.
			overlayBitmap.IsCleared = false;
			
			if(map.AbortRendering)
			{
				return false;
			}
			
			DebugTimer.StartEvent(StringTable.Lookup(250721));
			
			// Medium-rated rectangles use colour index 1 and all other rectangles use index 2;
			// triangles follow the same split after the rectangles.
			FillBlocks(map, shapeBuilder.mediumShapes, 1);
			FillBlocks(map, shapeBuilder.lowShapes, 2);
			FillTriangles(map, shapeBuilder.mediumTriangles, 1);
			FillTriangles(map, shapeBuilder.otherTriangles, 2);
			
			DebugTimer.EndEvent(StringTable.Lookup(250721));
			
			DebugTimer.SetEventResult(StringTable.Lookup(250732), shapeBuilder.ShapeCount);
			
            lastRenderTime = Time.ApplicationTime;
            return true;
		}
		
		/// <summary>
		/// Stops without drawing when the list is empty or rendering has been aborted.
		/// </summary>
		private void FillBlocks(Map map, BlockShapeList shapes, byte colorIndex)
		{
			int count = shapes.Count;
			
			if(count <= 0)
			{
				return;
			}
			
			if(map.AbortRendering)
			{
				return;
			}
			
			// Passes the list's backing array together with Count, since only the first Count
			// entries are valid.
			ImageUtility.FillBlockShapes(overlayBitmap.ColorIndices, overlayBitmap.Height, overlayBitmap.Width, colorIndex, shapes.ToArray(), shapes.Count);
		}
		
		private void FillTriangles(Map map, BlockShapeList shapes, byte colorIndex)
		{
			if(shapes.Count > 0)
			{
				ImageUtility.FillRightTriangles565(overlayBitmap.ColorIndices, overlayBitmap.Height, overlayBitmap.Width, colorIndex, shapes.ToArray(), shapes.Count);
			}
		}

		/// <summary>
		/// Per-pixel buffer of colour indices that the layer fills with shapes and then blends onto
		/// the map image.
		/// </summary>
		public class Bitmap3 : AlphaBitmap.BitmapPixels
		{
			/// <summary>
			/// True while every index is 0. It lets Clear skip the zeroing pass and lets
			/// _BlendToBitmap skip blending.
			/// </summary>
			public bool IsCleared;

			public uint Color0, Color1, Color2;
			public IntPtr ColorIndices;

			/// <summary>
			/// One colour index byte per pixel, all 0 (nothing drawn); index 1 blends Color1
			/// (yellow), index 2 Color2 (red).
			/// </summary>
			public Bitmap3(int height, int width)
			{
				Height = height;
				Width = width;
				// Allocates one byte per pixel, so a 480 × 272 overlay takes 130560 bytes.
				ColorIndices = Platform.MemoryManager.AllocatePermanent(height * width, "elevation highlight indices");
				Color1 = ImageUtility.PixelFromColor(iColors.Yellow);
				Color2 = ImageUtility.PixelFromColor(iColors.Red);
				Clear();
			}

			/// <summary>
			/// Zeroes every index byte, but only if something was drawn since the last clear.
			/// </summary>
			public unsafe void Clear()
			{
				if(!IsCleared)
				{
					var pixelCount = PixelCount;
					
					byte * ptr = (byte *)ColorIndices;

					for(int i = 0; i < pixelCount; i++)
					{
						*ptr++ = 0;
					}

					IsCleared = true;
				}
			}
			
			/// <summary>
			/// Blends only when the buffer holds shapes, passing the whole destination size along
			/// with Color1 and Color2.
			/// </summary>
			protected override void _BlendToBitmap(BitmapData bData, int srcStartX,
					int srcEndX,
					int srcStartY, int srcEndY,
					int srcRowIncrement,
					int destStartX,
					int destStartY,
					int destRowIncrement,
					int alphaFactor)
			{
				DebugTimer.StartEvent(StringTable.Lookup(250703));
				
				if(!IsCleared)
				{
				    ImageUtility.Blend3ColorFull(bData, ColorIndices, bData.Width, bData.Height, alphaFactor, Color1, Color2);
				}
				
				DebugTimer.EndEvent(StringTable.Lookup(250703));
			}
		}
			
		/// <summary>
		/// The numeric values index ModeNames, so their order must match Modes.
		/// </summary>
		public enum HighlightMode : int
		{
			Flashing = 0,
			Solid = 1
		}
		
		/// <summary>
		/// Serialized as XML under the element name ElevationHighlights. Mode is stored through
		/// ModeStr.
		/// </summary>
		[System.Xml.Serialization.XmlRoot("ElevationHighlights")]
		public class ElevationHighlightsSettings
		{
			private static ElevationHighlightsSettings instance;
			
			/// <summary>
			/// A null argument is replaced by a default object, so Instance is not null after this
			/// call. Before any call, Instance is null.
			/// </summary>
			public static ElevationHighlightsSettings SetInstance(ElevationHighlightsSettings settings)
			{
				return instance = settings ?? new ElevationHighlightsSettings();
			}
			
			public static ElevationHighlightsSettings Instance => instance;
			
			[System.Xml.Serialization.XmlIgnore]
            public HighlightMode Mode = HighlightMode.Flashing;

            [System.Xml.Serialization.XmlElement("Mode")]
			public string ModeStr
			{
				get
				{
					return Mode.ToString();
				}
				set
				{
					// Only the same table string used for the Solid entry of ModeNames parses as
					// Solid; any other text, null included, gives Flashing. The getter writes the
					// enum name.
					Mode = value == StringTable.Lookup(250550) ? HighlightMode.Solid : HighlightMode.Flashing;
				}
			}

            /// <summary>
            /// Radius around the GPS position inside which terrain is rated. A value of 0 or less
            /// turns the overlay off in RenderShapes.
            /// </summary>
            public int DistanceInNauticalMiles = 50;
			
            public static HighlightMode[] Modes = new[] {
				ElevationHighlightsLayer.HighlightMode.Flashing,
				ElevationHighlightsLayer.HighlightMode.Solid,
			};

            /// <summary>
            /// Display names in the same order as Modes and the enum values, which ModeName indexes
            /// by (int)Mode.
            /// </summary>
            public static string[] ModeNames = new string[] {
				StringTable.Lookup(250556),
				StringTable.Lookup(250550),
			};

            public string ModeName => ModeNames[(int)Mode];
			
			public bool IsFlashing => Mode == ElevationHighlightsLayer.HighlightMode.Flashing;
			
			/// <summary>
			/// The inform altitude is the reference minus InformBuffer and the warn altitude is the
			/// reference minus WarnBuffer. With a reference of 6000 ft they are 5000 and 5500 ft.
			/// </summary>
			public Altitude InformBuffer = Altitude.FromFeet(1000);
			public Altitude WarnBuffer = Altitude.FromFeet(500);
		}
		
		/// <summary>
		/// Pairs a grid cell's row and column with its rating and block type.
		/// </summary>
		public struct BlockData
		{
			public short LtIndex;
			public short LgIndex;
			
			public ElevationRating Rating;
			public BlockType BlockType;
			
			public BlockData(short ltIndex, short lgIndex, ElevationRating rating, BlockType blockType)
			{
				LtIndex = ltIndex;
				LgIndex = lgIndex;
				
				Rating = rating;
				BlockType = blockType;
			}
		}

		/// <summary>
		/// Growable array of shapes that is reused between rebuilds: Clear only resets Count, so
		/// capacity is kept.
		/// </summary>
		public class BlockShapeList
		{
			public int Count;
			public ImageUtility.BlockShape[] Array;

			private Time lastResizeTime = Time.MinimumValue;

			public BlockShapeList(int initialCapacity)
			{
				Array = new ImageUtility.BlockShape[initialCapacity];
			}

			/// <summary>
			/// Capacity doubles below 8000 and grows by 4000 from there; for example 8000 becomes
			/// 12000 and 36000 becomes 40000.
			/// </summary>
			public void Add(ImageUtility.BlockShape block)
			{
				if(Count >= Array.Length)
				{
					if(Array.Length < 8000)
					{
						Resize(Array.Length * 2);
					}
					else
					{
						Resize(Array.Length + 4000);
					}
				}

				Array[Count] = block;
				Count++;
			}

			public void Clear()
			{
				Count = 0;
			}

			/// <summary>
			/// Returns the backing array itself, not a copy, including unused slots beyond Count.
			/// </summary>
			public ImageUtility.BlockShape[] ToArray()
			{
				return Array;
			}

			public override string ToString()
			{
				return string.Concat(new object[] {StringTable.Lookup(250713), Count, StringTable.Lookup(36810), Array.Length, StringTable.Lookup(36248)});
			}

			/// <summary>
			/// Shrinks only if more than 20000 ms have passed since the last resize. It halves the
			/// size while the size is above 256 and more than twice Count. For example, with 36000
			/// slots and a Count of 5000 it goes 36000 → 18000 → 9000.
			/// </summary>
			public void Trim()
			{
				long elapsed = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds - lastResizeTime.Milliseconds).Milliseconds;

				if(elapsed <= 20000L)
				{
					return;
				}

				int size = Array.Length;

				while(size > 256 && size > 2 * Count)
				{
					size >>= 1;
				}

				if(size != Array.Length)
				{
					Resize(size);
				}
			}

			/// <summary>
			/// Copies the first Count entries into a new array of newSize, or only newSize entries
			/// when that is smaller, logging the shrink.
			/// </summary>
			private void Resize(int newSize)
			{
				if(newSize == Array.Length)
				{
					return;
				}

				int copyCount = Count;

				if(newSize < copyCount)
				{
					Log.Error(StringTable.Lookup(250790), new object[] {newSize, Count});
					copyCount = newSize;
				}

				ImageUtility.BlockShape[] newArray = null;

				// On allocation failure it collects garbage and tries once more; if the retry also
				// fails the old array is kept.
				try
				{
					Log.Warn(StringTable.Lookup(250775), new object[] {Array.Length, newSize});
					newArray = new ImageUtility.BlockShape[newSize];
				}
				catch(Exception ex)
				{
					Log.Error(StringTable.Lookup(250413), new object[] {newSize, ex});
					GC.Collect();

					try
					{
						newArray = new ImageUtility.BlockShape[newSize];
					}
					catch(Exception allocError)
					{
						Log.Error(StringTable.Lookup(250478), new object[] {newSize, allocError});
					}
				}

				if(newArray == null)
				{
					return;
				}

				System.Array.Copy(Array, 0, newArray, 0, copyCount);
				Array = newArray;
				lastResizeTime = Time.ApplicationTime;
			}
		}
		
		/// <summary>
		/// The Triangle values name the cell corner that TraceTriangle starts from; the V values
		/// have no triangle trace.
		/// </summary>
		public enum BlockType : byte
		{
			Rectangle = 0,
			TriangleNW,
			TriangleNE,
			TriangleSW,
			TriangleSE,
			VN,
			VS,
			VW,
			VE,
		}

		/// <summary>
		/// Converts the rating grid into screen shapes. Each cell is compared with its left, right,
		/// upper and lower neighbours, and projected corner points are cached between calls so that
		/// each grid point is projected as few times as possible.
		/// </summary>
		internal class ElevationShapeBuilder
		{
	        /// <summary>
	        /// Per grid column, a projected point cached for a later row: minRow is the sample row
	        /// it belongs to, maxRow its screen x and endRow its screen y.
	        /// </summary>
	        public struct RowSpan
			{
				public int minRow;
				public int maxRow;
				public int endRow;

				public override string ToString() => StringTable.Lookup(250540) + minRow + StringTable.Lookup(250545) + maxRow + StringTable.Lookup(36245) + endRow + StringTable.Lookup(106589);
			}
			
	        /// <summary>
	        /// The side point projected by the last TraceBlock call: grid row, grid column, and
	        /// screen x and y in minColumn and maxColumn.
	        /// </summary>
	        public struct SampleWindow
			{
				public int startIndex;
			    public int startRow;
				public int minColumn;
				public int maxColumn;
			}

			/// <summary>
			/// The rating's default value; a cell whose chosen rating equals it produces no shape.
			/// </summary>
			private const ElevationRating Unrated = default(ElevationRating);
			
			private ElevationHighlightsLayer layer;

			private MapProjection projection;

			/// <summary>
			/// Medium rectangles and other rectangles start with 36000 slots each, and the two
			/// triangle lists with 8000 each.
			/// </summary>
			internal BlockShapeList mediumShapes = new BlockShapeList(36000);
			internal BlockShapeList lowShapes = new BlockShapeList(36000);
			internal BlockShapeList mediumTriangles = new BlockShapeList(8000);
			internal BlockShapeList otherTriangles = new BlockShapeList(8000);

			/// <summary>
			/// Number of successful TraceBlock calls in the last build, which includes traces of
			/// shapes that were not added to a list.
			/// </summary>
			public int ShapeCount { get; private set; }

			private bool traceTriangles = true;
			private bool traceRectangles = true;
			
			/// <summary>
			/// Corner points up to this many pixels outside the layer's bounds are still accepted.
			/// </summary>
			private const int ScreenMargin = 63;
			
			private Coordinate1 longitudeStep;
			private Coordinate1 latitudeStep;

			private int maxScreenX;

			private int maxScreenY;

			private int tracedCount;

			private int rejectedCount;

			private SampleWindow lastWindow;

			private RowSpan[] rowSpans;
            
			internal ElevationShapeBuilder(ElevationHighlightsLayer layer)
			{
				this.layer = layer;
			}

			/// <summary>
			/// Scans the grid row by row. It skips cells where the cell and both horizontal
			/// neighbours are unrated, chooses a block type and rating from the neighbours, traces
			/// the shape and adds it to the list for its rating. The rating grid must have the
			/// dimensions given by the layer's sample counts.
			/// </summary>
			public void BuildShapes(Map map, ElevationRating[,] profileRatings)
			{
				// A start index of -999 can't match any column, so the first TraceBlock call
				// projects its start point.
				lastWindow = new SampleWindow()
				{
					startIndex = -999
				};

				projection = map.Projection;

				latitudeStep = layer.sampler.CellSize.Latitude;
				longitudeStep = layer.sampler.CellSize.Longitude;

				maxScreenX = layer.width + ScreenMargin;
				maxScreenY = layer.height + ScreenMargin;
				
				mediumShapes.Clear();
				lowShapes.Clear();
				
				mediumTriangles.Clear();
				
				otherTriangles.Clear();

				var profCountLt = layer.latitudeSampleCount;
				var blockCountLt1 = profCountLt - 1;

				var profCountLg = layer.longitudeSampleCount;
				var blockCountLg = profCountLg - 1;

				ImageUtility.BlockShape blockShape = default(ImageUtility.BlockShape);

				// One extra slot is needed because TraceBlock reads and writes the span one column
				// to the right of the last cell.
				if(rowSpans == null || rowSpans.Length <= profCountLg)
				{
					rowSpans = new RowSpan[profCountLg + 1];
				}

				// A minRow of -999 matches no row, so spans left from an earlier build are never
				// reused.
				RowSpan none = new RowSpan()
				{
					minRow = -999
				};

				for(int i = 0; i <= profCountLg; i++)
				{
					rowSpans[i] = none;
				}

				for(int r = 0; r < profCountLt; r++)
				{
					// Set once a block in this row lands on screen; a later off-screen block then
					// ends the row.
					var axisIsRelevockt = false;
					
					// Holds the rating of the column to the left, and starts as column 0's own
					// rating.
					var axisIsFlockory = profileRatings[r, 0];

					for(var c = 0; c < profCountLg; c++)
					{
						var axisIsRated = profileRatings[r, c];
						
						// Rating of the column to the right, or the cell's own rating in the last
						// column.
						var axisIsFlagged = axisIsRated;

						if(c < blockCountLg)
						{
							axisIsFlagged = profileRatings[r, c + 1];
						}
						
						if(axisIsRated == Unrated && axisIsFlockory == Unrated && axisIsFlagged == Unrated)
						{
							continue;
						}

						var blockType = BlockType.Rectangle;

						var blockRate = axisIsRated;
						
						// The row above, with a higher latitude, or the cell itself in the top
						// row.
						var aboveBlockRate = axisIsRated;
						
						if(r < blockCountLt1)
						{
							aboveBlockRate = profileRatings[r + 1, c];
						}

						// The row below, or the cell itself in row 0.
						var daBlockRating = axisIsRated;
						
						if(r > 0)
						{
							daBlockRating = profileRatings[r - 1, c];
						}
						
						// When the left neighbour is rated higher, its rating can spread into this
						// cell as a triangle or V shape. Which one depends on whether the right
						// neighbour matches this cell or the left one, and on which of the upper
						// and lower neighbours share the left rating.
						if(axisIsFlockory > axisIsRated)
						{
							aboveBlockRate = axisIsRated;
							
							if(r < blockCountLt1)
							{
								aboveBlockRate = profileRatings[r + 1, c];
							}
							
							daBlockRating = axisIsRated;
							
							if(r > 0)
							{
								daBlockRating = profileRatings[r - 1, c];
							}

							if(axisIsFlagged == axisIsRated)
							{
								if(aboveBlockRate == axisIsFlockory)
								{
									if(daBlockRating == axisIsFlockory)
									{
										blockRate = axisIsFlockory;
										
										blockType = BlockType.VE;
									}
									else
									{
										blockRate = axisIsFlockory;
										
										blockType = BlockType.TriangleNW;
									}
								}
								else if(daBlockRating == axisIsFlockory)
								{
									blockRate = axisIsFlockory;
									
									blockType = BlockType.TriangleSW;
								}
							}
							else if(axisIsFlagged == axisIsFlockory)
							{
								// Left and right both higher: only the upper neighbour matching
								// gives VN, only the lower one gives VS, and both matching leaves
								// a rectangle with the cell's own rating.
								if(aboveBlockRate == axisIsFlockory)
								{
									if(daBlockRating != axisIsFlockory)
									{
										blockRate = axisIsFlockory;
										
										blockType = BlockType.VN;
									}
								}
								else if(daBlockRating == axisIsFlockory)
								{
									blockRate = axisIsFlockory;
									
									blockType = BlockType.VS;
								}
							}
						}
						else if(axisIsFlagged > axisIsRated)
						{
							// When the right neighbour is rated higher: both vertical neighbours
							// matching it gives VW, only the upper one gives TriangleNE, and only
							// the lower one gives TriangleSE. Each takes the right neighbour's
							// rating.
							aboveBlockRate = axisIsRated;
							
							if(r < blockCountLt1)
							{
								aboveBlockRate = profileRatings[r + 1, c];
							}
							
							daBlockRating = axisIsRated;
							
							if(r > 0)
							{
								daBlockRating = profileRatings[r - 1, c];
							}
							
							blockRate = axisIsRated;
							
							if(aboveBlockRate == axisIsFlagged)
							{
								if(daBlockRating == axisIsFlagged)
								{
									blockRate = axisIsFlagged;
									
									blockType = BlockType.VW;
								}
								else
								{
									blockRate = axisIsFlagged;
									
									blockType = BlockType.TriangleNE;
								}
							}
							else if(daBlockRating == axisIsFlagged)
							{
								blockRate = axisIsFlagged;
								
								blockType = BlockType.TriangleSE;
							}
						}

						// Becomes the left neighbour for the next column.
						axisIsFlockory = axisIsRated;

						if(blockRate != Unrated)
						{
							// A Medium cell whose block is not a plain rectangle still gets its
							// own rectangle in mediumShapes, besides the triangle.
							var occipitalNerve = axisIsRated == ElevationRating.Medium && blockType != BlockType.Rectangle;

							// Traces the cell's square from its south-west corner toward the next
							// row and column.
							if(!TraceBlock(r, c, 1, 1, ref blockShape))
							{
								if(axisIsRelevockt)
								{
									// Pushing c past the last column ends this row's scan.
									c = profCountLg;
								}
							}
							else
							{
								axisIsRelevockt = true;

								if(blockType == BlockType.Rectangle)
								{
									if(traceRectangles)
									{
										if(blockRate == ElevationRating.Medium)
										{
											mediumShapes.Add(blockShape);
										}
										else
										{
											lowShapes.Add(blockShape);
										}
									}
								}
								else
								{
									if(occipitalNerve && traceTriangles)
									{
										mediumShapes.Add(blockShape);
									}

									if(traceTriangles)
									{
										// V types return false here, so they add only the
										// rectangle for a Medium cell.
										if(TraceTriangle(r, c, blockType, ref blockShape))
										{
											if(blockRate == ElevationRating.Medium)
											{
												mediumTriangles.Add(blockShape);
											}
											else
											{
												otherTriangles.Add(blockShape);
											}
										}
									}
								}
							}
						}
					}
				}
				
				// Resets the per-build counters; ShapeCount keeps this build's total.
				traceTriangles = true;
				traceRectangles = true;
				
				ShapeCount = tracedCount;
				
				rejectedCount = 0;
				tracedCount = 0;
			}

			/// <summary>
			/// Starts at the corner named by the type and runs toward the opposite row and column.
			/// For example, TriangleNE starts at row+1, column+1 and steps −1 along both axes.
			/// </summary>
			private bool TraceTriangle(int row, int column, BlockType type, ref ImageUtility.BlockShape shape)
			{
				switch(type)
				{
					case BlockType.TriangleSE:
						return TraceBlock(row, column + 1, 1, -1, ref shape);
					
					case BlockType.TriangleSW:
						return TraceBlock(row, column, 1, 1, ref shape);
					
					case BlockType.TriangleNE:
						return TraceBlock(row + 1, column + 1, -1, -1, ref shape);
					
					case BlockType.TriangleNW:
						return TraceBlock(row + 1, column, -1, 1, ref shape);
				}

				return false;
			}

			/// <summary>
			/// Projects the corner at the given grid row and column plus the two neighbouring
			/// points, one along each direction. It rejects the corner if it falls outside the
			/// margin, builds the shape from the two edge offsets and caches the projections for
			/// later calls. Rows step north and columns step east from SampledArea's minimum
			/// corner.
			/// </summary>
			internal bool TraceBlock(int axisAIndex, int axisBIndex, int axisADirection, int axisBDirection, ref ImageUtility.BlockShape shape)
			{
				var axisCoord = layer.SampledArea.MinCoordinate;

				axisCoord.Latitude.BaseUnits += axisAIndex * latitudeStep.BaseUnits;
				axisCoord.Longitude.BaseUnits += axisBIndex * longitudeStep.BaseUnits;

				int axisA;
				int axisB;

				// If the last call's side point is this corner, its screen position is reused
				// instead of being projected again.
				if(axisBIndex == lastWindow.startIndex && axisAIndex == lastWindow.startRow)
				{
					axisA = lastWindow.minColumn;
					axisB = lastWindow.maxColumn;
				}
				else
				{
					ToScreen(axisCoord, out axisA, out axisB);
				}

				// The x and y coordinates are checked against -63 and against width + 63 and
				// height + 63.
				if(axisA < -ScreenMargin || axisA > maxScreenX || axisB < -ScreenMargin || axisB > maxScreenY)
				{
					rejectedCount++;
					return false;
				}

				// The side point can come from the next-row point that the previous row stored for
				// that column.
				RowSpan sideSpan = rowSpans[axisBIndex + axisBDirection];

				int sideX = sideSpan.maxRow;
				int sideY = sideSpan.endRow;

				if(sideSpan.minRow != axisAIndex)
				{
					var sideCoord = Coordinate.FromBaseUnits(axisCoord.Latitude.BaseUnits,
							axisCoord.Longitude.BaseUnits + axisBDirection * longitudeStep.BaseUnits);
					
					ToScreen(sideCoord, out sideX, out sideY);
				}

				int sideDx = sideX - axisA;
				int sideDy = sideY - axisB;

				// Caches this side point, because the next cell in the row usually starts there.
				lastWindow = new SampleWindow()
				{
					startRow = axisAIndex,
					startIndex = axisBIndex + axisBDirection,
					minColumn = sideX,
					maxColumn = sideY
				};

				// The point one row away in axisADirection gives the second edge, and it is stored
				// for that column's trace on the next row.
				var nextRowCoord = Coordinate.FromBaseUnits(axisCoord.Latitude.BaseUnits + axisADirection * latitudeStep.BaseUnits,
				                 axisCoord.Longitude.BaseUnits);

				int nextRowX;
				int nextRowY;

				ToScreen(nextRowCoord, out nextRowX, out nextRowY);

				int nextRowDx = nextRowX - axisA;
				int nextRowDy = nextRowY - axisB;

				RowSpan nextRowSpan = default(RowSpan);

				nextRowSpan.minRow = axisAIndex + axisADirection;
				nextRowSpan.maxRow = nextRowX;
				nextRowSpan.endRow = nextRowY;
				rowSpans[axisBIndex] = nextRowSpan;

				// The two edge offsets are packed into the shape together with the corner
				// position.
				var blockLine = new ImageUtility.BlockLine(sideDx, sideDy, ref axisA, ref axisB);
				var blockLine1 = new ImageUtility.BlockLine(nextRowDx, nextRowDy, ref axisA, ref axisB);
				
				shape = new ImageUtility.BlockShape(axisA, axisB, blockLine.PackedValue, blockLine1.PackedValue);

				tracedCount++;

				return true;
			}

			/// <summary>
			/// The final false argument is passed through to MapProjection.CoordToScreenXY.
			/// </summary>
			private void ToScreen(Coordinate coordinate, out int x, out int y)
			{
				projection.CoordToScreenXY(coordinate, out x, out y, false);
			}
		}

		public enum AxisType : byte {
			X = 0,
			Y = 1,
		}
		
		internal partial class ElevationSampler
		{
			/// <summary>
			/// The sampler chooses a grid detail level from the view size, aligns the sampled area,
			/// and rates each cell against the reference altitude. It rates by thresholds or by
			/// distance from the GPS position, and it returns the layer-sized ratings array that it
			/// reuses between calls.
			/// </summary>
			private ElevationHighlightsLayer layer;
			private WaypointList route;
			
			internal lorriRo.Elevations.ElevationMap elevationMap;
			
			private bool lastCenteredOnGpsFix;
			
			public ElevationRating[,] ratings;
			
			/// <summary>
			/// samples holds elevations in feet. altitudes holds each cell's marked inform
			/// altitude, with short.MaxValue meaning unmarked. distances holds each cell's
			/// normalized ellipse distance.
			/// </summary>
			private short[,] samples;
			private byte[,] distances;
			private short[,] altitudes;
			
			private lorriRo.Elevations.GeoAreaArraySize arraySize;
			private int lastScale = int.MinValue;

			private MapProjection projection;

			/// <summary>
			/// Size of one grid cell in base units: the sampled span divided by the sample count on
			/// each axis.
			/// </summary>
			internal Coordinate CellSize;

			internal Distance CellDiagonalY;
			internal Distance CellDiagonalX;

			private GeoRectangle lastArea;
			public GeoRectangle SampledArea;

			private GeoRectangle lastSampledArea;

			/// <summary>
			/// Bounds on latitude × longitude samples; a count outside them forces a new
			/// detail-level choice.
			/// </summary>
			private int maxSampleCount;

			private int minSampleCount;

			internal ElevationSampler(ElevationHighlightsLayer layer)
			{
				this.layer = layer;
			}

			/// <summary>
			/// Chooses or reuses the elevation map, realigns the sampled area when the view
			/// changes, then rates cells. Editing and near or distant views use altitude
			/// thresholds, and other cases mark an ellipse around the GPS position. The call must
			/// come after RenderShapes has set referenceAltitude and gpsLocation.
			/// </summary>
			public ElevationRating[,] GetElevationRatings(Map map, bool forceRecalc)
			{
				projection = map.Projection;
				
				route = AppState.ActiveFlightPlan.Route;
				
				GeoRectangle geoRectangle = map.MapInfo.GeoPoly.GeoMbr;

				bool isInFlight = FlightPhaseManager.Instance.IsInFlight;
				bool centeredOnGpsFix = isInFlight && map.MapInfo.CenterOnGpsLocation;
				
				// The detail level is chosen again on the first call, when forced, without a map,
				// after a scale change or when GPS centring changes.
				if(maxSampleCount <= 0 || forceRecalc || elevationMap == null || lastScale != map.MapInfo.Scale || lastCenteredOnGpsFix != centeredOnGpsFix)
				{
					lastCenteredOnGpsFix = centeredOnGpsFix;

					// Resetting lastArea makes the area block below run after every new level
					// choice.
					lastArea = default(GeoRectangle);
					lastScale = map.MapInfo.Scale;

					Distance distance;
					Distance distance1;

					geoRectangle.GetDiagonalDistances(out distance, out distance1);

					// The target spacing is the view diagonal split into 128 samples, or 96 when
					// Rotation is nonzero.
					int count = map.MapInfo.Rotation.IsZero ? 128 : 96;
					
					// For example, a 256000 ft diagonal with no rotation gives a target spacing of
					// 2000 ft.
					distance1._QuarterFeet /= count;

					int detailLevel = ElevationService.Instance.GetDetailLevelForSpacing(distance1, 0);

					// Each pass raises the detail level by one until the aligned area has fewer
					// samples than the cap; at level 7 any count is accepted.
					while(true)
					{
						elevationMap = ElevationService.Instance.GetOrCreateMap(detailLevel, false);
						
						if(elevationMap == null)
						{
							return null;
						}
						
						SampledArea = elevationMap.AlignAreaToSampleGrid(geoRectangle, ref arraySize);
						
						var elvs = arraySize.LatitudeDimension * arraySize.LongitudeDimension;

						// The cap is 12000 samples in flight and 35900 on the ground.
						if(isInFlight)
						{
							maxSampleCount = 12000;
						}
						else
						{
							maxSampleCount = 35900;
						}
						
						if(elvs < maxSampleCount || detailLevel >= 7)
						{
							break;
						}

						detailLevel++;
						
						// Set only when the level steps up, giving a floor of 2400 or 7180
						// samples.
						minSampleCount = maxSampleCount / 5;
					}
				}

				if(!geoRectangle.IsEqualTo(lastArea))
				{
					lastArea = geoRectangle;
					
					SampledArea = elevationMap.AlignAreaToSampleGrid(geoRectangle, ref arraySize);

					// Base units are divided evenly; for example a 6000-unit latitude span over 60
					// rows gives 100 units per row.
					CellSize = Coordinate.FromBaseUnits((SampledArea.MaxCoordinate.Latitude.BaseUnits - SampledArea.MinCoordinate.Latitude.BaseUnits)
						/ arraySize.LatitudeDimension, (SampledArea.MaxCoordinate.Longitude.BaseUnits - SampledArea.MinCoordinate.Longitude.BaseUnits) /
							arraySize.LongitudeDimension);
					
					SampledArea.GetDiagonalDistances(out CellDiagonalX, out CellDiagonalY);

					// Turns the whole-area diagonal distances into per-cell distances for
					// MarkRange.
					CellDiagonalX._QuarterFeet /= arraySize.LatitudeDimension;
					CellDiagonalY._QuarterFeet /= arraySize.LongitudeDimension;
				}
				
				layer.SetSampleCounts(arraySize.LatitudeDimension, arraySize.LongitudeDimension);
				
				var latitudeCount = layer.latitudeSampleCount;
				var longitudeCount = layer.longitudeSampleCount;

				// An out-of-range count triggers one forced recursion; the forced call skips this
				// check, so it can't recurse again.
				if(!forceRecalc)
				{
				    int sampleCount = latitudeCount * longitudeCount;

					if(sampleCount > maxSampleCount || sampleCount < minSampleCount)
					{
						return GetElevationRatings(map, true);
					}
				}

				// Grids under 15 samples in either direction produce no overlay.
				if(latitudeCount < 15 || longitudeCount < 15)
				{
					return null;
				}

				// Arrays are reallocated only when the dimensions change, and arraySize is rebuilt
				// to match them.
				if(ratings == null || ratings.GetLength(0) != latitudeCount || ratings.GetLength(1) != longitudeCount)
				{
					arraySize = new GeoAreaArraySize(latitudeCount, longitudeCount);
					
					ratings = new ElevationRating[latitudeCount, longitudeCount];
					altitudes = new short[latitudeCount, longitudeCount];
					distances = new byte[latitudeCount, longitudeCount];
				}

				// Must run before rating, because the threshold and marking paths fill only the
				// cells they rate.
				ResetGrids();

				var selectedWP = (route == null) ? null : route.SelectedWaypoint;
				
				if(RouteLayer.Instance != null && RouteLayer.Instance.IsBeingEdited)
				{
					Altitude wpAltitude = (selectedWP != null)
						? route.GetActualWaypointAltitude(selectedWP)
						: route.GetActualWaypointAltitude(route.FirstWaypoint);

					if(selectedWP != null)
					{
						// A selected waypoint without a target altitude is rated against its
						// expected altitude.
						Altitude targAlt = selectedWP.TargetAltitude;

						if(targAlt.IsNull)
						{
							wpAltitude = selectedWP.ExpectedAltitude;
						}
					}

					if(wpAltitude.IsNull)
					{
						return null;
					}
					
					var wpInformAltitude = wpAltitude - layer.settings.InformBuffer;
					
					Altitude wpWarnAltitude = wpAltitude - layer.settings.WarnBuffer;
					
					elevationMap.GetAreaProfileThresholds(SampledArea, wpInformAltitude, wpWarnAltitude, arraySize, ref ratings);

					return ratings;
				}

				// The default of 50 NM is about 303800 ft.
				Distance setupDistance = Distance.FromNauticalMiles(ElevationHighlightsLayer.ElevationHighlightsSettings.Instance.DistanceInNauticalMiles);
				
				var informAltitude = layer.referenceAltitude - layer.settings.InformBuffer;

				// Ranges above 9999999 ft rate the whole area by thresholds.
				var useThresholds = setupDistance.Feet > 9999999;
				
				// Below scale 140000, a view centre at least 60000 ft beyond the range from the
				// aircraft draws nothing; a nearer one is rated by thresholds.
				if(!useThresholds && map.MapInfo.Scale < 140000)
				{
					Coordinate aircraftLocation = AppState.AircraftStatus.Location;
					Coordinate center = SampledArea.GetCenter();
					
					Distance distanceToCenter = Coordinate.FindDistanceTo(aircraftLocation, center);
					
					if(distanceToCenter.Feet >= setupDistance.Feet + 60000)
					{
						return null;
					}

					useThresholds = true;
				}

				if(useThresholds)
				{
					Altitude warnAltitude = layer.referenceAltitude - layer.settings.WarnBuffer;
					
					elevationMap.GetAreaProfileThresholds(SampledArea, informAltitude, warnAltitude, arraySize, ref ratings);
					
					return ratings;
				}
				
				// With an unknown flight phase the range is halved by shifting its quarter-feet
				// value.
				if(FlightPhaseManager.Instance.CurrentPhase == FlightPhase.Unknown)
				{
					setupDistance._QuarterFeet >>= 1;
				}

				// lastSampledArea is passed in along with SampledArea, and the area is recorded
				// only after sampling succeeds.
				if(!elevationMap.GetAreaProfileSamples(ref SampledArea, lastSampledArea, ref arraySize, ref samples))
				{
					return null;
				}

				lastSampledArea = SampledArea;

				MarkRange(layer.gpsLocation, informAltitude, setupDistance);

				RateMarkedCells();

				return ratings;
			}
	
			/// <summary>
			/// Converts the centre into a grid row and column by shifting its base-unit offset, and
			/// the range into radii in cells plus one. For example, a range of 40000 quarter-feet
			/// over 4000 quarter-feet cells gives radius 11.
			/// </summary>
			private void MarkRange(Coordinate center, Altitude altitude, Distance range)
			{
				var offset = center - SampledArea.MinCoordinate;

				// The row is taken one lower here; MarkEllipse's row loop adds it back, so the
				// marked rows are centred on the sampled row.
				int row = (offset.Latitude.BaseUnits >> elevationMap.CoordinateBaseUnitBitShiftsToSampleIndex) - 1;
				int column = offset.Longitude.BaseUnits >> elevationMap.CoordinateBaseUnitBitShiftsToSampleIndex;

				int rowRadius = 1 + range._QuarterFeet / CellDiagonalX._QuarterFeet;
				int columnRadius = 1 + range._QuarterFeet / CellDiagonalY._QuarterFeet;

				MarkEllipse(altitude.FeetShort, row, column, rowRadius, columnRadius);
			}

			/// <summary>
			/// Marks cells inside the ellipse (r/rowRadius)² + (t/columnRadius)² ≤ 1 with an
			/// altitude, keeping the nearest mark per cell and the lower altitude on ties.
			/// </summary>
			private void MarkEllipse(short altitude, int centerRow, int centerColumn, int rowRadius, int columnRadius)
			{
				int area = rowRadius * columnRadius;

				// A radius product above 32400 (180²) is scaled down to about 180²; for example
				// radii 400 × 100 become 360 × 90. This keeps limit, the product squared, within
				// int range.
				if(area > 32400)
				{
					int scale = (int)Math.Sqrt(area);

					rowRadius = 180 * rowRadius / scale;
					columnRadius = 180 * columnRadius / scale;
				}

				int rowRadiusSquared = rowRadius * rowRadius;
				int columnRadiusSquared = columnRadius * columnRadius;
				// With row radius 3 and column radius 2, limit is 36. Offset (2, 1) gives 16 + 9 =
				// 25 and is marked; offset (3, 1) gives 36 + 9 = 45 and is skipped.
				int limit = rowRadiusSquared * columnRadiusSquared;

				int row = centerRow - rowRadius;

				for(int r = -rowRadius; r <= rowRadius; r++)
				{
					row++;

					if(row < 0 || row > layer.maxLatitudeIndex)
					{
						continue;
					}

					int rowTerm = r * r * columnRadiusSquared;

					int column = centerColumn - columnRadius - 1;

					for(int t = -columnRadius; t <= columnRadius; t++)
					{
						column++;

						if(column < 0 || column > layer.maxLongitudeIndex)
						{
							continue;
						}

						int value = rowTerm + t * t * rowRadiusSquared;

						if(value > limit)
						{
							continue;
						}

						// Distances are capped at 255, the value ResetGrids writes, so far cells
						// still win over unmarked ones through the altitude tie rule.
						byte distance = value < 255 ? (byte)value : (byte)255;
						byte current = distances[row, column];

						if(distance < current)
						{
							altitudes[row, column] = altitude;
							distances[row, column] = distance;
						}
						else if(distance == current)
						{
							// Among equally distant marks, the lower altitude is kept.
							if(altitude < altitudes[row, column])
							{
								altitudes[row, column] = altitude;
							}
						}
					}
				}
			}

			/// <summary>
			/// Rates the cells MarkRange reached by their sampled elevation, as
			/// GetAreaProfileThresholds does: Low at or below the cell's marked (inform) altitude,
			/// High at or above the warn altitude WarnBuffer under the reference, Medium between.
			/// Unmarked cells stay Low.
			/// </summary>
			private void RateMarkedCells()
			{
				int rowCount = layer.latitudeSampleCount;
				int columnCount = layer.longitudeSampleCount;
				// With buffers of 1000 and 500 ft the offset is 500. For a 5000 ft reference,
				// cells at 3900 ft rate Low, 4200 ft Medium and 4600 ft High.
				int warnOffset = layer.settings.InformBuffer.Feet - layer.settings.WarnBuffer.Feet;

				for(int r = 0; r < rowCount; r++)
				{
					for(int c = 0; c < columnCount; c++)
					{
						int lowFeet = altitudes[r, c];
						if(lowFeet == short.MaxValue)
						{
							continue;
						}
						int elevationFeet = samples[r, c];
						if(elevationFeet <= lowFeet)
						{
							ratings[r, c] = ElevationRating.Low;
						}
						else if(elevationFeet < lowFeet + warnOffset)
						{
							ratings[r, c] = ElevationRating.Medium;
						}
						else
						{
							ratings[r, c] = ElevationRating.High;
						}
					}
				}
			}

			/// <summary>
			/// Resets the grids to Low, unmarked (short.MaxValue) and farthest (255) over the
			/// current sample counts, which must not exceed the array sizes.
			/// </summary>
			private void ResetGrids()
			{
				int rowCount = layer.latitudeSampleCount;
				int columnCount = layer.longitudeSampleCount;

				for(int r = 0; r < rowCount; r++)
				{
					for(int c = 0; c < columnCount; c++)
					{
						ratings[r, c] = ElevationRating.Low;
						altitudes[r, c] = short.MaxValue;
						distances[r, c] = byte.MaxValue;
					}
				}
			}
		}
	}
}
