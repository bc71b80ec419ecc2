/*
 * Parses a text winds-aloft report into a WindsAloft. The first non-empty line becomes the
 * airport, and the remaining lines are read from the last backward. Each of those lines is paired
 * with the next lower altitude, starting at 39000, and inserted at the front, so Forcasts ends in
 * ascending altitude order. A helper rolls overflowing hour, day and month values into a UTC
 * DateTime, and FRType lists byte-valued flight-rule categories.
 */
using System;
using System.Linq;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class WindsAloft : IDisposable, Utilities.IBinSerializable, IHasBoundingRegion, IHasByteSize
        {
            public partial class Parser
            {
                public WindsAloft ParseFromWeb(string text, DateTime reportedDate)
                {
                    var result = new WindsAloft();
                    // Dropping empty lines keeps blank separators from shifting which line pairs
                    // with which altitude.
                    var lines = text.Split(lineSeparators).Where(l => l.Length != 0).ToArray();

                    int[] altitudes = new[] { 3000, 6000, 9000, 12000, 18000, 24000, 30000, 34000, 39000 };

                    result.Airport = lines[0];
                    result.DateReported_UTC = reportedDate;

                    // Index 8 is the last altitude, so the final data line always maps to 39000
                    // and earlier lines map lower.
                    int altitudeIndex = 8;
                    for (int i = lines.Length - 1; i >= 1; --i)
                    {
                        var line = lines[i];
                        var alt = altitudes[altitudeIndex];
                        int? degrees = null;
                        if (line.Length > 4)
                        {
                            // Characters after the first four are read as the temperature; shorter
                            // lines leave it null.
                            degrees = int.Parse(line.Substring(4));
                        }

                        int dir, speed;
                        if (line.StartsWith(StringTable.Lookup(12286)))
                        {
                            dir = 0;
                            speed = 0;
                            // temperatures at these altitudes are always below zero
                            if (alt >= 30000)
                            {
                                degrees = -degrees;
                            }
                        }
                        else
                        {
                            // The first two digits give the direction in tens of degrees, and the
                            // next two give the speed.
                            dir = int.Parse(line.Substring(0, 2)) * 10;
                            speed = int.Parse(line.Substring(2, 2));
                            // temperatures at these altitudes are always below zero
                            if (alt >= 30000)
                            {
                                degrees = -degrees;
                            }
                            // An encoded direction over 360 marks a speed of 100 or more: "7315"
                            // gives 730 and 15, which becomes 230 and 115.
                            if (dir > 360)
                            {
                                dir = dir - 500;
                                speed = speed + 100;
                            }
                        }

                        var wafl = new WindsAloftForcastLevel();
                        wafl.Altitude = alt;
                        wafl.DegreesCelsius = degrees;
                        wafl.Direction = dir;
                        wafl.Speed = speed;
                        // Inserting at index 0 undoes the backward walk.
                        result.Forcasts.Insert(0, wafl);
                        altitudeIndex--;
                    }

                    return result;
                }

                private DateTime BuildUtcDateTime(int year, int month, int day, int hour, int minute)
                {
                    // An hour of 25 becomes 1 of the next day.
                    while (hour > 23)
                    {
                        hour -= 24;
                        day++;
                    }
                    // The month length comes from the starting month only, so month must be 1 to
                    // 12 on entry.
                    int maxDays = DateTime.DaysInMonth(year, month);
                    while (day > maxDays)
                    {
                        day -= maxDays;
                        month++;
                    }
                    while (month > 12)
                    {
                        month -= 12;
                        year++;
                    }
                    return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
                }
            }
        }

        /// <summary>
        /// Values fit in a byte.
        /// </summary>
        public enum FRType : byte
        {
            UNKNOWN = 0,
            VFR = 1,
            MVFR = 2,
            IFR = 3,
            LIFR = 4,

            // Names callers use: SVFR is drawn last, over IFR, as the worst rule (LIFR); NOTSET
            // (also written Null) is a rule never set, kept apart from UNKNOWN and inside the
            // 4 bits a packed TAF rule takes.
            SVFR = LIFR,
            NOTSET = 0xF,
            Null = NOTSET
        }
    }
}
