using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;

using lorriRo.Data;
using static lorriRo.Platform;

namespace lorriRo
{
	partial class Weather
	{
		public partial class WindBarbRenderer
		{
			public void Draw(System.Drawing.Graphics g, System.Drawing.Bitmap bitmap, Point offset, Metar metar)
			{
				try
				{
					if (metar == null)
					{
						BitmapFont.FontRenderer.DrawText("No winds", FontScaling.Font12Regular, bitmap, iColors.UI.ButtonTextDisabled, offset.X + 1, offset.Y + 6, 1f);
						return;
					}

					offset.Y += 9;
					offset.X += 4;

					// render dot to designate wind direction
					var angle = metar.Winds == null ? Angle.Null : metar.Winds.Winddir;
					int windSpeed = metar.Winds != null ? metar.Winds.WindSpeed : -1;
					int degrees = angle.IsValid ? angle.Degrees360 : -1;
					int dx, dy;

					// The dot is nudged by direction so it sits at the shaft base and not under
					// the barbs. When there is no direction, degrees is -1 and falls into dx = -7
					// and dy = 0.
					if (degrees > 20 && degrees < 135)
						dx = -14;
					else if (degrees <= 195 || degrees >= 330)
						dx = -7;
					else
						dx = 0;

					if (degrees > 110 && degrees < 225)
						dy = -CircleOffset;
					else if (degrees < 45 || degrees > 300)
						dy = 0;
					else
						dy = -(CircleOffset >> 1);

					// Calm covers a missing direction with a speed under 8, or a missing winds
					// record where speed is -1; DrawWindShaft then draws nothing.
					bool calm = degrees == -1 && windSpeed < 8;
					int gustSpeed = metar.Winds != null ? metar.Winds.GustSpeed : 0;
					// The && binds tighter than ||, so both sustained speed and gust must be under
					// 3 kt for the wind to count as calm here.
					if (calm || windSpeed < 3 && gustSpeed < 3)
					{
						// calm wind, no feathers can be drawn. pull dot inward.
						dx = -7;
						// The unary minus applies before the shift, so this is (-CircleOffset) >>
						// 1, an arithmetic shift that rounds toward negative infinity for odd
						// values.
						dy = -CircleOffset >> 1;
					}

					var circleRect = new Rectangle(offset.X + CircleOffset + dx, offset.Y + CircleOffset + dy, CircleDiameter, CircleDiameter);

					// FR is used as an index into the image arrays, so every FRType value needs a
					// matching entry in both DotImages and OldDotImages.
					AlphaBitmap dotImage = metar.IsOld ? OldDotImages[(int)metar.FR] : DotImages[(int)metar.FR];
					byte[,] alphaFactors = dotImage.AlphaFactors;
					// The dot is blended straight into locked bitmap memory, and only when there
					// is blend data and no ready-made bitmap.
					if (dotImage.BitmapData != null && !dotImage.HasBitmap)
					{
						var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
						try
						{
							dotImage.BitmapData.BlendToBitmap(bitmapData, 0, 0, circleRect.X, circleRect.Y, 255, alphaFactors);
						}
						finally
						{
							// Unlocking in finally keeps the bitmap usable even if the blend
							// throws.
							bitmap.UnlockBits(bitmapData);
						}
					}

					ThemedPen feathers = AppState.IsNightMode ? MapStyleCatalog.LighterGrayPen2 : MapStyleCatalog.BlackPen2;
					ThemedPen feathersShade = MapStyleCatalog.GrayPen4;
					ThemeBrush flags = AppState.IsNightMode ? ColorPalette.GrayLighter2 : ColorPalette.Black;

					// render wind speed
					DrawWindShaft(windSpeed, gustSpeed, degrees, calm, LineLength, new Point(dx + offset.X + 3 + LineLength, dy + offset.Y + 3 + LineLength), 11d, -3.3, 6d, -1.8, 4.8, feathers, flags, feathersShade, g);

					if (OmitText)
						return;

					// render altimeter after wind barb
					BitmapFont.FontRenderer.DrawTextInRectangle(metar.Pressure != null ? metar.Pressure.Value.ToString() : "NA", FontScaling.Font11Regular, bitmap, TextColor, new Rectangle(offset.X + TextXOffset, offset.Y - 4, 50, 20), 1f);

					// render airport ID below wind barb
					BitmapFont.FontRenderer.DrawTextInRectangle((string)metar.AirportID, FontScaling.Font11Regular, bitmap, TextColor, new Rectangle(offset.X + TextXOffset, offset.Y + 12, 50, 20), 1f);
				}
				catch (Exception ex)
				{
					// Any failure is logged and swallowed, so one bad report cannot stop the rest
					// of the map from drawing.
					Log.Error("Error rendering WEW view wind barb", ex);
				}
			}

