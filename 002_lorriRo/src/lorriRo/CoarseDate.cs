/*
 * Packs a date and time, down to the minute, into one 32-bit value. The fields are the year since
 * 2000 in bits 25 and up, the month in bits 21–24, the day in 16–20, the hour in 11–15 and the
 * minute in the low 11 bits. Because the fields run from most to least significant, comparing two
 * coded values compares their times, which DayValue and FindPositiveMinutesDifference rely on.
 * Zero marks no date and uint.MaxValue marks FOREVER, and the display and conversion methods test
 * for these before decoding fields. Values come from a DateTime through Compute, from a yymmddHHMM
 * string with an hour skew, or from separate fields.
 */
using System;

namespace lorriRo
{
    public struct CoarseDate
    {
        /// <summary>
        /// Raw packed value; every reader pulls a field back out with a shift and mask, such as
        /// (CodedValue &gt;&gt; 21) &amp; 0xF for the month.
        /// </summary>
        public uint CodedValue;

        public bool IsNull => this.CodedValue == 0;

        public bool IsForever => this.CodedValue == UInt32.MaxValue;

        /// <summary>
        /// Also true for the FOREVER value, so ToNullableDate returns DateTime.MaxValue for it.
        /// </summary>
        public bool HasValue => this.CodedValue > 0UL;

        public DateTime? ToNullableDate()
        {
            // Checking first keeps a zero value away from GetFullDateTime, whose month of 0 the
            // DateTime constructor would reject.
            if (this.HasValue)
            {
                return this.GetFullDateTime();
            }

            return null;
        }

        public override string ToString()
        {
            if (IsForever)
            {
                return @"FOREVER";
            }
            if (IsNull)
            {
                return @"N/A";
            }
            // A date in a year other than the one from Time.UtcNow shows month/day/two-digit year;
            // a date in that year shows month/day and hour:minute.
            if (Time.UtcNow.Year != Year)
            {
                return GetFullDateTime().ToString(@"%M/%d/%y");
            }
            return GetFullDateTime().ToString(@"%M/%d %H:%m");
        }

        public string GetRelativeDisplayString(CoarseDate baselineDate)
        {
            if (IsForever)
            {
                return @"FOREVER";
            }
            if (IsNull)
            {
                return @"N/A";
            }
            // DayValue holds year, month and day together, so this matches only the same calendar
            // day, and then only the time is shown.
            if (this.DayValue == baselineDate.DayValue)
            {
                return GetFullDateTime().ToString(@"%H:%m");
            }
            return this.ToString();
        }

        /// <summary>
        /// Convert this object to a DateTime object.
        /// </summary>
        public DateTime GetFullDateTime()
        {
            if (this.IsForever)
            {
                return DateTime.MaxValue;
            }

            var year = 2000 + (this.CodedValue >> 25);
            int month = (int)(CodedValue >> 21) & 0xF;
            int day = (int)(CodedValue >> 16) & 0x1F;
            int hour = (int)(CodedValue >> 11) & 0x1F;
            int minute = (int)CodedValue & 0x7FF;
            return new DateTime((int)year, month, day, hour, minute, 0);
        }

        public int Year => 2000 + (int)(CodedValue >> 25);

        /// <summary>
        /// Drops the hour and minute bits, leaving one number that is equal for any two times on
        /// the same day.
        /// </summary>
        public uint DayValue => CodedValue >> 16;

        /// <summary>
        /// The minute field is 11 bits wide, so a positive add can go past 59 without spilling into
        /// the hour bits. That overflow is then carried into the hour, day, month and year fields.
        /// </summary>
        public void AddMinutes(int minAdd)
        {
            if (minAdd > 0)
            {
                // A positive add goes through DateTime so minutes carry into hour, day, month and
                // year, then Compute packs the result again.
                this.CodedValue = Compute(this.GetFullDateTime().AddMinutes(minAdd));
                return;
            }

            var minutes = (int)(CodedValue & 0x7FF);
            minutes += minAdd;
            if (minutes >= 0)
            {
                // Mask 0xFFFFF800 keeps every field above the minute and replaces only the low 11
                // bits; an add of zero also lands here and leaves the value unchanged.
                CodedValue = (CodedValue & 0xFFFFF800) | (uint)minutes;
                return;
            }

            // Borrows hours. The day bits are kept, and an hour that is already 0 stays at 0.
            var hours = CodedValue >> 11 & 0x1F;
            // Example: 10:05 minus 20 gives -15, and one pass makes it 45 with hour 9, so 9:45;
            // from 0:10 minus 130, two passes leave 0:00.
            while (minutes < 0)
            {
                minutes += 60;
                if (hours > 0)
                {
                    hours--;
                }
            }
            this.CodedValue &= 0xFFFF0000;
            CodedValue = CodedValue | (hours << 11); // set hour
            CodedValue = CodedValue | (uint)minutes;
        }

        /// <summary>
        /// Writes year offset, month, day and hour as decimal digit pairs and drops minutes; year
        /// 24, March 15 at 9:xx gives 24031509.
        /// </summary>
        public int ToIntDate()
        {
            var yr = CodedValue >> 25;
            int month = (int)(CodedValue >> 21) & 0xF;
            int day = (int)(CodedValue >> 16) & 0x1F;
            int hour = (int)(CodedValue >> 11) & 0x1F;
            return (int)yr * 1000000 + month * 10000 + day * 100 + hour;
        }

