/*
 * Holds one TAF change group in compact form and turns it into readable text. Change packs
 * visibility, wind, altimeter and probability into small fields, with 255 or short.MinValue
 * meaning "unset", and exposes them through nullable properties. Weather codes, cloud layers and
 * temperatures go into fixed slots (three, four and two) that the Add methods fill in order.
 * Visibility stores distance in twentieths of a mile, and FromMiles rounds more coarsely as
 * distance grows. ToNiceString joins the kind-specific validity phrase from HeaderDescription with
 * wind, visibility, weather and cloud lines, and FormatDayTime adds a day part only when the local
 * day changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Taf : Data.IDataFileItem<Taf.Stub, Taf>, IHasBoundingRegion, IHasByteSize
        {
            #region Parser and winds/temps/clouds

            public partial class Parser
            {
                public Parser()
                {
                }

                /// <summary>
                /// The pattern text is read from StringTable when the type is initialized, so a
                /// failed lookup or a bad pattern surfaces as a type initialization exception on
                /// the first use of Parser.
                /// </summary>
                private static Regex LikeRegex = new Regex(StringTable.Lookup(14531));

                private static readonly sbyte[] CodeTable = { 0, 1, 0, 1, 1, 1, 2, 1, 3, 1, 4, 1, 5, 1, 6, 1, 7, 1, 8, 1, 9, 1, 10, 1, 13, 1, 14, 2, 2, 15, 2, 11, 0, 2, 12, 0 };
            }

            // End parser


            public struct Visibility
            {
                /// <summary>
                /// Distance in twentieths of a mile: 0 means no value, 255 is the Max marker, and
                /// 1–254 cover 0.05 to 12.7 miles.
                /// </summary>
                public byte Miles20;
                /// <summary>
                /// For example, code 45 gives 2.25 miles and code 10 gives 0.5.
                /// </summary>
                public double Miles { get { return this.Miles20 * 0.05; } }
                public bool IsNull { get { return this.Miles20 == 0; } }
                public bool IsValid { get { return this.Miles20 != 0; } }
                public override String ToString()
                {
                    return this.Display;
                }
                public string Display
                {
                    get
                    {
                        // The special codes are matched first: 255 prints a fixed metric string
                        // instead of 12.75 miles, and 0 prints nothing so callers can test for an
                        // empty string.
                        switch (this.Miles20)
                        {
                            case 255:
                                return "11480M";
                            case 0:
                                return "";
                            default:
                                // The "#0.##" format drops trailing zeros, so code 10 prints
                                // "0.5SM" and code 40 prints "2SM".
                                return this.Miles.ToString("#0.##") + "SM";
                        }
                    }
                }

                public Visibility(byte miles20)
                {
                    this.Miles20 = miles20;
                }
                /// <summary>
                /// The step size grows with distance: 1/20 mile below 0.93, 1/4 mile up to 4, and
                /// 1/2 mile above that. Anything over 12 becomes Max.
                /// </summary>
                public static Visibility FromMiles(double miles)
                {
                    if (miles > 12)
                    {
                        return Max;
                    }
                    else if (miles < 0.93)
                    {
                        // With 0.5 miles, 0.5 × 20 = 10, which gives code 10. A value under 0.025
                        // rounds to 0, which reads back as null.
                        return new Visibility { Miles20 = (byte)Math.Round(miles * 20) };
                    }
                    else if (miles <= 4)
                    {
                        // With 2.3 miles, 2.3 × 4 = 9.2, which rounds to 9, and 5 × 9 gives code
                        // 45 (2.25 miles). Math.Round rounds halves to even by default, so 2.125 ×
                        // 4 = 8.5 becomes 8 and then code 40.
                        return new Visibility { Miles20 = (byte)((byte)5 * Math.Round(miles * 4)) };
                    }
                    else
                    {
                        // With 7.3 miles, 7.3 × 2 = 14.6, which rounds to 15, and 10 × 15 gives
                        // code 150 (7.5 miles). At 12, 2 × 12 = 24 gives code 240, still below the
                        // 255 marker.
                        return new Visibility { Miles20 = (byte)((byte)10 * Math.Round(miles * 2)) };
                    }
                }

                public static Visibility Max = new Visibility(255);
            }

            public partial class Change : IHasByteSize
            {
                public ChangeKind Kind;
                /// <summary>
                /// Holds the Visibility twentieth-of-a-mile code, where 0 means no visibility. It
                /// is the only field not set to a sentinel, so it starts at 0.
                /// </summary>
                byte VisibilityCode;
                /// <summary>
                /// A value of 255 marks every one of these byte fields as unset. The getters below
                /// return null for it.
                /// </summary>
                private byte WindSpeedCode = 255;
                private byte WindGustCode = 255;
                private byte WindDirectionCode = 255;
                /// <summary>
                /// short.MinValue stands for an unset altimeter, so any other short value,
                /// including 0, counts as real.
                /// </summary>
                private short AltimeterValue = short.MinValue;
                private byte ChangeFlags = 255;
                public CoarseDate FromDateTime_UTC;
                public CoarseDate ValidStart_UTC;
                public CoarseDate ValidEnd_UTC;
                public Weather.FRType FR;
                public Visibility Visibility
                {
                    // Exposed through the Visibility struct's twentieth-of-a-mile code held in
                    // VisibilityCode.
                    get { return new Visibility { Miles20 = this.VisibilityCode }; }
                    set { this.VisibilityCode = value.Miles20; }
                }
                public double VisibilityMiles
                {
                    get { return new Visibility { Miles20 = this.VisibilityCode }.Miles; }
                    // The setter rounds through FromMiles, so assigning 2.3 reads back as 2.25.
                    set { this.VisibilityCode = Visibility.FromMiles(value).Miles20; }
                }
                public int? WindGusts
                {
                    // This property reads and writes the byte named WindSpeedCode, and WindSpeed
                    // below uses WindGustCode. The value 255 reads back as null.
                    get { return this.WindSpeedCode == byte.MaxValue ? (int?)null : this.WindSpeedCode; }
                    // The setter reads value.Value, so assigning null throws
                    // InvalidOperationException. Values above 255 are truncated by the cast, and
                    // 255 itself reads back as null. The Altimeter and Probability setters behave
                    // the same way.
                    set { this.WindSpeedCode = (byte)value.Value; }
                }
                public int? WindSpeed
                {
                    get { return this.WindGustCode == byte.MaxValue ? (int?)null : this.WindGustCode; }
                    set { this.WindGustCode = (byte)value.Value; }
                }
                public int? WindDirection
                {
                    // Direction is stored halved to fit a byte. Storing 270 gives 135, which
                    // doubles back to 270.
                    get { return this.WindDirectionCode == byte.MaxValue ? (int?)null : 2 * this.WindDirectionCode; }
                    // Integer division drops odd degrees, so 275 is stored as 137 and reads back
                    // as 274.
                    set { this.WindDirectionCode = (byte)(value.Value / 2); }
                }
                public bool IsWindDirectionVariable;

                public int? Altimeter { get { return this.AltimeterValue == short.MinValue ? (int?)null : this.AltimeterValue; } set { this.AltimeterValue = (short)value.Value; } }

                /// <summary>
                /// Reads back null when the byte is 255, and otherwise gives the stored byte as an
                /// int.
                /// </summary>
                public int? Probability { get { return this.ChangeFlags == byte.MaxValue ? (int?)null : (int)this.ChangeFlags; } set { this.ChangeFlags = (byte)value.Value; } }

                public Cloud FirstSolidCloudLayer
                {
                    get
                    {
                        // Layers are checked in slot order, so the lowest-numbered broken,
                        // overcast or vertical-visibility layer wins.
                        foreach (var cloud in this.Clouds)
                        {
                            switch (cloud.Amount)
                            {
                                case TafCloudAmount.Broken:
                                case TafCloudAmount.Overcast:
                                case TafCloudAmount.VerticalVisibility:
                                    return cloud;
                            }
                        }
                        // With no such layer, this falls back to whatever the first slot holds,
                        // which is Cloud.Null while no cloud has been added.
                        return this.CeilingCloud;
                    }
                }


                /// <summary>
                /// Only non-Null slots are yielded, in slot order. Because AddWeatherPhenomena
                /// fills the first free slot, the filled slots are always contiguous.
                /// </summary>
                public IEnumerable<TafWeather> WeatherPhenomena
                {
                    get
                    {
                        if (this.phenomenonSlot1 != TafWeather.Null)
                        {
                            yield return this.phenomenonSlot1;
                        }
                        if (this.phenomenonSlot2 != TafWeather.Null)
                        {
                            yield return this.phenomenonSlot2;
                        }
                        if (this.phenomenonSlot3 != TafWeather.Null)
                        {
                            yield return this.phenomenonSlot3;
                        }
                    }
                }

                /// <summary>
                /// Fills the first Null slot. A fourth code is not stored and only triggers a
                /// warning. Passing TafWeather.Null leaves the slot empty, so the next add writes
                /// to it again.
                /// </summary>
                public void AddWeatherPhenomena(TafWeather c)
                {
                    if (this.phenomenonSlot1 == TafWeather.Null)
                    {
                        this.phenomenonSlot1 = c;
                    }
                    else if (this.phenomenonSlot2 == TafWeather.Null)
                    {
                        this.phenomenonSlot2 = c;
                    }
                    else if (this.phenomenonSlot3 == TafWeather.Null)
                    {
                        this.phenomenonSlot3 = c;
                    }
                    else
                    {
                        Log.WarnLimited("Too many change codes: {0} ({1})", this, c);
                    }
                }

                TafWeather phenomenonSlot1;
                TafWeather phenomenonSlot2;
                TafWeather phenomenonSlot3;

                public int WeatherPhenomenaCount
                {
                    get
                    {
                        // This stops counting at the first Null slot. It matches WeatherPhenomena
                        // only because slots fill in order.
                        if (this.phenomenonSlot1 == TafWeather.Null)
                            return 0;
                        else if (this.phenomenonSlot2 == TafWeather.Null)
                            return 1;
                        else if (this.phenomenonSlot3 == TafWeather.Null)
                            return 2;
                        return 3;

                    }
                }


                /// <summary>
                /// The first layer is kept in CeilingCloud. AddCloud always puts the first valid
                /// layer there, and FirstSolidCloudLayer falls back to it.
                /// </summary>
                private Cloud CeilingCloud = Cloud.Null;
                private Cloud cloudLayer2 = Cloud.Null;
                private Cloud cloudLayer3 = Cloud.Null;
                private Cloud cloudLayer4 = Cloud.Null;

                public string[] GetCloudDescriptions()
                {
                    // The array is sized from CloudCount and filled from Clouds. The two agree
                    // because AddCloud fills the slots without gaps, so the first invalid slot
                    // marks the end.
                    var result = new string[this.CloudCount];
                    var i = 0;
                    foreach (var c in this.Clouds)
                    {
                        result[i++] = c.ToNiceString();
                    }
                    return result;
                }

                public IEnumerable<Cloud> Clouds
                {
                    get
                    {
                        if (this.CeilingCloud.IsValid)
                            yield return this.CeilingCloud;
                        if (this.cloudLayer2.IsValid)
                            yield return this.cloudLayer2;
                        if (this.cloudLayer3.IsValid)
                            yield return this.cloudLayer3;
                        if (this.cloudLayer4.IsValid)
                            yield return this.cloudLayer4;
                    }
                }

                /// <summary>
                /// Puts the layer in the first slot that is not valid, and the bottom-up order of
                /// adds is kept. A fifth layer is not stored and only triggers a warning.
                /// </summary>
                public void AddCloud(Cloud c)
                {
                    if (!this.CeilingCloud.IsValid)
                        this.CeilingCloud = c;
                    else if (!this.cloudLayer2.IsValid)
                        this.cloudLayer2 = c;
                    else if (!this.cloudLayer3.IsValid)
                        this.cloudLayer3 = c;
                    else if (!this.cloudLayer4.IsValid)
                        this.cloudLayer4 = c;
                    else
                        Log.WarnLimited("Too many clouds: {0} ({1})", this, c);
                }

                public int CloudCount
                {
                    get
                    {
                        if (!this.CeilingCloud.IsValid)
                            return 0;
                        else if (!this.cloudLayer2.IsValid)
                            return 1;
                        else if (!this.cloudLayer3.IsValid)
                            return 2;
                        else if (!this.cloudLayer4.IsValid)
                            return 3;
                        return 4;
                    }
                }


                /// <summary>
                /// The two temperature slots follow the same rules as the cloud slots: they fill in
                /// order, and a Null slot ends the sequence.
                /// </summary>
                private Temperature firstTemperature = Temperature.Null;
                private Temperature secondTemperature = Temperature.Null;

                public IEnumerable<Temperature> Temperatures
                {
                    get
                    {
                        if (this.firstTemperature.IsNull == false)
                        {
                            yield return this.firstTemperature;
                        }
                        if (this.secondTemperature.IsNull == false)
                        {
                            yield return this.secondTemperature;
                        }
                        yield break;
                    }
                }

                /// <summary>
                /// Fills the first null slot. A third temperature is not stored and only triggers a
                /// warning.
                /// </summary>
                public void AddTemperature(Temperature c)
                {
                    if (this.firstTemperature.IsNull)
                        this.firstTemperature = c;
                    else if (this.secondTemperature.IsNull)
                        this.secondTemperature = c;
                    else
                        Log.WarnLimited("Too many temperatures: {0} ({1})", this, c);
                }

                public int TemperatureCount
                {
                    get
                    {
                        if (this.firstTemperature.IsNull)
                            return 0;
                        else if (this.secondTemperature.IsNull)
                            return 1;
                        return 2;
                    }
                }

                /// <summary>
                /// Gives a fixed size figure: 40 bytes of fixed fields plus the four cloud slots
                /// and two temperature slots, whether filled or not, handed to
                /// ByteSize.CalculateSize with this instance.
                /// </summary>
                long IHasByteSize.GetByteSize()
                {
                    return ByteSize.CalculateSize(this,
                              28
                            + 4 * Cloud.ByteSize
                            + 2 * Temperature.ByteSize
                            + 12
                    );
                }

                #endregion

                #region Human readable
                /// <summary>
                /// A process-wide tally of constructed changes. The constructor increments it and
                /// this code never decrements it.
                /// </summary>
                public static int ChangeCount;


                public Change()
                {
                    ChangeCount++;
                }

                /// <summary>
                /// Only used when WeatherDescription returns an empty string, so listed weather
                /// always takes precedence.
                /// </summary>
                public bool HasNoSignificantWeather;

                static Dictionary<TafWeather, string> DescriptorNames;
                static Dictionary<TafWeather, string> PhenomenonNames;


                /// <summary>
                /// Starts a new line only if text already exists, so the result never begins with a
                /// blank line.
                /// </summary>
                void AppendLineIfNotEmpty(StringBuilder s)
                {
                    if (s.Length > 0)
                        s.AppendLine();
                }

                /// <summary>
                /// Builds up to four lines in a fixed order: header, then winds and visibility,
                /// then weather, then clouds. Wind and visibility share one line when both exist,
                /// giving "WINDS w/VIS v", and any empty part is left out.
                /// </summary>
                public string ToNiceString(int initialLocalDay, bool includeHeader, bool includeFR)
                {
                    string wind = "";
                    StringBuilder result = new StringBuilder();


                    if (includeHeader)
                    {
                        result.Append(this.HeaderDescription(initialLocalDay, includeFR));
                    }

                    wind = this.WindsDescription(false);

                    var vis = this.VisibilityDescription();
                    if (wind != "" && vis != "")
                    {
                        AppendLineIfNotEmpty(result);
                        result.Append("WINDS " + wind + "/VIS " + vis);
                    }
                    else if (wind != "")
                    {
                        AppendLineIfNotEmpty(result);
                        result.Append("WINDS " + wind);
                    }
                    else if (vis != "")
                    {
                        AppendLineIfNotEmpty(result);
                        result.Append("VIS " + vis);
                    }

                    var weatherDescription = this.WeatherDescription(false);

                    string clouds = this.CloudsDescription();
                    // The flag only stands in for an empty weather string, so "WX No significant
                    // weather" appears only when no phenomena are described.
                    if (weatherDescription == "" && HasNoSignificantWeather)
                    {
                        weatherDescription = "No significant weather";
                    }

                    if (weatherDescription != "")
                    {
                        AppendLineIfNotEmpty(result);
                        result.Append("WX " + weatherDescription);
                    }

                    if (clouds != "")
                    {
                        AppendLineIfNotEmpty(result);
                        result.Append("CLOUDS " + clouds);
                    }

                    return result.ToString();
                }

                /// <summary>
                /// The time format depends on whether the minute is zero. A day prefix is added
                /// when d.Day differs from the given day, and passing -1 always forces it.
                /// </summary>
                string FormatDayTime(DateTime d, int day)
                {
                    string timeFormat = d.Minute == 0 ? StringTable.Lookup(15303) : StringTable.Lookup(15359);
                    if (d.Day != day)
                    {
                        timeFormat = StringTable.Lookup(15308) + timeFormat;
                    }

                    // The format strings come from the string table and are applied with
                    // AppState.DateFormat as the format provider.
                    return d.ToString(timeFormat, AppState.DateFormat);
                }

                /// <summary>
                /// Describes the validity window in local time. The start always shows its day, and
                /// the end shows its day only when it falls on a different local day than the
                /// start. The time zone name is taken from the start.
                /// </summary>
                public string GetTimeWindow()
                {
                    string weatherNarrowCustomize = Constants.IsNarrow ? "" : "over ";
                    // A missing bound becomes DateTime.MinValue, which is used without conversion
                    // to local time.
                    DateTime start = this.ValidStart_UTC.HasValue ? this.ValidStart_UTC.GetFullDateTime().ToLocalTime() : DateTime.MinValue,
                        end = this.ValidEnd_UTC.HasValue ? this.ValidEnd_UTC.GetFullDateTime().ToLocalTime() : DateTime.MinValue;

                    return weatherNarrowCustomize + FormatDayTime(start, -1) + " to "
                        + FormatDayTime(end, start.Day)
                        + " " + Time.TimeZoneName(start);
                }

                /// <summary>
                /// Phrases the time span according to Kind. The initialDay argument is compared
                /// with the local day of the first time shown, so a change on that day prints no
                /// day part.
                /// </summary>
                public string HeaderDescription(int initialDay, bool includeFR)
                {
                    StringBuilder s = new StringBuilder();

                    var frBegin = "";

                    if (includeFR)
                    {
                        // When FR is Null the prefix is "After ". Otherwise it is "Through {FR}
                        // hours, then ", using the enum's string form.
                        frBegin = this.FR == Weather.FRType.Null ? "After " : "Through " + this.FR + " hours, then ";
                    }

                    // All three times are converted to local time before their Day is compared in
                    // FormatDayTime, so the day prefixes follow the local calendar.
                    var start = this.ValidStart_UTC.HasValue ? this.ValidStart_UTC.GetFullDateTime().ToLocalTime() : DateTime.MinValue;
                    var end = this.ValidEnd_UTC.HasValue ? this.ValidEnd_UTC.GetFullDateTime().ToLocalTime() : DateTime.MinValue;
                    var from = this.FromDateTime_UTC.HasValue ? this.FromDateTime_UTC.GetFullDateTime().ToLocalTime() : DateTime.MinValue;

                    // Any Kind not handled below produces an empty header.
                    if (this.Kind == ChangeKind.Becoming)
                    {
                        s.Append(frBegin + (Constants.IsNarrow ? "Becoming at " : "Becoming between "));

                        // For Becoming, the leading phrase is printed even without times, and the
                        // end time appears only when a start time exists.
                        if (this.ValidStart_UTC.HasValue)
                        {
                            s.Append(FormatDayTime(start, initialDay));
                            if (this.ValidEnd_UTC.HasValue)
                            {
                                s.Append(" and ");
                                s.Append(FormatDayTime(end, start.Day));
                            }
                        }
                    }
                    else if (this.Kind == ChangeKind.Persistent)
                    {
                        // Both bounds are printed, and both must be present.
                        if (this.ValidStart_UTC.HasValue && this.ValidEnd_UTC.HasValue)
                        {
                            s.Append(frBegin + "Between ");
                            s.Append(FormatDayTime(start, initialDay));
                            s.Append(" and ");
                            s.Append(FormatDayTime(end, start.Day));
                        }
                    }
                    else if (this.Kind == ChangeKind.FromGroup)
                    {
                        // A FromGroup change uses FromDateTime_UTC and ignores the valid start and
                        // end times.
                        if (this.FromDateTime_UTC.HasValue)
                        {
                            s.Append(frBegin + "At ");
                            s.Append(FormatDayTime(from, initialDay));
                        }
                    }
                    else if (this.Kind == ChangeKind.Temporary)
                    {
                        // For Temporary, the "Temporarily between" prefix is printed even when a
                        // bound is missing. The two times follow only when both exist.
                        s.Append(frBegin + (Constants.IsNarrow ? "Temporarily between " : "Temporarily between "));
                        if (this.ValidStart_UTC.HasValue && this.ValidEnd_UTC.HasValue)
                        {
                            s.Append(FormatDayTime(start, initialDay));
                            s.Append(" and ");
                            s.Append(FormatDayTime(end, start.Day));
                        }
                    }

                    return s.ToString();
                }
                #endregion
            }
        }
        // End partial class
    }
}