			/// <summary>
			/// Renders a wind barb rotated to the wind direction, with gust barbs beyond the wind speed barbs.
			/// </summary>
			/// <param name="prevailingSpeedKts">The prevailing wind speed in knots.</param>
			/// <param name="prevailingGust">The prevailing wind gust in knots.</param>
			/// <param name="windDirDeg">The wind direction in degrees.</param>
			/// <param name="omitDirection">Whether to omit the barb.</param>
			/// <param name="barbLineLength">The barb line length.</param>
			/// <param name="barbLineOffset">The location of the barb line.</param>
			/// <param name="featherPen">The pen used to draw the barb feathers.</param>
			/// <param name="flgBrush">The brush used to draw the barb flags.</param>
			/// <param name="shadePen">The pen used to draw the line shade.</param>
			/// <param name="sc">The surface to draw on.</param>
			internal static void DrawWindShaft(int prevailingSpeedKts, int prevailingGust, int windDirDeg, bool omitDirection, int barbLineLength, Point barbLineOffset, double lengthMult, double flagLengthOffset, double flagWidthMult, double flagWidthOffsetMult, double featherSpanMult, ThemedPen featherPen, ThemeBrush flgBrush, ThemedPen shadePen, Graphics sc)
			{
				if (prevailingSpeedKts <= 0 || omitDirection)
					return;

				Angle windDirAngle = Angle.FromDegrees(windDirDeg);
				// The shaft starts as a vertical line of barbLineLength, then is rotated by the
				// wind direction so the tip points the way the wind comes from.
				Point shaft = RotatePoint(0d, -barbLineLength, windDirAngle);
				ThemedPen gustPen = AppState.IsNightMode ? MapStyleCatalog.DarkRedPen2 : MapStyleCatalog.RedPen2;
				ThemedPen gustShadePen = AppState.IsNightMode ? MapStyleCatalog.PurplePen3 : MapStyleCatalog.MagentaPen3;

				int baseX = barbLineOffset.X;
				int baseY = barbLineOffset.Y;
				var tip = new Point(baseX + shaft.X, baseY + shaft.Y);
				if (shadePen != null)
					sc.DrawLine(shadePen, tip.X, tip.Y, baseX, baseY);
				sc.DrawLine(featherPen, tip.X, tip.Y, baseX, baseY);

				// The barb, half-barb and step vectors are rotated once here and then added up per
				// slot, so every feather follows the shaft angle.
				Point fullBarb = RotatePoint(lengthMult, flagLengthOffset, windDirAngle);
				Point halfBarb = RotatePoint(flagWidthMult, flagWidthOffsetMult, windDirAngle);
				Point step = RotatePoint(0d, featherSpanMult, windDirAngle);

				// Gust barbs are drawn only when the gust beats the sustained speed by 5 kt or
				// more, and they go in first, in the gust pens, so the sustained barbs are painted
				// on top.
				if (prevailingGust > prevailingSpeedKts + 4)
					DrawBarbs(sc, gustPen, flgBrush, gustShadePen, tip, step, fullBarb, halfBarb, prevailingGust, prevailingSpeedKts, true, false);

				if (prevailingSpeedKts >= 3)
					DrawBarbs(sc, featherPen, flgBrush, shadePen, tip, step, fullBarb, halfBarb, prevailingSpeedKts, 0, prevailingGust < 8, prevailingGust >= 48 && prevailingGust > prevailingSpeedKts + 4);
			}

			/// <summary>
			/// Renders a horizontal wind barb using the given parameters.
			/// </summary>
			/// <param name="prevailingSpeedKts">The prevailing wind speed in knots.</param>
			/// <param name="pointLeft">Whether the barb line extends to the left of its location.</param>
			/// <param name="omitDirection">Whether to omit the barb.</param>
			/// <param name="barbLineLength">The barb line length.</param>
			/// <param name="barbLineOffset">The location of the barb line.</param>
			/// <param name="featherPen">The pen used to draw the barb feathers.</param>
			/// <param name="flgBrush">The brush used to draw the barb flags.</param>
			/// <param name="shadePen">The pen used to draw the line shade.</param>
			/// <param name="sc">The surface to draw on.</param>
			internal static void DrawTickMarks(int prevailingSpeedKts, bool pointLeft, bool omitDirection, int barbLineLength, Point barbLineOffset, int flagLengthOffset, int lengthMult, int flagWidthOffset, int flagWidthMult, int featherSpan, ThemedPen featherPen, ThemeBrush flgBrush, ThemedPen shadePen, Graphics sc)
			{
				if (prevailingSpeedKts <= 0 || omitDirection)
					return;

				var dx = pointLeft ? -barbLineLength : barbLineLength;
				int baseX = barbLineOffset.X;
				int baseY = barbLineOffset.Y;
				var tip = new Point(baseX + dx, baseY);
				if (shadePen != null)
					sc.DrawLine(shadePen, tip.X, tip.Y, baseX, baseY);
				sc.DrawLine(featherPen, tip.X, tip.Y, baseX, baseY);

				// These are horizontal, unrotated versions of the barb vectors, mirrored for the
				// direction the line points.
				Point fullBarb = pointLeft ? new Point(lengthMult, -flagLengthOffset) : new Point(-lengthMult, flagLengthOffset);
				Point halfBarb = pointLeft ? new Point(flagWidthMult, -flagWidthOffset) : new Point(-flagWidthMult, flagWidthOffset);
				Point step = pointLeft ? new Point(featherSpan, 0) : new Point(-featherSpan, 0);

				if (prevailingSpeedKts >= 3)
					DrawBarbs(sc, featherPen, flgBrush, shadePen, tip, step, fullBarb, halfBarb, prevailingSpeedKts, 0, true, false);
			}

