/*
 * Parses raw METAR report lines into Metar records, decodes their details, and stores them in a
 * shared data file. Parse accepts three line layouts and sets only the airport ID, report time and
 * raw Text. ParseDetails then runs the section parsers over a working copy of Text, each taking
 * and updating the same string by reference. Once pressure and temperatures have parsed, it
 * derives density altitude and sets the flight-rules category. ToStub and CreateHeader reduce a
 * record to the fixed-size Stub used as its header in the DataFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using lorriRo.Data;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Metar : IDataFileItem<Metar.Stub, Metar>
        {
            /// <summary>
            /// Stays Altitude.Null unless ParseDetails has a valid airport, pressure and
            /// temperatures and the computed value falls inside the accepted range; ToString prints
            /// it only when valid.
            /// </summary>
            public Altitude DensityAltitude = Altitude.Null;

            public Metar()
            {
            }

            /// <summary>
            /// Lazily opens the shared METAR data file, first creating an empty one at MetarsPath
            /// if none exists. Callers get null if the file still does not exist after that step.
            /// </summary>
            public static DataFile<Stub, Metar> Data
            {
                get
                {
                    if (!File.Exists(MetarsPath))
                    {
                        DataFile<Stub, Metar>.CreateFromData(MetarsPath, new Stub.Serializer(), DataFileFormatVersion, null, new List<Metar>(), false);
                    }

                    // The check is done once without the lock and again inside it, so only the
                    // first caller builds the DataFile and later callers skip locking.
                    if (s_MetarData == null && File.Exists(MetarsPath))
                    {
                        lock (DataLock)
                        {
                            if (s_MetarData == null && File.Exists(MetarsPath))
                            {
                                s_MetarData = new DataFile<Stub, Metar>(MetarsPath, new Stub.Serializer(), null, DataFileFormatVersion, false);
                                // Set before the instance is visible through the second null
                                // check, so readers never see it with 3-character IDs.
                                s_MetarData.Uses4CharacterID = true;
                            }
                        }
                    }

                    return s_MetarData;
                }
            }

            /// <summary>
            /// Fills only AirportID, ReportedDate_UTC and Text; the weather sections are decoded
            /// later by ParseDetails. Returns false for lines of 24 characters or fewer, for lines
            /// matching none of the three layouts, and for any exception raised while slicing or
            /// parsing.
            /// </summary>
            public virtual bool Parse(string line)
            {
                bool parsed = false;
                if (line.Length > 24)
                {
                    try
                    {
                        // Lines with one of these prefixes carry no usable time, so the current
                        // coarse time is used and the 4-character ID is read from positions 6 to
                        // 9.
                        if (line.StartsWith(StringTable.Lookup(9370)) || line.StartsWith(StringTable.Lookup(9441)))
                        {
                            ReportedDate_UTC = Time.CoarseUtcNow;
                            string airportId = line.Substring(6, 4);
                            AirportID = (String5)airportId;
                            Text = line.Substring(6);
                            parsed = true;
                        }
                        else if (line.Length > 16)
                        {
                            // Layout with a 16-character date stamp in front and the airport ID at
                            // positions 17 to 20.
                            string datePart = line.Substring(0, 16);
                            if (LikePatternRegex.IsMatch(datePart))
                            {
                                // When the character at index 14 is above '5', everything from
                                // index 14 on is replaced before ParseExact runs with the fixed
                                // format.
                                if (datePart[14] > '5')
                                {
                                    datePart = datePart.Substring(0, 14) + StringTable.Lookup(9448);
                                }

                                ReportedDate_UTC = new CoarseDate(DateTime.ParseExact(datePart, StringTable.Lookup(9451), null));

                                DateTime now = Time.UtcNow;
                                CoarseDate earliest = new CoarseDate(now - TimeSpan.FromHours(1d));
                                CoarseDate latest = new CoarseDate(now + TimeSpan.FromHours(1d));
                                // Warns when the stamp lies more than one hour before or after
                                // now, but only once IsInitialized is set. The record is still
                                // accepted.
                                if ((ReportedDate_UTC.CodedValue < earliest.CodedValue || ReportedDate_UTC.CodedValue > latest.CodedValue) && IsInitialized)
                                {
                                    Log.WarnLimited(StringTable.Lookup(9468), new object[] { now, ReportedDate_UTC, ReportedDate_UTC.GetFullDateTime() - now, datePart });
                                }

                                AirportID = (String5)line.Substring(17, 4);
                                Text = line;
                                parsed = true;
                            }
                            else if (AltLikePatternRegex.IsMatch(line))
                            {
                                // A single leading character is dropped when the line starts with
                                // this prefix, so the ID lands at index 0.
                                if (line.StartsWith(StringTable.Lookup(35801)))
                                {
                                    line = line.Substring(1);
                                }

                                // When position 4 is not a space, the report is expected on the
                                // next line. If there is no newline, IndexOf gives -1 and the
                                // check at newLine + 5 reads position 4 again, which fails, so
                                // false is returned.
                                if (line[4] != ' ')
                                {
                                    int newLine = line.IndexOf('\n');
                                    // Rejects a newline within the last 9 characters, since too
                                    // little report text would follow it.
                                    if (newLine > line.Length - 10)
                                    {
                                        return false;
                                    }

                                    if (line[newLine + 5] != ' ')
                                    {
                                        return false;
                                    }

                                    line = line.Substring(newLine + 1);
                                }

                                // Expects the ID at 0 to 3, a space at 4, six time digits at 5 to
                                // 10, then 'Z' and a space. For "ABCD 121755Z ..." the substring
                                // "121755" is parsed against today's year, month and day.
                                if (line[11] == 'Z' && line[12] == ' ')
                                {
                                    ReportedDate_UTC = Weather.Taf.Parser.ParseDateTime(line.Substring(5, 6), Time.UtcNow.Year, Time.UtcNow.Month, Time.UtcNow.Day);
                                    // A coded value of 0 means the time could not be parsed, so
                                    // the current time is used instead.
                                    if (ReportedDate_UTC.CodedValue == 0u)
                                    {
                                        ReportedDate_UTC = Time.CoarseUtcNow;
                                    }
                                }
                                else
                                {
                                    ReportedDate_UTC = Time.CoarseUtcNow;
                                }

                                AirportID = (String5)line.Substring(0, 4);
                                Text = line;
                                parsed = true;
                            }
                            else
                            {
                                Log.WarnLimited(StringTable.Lookup(9987), new object[] { line });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(StringTable.Lookup(10014), new object[] { line, ex.Message });
                        parsed = false;
                    }
                }

                return parsed;
            }

            /// <summary>
            /// Wind speeds are narrowed to byte. When no winds were parsed, a wind speed of 255
            /// marks the value as absent, with gust 0 and a null direction.
            /// </summary>
            public Stub ToStub()
            {
                Stub stub = default(Stub);
                stub.AirportID = AirportID;
                stub.FR = FR;
                stub.Location = Location;
                stub.LOD = LOD;
                stub.ReportedDate_UTC = ReportedDate_UTC;

                if (this.Winds != null)
                {
                    stub.WindDir = this.Winds.Winddir;
                    stub.WindSpeed = (byte)this.Winds.WindSpeed;
                    stub.GustSpeed = (byte)this.Winds.GustSpeed;
                }
                else
                {
                    stub.WindSpeed = 255;
                    stub.GustSpeed = 0;
                    stub.WindDir = Angle.Null;
                }

                return stub;
            }

            /// <summary>
            /// Decodes only the remarks and winds. Remarks must be split off first so the wind
            /// parser never sees text from the remarks section.
            /// </summary>
            public void ParseDetailsToWinds()
            {
                string rawText = Text;
                ParseRemarks(ref rawText);
                ParseWinds(ref rawText);
            }

            /// <summary>
            /// The order matters: each parser takes the rawText left by the one before. The remarks
            /// are cut off first, so the later parsers only see the report body. Hydrated is set
            /// only after all steps have run, even when some sections failed to parse.
            /// </summary>
            public void ParseDetails()
            {
                string rawText = Text;
                ParseRemarks(ref rawText);
                ParseWinds(ref rawText);
                ParseVisibility(ref rawText);
                ParseWeatherPhenomena(ref rawText);
                ParseSkyCondition(ref rawText);
                ParseTemperatures(ref rawText);
                ParsePressure(ref rawText);

                var airport = this.Airport;
                if (airport.IsValid && Pressure != null && Pressure.IsValid && Temps != null && Temps.IsValid)
                {
                    // The airport's field elevation comes in feet and is the base for the
                    // station-pressure step.
                    Altitude elevation = Altitude.FromFeet(airport.MoreInfo.Elevation);
                    DensityAltitude = _CalculateDensityAltitude(elevation, Pressure.Value, Temps.Temperature, Temps.Dewpoint);
                }

                SetFR();
                Hydrated = true;
            }

            /// <summary>
            /// FR becomes the higher enum value of the visibility and sky-condition categories.
            /// When neither is present, the existing FR is kept.
            /// </summary>
            public void SetFR()
            {
                if (Visibility != null)
                {
                    FR = Visibility.FR;
                }

                if (SkyCondition != null && SkyCondition.FR > FR)
                {
                    FR = SkyCondition.FR;
                }

                // A good category needs both visibility and sky condition to be known
                if (FR <= Weather.FRType.MVFR && (Visibility == null || SkyCondition == null))
                {
                    FR = Weather.FRType.UNKNOWN;
                }
            }

            public void ParsePressure(ref string rawText)
            {
                ParsedPressure pressure = new ParsedPressure();
                // Each parser gets text that starts with the looked-up prefix, so a section at the
                // very start is matched the same way as one after a space.
                _EnsureSpace(ref rawText);
                if (pressure.Parse(ref rawText, true))
                {
                    Pressure = pressure;
                }
            }

            /// <summary>
            /// Exceptions from the temperature parser are logged and swallowed, so Temps stays
            /// unchanged and the remaining steps still run.
            /// </summary>
            private void ParseTemperatures(ref string rawText)
            {
                ParsedTemps temps = new ParsedTemps();
                try
                {
                    _EnsureSpace(ref rawText);
                    if (temps.Parse(ref rawText))
                    {
                        Temps = temps;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exceptions.Log(StringTable.Lookup(10053), ex);
                }
            }

            private void ParseRemarks(ref string rawText)
            {
                _EnsureSpace(ref rawText);
                // The pattern is matched case-insensitively and in multiline mode, so '^' and '$'
                // can anchor at line breaks inside a two-line report.
                Match match = Regex.Match(rawText, StringTable.Lookup(10064), RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (match == null || !match.Success)
                {
                    return;
                }

                Remarks = match.Value.Trim();
                // A remarks value equal to this looked-up string is stored as empty, so ToString
                // shows no remarks section.
                if (Remarks == StringTable.Lookup(10072))
                {
                    Remarks = "";
                }

                // Cuts the text at the start of the match, so the later parsers see only what
                // comes before the remarks.
                rawText = rawText.Substring(0, match.Index);
            }

            private void ParseWinds(ref string rawText)
            {
                ParsedWinds winds = new ParsedWinds();
                _EnsureSpace(ref rawText);
                if (winds.Parse(ref rawText))
                {
                    this.Winds = winds;
                }
            }

            private void ParseVisibility(ref string rawText)
            {
                ParsedVisibility visibility = new ParsedVisibility();
                _EnsureSpace(ref rawText);
                if (visibility.parse(ref rawText))
                {
                    Visibility = visibility;
                }
            }

            private void ParseWeatherPhenomena(ref string rawText)
            {
                ParsedWeather weather = new ParsedWeather();
                _EnsureSpace(ref rawText);
                if (weather.Parse(ref rawText))
                {
                    WeatherConditions = weather;
                }
            }

            /// <summary>
            /// Leaves null or empty text as it is. Otherwise it prefixes the looked-up string
            /// whenever the first character is not a space.
            /// </summary>
            protected static void _EnsureSpace(ref string rawText)
            {
                if (rawText != null && rawText.Length > 0 && rawText[0] != ' ')
                {
                    rawText = StringTable.Lookup(47022) + rawText;
                }
            }

            private void ParseSkyCondition(ref string rawText)
            {
                ParsedSkyCondition skyCondition = new ParsedSkyCondition();
                _EnsureSpace(ref rawText);
                if (skyCondition.Parse(ref rawText))
                {
                    SkyCondition = skyCondition;
                }
            }

            public override string ToString()
            {
                return ToString(true);
            }

            /// <summary>
            /// When includeRemarksAndFR is false, both the header line and the remarks are left
            /// out, and the pressure is passed the same flag for its display form.
            /// </summary>
            public string ToString(bool includeRemarksAndFR)
            {
                StringBuilder sb = new StringBuilder();
                if (includeRemarksAndFR)
                {
                    sb.Append(string.Concat(StringTable.Lookup(36769), FR.ToString(), StringTable.Lookup(34939), LOD, StringTable.Lookup(36771)));
                }

                if (this.Winds != null)
                {
                    AppendSection(sb, this.Winds.ToString());
                }

                if (Visibility != null)
                {
                    AppendSection(sb, Visibility.ToString());
                }
                else
                {
                    sb.Append(StringTable.Lookup(10144));
                }

                if (WeatherConditions != null)
                {
                    AppendSection(sb, WeatherConditions.ToString());
                }

                if (SkyCondition != null)
                {
                    AppendSection(sb, SkyCondition.ToString(true));
                }
                else
                {
                    AppendSection(sb, StringTable.Lookup(10157));
                }

                if (Temps != null)
                {
                    AppendSection(sb, Temps.ToString());
                }

                if (Pressure != null)
                {
                    AppendSection(sb, StringTable.Lookup(10171) + Pressure.DisplayString(includeRemarksAndFR));
                }

                if (DensityAltitude.IsValid)
                {
                    AppendSection(sb, string.Concat(StringTable.Lookup(10115), DensityAltitude.Feet, StringTable.Lookup(43839)));
                }

                if (includeRemarksAndFR && !string.IsNullOrEmpty(Remarks))
                {
                    AppendSection(sb, Remarks.Replace(StringTable.Lookup(10125), StringTable.Lookup(10129)));
                }

                return sb.ToString();
            }

            /// <summary>
            /// Puts a line break before every section except the first, so the result has no
            /// leading or trailing blank line.
            /// </summary>
            private void AppendSection(StringBuilder sb, string text)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }

                sb.Append(text);
            }

            /// <summary>
            /// Units other than the four listed give an empty string.
            /// </summary>
            public static string DistUnitStr(DistanceUnit unit)
            {
                switch (unit)
                {
                    case DistanceUnit.Miles:
                        return StringTable.Lookup(10138);
                    case DistanceUnit.NauticalMiles:
                        return StringTable.Lookup(10141);
                    case DistanceUnit.Meters:
                        return StringTable.Lookup(10208);
                    case DistanceUnit.Kilometers:
                        return StringTable.Lookup(10210);
                    default:
                        return "";
                }
            }

            /// <summary>
            /// Chains the helpers: altimeter setting in inHg to mb, dewpoint to vapor pressure,
            /// field elevation to geopotential meters, then station pressure, moist-air density,
            /// the height for that density, and finally geometric feet. Results above 36090 ft or
            /// below -15000 ft are logged and returned as Altitude.Null.
            /// </summary>
            public Altitude _CalculateDensityAltitude(Altitude elevation, double altimeterInHg, double tempC, double dewpointC)
            {
                // 29.92 inHg × 33.86389 gives about 1013.2 mb.
                double altimeterMb = altimeterInHg * 33.86389;
                double vaporPressure = DewpointToVaporPressure(dewpointC);
                double geopotentialElevation = GeometricToGeopotentialMeters(elevation);
                double stationPressure = DensityAltitudeTerm(altimeterMb, geopotentialElevation);
                double density = CalculateAirDensity(stationPressure, vaporPressure, tempC);
                double geopotentialAltitude = PressureToAltitudeFeet(density);
                Altitude densityAltitude = GeopotentialFromMeters(geopotentialAltitude);

                if (densityAltitude.Feet > 36090 || densityAltitude.Feet < -15000)
                {
                    Log.Warn(StringTable.Lookup(10213), new object[] { densityAltitude });
                    return Altitude.Null;
                }

                return densityAltitude;
            }

            private double DewpointToVaporPressure(double dewpointC)
            {
                // Polynomial in the dewpoint giving saturation vapor pressure at the dewpoint,
                // which is the actual vapor pressure. At 0 °C the polynomial is 0.99999683, so the
                // result is about 6.1078 mb.
                double polynomial = 0.99999683 + dewpointC * (-0.0090826951 + dewpointC * (7.8736169e-05 + dewpointC * (-6.1117958e-07 + dewpointC * (4.3884187e-09 + dewpointC * (-2.9883885e-11 + dewpointC * (2.1874425e-13 + dewpointC * (-1.7892321e-15 + dewpointC * (1.1112018e-17 + dewpointC * -3.0994571e-20))))))));
                return 6.1078 / Math.Pow(polynomial, 8d);
            }

            private double CalculateAirDensity(double stationPressure, double vaporPressure, double tempC)
            {
                // Converts mb to Pa (× 100). Dry-air partial pressure is station pressure minus
                // vapor pressure, and density is the sum of the two ideal-gas terms, each divided
                // by its gas constant times the temperature in kelvin.
                double tempK = tempC + 273.15;
                double vaporPa = vaporPressure * 100d;
                double dryPa = (stationPressure - vaporPressure) * 100d;
                return vaporPa / (461.4964 * tempK) + dryPa / (287.0531 * tempK);
            }

            private double PressureToAltitudeFeet(double density)
            {
                // Inverts a power law between density and height. The ratio inside the log reduces
                // to density / 1.225, so a density of 1.225 gives log 0, exponent 0, and a height
                // of 0. The value is returned scaled by 1000 and passed on as geopotential meters.
                double value = density * 1000d;
                double exponent = 0.23496924566952423 * Math.Log(2395.771308 * value / 2.93481783e+06);
                return -44.33076923076923 * (Math.Exp(exponent) - 1d) * 1000d;
            }

            private Altitude GeopotentialFromMeters(double geopotentialMeters)
            {
                // Converts geopotential to geometric meters with z = R·h / (R − h), where R =
                // 6.369e6 m, then converts to feet.
                return Altitude.FromFeet((int)Math.Round(6.369e+06 * geopotentialMeters / (6.369e+06 - geopotentialMeters) * 3.28083989501312));
            }

            private double GeometricToGeopotentialMeters(Altitude altitude)
            {
                // Feet to meters, then h = R·z / (R + z). For 1000 ft, 304.8 m becomes about
                // 304.785 geopotential meters.
                double meters = altitude.Feet * 0.30480000000000035;
                return 6.369e+06 * meters / (6.369e+06 + meters);
            }

            private double DensityAltitudeTerm(double altimeterMb, double geopotentialElevation)
            {
                // Reduces the altimeter setting to station pressure for the given geopotential
                // elevation. At an elevation of 0 the inner term is altimeterMb^0.190263, and
                // raising it back by about 5.2559 returns the altimeter setting itself.
                return Math.Pow(Math.Pow(altimeterMb, 0.190263) - 8.417286e-05 * geopotentialElevation, 5.255882646652266);
            }

            /// <summary>
            /// The header stored in the DataFile is the same Stub that ToStub builds.
            /// </summary>
            public Stub CreateHeader()
            {
                return ToStub();
            }

            public void Serialize(BinaryWriter writer)
            {
                // The Int16 length prefix must match what Deserialize reads back before the byte
                // block.
                writer.Write((short)serializedData.Length);
                writer.Write(serializedData);
            }

            protected void Deserialize(BinaryReader reader)
            {
                int length = reader.ReadInt16();
                serializedData = reader.ReadBytes(length);
            }

            public MatchType IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult)
            {
                // Reads the first four search bytes as a uint and compares it with the airport
                // code's raw value. Only an exact code match counts.
                if (NavDB.StaticString.ConvertBytes4ToUint32(searchText) == this.Airport.AirportCode._value)
                {
                    return MatchType.Exact;
                }

                return MatchType.None;
            }
        }
    }
}
