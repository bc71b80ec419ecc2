/*
 * Converts between geographic coordinates and screen pixels for a map view, using an ellipsoidal
 * Mercator projection with optional rotation. Callers drive it through PreCompute, which skips
 * calls whose parameters have not changed and records the new ones in MapParameters. The Mercator2
 * subclass then derives its scale and center terms, main projections raise the shared ScaleChanged
 * event after large scale moves, and the visible area and per-pixel size are measured by
 * projecting the screen corners. Mercator2 projects points either exactly with
 * CoordToScreenXY_Precise or through FastMath, an integer interpolation grid built from exact
 * samples that is rebuilt when the view changes and falls back to exact math until built. A nested
 * Test class compares and times both paths.
 */
using System;
using System.Collections.Generic;
using lorriRo.Data;
using lorriRo.Forms;

namespace lorriRo
{
	public abstract class MapProjection
	{
		/// <summary>
		/// Captures the Map singleton once, when the projection is created.
		/// </summary>
		public readonly Map Map = Map.Instance;

		/// <summary>
		/// Set by _PreCompute when the requested scale is below 12000; while it is true,
		/// CoordToScreenXY bypasses the fast grid.
		/// </summary>
		public bool RequiresPreciseScreenXY;

		/// <summary>
		/// The last requested scale rounded to an integer, before Mercator2 multiplies or clamps
		/// it.
		/// </summary>
		public int MapScale;

		/// <summary>
		/// Static, so one subscriber list serves every projection; only projections with IsMain
		/// raise it, from PreCompute.
		/// </summary>
		public static event Action<MapProjection> ScaleChanged;

		/// <summary>
		/// Largest scale at which the whole equator still spans at least the screen width;
		/// Mercator2 writes it in its constructor and in _PreCompute.
		/// </summary>
		private double maxScale;

		/// <summary>
		/// Cleared on forced-precise clones, so they neither raise ScaleChanged nor move the shared
		/// thresholds.
		/// </summary>
		public bool IsMain = true;

		/// <summary>
		/// maxScale divided by the 3.3 factor that _PreCompute applies, so it is in the same units
		/// as the scale callers pass.
		/// </summary>
		public double MaxMapScale;

		/// <summary>
		/// Geographic base units covered by one screen pixel, in latitude (Lt) and longitude (Lg),
		/// measured at the end of PreCompute.
		/// </summary>
		public double PixelSizeLt_BU;

		public double PixelSizeLg_BU;


		/// <summary>
		/// Rectangle built from the four back-projected screen corners.
		/// </summary>
		public GeoRectangle ScreenArea;

		/// <summary>
		/// Static band around the last scale that raised ScaleChanged. Both values start at zero,
		/// so the first main PreCompute with a non-negative scale raises the event.
		/// </summary>
		private static double scaleLowThreshold;

		private static double scaleHighThreshold;

		/// <summary>
		/// Inputs of the last full PreCompute. It is the default struct until then, so a first call
		/// whose arguments all equal default values returns without computing anything.
		/// </summary>
		public PreComputeParams MapParameters;

		public double CurrentScaleFactor;

		public Angle Rotation;


		/// <summary>
		/// Implemented by the subclass to derive its projection state from the new parameters;
		/// returns the scale value that PreCompute checks against the ScaleChanged band.
		/// </summary>
		protected abstract double _PreCompute(int zoomLevel, Coordinate center, int width, int height,
			double pixelsPerMeter, double scale, Angle rotation);

		public int MapZoomLevel => MapParameters.ZoomLevel;

		/// <summary>
		/// Rounds each per-pixel size to whole base units.
		/// </summary>
		public Coordinate PixelSize
			=> Coordinate.FromBaseUnits((int) Math.Round(PixelSizeLt_BU), (int) Math.Round(PixelSizeLg_BU));


		/// <summary>
		/// Pixel size along a screen direction: the root of the summed squared base-unit spans
		/// divided by the squared pixel length. Example: dx 3, dy 4 and both sizes 2 give ss
		/// 36+64=100 and n 25, so the result is 2. With dx and dy both zero the division is 0/0,
		/// which is NaN.
		/// </summary>
		public double CalcPixelSizeBU(int dx, int dy)
		{
			var dxPixelSizeLg_BU = dx * PixelSizeLg_BU;
			var dyPixelSizeLt_BU = dy * PixelSizeLt_BU;
			var ss = dxPixelSizeLg_BU * dxPixelSizeLg_BU + dyPixelSizeLt_BU * dyPixelSizeLt_BU;
			var n = dx * dx + dy * dy;
			return Math.Sqrt(ss / n);
		}


		public abstract void CoordToScreenXY(Coordinate coord, out int x, out int y);

		public abstract void CoordToScreenXY(Coordinate coord, out int x, out int y, bool allowPrecise);

		public abstract void CoordToScreenXY_Precise(Coordinate coord, out int x, out int y);

		public abstract Coordinate ScreenXYToCoord(int x, int y);

		public abstract MapProjection Clone(bool forcePrecise);

		public abstract void Initialize();

		/// <summary>
		/// Redoes the projection with only a new rotation, keeping the other last-used parameters.
		/// </summary>
		public void PreCompute(Angle rotation)
		{
			var mp = MapParameters;
			PreCompute(mp.ZoomLevel, mp.Center, mp.Width, mp.Height, mp.PixelsPerMeter, mp.Scale, rotation);
		}

		/// <summary>
		/// Keeps pixelsPerMeter unchanged, unlike the overload that takes zoom and center.
		/// </summary>
		public void PreCompute(double scale)
		{
			var mp = MapParameters;
			PreCompute(mp.ZoomLevel, mp.Center, mp.Width, mp.Height, mp.PixelsPerMeter, scale, mp.Rotation);
		}

		/// <summary>
		/// pixelsPerMeter is scaled inversely with the scale change. Example: previous scale 2 and
		/// new scale 4 turn 100 pixels per meter into 50.
		/// </summary>
		public void PreCompute(int zoomLevel, Coordinate center, double scale, Angle rotation)
		{
			var pixelsPerMeter = MapParameters.PixelsPerMeter;
			var mp = MapParameters;
			if (scale != mp.Scale)
				pixelsPerMeter *= mp.Scale / scale;
			PreCompute(zoomLevel, center, mp.Width, mp.Height, pixelsPerMeter, scale, rotation);
		}


