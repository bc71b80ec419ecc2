/*
 * Turns tokens of a TAF report into values on the parser's forecast and on its current change,
 * then derives a flight-rules category for each change. The token methods write into the parser's
 * shared `currentChange` field, so each token must be handled while the change it belongs to is
 * current. Tokens carry only a day of the month, so `GuessYearMonth` infers the month and year
 * from the parser's current date and `ToUtcDateTime` rolls overflowing hours and days forward.
 * `SetFlightRules` reads each change's clouds and visibility, so it is meant to run after all
 * changes are parsed.
 */
using System;
using lorriRo.Data;

namespace lorriRo
{
    public partial class Weather
    {
        /// <summary>
        /// TAF (terminal aerodrome forecast airport weather forecast data)
        /// </summary>
        public partial class Taf : IDataFileItem<Taf.Stub, Taf>, IHasBoundingRegion, IHasByteSize
        {
            /// <summary>
            /// Parses Terminal Aerodrome Forecast (TAF) messages that were received
            /// from http://www.aviationweather.gov/adds/dataserver_current/httpparam?dataSource=tafs
            /// formatted as XML.
            /// 
            /// See also http://airweb.faa.gov/Regulatory_and_Guidance_Library/rgAIM.nsf/0/95e52b7151985baa86256e34005c5a49/$FILE/7-1-2.pdf (7.1.2 Interpreting Tafs)
            /// 
            /// Parsing references: http://www.srh.noaa.gov/jetstream/avnfmt/taf2.htm#getit 
            /// </summary>
            public partial class Parser
            {
                /// <summary>
                /// Walks the forecast's changes in order, giving each a category from its lowest
                /// broken or overcast layer and its visibility in miles. A change without valid
                /// visibility reuses the last valid one from an earlier change. Example: ceiling
                /// 800 and 4 miles gives IFR, because the ceiling test for IFR is checked before
                /// the MVFR test.
                /// </summary>
                public void SetFlightRules()
                {
                    // This local has the same name as the parser's field, so the loop never
                    // changes the change that the token methods write to.
                    Change currentChange = null;
                    Taf.Visibility prevVisibility = default(Taf.Visibility);

                    // With no forecast or no change list there is nothing to classify, and no
                    // change is touched.
                    if (Forecast == null || Forecast.Changes == null)
                        return;

                    for (int i = 0; i < Forecast.Changes.Length; i++)
                    {
                        currentChange = Forecast.Changes[i];
                        // Null slots are skipped and do not reset the carried visibility.
                        if (currentChange == null)
                            continue;

                        try
                        {
                            // With no broken or overcast layer, the ceiling stays at 9999, which
                            // passes every ceiling threshold, so visibility alone decides.
                            int ceiling = 9999;
                            foreach (Taf.Cloud layer in currentChange.Clouds)
                            {
                                if (layer.Amount == TafCloudAmount.Broken ||
                                    layer.Amount == TafCloudAmount.Overcast)
                                {
                                    ceiling = Math.Min(ceiling, layer.Height);
                                }
                            }

                            // The carried visibility lets a change that reports only clouds still
                            // be classified.
                            Taf.Visibility visibility =
                                currentChange.Visibility.IsValid ? currentChange.Visibility :
                                prevVisibility;
                            if (visibility.IsValid)
                            {
                                var miles = visibility.Miles;
                                // A negative height or distance yields UNKNOWN instead of falling
                                // into LIFR.
                                if (ceiling < 0 || miles < 0)
                                {
                                    currentChange.FR = FRType.UNKNOWN;
                                }
                                else
                                {
                                    // The tests run from the lowest category up, and either value
                                    // alone can lower it. Example: ceiling 5000 with 2 miles gives
                                    // IFR.
                                    if (ceiling < 500 || miles < 0.5)
                                        currentChange.FR = FRType.LIFR;
                                    else if (ceiling < 1000 || miles < 3)
                                        currentChange.FR = FRType.IFR;
                                    else if (ceiling < 3000 || miles < 5)
                                        currentChange.FR = FRType.MVFR;
                                    else if (ceiling >= 3000 && miles >= 5)
                                        currentChange.FR = FRType.VFR;
                                    else
                                        currentChange.FR = FRType.UNKNOWN;
                                }
                            }                            
                            else
                            {
                                currentChange.FR = FRType.UNKNOWN;
                            }
                        }
                        catch
                        {
                            // Any exception while classifying, for example from enumerating the
                            // cloud list, marks only this change as UNKNOWN, and the loop goes on
                            // to the next one.
                            currentChange.FR = FRType.UNKNOWN;
                        }

                        // Only the change's own valid visibility is carried forward, so a fallback
                        // value is passed on unchanged until a new valid one appears.
                        if (currentChange.Visibility.IsValid)
                            prevVisibility = currentChange.Visibility;
                    }
                }