			/// <summary>
			/// Draws flags (50 kts), full barbs (10 kts) and a final half barb (5 kts) along the barb line.
			/// Barbs whose knots are already covered by <paramref name="coveredKnots"/> are skipped.
			/// </summary>
			private static void DrawBarbs(Graphics sc, ThemedPen pen, ThemeBrush flagBrush, ThemedPen shadePen, Point origin, Point step, Point fullBarb, Point halfBarb, int knots, int coveredKnots, bool lightAsHalfBarb, bool skipFirstSlot)
			{
				int slot = 0;
				// Light winds under 8 kt get one half barb at slot 1, not slot 0, so it sits one
				// step in from the tip; nothing else is drawn for them.
				if (knots < 8 && lightAsHalfBarb)
				{
					DrawBarbLine(sc, pen, shadePen, origin, step, 1, halfBarb);
					return;
				}

				// Flags take over from 48 kt, so 48 kt rounds up to a flag. Each flag uses two
				// slots, and when knots fall below zero the later loops simply do not run.
				while (knots >= 48)
				{
					// Gust barbs pass the sustained speed as coveredKnots, so a slot is drawn only
					// when the sustained barbs have not already filled it. For 60 kt gusting 75,
					// the first flag is skipped because 60 is not below 53, and coveredKnots then
					// drops to 10.
					if (coveredKnots < 53)
						DrawFlagPolygon(sc, pen, flagBrush, shadePen, origin, step, slot, fullBarb);
					slot += 2;
					knots -= 50;
					coveredKnots -= 50;
				}

				while (knots >= 8)
				{
					if (coveredKnots < 8)
						DrawBarbLine(sc, pen, shadePen, origin, step, slot, fullBarb);
					slot++;
					// When the sustained barbs sit under gusts of 48 kt or more, the slot after
					// the first full barb is left free.
					if (slot == 1 && skipFirstSlot)
						slot++;
					knots -= 10;
					coveredKnots -= 10;
				}

				// A half barb needs at least 3 leftover knots and a free slot among the first
				// four; 13 kt gives one full barb plus a half barb at slot 1.
				if (knots >= 3 && slot < 4)
					DrawBarbLine(sc, pen, shadePen, origin, step, slot, halfBarb);
			}

			/// <summary>
			/// Rotates the given coordinates by the bearing.
			/// </summary>
			private static Point RotatePoint(double x, double y, Angle bearing)
			{
				// This is the standard 2D rotation, rounded to whole pixels. With a bearing of 90
				// (cos 0, sin 1), the point (0,-10) maps to (10,0).
				double cosBrg = bearing.CosOf();
				double sinBrg = bearing.SinOf();
				Point returnValue = default(Point);
				returnValue.X = (int)Math.Round(x * cosBrg - y * sinBrg);
				returnValue.Y = (int)Math.Round(x * sinBrg + y * cosBrg);
				return returnValue;
			}

			private static void DrawBarbLine(Graphics sc, ThemedPen p, ThemedPen shadePen, Point offset, Point start, int seg, Point end)
			{
				// Slots past 5 fall beyond the shaft, so they are dropped rather than drawn off
				// the line.
				if (seg > 5)
					return;
				int x = offset.X + seg * start.X;
				int y = offset.Y + seg * start.Y;
				int ex = x + end.X;
				int ey = y + end.Y;
				if (shadePen != null)
					sc.DrawLine(shadePen, x, y, ex, ey);
				sc.DrawLine(p, x, y, ex, ey);
			}