		/// <summary>
		/// Parameters are stored before _PreCompute runs. The screen corners are back-projected
		/// only afterward, because ScreenXYToCoord reads the state that _PreCompute sets.
		/// </summary>
		public void PreCompute(int zoomLevel, Coordinate center, int width, int height, double pixelsPerMeter,
			double scale,
			Angle rotation)
		{
			var mp = MapParameters;


			// Nothing is recomputed when every parameter matches the last precomputed state.
			if (rotation == mp.Rotation && center == mp.Center && scale == mp.Scale &&
			    pixelsPerMeter == mp.PixelsPerMeter && width == mp.Width && height == mp.Height &&
			    zoomLevel == mp.ZoomLevel)
				return;
			MapParameters = new PreComputeParams
			{
				ZoomLevel = zoomLevel,
				Center = center,
				Width = width,
				Height = height,
				PixelsPerMeter = pixelsPerMeter,
				Scale = scale,
				Rotation = rotation
			};


			MapScale = (int) Math.Round(scale);


			var currentScale = _PreCompute(zoomLevel, center, width, height, pixelsPerMeter, scale, rotation);

			// The band is ±7% of the scale that last fired. At 1000 it is 930 to 1070, so 1050
			// passes silently while 1080 fires and moves the band to 1004.4–1155.6. Reaching
			// either end exactly also fires.
			if (IsMain && (currentScale <= scaleLowThreshold || currentScale >= scaleHighThreshold))
			{
				scaleLowThreshold = currentScale * 0.93;
				scaleHighThreshold = currentScale * 1.07;
				if (ScaleChanged != null)
					ScaleChanged(this);
			}


			var topLeft = ScreenXYToCoord(0, 0);
			var topRight = ScreenXYToCoord(width - 1, 0);
			var bottomLeft = ScreenXYToCoord(0, height - 1);
			var bottomRight = ScreenXYToCoord(width - 1, height - 1);
			ScreenArea = new GeoRectangle(new[]
			{
				topLeft,
				topRight,
				bottomLeft,
				bottomRight
			});

			// The rectangle's extreme corners are projected forward again to get their pixel span
			// for the per-pixel sizes.
			CoordToScreenXY_Precise(ScreenArea.MinCoordinate, out var left, out var top);
			CoordToScreenXY_Precise(ScreenArea.MaxCoordinate, out var right, out var bottom);

			// Despite the variable names, these spans are in geographic base units, taken between
			// the top-left and bottom-right corners.
			var pixelsCountWidth = Math.Abs(bottomRight.Longitude.BaseUnits - topLeft.Longitude.BaseUnits);
			var pixelsCountHeight = Math.Abs(bottomRight.Latitude.BaseUnits - topLeft.Latitude.BaseUnits);

			// Base units per pixel. If the projected corners share a column or row, the divisor is
			// zero and the double result is infinite or NaN.
			PixelSizeLg_BU = (double) pixelsCountWidth / Math.Abs(right - left);
			PixelSizeLt_BU = (double) pixelsCountHeight / Math.Abs(bottom - top);
		}

		/// <summary>
		/// Ellipsoidal Mercator with rotation about the screen center. Positions are computed in
		/// integer Mercator units as offsets from the projected center, scaled by pixelsPerUnit and
		/// then rotated. The reverse path undoes the rotation with the negated angle and inverts
		/// the projection iteratively.
		/// </summary>
		public class Mercator2 : MapProjection
		{
			/// <summary>
			/// Null when forcePrecise is set, so the fast path is then never taken.
			/// </summary>
			internal FastMath FastProjector;

			/// <summary>
			/// Optional diagnostics; when set, every grid rebuild runs its comparison and timing.
			/// </summary>
			internal Test GridTests;

			private int zoom;

			/// <summary>
			/// Center from the last _PreCompute, compared to decide whether the fast grid must be
			/// rebuilt.
			/// </summary>
			private Coordinate previouscenter;

			private double centerLatitudeRadians;

			private double centerLongitudeRadians;

			/// <summary>
			/// Last requested scale multiplied by 3.3, before clamping; FindScale also writes it.
			/// </summary>
			private double currentScale;

			/// <summary>
			/// Mercator units per screen pixel: the clamped scale divided by 10000. pixelsPerUnit
			/// is its reciprocal.
			/// </summary>
			private double unitsPerPixel;

			private double pixelsPerUnit;

			private double halfWidth;

			private int centerX;

			private double halfHeight;

			private int centerY;

			/// <summary>
			/// Center projected to integer Mercator units; every forward and inverse projection
			/// measures offsets from it.
			/// </summary>
			private int centerXTrunc;

			private int centerYTrunc;

			private const double EarthRadius = 6.378137E+06;

			private const double Eccentricity = 0.08181919092890692;

			private const double HalfEccentricity = 0.04090959546445346;

			private const double DegreesToRadians = 0.017453292519943295;

			private const double RadiansToDegrees = 57.29577951308232;

			private const double HalfPi = 1.5707963267948966;

			/// <summary>
			/// Sine and cosine of Rotation and of its negation. Forward projection uses the first
			/// pair and ScreenXYToCoord uses the negated pair.
			/// </summary>
			public double SinRotate;
			public double CosRotate;
			public double SinNegRotate;

			public double CosNegRotate;


			private IntegerFloats.Scalar14 sinRotateScalar;

			private IntegerFloats.Scalar14 cosRotateScalar;

			private double worldSizePixels;

			private double halfWorldSizePixels;

			private double tanCenterLatitude;

			private double centerMercatorY;

			public const double PixelsPerMeter = 3272;

			private const double EquatorialRadius = 6378137.0;

			/// <summary>
			/// Starts at a fixed value for the constructor; _PreCompute replaces it with 6378137
			/// times the pixels-per-meter argument.
			/// </summary>
			private double equatorRadiusPixels = 20869264264.0;

			private double equatorCircumferencePixels;

			/// <summary>
			/// Smallest scale that keeps the world width in pixels within int range; never below 1.
			/// </summary>
			private double minScale = 1.0;


			/// <summary>
			/// Screen size used by the fast grid. It starts at the Constants dimensions and is
			/// replaced by each _PreCompute.
			/// </summary>
			protected int _screenWidth;

			protected int _screenHeight;

			private Coordinate1 centerLongitude;

			private double pixelsPerRadian;

			private const double ScaleMultiplier = 3.3;

			public bool ForcePrecise;

			/// <summary>
			/// Write-only; assigning goes straight to the pixelsPerRadian field.
			/// </summary>
			private double PixelsPerRadian
			{
				set => pixelsPerRadian = value;
			}


			public Mercator2() : this(false)
			{
			}