                private void SetAirportId(string token)
                {
                    Forecast.AirportID = token;
                }

                /// <summary>
                /// Reads a period laid out as day and hour at offsets 0 and 2, and day and hour at
                /// offsets 5 and 7. For example, 1512 and 1618 give day 15 at 12:00 through day 16
                /// at 18:00. Each end resolves its own month, so a period that spans a month end
                /// can get two different months.
                /// </summary>
                private void ParseValidPeriod(string token)
                {
                    try
                    {
                        int startDay = int.Parse(token.Substring(0, 2));
                        int startHour = int.Parse(token.Substring(2, 2));
                        int startMonth, startYear;
                        ResolveYearMonth(startDay, out startMonth, out startYear);

                        int endDay = int.Parse(token.Substring(5, 2));
                        int endHour = int.Parse(token.Substring(7, 2));
                        int endMonth, endYear;
                        ResolveYearMonth(endDay, out endMonth, out endYear);

                        // Nothing is assigned until both ends are parsed, so a bad digit leaves
                        // the start and the end of the change as they were, and the token is only
                        // logged.
                        currentChange.ValidStart_UTC = new CoarseDate(ToUtcDateTime(startYear, startMonth, startDay, startHour, 0));

                        currentChange.ValidEnd_UTC = new CoarseDate(ToUtcDateTime(endYear, endMonth, endDay, endHour, 0));
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(StringTable.Lookup(14779), token, ex);
                    }
                }

                /// <summary>
                /// Uses the parser's stored current date as the reference point.
                /// </summary>
                private void ResolveYearMonth(int day, out int month, out int year)
                {
                    GuessYearMonth(currentYear, currentMonth, currentDay, day, out month, out year);
                }

                /// <summary>
                /// Takes a day reported in the TAF and guesses the year/month.
                /// </summary>
                /// <param name="currentYear">The current year.</param>
                /// <param name="currentMonth">The current month (1-12).</param>
                /// <param name="currentDay">The current day of the month (1-31).</param>
                /// <param name="day">The day reported in the TAF report.</param>
                /// <param name="month">The inferred month.</param>
                /// <param name="year">The inferred year.</param>
                public static void GuessYearMonth(int currentYear, int currentMonth, int currentDay, int day, out int month, out int year)
                {
                    int days = currentDay - day;
                    if (days <= -20)             // TAF is from previous month
                    {
                        // January steps back to December of the previous year.
                        if (currentMonth <= 1)   // previous month was the previous year
                        {
                            year = currentYear - 1;
                            month = 12;
                        }
                        else
                        {
                            year = currentYear;
                            month = currentMonth - 1;
                        }
                    }
                    else if (days > 20)      // TAF is from next month
                    {
                        // December steps forward to January of the next year.
                        if (currentMonth >= 12)   // next month is the next year
                        {
                            year = currentYear + 1;
                            month = 1;
                        }
                        else
                        {
                            year = currentYear;
                            month = currentMonth + 1;
                        }
                    }
                    else                    // assume current month
                    {
                        year = currentYear;
                        month = currentMonth;
                    }
                }

