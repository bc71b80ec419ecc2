/*
 * Draws one map layer of vector shapes (airspace, water, roads and similar) from per-resolution
 * shape databases, and answers click and line queries against them. A factory builds the layer and
 * loads one database per resolution. Render then picks a resolution for the current scale,
 * refreshes a cached shape list from a slightly enlarged view rectangle, resizes category pens
 * when the ground scale changes, and draws outlines and then fills straight into locked bitmap
 * data. The static highlight fields are shared by every instance. Render fills HighlightedShapes
 * with the shapes whose IdName matches the highlighted name in the current view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using lorriRo.Data;


namespace lorriRo.MapLayers
{
	/// <summary>
	/// Acts as a map VectorLayer and a clickable layer, so the same cached databases serve both
	/// drawing and hit testing.
	/// </summary>
	public class LineShapeSectorLayer : Map.VectorLayer, AviationMap.IClickableLayer
	{
		public override bool Enabled
		{
			get
			{
				// A disabled layer still reports itself enabled while the highlighted airspace
				// belongs to its LayerType, so Render runs and can collect HighlightedShapes.
				if (!base.Enabled)
				{
					if (HighlightedAirspaceName != null && HighlightedAirspaceType == LayerType)
						return true;
					return false;
				}
				return true;
			}
			set
			{
				// Writes to the base property only on a real change.
				if (base.Enabled != value)
					base.Enabled = value;
			}
		}
		/// <summary>
		/// Static highlight state shared by all instances; Render compares it against each shape's
		/// IdName and the current map scale and center.
		/// </summary>
		public static string HighlightedAirspaceName;
		public static Type HighlightedAirspaceType;
		public static List<GeoShape> HighlightedShapes = new List<GeoShape>();
		public static Coordinate HighlightedCoord;
		public static int HighlightedScale;
		/// <summary>
		/// Largest number of projected points drawn in one Render call, kept across all instances.
		/// </summary>
		public static int MaxPointCount;
		private static Altitude _SuaLowAltThreshold;
		private static bool _RenderLayers = true;
		public Func<GeoShape, ImageUtility.Color565> GetAlternateFillColor;
		public Func<GeoShape, bool> UseAlternateFillColor;
		public bool DarkenAlternateOutlines;
		public bool IsSuaAirspace;
		/// <summary>
		/// Used to change whether the outline of the airspace shapes are drawn and whether the inside of the airspace shapes are colored in or just left transparent
		/// </summary>
		[Flags]
		public enum ShadeMode : byte
		{
			/// <summary>
			/// Do not draw the airspaces
			/// </summary>
			None = 0,
			/// <summary>
			/// Draw the airspaces as shapes without filling them in
			/// </summary>
			LinesShown = 1,
			/// <summary>
			/// Draw the airspace shapes as transparent lines
			/// </summary>
			LinesTransparent = 3,
			/// <summary>
			/// Draw the airspaces as filled in shapes
			/// </summary>
			FillShown = 4,
			/// <summary>
			/// Draw the airspaces as filled in shapes with the fill being transparent
			/// </summary>
			FillTransparent = 12,
			/// <summary>
			/// Bit combination 1|4|8, so IsFillShapeMode, AreLinesShown and IsFillTransparent are
			/// true while AreLinesTransparent is false, since 13 &amp; 3 is 1.
			/// </summary>
			ShadedOutlined = 13,
		}

		public ShadeMode DrawMode
		{
			get { return _DrawMode; }
			set { _DrawMode = value; }
		}
		private ShadeMode _DrawMode;
		ThemeBrush outlineBrush, alternateFillBrush;
		internal ThemeBrush OutlineBrush { get { return outlineBrush; } set { outlineBrush = value; } }
		/// <summary>
		/// Returns a brush for the alternate colour when the predicate selects the shape, otherwise
		/// the outline brush; the alternate brush is built once from the first shape that asks for
		/// it and reused afterwards.
		/// </summary>
		internal ThemeBrush GetFillBrush(GeoShape shape)
		{
			if (UseAlternateFillColor != null && UseAlternateFillColor(shape))
			{
				if (alternateFillBrush == null)
					alternateFillBrush = ThemeBrush.GetOrCreateFromColor(GetAlternateFillColor(shape).ToColor());
				return alternateFillBrush;
			}
			else
				return OutlineBrush;
		}

		internal ThemeBrush FillBrush { get { return fillBrush; } set { fillBrush = value; } }
		ThemeBrush fillBrush;
		internal ThemeBrush baseColorBrush;
		public iColor OutlineColor;



		public bool IsFillShapeMode { get { return (DrawMode & ShadeMode.FillShown) == ShadeMode.FillShown; } }

		public bool AreLinesShown { get { return (DrawMode & ShadeMode.LinesShown) == ShadeMode.LinesShown; } }

		/// <summary>
		/// Requires both low bits, so LinesShown (1) alone gives false and LinesTransparent (3)
		/// gives true.
		/// </summary>
		public bool AreLinesTransparent { get { return (DrawMode & ShadeMode.LinesTransparent) == ShadeMode.LinesTransparent; } }

		public bool IsFillTransparent { get { return (DrawMode & ShadeMode.FillTransparent) == ShadeMode.FillTransparent; } }

		public bool SynchFillBrushWithPen0 = true, IsPolygonal;
		/// <summary>
		/// The circle shortcut in Render engages only when fullDrawZoom is above 20; quickDrawZoom
		/// applies while panning.
		/// </summary>
		public void SetCircleZoomLevel( int quickDrawZoom, int fullDrawZoom)
		{
			_CircleWorkaroundZoom0 = quickDrawZoom;
			_CircleWorkaroundZoom1 = fullDrawZoom;
		}
		/// <summary>
		/// The level bounds start at -1, so the first Render always treats the scale as out of
		/// range and picks a resolution.
		/// </summary>
		private int _MinLevel = -1, _MaxLevel = -1, _CircleWorkaroundZoom0 = -1, _CircleWorkaroundZoom1 = -1;
		public int OutlineThreshold = 5;
		/// <summary>
		/// Index 0 holds the first resolution in the list, or the single specific database when one
		/// was supplied.
		/// </summary>
		public GeoShape.Database HiRezData { get { return _DataSources[0]; } }
		public GeoShape.Database NextHiRezData { get { return _DataSources[1]; } }
		internal MapStyleCatalog.StrokeStyle[] CategoryStyleArray { get; private set; }

		private GeoShape.Database[] _DataSources;
		/// <summary>
		/// Taken from resMaxScales and used as per-resolution upper scale limits, compared against
		/// the scale in thousands.
		/// </summary>
		private int[] _MaxRenderedPointCount;
		private GeoShape.Database _FullResDatabase;
		GeoShape.ShapeList _Cache = new GeoShape.ShapeList();
		float lastMetersPerPixel = 1f;
		public int ZoomLevelForThinOutline = 22;
		public GeoRectangle LastQueryRectangle;
		List<Rectangle> croppedAreas = new List<Rectangle>();
		List<GeoShape> _TestShapes;
		List<GeoShape> _NewShapes = new List<GeoShape>();
		Point[] _ShapePts = new Point[4];

		#region Data Loading and Initialization
		internal static LineShapeSectorLayer CreateLayer(Type layerType, string secSuffix, MapStyleCatalog.StrokeStyle style, bool isTransparent, bool ignoreReadOnlyForDirectory, bool isFillShape, SectorTreeSettings[] settings, string sectorFileDir, string[] resolutions, int[] resMaxScales)
		{ return CreateLayerCore(layerType, secSuffix, new MapStyleCatalog.StrokeStyle[] { style, style }, isTransparent, ignoreReadOnlyForDirectory, isFillShape, settings, sectorFileDir, resolutions, resMaxScales, GeoShape.ConstructorMethod, null); }

		internal static LineShapeSectorLayer CreateLayerWithFactory(Type layerType, string secSuffix, MapStyleCatalog.StrokeStyle style, bool isTransparent, bool ignoreReadOnlyForDirectory, bool isFillShape, SectorTreeSettings[] settings, string sectorFileDir, string[] resolutions, int[] resMaxScales, Func<GeoShape> constructorMethod)
		{ return CreateLayerCore(layerType, secSuffix, new MapStyleCatalog.StrokeStyle[] { style, style }, isTransparent, ignoreReadOnlyForDirectory, isFillShape, settings, sectorFileDir, resolutions, resMaxScales, constructorMethod, null); }
		internal static LineShapeSectorLayer CreateLayerFromStyles(Type layerType, string secSuffix, MapStyleCatalog.StrokeStyle[] styles, bool isTransparent, bool ignoreReadOnlyForDirectory, bool isFillShape, SectorTreeSettings[] settings, string sectorFileDir, string[] resolutions, int[] resMaxScales)
		{ return CreateLayerCore(layerType, secSuffix, styles, isTransparent, ignoreReadOnlyForDirectory, isFillShape, settings, sectorFileDir, resolutions, resMaxScales, GeoShape.ConstructorMethod, null); }
		/// <summary>
		/// All factory overloads end here; the two single-style overloads pass the same style
		/// twice. If Init throws, the error is logged and the layer is still returned with whatever
		/// Init set before the failure.
		/// </summary>
		internal static LineShapeSectorLayer CreateLayerCore(Type layerType, string secSuffix, MapStyleCatalog.StrokeStyle[] styles, bool isTransparent, bool ignoreReadOnlyForDirectory, bool isFillShape, SectorTreeSettings[] settings, string sectorFileDir, string[] resolutions, int[] resMaxScales, Func<GeoShape> constructorMethod, GeoShape.Database specificDatabase)
		{
			LineShapeSectorLayer layer = new LineShapeSectorLayer(layerType);
			try
			{ layer.Init(secSuffix, styles, isTransparent, ignoreReadOnlyForDirectory, isFillShape, settings, sectorFileDir, resolutions, resMaxScales, constructorMethod, specificDatabase); }
			catch (Exception x)
			{ Log.Error("Lazy sector load", layerType, x); }
			return layer;
		}
		private LineShapeSectorLayer(Type type) : base(type) { }
		private void Init(string secName, MapStyleCatalog.StrokeStyle[] styles, bool isTransparent, bool ignoreReadOnlyForDirectory, bool isFillShape, SectorTreeSettings[] settings, string sectorFileDir, string[] resolutions, int[] resMaxScales, Func<GeoShape> constructorMethod, GeoShape.Database specificDatabase)
		{
			Type layerType = LayerType;
			ShapeType = GeoShape.Type.Normal;
			// The shape type comes from comparing the delegate against known constructor methods;
			// an unknown delegate is logged and leaves the type Normal.
			if (constructorMethod != GeoShape.ConstructorMethod)
			{
				if (constructorMethod == Airspace.ConstructorMethod)
					ShapeType = GeoShape.Type.Airspace;
				else if (constructorMethod == Airspace.TFR.ConstructorMethod)
					ShapeType = GeoShape.Type.TFR;
				else if (constructorMethod == Airspace.SUA.ConstructorMethod)
					ShapeType = GeoShape.Type.Sua;
				else if (constructorMethod == GeoShape.Hydro.ConstructorMethod)
					ShapeType = GeoShape.Type.Hydro;
				else
					Log.Error("No valid constructor method was given.", layerType, constructorMethod);
			}
			if (isFillShape)
			{
				if (isTransparent)
					DrawMode = ShadeMode.FillTransparent;
				else
					DrawMode = ShadeMode.FillShown;
			}
			else
			{
				if (isTransparent)
					DrawMode = ShadeMode.LinesTransparent;
				else
					DrawMode = ShadeMode.LinesShown;
			}
			baseColorBrush = ThemeBrush.GetOrCreateFromIColor(styles[0].Color);
			CategoryStyleArray = styles;
			OutlineBrush = ThemeBrush.GetOrCreateFromIColor(styles[0].Color);
			Color dayColor = OutlineBrush.DayBrush.Color;
			// Each channel is moved halfway toward 256 for the day fill; for example R 0 gives 128
			// and R 200 gives 228. Blue uses the same mean through B*8 plus 2048, shifted right by
			// 4, so B 255 gives 255.
			Color fillDayColor = Color.FromArgb((dayColor.R + 256) >> 1, (dayColor.G + 256) >> 1, (dayColor.B * 8 + 2048) >> 4);
			Color nightColor = OutlineBrush.NightBrush.Color;
			// Night fill uses a quarter of the same sum, giving a darker tint; R 0 gives 64 and R
			// 255 gives 127.
			Color fillNightColor = Color.FromArgb((nightColor.R + 256) >> 2, (nightColor.G + 256) >> 2, (nightColor.B * 8 + 2048) >> 5);
			FillBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(fillDayColor, fillNightColor));
			if (specificDatabase != null)
			{
				_DataSources = new GeoShape.Database[1];
				_DataSources[0] = specificDatabase;
			}
			else
			{
				// One database per resolution; settings is indexed in step with resolutions, so it
				// must have at least as many entries.
				_DataSources = new GeoShape.Database[resolutions.Length];
				for (int resIndex = 0; resIndex < resolutions.Length; resIndex++)
				{
					string resSuffix = string.IsNullOrEmpty(secName) ? "" : StringTable.Lookup(53589) + secName;
					// The file name is the directory, the resolution name, an optional suffix and
					// the .sec extension, in that order.
					string fileName = sectorFileDir + resolutions[resIndex] + resSuffix + ".sec";
					_DataSources[resIndex] = new GeoShape.Database(layerType.ToString() + "Resolution #" + resolutions[resIndex],
						 fileName, ignoreReadOnlyForDirectory,
						 settings[resIndex].UseMemoryStream, constructorMethod);
				}
			}
			_FullResDatabase = _DataSources[0];
			_MaxRenderedPointCount = resMaxScales;

			// Roads get their shadow rim from a drawn width of 3, while other layers need width 5.
			OutlineThreshold = layerType == Type.Roads ? 3 : 5;
			OutlineColor = new iColor(iColors.Gray_Dark, iColors.Gray_Light);
			switch (layerType)
			{
				case Type.Hydro: case Type.IslandLakes: case Type.Rivers: case Type.Islands: IsWaterLandLayer = true; break;
			}
		}
		private void SetDBData(GeoShape.Database hydroDB) { _FullResDatabase = hydroDB; }

		/// <summary>
		/// The same filter is set on every resolution's tree, so it stays in effect after Render
		/// switches resolution.
		/// </summary>
		public void SetFilter(Action<List<GeoShape>> filterMethod)
		{
			foreach (GeoShape.Database dataSource in _DataSources)
				dataSource.TreeData.Filter = filterMethod;
		}
		#endregion
		public bool IsWaterLandLayer;
		public override void Render(Map map)
		{
			// While the SUA overlay is on, only SUA and TFR layers draw, and only the MET layer
			// whose source matches the active feed; with it off, both MET layers are skipped.
			if (MET.Suas.ShowOnMap)
			{
				if (!IsSuaAirspace && LayerType != Type.TFRs)
					return;
				if (LayerType == Type.AdsbMET && !MET.ActiveSuas.IsAdsbSource)
					return;
				if (LayerType == Type.MET && MET.ActiveSuas.IsAdsbSource)
					return;
			}
			else
			{
				if (LayerType == Type.AdsbMET || LayerType == Type.MET)
					return;
			}

			_SuaLowAltThreshold = AppState.AppSettings.SUA_LowAltThreshold;
			bool isVectorMode = AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector;
			int scale = map.MapInfo.ScaleEquiv / 1000;
			bool useOverlayBitmap = IsWaterLandLayer && AviationMap.Instance.CurrentTileLayer != null;
			// Hysteresis keeps the chosen resolution until the scale leaves a band of about 3
			// percent either side of the scale at the last switch.
			bool scaleOutOfRange = scale < _MinLevel || scale > _MaxLevel;
			if (scaleOutOfRange)
			{
				// Picks the first resolution whose limit is at or above the scale; with limits
				// {50, 500}, scale 120 picks index 1. When no limit fits, the index points past
				// the databases and nothing is drawn, and the band is left unchanged so the next
				// call checks again.
				int resIndex = _MaxRenderedPointCount.Length;
				for (int i = 0; i < _MaxRenderedPointCount.Length; i++)
				{
					if (scale <= _MaxRenderedPointCount[i])
					{
						resIndex = i;
						break;
					}
				}
				if (resIndex >= _DataSources.Length)
					return;
				int margin = scale >> 5;
				_MinLevel = scale - margin;
				_MaxLevel = scale + margin;
				SetDBData(_DataSources[resIndex]);
				// Only the selected database's tree stays active.
				foreach (GeoShape.Database dataSource in _DataSources)
					dataSource.TreeData.IsActive = dataSource == _FullResDatabase;
			}

			GeoRectangle viewArea = map.MapInfo.GeoPoly.GeoMbr;
			// The tree is searched again only when the view leaves the last query area or the
			// resolution changed; otherwise the cached shapes are reused.
			if (!LastQueryRectangle.Encloses(viewArea) || scaleOutOfRange)
			{
				Coordinate viewSize = viewArea.GetSize();
				// Pads the query by 1/32 of the view size on each side, so small pans stay inside
				// it.
				Coordinate1 latMargin = Coordinate1.FromBaseUnits(viewSize.Latitude.BaseUnits >> 5);
				Coordinate1 lonMargin = Coordinate1.FromBaseUnits(viewSize.Longitude.BaseUnits >> 5);
				LastQueryRectangle = new GeoRectangle(
					new Coordinate(viewArea.MinCoordinate.Latitude - latMargin, viewArea.MinCoordinate.Longitude - lonMargin),
					new Coordinate(viewArea.MaxCoordinate.Latitude + latMargin, viewArea.MaxCoordinate.Longitude + lonMargin));
				LastQueryRectangle.MaxCoordinate.Normalize();
				LastQueryRectangle.MinCoordinate.Normalize();
				_FullResDatabase.TreeData.Search(LastQueryRectangle, ref _TestShapes);
				_Cache.Clear();
				_Cache.AddRange(_TestShapes);
			}
			if (_Cache == null || map.AbortRendering)
				return;

			float metersPerPixel = (float)map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation).InMeters;
			// Pen widths are recomputed only when metres per pixel moves more than 5 percent; from
			// 10 to 10.6 is 6 percent and triggers it. lastMetersPerPixel starts at 1, so the
			// first real value nearly always triggers it.
			if (System.Math.Abs(metersPerPixel - lastMetersPerPixel) / lastMetersPerPixel > 0.05)
			{
				lastMetersPerPixel = metersPerPixel;
				MapStyleCatalog.StrokeStyle[] styles = CategoryStyleArray;
				for (int styleIndex = 0; styleIndex < styles.Length; styleIndex++)
				{
					MapStyleCatalog.StrokeStyle style = styles[styleIndex];
					// Width comes from the style's ground Range divided by metres per pixel, is
					// optionally transformed, and is clamped between Priority and Width. Range 100
					// at 20 m per pixel gives 5, and with Priority 1 and Width 3 that becomes 3.
					float scaledWidth = style.Range / lastMetersPerPixel;
					if (style.Transform != null)
						scaledWidth = style.Transform(scaledWidth);
					float clampedWidth = System.Math.Max(scaledWidth, style.Priority);
					clampedWidth = System.Math.Min(clampedWidth, style.Width);
					style.Layer = (int)System.Math.Round(clampedWidth);
					style.Pen.Width = (float)System.Math.Round(clampedWidth);
				}
			}

			bool renderFill = IsFillShapeMode;
			bool renderOutline = AreLinesShown;
			bool isPanning = map.isPanningMap;
			bool renderOutlineTransparent = AreLinesTransparent;
			// Panning, or the outlines-only setting on SUA layers other than MOA, forces opaque
			// outlines without fill.
			if (isPanning || (AppServices.AppSettings.SuaOutlinesOnly && IsSuaAirspace && LayerType != Type.MOA))
			{
				renderFill = false;
				renderOutline = true;
				renderOutlineTransparent = false;
			}
			int renderedPointCount = 0;
			Point[] cachedPoints = null;
			if (!_RenderLayers)
				return;
			// Highlight-only mode: the layer is shown only because of the Enabled override, so
			// shapes are scanned for highlights but not drawn.
			bool showHighlight = !base.Enabled && HighlightedAirspaceName != null;
			bool renderShadow = false;
			// In vector mode, SUA layers at zoom 20 or below get a one-pixel outline even when
			// lines are off.
			if (!renderOutline && isVectorMode)
			{
				if (IsSuaAirspace && map.MapInfo.ZoomLevel <= 20)
				{
					renderShadow = true;
					renderOutline = true;
				}
			}
			if (renderOutline || showHighlight)
			{
				bool onlyFillRectangle = false;
				// When zoomed in past the threshold with more than 40 cached shapes, shapes become
				// merged screen rectangles drawn as ellipses. The bitmap is then not locked,
				// because those ellipses go through BaseImageG.
				if (_CircleWorkaroundZoom1 > 20)
				{
					int ___circleZoom = isPanning ? _CircleWorkaroundZoom0 : _CircleWorkaroundZoom1;
					if (map.MapInfo.ZoomLevelEquiv >= ___circleZoom)
					{
						onlyFillRectangle = _Cache.Count > 40;
						croppedAreas.Clear();
					}
				}
				Bitmap currentLayer;
				// Water and land layers over a tile layer always draw on the transparent overlay;
				// other layers use it only for transparent lines.
				if (useOverlayBitmap)
					currentLayer = map.transOverlayBitmap.Bitmap;
				else
					currentLayer = renderOutlineTransparent ? map.transOverlayBitmap.Bitmap : map.ImageManager.BaseImage;
				BitmapData bmpData = null;
				try
				{
					if (!onlyFillRectangle)
						bmpData = currentLayer.LockBits(new Rectangle(0, 0, currentLayer.Width, currentLayer.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
					ThemedPen pen = null;
					ImageUtility.Color565 outlineColorDefault = OutlineColor != null
						 ? ImageUtility.Color565.FromColor(OutlineColor.CurrentColor)
						 : ImageUtility.Color565.Black;
					foreach (GeoShape shape in _Cache)
					{
						// CategoryID indexes the style array directly, so each shape's category
						// must be below the number of styles.
						pen = CategoryStyleArray[(int)shape.CategoryID].Pen;
						ImageUtility.Color565 penColor = ImageUtility.Color565.FromColor(pen.CurrentColor);
						int weight = (map.isPanningMap || renderShadow) ? 1 : (int)System.Math.Round(pen.Width);


						// Deep zoom in vector mode draws every outline one pixel wide.
						if (map.MapInfo.ZoomLevelEquiv >= ZoomLevelForThinOutline && isVectorMode)
							weight = 1;


						bool highlight0 = false;
						if (HighlightedAirspaceName != null && shape.IdName == HighlightedAirspaceName)
						{
							highlight0 = true;
							// HighlightedShapes is emptied whenever scale or center changes, so it
							// holds only matches found since the view last moved.
							if (HighlightedScale != map.MapInfo.Scale || HighlightedCoord != map.MapInfo.CenterLocation)
							{
								HighlightedShapes.Clear();
								HighlightedScale = map.MapInfo.Scale;
								HighlightedCoord = map.MapInfo.CenterLocation;
							}
							if (!HighlightedShapes.Contains(shape))
								HighlightedShapes.Add(shape);
						}

						if (!showHighlight)
						{
							// A non-zero threshold hides airspaces whose floor is given in feet
							// MSL and is at or above it, unless highlighted; with threshold 5000 a
							// floor of 6000 is skipped.
							if (_SuaLowAltThreshold._Feet != 0)
							{
								GeoShape.IAirspace airspace = shape as GeoShape.IAirspace;
								if (airspace != null && airspace.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL)
								{
									Altitude feet = airspace.LowAltitude;
									if (feet.Feet >= _SuaLowAltThreshold._Feet)
									{
										if (!highlight0)
											continue;
									}
								}
							}
							// Wide outlines get a rim: width 5 becomes 4 and then 3, and a backing
							// line of width 5 in the outline or alternate colour is drawn first,
							// leaving one pixel each side. At width 3 the result is 2 with no
							// backing line, but the decrement still applies.
							if (!onlyFillRectangle && weight >= OutlineThreshold)
							{
								if (OutlineColor != null)
								{
									if (!isPanning)
									{
										weight--;
										if (weight > 2)
										{
											weight--;
											int shadowWeight = weight + 2;
											ImageUtility.Color565 pen1Actual = outlineColorDefault;
											if (UseAlternateFillColor != null && UseAlternateFillColor(shape))
												pen1Actual = GetAlternateFillColor(shape);
											foreach (GeoShape.Part p in shape.Parts)
											{
												Map.Drawing.FastGeopointArraytoPointArray(p.Points, ref cachedPoints, map.Projection);
												ImageUtility.DrawLines(bmpData, pen1Actual, cachedPoints, shadowWeight, IsPolygonal);
												renderedPointCount += cachedPoints.Length;
											}
										}
									}
								}
							}
							if (onlyFillRectangle)
								UpdateCropArea(map, shape, pen);
							else
							{
								// Alternate-coloured shapes use the outline colour when
								// DarkenAlternateOutlines is set, otherwise the alternate colour.
								// TFR layers add a one-pixel red line on top.
								ImageUtility.Color565 pen0Actual = penColor;
								bool isRestrictedShade = false;
								if (UseAlternateFillColor != null && UseAlternateFillColor(shape))
								{
									pen0Actual = DarkenAlternateOutlines
										 ? outlineColorDefault
										 : GetAlternateFillColor(shape);
									if (LayerType == Type.TFRs)
										isRestrictedShade = true;
								}

								foreach (GeoShape.Part part2 in shape.Parts)
								{
									Map.Drawing.FastGeopointArraytoPointArray(part2.Points, ref cachedPoints, map.Projection);

									ImageUtility.DrawLines(bmpData, pen0Actual, cachedPoints, weight, IsPolygonal);

									if (isRestrictedShade)
										ImageUtility.DrawLines(bmpData, ImageUtility.Color565.Red, cachedPoints, 1, IsPolygonal);

									renderedPointCount += cachedPoints.Length;
								}
							}
						}
					}
					if (renderedPointCount > MaxPointCount)
						MaxPointCount = renderedPointCount;
					if (onlyFillRectangle)
					{
						if (pen != null)
						{
							for (int croppedIndex = croppedAreas.Count - 1; croppedIndex >= 0; croppedIndex--)
							{
								Rectangle rectangle0 = croppedAreas[croppedIndex];
								// All merged rectangles are drawn with the pen of the last shape
								// visited.
								map.ImageManager.BaseImageG.DrawEllipse((Pen)pen, rectangle0);
							}
						}
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					if (bmpData != null)
						currentLayer.UnlockBits(bmpData);
				}
			}
			if (!renderFill)
				return;
			if (showHighlight)
				return;

			// The fill colour buffer is built once from the base brush. The fill brush derived in
			// Init is not read here.
			int[] toHexat = ImageUtility.Droid.GetColorBuffer(baseColorBrush.ActiveColor);
			int[] lineBuffer = toHexat;
			ushort fillValue = ImageUtility.Color565.FromColor(baseColorBrush.ActiveColor).Value;
			BitmapData fillData = null;
			Bitmap ducks = useOverlayBitmap
				 ? map.transOverlayBitmap.Bitmap
				 : (IsFillTransparent)
					 ? map.transOverlayBitmap.Bitmap
					 : map.ImageManager.BaseImage;
			try
			{
				fillData = ducks.LockBits(new Rectangle(0, 0, ducks.Width, ducks.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
				foreach (GeoShape shape in _Cache)
				{
					bool isAHiglight = false;
					// Highlights are collected here only when the outline pass did not run its
					// loop for this call.
					if (!renderOutline)
					{
						if (HighlightedAirspaceName != null && shape.IdName == HighlightedAirspaceName)
						{
							isAHiglight = true;
							if (HighlightedScale != map.MapInfo.Scale || HighlightedCoord != map.MapInfo.CenterLocation)
							{
								HighlightedShapes.Clear();
								HighlightedScale = map.MapInfo.Scale;
								HighlightedCoord = map.MapInfo.CenterLocation;
							}
							if (!HighlightedShapes.Contains(shape))
								HighlightedShapes.Add(shape);
						}
					}
					if (_SuaLowAltThreshold._Feet != 0)
					{
						GeoShape.IAirspace airspace = shape as GeoShape.IAirspace;
						if (airspace != null && airspace.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL)
						{
							Altitude feet = airspace.LowAltitude;
							if (feet.Feet >= _SuaLowAltThreshold._Feet)
							{
								if (!isAHiglight)
									continue;
							}
						}
					}
					// An alternate colour buffer is rebuilt only when its 565 value differs from
					// the last one used, so runs of same-coloured shapes reuse it.
					int[] toA = toHexat;
					if (UseAlternateFillColor != null && UseAlternateFillColor(shape))
					{
						// TFR shapes in the alternate colour are left unfilled; the outline pass
						// already marks them in red.
						if (LayerType == Type.TFRs)
							continue;
						ImageUtility.Color565 shadet = GetAlternateFillColor(shape);
						if (shadet.Value != fillValue)
						{
							fillValue = shadet.Value;
							lineBuffer = ImageUtility.Droid.GetColorBuffer(shadet.ToColor());
						}
						toA = lineBuffer;
					}
					foreach (GeoShape.Part part in shape.Parts)
					{
						Map.Drawing.FastGeopointArraytoPointArray(part.Points, ref cachedPoints, map.Projection);
						if (!isPanning)
							ImageUtility.Droid.FillPolygon(cachedPoints, fillData, toA);
					}
				}
				return;
			}
			finally
			{
				if (fillData != null)
					ducks.UnlockBits(fillData);
			}
		}


		private Point ConvertCoordToPoint(Coordinate coord, Map map)
		{
			int xx, yy;
			map.Projection.CoordToScreenXY(coord, out xx, out yy);
			return new Point(xx, yy);
		}

		/// <summary>
		/// Projects the four corners of the shape's geographic bounding box and takes their screen
		/// bounding rectangle, so any skew from the projection is still covered.
		/// </summary>
		private void UpdateCropArea(Map map, GeoShape shape, ThemedPen pen)
		{
			var __ShapeGeoRectangle = new GeoRectangle(shape.GetAllPoints());
			_ShapePts[0] = ConvertCoordToPoint(__ShapeGeoRectangle.MinCoordinate, map);
			_ShapePts[1] = ConvertCoordToPoint(new Coordinate(__ShapeGeoRectangle.MaxCoordinate.Latitude, __ShapeGeoRectangle.MinCoordinate.Longitude), map);
			_ShapePts[2] = ConvertCoordToPoint(__ShapeGeoRectangle.MaxCoordinate, map);
			_ShapePts[3] = ConvertCoordToPoint(new Coordinate(__ShapeGeoRectangle.MinCoordinate.Latitude, __ShapeGeoRectangle.MaxCoordinate.Longitude), map);
			Rectangle _ShapeRectangle = MathUtil.FindBoundingRectangle(_ShapePts);
			Merge(_ShapeRectangle);
		}
		/// <summary>
		/// Walks backwards so RemoveAt does not skip entries. Each overlapping or touching
		/// rectangle is absorbed into the new one and removed: {0,0,10,10} and {5,5,10,10} merge to
		/// {0,0,15,15}. It is a single pass before the result is added.
		/// </summary>
		void Merge(Rectangle _ShapeRectangle)
		{
			for (int index = croppedAreas.Count - 1; index >= 0; index--)
			{
				Rectangle area = croppedAreas[index];
				if (_ShapeRectangle.Top <= area.Bottom && _ShapeRectangle.Bottom >= area.Top)
				{
					if (_ShapeRectangle.Left <= area.Right && _ShapeRectangle.Right >= area.Left)
					{
						int left = System.Math.Min(_ShapeRectangle.Left, area.Left);
						int top = System.Math.Min(_ShapeRectangle.Top, area.Top);
						int right = System.Math.Max(_ShapeRectangle.Right, area.Right);
						int bottom = System.Math.Max(_ShapeRectangle.Bottom, area.Bottom);
						_ShapeRectangle = new Rectangle(left, top, right - left, bottom - top);
						croppedAreas.RemoveAt(index);
						continue;
					}
				}
			}
			croppedAreas.Add(_ShapeRectangle);
		}
		#region IClickableLayer Members

		bool AviationMap.IClickableLayer.HasMetaData { get { return false; } }
		/// <summary>
		/// Returns every shape the active tree finds in the area, placing each result at the centre
		/// of the shape's box. The lock on _NewShapes guards the shared search list.
		/// </summary>
		MetaDataResult.List AviationMap.IClickableLayer.GetMetaData(GeoRectangle area)
		{
			MetaDataResult.List results = new MetaDataResult.List(this);
			Lock.Execute(_NewShapes, "DevSuite.Map.LineShapeSectorLayer.AviationMap.IClickableLayer.GetMetaData(GeoRectangle)", () =>
			{
				_FullResDatabase.TreeData.Search(area, ref _NewShapes);
				MetaDataResult result;
				results.Layer = this;
				foreach (GeoShape item in _NewShapes)
				{
					result = new MetaDataResult();
					result.Item = item;
					result.IntersectionPoint = item.Box.GetCenter();
					results.AddResult(result);
				}
			});
			return results;
		}
		/// <summary>
		/// A disabled tree yields an empty list. Otherwise candidates from the tree are filtered by
		/// bounding box, and each is placed at its nearest crossed edge point.
		/// </summary>
		MetaDataResult.List AviationMap.IClickableLayer.GetMetaData(MathUtil.DistanceFromLineCalculator dfl)
		{
			dfl.InitializeForFindingIntersections();
			MetaDataResult.List results = new MetaDataResult.List(this);

			if (!_FullResDatabase.TreeData.IsEnabled)
				return results;

			Lock.Execute(_NewShapes, "DevSuite.Map.LineShapeSectorLayer.AviationMap.IClickableLayer.GetMetaData(MathUtil.DistanceFromLineCalculator)", () =>
			{
				_FullResDatabase.TreeData.Search(dfl, ref _NewShapes);
				results.Layer = this;
				IntegerFloats.Scalar10 bestProg = default(IntegerFloats.Scalar10);
				Coordinate bestCoord = Coordinate.Null;
				// Perform a secondary calculation to determine the exact coordinate within the airspace for MetaData result coordinate display.
				foreach (GeoShape shape in _NewShapes)
				{
					if (!dfl.DetermineIntersectionWithBoundingBox(shape.Box))
						continue;
					if (!DetermineClosestLineToObject(shape, dfl, ref bestProg, ref bestCoord))
						continue;
					MetaDataResult result = new MetaDataResult();
					result.Item = shape;
					result.IntersectionPoint = bestCoord;
					results.AddResult(result);
				}
			});

			return results;
		}
		/// <summary>
		/// Edges run from each vertex to the next, starting with the last one, so each part is
		/// closed. Progress is in 1/1024 steps. Only crossings in 0..1024 count unless the
		/// calculator allows points beyond the ends, and the smallest progress wins. Returns
		/// whether any edge was hit.
		/// </summary>
		private bool DetermineClosestLineToObject(GeoShape a, MathUtil.DistanceFromLineCalculator dfl, ref IntegerFloats.Scalar10 bestProg, ref Coordinate bestCoord)
		{
			bool sideState = false;
			bool lineHit = false;
			// Reset once per shape so the nearest crossing over all parts is kept. bestCoord is
			// only replaced when a smaller progress value is found.
			bestProg = new IntegerFloats.Scalar10 { _Units = 9999999 };
			foreach (GeoShape.Part part in a.Parts)
			{
				Coordinate[] coordinates = part.Points;
				Coordinate lineStart = coordinates[coordinates.Length - 1];
				// Primes sideState with the closing vertex so the first edge can register a side
				// change.
				dfl.IsLineIntersection(lineStart, ref sideState);

				for (int coordIndex = 0; coordIndex < coordinates.Length; coordIndex++)
				{
					Coordinate lineEnd = coordinates[coordIndex];
					if (dfl.IsLineIntersection(lineEnd, ref sideState))
					{
						IntegerFloats.Scalar10 dist;
						IntegerFloats.Scalar10 prog = dfl.FindIntersectionWithLineSegment(lineStart, lineEnd, out dist);
						if (dfl.QueryBeyondEndpoints || (prog._Units >= 0 && prog._Units <= 1024))
						{
							lineHit = true;
							if (prog._Units < bestProg._Units)
							{
								bestProg = prog;
								int remainder = 1024 - dist._Units;
								// Interpolates in 64-bit to avoid overflow: the point is dist/1024
								// of the way from lineStart to lineEnd. dist 256 gives one quarter
								// of the way.
								int latitude = (int)(((long)lineEnd.Latitude.BaseUnits * (long)dist._Units + (long)lineStart.Latitude.BaseUnits * (long)remainder) >> 10);
								int longitude = (int)(((long)lineEnd.Longitude.BaseUnits * (long)dist._Units + (long)lineStart.Longitude.BaseUnits * (long)remainder) >> 10);
								bestCoord = Coordinate.FromBaseUnits(latitude, longitude);
							}
						}
					}
					lineStart = lineEnd;
				}
			}
			return lineHit;
		}
		#endregion
	}
}