			/// <summary>
			/// Derives the default scale limits from the screen width: at maxScale the equator
			/// circumference in pixels equals the width. The fast projector is created unless
			/// forcePrecise is set, and it stays invalid until the first rebuild.
			/// </summary>
			public Mercator2(bool forcePrecise)
			{
				equatorCircumferencePixels = 2.0 * Math.PI * equatorRadiusPixels;
				_screenWidth = Constants.Width;
				_screenHeight = Constants.Height;
				minScale = 1;
				maxScale = equatorCircumferencePixels / _screenWidth;

				MaxMapScale = maxScale / 3.3;

				PixelsPerRadian = equatorRadiusPixels / maxScale;
				ForcePrecise = forcePrecise;

				if (!forcePrecise)
					FastProjector = new FastMath(this);
			}


			/// <summary>
			/// Returns the scale that fits geoRect around its own center. For each of the four
			/// edges it finds the pixels per radian that would place that edge on the matching
			/// screen border, keeps the smallest, multiplies by marginFactor and converts to a
			/// scale through equatorRadiusPixels. It relies on halfWidth, halfHeight, the screen
			/// size and equatorRadiusPixels from the last _PreCompute, and it overwrites
			/// pixelsPerRadian and currentScale.
			/// </summary>
			public double FindScale(GeoRectangle geoRect, double marginFactor)
			{
				var minLon = geoRect.MinCoordinate.Longitude.Radians;
				var maxLon = geoRect.MaxCoordinate.Longitude.Radians;
				var lngRange = wrap_longitude(minLon - geoRect.GetCenter().Longitude.Radians);
				var lngDegree = wrap_longitude(maxLon - geoRect.GetCenter().Longitude.Radians);

				// A zero span would divide by zero, so that edge imposes no limit. Example:
				// halfWidth 400 and a west span of -0.01 rad give 40000 pixels per radian.
				if (lngRange != 0)
				{
					pixelsPerRadian = (0 - halfWidth) / lngRange;
				}

				else
				{
					pixelsPerRadian = double.MaxValue;
				}

				if (lngDegree != 0)
				{
					pixelsPerRadian = Math.Min(pixelsPerRadian, (_screenWidth - halfWidth) / lngDegree);
				}

				// Latitude edges use asinh(tan(lat)), the spherical Mercator ordinate in radians,
				// measured from the center's ordinate.
				pixelsPerRadian = Math.Min(pixelsPerRadian, (0 - halfHeight) /
				                        -(MathUtil.AsinH(Math.Tan(geoRect.MaxCoordinate.Latitude.Radians)) -
				                          MathUtil.AsinH(Math.Tan(geoRect.GetCenter().Latitude.Radians))));

				pixelsPerRadian = Math.Min(pixelsPerRadian, (_screenHeight - halfHeight) /
				                        -(MathUtil.AsinH(Math.Tan(geoRect.MinCoordinate.Latitude.Radians)) -
				                          MathUtil.AsinH(Math.Tan(geoRect.GetCenter().Latitude.Radians))));

				pixelsPerRadian *= marginFactor;

				currentScale = equatorRadiusPixels / pixelsPerRadian;


				return currentScale;
			}

			protected override double _PreCompute(int zoomLevel, Coordinate center, int width, int height,
				double pixelsPerMeter, double scale, Angle rotation)
			{
				// The threshold applies to the caller's scale, before the 3.3 multiplier.
				RequiresPreciseScreenXY = scale < 12000;
				scale *= 3.3;
				var rebuildFastMath = false;
				// Compared before currentScale and Rotation are overwritten below; the fast grid
				// is rebuilt only when the view actually moved or was resized, and never under
				// ForcePrecise.
				if (center != previouscenter || currentScale != scale || rotation != Rotation ||
				    width != _screenWidth || height != _screenHeight)
					rebuildFastMath = !ForcePrecise;

				zoom = zoomLevel;

				previouscenter = center;

				centerLatitudeRadians = center.Latitude.Radians;

				centerLongitudeRadians = center.Longitude.Radians;

				_screenWidth = width;

				_screenHeight = height;

				// Stored before clamping, so currentScale, CurrentScaleFactor and the return value
				// can differ from the clamped scale used below.
				currentScale = scale;

				var latitude = center.Latitude.Radians;

				centerLongitude = Coordinate1.FromRadians(center.Longitude.Radians);

				equatorRadiusPixels = 6378137.0 * pixelsPerMeter;

				equatorCircumferencePixels = 2.0 * Math.PI * equatorRadiusPixels;

				// With scale at least this value, worldSizePixels (circumference divided by scale)
				// stays at or below int.MaxValue.
				minScale = Math.Ceiling(equatorCircumferencePixels / int.MaxValue);

				if (minScale < 1)
				{
					minScale = 1.0;
				}


				if (scale < minScale)
					scale = minScale;

				// At maxScale the world circumference fits exactly in the screen width; if that is
				// below minScale, minScale wins.
				maxScale = equatorCircumferencePixels / width;

				if (maxScale < minScale)
					maxScale = minScale;

				if (scale > maxScale)
					scale = maxScale;
				MaxMapScale = maxScale / 3.3;

				PixelsPerRadian = equatorRadiusPixels / scale;

				worldSizePixels = equatorCircumferencePixels / scale;

				halfWorldSizePixels = worldSizePixels / 2.0;

				// Spherical Mercator ordinate of the center latitude.
				tanCenterLatitude = Math.Tan(latitude);
				centerMercatorY = MathUtil.AsinH(tanCenterLatitude);

				Rotation = rotation;


				SinRotate = rotation.SinOf();
				sinRotateScalar = new IntegerFloats.Scalar14
				{
					Value = SinRotate
				};
				CosRotate = rotation.CosOf();
				cosRotateScalar = new IntegerFloats.Scalar14
				{
					Value = CosRotate
				};
				var negRotationAngle = rotation.NegativeAngle();
				SinNegRotate = negRotationAngle.SinOf();
				CosNegRotate = negRotationAngle.CosOf();

				// Integer center used by the rotated paths; halfWidth and halfHeight keep the
				// fraction for the unrotated ones.
				halfWidth = width * 0.5;
				centerX = (int) Math.Round(halfWidth);

				halfHeight = height * 0.5;
				centerY = (int) Math.Round(halfHeight);


				// Example: a caller scale of 12000 becomes 39600, so one pixel covers 3.96
				// Mercator units. The 1.0 fallback is not reached, since the clamped scale is at
				// least 1.
				unitsPerPixel = scale / 10000.0;
				pixelsPerUnit = unitsPerPixel > 0
					?
					1.0 / unitsPerPixel
					: 1.0;

				// Must follow the unit setup above and precede the grid rebuild, which samples
				// through the precise projection.
				CoordToMercator(center, out centerXTrunc, out centerYTrunc);

				CurrentScaleFactor = currentScale;

				// Rebuilt last, because sampling reads every field set above.
				if (rebuildFastMath && _screenWidth > 0)
				{
					FastProjector.Invalidate();
					FastProjector.RebuildScreenSamples();
				}

				return currentScale;
			}

