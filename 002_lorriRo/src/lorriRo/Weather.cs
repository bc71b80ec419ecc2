/*
 * Resolves airport codes to coordinates from a binary station file, which is loaded once into
 * static parallel arrays on the first lookup. Keeps the forecast time, either live UTC or a time
 * the user set, and derives the METAR age thresholds from it, caching each for a few seconds. Maps
 * flight-rule categories to brushes, pens and text colors. The nested Taf class keeps each
 * forecast's change periods and builds a cached stub holding a sampled timeline of flight-rule
 * categories. Setting ForecastTimeUTC clears the cached thresholds and the TAF state in the
 * weather layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using lorriRo.Data;
using lorriRo.MapLayers;
using static lorriRo.NavDB;

namespace lorriRo
{
    public partial class Weather
    {
        /// <summary>
        /// Static lookup tables for reporting stations. Four-letter codes are looked up in the
        /// entry arrays and three-letter codes in the location arrays, and each array pair shares
        /// its index.
        /// </summary>
        public class ReportingStationsKludge
        {
            public struct Entry
            {
                public String5 Name;
                public Coordinate Location;

                /// <summary>
                /// Joins the looked-up text fragments with the name and location in a fixed order.
                /// </summary>
                public override string ToString()
                {
                    return StringTable.Lookup(16020) + Name.Value + StringTable.Lookup(47853) + Location + StringTable.Lookup(36248);
                }
            }

            /// <summary>
            /// Filled by LoadStationData. A null value means nothing has been loaded yet, and both
            /// lookup methods test this field before they scan.
            /// </summary>
            static uint[] locationCodes;
            static Coordinate[] locations;
            /// <summary>
            /// Second table in the file. It is searched only by GetLocationByFourLetterCode.
            /// </summary>
            static uint[] entryCodes;
            static Coordinate[] entryLocations;

            /// <returns>Coordinate.Null if not found.</returns>
            public static Coordinate GetLocationByFourLetterCode(string code)
            {
                // Any length other than four returns Coordinate.Null before the file is touched.
                // Otherwise the code is encoded and scanned linearly, and the first matching index
                // wins.
                if (code.Length != 4)
                    return Coordinate.Null;

                if (locationCodes == null)
                    LoadStationData();
                var value = new String5(code).EncodedValue;
                var arr = entryCodes;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == value)
                        return entryLocations[i];
                }

                return Coordinate.Null;
            }

            /// <returns>Coordinate.Null if not found.</returns>
            public static Coordinate GetLocationByThreeLetterCode(string code)
            {
                bool checkLatitude;
                char junk;
                // A four-character code is reduced to its last three letters. Its first letter
                // sets the rule: 'K' accepts any match, 'P' and 'C' require the latitude check
                // below, and any other letter fails. Codes of any other length are encoded as they
                // are, with no check.
                if (code.Length == 4)
                {
                    junk = code[0];
                    code = code.Substring(1, 3);

                    if (junk == 'K')
                        checkLatitude = false;
                    else if (junk == 'P' || junk == 'C')
                        checkLatitude = true;
                    else
                    {
                        // Missing.
                        return Coordinate.Null;
                    }
                }
                else
                {
                    junk = '\0';
                    checkLatitude = false;
                }

                var value = new String5(code).EncodedValue;
                if (locationCodes == null)
                    LoadStationData();
                var arr = locationCodes;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == value)
                    {
                        Coordinate ret = locations[i];
                        // A 'C' prefix rejects matches whose latitude base units are below
                        // 82575360. A 'P' prefix rejects matches strictly between 49152000 and
                        // 98304000, so values exactly at either bound still pass.
                        if (checkLatitude)
                        {
                            if (junk == 'C')
                            {
                                if (ret.Latitude.BaseUnits < 82575360)
                                    return Coordinate.Null;
                            }
                            else if (ret.Latitude.BaseUnits < 98304000 && ret.Latitude.BaseUnits > 49152000)
                                return Coordinate.Null;
                        }
                        return ret;
                    }
                }
                return Coordinate.Null;
            }

            public ReportingStationsKludge()
            {
            }

            static string dataFilePath = Constants.DataDir + StringTable.Lookup(16055);

            /// <summary>
            /// The file layout is an Int32 count followed by that many pairs, each a UInt32 code
            /// and a serialized Coordinate, then a second section with the same layout for the
            /// entry arrays. FileMode.Open throws if the file does not exist.
            /// </summary>
            private static void LoadStationData()
            {
                using (var fs = new FileStream(dataFilePath, FileMode.Open))
                using (var sr = new BinaryReader(fs))
                {
                    var count = sr.ReadInt32();
                    locationCodes = new uint[count];
                    locations = new Coordinate[count];
                    for (int i = 0; i < count; i++)
                    {
                        locationCodes[i] = sr.ReadUInt32();
                        locations[i] = Coordinate.FromDeserialization(sr);
                    }

                    count = sr.ReadInt32();
                    entryCodes = new uint[count];
                    entryLocations = new Coordinate[count];
                    for (int i = 0; i < count; i++)
                    {
                        entryCodes[i] = sr.ReadUInt32();
                        entryLocations[i] = Coordinate.FromDeserialization(sr);
                    }
                }
            }

        }

        static CoarseDate agedThresholdValue;
        static Time agedThresholdExpiry;
        /// <summary>
        /// Recomputed at most once every 15 seconds of application time, and it also refreshes
        /// MaxDateThreshold as a side effect. For example, with a forecast time of 12:00 the
        /// threshold becomes 10:45 and MaxDateThreshold becomes 16:00.
        /// </summary>
        public static CoarseDate MetarAgedThreshold
        {
            get
            {
                if (Time.ApplicationTime.Milliseconds > agedThresholdExpiry.Milliseconds)
                {
                    agedThresholdValue = new CoarseDate(ForecastTimeUTC - TimeSpan.FromMinutes(75));
                    MaxDateThreshold = new CoarseDate(ForecastTimeUTC + TimeSpan.FromHours(4));
                    agedThresholdExpiry = Time.ApplicationTime + Time.FromSeconds(15);
                }
                return agedThresholdValue;
            }
        }

        static CoarseDate expiredThresholdValue;
        static Time expiredThresholdExpiry;
        /// <summary>
        /// Four hours before the forecast time, recomputed at most every 30 seconds. For example, a
        /// forecast time of 12:00 gives 08:00.
        /// </summary>
        public static CoarseDate MetarExpiredThreshold
        {
            get
            {
                if (Time.ApplicationTime.Milliseconds > expiredThresholdExpiry.Milliseconds)
                {
                    expiredThresholdValue = new CoarseDate(ForecastTimeUTC - TimeSpan.FromHours(4));
                    expiredThresholdExpiry = Time.ApplicationTime + Time.FromSeconds(30);
                }
                return expiredThresholdValue;
            }
        }

        /// <summary>
        /// Setting both expiries to zero makes the next read of either threshold recompute it,
        /// because any later application time compares greater.
        /// </summary>
        public static void InvalidateThresholds()
        {
            agedThresholdExpiry.Milliseconds = 0;
            expiredThresholdExpiry.Milliseconds = 0;
        }

        static DateTime forecastTimeUtcValue;

        /// <summary>
        /// Written only by the MetarAgedThreshold getter, so it goes stale if that property is
        /// never read.
        /// </summary>
        public static CoarseDate MaxDateThreshold;

        /// <summary>
        /// Zero ticks means live time, and the getter then returns Time.UtcNow. A nonzero stored
        /// value is returned as is.
        /// </summary>
        public static DateTime ForecastTimeUTC
        {
            get
            {
                if (forecastTimeUtcValue.Ticks != 0)
                {
                    return forecastTimeUtcValue;
                }
                return Time.UtcNow;
            }
            set
            {
                if (value == forecastTimeUtcValue)
                    return;
                forecastTimeUtcValue = value;
                // A manual time is stored one minute later than the value given. A zero value goes
                // back to live mode and clears IsManualForecastTime.
                IsManualForecastTime = value.Ticks != 0;
                if (IsManualForecastTime)
                {
                    forecastTimeUtcValue += TimeSpan.FromMinutes(1);
                }
                ForecastTimeUTC_Coarse = new CoarseDate(forecastTimeUtcValue);
                // The thresholds and the layer's TAFs depend on the forecast time, so they are
                // invalidated after every real change.
                InvalidateThresholds();
                WeatherLayer.InvalidateTafs();
            }
        }

        /// <summary>
        /// Time in UTC for forecast weather.
        /// </summary>
        public static CoarseDate ForecastTimeUTC_Coarse;

        public static bool IsManualForecastTime;

        /// <summary>
        /// Six brushes in category order from NotSet through LIFR, so anything indexing this array
        /// must keep that order.
        /// </summary>
        internal static ThemeBrush[] frStyles = new ThemeBrush[]
        {
            ThemeBrush.GetOrCreateFromIColor (iColors.UI.WeatherFR.NotSet),
            ThemeBrush.GetOrCreateFromIColor (iColors.UI.WeatherFR.Unknown),
            ThemeBrush.GetOrCreateFromIColor (iColors.UI.WeatherFR.VFR),
            ThemeBrush.GetOrCreateFromIColor (iColors.UI.WeatherFR.MVFR),
            ThemeBrush.GetOrCreateFromIColor (iColors.UI.WeatherFR.IFR),
            ThemeBrush.GetOrCreateFromIColor (iColors.UI.WeatherFR.LIFR),
        };

        private static iColor otherFRColor = new iColor(iColors.Red_Dim, iColors.Red_Dark);
        private static iColor mvfrColor = new iColor(iColors.Blue_Dim, iColors.Blue_Dark);

        /// <summary>
        /// Pens in the same six-entry order as frStyles.
        /// </summary>
        internal static ThemedPen[] frLayerStyles = new ThemedPen[]
        {
            new ThemedPen (iColors.UI.WeatherFR.NotSet),
            new ThemedPen (iColors.UI.WeatherFR.Unknown),
            new ThemedPen (iColors.UI.WeatherFR.VFR),
            new ThemedPen (iColors.UI.WeatherFR.MVFR),
            new ThemedPen (iColors.UI.WeatherFR.IFR),
            new ThemedPen (iColors.UI.WeatherFR.LIFR),
        };

        /// <summary>
        /// MVFR sets the blue pair. IFR, LIFR and any other value fall to the default and set the
        /// red pair.
        /// </summary>
        internal static void ApplyFRColor(ControlBase obj, FRType frType)
        {
            switch (frType)
            {
                // NOTSET, UNKNOWN and VFR leave textColor as it already was.
                case FRType.NOTSET:
                case FRType.VFR:
                case FRType.UNKNOWN:
                    break;
                case FRType.MVFR:
                    obj.textColor = mvfrColor;
                    break;
                default:
                    obj.textColor = otherFRColor;
                    break;
            }
        }

        public partial class Taf : IDataFileItem<Taf.Stub, Taf>, IHasBoundingRegion, IHasByteSize
        {
            /// <summary>
            /// A TAF record stored in a DataFile with stub headers. Its change periods set its
            /// validity window, and ToStub condenses them into a sampled flight-rule timeline.
            /// </summary>
            public static int DataFileFormatVersion;

            static object dataLock = new object();
            public static string TafsPath;

            protected static DataFile<Stub, Taf> s_TafData;
            /// <summary>
            /// If the file is missing, an empty data file is created first. The instance is then
            /// opened once, using a check, lock and recheck, so concurrent callers share a single
            /// DataFile.
            /// </summary>
            public static DataFile<Stub, Taf> Data
            {
                get
                {
                    if (!File.Exists(TafsPath))
                    {
                        DataFile<Stub, Taf>.CreateFromData(TafsPath, new Stub.Serializer(),
                            DataFileFormatVersion, null, new List<Taf>(), false);
                    }
                    if (s_TafData == null && File.Exists(TafsPath))
                    {
                        lock (dataLock)
                        {
                            if (s_TafData == null && File.Exists(TafsPath))
                            {
                                s_TafData = new DataFile<Stub, Taf>(TafsPath, new Stub.Serializer(), null, DataFileFormatVersion, false);
                                s_TafData.Uses4CharacterID = true;
                            }
                        }
                    }
                    return s_TafData;
                }
            }

            public static int DeserializeCount;

            public String5 AirportID;
            public Change[] Changes;
            public CoarseDate PostedDate_UTC;

            public Coordinate Location;
            public CoarseDate ValidStart_UTC;
            public CoarseDate ValidEnd_UTC;

            /// <summary>
            /// Invalidate with -1
            /// </summary>
            int activeChangeExpiry = -1;
            Change activeChangeCache;
            /// <summary>
            /// One static buffer shared by every instance and overwritten on each stub build, so
            /// building stubs from several threads at once would mix their samples.
            /// </summary>
            static FRType[] frCache = new FRType[100];
            Stub stubCache;
            byte[] rawTafBytes;
            static int instanceCount;

            public Taf()
            {
                instanceCount++;
            }

            Coordinate IDataFileItem<Stub, Taf>.Location => Location;

            public Stub ToStub()
            {
                return ToStub(false);
            }

            /// <summary>
            /// Builds the stub once and returns the cached copy afterwards, whatever the value of
            /// fast. A stub whose AirportID encodes to zero counts as not built yet.
            /// </summary>
            public Stub ToStub(bool fast)
            {
                if (stubCache.AirportID.EncodedValue != 0)
                    return stubCache;
                stubCache = new Stub();
                stubCache.PostedDate_UTC = PostedDate_UTC;
                stubCache.Location = Location;
                stubCache.StartTimeUTC = ValidStart_UTC;
                stubCache.EndTimeUTC = ValidEnd_UTC;
                stubCache.AirportID = AirportID;

                FRType res = FRType.UNKNOWN;

                // Sampling starts 15 minutes after the valid start. Only the first sample that
                // passes ValidEnd_UTC is clamped to ValidEnd_UTC, and later samples keep their
                // real times.
                var start = ValidStart_UTC.ToNullableDate().Value + TimeSpan.FromMinutes(15);
                var clamped = false;

                var hrs = 100;
                if (fast)
                    hrs = 60;

                for (int i = 0; i < hrs; i++)
                {
                    CoarseDate date = new CoarseDate(start + TimeSpan.FromMinutes(30 * i));
                    if (date.CodedValue > ValidEnd_UTC.CodedValue && !clamped)
                    {
                        clamped = true;
                        date = ValidEnd_UTC;
                    }
                    var m = FindChangeAt(date);
                    var fr = m != null ? m.FR : FRType.UNKNOWN;
                    frCache[i] = fr;

                    // In the full mode, sample indexes 0 to 11 are half-hour steps. From index 12
                    // on, each sample fills two slots and the loop skips an index, so samples fall
                    // hourly. That gives 12 plus 44 samples, the last at start plus 49 hours.
                    if (!fast)
                    {
                        if (i >= 12)
                        {
                            i++;
                            frCache[i] = fr;
                        }
                    }
                    res = fr;
                }
                // The fast mode takes 60 half-hour samples, or 30 hours, and pads slots 60 to 99
                // with the last category found.
                if (fast)
                {
                    for (int j = hrs; j < 100; j++)
                        frCache[j] = res;
                }
                stubCache.SetFRs(frCache);

                return stubCache;
            }

            public Stub CreateHeader()
            {
                return this.ToStub();
            }

            public override string ToString()
            {
                return StringTable.Lookup(16027) + (string)AirportID + StringTable.Lookup(36245) + Changes.Length + StringTable.Lookup(36248);
            }

            /// <summary>
            /// A match is exact only when the search bytes, converted through String5, equal the
            /// airport ID as strings. Anything else returns None.
            /// </summary>
            public MatchType IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult)
            {
                var s = new String5(StaticString.ConvertBytesToString(searchText));
                if ((string)s == (string)AirportID)
                    return MatchType.Exact;
                return MatchType.None;
            }

            /// <summary>
            /// Invalidates the ActiveChange cache.
            /// </summary>
            public void InvalidateActiveChange()
            {
                activeChangeExpiry = -1;
            }

            public string RawTaf
            {
                get
                {
                    // Reading this before RawTaf has been set throws, because the byte array is
                    // still null.
                    return ASCIIEncoding.ASCII.GetString(rawTafBytes, 0, rawTafBytes.Length);
                }
                set
                {
                    rawTafBytes = ASCIIEncoding.ASCII.GetBytes(value);
                }
            }

            public string RawTafDelimited
            {
                get
                {
                    var s = RawTaf;
                    // The five replacements run only when the marker string is absent, and they
                    // run in the order listed.
                    if (!s.Contains(StringTable.Lookup(46321)))
                    {
                        s = s.Replace(StringTable.Lookup(16096), StringTable.Lookup(16104))
                        .Replace(StringTable.Lookup(16114), StringTable.Lookup(16122))
                        .Replace(StringTable.Lookup(16068), StringTable.Lookup(16075))
                        .Replace(StringTable.Lookup(16084), StringTable.Lookup(16090))
                        .Replace(StringTable.Lookup(14626), StringTable.Lookup(14630));
                    }
                    return s;
                }
            }

            long IHasByteSize.GetByteSize()
            {
                // The size is a fixed sum of field sizes, plus the owned Changes list and the raw
                // text bytes.
                return ByteSize.CalculateSize(this, 4L + ByteSize.OfListOwned(Changes, true) + 8L + 12L + 4L + 4L + 4L + 12L + rawTafBytes.Length);
            }

            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                return new GeoRectangle(Location, Location);
            }

            public Change ActiveChange
            {
                get
                {
                    // Cached per instance. For example, a value computed at minute 10 sets the
                    // expiry to 11, so it is reused through minute 11 and recomputed at minute 12.
                    var mnt = Time.MinutesSinceStartup;
                    if (mnt > activeChangeExpiry)
                    {
                        // A manual forecast time takes priority over the current UTC time.
                        if (IsManualForecastTime)
                        {
                            activeChangeCache = FindChangeAt(new CoarseDate(Weather.ForecastTimeUTC));
                        }
                        else
                        {
                            activeChangeCache = FindChangeAt(Time.CoarseUtcNow);
                        }
                        activeChangeExpiry = Time.MinutesSinceStartup + 1;
                    }
                    return activeChangeCache;
                }
            }

            /// <summary>
            /// Returns the displayable FR type.
            /// </summary>
            public FRType ActiveFR
            {
                // Taken from the full stub built by ToStub, so the first read pays for the
                // 100-slot sampling.
                get
                {
                    return this.ToStub().ActiveFR;
                }
            }

            public string ToNiceString()
            {
                var sb = new StringBuilder();
                var first = true;
                if (Changes.Length == 0)
                    return "";
                // The local-time day of the first change's start is passed to every change's
                // formatter, and a blank line separates the changes.
                var ss = Changes[0].ValidStart_UTC.GetFullDateTime();
                ss = ss.ToLocalTime();
                var d = ss.Day;
                for (int i = 0; i < Changes.Length; i++)
                {
                    var change = Changes[i];
                    if (!first)
                        sb.AppendLine();
                    first = false;
                    sb.AppendLine(change.ToNiceString(d, true, true));
                }

                return sb.ToString();
            }

            /// <summary>
            /// Returns false if Changes is null or empty, or if the first change has no start or no
            /// end. Otherwise it copies the first change's window to the TAF's validity window.
            /// </summary>
            public bool Finishup()
            {
                if (Changes == null)
                    return false;
                if (Changes.Length == 0)
                    return false;
                var first = Changes[0];
                if (!first.ValidStart_UTC.HasValue)
                    return false;
                if (!first.ValidEnd_UTC.HasValue)
                    return false;
                ValidStart_UTC = first.ValidStart_UTC;
                ValidEnd_UTC = first.ValidEnd_UTC;
                return true;
            }
        } // Taf class

    }
}
