/*
 * Tracks application time as a millisecond count that UpdateApplicationTime advances from
 * Environment.TickCount deltas, and wraps any millisecond value in a small serializable struct
 * with conversions, arithmetic and comparisons. The static constructor records the startup
 * wall-clock times, and ToDateTime and ToUtcDateTime add a value's milliseconds to them. Now and
 * UtcNow are cached clock readings, refreshed once at least 80 ms of application time have passed,
 * so they are only as fresh as the calls to UpdateApplicationTime.
 */
using System;
using System.Xml.Serialization;

namespace lorriRo
{
    public struct Time
    {
        /// <summary>
        /// The tick count seen by the previous update; each call measures elapsed time from it.
        /// </summary>
        private static int s_LastTickCount;

        public static Time ApplicationTime = Zero;

        [XmlAttribute("msec")]
        public long Milliseconds;

        public static readonly DateTime StartupDateTime;
        public static readonly DateTime StartupDateTimeUtc;

        public static DateTime Now;
        public static DateTime UtcNow;

        private static int s_MsecUntilNextTimeStampUpdate;
        private const int TimeStampUpdateIntervalMsec = 80;

        //	FACTORY FIELDS

        // NOTE: ushort and byte overflow, so they can wrap around, int and long don't overflow (in the range expected that is).
        // long.MaxValue	= 9223372036854775807			(that's a big nubmer).

        public static readonly Time MaximumValue = FromMilliseconds(Int64.MaxValue);
        public static readonly Time MinimumValue = FromMilliseconds(-8640000L);
        public static readonly Time Zero = FromMilliseconds(0L);

        /// <summary>
        /// Int64.MinValue marks an absent time; IsNull, IsValid and DisplayString test for it, and
        /// the operators treat it as an ordinary number.
        /// </summary>
        const long NullMillisecondsValue = Int64.MinValue;
        public static readonly Time Null = FromMilliseconds(NullMillisecondsValue);
        public static readonly Time MaxTime = new Time(Int64.MaxValue);

        //	CONSTANTS

        public const long MillisecondsPerSecond = 1000L;
        public const long MillisecondsPerMinute = 60000L;
		public const long MillisecondsPerHour = 60000L * 60L;

		public const double SecondsPerMillisecond = 0.001;
		public const double MinutesPerMillisecond = 1.0 / (60000);
		public const double HoursPerMillisecond   = 1.0 / (60000 * 60);

        static Time()
	    {
            s_LastTickCount = Environment.TickCount;
            // The initializer above reads Zero before Zero's own initializer has run, so
            // ApplicationTime is assigned again here once all fields are set.
            ApplicationTime = Zero;

            StartupDateTime = DateTime.Now;
            StartupDateTimeUtc = DateTime.UtcNow;
            _UpdateTimeStamps();
	    }

        public static void UpdateApplicationTime()
        {
            var tickCount = Environment.TickCount;
            if (tickCount == s_LastTickCount)
                return;

            // Plain int subtraction gives the right delta even when Environment.TickCount wraps
            // from int.MaxValue to negative values; for example, last 2147483640 and now
            // -2147483646 give 10.
            var msecElapsed = tickCount - s_LastTickCount;
            s_LastTickCount = tickCount;
            // ApplicationTime is a field, so this changes the shared static value in place and not
            // a copy.
            ApplicationTime.Milliseconds += msecElapsed;

            // Example: with 80 ms left, two updates of 50 ms leave 30 and then -20, so the second
            // one refreshes the timestamps and resets the countdown to 80.
            s_MsecUntilNextTimeStampUpdate -= msecElapsed;
            if (s_MsecUntilNextTimeStampUpdate <= 0)
                _UpdateTimeStamps();
        }

        private static void _UpdateTimeStamps()
	    {
            Now = DateTime.Now;
            UtcNow = DateTime.UtcNow;
	        s_MsecUntilNextTimeStampUpdate = TimeStampUpdateIntervalMsec;
        }

        public DateTime ToDateTime()
        {
	        var time = StartupDateTime;
	        // Adds this value to the local startup time captured in the static constructor; for
	        // example, 5000 ms gives startup plus 5 seconds.
	        var newTime =  time.AddMilliseconds(this.Milliseconds);
	        return newTime;
        }

        public DateTime ToUtcDateTime()
        {
	        var time = StartupDateTimeUtc;
	        var newTime =  time.AddMilliseconds(this.Milliseconds);
	        return newTime;
        }

        public double ToHours()
		{
			return Milliseconds * HoursPerMillisecond;
		}

		public double ToMinutes()
		{
			return Milliseconds * MinutesPerMillisecond;
		}

		public double ToSeconds()
		{
			return Milliseconds * SecondsPerMillisecond;
		}

        public Time(long milliseconds)
        {
            Milliseconds = milliseconds;
        }

	    public override string ToString()
	    {
		    return "Time(" + Milliseconds + " msec)";
	    }

        public string DisplayString()
	    {
		    if (Milliseconds == NullMillisecondsValue)
			    return "Time<Null>";
		    var negStr = (Milliseconds < 0) ? "-" : "";
		    // Values below one second, including every negative value, are shown in milliseconds.
		    if (Milliseconds < MillisecondsPerSecond)
			    return "Time(" + negStr + Milliseconds + " msec)";
	        var sec = (int) (Milliseconds / MillisecondsPerSecond);
	        // msec is zero-padded: 1005 ms shows as "1.005 sec".
	        var msec = (int) (Milliseconds - (1000 * sec));
		    return "Time(" + negStr + sec + "." + msec.ToString("D3") + " sec)";
	    }

		public static Time FromMilliseconds(long milliseconds)
		{
			return new Time(milliseconds);
		}

		/// <summary>
		/// Multiplying by the long constant widens to long, so large int counts do not overflow;
		/// the int minute and hour overloads work the same way.
		/// </summary>
		public static Time FromSeconds(int seconds)
		{
			return new Time(seconds * Time.MillisecondsPerSecond);
		}

		public static Time FromSeconds(double seconds)
		{
			// The cast truncates toward zero, so 1.9999 seconds becomes 1999 ms.
			return new Time((long)(seconds * 1000));
		}

        public static Time FromMinutes(int minutes)
		{
			return new Time(minutes * Time.MillisecondsPerMinute);
		}

		public static Time FromMinutes(double minutes)
		{
			return new Time((long)(minutes * 60000));
		}

	    public static Time FromHours(int hours)
		{
			return new Time(hours * Time.MillisecondsPerHour);
		}

		public static Time FromHours(double hours)
		{
			return new Time((long)(hours * 3600000));
		}

		#region Operators

		public static Time operator + (Time left, Time right)
		{
			return new Time(left.Milliseconds + right.Milliseconds);
		}

		public static Time operator - (Time left, Time right)
		{
			return new Time(left.Milliseconds - right.Milliseconds);
		}

		public static bool operator > (Time left, Time right)
		{
			return left.Milliseconds > right.Milliseconds;
		}

		public static bool operator < (Time left, Time right)
		{
			return left.Milliseconds < right.Milliseconds;
		}

		public static bool operator >= (Time left, Time right)
		{
			return left.Milliseconds >= right.Milliseconds;
		}

		public static bool operator <= (Time left, Time right)
		{
			return left.Milliseconds <= right.Milliseconds;
		}

	    #endregion Operators

		public bool IsNull
		{
			get { return this.Milliseconds == NullMillisecondsValue; }
		}

		public bool IsValid
		{
			get { return this.Milliseconds != NullMillisecondsValue; }
		}
    }
}