			/// <summary>
			/// Uses the exact projection when forced or when the scale is below the threshold;
			/// otherwise it uses the fast grid, which itself falls back to exact math until it has
			/// been built.
			/// </summary>
			public override void CoordToScreenXY(Coordinate coord, out int x, out int y, bool allowPrecise)
			{
				if (ForcePrecise || RequiresPreciseScreenXY)
				{
					CoordToScreenXY_Precise(coord, out x, out y);
					return;
				}

				FastProjector.FastCoordToScreenXY(coord, out x, out y);
			}

			public override void CoordToScreenXY(Coordinate coord, out int x, out int y)
			{
				if (ForcePrecise || RequiresPreciseScreenXY)
				{
					CoordToScreenXY_Precise(coord, out x, out y);
					return;
				}

				FastProjector.FastCoordToScreenXY(coord, out x, out y);
			}

			/// <summary>
			/// Offsets run from the point to the center, so a point east of the center has a
			/// negative offsetX and lands right of halfWidth, and a point north gets a smaller y.
			/// Example, unrotated: halfWidth 400, a point 100 units east and pixelsPerUnit 0.5 give
			/// x = 400 + 50 = 450. The unrotated branch rounds; the rotated branch truncates toward
			/// zero around centerX and centerY.
			/// </summary>
			public override void CoordToScreenXY_Precise(Coordinate coord, out int x, out int y)
			{
				CoordToMercator(coord, out var coordX, out var coordY);

				var offsetX = centerXTrunc - coordX;
				var offsetY = centerYTrunc - coordY;
				var scaledX = offsetX * pixelsPerUnit;
				var scaledY = offsetY * pixelsPerUnit;
				if (!Rotation.IsNotZero)
				{
					x = (int) Math.Round(halfWidth - scaledX);
					y = (int) Math.Round(halfHeight + scaledY);
					return;
				}

				x = centerX - (int) (CosRotate * scaledX + SinRotate * scaledY);
				y = centerY - (int) (SinRotate * scaledX - CosRotate * scaledY);
			}

			/// <summary>
			/// Same mapping, but the result keeps 14 fractional bits: the pixel value times 16384,
			/// rounded. The rotated branch pivots on halfWidth and halfHeight rather than the
			/// integer center.
			/// </summary>
			public void CoordToScreenXY_Precise(Coordinate coord, out IntegerFloats.Scalar14 x,
				out IntegerFloats.Scalar14 y)
			{
				CoordToMercator(coord, out var offsetX, out var offsetY);

				var offsetx = centerXTrunc - offsetX;
				var offsety = centerYTrunc - offsetY;
				var scaledx = offsetx * pixelsPerUnit;
				var scaledy = offsety * pixelsPerUnit;
				double screenX;
				double screenY;
				if (Rotation.IsNotZero)
				{
					screenX = halfWidth - (CosRotate * scaledx + SinRotate * scaledy);
					screenY = halfHeight - (SinRotate * scaledx - CosRotate * scaledy);
				}
				else
				{
					screenX = halfWidth - scaledx;
					screenY = halfHeight + scaledy;
				}

				x = new IntegerFloats.Scalar14((int) Math.Round(screenX * 16384d));
				y = new IntegerFloats.Scalar14((int) Math.Round(screenY * 16384d));
			}

			/// <summary>
			/// Forced-precise clones are marked non-main. GridTests and other reference fields stay
			/// shared with the original.
			/// </summary>
			public override MapProjection Clone(bool forcePrecise)
			{
				// Shallow copy: a non-precise clone gets its own FastProjector bound to the clone.
				var m2copy = (Mercator2) MemberwiseClone();
				m2copy.ForcePrecise = forcePrecise;

				if (forcePrecise)
				{
					m2copy.FastProjector = null;
					m2copy.IsMain = false;
				}
				else
				{
					m2copy.FastProjector = new FastMath(m2copy);
				}

				return m2copy;
			}

			/// <summary>
			/// Reverses the forward mapping. The pixel is first rotated by the negated angle about
			/// the integer center, truncating, then converted to Mercator offsets from the center
			/// and inverted to latitude and longitude.
			/// </summary>
			public override Coordinate ScreenXYToCoord(int x, int y)
			{
				if (Rotation.IsNotZero)
				{
					var cx = centerX + (int) (CosNegRotate * (x - centerX) - SinNegRotate * (y - centerY));
					y = centerY + (int) (SinNegRotate * (x - centerX) + CosNegRotate * (y - centerY));
					x = cx;
				}

				var offsetX = (halfWidth - x) * unitsPerPixel;
				var offsetY = (halfHeight - y) * unitsPerPixel;
				MercatorToRadians(centerXTrunc - offsetX, centerYTrunc + offsetY, out var lat, out var lng);
				return Coordinate.FromRadians(lat, lng);
			}

			/// <summary>
			/// Like ScreenXYToCoord, but accepts fractional pixels and rotates about halfWidth and
			/// halfHeight.
			/// </summary>
			public Coordinate ScreenXYToCoord_Percise(double x, double y)
			{
				if (Rotation.IsNotZero)
				{
					var subX = x - halfWidth;
					var subY = y - halfHeight;
					var cx = halfWidth + (CosNegRotate * subX - SinNegRotate * subY);
					y = halfHeight + (int) (SinNegRotate * subX + CosNegRotate * subY);
					x = cx;
				}

				var offsetX = (halfWidth - x) * unitsPerPixel;
				var offsetY = (halfHeight - y) * unitsPerPixel;
				MercatorToRadians(centerXTrunc - offsetX, centerYTrunc + offsetY, out var lat, out var lng);
				return Coordinate.FromRadians(lat, lng);
			}


			public override void Initialize()
			{
			}

			/// <summary>
			/// Ellipsoidal Mercator: x is linear in longitude, and y is -R·ln(tan((π/2-φ)/2) /
			/// ((1-e·sinφ)/(1+e·sinφ))^(e/2)), with WGS84 eccentricity e and equatorial radius R.
			/// </summary>
			private static void RadiansToMercator(double latitude, double longitude, out double x, out double y)
			{
				x = longitude * 6378136.999112156;

				var n = Math.Sin(latitude);
				var eccentricityFactor = 0.08181919092890692 * n;
				eccentricityFactor = Math.Pow((1.0 - eccentricityFactor) / (1.0 + eccentricityFactor), 0.04090959546445346);
				var tangentRatio = Math.Tan(0.5 * (1.5707963267948966 - latitude)) / eccentricityFactor;
				var northing = -6378137.0 * Math.Log(tangentRatio);
				y = northing;
			}

