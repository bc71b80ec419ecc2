/*
 * Turns one forecast change group into display text and into a binary record. Each description
 * method builds its text from StringTable lookups. WeatherDescription fills two flag-to-name
 * dictionaries on first use, and its fallback reads HasNoSignificantWeather, a flag that
 * CloudsDescription can set, so calling CloudsDescription first can change WeatherDescription's
 * result. Serialize and Deserialize must keep the same field order and widths. ShortStaticString
 * packs up to eight single-byte characters into a UInt64, and TafWeatherEnumerator walks the
 * owner's three phenomenon slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace lorriRo
{
    public partial class Weather
    {
        /// <summary>
        /// Represents a Terminal Aerodrome Forecast
        /// </summary>
        public partial class Taf
        {
            /// <summary>
            /// Describes a state change
            /// </summary>
            public partial class Change
                : IHasByteSize
            {
                /// <summary>
                /// Builds wind text as direction, then speed, then gusts. shorten only picks the
                /// wording of the variable-direction and gust parts. Gusts are appended even when
                /// WindSpeed is null, and the fallback text is used only when nothing at all was
                /// written.
                /// </summary>
                public String WindsDescription(Boolean shorten)
                {
                    StringBuilder sb = new StringBuilder();

                    if (WindSpeed != null)
                    {
                            // A variable direction takes precedence over any stored WindDirection.
                            // With neither set, the speed is written with no direction in front of
                            // it.
                            if (IsWindDirectionVariable == true)
                            {
                                if (shorten == true)
                                    sb.Append(StringTable.Lookup(14857));
                                else
                                    sb.Append(StringTable.Lookup(14863));
                            }
                            else if (WindDirection != null)
                            {
                                    sb.Append(WindDirection.ToString());

                                    sb.Append(StringTable.Lookup(14875));
                            }

                            // WindSpeed is non-null here, so reading Value cannot fail. The unit
                            // lookup that follows is the same one the long gust form uses.
                            sb.Append(WindSpeed.Value.ToString());
                            sb.Append(StringTable.Lookup(14944));
                    }

                    if (WindGusts != null)
                    {
                        // The short form is a prefix followed by the value. The long form also
                        // adds the speed unit after the value.
                        if (shorten == true)
                        {
                            sb.Append(StringTable.Lookup(14947));
                            sb.Append(WindGusts.Value.ToString());
                        }
                        else
                        {
                            sb.Append(StringTable.Lookup(14954));
                            sb.Append(WindGusts.Value.ToString());
                            sb.Append(StringTable.Lookup(14944));
                        }
                    }

                    // An empty builder means there was neither a speed nor a gust value.
                    if (sb.Length == 0)
                        sb.Append(StringTable.Lookup(14963));

                    return sb.ToString();
                }

                public string VisibilityDescription()
                {
                    return this.Visibility.Display;
                }

                /// <summary>
                /// Returns an empty string unless CeilingCloud.IsValid. Otherwise it joins the
                /// non-empty descriptions of the Clouds, putting a separator only between them, so
                /// no leading separator is written.
                /// </summary>
                public string CloudsDescription()
                {
                    if (CeilingCloud.IsValid == true)
                    {
                        StringBuilder sb = new StringBuilder();

                        foreach (Cloud i in Clouds)
                        {
                            string cloudsDescription = i.ToNiceString();

                            // This only ever sets the flag to true and never clears it. It is this
                            // flag that WeatherDescription's fallback text depends on.
                            if (i.HasNoSignificantWeather == true)
                                HasNoSignificantWeather = true;

                            if (string.IsNullOrEmpty(cloudsDescription) == false)
                            {
                                if (sb.Length > 0)
                                    sb.Append(StringTable.Lookup(36245));
                                sb.Append(cloudsDescription);
                            }
                        }

                        return sb.ToString();
                    }

                    return "";
                }

                /// <summary>
                /// Builds the lookup tables that WeatherDescription uses to name each flag.
                /// Dictionary.Add throws if a key is repeated, so every TafWeather key listed here
                /// must be distinct.
                /// </summary>
                private void InitializeNames()
                {
                    // Descriptor names are qualifiers. Each matching descriptor is written with a
                    // trailing separator before the phenomenon names.
                    DescriptorNames = new Dictionary<TafWeather, String>();
                    DescriptorNames.Add(TafWeather.Shallow, StringTable.Lookup(15075));
                    DescriptorNames.Add(TafWeather.Patches, StringTable.Lookup(15083));
                    DescriptorNames.Add(TafWeather.Partial, StringTable.Lookup(15017));
                    DescriptorNames.Add(TafWeather.LowDrifting, StringTable.Lookup(15025));
                    DescriptorNames.Add(TafWeather.Blowing, StringTable.Lookup(14994));
                    DescriptorNames.Add(TafWeather.Freezing, StringTable.Lookup(15002));

                    PhenomenonNames = new Dictionary<TafWeather, String>();
                    PhenomenonNames.Add(TafWeather.Drizzle, StringTable.Lookup(15055));
                    PhenomenonNames.Add(TafWeather.Rain, StringTable.Lookup(14971));
                    PhenomenonNames.Add(TafWeather.Snow, StringTable.Lookup(14912));
                    PhenomenonNames.Add(TafWeather.SnowGrains, StringTable.Lookup(14928));
                    PhenomenonNames.Add(TafWeather.IceCrystals, StringTable.Lookup(14940));
                    PhenomenonNames.Add(TafWeather.IcePellets, StringTable.Lookup(9476));
                    PhenomenonNames.Add(TafWeather.Hail, StringTable.Lookup(9488));
                    PhenomenonNames.Add(TafWeather.SmallHail, StringTable.Lookup(9524));
                    PhenomenonNames.Add(TafWeather.Mist, StringTable.Lookup(9535));
                    PhenomenonNames.Add(TafWeather.Fog, StringTable.Lookup(15063));
                    PhenomenonNames.Add(TafWeather.Smoke, StringTable.Lookup(15067));
                    PhenomenonNames.Add(TafWeather.Dust, StringTable.Lookup(9493));
                    PhenomenonNames.Add(TafWeather.Sand, StringTable.Lookup(9498));
                    PhenomenonNames.Add(TafWeather.Haze, StringTable.Lookup(14917));
                    PhenomenonNames.Add(TafWeather.Spray, StringTable.Lookup(14922));
                    PhenomenonNames.Add(TafWeather.SandSwhirls, StringTable.Lookup(15038));
                    PhenomenonNames.Add(TafWeather.Squalls, StringTable.Lookup(14986));
                    PhenomenonNames.Add(TafWeather.FunnelCloud, StringTable.Lookup(15094));
                    PhenomenonNames.Add(TafWeather.Sandstorm, StringTable.Lookup(15044));
                    PhenomenonNames.Add(TafWeather.DustStorm, StringTable.Lookup(9505));
                    PhenomenonNames.Add(TafWeather.Showers, StringTable.Lookup(9516));
                    PhenomenonNames.Add(TafWeather.Thunderstorm, StringTable.Lookup(9503));
                }

                /// <summary>
                /// Writes the text for each weather entry in turn, in this order: an intensity
                /// prefix, the descriptors, the phenomena joined together, and then an in-vicinity
                /// suffix. A key matches when every bit of the key is present in the entry. For
                /// example, an entry carrying Heavy, Rain and Showers (and no bits of other keys)
                /// gives the heavy prefix, then the rain name, the joiner, the showers name, and
                /// one trailing separator. Names follow the dictionaries' enumeration order.
                /// </summary>
                public string WeatherDescription(Boolean shorten)
                {
                    // Initialization is lazy, and DescriptorNames stands in for both tables being
                    // ready.
                    if (DescriptorNames == null)
                        InitializeNames();

                    StringBuilder sb = new StringBuilder();

                    // Both the null check and the count check are needed. Without them an absent
                    // or empty list would skip straight to the fallback.
                    if (WeatherPhenomena != null && WeatherPhenomenaCount > 0)
                        foreach (TafWeather weatherPhenomenaEntry in WeatherPhenomena)
                        {
                            // Intensity is written only when the entry does not carry all of the
                            // Unknown bits. If both Heavy and Light are present, Heavy wins.
                            if ((weatherPhenomenaEntry & TafWeather.Unknown) != TafWeather.Unknown)
                            {
                                if ((weatherPhenomenaEntry & TafWeather.Heavy) == TafWeather.Heavy)
                                    sb.Append(StringTable.Lookup(9580));
                                else if ((weatherPhenomenaEntry & TafWeather.Light) == TafWeather.Light)
                                    sb.Append(StringTable.Lookup(9585));
                            }

                            foreach (var item in DescriptorNames)
                                if ((item.Key & weatherPhenomenaEntry) == item.Key)
                                {
                                    sb.Append(item.Value);
                                    sb.Append(StringTable.Lookup(47022));
                                }

                            int matchedConditions = 0;

                            // matchedConditions lets the joiner go between names but never before
                            // the first one. The trailing separator is then added only if at least
                            // one phenomenon matched.
                            foreach (var item in PhenomenonNames)
                                if ((item.Key & weatherPhenomenaEntry) == item.Key)
                                {
                                    if (matchedConditions > 0)
                                        sb.Append(StringTable.Lookup(61571));
                                    sb.Append(item.Value);
                                    matchedConditions++;
                                }

                            if (matchedConditions > 0)
                                sb.Append(StringTable.Lookup(47022));

                            // The short or long vicinity wording is added after the names, and
                            // only when all of the InVicinity bits are set.
                            if ((weatherPhenomenaEntry & TafWeather.InVicinity) == TafWeather.InVicinity)
                                if (shorten == true)
                                    sb.Append(StringTable.Lookup(9589));
                                else
                                    sb.Append(StringTable.Lookup(9596));
                        }

                    // The fallback applies only when no entry produced any text and
                    // HasNoSignificantWeather was already set, for example by CloudsDescription.
                    if (sb.Length <= 0)
                        if (HasNoSignificantWeather == true)
                            sb.Append(StringTable.Lookup(15260));

                    return sb.ToString();
                }

                /// <summary>
                /// Stores a string of up to eight characters in one UInt64, one byte per character,
                /// with the first character in the lowest byte. For example, "AB" becomes 0x4241
                /// and decodes back to "AB".
                /// </summary>
                public struct ShortStaticString
                {
                    public UInt64 CodedValue;

                    /// <summary>
                    /// This one buffer is shared by every instance and every call. StringValue
                    /// fills it, and new String copies out of it before returning.
                    /// </summary>
                    static char[] CharBuffer = new char[8];

                    /// <summary>
                    /// Reading val.Length means a null val throws. The loop runs at most once,
                    /// cutting any longer string down to its first eight characters.
                    /// </summary>
                    public static ShortStaticString Create(String val)
                    {
                        while (val.Length > 8)
                            val = val.Substring(0, 8);

                        ShortStaticString shortString = new ShortStaticString();

                        UInt64 codedValue = 0;
                        Int32 shiftSize = 0;

                        for (int i = 0; (i < val.Length); i++)
                        {
                            // Casting to byte keeps only the low 8 bits, so a character above 0xFF
                            // does not round-trip.
                            UInt64 item = (byte)val[i];

                            codedValue |= item << shiftSize;
                            shiftSize += 8;
                        }

                        shortString.CodedValue = codedValue;

                        return shortString;
                    }

                    public override string ToString()
                    {
                        return this.StringValue();
                    }

                    /// <summary>
                    /// True for an empty source string, and also for any string whose characters
                    /// all had a zero low byte.
                    /// </summary>
                    public Boolean IsZeroLength
                    {
                         get { return CodedValue == 0; }
                    }

                    /// <summary>
                    /// Decodes bytes starting from the lowest one and stops at the first zero byte.
                    /// A '\0' inside the source string therefore ends the decoded text early, and
                    /// an eight-character value uses all eight bytes.
                    /// </summary>
                    public string StringValue()
                    {
                        int length = 0;

                        for (int i = length; i < 8; i++)
                        {
                            var item = (ushort)((CodedValue >> (i * 8)) & 0xFF);
                            char itemChar = (char)item;

                            if (itemChar == '\0')
                                break;
                            else
                                CharBuffer[i] = itemChar;

                            length = i + 1;
                        }

                        return new String(CharBuffer, 0, length);
                    }
                }

                /// <summary>
                /// Writes the binary record. Deserialize reads it back in exactly this order, so a
                /// field added, moved or changed in type on one side must be changed on the other
                /// as well.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    writer.Write((byte)Kind);
                    writer.Write(VisibilityCode);
                    writer.Write(WindSpeedCode);
                    writer.Write(WindGustCode);
                    writer.Write(WindDirectionCode);
                    writer.Write(IsWindDirectionVariable);
                    writer.Write(AltimeterValue);
                    // The counts are written as single bytes, so a count above 255 would wrap.
                    // Each count must also equal the number of items that the following loop
                    // actually writes, or every later field will be read at the wrong offset.
                    writer.Write((Byte)WeatherPhenomenaCount);
                    foreach (TafWeather i in WeatherPhenomena)
                        writer.Write((UInt32)i);
                    writer.Write((Byte)CloudCount);
                    foreach (Cloud i in Clouds)
                        i.Serialize(writer);
                    writer.Write((Byte)TemperatureCount);
                    foreach (Temperature i in Temperatures)
                        i.Serialize(writer);
                    writer.Write(ChangeFlags);
                    writer.Write(FromDateTime_UTC.CodedValue);
                    writer.Write(ValidStart_UTC.CodedValue);
                    writer.Write(ValidEnd_UTC.CodedValue);
                    writer.Write((Byte)FR);
                }

                /// <summary>
                /// Reads the layout that Serialize writes. The byte, Boolean and Int16 reads must
                /// match the types of the fields as written. The collections are rebuilt through
                /// AddWeatherPhenomena, AddCloud and AddTemperature rather than assigned directly.
                /// </summary>
                public void Deserialize(BinaryReader reader)
                {
                    Kind = (ChangeKind)reader.ReadByte();
                    VisibilityCode = reader.ReadByte();
                    WindSpeedCode = reader.ReadByte();
                    WindGustCode = reader.ReadByte();
                    WindDirectionCode = reader.ReadByte();
                    IsWindDirectionVariable = reader.ReadBoolean();
                    AltimeterValue = reader.ReadInt16();

                    // Each count prefix is one byte, which limits every list to at most 255
                    // entries in the stream.
                    Int32 nWeatherEntries = reader.ReadByte();

                    for (int i = 0; i < nWeatherEntries; i++)
                        AddWeatherPhenomena((TafWeather)reader.ReadUInt32());

                    Int32 nCloudEntries = reader.ReadByte();

                    for (int i = 0; i < nCloudEntries; i++)
                    {
                        Cloud newCloud = new Cloud();
                        newCloud.Deserialize(reader);
                        AddCloud(newCloud);
                    }

                    Int32 nTemperatureEntries = reader.ReadByte();

                    for (int i = 0; i < nTemperatureEntries; i++)
                    {
                        Temperature newTemperature = new Temperature();
                        newTemperature.Deserialize(reader);
                        AddTemperature(newTemperature);
                    }

                    ChangeFlags = reader.ReadByte();

                    // The timestamps are restored through their 32-bit CodedValue, the same value
                    // Serialize wrote.
                    FromDateTime_UTC.CodedValue = reader.ReadUInt32();
                    ValidStart_UTC.CodedValue = reader.ReadUInt32();
                    ValidEnd_UTC.CodedValue = reader.ReadUInt32();
                    FR = (FRType)reader.ReadByte();
                }

                internal sealed partial class TafWeatherEnumerator
                    : IDisposable, IEnumerator, IEnumerable, IEnumerable<TafWeather>, IEnumerator<TafWeather>
                {
                    /// <summary>
                    /// State -2 means a not-yet-enumerated sequence and 0 means ready to start. 1
                    /// to 3 means slot n was just returned, and -1 means finished.
                    /// </summary>
                    private int State;
                    private TafWeather CurrentPhenomenon;
                    private int ThreadId;
                    public Change Owner;

                    /// <summary>
                    /// Records the creating thread so that GetEnumerator can decide whether this
                    /// object may reuse itself.
                    /// </summary>
                    public TafWeatherEnumerator(int state)
                    {
                        State = state;
                        ThreadId = Environment.CurrentManagedThreadId;
                    }

                    void IDisposable.Dispose()
                    {
                    }

                    /// <summary>
                    /// Yields phenomenonSlot1 to phenomenonSlot3 in order and stops at the first
                    /// slot equal to zero. For example, if slot 1 is set, slot 2 is zero and slot 3
                    /// is set, only slot 1 is returned. Owner must be assigned before the first
                    /// call.
                    /// </summary>
                    bool IEnumerator.MoveNext()
                    {
                        switch (State)
                        {
                            case 0:
                                State = -1;
                                if (Owner.phenomenonSlot1 == 0)
                                    return false;
                                CurrentPhenomenon = Owner.phenomenonSlot1;
                                State = 1;
                                return true;
                            case 1:
                                State = -1;
                                if (Owner.phenomenonSlot2 == 0)
                                    return false;
                                CurrentPhenomenon = Owner.phenomenonSlot2;
                                State = 2;
                                return true;
                            case 2:
                                State = -1;
                                if (Owner.phenomenonSlot3 == 0)
                                    return false;
                                CurrentPhenomenon = Owner.phenomenonSlot3;
                                State = 3;
                                return true;
                            // All three slots have been returned, so there is nothing left to
                            // yield.
                            case 3:
                                State = -1;
                                return false;
                            default:
                                return false;
                        }
                    }

                    TafWeather IEnumerator<TafWeather>.Current
                    {
                        get { return CurrentPhenomenon; }
                    }

                    /// <summary>
                    /// Resetting is not supported; to enumerate again, ask the sequence for a new
                    /// enumerator.
                    /// </summary>
                    void IEnumerator.Reset()
                    {
                        throw new NotSupportedException();
                    }

                    object IEnumerator.Current
                    {
                        get { return CurrentPhenomenon; }
                    }

                    /// <summary>
                    /// Made with state -2 it is a sequence: the first enumeration on the creating
                    /// thread reuses this object, any other gets a fresh enumerator.
                    /// </summary>
                    IEnumerator<TafWeather> IEnumerable<TafWeather>.GetEnumerator()
                    {
                        // Only a sequence object that has not been enumerated yet, and is used on
                        // the thread that created it, hands out itself. After this it is no longer
                        // in state -2.
                        if (State == -2 && ThreadId == Environment.CurrentManagedThreadId)
                        {
                            State = 0;
                            return this;
                        }
                        // Every other request gets a fresh enumerator in state 0 for the same
                        // Owner, so enumerations running at the same time do not share a position.
                        return new TafWeatherEnumerator(0) { Owner = Owner };
                    }

                    IEnumerator IEnumerable.GetEnumerator()
                    {
                        return ((IEnumerable<TafWeather>)this).GetEnumerator();
                    }
                }
            }
        }
    }
}
