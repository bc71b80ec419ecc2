/*
 * Keeps a process-wide clock as milliseconds since startup, advanced from Environment.TickCount,
 * alongside cached local and UTC wall-clock readings that can carry an offset learned online.
 * UpdateApplicationTime is called repeatedly; each call adds the tick delta to ApplicationTime
 * and, once a short countdown runs out, refreshes Now, UtcNow and CoarseUtcNow through
 * UpdateDateTimeNow. SynchOnlineUtcTime starts a background thread that fetches UTC from a web
 * service and hands it to SetActualUTC, which stores the difference as TimeZoneAdjustment. That
 * adjustment is shared by every later wall-clock reading and by ToDateTime and ToUtcDateTime, and
 * is dropped when a jump of the system clock is detected. The struct itself is a millisecond value
 * with conversions, display formats and arithmetic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;

namespace lorriRo
{
    /// <summary>Time is based on milliseconds since application startup.
    /// </summary>
    public struct Time
    {
        /// <summary>
        /// Captured once by the static constructor; ToDateTime and ToUtcDateTime count forward from
        /// these stamps.
        /// </summary>
        static public readonly DateTime StartupDateTime;            // Application startup in local time.
        static public readonly DateTime StartupDateTimeUtc;         // Application startup in UTC.
        /// <summary>
        /// A mutable static struct, so UpdateApplicationTime changes its Milliseconds field in
        /// place.
        /// </summary>
        static public Time ApplicationTime;                         // Application time in milliseconds.  1 sec = 1000.
        static public DateTime Now;                                 // Current local time.  Var is updated by UpdateDateTimeNow().
        static public DateTime UtcNow;                              // Current UTC time.    Var is updated along with Now.
        static public CoarseDate CoarseUtcNow;                      // Current coarse UTC time.    Var is updated along with Now.
        static public int MinutesSinceStartup;                      // Var is updated everytime UpdateApplicationTime() is called.

        /// <summary>
        /// Offset added to native clock readings once an online UTC time differs enough; zero when
        /// no correction is active.
        /// </summary>
        static private TimeSpan TimeZoneAdjustment;
        /// <summary>
        /// Half the size of the active offset in whole seconds; zero means no offset.
        /// UpdateDateTimeNow also uses it as the size of clock jump that cancels the offset.
        /// </summary>
        static private int UtcTimeSeconds;
        static public bool IsStartupComplete = false;
        static private bool IsTimeInfoLogged;
        /// <summary>
        /// Native UTC reading from the previous UpdateDateTimeNow call, compared with the next
        /// reading to spot a clock change.
        /// </summary>
        static private DateTime PreviousReportedUtcTime = System.DateTime.MinValue;
        static private int PreviousSystemTickCount;
        /// <summary>
        /// Counted down in milliseconds by UpdateApplicationTime, so with the reset value of 120
        /// the wall clock is re-read about every 120 ms.
        /// </summary>
        static private int UtcSynchCountDown;                       // Resynchs the UTC time when this counts down to zero.
        private const int DateTimeCountDown = 120;
        /// <summary>
        /// As declared it is null, so the debug shift in GetNativeTimeNow and GetNativeUtcNow is
        /// not applied.
        /// </summary>
        static private readonly TimeSpan? DebugUtcOffSet = null;
        /// <summary>
        /// Cache from a time-zone name to the short name built by TimeZoneName.
        /// </summary>
        static private readonly Dictionary<string, string> TimeZoneNames = new Dictionary<string, string>();

        public static readonly Time MaximumValue = FromMilliseconds(long.MaxValue);
        public static readonly Time MinimumValue = FromMilliseconds(-8640000000L);
        public static readonly Time Zero = FromMilliseconds(0L);

        [XmlAttribute("msec")]
        public long Milliseconds;

        /// <summary>
        /// Sentinel for "no time"; IsNull and IsValid compare against the same value, and
        /// DisplayHHMMSS prints it as "Null".
        /// </summary>
        public static readonly Time Null = FromMilliseconds(long.MinValue);
        private const long NullMilliseconds = long.MinValue;

        public const long MillisecondsPerSecond = 1000L;
        public const long MillisecondsPerMinute = 60000L;
        public const long MillisecondsPerHour = 3600000L;
        public const double SecondsPerMillisecond = 0.001;
        public const double MinutesPerMillisecond = 1.6666666666666667e-05;
        public const double HoursPerMillisecond = 2.7777777777777776e-07;

        public static readonly Time MaxTime = new Time(long.MaxValue);

        /// <summary>
        /// Set only by SynchUtcThread after a successful online reading; cleared when a clock jump
        /// drops the offset.
        /// </summary>
        static private bool IsUtcSynchingDone;
        /// <summary>
        /// Once set it is never cleared, so the large-offset branch in SetActualUTC runs at most
        /// once per process.
        /// </summary>
        static private bool IsTimeSnatched;


        /// <summary>
        /// Static field initializers run before this body, so Zero exists when ApplicationTime is
        /// set. Taking the tick baseline here makes the first UpdateApplicationTime call measure
        /// from class load.
        /// </summary>
        static Time()
        {
            PreviousSystemTickCount = Environment.TickCount;
            ApplicationTime = Zero;
            StartupDateTime = GetNativeTimeNow();
            StartupDateTimeUtc = GetNativeUtcNow();
            UpdateDateTimeNow();
        }


        public static DateTime CreateDateTime(long ticks, string reason)
        {
            // Ticks outside zero to the fixed upper bound are logged and clamped rather than
            // passed on, so the DateTime constructor is not given a negative count.
            if (ticks > 946392768000000000L || ticks < 0)
            {
                // Falls back to a warning whenever Log.ErrorLimited returns false.
                if (!Log.ErrorLimited("Time.CreateDateTime() - ticks out of range", ticks, reason))
                {
                    Log.Warn("Time.CreateDateTime() - ticks out of range", ticks, reason);
                }
                ticks = MathUtil.Clamp(ticks, 0L, 946392768000000000L);
            }
            return new DateTime(ticks);
        }


        static private void UpdateDateTimeNow()
        {
            DateTime nativeTimeNow = GetNativeTimeNow();
            DateTime nativeUtcNow = GetNativeUtcNow();

            // With no online offset, the cached values are the native clock as read.
            if (UtcTimeSeconds == 0)
            {
                Now = nativeTimeNow;
                UtcNow = nativeUtcNow;
            }
            else
            {
                // Successive calls are normally about 120 ms apart, so a large gap between native
                // readings means the system clock itself moved.
                int diffSeconds = (int) Math.Abs( (nativeUtcNow - PreviousReportedUtcTime).TotalSeconds);
                // Both limits must be passed. With a 2-hour offset, UtcTimeSeconds is 3600, so a
                // 7200-second clock correction drops the offset but a 300-second one keeps it.
                // With a 4-minute offset, the 180-second floor still applies.
                if (diffSeconds >= UtcTimeSeconds && diffSeconds >= 180)
                {   // The system clock was changed -> drop the online time correction.
                    TimeZoneAdjustment = TimeSpan.Zero;
                    UtcTimeSeconds = 0;
                    IsUtcSynchingDone = false;
                    Log.Warn("Time.UpdateDateTimeNow() - System clock changed, online time offset dropped", diffSeconds);
                    if (AppContext.MapEventRouter.MessageView != null)
                    {
                        AppContext.MapEventRouter.MessageView.AddMessage(5.0, "TIME MISMATCH - Startup timing service to insure accurate time of day");
                    }
                }
                Now = nativeTimeNow + TimeZoneAdjustment;
                UtcNow = nativeUtcNow + TimeZoneAdjustment;
            }

            // Recomputed on every refresh so the coarse value follows UtcNow including any offset.
            CoarseUtcNow = new CoarseDate(UtcNow);

            // Stores the raw native reading, not the adjusted one, so the next jump test compares
            // native with native.
            PreviousReportedUtcTime = nativeUtcNow;

            // Resets the countdown that UpdateApplicationTime decrements, so any caller of this
            // method also postpones the next periodic refresh.
            UtcSynchCountDown = DateTimeCountDown;
        }


        public static void UpdateApplicationTime()
        {
            // Diagnostic dump of the host's time zone, written once after the first 2000 ms of
            // application time.
            if (!IsTimeInfoLogged && ApplicationTime.Milliseconds > 2000)
            {
                IsTimeInfoLogged = true;

                DateTime localTime = GetNativeTimeNow();
                DateTime utcTime = GetNativeUtcNow();
                DateTime utcTimeConverted = localTime.ToUniversalTime();
                TimeSpan diffUtc = localTime - utcTime;
                Log.Info("Time.UpdateApplicationTime() - Host-computer's time zone (IsDayLightSavings, DifferenceInUTC, Now local, Now UTC, Now converted):",
                    localTime.IsDaylightSavingTime(),
                    diffUtc,
                    localTime,
                    utcTime,
                    utcTimeConverted);
                System.TimeZoneInfo localZone = System.TimeZoneInfo.Local;
                Log.Info("Time.UpdateApplicationTime() - More info (IsAmbiguousTime, SupportsDaylightSavingTime, baseUtcOffset, daylightName, standardName, displayName):",
                    localZone.IsAmbiguousTime(localTime),
                    localZone.SupportsDaylightSavingTime,
                    localZone.BaseUtcOffset,
                    localZone.DaylightName,
                    localZone.StandardName,
                    localZone.DisplayName
                    );
            }

            int timeNow = Environment.TickCount;
            // An unchanged tick count means no time has passed, so the clock and countdown are
            // left as they are.
            if (timeNow == PreviousSystemTickCount)
            {
                return;
            }
            // Int subtraction wraps in unchecked code, so the delta stays correct when
            // Environment.TickCount rolls over from int.MaxValue to negative values.
            int millisecondsPassed = timeNow - PreviousSystemTickCount;
            PreviousSystemTickCount = timeNow;
            ApplicationTime.Milliseconds += millisecondsPassed;
            UtcSynchCountDown -= millisecondsPassed;
            MinutesSinceStartup = (int)(ApplicationTime.Milliseconds >> 16);

            if (UtcSynchCountDown <= 0)
            {
                UpdateDateTimeNow();                    // Check that the DateTime is still correct.
            }
        }


        /// <summary>Get the local time on this system, shifted by the debug offset if one is set.
        /// </summary>
        public static DateTime GetNativeTimeNow()
        {
            DateTime local = DateTime.Now;
            if (DebugUtcOffSet != null)
            {   // This is here for debugging time issues.
                local = local + DebugUtcOffSet.Value;
            }
            return local;
        }

        public static string TimeZoneName(DateTime dt)
        {
            // The daylight or standard name is chosen by whether dt falls in daylight saving time
            // for the current zone.
            string m = TimeZone.CurrentTimeZone.IsDaylightSavingTime(dt) ? TimeZone.CurrentTimeZone.DaylightName : TimeZone.CurrentTimeZone.StandardName;

            string n;
            if (TimeZoneNames.TryGetValue(m, out n))
            {
                return n;
            }
            // Names under five characters are kept as they are; longer ones become the first
            // letter of each word, so "Pacific Standard Time" gives "PST". Empty pieces from
            // repeated spaces are skipped.
            if (m.Length < 5)
            {
                n = m;
            }
            else
            {
                n = "";
                string[] sa = m.Split(' ');
                for (int i = 0; i < sa.Length; ++i)
                {
                    string s = sa[i];
                    if (s.Length < 1)
                        continue;
                    n += s.Substring(0, 1);
                }
            }
            // Reached only on a cache miss, so the key is new and Add does not throw for a
            // duplicate.
            TimeZoneNames.Add(m, n);
            return n;
        }

        /// <summary>Get the UTC time on this system, shifted by the debug offset if one is set.
        /// </summary>
        public static DateTime GetNativeUtcNow()
        {
            DateTime utc = DateTime.UtcNow;
            if (DebugUtcOffSet != null)
            {   // This is here for debugging time issues.
                utc = utc + DebugUtcOffSet.Value;
            }
            return utc;
        }


        #region Construction

        #region DateTime Conversions
        /// <summary>Returns local "Now" as system time on the computer.
        /// </summary>
        public DateTime ToDateTime()
        {
            // Uses the current TimeZoneAdjustment, so the same Time converts to a different
            // DateTime after an online offset changes.
            return(StartupDateTime + TimeZoneAdjustment).AddMilliseconds(Milliseconds);
        }

        public DateTime ToUtcDateTime()
        {
            return (StartupDateTimeUtc + TimeZoneAdjustment).AddMilliseconds(Milliseconds);
        }
        #endregion

        #region To...
        public double ToHours()
        {
            // The extra 0.01 ms keeps exact values from truncating low. For example, 3600000 ms
            // gives slightly over 1.0, so (int)ToHours() is 1 rather than 0.
            return (Milliseconds + .01) * HoursPerMillisecond;  // Add .01 to eliminate rounding error
        }

        public double ToMinutes()
        {
            return (Milliseconds + .01) * MinutesPerMillisecond;
        }

        public double ToSeconds()
        {
            return (Milliseconds + .01) * SecondsPerMillisecond;
        }
        #endregion

        #region Constructors
        public Time(long milliseconds)
        {
            Milliseconds = milliseconds;
        }
        #endregion

        public override string ToString()
        {
            return DisplayString();
        }

        public string DisplayString()
        {
            return "Time:" + DisplayHHMMSS(false, false) + " ";
        }

        /// <summary>Display the time in hours, minutes and seconds.  Below 2 minutes (unless stopAtMinutes is set) return the
        /// number of seconds with fractions of a second.  With stopAtMinutes the value is rounded to the nearest minute.
        /// </summary>
        public string DisplayHHMMSS(bool stopAtMinutes, bool shorten)
        {
            string sign = "";
            // Checked before the sign branch because negating long.MinValue would overflow and
            // recurse forever.
            if (Milliseconds == long.MinValue) return "Null";

            if (Milliseconds < 0)
            {
                sign = "-";
                // The recursive call formats the positive value with an empty sign, and the minus
                // is prefixed once here.
                return sign + new Time(-Milliseconds).DisplayHHMMSS(stopAtMinutes, shorten);   // Format a positive copy.  The negative is saved in sign.
            }

            if (Milliseconds < MillisecondsPerSecond)                          // Less than a second -> return something like "nnnms"
                return sign + Milliseconds + "ms";

            // Precision falls as the value grows. 75000 ms gives "75sec", 12345 ms gives
            // "12.3sec", 2345 ms gives "2.34sec", and 1005 ms gives "1.005sec".
            if (Milliseconds < 2 * MillisecondsPerMinute && !stopAtMinutes)                    // Less than a 120 seconds -> return something like "nn.nnsec"
            {
                long seconds = Milliseconds / MillisecondsPerSecond;
                long milliseconds = Milliseconds - MillisecondsPerSecond * seconds;
                if (seconds >= 60)
                {
                    return sign + seconds + "sec";
                }
                else if (seconds >= 10)
                {
                    return sign + seconds + "." + (milliseconds / 100).ToString("0") + "sec";
                }
                else if (seconds >= 2)
                {
                    return sign + seconds + "." + (milliseconds / 10).ToString("00") + "sec";
                }
                else
                {
                    return sign + seconds + "." + milliseconds.ToString("000") + "sec";
                }
            }

            long hours = Milliseconds / MillisecondsPerHour;
            // The remainder is under one hour, so it fits in an int.
            int remainder = (int)(Milliseconds - hours * Time.MillisecondsPerHour);
            int minutes = remainder / (int)Time.MillisecondsPerMinute;
            remainder -= minutes * (int)Time.MillisecondsPerMinute;
            int seconds2 = remainder / (int)Time.MillisecondsPerSecond;

            if (stopAtMinutes)
            {
                // Rounds to the nearest minute, carrying into hours. For example, 59 min 59 s
                // becomes minutes 60, then 0 with hours 1, giving "1hr 00m", or "1:00" when
                // shorten is set.
                if (seconds2 >= 30)
                {
                    minutes += 1;
                    if (minutes >= 60)
                    {
                        minutes -= 60;
                        hours++;
                    }
                }

                if (hours > 0)
                {
                    if (shorten)
                    {
                        return sign + hours + ":" + minutes.ToString("00");
                    }
                    else
                    {
                        return sign + hours + "hr " + minutes.ToString("00") + "m";
                    }
                }

                // Under a minute the rounded minute count would be 0, so seconds are shown
                // instead; 20000 ms with stopAtMinutes gives "20sec".
                if (minutes == 0 && seconds2 > 0)
                {
                    return sign + seconds2 + "sec";
                }

                return sign + minutes + "min";
            }
            else
            {
                // Full form such as "01:02:03", reached only when stopAtMinutes is false and the
                // value is at least two minutes.
                return sign + hours.ToString("00") + ":" + minutes.ToString("00") + ":" + seconds2.ToString("00");
            }
        }

        /// <summary>Returns a string of the form "Hrs:Min"
        /// <para>Note that One hour equals 3600000 milliseconds.
        /// </para>
        /// </summary>
        public string HrsMinDisplayString()
        {
            double time = ToHours();
            int i = (int)time;
            // Both parts are truncated, not rounded. 5400000 ms gives 1.5 h, shown as "01hr30m";
            // 1800000 ms gives "30min".
            int j = (int)((time - (double)i) * 60.0);
            if (i == 0 && j == 0)
            {
                // A single space, not an empty string, is returned for values under one minute.
                return " ";
            }
            if (i == 0)
            {
                return j.ToString("00") + "min";
            }
            else
            {
                return i.ToString("00") + "hr" + j.ToString("00") + "m";
            }

        }

        /// <summary>Convert the milliseconds to a string in the form "h:mm" (the value is rounded to the nearest minute),
        /// or "m:ss" when the time is less than an hour.
        /// <para>Note that One hour equals 3600000 milliseconds.
        /// </para>
        /// </summary>
        public string ShortDisplayString()
        {
            double time = ToHours();

            if (time >= 0.9983333333333333)
            {                           // At least 59 min 54 sec
                // Adding half a minute before truncating rounds to the nearest minute. 5400000 ms
                // gives 1.5083 h, so i is 1 and k is 30, producing "1:30m".
                time += 0.008333333333333333;    // Add 30 seconds
                int i = (int)time;
                int k = (int)((time - (double)i) * 60.0);
                return i + ":" + k.ToString("00") + "m";
            }

            // NOTE :   Half a second compensates for truncation artifacts.
            time += 0.0001388888888888889;
            // Below the threshold the value is split into minutes and seconds. 90000 ms gives a
            // minute fraction of about 1.508, showing "1:30m".
            double minuteFraction = time * 60.0;
            int minutes = (int)minuteFraction;
            int seconds = (int)((minuteFraction - (double)minutes) * 60.0);
            return minutes + ":" + seconds.ToString("00") + "m";
        }
        #endregion

        #region CreateTime - Factory method.
        /// <summary>Generate a millisecond value since the reference time</summary>
        /// <param name="milliseconds"></param>
        /// <returns></returns>
        public static Time FromMilliseconds(long milliseconds)
        {
            return new Time(milliseconds);
        }

        public static Time FromSeconds(int seconds)
        {
            // The int is multiplied by a long constant, so the product is computed in long and
            // does not overflow int.
            return new Time(seconds * MillisecondsPerSecond);
        }

        public static Time FromSeconds(double seconds)
        {
            // The cast truncates toward zero, so 1.9999 seconds becomes 1999 ms.
            return new Time((long)(seconds * 1000));
        }

        public static Time FromMinutes(int minutes)
        {
            return new Time(minutes * MillisecondsPerMinute);
        }

        public static Time FromMinutes(double minutes)
        {
            return new Time((long)(minutes * 60000));
        }

        public static Time FromHours(int hours)
        {
            return new Time(hours * MillisecondsPerHour);
        }

        public static Time FromHours(double hours)
        {
            return new Time((long)(hours * 3600000));
        }
        #endregion

        #region Operators & Comparison
        public static Time operator +(Time left, Time right)
        {
            return new Time(left.Milliseconds + right.Milliseconds);
        }

        public static Time operator -(Time left, Time right)
        {
            return new Time(left.Milliseconds - right.Milliseconds);
        }

        public static bool operator >(Time left, Time right)
        {
            return left.Milliseconds > right.Milliseconds;
        }

        public static bool operator <(Time left, Time right)
        {
            return left.Milliseconds < right.Milliseconds;
        }

        public static bool operator >=(Time left, Time right)
        {
            return left.Milliseconds >= right.Milliseconds;
        }

        public static bool operator <=(Time left, Time right)
        {
            return left.Milliseconds <= right.Milliseconds;
        }
        #endregion

        #region Null and Valid
        /// <summary>
        /// The sentinel is the only invalid value; negative times other than long.MinValue count as
        /// valid.
        /// </summary>
        public bool IsNull { get { return Milliseconds == NullMilliseconds; } }
        public bool IsValid { get { return Milliseconds != NullMilliseconds; } }
        #endregion

        #region Up dating UTC Time 

        public static bool WasUtcSynchedOnline { get { return IsUtcSynchingDone; } }


        /// <summary>Try to synch the time from online.
        /// </summary>
        /// <returns>Returns true if the time was synched from online.</returns>
        public static bool TrySynchOnlineUtcTime(int maxTries)
        {
            // Each pass calls SynchOnlineUtcTime. A true result (no network or already synched)
            // ends the loop at once. Otherwise a fetch thread was started, and the loop sleeps 2 s
            // before testing the try limit and the flag that thread sets. With maxTries 3, it
            // waits at most about 6 s and starts at most three threads.
            int attempts = 1;
            while (true)
            {
                if(SynchOnlineUtcTime())
                {
                    break;
                }
                // Wait 2 seconds between attempts to get online UTC time.
                Thread.Sleep(2*1000);
                if (attempts >= maxTries)
                {
                    break;
                }
                if(WasUtcSynchedOnline) break;
                attempts++;
            }

            // Returns the flag, not the last call's result, so the no-network path still yields
            // false if no online sync ever succeeded.
            return WasUtcSynchedOnline;
        }

        /// <summary>Update the time from the time server.  Don't check too often since there is high latency.
        /// </summary>
        /// <returns>Returns false if a thread was started to get the time from the server.  
        /// Returns true if there is no network or the time was already synched.
        /// </returns>
        public static bool SynchOnlineUtcTime()
        {
            // Refreshes the cached wall-clock values first, which also resets the refresh
            // countdown.
            UpdateDateTimeNow();
            bool hasNetwork = Constants.IsNetworkCapable;
            if (hasNetwork)
            {
                if (IsUtcSynchingDone == false)
                {                    
                    // Returns before the thread's result is known; callers learn of success
                    // through WasUtcSynchedOnline or the TimeSynched event.
                    Application.ThreadHandler.CreateThread("SynchOnlineUtcTime", new Action(SynchUtcThread)).Start();
                    return false;
                }
            }
            return true;
        }

        /// <summary>Returns the actual timespan from UTC time to local time.  Positive if UTC time is before local time.
        /// </summary>
        public static TimeSpan GetLocalTimeOffset()
        {
            return Now-UtcNow;
        }

        /// <summary>Returns a string "UTCn" where the n is a the integer hours difference between local time and UTC (negative for times before UTC).
        /// </summary>
        /// <returns></returns>
        public static string GetTimeZoneUTCOffset()
        {
            // Rounded to whole hours, so a difference of minus 5 hours gives "UTC-5" and no
            // difference gives "UTC+0".
            TimeSpan ts = Now - UtcNow;
            int diff = (int)Math.Round(ts.TotalHours);
            return "UTC" + (diff < 0 ? "" : "+") + diff;
        }

        public static event Action TimeSyncAdjusted;
        public static event Action TimeSynched;
        public static TimeSpan SetActualUTC(string source, DateTime utcActual)
        {
            DateTime nativeUtcNow = GetNativeUtcNow();
            // Positive when the supplied UTC time is ahead of the native clock.
            TimeSpan diff = utcActual - nativeUtcNow;
            bool isOk = false;
            // Differences of 90 s or less are not treated as an error in the native clock.
            if (Math.Abs(diff.TotalSeconds) > 90.0)
            {
                // Measures how far the new difference is from the offset already in use. A later
                // reading within 60 s of the current offset leaves the offset unchanged. For
                // example, a 7200 s difference with no offset yet gives 7200, so a new offset is
                // applied.
                double fractionLeftOver = Math.Abs((diff - TimeZoneAdjustment).TotalSeconds);
                if (fractionLeftOver > 60.0)
                {
                    isOk = true;
                    Log.Warn("Time.SetActualUTC() - New Time Offset is:", nativeUtcNow, diff, utcActual, source, TimeZoneAdjustment);
                    UtcNow = utcActual;
                    TimeZoneAdjustment = diff;
                    // For a 7200 s difference this sets 3600, the jump size that UpdateDateTimeNow
                    // later treats as a system clock change.
                    UtcTimeSeconds = (int)Math.Abs(diff.TotalSeconds * 0.5);

                    // More than 14400 s away from the current offset on the first such call forces
                    // an immediate refresh and queues Log.ChangeFileName for the next tick.
                    bool doSnatch = !IsTimeSnatched && fractionLeftOver > 14400.0;     // More than 4 hours off
                    if(doSnatch)
                    {
                        IsTimeSnatched = true;
                        UpdateDateTimeNow();
                        Platform.Instance.ExecuteOnNextTick(new Action(Log.ChangeFileName));
                    }
                    // Runs 3 s later and reads TimeZoneAdjustment as it stands then.
                    // TimeSyncAdjusted fires only when the change exceeded 600 s.
                    Platform.Instance.ExecuteDelayedAction(FromSeconds(3), () =>
                    {
                        string snatched = doSnatch ? " snatched from network" : "";
                        if (AppContext.MapEventRouter.MessageView != null)
                        {
                            AppContext.MapEventRouter.MessageView.AddMessage(5.0, source + " time" + snatched + ", offset = " + (int)(TimeZoneAdjustment.TotalMinutes) + " minutes");
                        }
                        if (fractionLeftOver > 600.0)
                        {
                            if (TimeSyncAdjusted != null)
                            {
                                TimeSyncAdjusted();
                            }
                        }
                    });
                }
            }
            else
            {
                // A close reading cancels any active offset so the native clock is used again.
                if (UtcTimeSeconds != 0)
                {
                    isOk = true;
                    Log.Warn("Time.SetActualUTC() - time offset no longer needed", utcActual, TimeZoneAdjustment);
                    TimeZoneAdjustment = TimeSpan.Zero;
                    UtcTimeSeconds = 0;
                }
            }

            // Exceptions thrown by TimeSynched handlers are swallowed, so the refresh below still
            // runs.
            try
            {
                if (isOk)
                {
                    if(TimeSynched != null)
                    {
                        TimeSynched();
                    }
                }
            }
            catch { }

            CoarseUtcNow = new CoarseDate(UtcNow);

            Log.Info("Time.SetActualUTC() - before update (offset, Now, UtcNow):", TimeZoneAdjustment, Now, UtcNow);
            // Recomputes Now and UtcNow from native readings plus the new adjustment, replacing
            // the value stored into UtcNow above.
            UpdateDateTimeNow();
            Log.Info("Time.SetActualUTC() - after update (offset, Now, UtcNow):", TimeZoneAdjustment, Now, UtcNow);
            return TimeZoneAdjustment;

        }

        /// <summary>
        /// End of the wait window for the current request, in application time; Zero means no
        /// request is pending.
        /// </summary>
        static Time TimeStopWaitingForOnlineResponse;                            // Time to give up waiting on the UTC time

        /// <summary>Get the all important UTC time from the internet. Web servers have a very high latency.
        /// </summary>
        private static void SynchUtcThread()
        {
            if (!Globals.IsOnline)
            {
                return;
            }
            // Threads started by repeated TrySynchOnlineUtcTime passes return here while an
            // earlier request's 8-second window is still open.
            if (Time.ApplicationTime < TimeStopWaitingForOnlineResponse)
            {   // Still waiting on a previous request.
                return;
            }

            DateTime utc = new DateTime();
            HttpWebRequest request = null;
            try
            {
                Log.Info("Time.SynchUtcThread() - Opening web request for UTC time");
                request = (HttpWebRequest)WebRequest.Create("https://time.example/utc?" + AppContext.MapEventRouter.ServerQueryString());
                request.Timeout = 7000;                         // Wait 7 seconds
                // The 8-second window outlasts the 7-second request timeout, so overlapping
                // threads do not start a second request.
                TimeStopWaitingForOnlineResponse = Time.ApplicationTime + Time.FromSeconds(8);
                using (WebResponse response = request.GetResponse())
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    string respFromServer = reader.ReadToEnd();
                    reader.Close();
                    // Expects six dot-separated integer fields: year, month, day, hour, minute and
                    // second. A short or malformed reply throws and ends in the catch below
                    // without setting IsUtcSynchingDone.
                    string[] sar = respFromServer.Split('.');
                    int year = int.Parse(sar[0]);
                    int month = int.Parse(sar[1]);
                    int day = int.Parse(sar[2]);
                    int hour = int.Parse(sar[3]);
                    int minute = int.Parse(sar[4]);
                    int second = int.Parse(sar[5]);
                    utc = new DateTime(year, month, day, hour, minute, second);

                    // The parsed time is passed as the actual UTC under a fixed source label,
                    // which SetActualUTC shows in its user message.
                    Time.SetActualUTC("Orca Server", utc);
                    IsUtcSynchingDone = true;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Time.SyncUtcThread() - exception on response from UTC web server.", e.Message);
            }
            finally
            {
                // Always reopens the window, so the next attempt is not blocked after a failure or
                // timeout.
                TimeStopWaitingForOnlineResponse = Time.Zero;
            }
        }
        #endregion
    }
}