			/// <summary>
			/// Integer version of the same projection, working from base units; both results are
			/// rounded to whole Mercator units.
			/// </summary>
			private static void CoordToMercator(Coordinate a, out int x, out int y)
			{
				x = (int) Math.Round(0.05662002103712757 * a.Longitude.BaseUnits);
				var sinLat = a.Latitude.SinOf();
				sinLat = 0.08181919092890692 * sinLat;
				sinLat = Math.Pow((1.0 - sinLat) / (1.0 + sinLat), 0.04090959546445346);
				var tangentRatio = Math.Tan(0.5 * (1.5707963267948966 - a.Latitude.Radians)) / sinLat;
				var northing = (int) Math.Round(-6378137.0 * Math.Log(tangentRatio));
				y = northing;
			}

			/// <summary>
			/// Longitude is a linear rescale of x. Latitude starts from the spherical inverse and
			/// is refined by fixed-point iteration on the ellipsoidal formula until an update is at
			/// most 1e-7 radians or 15 rounds have run. step starts at 1, so the body runs at least
			/// once, and each round's result becomes the next estimate.
			/// </summary>
			private static void MercatorToRadians(double x, double y, out double latitude, out double longitude)
			{
				var lonRadians = 1.5678559431056452E-07 * x;
				longitude = lonRadians;
				var exp = Math.Exp(-y / 6378137.0);
				var latitudeEstimate = 1.5707963267948966 - 2.0 * Math.Atan(exp);


				for (double step = 1.0, iteration = 0.0;
					Math.Abs(step) > 1E-07 && iteration < 15.0;
					latitudeEstimate += step, iteration += 1.0)
				{
					var nextLatitude = 0.08181919092890692 * Math.Sin(latitudeEstimate);
					nextLatitude = 1.5707963267948966 - 2.0 * Math.Atan(exp *
					                                            Math.Pow((1.0 - nextLatitude) / (1.0 + nextLatitude),
						                                            0.04090959546445346));

					step = nextLatitude - latitudeEstimate;
				}

				latitude = latitudeEstimate;
			}

			/// <summary>
			/// Returns its argument as is.
			/// </summary>
			public double wrap_longitude(double lon)
			{
				return lon;
			}

			/// <summary>
			/// Integer interpolation grid for forward projection. A column of exact samples runs
			/// north–south at one longitude. Because Mercator x is linear in longitude and rotation
			/// is linear, one longitude step serves every row, while latitude needs per-row steps.
			/// Lookups work in Scalar14 units using only multiplies and shifts.
			/// </summary>
			public class FastMath
			{
				public Mercator2 Projection;

				/// <summary>
				/// False until RebuildScreenSamples completes; Invalidate clears it.
				/// </summary>
				private bool isValid;

				public int SampleCount;

				private PointI samTopLeft;

				private Coordinate samTopLeftCoord;

				public Coordinate1 SampleSpacing;

				/// <summary>
				/// log2 of SampleSpacing, which is a power of two, so grid indices come from
				/// shifts.
				/// </summary>
				public int SampleSpacingPow2;

				/// <summary>
				/// These shifts reduce in-cell remainders to 2^10 steps per cell, then undo the
				/// precisionBits scaling of the fixed-point steps.
				/// </summary>
				private int subSampleShift;

				private int fractionShift;

				private double lonStepY;

				private double lonStepX;

				private IntegerFloats.Scalar14 lonStepYFixed;

				private IntegerFloats.Scalar14 lonStepXFixed;

				private double lastScaleFactor;

				private int precisionBits;

				private double precisionScale;

				private PointI northStep;

				private PointI southStep;

				private PointI lonSampleStep;

				private int maxLonIndex;

				private int minLonIndex;

				private int maxStepMagnitude;

				private int maxStepBits;

				public List<PointI> ScreenPointSamples = new List<PointI>();

				/// <summary>
				/// Indexed from the southern sample northward. These arrays grow but never shrink.
				/// </summary>
				private PointI[] rowSamples = new PointI[1];

				private int[] rowStepX = new int[1];

				private int[] rowStepY = new int[1];

				private List<double> rowStepXValues = new List<double>();

				private List<double> rowStepYValues = new List<double>();


				public FastMath(Mercator2 projection)
				{
					Projection = projection;
				}

				public void Invalidate()
				{
					isValid = false;
				}

				/// <summary>
				/// The sample row comes from an arithmetic right shift, which floors, so latIndexIF
				/// = floor(latDelta / spacing). Example: spacing 1024 and latDelta 2600 give row 2
				/// and a remainder of 552. Points beyond the grid are extrapolated from its edge
				/// row by whole multiples of northStep or southStep.
				/// </summary>
				public void FastCoordToScreenXY(Coordinate coord, out int x, out int y)
				{
					if (!isValid)
					{
						Projection.CoordToScreenXY_Precise(coord, out x, out y);
						return;
					}

					PointI point;

					var latDelta = coord.Latitude.BaseUnits - samTopLeftCoord.Latitude.BaseUnits;
					var lonDelta = coord.Longitude.BaseUnits - samTopLeftCoord.Longitude.BaseUnits;

					var latIndexIF = latDelta >> SampleSpacingPow2;

					var latIndex = latIndexIF;
					if (latIndexIF >= SampleCount)
					{
						latIndex = SampleCount - 1;
						point = rowSamples[latIndex];
						var iFraction = latIndexIF - latIndex;
						point.Y._Units += iFraction * northStep.Y._Units;
						point.X._Units += iFraction * northStep.X._Units;
					}
					else if (latIndexIF < 0)
					{
						latIndex = 0;
						point = rowSamples[latIndex];
						point.Y._Units -= latIndexIF * southStep.Y._Units;
						point.X._Units -= latIndexIF * southStep.X._Units;
					}
					else
					{
						point = rowSamples[latIndex];
					}

					latDelta -= latIndexIF * SampleSpacing.BaseUnits;

					// Longitude needs no per-row table: whole cells add lonSampleStep, with the
					// cell index clamped to the range BuildInterpolation chose to keep the
					// products within int.
					var lonIndexF = lonDelta >> SampleSpacingPow2;
					if (lonIndexF > maxLonIndex)
						lonIndexF = maxLonIndex;
					if (lonIndexF < minLonIndex)
						lonIndexF = minLonIndex;

					point.Y._Units += lonIndexF * lonSampleStep.Y._Units;
					point.X._Units += lonIndexF * lonSampleStep.X._Units;

					lonDelta -= lonIndexF * SampleSpacing.BaseUnits;
					latDelta >>= subSampleShift;
					lonDelta >>= subSampleShift;


					// rowStep holds screen units per base unit, times 2^precisionBits, times
					// 16384. With the remainder shifted by subSampleShift and the product by
					// fractionShift, the net result is step × remainder in Scalar14 units.
					var xFromLat = rowStepX[latIndex] * latDelta >> fractionShift;
					var yFromLat = rowStepY[latIndex] * latDelta >> fractionShift;
					var xFromLon = lonStepXFixed._Units * lonDelta >> fractionShift;
					var yFromLon = lonStepYFixed._Units * lonDelta >> fractionShift;

					// Adding 8192, half of 2^14, before shifting rounds to the nearest pixel.
					x = (point.X._Units + xFromLat + xFromLon + 8192) >> 14;
					y = (point.Y._Units + yFromLat + yFromLon + 8192) >> 14;
				}