			private static void DrawFlagPolygon(Graphics sc, ThemedPen p, ThemeBrush b, ThemedPen shadePen, Point offset, Point start, int seg, Point start2)
			{
				// A flag runs to seg+1.5 steps, so flags starting past slot 4 would run past the
				// shaft.
				if (seg > 4)
					return;
				int x = offset.X + seg * start.X;
				int y = offset.Y + seg * start.Y;
				int x2 = x + start2.X;
				int y2 = y + start2.Y;
				// The third point sits halfway into the second slot, which makes a triangle with
				// the barb tip and closes the flag back on the shaft.
				var polyPoints = new[] { new Point(x, y), new Point(x2, y2), new Point(offset.X + (int)Math.Round((seg + 1.5) * start.X), offset.Y + (int)Math.Round((seg + 1.5) * start.Y)) };
				if (shadePen != null)
					sc.DrawLines(shadePen, polyPoints);
				sc.DrawLines(p, polyPoints);
				sc.FillPolygon(b, polyPoints);
			}
		}

		public struct RelativeDateTime
		{
			// stores a DateTime as elapsed minutes relative to an epoch
			public static RelativeDateTime Null;
			private static readonly DateTime epoch;
			/// <summary>
			/// The epoch is the current time snapped to a whole number of minutes past 2012-01-01,
			/// so stored minutes stay near zero and a round trip is exact to the minute.
			/// </summary>
			static RelativeDateTime()
			{
				Null = default(RelativeDateTime);
				var baseDate = new DateTime(2012, 1, 1, 0, 0, 0);
				var overhead = Time.Now - baseDate;
				var overmins = (int)Math.Round(overhead.TotalMinutes);
				epoch = baseDate.AddMinutes(overmins);
				// int.MinValue marks null, so a real time exactly that many minutes before the
				// epoch cannot be stored apart from Null.
				Null.minutes = int.MinValue;
			}

			private int minutes;
			public bool IsNull
			{
				get
				{
					return minutes == int.MinValue;
				}
			}
			public bool HasValue
			{
				get
				{
					return !(minutes == int.MinValue);
				}
			}
			public DateTime Value
			{
				get
				{
					return epoch.AddMinutes(minutes);
				}
				set
				{
					TimeSpan elapsed = value - epoch;
					// Rounds to the nearest minute and keeps no seconds; a gap beyond the int
					// range overflows the cast.
					minutes = (int)Math.Round(elapsed.TotalMinutes);
				}
			}

			public static RelativeDateTime Create(DateTime dateTime)
			{
				RelativeDateTime returnValue = default(RelativeDateTime);
				returnValue.Value = dateTime;
				return returnValue;
			}
			public static RelativeDateTime Create(DateTime? dateTime)
			{
				if (!dateTime.HasValue)
					return Null;
				RelativeDateTime returnValue = default(RelativeDateTime);
				returnValue.Value = dateTime.Value;
				return returnValue;
			}

			public DateTime? ToNullableDate()
			{
				return HasValue ? new DateTime?(Value) : new DateTime?();
			}
		}

		public partial class Metar : IDataFileItem<Metar.Stub, Metar>
		{
			public CoarseDate ReportedDate_UTC;
			public String5 AirportID;
			private byte[] serializedData;
			public uint LOD;
			private Coordinate location;

			// parsed values
			public ReportModifier Modifier;
			public ParsedWinds Winds;
			public ParsedVisibility Visibility;
			public ParsedWeather WeatherConditions;
			public ParsedSkyCondition SkyCondition;
			public ParsedTemps Temps;
			public ParsedPressure Pressure;
			public FRType FR;
			public string Remarks;

			private static Regex LikePatternRegex;
			private static Regex AltLikePatternRegex;
			private static bool IsInitialized;
			public static int DataFileFormatVersion;
			private static object DataLock;
			public static string MetarsPath;
			protected static DataFile<Stub, Metar> s_MetarData;

			public Airport.Header Airport
			{
				get
				{
					return lorriRo.Airport.DataFile.GetHeader(AirportID.Value);
				}
			}
			public string Text
			{
				get
				{
					// This throws while serializedData has never been set.
					return Encoding.ASCII.GetString(serializedData, 0, serializedData.Length);
				}
				set
				{
					serializedData = Encoding.ASCII.GetBytes(value);
				}
			}
			public Coordinate Location {
				get
				{
					return location;
				}
				set
				{
					location = value;
				}
			}

			public bool IsOld {
				get
				{
					var old = MetarAgedThreshold;
					// Reports coded earlier than the threshold count as old; a report equal to the
					// threshold does not.
					return ReportedDate_UTC.CodedValue < old.CodedValue;
				}
			}
			public bool IsExpired
			{
				get
				{
					var expired = MetarExpiredThreshold;
					return ReportedDate_UTC.CodedValue < expired.CodedValue;
				}
			}
			public bool Hydrated;
		}
	}
}
