/*
 * Holds a decoded TAF forecast. A Taf carries its list of forecast changes and raw report bytes.
 * Its nested Stub is a small fixed-layout header that packs a run-length coded flight-rule
 * timeline, so time lookups need no full Taf. Stubs are written and read field by field through
 * their Serializer, and DeserializeItem turns a Stub into a full Taf, either by reading the body
 * from the stream or, when the stub has no file position, by taking it from the shared TafUpdates
 * map. Parser builds a Taf from report text, resolves its location and returns null on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Taf : lorriRo.Data.IDataFileItem<Taf.Stub,Taf>,IHasBoundingRegion,IHasByteSize
        {
            /// <summary>Finds the forecast change that applies at the given time.</summary>
            private Change FindChangeAt(CoarseDate time)
            {
                // Changes are scanned in order and the last one that applies wins, so later
                // entries override earlier ones; null comes back for times at or past the end of
                // the whole forecast, or when no change applies.
                Change found = null;
                if (time.CodedValue >= ValidEnd_UTC.CodedValue)
                    return found;
                foreach (Change change in Changes)
                {
                    // An Initial change is taken unconditionally as the baseline that later
                    // changes may override.
                    if (change.Kind == ChangeKind.Initial)
                    {
                        found = change;
                        continue;
                    }
                    if (change.ValidStart_UTC.HasValue && time.CodedValue >= change.ValidStart_UTC.CodedValue)
                    {
                        // A Temporary change overrides only inside its own window; once the time
                        // reaches its end it is skipped and the earlier choice stays.
                        if (change.Kind == ChangeKind.Temporary)
                        {
                            if (!change.ValidEnd_UTC.HasValue || time.CodedValue < change.ValidEnd_UTC.CodedValue)
                                found = change;
                            continue;
                        }
                        // Inside a Becoming change's window, an FR lower than that of the change
                        // already chosen is not adopted yet; after the window ends, or if its FR
                        // is not lower, the Becoming change takes over like any other.
                        if (change.Kind == ChangeKind.Becoming && change.ValidEnd_UTC.HasValue && found != null
                            && change.FR < found.FR && time.CodedValue < change.ValidEnd_UTC.CodedValue)
                            continue;
                        found = change;
                        continue;
                    }
                    // Changes without a ValidStart fall back to a FromDateTime start, which has no
                    // end bound.
                    if (change.FromDateTime_UTC.HasValue && time.CodedValue >= change.FromDateTime_UTC.CodedValue)
                        found = change;
                }
                return found;
            }

            public void Serialize(BinaryWriter writer)
            {
                // Layout is one byte with the change count (0 when Changes is null), each change's
                // own serialization, then a ushort length and the raw report bytes; Deserialize
                // reads back in the same order.
                writer.Write((byte)(Changes != null ? Changes.Length : 0));
                if (Changes != null)
                {
                    foreach (Change change in Changes)
                        change.Serialize(writer);
                }
                writer.Write((ushort)rawTafBytes.Length);
                writer.Write(rawTafBytes);
            }

            public void Deserialize(BinaryReader reader)
            {
                DeserializeCount++;
                int count = reader.ReadByte();
                // A null list was written as a zero count, so it comes back as an empty array
                // rather than null.
                Changes = new Change[count];
                for (int i = 0; i < count; i++)
                {
                    Change change = new Change();
                    change.Deserialize(reader);
                    Changes[i] = change;
                }
                rawTafBytes = reader.ReadBytes(reader.ReadUInt16());
                // Finishup runs only after both the changes and the raw bytes are restored, so it
                // sees the whole forecast.
                Finishup();
            }

            public struct Stub : lorriRo.Data.IDataFileHeader<Stub,Taf>,IHasBoundingRegion,IHasByteSize
            {
                /// <summary>
                /// The default struct has an AirportID encoded as 0, which IsNull treats as the
                /// empty stub.
                /// </summary>
                public static Stub Null = new Stub();
                /// <summary>
                /// Shared by all stubs: DeserializeItem looks up here the full forecasts of
                /// airports whose stub has FilePosition 0.
                /// </summary>
                public static Dictionary<String5, Taf> TafUpdates = new Dictionary<String5, Taf>();

                public class Serializer : lorriRo.Data.ISerializer<Stub>
                {
                    /// <summary>
                    /// Stored for callers; neither Serialize nor Deserialize here consults it or
                    /// Reader.
                    /// </summary>
                    private ushort serializationFormat = 1;
                    private BinaryReader activeReader;

                    public ushort SerializationFormat
                    {
                        get { return serializationFormat; }
                        set { serializationFormat = value; }
                    }

                    public BinaryReader Reader
                    {
                        get { return activeReader; }
                        set { activeReader = value; }
                    }

                    public Stub Deserialize(BinaryReader reader)
                    {
                        return Stub.ReadFields(reader);
                    }

                    public void Serialize(Stub taf, BinaryWriter writer)
                    {
                        taf.SerializeBaseUnits(writer);
                    }
                }

                public String5 AirportID;
                private Coordinate location;

                public Coordinate Location
                {
                    get { return location; }
                    set { location = value; }
                }

                public CoarseDate PostedDate_UTC;
                public CoarseDate StartTimeUTC;
                public CoarseDate EndTimeUTC;
                /// <summary>
                /// frPackedHigh holds up to eight 4-bit run lengths minus one, and frPackedLow
                /// holds the matching eight 4-bit FR values, nibble by nibble from the lowest bits;
                /// GetFR decodes them and SetFRs builds them.
                /// </summary>
                private uint frPackedLow;
                private uint frPackedHigh;
                private FRType activeFr;
                /// <summary>
                /// Startup-minute count up to which activeFr may be reused; 0 forces a recompute.
                /// </summary>
                private ushort activeUntilMinute;
                private int filePosition;

                public bool IsNull
                {
                    get { return AirportID.EncodedValue == 0; }
                }

                public bool IsValid
                {
                    get { return AirportID.EncodedValue != 0; }
                }

                /// <summary>Describes the sequences of flight rules regulating aircraft operations at the TAF airport throughout the reporting period, one entry per half hour.</summary>
                public FRType[] FRArray
                {
                    get
                    {
                        // The 80 half-hour slots cover 40 hours from StartTimeUTC; slots past the
                        // packed runs come back as UNKNOWN.
                        FRType[] ret = new Weather.FRType[80];
                        for (int i = 0; i < 80; i++) ret[i] = GetFR(i);
                        return ret;
                    }
                }

                /// <summary>Invalidates the cached ActiveFR value.</summary>
                public void InvalidateActiveChange()
                {
                    // The next ActiveFR read then recomputes, since the elapsed minute count is
                    // compared with >=.
                    activeUntilMinute = 0;
                }

                /// <summary>Gets a value indicating whether this Decoded TAF Information Cache is stale.</summary>
                public bool IsExpired
                {
                    // A manual forecast time, when set, replaces the current coarse UTC in the
                    // comparison; a time equal to EndTimeUTC still counts as not expired.
                    get
                    {
                        // ReSharper disable ConditionIsAlwaysTrueOrFalse
                        if (IsManualForecastTime)
                            return ForecastTimeUTC_Coarse.CodedValue > EndTimeUTC.CodedValue;
                        return Time.CoarseUtcNow.CodedValue > EndTimeUTC.CodedValue;
                        // ReSharper restore ConditionIsAlwaysTrueOrFalse
                    }
                }

                /// <summary>
                /// Gets the flight rules earliest applicable Forecast Change for the current simulated time.
                /// </summary>
                public FRType ActiveFR
                {
                    get
                    {
                        int sinceStar = Time.MinutesSinceStartup;
                        // The value is cached for the rest of the current startup minute, so
                        // repeated reads within that minute skip decoding.
                        if (sinceStar >= activeUntilMinute)
                        {
                            activeFr = IsManualForecastTime ? GetFR(new CoarseDate(ForecastTimeUTC)) : GetFR(Time.CoarseUtcNow);
                            activeUntilMinute = (ushort) (Time.MinutesSinceStartup + 1);
                        }
                        return activeFr;
                    }
                }

                public FRType GetFR(CoarseDate time)
                {
                    // Whole half hours since StartTimeUTC select the slot: 95 minutes after the
                    // start gives 95 / 30 = 3, the fourth slot.
                    int index = StartTimeUTC.FindPositiveMinutesDifference(time) / 30;
                    return GetFR(index);
                }

                public FRType GetFR(int halfHourOffset)
                {
                    int shift = 0;
                    while (halfHourOffset >= 0)
                    {
                        // Subtracting run lengths until the offset drops below zero leaves shift
                        // on the run that holds it. With high nibbles 1 then 2 (runs of 2 and 3),
                        // offset 3 becomes 1 after the first run and -2 after the second, so shift
                        // ends at 4.
                        halfHourOffset -= 1 + (int) (frPackedHigh >> shift & 0xF);
                        // The nibble at shift 28 is the eighth and last; if the offset is still
                        // non-negative after it, the time lies beyond all runs.
                        if (halfHourOffset < 0 || shift == 28)
                            break;
                        shift += 4;
                    }

                    if (halfHourOffset >= 0)
                        return FRType.UNKNOWN;
                    // A negative starting offset skips the loop and reads the first run's value at
                    // shift 0.
                    return unchecked((FRType) (byte) (frPackedLow >> shift & 0xF));
                }

                public void SetFRs(FRType[] frs)
                {
                    frPackedHigh = 0;
                    frPackedLow = 0;
                    int shift = 0;
                    int index = 1;
                    int count = 0;
                    // frs must hold at least one element, because frs[0] seeds the first run.
                    FRType run = frs[0];
                    FRType next;
                    // At most eight runs fit, because shift stops at 32; values after the eighth
                    // run are dropped.
                    while (index < frs.Length && shift < 32)
                    {
                        ++count;
                        next = frs[index++];
                        // count is the length of the current run so far. The run closes when the
                        // next value differs or the run already holds 16 values, the most a 4-bit
                        // length-minus-one can store.
                        if (next == run && count != 16 && index != frs.Length)
                            continue;
                        if (index == frs.Length)
                            ++count;
                        // Example: two equal leading values followed by a different one store
                        // length nibble 1 and the shared value at shift 0, and the different value
                        // starts a new run at shift 4.
                        frPackedHigh |= unchecked((uint) (count - 1) << shift);
                        frPackedLow |= (uint) (byte) run << shift;
                        shift += 4;
                        count = 0;
                        run = next;
                    }
                }

                public int FilePosition
                {
                    get { return filePosition; }
                    set { filePosition = value; }
                }

                public int IdLength => AirportID.Length;

                public Taf DeserializeItem(BinaryReader reader)
                {
                    int filePos = FilePosition;
                    // FilePosition 0 marks a stub with no body in the file. Its forecast must
                    // already be in TafUpdates; otherwise a rate-limited error is logged and null
                    // is returned.
                    if (filePos == 0)
                    {
                        Taf updated;
                        if (TafUpdates.TryGetValue(AirportID, out updated))
                            return updated;
                        Log.ErrorLimited(StringTable.Lookup(14643), AirportID);
                        return null;
                    }

                    Taf taf = new Taf();
                    // The body holds only the changes and the raw text, so identity, location and
                    // posting date are copied from the stub.
                    taf.Deserialize(reader);
                    taf.AirportID = AirportID;
                    taf.Location = Location;
                    taf.PostedDate_UTC = PostedDate_UTC;
                    return taf;
                }

                bool lorriRo.Data.IDataFileHeader<Taf.Stub,Taf>.IsExactIdMatch(uint idCode)
                {
                    return idCode == AirportID.EncodedValue;
                }

                public lorriRo.Data.MatchType IsTextMatch(byte[] searchText, bool idOnly)
                {
                    throw new NotSupportedException(StringTable.Lookup(14694));
                }

                long IHasByteSize.GetByteSize()
                {
                    // A fixed figure that does not depend on the forecast's contents.
                    return 36L;
                }

                GeoRectangle IHasBoundingRegion.GetBoundingRegion()
                {
                    // A stub is a single point, so its region is a zero-size rectangle at
                    // Location.
                    return new GeoRectangle(Location, Location);
                }

                private void SerializeBaseUnits(BinaryWriter writer)
                {
                    // Field order must match ReadFields exactly, since neither side writes tags or
                    // lengths.
                    writer.Write(AirportID.EncodedValue);
                    writer.Write(FilePosition);
                    Location.SerializeBaseUnits(writer);
                    writer.Write(PostedDate_UTC.CodedValue);
                    writer.Write(StartTimeUTC.CodedValue);
                    writer.Write(EndTimeUTC.CodedValue);
                    writer.Write(frPackedHigh);
                    writer.Write(frPackedLow);
                }

                /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null"/>.</exception>
                /// <exception cref="EndOfStreamException">The end of the stream is reached.</exception>
                private static Stub ReadFields(BinaryReader reader)
                {
                    // Reads fields in the order SerializeBaseUnits writes them; the cached
                    // ActiveFR state starts at zero, so the first read decodes.
                    Stub ret = new Stub();
                    ret.AirportID.EncodedValue = reader.ReadUInt32();
                    ret.FilePosition = reader.ReadInt32();
                    ret.Location = Coordinate.FromDeserialization(reader);
                    ret.PostedDate_UTC.CodedValue = reader.ReadUInt32();
                    ret.StartTimeUTC.CodedValue = reader.ReadUInt32();
                    ret.EndTimeUTC.CodedValue = reader.ReadUInt32();
                    ret.frPackedHigh = reader.ReadUInt32();
                    ret.frPackedLow = reader.ReadUInt32();
                    return ret;
                }
            }

            /// <summary>
            /// Charged with parsing a FAA statement describing a TAF Airport's forecast.
            /// </summary>
            public partial class Parser
            {
                private int currentYear;
                private int currentMonth;
                private int currentDay;
                private Taf Forecast;
                private Change currentChange;
                private List<Change> changes;
                private int? pendingIndex;
                private const int FromValue = 1;
                private const int ValidMask = 224;
                private const int NoneValue = 0;
                private const int SetValue = 1;
                private int segmentEnd;
                private int tokenStart;
                private int tokenLength;
                private int tokenCount;
                private int segmentStart;
                private string remainingText;

                public Taf Parse(string text)
                {
                    try
                    {
                        currentYear = Time.UtcNow.Year;
                        currentMonth = Time.UtcNow.Month;
                        currentDay = Time.UtcNow.Day;
                        changes = new List<Change>();
                        // Parsing starts with an Initial change. ParseReport fills it and the
                        // changes list, and the change still open at the end is appended afterward
                        // so it is not lost.
                        currentChange = new Change {Kind = ChangeKind.Initial};
                        Forecast = new Taf();
                        Forecast.RawTaf = text;
                        ParseReport(text);
                        changes.Add(currentChange);
                        currentChange = null;
                        // A report with no airport ID, or whose code has no known location, yields
                        // null instead of a forecast.
                        if (Forecast.AirportID.EncodedValue == 0)
                            return null;
                        Forecast.Location = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code((string)Forecast.AirportID);
                        if (!Forecast.Location.IsValid)
                            return null;
                        Forecast.Changes = changes.ToArray();
                        // Flight rules are set only after Changes is assigned, and Finishup's
                        // result then decides whether the forecast is returned.
                        SetFlightRules();
                        if (Forecast.Finishup())
                            return Forecast;
                    }
                    catch (Exception error)
                    {
                        // Any exception while parsing is logged with the report text and becomes a
                        // null result, like the other failure paths.
                        Log.Warn(StringTable.Lookup(14677), text, error);
                    }
                    return null;
                }
            }
        }
    }
}