				/// <summary>
				/// Order matters here. BuildSampleArea sets the spacing and count that the loop and
				/// BuildInterpolation use, and isValid is set only after all tables are filled.
				/// </summary>
				internal void RebuildScreenSamples()
				{
					lock (this)
					{
						var geoRect = BuildSampleArea();
						var moveCoord = geoRect.TopLeftPoint;
						ScreenPointSamples.Clear();
						// Takes SampleCount+1 exact samples running south from the area's top-left
						// corner; index 0 is the northernmost.
						for (var count = 0; count <= SampleCount; count++)
						{
							Projection.CoordToScreenXY_Precise(moveCoord, out IntegerFloats.Scalar14 x1,
								out IntegerFloats.Scalar14 y1);
							ScreenPointSamples.Add(new PointI(x1, y1));

							moveCoord.Latitude -= SampleSpacing;
						}

						// The last, southernmost sample anchors lookups, paired with the area's
						// bottom-left coordinate.
						samTopLeft = ScreenPointSamples[SampleCount];

						samTopLeftCoord = geoRect.BottomLeftPoint;

						BuildInterpolation(geoRect);


						if (Projection.GridTests != null)
						{
							var createNewGrid = !(Projection.currentScale == lastScaleFactor);
							Projection.GridTests.CreateTestGrids(createNewGrid, geoRect);
						}

						lastScaleFactor = Projection.currentScale;
						isValid = true;
					}
				}

				/// <summary>
				/// Chooses the sample spacing and the latitude and longitude band from the
				/// back-projected screen corners. The spacing is the visible height over 30 rows
				/// (40 at zoom 21 and above), rounded up to a power of two. Example: a height of
				/// 30000 units over 30 rows gives 1000, so count becomes 1024 and SampleSpacingPow2
				/// becomes 10.
				/// </summary>
				private GeoRectangle BuildSampleArea()
				{
					var bottomLeft = Projection.ScreenXYToCoord(0, 0);
					var bottomRight = Projection.ScreenXYToCoord(Projection._screenWidth, 0);
					Coordinate topLeft;
					Coordinate topRight;

					topLeft = Projection.ScreenXYToCoord(0, Projection._screenHeight);
					topRight = Projection.ScreenXYToCoord(Projection._screenWidth, Projection._screenHeight);
					var geoRect = new GeoRectangle(new[]
					{
						bottomLeft,
						bottomRight,
						topLeft,
						topRight
					});


					while (geoRect.MinCoordinate.Longitude.BaseUnits > geoRect.MaxCoordinate.Longitude.BaseUnits)
						geoRect.MinCoordinate.Longitude.BaseUnits -= 707788800;

					var ctr = geoRect.GetCenter();
					var hh = geoRect.GetHeight();

					var rowCount = Projection.zoom >= 21 ? 40 : 30;
					var idealSpacing = Coordinate1.FromBaseUnits(hh.BaseUnits / rowCount);
					var count = 1;
					SampleSpacingPow2 = 0;
					while (count < idealSpacing.BaseUnits)
					{
						count <<= 1;
						SampleSpacingPow2++;
					}

					idealSpacing = Coordinate1.FromBaseUnits(-count);
					subSampleShift = SampleSpacingPow2 - 10;
					// The band reaches twice the height on either side of the center and is
					// snapped to multiples of count, with three extra rows north and one south;
					// integer division truncates toward zero. Example: count 1024 and a northern
					// edge of 10000 give row 12 and 12288.
					var t = 2 * hh.BaseUnits;
					var maxLat = Coordinate1.FromBaseUnits_DontNormalize(ctr.Latitude.BaseUnits + t);
					var minLat = Coordinate1.FromBaseUnits_DontNormalize(ctr.Latitude.BaseUnits - t);
					var maxRow = 3 + maxLat.BaseUnits / count;
					maxLat = Coordinate1.FromBaseUnits_DontNormalize(count * maxRow);
					var minRow = -1 + minLat.BaseUnits / count;
					minLat = Coordinate1.FromBaseUnits_DontNormalize(count * minRow);
					// Longitude edges are floored to the grid with an arithmetic shift, then
					// widened by one cell each way.
					var minLon = Coordinate1.FromBaseUnits_DontNormalize(-count + count *
						(geoRect.BottomLeftPoint.Longitude.BaseUnits >> SampleSpacingPow2));
					var maxLon = Coordinate1.FromBaseUnits_DontNormalize(count + count *
						(geoRect.BottomRightPoint.Longitude.BaseUnits >> SampleSpacingPow2));

					var maxLimit = Coordinate1.FromDegrees(80);

					// The band is cut to 80° north and raised toward 5° north while at least one
					// row remains; points outside it are extrapolated.
					while (maxLat.BaseUnits > maxLimit.BaseUnits)
					{
						maxRow--;
						maxLat.BaseUnits -= count;
					}

					var minLimit = Coordinate1.FromDegrees(5);
					while (minLat.BaseUnits < minLimit.BaseUnits && minRow < maxRow - 1)
					{
						minRow++;
						minLat.BaseUnits += count;
					}

					geoRect.MinCoordinate = new Coordinate(minLat, minLon);
					geoRect.MaxCoordinate = new Coordinate(maxLat, maxLon);
					// SampleCount counts cells, so there are SampleCount+1 samples.
					SampleCount = maxRow - minRow;


					SampleSpacing = Coordinate1.FromBaseUnits(-idealSpacing.BaseUnits);
					return geoRect;
				}

				/// <summary>
				/// Replaces the array, discarding its contents, when it is shorter than
				/// SampleCount; it never shrinks.
				/// </summary>
				private void EnsureLength<T0>(ref T0[] array)
				{
					if (array.Length < SampleCount)
						array = new T0[SampleCount];
				}

