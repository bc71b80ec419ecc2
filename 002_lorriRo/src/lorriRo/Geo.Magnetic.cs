using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
	public static partial class Utilities
	{
		public partial class Geo
		{
			/// <summary>
			/// The state and routines of the spherical-harmonic magnetic model that Geo.cs's Load
			/// and CalculateVariation use (the standard geomag model-file format: "$" header lines
			/// followed by 80-character coefficient lines "n m g h gdot hdot").
			/// Header fields per model: modelNames name, modelEpochs epoch, mainFieldDegrees main-field degree, secularDegrees secular
			/// degree, accelerationDegrees acceleration degree, modelFirstYears first year, modelLastYears last year, minAltitudesKm/maxAltitudesKm altitude
			/// range in km, coefficientOffsets byte offset of the model's first coefficient line. firstYear/lastYear are the
			/// years the whole file covers; filePath the file path.
			/// </summary>
			internal partial class GeomagneticModel
			{
				private string filePath;
				private readonly int[] coefficientOffsets = new int[MaxModels + 1];
				private readonly string[] modelNames = new string[MaxModels + 1];
				private readonly double[] modelEpochs = new double[MaxModels + 1];
				private readonly int[] mainFieldDegrees = new int[MaxModels + 1];
				private readonly int[] secularDegrees = new int[MaxModels + 1];
				private readonly int[] accelerationDegrees = new int[MaxModels + 1];
				private readonly double[] modelFirstYears = new double[MaxModels + 1];
				private readonly double[] modelLastYears = new double[MaxModels + 1];
				private readonly double[] minAltitudesKm = new double[MaxModels + 1];
				private readonly double[] maxAltitudesKm = new double[MaxModels + 1];
				private double firstYear;
				private double lastYear;

				// Coefficient sets: main field (1), secular variation or second model (2), and the
				// sets evaluated at the date (3) and a year later (4), indexed from 1.
				private readonly double[] gh1 = new double[MaxCoefficients + 1];
				private readonly double[] gh2 = new double[MaxCoefficients + 1];
				private readonly double[] gha = new double[MaxCoefficients + 1];
				private readonly double[] ghb = new double[MaxCoefficients + 1];

				/// <summary>
				/// Opens a model file; null when it is missing.
				/// </summary>
				public static GeomagneticModel LoadWndFile(string path)
				{
					GeomagneticModel model = Open(path);
					if (model != null)
						model.filePath = path;
					return model;
				}

				/// <summary>
				/// Magnetic variation (declination) in degrees east at a place and date; altitude
				/// in meters. NaN near the poles.
				/// </summary>
				public double GetVariation(DateTime date, double latitude, double longitude, double altitude)
				{
					if (this.modelCount == 0)
						return 0.0;
					return CalculateVariation(date, latitude, longitude, altitude);
				}

				/// <summary>
				/// Decimal year of a date: 1 July 2020 is about 2020.5.
				/// </summary>
				private static double DecimalYear(int month, int day, int year)
				{
					int[] daysBeforeMonth = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334, 365 };
					int leapYear = ((year % 4) == 0 && ((year % 100) != 0 || (year % 400) == 0)) ? 1 : 0;
					int dayInYear = daysBeforeMonth[month - 1] + day + (month > 2 ? leapYear : 0);
					return year + dayInYear / (365.0 + leapYear);
				}

				/// <summary>
				/// Reads the coefficients of degrees 1..maxDegree from the byte offset into set 1
				/// or 2. mainField: columns 3-4 (g, h), otherwise columns 5-6 (rates). Returns 0,
				/// or -2 when the n/m sequence in the file does not match.
				/// </summary>
				private int ReadCoefficients(Stream file, int mainField, int offset, int maxDegree, int set)
				{
					double[] target = set == 1 ? gh1 : gh2;
					file.Seek(offset, SeekOrigin.Begin);
					StreamReader reader = new StreamReader(file);
					List<string> fields = new List<string>();
					int index = 0;
					for (int nn = 1; nn <= maxDegree; ++nn)
					{
						for (int mm = 0; mm <= nn; ++mm)
						{
							string line = reader.ReadLine();
							if (line == null)
								return -2;
							SplitFields(' ', line, fields);
							int n = int.Parse(fields[0], this.culture);
							int m = int.Parse(fields[1], this.culture);
							double g = double.Parse(fields[mainField == 1 ? 2 : 4], this.culture);
							double h = double.Parse(fields[mainField == 1 ? 3 : 5], this.culture);
							if (nn != n || mm != m)
								return -2;
							target[++index] = g;
							if (m != 0)
								target[++index] = h;
						}
					}
					return 0;
				}

				/// <summary>
				/// Interpolates linearly between two models (sets 1 and 2) to the date into set 3
				/// or 4; returns the degree of the result.
				/// </summary>
				private int Interpolate(double date, double date1, int maxDegree1, double date2, int maxDegree2, int set)
				{
					return Combine((date - date1) / (date2 - date1), maxDegree1, maxDegree2, set, true);
				}

				/// <summary>
				/// Extrapolates the main field (set 1) with its yearly rates (set 2) from the
				/// epoch to the date into set 3 or 4; returns the degree of the result.
				/// </summary>
				private int Extrapolate(double date, double epoch, int maxDegree1, int maxDegree2, int set)
				{
					return Combine(date - epoch, maxDegree1, maxDegree2, set, false);
				}

				/// <summary>
				/// Set 1 plus factor times set 2 (or, between two models, times their difference) into
				/// set 3 or 4, over the larger of the two degrees; returns that degree.
				/// </summary>
				private int Combine(double factor, int maxDegree1, int maxDegree2, int set, bool betweenModels)
				{
					double[] result = set == 3 ? gha : ghb;
					int k, maxDegree;
					if (maxDegree1 == maxDegree2)
					{
						k = maxDegree1 * (maxDegree1 + 2);
						maxDegree = maxDegree1;
					}
					else if (maxDegree1 > maxDegree2)
					{
						k = maxDegree2 * (maxDegree2 + 2);
						int l = maxDegree1 * (maxDegree1 + 2);
						for (int ii = k + 1; ii <= l; ++ii)
							result[ii] = gh1[ii];
						maxDegree = maxDegree1;
					}
					else
					{
						k = maxDegree1 * (maxDegree1 + 2);
						int l = maxDegree2 * (maxDegree2 + 2);
						for (int ii = k + 1; ii <= l; ++ii)
							result[ii] = factor * gh2[ii];
						maxDegree = maxDegree2;
					}
					for (int ii = 1; ii <= k; ++ii)
						result[ii] = gh1[ii] + factor * (betweenModels ? gh2[ii] - gh1[ii] : gh2[ii]);
					return maxDegree;
				}

				/// <summary>
				/// Field components north, east and down (nT) at a point from coefficient set 3
				/// (into north/east/verticalComponent) or 4 (into the next* fields). geodetic = 1
				/// takes the latitude as geodetic (WGS84) and the elevation in km above the
				/// ellipsoid. The external-field terms are not used by this model file.
				/// </summary>
				private int CalculateFieldComponents(int geodetic, double latitude, double longitude, double elevation, int maxDegree, int set, int external, double ext1, double ext2, double ext3)
				{
					const double earthsRadius = 6371.2;
					const double dtr = 0.01745329;
					const double a2 = 40680631.59;
					const double b2 = 40408299.98;
					double[] coefficients = set == 3 ? gha : ghb;
					double[] sl = new double[14];
					double[] cl = new double[14];
					double[] p = new double[119];
					double[] q = new double[119];
					double x = 0, y = 0, z = 0;
					double r = elevation;
					double slat = Math.Sin(latitude * dtr);
					double aa;
					if ((90.0 - latitude) < 0.001)
						aa = 89.999;
					else if ((90.0 + latitude) < 0.001)
						aa = -89.999;
					else
						aa = latitude;
					double clat = Math.Cos(aa * dtr);
					sl[1] = Math.Sin(longitude * dtr);
					cl[1] = Math.Cos(longitude * dtr);
					double sd = 0.0, cd = 1.0;
					int l = 1, n = 0, m = 1;
					int npq = (maxDegree * (maxDegree + 3)) / 2;
					if (geodetic == 1)
					{
						aa = a2 * clat * clat;
						double bb0 = b2 * slat * slat;
						double cc0 = aa + bb0;
						double dd = Math.Sqrt(cc0);
						r = Math.Sqrt(elevation * (elevation + 2.0 * dd) + (a2 * aa + b2 * bb0) / cc0);
						cd = (elevation + dd) / r;
						sd = (a2 - b2) / dd * slat * clat / r;
						aa = slat;
						slat = slat * cd - clat * sd;
						clat = clat * cd + aa * sd;
					}
					double ratio = earthsRadius / r;
					aa = Math.Sqrt(3.0);
					p[1] = 2.0 * slat;
					p[2] = 2.0 * clat;
					p[3] = 4.5 * slat * slat - 1.5;
					p[4] = 3.0 * aa * clat * slat;
					q[1] = -clat;
					q[2] = slat;
					q[3] = -3.0 * clat * slat;
					q[4] = aa * (slat * slat - clat * clat);
					double rr = 0, fn = 0;
					for (int k = 1; k <= npq; ++k)
					{
						if (n < m)
						{
							m = 0;
							n = n + 1;
							rr = Math.Pow(ratio, n + 2);
							fn = n;
						}
						double fm = m;
						if (k >= 5)
						{
							if (m == n)
							{
								aa = Math.Sqrt(1.0 - 0.5 / fm);
								int j = k - n - 1;
								p[k] = (1.0 + 1.0 / fm) * aa * clat * p[j];
								q[k] = aa * (clat * q[j] + slat / fm * p[j]);
								sl[m] = sl[m - 1] * cl[1] + cl[m - 1] * sl[1];
								cl[m] = cl[m - 1] * cl[1] - sl[m - 1] * sl[1];
							}
							else
							{
								aa = Math.Sqrt(fn * fn - fm * fm);
								double bb1 = Math.Sqrt(((fn - 1.0) * (fn - 1.0)) - (fm * fm)) / aa;
								double cc1 = (2.0 * fn - 1.0) / aa;
								int ii = k - n;
								int j = k - 2 * n + 1;
								p[k] = (fn + 1.0) * (cc1 * slat / fn * p[ii] - bb1 / (fn - 1.0) * p[j]);
								q[k] = cc1 * (slat * q[ii] - clat / fn * p[ii]) - bb1 * q[j];
							}
						}
						aa = rr * coefficients[l];
						if (m == 0)
						{
							x = x + aa * q[k];
							z = z - aa * p[k];
							l = l + 1;
						}
						else
						{
							double bb = rr * coefficients[l + 1];
							double cc = aa * cl[m] + bb * sl[m];
							x = x + cc * q[k];
							z = z - cc * p[k];
							if (clat > 0)
								y = y + (aa * sl[m] - bb * cl[m]) * fm * p[k] / ((fn + 1.0) * clat);
							else
								y = y + (aa * sl[m] - bb * cl[m]) * q[k] * slat;
							l = l + 2;
						}
						m = m + 1;
					}
					aa = x;
					x = x * cd + z * sd;
					z = z * cd - aa * sd;
					if (set == 3)
					{
						this.northComponent = x;
						this.eastComponent = y;
						this.verticalComponent = z;
					}
					else
					{
						this.nextNorthComponent = x;
						this.nextEastComponent = y;
						this.nextVerticalComponent = z;
					}
					return 0;
				}

				/// <summary>
				/// Declination, inclination (radians), horizontal and total intensity from the
				/// components of set 3 (into declination...) or 4 (into next*).
				/// </summary>
				private int CalculateFieldElements(int set)
				{
					const double sn = 0.0001;
					double x = set == 3 ? this.northComponent : this.nextNorthComponent;
					double y = set == 3 ? this.eastComponent : this.nextEastComponent;
					double z = set == 3 ? this.verticalComponent : this.nextVerticalComponent;
					double h2 = x * x + y * y;
					double h = Math.Sqrt(h2);
					double f = Math.Sqrt(h2 + z * z);
					double d, i;
					if (f < sn)
					{
						d = double.NaN;
						i = double.NaN;
					}
					else
					{
						i = Math.Atan2(z, h);
						if (h < sn)
							d = double.NaN;
						else if (h + x < sn)
							d = Math.PI;
						else
							d = 2.0 * Math.Atan2(y, h + x);
					}
					if (set == 3)
					{
						this.declination = d;
						this.inclination = i;
						this.horizontalIntensity = h;
						this.totalIntensity = f;
					}
					else
					{
						this.nextDeclination = d;
						this.nextInclination = i;
						this.nextHorizontalIntensity = h;
						this.nextTotalIntensity = f;
					}
					return set;
				}
			}

			/// <summary>
			/// One cached variation lookup: the quarter-degree point, its cache key and the
			/// result. ResolveVariation (Utilities.Paths.cs) fills Variation.
			/// </summary>
			internal sealed partial class MagneticVariationLookup
			{
				private static readonly Dictionary<string, double> m_variationCache = new Dictionary<string, double>();
				private static string cachedDataPath;

				public double Latitude;
				public double Longitude;
				public string LookupKey;
				public Angle Variation;
			}
		}
	}
}
