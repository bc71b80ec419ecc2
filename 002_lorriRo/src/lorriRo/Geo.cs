/*
 * Geometry helpers for navigation data, plus a reader for a geomagnetic coefficient file.
 * FindIntersection and HasIntersection run a flat two-segment test on latitude and longitude
 * radians. FindProjectedIntersection extends two courses outward and calls FindIntersection until
 * the segments cross. FindTurnDeg, NiceDirection, NiceDirection2, DegreesToClock and
 * DegreesToCompass turn bearings into signed turns or display text. Variation snaps a point to a
 * quarter-degree grid and resolves it under a lock on varStorage. GeomagneticModel must be built
 * through Open, which indexes the file's headers and keeps the stream open so that later
 * CalculateVariation calls can read coefficients and return a declination in degrees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using static lorriRo.ArincDB;

namespace lorriRo
{
	public static partial class Utilities
	{
		public partial class Geo
		{
			public static double FeetPerCoordinateBaseUnit = 0.18542832916259766;

			/// <summary>
			/// Treats each pair of coordinates as a straight segment in the latitude/longitude
			/// plane and solves for the parametric positions uAN (along v1→v2) and uBN (along
			/// vp1→vp2). Positive longitudes are shifted down by 2π so that every longitude is zero
			/// or negative, which keeps segments that cross ±180° continuous. A point is returned
			/// only when both positions lie strictly between 0 and 1, so touching at an endpoint
			/// counts as no intersection.
			/// </summary>
			public static Coordinate FindIntersection(Coordinate v1, Coordinate v2, Coordinate vp1, Coordinate vp2)
			{
				double alat, blat, clat, dlat;
				double alon, blon, clon, dlon;
				double denom, uAN, uBN;
				double newx;


				alat = v1.Latitude.Radians;
				alon = v1.Longitude.Radians;
				blat = v2.Latitude.Radians;
				blon = v2.Longitude.Radians;
				clat = vp1.Latitude.Radians;
				clon = vp1.Longitude.Radians;
				dlat = vp2.Latitude.Radians;
				dlon = vp2.Longitude.Radians;

				if (alon > 0)
				{
					alon -= TwoPi;
				}
				if (blon > 0)
				{
					blon -= TwoPi;
				}
				if (clon > 0)
				{
					clon -= TwoPi;
				}
				if (dlon > 0)
				{
					dlon -= TwoPi;
				}

				denom = (dlat - clat) * (blon - alon) - (dlon - clon) * (blat - alat);
				uAN = ((dlon - clon) * (alat - clat) - (dlat - clat) * (alon - clon))/denom;
				uBN = ((blon - alon) * (alat - clat) - (blat - alat) * (alon - clon)) / denom;

				// The quotients above are used only when denom is nonzero; a zero denom means the
				// segments are parallel or collinear.
				if (denom != 0)
				{
					if (uAN > 0 & uAN < 1 & uBN > 0 & uBN < 1)
					{
// Intersection does lie within the region between the two points.
						newx = alon + uAN * (blon - alon);
						return Coordinate.FromRadians(alat + uAN * (blat - alat), newx);
					}
					else
					{
						return Coordinate.Null;
					// Intersection does not lie within the region between the two points; this is OK.
					}
				}
				return Coordinate.Null;
// Lines are parallel
			}



			/// <summary>
			/// Extends a course from c1 and a course from c3 by the same distance, doubling the
			/// distance from 25 nautical miles until the segments cross or Feet reaches the limit.
			/// The first pass extends c3 along invThetaCourse. If no crossing is found, a second
			/// pass uses thetaCourse instead. If neither pass crosses, a warning is logged and
			/// Coordinate.Null is returned.
			/// </summary>
			public static Coordinate FindProjectedIntersection(Coordinate c1, Angle course,
			                                                     Coordinate c3, Angle invThetaCourse, Angle thetaCourse, ArincDB.TurnDirection turnDir,
			                                                     out bool wasTurnDirReversed)
			{
				Coordinate c2, c4;
				Coordinate intersection = Coordinate.Null;
				wasTurnDirReversed = false;

				Distance initialDistance = Distance.FromNauticalMiles(25);

				for (int i = 0; i < 2; i++)
				{
					bool direct = i == 0;
					Distance distance = initialDistance;
					while (distance.Feet < 729120)
					{
						c2 = FindCoordinateAtDistanceAndBearing(c1, distance, course);

						Angle course2 = direct ? invThetaCourse : thetaCourse;
						c4 = FindCoordinateAtDistanceAndBearing(c3, distance, course2);
						intersection = FindIntersection(c1, c2, c3, c4);

						if (intersection.IsValid)
						{
							break;
						}
						
						// Doubling keeps the number of tries small; each try rebuilds both far
						// points from the original c1 and c3.
						distance.Feet *= 2;
					}

					if (intersection.IsValid)
					{
						break;
					}

					if (direct)
					{
						// Couldn't find an intersection... but, we still want one!... so we try going the other way.
						turnDir = ArincDB.TurnDirection.Either;
					}
					else
					{
						// give up
						Log.WarnLimited(StringLookup.Lookup(13946), c1, course, c3, invThetaCourse, turnDir, wasTurnDirReversed);

						return Coordinate.Null;
					}
				}

				return intersection;

			}


			/// <summary>
			/// Returns the signed turn in whole degrees, positive for right, from the two
			/// Degrees360 values. For example, prev 350 and next 10 gives 370 − 350 = 20, a right
			/// turn. Prev 10 and next 350 gives 340, which becomes −20, a left turn. A forced
			/// direction takes the long way when needed: prev 350, next 10 with Left gives −340.
			/// </summary>
			public static int FindTurnDeg(Angle prevCourse, Angle nextCourse, 
			                                TurnDirection turnDir, out bool isRightTurn)
			{
				int prevVal = prevCourse.Degrees360;
				int nextVal = nextCourse.Degrees360;


				if (nextVal < prevVal)
				{
					nextVal += 360;
				}

				// After the wrap, degree runs from −179 to 180; exactly 180 counts as a right
				// turn.
				int degree = nextVal - prevVal;
				if (degree > 180)
				{
					degree -= 360;
				}

				isRightTurn = degree >= 0;

				if (turnDir == ArincDB.TurnDirection.Left)
				{
					if (isRightTurn)
					{
						isRightTurn = false;
						degree -= 360;
					}
				}

				else if (turnDir == ArincDB.TurnDirection.Right)
				{
					if (!isRightTurn)
					{
						isRightTurn = true;
						degree += 360;
					}
				}
//  This code ensures that what gets returned from this function != 180 degrees.
//  It should always be less than 180 degrees
				else if (Math.Abs(degree) > 180)
				{
					degree += (degree < -180) ? 360 : -360;
					isRightTurn = !isRightTurn;
				}

				return degree;
			}


			/// <summary>
			/// Same segment test as FindIntersection, but it returns only whether a strictly
			/// interior crossing exists and builds no coordinate.
			/// </summary>
			public static bool HasIntersection(Coordinate v1, Coordinate v2, Coordinate vp1, Coordinate vp2)
			{
				double alat = v1.Latitude.Radians,
				blat = v2.Latitude.Radians,
				clat = vp1.Latitude.Radians,
				dlat = vp2.Latitude.Radians,
				alon = v1.Longitude.Radians,
				blon = v2.Longitude.Radians,
				clon = vp1.Longitude.Radians,
				dlon = vp2.Longitude.Radians;

				if (alon > 0)
				{
					alon -= TwoPi;
				}

				if (blon > 0)
				{
					blon -= TwoPi;
				}

				if (clon > 0)
				{
					clon -= TwoPi;
				}
				if (dlon > 0)
				{
					dlon -= TwoPi;
				}

				double denom = (dlat - clat) * (blon - alon) - (dlon - clon) * (blat - alat);
				double uAN = ((dlon - clon) * (alat - clat) - (dlat - clat) * (alon - clon))/denom;
				double uBN = ((blon - alon) * (alat - clat) - (blat - alat) * (alon - clon))/denom;

				if (denom != 0)
				{
					return uAN > 0 & uAN < 1 & uBN > 0 & uBN < 1;
				}

				return false;
			}

			/// <summary>
			/// Bearings that are not already magnetic are converted using the variation at
			/// startPoint, then shown as three whole digits, for example 5 → "005°".
			/// </summary>
			public static string NiceDirection(Angle bearing, Coordinate startPoint, bool magnetic)
			{
				if (!magnetic)
				{
					bearing = ConvertTrueToMagnetic(bearing, startPoint);
				}

				int degrees = bearing.Degrees360;
				return degrees.ToString("000") + "°";
			}

			public static string NiceDirection2(Angle bearing, Coordinate startPoint, bool magnetic)
			{
				if (!magnetic)
				{
					bearing = ConvertTrueToMagnetic(bearing, startPoint);
				}
				// Shifting right then left by four clears the low four bits of BaseUnits. If that
				// changes the value, the bearing has a fractional part at this resolution and is
				// printed with one decimal, such as "005.5°"; otherwise it is printed as whole
				// degrees.
				if (bearing.BaseUnits != bearing.BaseUnits >> 4 << 4)
				{
					double bearingByDeg = bearing.Degrees360D;
					return bearingByDeg.ToString("000.0") + "°";
				}
				else
				{
					int bearingByDeg = bearing.Degrees360;
					return bearingByDeg.ToString("000") + "°";
				}
			}

			public static void RadianDistanceCourse(Coordinate fromPoint, Coordinate toPoint,
			                                        out double distRadians, out Angle initialCourse)
			{
				Distance distFeet;
				DistanceCourseOld(fromPoint, toPoint, out distFeet, out initialCourse);

				// DistanceCourseOld supplies the distance in feet; a fixed factor scales it to
				// distRadians, and initialCourse is passed through unchanged.
				distRadians = distFeet.Feet*4.787404071792486e-08;
			}

			public static double RadiansToDegrees(double X)
			{
				return X*DegreesPerRadian;
			}

			/// <summary>
			/// Wraps the angle into 0..360 (360 itself is kept) and rounds to the nearest 30°
			/// sector. For example, 100 gives (115)/30 = 3, 350 gives 365/30 = 12, and 10 gives
			/// 25/30 = 0, which is mapped to 12. The result is always "1" through "12".
			/// </summary>
			public static string DegreesToClock(double degrees)
			{
				while (degrees > 360)
				{
					degrees -= 360;
				}
				
				while (degrees < 0)
				{
					degrees += 360;	
				}

				
				int hour = (int)((degrees + 15)/30);
				
				if (hour <= 0)
				{
					hour = 12;
				}
				
				return hour.ToString();
			}

			/// <summary>
			/// Wraps the angle into 0..360 and returns a fixed string for each 45° sector centred
			/// on the eight points starting at 0°. Angles from 337.5 up to and including 360 fall
			/// through to the same result as the first sector.
			/// </summary>
			public static string DegreesToCompass(double degrees)
			{
				while (degrees > 360)
				{
					degrees -= 360;
				}

				while (degrees < 0)
				{
					degrees += 360;
				}

				//convert degrees into compass heading
				if (degrees < 22.5)
				{
					return "NNE  S";
				}

				if (degrees < 67.5)
				{
					return "ENE  ę";
				}

				if (degrees < 112.5)
				{
					return "ESE  ł";
				}

				if (degrees < 157.5)
				{
					return "SSE  Ş";
				}

				if (degrees < 202.5)
				{
					return "SSW  S";
				}

				if (degrees < 247.5)
				{
					return "WSW  Ê";
				}


				if (degrees < 292.5)
				{
					return "WNW  ő";
				}

				if (degrees < 337.5)
				{
					return "NNW  ů";
				}
				
				return "NNE  S";
			}


			/// <summary>
			/// Passed as the lock object to Lock.Execute, so every variation lookup runs under the
			/// same lock.
			/// </summary>
			private static Dictionary <string, double> varStorage = new Dictionary<string, double>();

			/// <summary>
			/// Rounds latitude and longitude to the nearest quarter degree before lookup. For
			/// example, 47.13 × 4 = 188.52, which rounds to 189, giving 47.25. Math.Round rounds
			/// exact halves to even. The key joins the two rounded values with a comma. Variation
			/// starts at zero and is returned as ResolveVariation leaves it.
			/// </summary>
			public static Angle Variation(Coordinate point)
			{
				MagneticVariationLookup lookup = new MagneticVariationLookup();
				lookup.Latitude = Math.Round((point.Latitude.Degrees*4))/4;
				lookup.Longitude = Math.Round((point.Longitude.Degrees*4))/4;
				lookup.LookupKey = lookup.Latitude.ToString() + "," + lookup.Longitude.ToString();
				lookup.Variation = Angle.Zero;
				Lock.Execute(varStorage, "Utilities.Geo.Variation", new Action(lookup.ResolveVariation));

				return lookup.Variation;
			}

			internal partial class GeomagneticModel {
				private const double FeetPerKilometer = 3280.8398950131236;
				private const double RadToDeg = 57.29577951308232;
				private const int ExternalCoefficients = 0;
				private const int RecordLength = 81;
				private const int MaxInputBuffer = 95;
				private const int MaxRead = 93;
				private const int MaxModels = 30;
				private const int MaxDegree = 13;
				private const int MaxCoefficients = 196;
				private double declination;
				private double totalIntensity;
				private double horizontalIntensity;
				private double inclination;
				private double nextDeclination;
				private double nextTotalIntensity;
				private double nextHorizontalIntensity;
				private double nextInclination;
				private double northComponent;
				private double eastComponent;
				private double verticalComponent;
				private double nextNorthComponent;
				private double nextEastComponent;
				private double nextVerticalComponent;
				private int modelCount;
				private int expansionDegree;
				private int recordPosition;
				private double minAltitude;
				private double maxAltitude;
				private CultureInfo culture;
				private System.IO.Stream stream;

				/// <summary>
				/// Splits text on separator into fields, reusing the caller's list, which is
				/// cleared first. Runs of separators yield no empty entries, so "A  B" gives two
				/// fields.
				/// </summary>
				private static void SplitFields(char separator, string text, List<string> fields) {
					fields.Clear();
					int start = 0;
					for(int index = 0; index < text.Length; index++) {
						if(text[index] == separator) {
							int length = index - start;
							if(length > 0) {
								string field = text.Substring(start, length);
								fields.Add(field);
							}
							start = index + 1;
						}
					}
					if(start < text.Length) {
						string field = text.Substring(start);
						fields.Add(field);
					}
				}

				/// <summary>
				/// Returns null when the file is missing or holds no usable model, so callers must check the result.
				/// </summary>
				public static GeomagneticModel Open(string path) {
					if (!Paths.FileExists(path)) {
						Log.ErrorLimited("Can't load data for Magvar model from {0}.", path);
						return null;
					} else {
						GeomagneticModel model = new GeomagneticModel();
						model.Load(path);
						return model.modelCount > 0 ? model : null;
					}
				}

				/// <summary>
				/// Header lines start with "$". The offset after each header assumes two-byte line
				/// ends (CRLF) and one byte per character, so coefficientOffsets holds the byte position of the
				/// line after that header.
				/// </summary>
				private void Load(string path) {
					int index = -1;
					try {
						this.stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
						System.IO.StreamReader reader = new System.IO.StreamReader(this.stream);
						this.culture = AppContext.AppCulture;
						// Forces "." as the decimal separator so that the header numbers below
						// parse the same whatever the culture.
						this.culture.NumberFormat.NumberDecimalSeparator = ".";
						this.recordPosition = 0;
						int offset = 0;
						List<string> fields = new List<string>();
						// Only header lines are parsed here; coefficient lines are only counted
						// into offset, to be read later through the stream, which stays open after
						// a successful load.
						while (!reader.EndOfStream) {
							string line = reader.ReadLine();

							offset += line.Length + 2;

							// Any line that is not exactly 80 characters stops the load and sets
							// index to −1, so modelCount ends at 0 and Open returns null.
							if (line.Length != 80) {
								reader.Close();
								Log.Error("Failed to get 80 char line in magmod file {0} at char {1} at {2}", this.filePath, this.recordPosition, AppContext.StateStore.CurrentLocation);
								index = -1;
								break;
							}

							if (line.StartsWith("$")) {
								if (++index > 30) {
									reader.Close();
									Log.Error("Too many points in magmod file {0} at char {1} at {2}", this.filePath, this.recordPosition, AppContext.StateStore.CurrentLocation);
								}

								// Header fields, in order: model name, epoch, main-field degree,
								// secular degree, acceleration degree, first year, last year,
								// minimum altitude and maximum altitude in kilometres.
								this.coefficientOffsets[index] = offset;
								
								SplitFields(' ', line, fields);
								this.modelNames[index] = fields[0];
								this.modelEpochs[index] = double.Parse(fields[1], this.culture);
								this.mainFieldDegrees[index] = int.Parse(fields[2], this.culture);
								this.secularDegrees[index] = int.Parse(fields[3], this.culture);
								this.accelerationDegrees[index] = int.Parse(fields[4], this.culture);
								this.modelFirstYears[index] = double.Parse(fields[5], this.culture);
								this.modelLastYears[index] = double.Parse(fields[6], this.culture);
								this.minAltitudesKm[index] = double.Parse(fields[7], this.culture);
								this.maxAltitudesKm[index] = double.Parse(fields[8], this.culture);

								if (index == 0) {
									this.firstYear = this.modelFirstYears[0];
									this.lastYear = this.modelLastYears[0];
								} else {
									// Keeps the smallest modelFirstYears and the largest modelLastYears seen over all
									// headers.
									if (this.modelFirstYears[index] < this.firstYear) {
										this.firstYear = this.modelFirstYears[index];
									}
									if (this.modelLastYears[index] > this.lastYear) {
										this.lastYear = this.modelLastYears[index];
									}
								}
							}
						}
					} catch (Exception ex) {
						// Any exception also sets index to −1, which leaves modelCount at 0.
						Log.Error("Failed to find file when reading magvar file.", ex);
						index = -1;
						if (this.stream != null) {
							this.stream.Close();
						}
					}
					// Stays 0 when no header was read or the file could not be read in full.
					this.modelCount = index + 1;
				}

				/// <summary>
				/// Finds the model for the date and loads coefficients into slots 1 and 2. It
				/// combines them into slot 3 for the date and slot 4 for one year later, then
				/// computes field components and elements from each. Results are kept in instance
				/// fields between these steps. The return value is the declination in degrees, or
				/// NaN where it is not defined.
				/// </summary>
				public double CalculateVariation(DateTime date, double latitude, double longitude, double altitude) {
					double decimalDate = DecimalYear(date.Month, date.Day, date.Year);
					int model;
					// Picks the first model whose modelLastYears is later than the date. A date past every
					// entry uses the last model.
					for (model = 0; model < this.modelCount; model++) {
						// For example, with last years 2010 and 2020, a date of 2015.5 skips model
						// 0 and picks model 1.
						if (decimalDate < this.modelLastYears[model]) {
							break;
						}
					}
					if (model == this.modelCount) {
						model--;
					}

					this.minAltitude = this.minAltitudesKm[model] * 1000;
					this.maxAltitude = this.maxAltitudesKm[model] * 1000;
					// Altitude is scaled by 0.001 here, while the altitude limits above are scaled
					// up from kilometres by 1000.
					altitude *= 0.001;

					// A model with no secular terms is interpolated between its own coefficients
					// and those of the next model, using each model's first year. Otherwise the
					// main-field and secular coefficients from the same offset are extrapolated
					// from the model's epoch.
					if (this.secularDegrees[model] == 0) {
						ReadCoefficients(this.stream, 1, this.coefficientOffsets[model], this.mainFieldDegrees[model], 1);
						ReadCoefficients(this.stream, 1, this.coefficientOffsets[model + 1], this.mainFieldDegrees[model + 1], 2);
						this.expansionDegree = Interpolate(decimalDate, this.modelFirstYears[model], this.mainFieldDegrees[model], this.modelFirstYears[model + 1], this.mainFieldDegrees[model + 1], 3);
						this.expansionDegree = Interpolate(decimalDate + 1, this.modelFirstYears[model], this.mainFieldDegrees[model], this.modelFirstYears[model + 1], this.mainFieldDegrees[model + 1], 4);
					} else {
						ReadCoefficients(this.stream, 1, this.coefficientOffsets[model], this.mainFieldDegrees[model], 1);
						ReadCoefficients(this.stream, 0, this.coefficientOffsets[model], this.secularDegrees[model], 2);
						this.expansionDegree = Extrapolate(decimalDate, this.modelEpochs[model], this.mainFieldDegrees[model], this.secularDegrees[model], 3);
						this.expansionDegree = Extrapolate(decimalDate + 1, this.modelEpochs[model], this.mainFieldDegrees[model], this.secularDegrees[model], 4);
					}

					CalculateFieldComponents(1, latitude, longitude, altitude, this.expansionDegree, 3, 0, 0.0, 0.0, 0.0);
					CalculateFieldElements(3);
					CalculateFieldComponents(1, latitude, longitude, altitude, this.expansionDegree, 4, 0, 0.0, 0.0, 0.0);
					CalculateFieldElements(4);

					this.declination *= DegreesPerRadian;
					this.inclination *= DegreesPerRadian;

					// Declination is reported as NaN when horizontal intensity is below 100, or
					// when latitude is within 0.001 of ±90.
					if (this.horizontalIntensity < 100) {
						this.declination = double.NaN;
					}

					if (90 - Math.Abs(latitude) <= 0.001) {
						this.northComponent = double.NaN;
						this.eastComponent = double.NaN;
						this.declination = double.NaN;
					}

					return this.declination;
				}

			}
		}
	}
}