				/// <summary>
				/// Derives the interpolation steps from the samples. The longitude step runs from
				/// the top-left sample to the projected top-right corner; per-row latitude steps
				/// run between neighbouring samples; north and south steps handle extrapolation.
				/// All steps are then scaled by a shared power of two and converted to Scalar14
				/// integers.
				/// </summary>
				private void BuildInterpolation(GeoRectangle geoRect)
				{
					var width = geoRect.GetWidth();
					PointI p0 = ScreenPointSamples[0];
					PointI p1;
					Projection.CoordToScreenXY_Precise(geoRect.TopRightPoint, out p1.X, out p1.Y);
					var y = new IntegerFloats.Scalar14(p1.Y._Units - p0.Y._Units);
					var x = new IntegerFloats.Scalar14(p1.X._Units - p0.X._Units);
					lonStepY = y.Value / width.BaseUnits;
					lonStepX = x.Value / width.BaseUnits;
					// lonSampleStep is the screen change per grid cell; the integer division
					// truncates it.
					var lonSampleCount = width.BaseUnits >> SampleSpacingPow2;
					y._Units = y._Units / lonSampleCount;
					x._Units = x._Units / lonSampleCount;
					lonSampleStep = new PointI(x, y);
					// When there is no vertical component, the X step alone bounds the cell index
					// so that index × step stays within half the int range, with a floor of 1000.
					// Other cases use a fixed 100000.
					if (y._Units == 0 && x._Units != 0)
					{
						maxLonIndex = int.MaxValue / (2 * x._Units);
						if (maxLonIndex < 0)
							maxLonIndex = -maxLonIndex;
						if (maxLonIndex < 1000)
							maxLonIndex = 1000;
					}
					else
					{
						maxLonIndex = 100000;
					}

					minLonIndex = -maxLonIndex;
					if (rowSamples.Length < SampleCount)
						rowSamples = new PointI[SampleCount];
					EnsureLength(ref rowSamples);
					EnsureLength(ref rowStepX);
					EnsureLength(ref rowStepY);
					rowStepXValues.Clear();
					rowStepYValues.Clear();
					var idealSpacingCoordinate1 = 1.0 / SampleSpacing.BaseUnits;
					var sampleCount = 0;
					// Walks south to north, storing each row's base sample and the screen change
					// per base unit to the next sample north.
					for (var index = SampleCount; index > 0; index--)
					{
						var sample = ScreenPointSamples[index];
						var next = ScreenPointSamples[index - 1];
						var stepY = new IntegerFloats.Scalar14(next.Y._Units - sample.Y._Units);
						var stepX = new IntegerFloats.Scalar14(next.X._Units - sample.X._Units);
						rowSamples[sampleCount++] = sample;
						var yCoordinate1 = stepY.Value * idealSpacingCoordinate1;
						var xCoordinate1 = stepX.Value * idealSpacingCoordinate1;
						rowStepYValues.Add(yCoordinate1);
						rowStepXValues.Add(xCoordinate1);
					}

					// southStep continues the grid one cell south of its last sample; northStep
					// continues it one cell north of its first.
					southStep = ScreenPointSamples[SampleCount - 1].FindOffsetTo(ScreenPointSamples[SampleCount]);

					northStep = ScreenPointSamples[1].FindOffsetTo(ScreenPointSamples[0]);

					var scalar14 =
						MaxMagnitude(northStep.X, northStep.Y, southStep.X, southStep.Y, lonSampleStep.X,
							lonSampleStep.Y);
					maxStepMagnitude = (int) Math.Ceiling(scalar14.Value);
					maxStepBits = 0;
					var n = 1;
					while (n < maxStepMagnitude)
					{
						n *= 2;
						maxStepBits++;
					}


					// d is the largest step magnitude, at least 1e-15. It is multiplied by 16
					// while below 0.248, then by 2 while below 1.98, with the total power tracked
					// in precisionBits. Example: 0.01 becomes 0.16, then 2.56, so precisionBits is
					// 8 and s is 256.
					var d = MaxAbs(0.000000000000001, rowStepYValues[0], rowStepYValues[SampleCount - 1],
						rowStepXValues[0], rowStepXValues[SampleCount - 1], lonStepX, lonStepY);
					var s = 1.0;
					precisionBits = 0;
					while (d < 0.248)
					{
						precisionBits += 4;
						s *= 16.0;
						d *= 16.0;
					}

					while (d < 1.98)
					{
						precisionBits++;
						s *= 2.0;
						d *= 2.0;
					}

					precisionScale = 1 / s;
					// Steps are stored scaled by s so that small values keep their fractional bits
					// through the truncating conversion to Scalar14.
					fractionShift = precisionBits - subSampleShift;
					lonStepX *= s;
					lonStepY *= s;
					lonStepXFixed = new IntegerFloats.Scalar14((int) (lonStepX * 16384));
					lonStepYFixed = new IntegerFloats.Scalar14((int) (lonStepY * 16384));
					for (var index2 = 0; index2 < SampleCount; index2++)
					{
						var y1 = rowStepYValues[index2];
						y1 *= s;
						rowStepYValues[index2] = y1;
						var x1 = rowStepXValues[index2];
						x1 *= s;
						rowStepXValues[index2] = x1;
						var y2 = new IntegerFloats.Scalar14((int) (y1 * 16384));
						var x2 = new IntegerFloats.Scalar14((int) (x1 * 16384));
						rowStepY[index2] = y2._Units;
						rowStepX[index2] = x2._Units;
					}
				}

				/// <summary>
				/// Largest absolute value among values, using a as the starting floor; a itself is
				/// not made absolute.
				/// </summary>
				private double MaxAbs(double a, params double[] values)
				{
					var index = 0;
					while (index < values.Length)
					{
						var d = Math.Abs(values[index]);
						if (d > a)
							a = d;
						index++;
					}

					return a;
				}

				/// <summary>
				/// Largest absolute Scalar14 among the arguments, or zero when there are none.
				/// </summary>
				private IntegerFloats.Scalar14 MaxMagnitude(params IntegerFloats.Scalar14[] values)
				{
					var a = 0;
					var index = 0;
					for (var length = values.Length; index < length; ++index)
					{
						var integerValue = Math.Abs(values[index]._Units);
						if (integerValue > a)
							a = integerValue;
					}

					return new IntegerFloats.Scalar14(a);
				}
			}

			/// <summary>
			/// Screen point in Scalar14 fixed point.
			/// </summary>
			public struct PointI
			{
				public IntegerFloats.Scalar14 X;