        public CoarseDate(string dateStr, int hrsSkew)
        {
            // Layout is: %y%m%d%H%M
            // 0123456789
            if (dateStr.Length < 6)
            {
                // A string shorter than six characters cannot hold day, hour and minute, so it
                // becomes the FOREVER value.
                this.CodedValue = uint.MaxValue;
                return;
            }
            uint year, month, hour;
            int pos = 0;
            // Only a ten-character string carries year and month; any other length of six or more
            // takes them from Time.UtcNow and reads ddHHMM from its first six characters.
            if (dateStr.Length != 10)
            {
                year = (uint)(Time.UtcNow.Year - 2000);
                month = (uint)Time.UtcNow.Month;
            }
            else
            {
                year = UInt32.Parse(dateStr.Substring(pos, 2));
                pos += 2;
                month = UInt32.Parse(dateStr.Substring(pos, 2));
                pos += 2;
            }

            // UInt32.Parse throws FormatException when a two-character field is not numeric.
            var day = UInt32.Parse(dateStr.Substring(pos, 2));
            pos += 2;

            hour = UInt32.Parse(dateStr.Substring(pos, 2));
            pos += 2;

            var minute = UInt32.Parse(dateStr.Substring(pos, 2));

            if (hrsSkew != 0)
            {
                // We have a skewed hour & date
                var skewedHr = (int)hour + hrsSkew;
                // Example: "2403010130" with skew -3 gives hour -2, which becomes 22 on the
                // previous day; day 0 rolls back to February, and DaysInMonth(2024, 2) makes it
                // 24/02/29 22:30.
                if (skewedHr < 0)
                {
                    skewedHr += 24;
                    day--;
                    if (day < 1)
                    {
                        month--;
                        if (month < 1)
                        {
                            month = 12;
                            year--;
                        }
                        day = (uint)DateTime.DaysInMonth(2000 + (int)year, (int)month);
                    }
                }

                hour = (uint)skewedHr;
                // Example: "2312312330" with skew +2 gives hour 25, which becomes 1 on day 32;
                // that passes December's 31 days and becomes January 1 of year 24.
                if (hour >= 24)
                {
                    hour -= 24;
                    day++;
                    var daysInThisMonth =
                        DateTime.DaysInMonth(2000 + (int)year, (int)month);
                    if (day > daysInThisMonth)
                    {
                        day = 1;
                        month++;
                        if (month > 12)
                        {
                            month = 1;
                            year++;
                        }
                    }
                }
            }
            this.CodedValue = (year << 25) | (month << 21) | (day << 16) | (hour << 11) | minute;
        }

        public CoarseDate(uint year, uint month, uint day, uint hour, uint minute)
        {
            // Accepts either a year offset or a full year after 2000 and stores it as the offset.
            if (year > 2000)
            {
                year -= 2000;
            }

            this.CodedValue = year << 25;

            this.CodedValue += month << 21;

            this.CodedValue += day << 16;

            this.CodedValue += hour << 11;

            this.CodedValue += minute;
        }

        public CoarseDate(DateTime? dt)
        {
            if (dt != null)
            {
                this.CodedValue = Compute(dt.Value);
            }
            else
            {
                // Zero is the IsNull marker, so a null input gives the N/A value.
                this.CodedValue = 0;
            }
        }

        public CoarseDate(DateTime dt)
        {
            this.CodedValue = Compute(dt);
        }

        static uint Compute(DateTime a)
        {
            // The year is stored as an offset from 2000 so it fits the year field at bit 25.
            var year = (uint)a.Year - 2000U;
            var month = (uint)a.Month;
            var day = (uint)a.Day;
            var hour = (uint)a.Hour;
            var minute = (uint)a.Minute;
            return (year << 25) + (month << 21) + (day << 16) + (hour << 11) + minute;
        }
        public int Minutes => (int)this.CodedValue & 0X7FF;

        public int FindPositiveMinutesDifference(CoarseDate time)
        {
            UInt64 diffPoint = time.CodedValue;
            UInt64 dstPoint = CodedValue;
            // With fields packed most significant first, a smaller coded value is an earlier time,
            // so an earlier argument yields 0.
            if (diffPoint < dstPoint)
            {
                return 0;
            }
            var year = (int)(CodedValue >> 25);
            var month1 = (int)(CodedValue >> 21) & 0XF;
            var day = (int)(CodedValue >> 16) & 0X1F;
            var hour = (int)(CodedValue >> 11) & 0X1F;
            var minute = (int)CodedValue & 0X7FF;


            var yr = (int)(time.CodedValue >> 25);
            var month = (int)(time.CodedValue >> 21) & 0XF;
            var dy = (int)(time.CodedValue >> 16) & 0X1F;
            var hr = (int)(time.CodedValue >> 11) & 0X1F;
            var mm = (int)time.CodedValue & 0X7FF;

            // Only one month boundary is bridged, by adding the length of this value's month to
            // the later day. Example: from March 31 23:50 to April 1 0:10, dy becomes 1 + 31 = 32,
            // dayDiff 1, hrDiff 1, and the result is 10 + 60 - 50 = 20 minutes.
            if (yr > year || month > month1)
            {
                var dayCnt = DateTime.DaysInMonth(year, month1);
                dy += dayCnt;
            }

            var dayDiff = dy - day;
            var hrDiff = hr + (dayDiff * 24) - hour;
            var pendingDiff = mm + (hrDiff * 60) - minute;
            return pendingDiff;
        }
    }
}