                /// <summary>
                /// The guessed month can be shorter than the reported day, and a TAF hour can be
                /// 24, so the values are normalized before the DateTime is built.
                /// </summary>
                private static DateTime ToUtcDateTime(int year, int month, int day, int hour, int minute)
                {
                    // hours past the end of the day roll over into the next day
                    while (hour > 23)
                    {
                        // Example: hour 24 on January 31 becomes hour 0 on day 32, which the loop
                        // below turns into February 1.
                        hour -= 24;
                        day++;
                    }

                    // normalize out of bounds dates

                    // e.g. - forecast starts on the day after end of month
                    // this happens if TAF spans the end of month and we use current
                    // date to guess what the end of month was, only to discover
                    // the end of the month was 1-2 days earlier
                    bool isNormalized = false;
                    // The outer loop repeats because moving past December changes the year, and
                    // the month length must then be read again for the new month.
                    while (!isNormalized)
                    {
                        isNormalized = true;
                        int daysInMonth = DateTime.DaysInMonth(year, month);
                        while (day > daysInMonth)
                        {
                            day -= daysInMonth;
                            month++;
                            isNormalized = false;
                        }
                        if (month > 12)
                        {
                            month -= 12;
                            year++;
                            isNormalized = false;
                        }
                    }

                    // Minutes are read from the token and are not range-checked anywhere else.
                    if (minute > 60)
                        minute = 0;

                    return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
                }

                private void SetFromDateTime(string token)
                {
                    // Interprets a from-time token against the parser's stored current date.
                    currentChange.FromDateTime_UTC = ParseDateTime(token, currentYear, currentMonth, currentDay);
                }

                /// <summary>
                /// Reads two digits each for day, hour and minute, for example 161430 as day 16 at
                /// 14:30. The month and year are guessed the same way as for valid periods. Any
                /// parse or date error is logged, and a default CoarseDate is returned instead of
                /// an exception.
                /// </summary>
                public static CoarseDate ParseDateTime(string token, int currentYear, int currentMonth, int currentDay)
                {
                    try
                    {
                        int valueDay = int.Parse(token.Substring(0, 2));
                        int valueHour = int.Parse(token.Substring(2, 2));
                        int valueMinute = int.Parse(token.Substring(4, 2));
                        int dateCollectedMonth, dateCollectedYear;
                        GuessYearMonth(currentYear, currentMonth, currentDay, valueDay, out dateCollectedMonth, out dateCollectedYear);
                        return new CoarseDate(ToUtcDateTime(dateCollectedYear, dateCollectedMonth, valueDay, valueHour, valueMinute));
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(StringTable.Lookup(14827), token, ex);
                        return new CoarseDate();
                    }
                }

                /// <summary>
                /// http://www.srh.noaa.gov/jetstream/avnfmt/taf2.htm#getit 
                /// 
                /// dddssKT       wind direction degrees, wind speed (KT = knots)
                /// dddssGggKT    wind direction degrees, wind speed, wind gusts (KT = knots)
                /// VRBssKT       wind direction variable, wind speed (KT = knots)
                /// </summary>
                /// <param name="token">The text token to parse.</param>
                private void ParseWind(string token)
                {
                    if ((token.StartsWith(StringTable.Lookup(14809))))
                    {
                        currentChange.IsWindDirectionVariable = true;
                    }
                    else
                    {
                        currentChange.WindDirection = int.Parse(token.Substring(0, 3));
                    }

                    // Skips the three direction characters and drops the last two characters. For
                    // dddssGggKT this leaves ssGgg, and splitting on G gives the speed and the
                    // gusts. For dddssKT only the speed remains.
                    string[] parts = token.Substring(3, token.Length - 5).Split('G');
                    currentChange.WindSpeed = int.Parse(parts[0]); // sustained speed
                    if (parts.Length > 1) // gusts
                    {
                        // Only the first two gust digits are read.
                        currentChange.WindGusts = int.Parse(parts[1].Substring(0, 2));
                    }
                }