				public IntegerFloats.Scalar14 Y;


				public PointI(IntegerFloats.Scalar14 x, IntegerFloats.Scalar14 y)
				{
					X = x;
					Y = y;
				}

				/// <summary>
				/// Component-wise p2 minus this point.
				/// </summary>
				public PointI FindOffsetTo(PointI p2)
				{
					var x = new IntegerFloats.Scalar14(p2.X._Units - X._Units);
					var y = new IntegerFloats.Scalar14(p2.Y._Units - Y._Units);
					return new PointI(x, y);
				}

				public override string ToString()
				{
					return StringTable.Lookup(7704) + X.Value.ToString(StringTable.Lookup(7711)) +
					       StringTable.Lookup(36245) + Y.Value.ToString(StringTable.Lookup(7711)) +
					       StringTable.Lookup(36853);
				}
			}

			/// <summary>
			/// WGS84 ellipsoid constants.
			/// </summary>
			public class EarthDimensions
			{
				public const double wgs84_earthPolarRadiusMeters = 6356752.3142;

				public const double wgs84_earthEquatorialRadiusMeters = 6378137.0;

				public const double wgs84_earthFlat = 0.003352810671831019;

				public const double wgs84_earthEquatorialCircumferenceMeters = 40075016.68557849;

				public const double wgs84_earthEquatorialCircumferenceKM = 40075.016685578485;
			}

			/// <summary>
			/// Diagnostics that project the same lattice through the fast grid and the exact path,
			/// keep the results in GridFast and GridPrecise, time each path and post the timings as
			/// a message.
			/// </summary>
			public class Test
			{
				public PointI[,] GridFast;

				public PointI[,] GridPrecise;

				public Mercator2 P;

				private FastMath fastMath;

				private int rowCount;

				private int columnCount;

				private GeoRectangle area;

				private int sampleCount;

				private Coordinate1 sampleSpacing;


				public Test(Mercator2 proj)
				{
					P = proj;
					fastMath = proj.FastProjector;
				}

				/// <summary>
				/// updateArea, passed as true when the scale changed, recaptures the area and the
				/// grid spacing; otherwise the previous ones are reused. The lattice starts half a
				/// cell inside the top-left corner and moves south by rows and east by columns.
				/// </summary>
				public void CreateTestGrids(bool updateArea, GeoRectangle newArea)
				{
					if (updateArea)
					{
						area = newArea;

						sampleSpacing = fastMath.SampleSpacing;
						sampleCount = fastMath.SampleCount;
					}


					var spacing = area.GetWidth();
					var lonStart = area.TopLeftPoint.Longitude;
					var latStart = area.TopLeftPoint.Latitude;
					var d = sampleSpacing;
					var latInc = Coordinate1.FromBaseUnits(-sampleSpacing.BaseUnits);
					rowCount = sampleCount;
					columnCount = spacing.BaseUnits / d.BaseUnits;


					var start = new Coordinate(latStart, lonStart);
					start.Latitude.BaseUnits += latInc.BaseUnits * 2 / 4;
					start.Longitude.BaseUnits += d.BaseUnits * 2 / 4;


					var str = CreateGrid(ref GridFast, start, latInc, d, false);
					str = str + StringTable.Lookup(36245) + CreateGrid(ref GridPrecise, start, latInc, d, true);
					// The combined text is posted after two seconds, and only if it is longer than
					// five characters.
					if (str.Length <= 5)
						return;

					Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), () =>
					{
						AppState.MapEventRouter.MessageView.AddMessage(str, iMessageBoxIcon.Information, 4);
					});
				}

				/// <summary>
				/// xInc steps the latitude per row and yInc steps the longitude per column. The
				/// grid array is reallocated only if its shape changed.
				/// </summary>
				private string CreateGrid(ref PointI[,] grid, Coordinate start, Coordinate1 xInc, Coordinate1 yInc,
					bool precise = false)
				{
					if (grid == null || grid.GetLength(0) != rowCount + 1 || grid.GetLength(1) != columnCount + 1)
					{
						grid = new PointI[rowCount + 1, columnCount + 1];
					}

					var lat = start.Latitude;
					for (var index1 = 0; index1 <= rowCount; index1++)
					{
						var c1 = start.Longitude;
						for (var index2 = 0; index2 <= columnCount; index2++)
						{
							var coord = new Coordinate(lat, c1);
							if (precise)
							{
								P.CoordToScreenXY_Precise(coord, out IntegerFloats.Scalar14 ix2,
									out IntegerFloats.Scalar14 iy2);
								grid[index1, index2] = new PointI(ix2, iy2);
							}
							else
							{
								// Fast pixel results are scaled by 16384 so that both grids share
								// Scalar14 units.
								fastMath.FastCoordToScreenXY(coord, out var ix, out var iy);
								grid[index1, index2] = new PointI(new IntegerFloats.Scalar14(ix * 16384),
									new IntegerFloats.Scalar14(iy * 16384));
							}

							c1 += yInc;
						}

						lat += xInc;
					}


					var centerXY = AppState.Map.CenterLocation;

					// Times repeated projections of the map center. Environment.TickCount gives
					// milliseconds, so 1000000 × ms / calls is nanoseconds per call. Example: 100
					// ms over 2000000 calls is 50 ns.
					var numIteration = 2000000;
					if (precise)
						numIteration = 500000;

					var startTick = Environment.TickCount;
					if (precise)
					{
						for (var index3 = 0; index3 < numIteration; index3++)
						{
							P.CoordToScreenXY_Precise(centerXY, out IntegerFloats.Scalar14 x1,
								out IntegerFloats.Scalar14 y1);
						}
					}
					else
					{
						for (var index3 = 0; index3 < numIteration; index3++)
						{
							fastMath.FastCoordToScreenXY(centerXY, out var x2, out var y2);
						}
					}

					long elapsedMs = Environment.TickCount - startTick;

					var nanosecondsPerCall = (int) (1000000L * elapsedMs / numIteration);
					Log.Info(string.Format(StringTable.Lookup(7782), precise, elapsedMs, numIteration, nanosecondsPerCall));

					if (numIteration < 1000)
						return "";


					return precise.ToString() + StringTable.Lookup(34939) + nanosecondsPerCall;
				}
			}
		}

		/// <summary>
		/// Snapshot of the last PreCompute inputs, compared field by field to skip unchanged calls.
		/// </summary>
		public struct PreComputeParams
		{
			public int ZoomLevel;

			public Coordinate Center;

			public int Width;

			public int Height;

			public double PixelsPerMeter;

			public double Scale;

			public Angle Rotation;
		}
	}
}