                private void ParseChangePrefix(string token)
                {
                    bool hasPrefix = token.StartsWith(StringTable.Lookup(14813));
                    if (!hasPrefix)
                    {
                        if (!token.StartsWith(StringTable.Lookup(14815)))
                        {
                            return;
                        }
                    }
                }

                /// <summary>
                /// Converts a visibility token to statute miles on the current change. Any failure
                /// is logged with the token and leaves the current visibility unset.
                /// </summary>
                private void ParseVisibility(string token)
                {
                    try
                    {
                        // One looked-up token maps straight to the maximum visibility without any
                        // number parsing.
                        bool isMax = token == StringTable.Lookup(14369);
                        if (isMax)
                        {
                            currentChange.Visibility = Taf.Visibility.Max;
                            return;
                        }

                        bool isDigit = true;
                        // An all-digit token is a distance in meters. An empty token also counts
                        // as all digits, then fails to parse below and is only logged.
                        for (int digits = 0; digits < token.Length; digits++)
                        {
                            if (!(Char.IsDigit(token[digits])))
                            {
                                isDigit = false;
                                break;
                            }
                        }

                        if (isDigit)
                        {
                            if (token == StringTable.Lookup(14374))
                            {
                                currentChange.Visibility = Taf.Visibility.Max;
                            }
                            else
                            {
                                // meters to miles
                                currentChange.VisibilityMiles = int.Parse(token) * 0.0006215040397762585;
                            }
                            return;
                        }

                        // A multiplier of 1.0 means the value is already in miles. Each suffix
                        // branch sets how many trailing characters to strip and, for the first
                        // two, a scale factor.
                        double mult = 1.0;
                        int unit = 0;

                        if (token.EndsWith(StringTable.Lookup(14379)))
                        {
                            mult = 0.621371;
                            unit = StringTable.Lookup(14379).Length;
                        }
                        else
                        {
                            if (token.EndsWith(StringTable.Lookup(14382)))
                            {
                                mult = 1.15078;
                                // The unit value is the length of the suffix that is stripped
                                // before parsing. A suffix matched by the first branch sets the
                                // unit to its own length, so it is stripped as well, and the parse
                                // below finds the whole number.
                                unit = 3;
                            }
                            else
                            {
                                if (token.EndsWith(StringTable.Lookup(14386)))
                                {
                                    unit = 2;
                                }
                            }
                        }

                        // index of first character, should be "plus" if exists
                        int firstIndex = token[0] == 'P' ? 1 : 0;

                        string strValue = token.Substring(firstIndex, token.Length - unit - firstIndex);
                        double visValue = 0;
                        // A separator at index 0 has no numerator to its left, so it is not
                        // treated as a fraction. The text is then left to the whole-number parse.
                        int fractIndex = strValue.IndexOf(StringTable.Lookup(61571));
                        if (fractIndex > 0)
                        {
                            // parse fraction (numerator only)
                            double numer = int.Parse(strValue.Substring(fractIndex - 1, 1));

                            // parse denominator
                            double denom = int.Parse(strValue.Substring(fractIndex + 1, 1));

                            // compute value, e.g. - 1/2 = 0.5
                            visValue = numer / denom;

                            // remove the fraction leaving everything after the next
                            // for parsing below
                            strValue = strValue.Replace(numer + StringTable.Lookup(61571) + denom, "");
                        }

                        if (!string.IsNullOrEmpty(strValue))
                        {
                            int value = 0;
                            // When the remaining text parses as an integer, it is added as the
                            // whole-mile part. Otherwise only the fraction, or zero, is kept.
                            if (Utilities.TryParse(strValue, ref value))
                            {
                                visValue += value;
                            }
                        }

                        // The scale factor is applied after the whole and fractional parts are
                        // combined.
                        double miles = visValue * mult;
                        currentChange.VisibilityMiles = miles;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(StringTable.Lookup(14389), token, ex.Message);
                    }
                }
            }
        }
    }
}
