using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using lorriRo;

/// <summary>
/// Represents a data cycle with its subscription records per platform
/// and the identifiers of the devices it is registered to
/// </summary>
internal class DataCycle
{
    /// <summary>
    /// Number of identifiers below which the cycle counts as below threshold
    /// </summary>
    public static int Threshold = 4;

    /// <summary>
    /// Indicates a draft cycle
    /// </summary>
    public bool IsDraft;

    /// <summary>
    /// Days left on the primary record above which base platform packages are not included
    /// </summary>
    public static readonly int ExpiryDays = 310;

    /// <summary>
    /// Set once a device warning has been logged for this instance
    /// </summary>
    private bool hasWarned;

    /// <summary>
    /// Device platforms that can be matched against a set of flags
    /// </summary>
    private static PlatformFlags[] devicePlatforms = new PlatformFlags[] { PlatformFlags.Device2, PlatformFlags.IOS, PlatformFlags.Android2 };

    /// <summary>
    /// Date format used to write and parse dates
    /// </summary>
    public static readonly string DateFormat = StringTable.Lookup(211259);

    /// <summary>
    /// Alternative short date format
    /// </summary>
    public static readonly string AltDateFormat = StringTable.Lookup(211248);

    /// <summary>
    /// Obtains the primary subscription record
    /// </summary>
    public DataSubscription PrimaryRecord { get { return records[0]; } }

    /// <summary>
    /// Retrieves the start of the primary record
    /// </summary>
    public DateTime StartDate
    {
        get
        {
            return this.PrimaryRecord.ValidFrom;
        }
        set
        {
            this.PrimaryRecord.ValidFrom = value;
        }
    }

    /// <summary>
    /// Retrieves the end of the primary record
    /// </summary>
    public DateTime EndDate
    {
        get
        {
            return this.PrimaryRecord.ValidTo;
        }
        set
        {
            this.PrimaryRecord.ValidTo = value;
        }
    }

    /// <summary>
    /// Retrieves a value whether the primary record is not current while the IFR record is usable
    /// </summary>
    public bool IsIfrPending { get { return !PrimaryRecord.IsCurrent && IsPlatformUsable(Platform2.IFR); } }

    /// <summary>
    /// Retrieves the IFR subscription record
    /// </summary>
    public DataSubscription.IfrSubscription AmendmentRecord { get { return records[1] as DataSubscription.IfrSubscription; } }

    /// <summary>
    /// Retrieves the multiplatform subscription record
    /// </summary>
    public DataSubscription.MultiplatformSubscription AlternateRecord { get { return records[4] as DataSubscription.MultiplatformSubscription; } }

    /// <summary>
    /// Checks the order of the registered identifiers against this device
    /// </summary>
    public bool IsSequenceValid
    {
        get
        {
            // With no other device registered, the order check never passes.
            if (Identifiers.Count <= 1)
                return false;
            string mine = DeviceProfile.LoadMacAddress();
            string first = Identifiers[0];
            // When this device is first in the list, the order check fails.
            if (mine == first)
                return false;
            int index = Identifiers.IndexOf(mine);
            // This device at the third place or later passes without looking at the first device.
            if (Identifiers.Count >= 3 && index >= 2)
                return true;
            // An unregistered device passes whenever two or more identifiers exist.
            if (index < 0 && Identifiers.Count >= 2)
                return true;
            if (index != 1)
                Log.Warn(StringTable.Lookup(212096), index, Identifiers.Count);
            // Only here does this device sit at the second place; the result then depends on the
            // kind of the first device.
            PlatformFlags kind = DeviceProfile.LookupKind(first);
            if (kind.IsDevice)
                return false;
            if (kind.Includes(DeviceProfile.DefaultSource))
                return false;
            return true;
        }
    }

    /// <summary>
    /// Retrieves the earliest end date of all records
    /// </summary>
    public DateTime EarliestEndDate()
    {
        // Starts from the primary end date, so the result is never later than EndDate.
        DateTime earliest = EndDate;
        DataSubscription[] all = records;
        for (int i = 0; i < all.Length; ++i)
        {
            DataSubscription record = all[i];
            // Empty platform slots are skipped.
            if (record != null && record.ValidTo < earliest)
                earliest = record.ValidTo;
        }
        return earliest;
    }

    /// <summary>
    /// Checks whether the record of a platform exists and is not current
    /// </summary>
    public bool IsPlatformUsable(Platform2 platform)
    {
        // The platform value is used directly as the slot index, so it must lie between 0 and 4.
        DataSubscription record = records[(int)platform];
        return record != null && !record.IsCurrent;
    }

    /// <summary>
    /// Identifiers of the registered devices
    /// </summary>
    public List<string> Identifiers = new List<string>(5);

    /// <summary>
    /// The profile this subscription belongs to (set by SessionRecord.Server).
    /// </summary>
    public SessionRecord Settings;

    /// <summary>
    /// Subscription records, indexed by platform
    /// </summary>
    private DataSubscription[] records = new DataSubscription[5];

    /// <summary>
    /// Creates an instance with a base record and the given identifiers
    /// </summary>
    public DataCycle(PlatformFlags product, DateTime validFrom, DateTime validTo, params string[] identifiers)
    {
        records[0] = new DataSubscription.BaseSubscription(this, product, validFrom, validTo);
        if (identifiers != null)
            Identifiers = new List<string>(identifiers);
    }

    public override string ToString()
    {
        try
        {
            DataSubscription ifr = GetForPlatform(Platform2.IFR);
            // A missing IFR record always gives the second state text, whatever the primary record
            // says.
            bool valid = ifr != null && (!ifr.IsCurrent || PrimaryRecord.IsCurrent);
            string state = IsDraft ? StringTable.Lookup(155388) : valid ? StringTable.Lookup(41393) : StringTable.Lookup(41389);
            string names = "";
            if (!IsDraft)
                state = PrimaryRecord.Product.ToString() + StringTable.Lookup(47022) + state;

            // At most four identifiers are listed; any beyond the fourth are left out of the text.
            switch (Identifiers.Count)
            {
                case 0:
                    names = StringTable.Lookup(212175);
                    break;
                case 1:
                    // A single identifier is shown in full, while two or more are each cut by
                    // Shorten.
                    names = Identifiers[0];
                    break;
                case 2:
                    names = Shorten(Identifiers[0]) + StringTable.Lookup(36466) + Shorten(Identifiers[1]);
                    break;
                case 3:
                    names = Shorten(Identifiers[0]) + StringTable.Lookup(36466) + Shorten(Identifiers[1])
                        + StringTable.Lookup(36466) + Shorten(Identifiers[2]);
                    break;
                default:
                    names = Shorten(Identifiers[0]) + StringTable.Lookup(36466) + Shorten(Identifiers[1])
                        + StringTable.Lookup(36466) + Shorten(Identifiers[2]) + StringTable.Lookup(36466) + Shorten(Identifiers[3]);
                    break;
            }

            if (PrimaryRecord.IsCurrent)
                return state + StringTable.Lookup(48355) + FormatDate(StartDate) + StringTable.Lookup(44962) + FormatDate(EndDate)
                    + StringTable.Lookup(212186) + names + StringTable.Lookup(36248);

            // The fraction of a day is dropped; Age is negative when EndDate has passed and is
            // minus one day for an unset EndDate.
            int days = (int)Age.TotalDays;
            return string.Concat(new object[] { state, StringTable.Lookup(48355), FormatDate(StartDate), StringTable.Lookup(44962),
                FormatDate(EndDate), StringTable.Lookup(50548), days, StringTable.Lookup(212775), names, StringTable.Lookup(36248) });
        }
        catch (Exception exc)
        {
            // Any failure while building the text is logged and replaced by a fixed text, so
            // ToString never throws.
            Log.Warn(StringTable.Lookup(212783), exc.Message);
            return StringTable.Lookup(212757);
        }
    }

    /// <summary>
    /// Cuts an identifier to at most 22 characters
    /// </summary>
    private string Shorten(string name)
    {
        // Throws on a null name; inside ToString that lands in the catch.
        if (name.Length <= 22)
            return name;
        return name.Substring(0, 22);
    }

    /// <summary>
    /// Retrieves a short description of product and state
    /// </summary>
    public string Describe()
    {
        string product = IsDraft ? StringTable.Lookup(155388) : PrimaryRecord.Product.ToString();
        DataSubscription ifr = GetForPlatform(Platform2.IFR);
        bool valid = ifr != null && (!ifr.IsCurrent || PrimaryRecord.IsCurrent);
        string state = valid ? StringTable.Lookup(41393) : StringTable.Lookup(41389);
        return product + StringTable.Lookup(47022) + state + StringTable.Lookup(212843);
    }

    /// <summary>
    /// Number of devices this cycle may be registered to
    /// </summary>
    public int RequiredCount
    {
        get
        {
            DataSubscription multiplatform = records[4];
            // Without a multiplatform record that is not current, two devices are allowed.
            if (multiplatform == null || multiplatform.IsCurrent)
                return 2;
            try
            {
                // A failing profile lookup falls back to a limit of four devices.
                return SubscriptionManager.Instance.CurrentProfile.DeviceLimit;
            }
            catch
            {
                Log.WarnLimited(StringTable.Lookup(212857));
                return 4;
            }
        }
    }

    /// <summary>
    /// Counts the platform records that exist and are not current
    /// </summary>
    public int ActiveCount
    {
        get
        {
            int count = 0;
            // Slot 0 holds the primary record and is not counted.
            for (int i = 4; i >= 1; --i)
            {
                DataSubscription record = records[i];
                if (record != null && !record.IsCurrent)
                    count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Retrieves the multiplatform record
    /// </summary>
    public DataSubscription GetMultiplatform()
    {
        return GetForPlatform(Platform2.Multiplatform);
    }

    /// <summary>
    /// Retrieves the record for a given platform
    /// </summary>
    public DataSubscription GetForPlatform(Platform2 platform)
    {
        return records[(int)platform];
    }

    /// <summary>
    /// Creates and sets a record for a particular platform
    /// </summary>
    public DataSubscription CreateForPlatform(Platform2 platform, CycleType cycle)
    {
        DataSubscription record = DataSubscription.CreateFromCycle(this, platform, cycle);
        return SetRecord(record);
    }

    /// <summary>
    /// Sets a record at the index of its platform
    /// </summary>
    public DataSubscription SetRecord(DataSubscription record)
    {
        // Replaces any record already in the slot of the same platform.
        records[(int)record.Platform] = record;
        return record;
    }

    /// <summary>
    /// Checks the primary record, the device order and the multiplatform record
    /// </summary>
    public bool IsComplete
    {
        get
        {
            // A current primary record counts as complete before the device order is looked at.
            if (PrimaryRecord.IsCurrent)
                return true;
            if (!IsSequenceValid)
                return false;
            DataSubscription multiplatform = GetMultiplatform();
            return multiplatform == null || multiplatform.IsCurrent;
        }
    }

    /// <summary>
    /// Retrieves the platform records that exist and are not current
    /// </summary>
    public List<DataSubscription> GetActiveRecords()
    {
        List<DataSubscription> result = new List<DataSubscription>(5);
        // Slot 0 is skipped, so the primary record is never part of the result.
        for (int i = 1; i < 5; ++i)
        {
            DataSubscription record = records[i];
            if (record != null && !record.IsCurrent)
                result.Add(record);
        }
        return result;
    }

    /// <summary>
    /// Sums the editions of the platform records that exist and are not current
    /// </summary>
    public VersionNumber GetTotalWeight()
    {
        VersionNumber total = VersionNumber.Zero;
        for (int i = 4; i >= 1; --i)
        {
            DataSubscription record = records[i];
            if (record != null && !record.IsCurrent)
                total.Value += record.Edition.Value;
        }
        return total;
    }

    /// <summary>
    /// Decides whether a package is to be included for a given device
    /// </summary>
    public bool ShouldInclude(PackageEntry entry, string name)
    {
        Platform2 platform = entry.Platform;
        CycleType schedule = entry.Schedule;
        PlatformFlags kind = DeviceProfile.ParseKind(name);

        // The default platform marks a base package; any other platform marks a platform package.
        if (platform == default(Platform2))
        {
            // A draft cycle includes every base package.
            if (IsDraft)
                return true;
            if (!PrimaryRecord.IsCurrent)
            {
                // With more than 310 days left on a primary record that is not current, base
                // packages are left out.
                if (PrimaryRecord.TimeLeft.TotalDays > ExpiryDays)
                    return false;
            }
            else if (entry.Project.Includes(kind))
                return true;
            // Reached for a current primary record whose project does not include the device kind,
            // and for a primary record with at most 310 days left.
            return IsAllowed(name);
        }

        // Schedules of three months ahead or fewer are never included as platform packages.
        if (schedule.MonthsAhead <= 3)
            return false;

        if (PrimaryRecord.IsCurrent || IsDraft)
            return false;

        // A multiplatform package is offered even to devices not registered here.
        if (!HasName(name) && entry.Platform != Platform2.Multiplatform)
            return false;

        DataSubscription record = GetForPlatform(platform);
        // A missing or current platform record means the package is needed.
        if (record == null || record.IsCurrent)
            return true;

        double recordDays = record.TimeLeft.TotalDays;
        // Included only when the platform record ends more than two days before the primary
        // record; for example 300 days left on the primary and 297 on the record gives 3, so it is
        // included, while 298 gives 2 and it is not.
        return PrimaryRecord.TimeLeft.TotalDays - recordDays > 2d;
    }

    /// <summary>
    /// Advances the record of a platform or creates it
    /// </summary>
    public DataSubscription GetOrCreate(Platform2 platform, CycleType cycle)
    {
        DataSubscription record = GetForPlatform(platform);
        if (record != null)
            record.Advance(cycle);
        else
            record = DataSubscription.CreateFromCycle(this, platform, cycle);
        // Writing back is a no-op for an advanced record but stores a new one.
        records[(int)platform] = record;
        return record;
    }

    /// <summary>
    /// Extends the record of a platform by a number of days or creates it
    /// </summary>
    public DataSubscription GetOrCreateAt(Platform2 platform, int days)
    {
        DataSubscription record = GetForPlatform(platform);
        if (record != null)
            record.ExtendDays(days);
        else
            record = DataSubscription.CreateFromDays(this, platform, days);
        // Same write-back as GetOrCreate, so a new record lands in its platform slot.
        records[(int)platform] = record;
        return record;
    }

    /// <summary>
    /// Removes this device from the identifiers when more devices are registered than allowed
    /// </summary>
    private bool ReleaseSurplusDevice(PlatformFlags kind)
    {
        int required = RequiredCount;
        // Nothing is released while the count stays within the limit.
        if (Identifiers.Count <= required)
            return false;
        int index = Identifiers.IndexOf(DeviceProfile.LoadMacAddress());
        // This device is not registered, so it counts as surplus with nothing to remove.
        if (index < 0)
            return true;
        // Devices within the first RequiredCount places keep their registration.
        if (index < required)
            return false;
        try
        {
            Identifiers.RemoveAt(index);
        }
        catch
        {
        }
        // True means this device was surplus and has been removed from the list.
        return true;
    }

    /// <summary>
    /// Checks whether this cycle may be used on this device
    /// </summary>
    public bool IsUsable
    {
        get
        {
            try
            {
                // A complete cycle is never usable on this device.
                if (IsComplete)
                    return false;

                if (!Identifiers.Contains(SubscriptionManager.Instance.DeviceId))
                {
                    // The warning and the list of identifiers are logged once per instance.
                    if (!hasWarned)
                    {
                        hasWarned = true;
                        Log.Warn(StringTable.Lookup(212831), SubscriptionManager.Instance.DeviceId, this);
                        foreach (string id in Identifiers)
                            Log.Warn(StringTable.Lookup(212886), id);
                    }
                    return false;
                }

                // Releasing may remove this device from Identifiers as a side effect.
                if (Identifiers.Count > RequiredCount && ReleaseSurplusDevice(DeviceProfile.DefaultSource))
                {
                    if (!hasWarned)
                    {
                        hasWarned = true;
                        Log.Warn(StringTable.Lookup(212975), Identifiers.Count, RequiredCount, this);
                    }
                    return false;
                }

                return IsDefaultAllowed;
            }
            catch (Exception exc)
            {
                // Any failure makes the cycle unusable instead of throwing.
                Log.Error(StringTable.Lookup(212524), this, exc);
                return false;
            }
        }
    }

    /// <summary>
    /// Checks whether a registered device may use this cycle
    /// </summary>
    public bool IsAllowed(string name)
    {
        if (PrimaryRecord.IsCurrent)
            return false;
        if (!Identifiers.Contains(name))
            return false;
        PlatformFlags kind = DeviceProfile.LookupKind(name);
        // The kind is passed on but does not change which device ReleaseSurplusDevice removes; it
        // always looks up this device's own identifier.
        if (Identifiers.Count > RequiredCount && ReleaseSurplusDevice(kind))
            return false;
        return IsAccepted(kind);
    }

    public bool IsDefaultAllowed
    {
        get
        {
            return IsAccepted(DeviceProfile.DefaultSource);
        }
    }

    public bool IsAccepted(PlatformFlags kind)
    {
        return true;
    }

    /// <summary>
    /// Combines the products of the primary record and all records that are not current
    /// </summary>
    public PlatformFlags BuildSource()
    {
        // The primary product is always included, even when the primary record is current.
        PlatformFlags source = PrimaryRecord.Product;
        DataSubscription[] all = records;
        for (int i = 0; i < all.Length; ++i)
        {
            DataSubscription record = all[i];
            if (record != null && !record.IsCurrent)
                source.AddFlag(record.Product);
        }
        return source;
    }

    /// <summary>
    /// Retrieves the device platforms included in a set of flags
    /// </summary>
    public static List<PlatformFlags> FindMatching(PlatformFlags flags)
    {
        List<PlatformFlags> result = new List<PlatformFlags>(devicePlatforms.Length);
        PlatformFlags[] all = devicePlatforms;
        for (int i = 0; i < all.Length; ++i)
        {
            PlatformFlags platform = all[i];
            if (flags.Includes(platform))
                result.Add(platform);
        }
        return result;
    }

    /// <summary>
    /// Sums the editions of all existing records
    /// </summary>
    public VersionNumber TotalWeight
    {
        get
        {
            VersionNumber total = VersionNumber.Zero;
            DataSubscription[] all = records;
            for (int i = 0; i < all.Length; ++i)
            {
                DataSubscription record = all[i];
                if (record != null)
                    total.Value += record.Edition.Value;
            }
            return total;
        }
    }

    /// <summary>
    /// Time from now until a given date; minus one day for an unset date
    /// </summary>
    public static TimeSpan AgeSince(DateTime date)
    {
        // Ticks of zero or below mark an unset date, such as the one the parse methods give on
        // failure.
        if (date.Ticks <= 0L)
            return TimeSpan.FromDays(-1d);
        DateTime now = CacheStore.GetUtcNow();
        // Positive while the date lies ahead, negative once it has passed.
        return date - now;
    }

    /// <summary>
    /// Time left, under the name the activation prompt (LicenseDialog.cs) reads.
    /// </summary>
    public TimeSpan aaut
    {
        get { return Age; }
    }

    /// <summary>
    /// The subscription is a draft (no dates yet): the activation prompt then shows no day count.
    /// </summary>
    public bool aaup
    {
        get { return IsDraft; }
    }

    public TimeSpan Age
    {
        get
        {
            return AgeSince(EndDate);
        }
    }

    /// <summary>
    /// Registers a device identifier while fewer than the required devices are registered
    /// </summary>
    public bool AddName(string name)
    {
        // Once the limit is reached, nothing is added and false is returned.
        if (!IsUnderRequired)
            return false;
        // Null, empty and duplicate names are ignored while true is still returned.
        if (!string.IsNullOrEmpty(name) && !Identifiers.Contains(name))
            Identifiers.Add(name);
        return true;
    }

    /// <summary>
    /// Removes a device identifier
    /// </summary>
    public bool RemoveName(string name)
    {
        if (!Identifiers.Contains(name))
            return false;
        Identifiers.Remove(name);
        return true;
    }

    /// <summary>
    /// Checks whether a device identifier is registered
    /// </summary>
    public bool HasName(string name)
    {
        // Called for its side effect: this may remove this device's own surplus identifier before
        // the check below.
        IsAllowed(name);
        return Identifiers.Contains(name);
    }

    public bool IsUnderRequired
    {
        get
        {
            return RequiredCount > Identifiers.Count;
        }
    }

    public bool IsBelowThreshold
    {
        get
        {
            return Identifiers.Count < Threshold;
        }
    }

    public static string FormatDate(DateTime date)
    {
        return FormatWith(date, DateFormat);
    }

    public static string FormatShortDate(DateTime date)
    {
        return FormatWith(date, AltDateFormat);
    }

    public static string FormatRange(DateTime from, DateTime to)
    {
        return FormatWith(from, DateFormat) + StringTable.Lookup(46263) + FormatWith(to, DateFormat);
    }

    /// <summary>
    /// Formats a date; a date that contains the range separator gets its dashes replaced
    /// </summary>
    private static string FormatWith(DateTime date, string format)
    {
        string text = date.ToString(format, AppState.DateFormat);
        // A date text containing the range separator would break TryParseRange, which splits on
        // '-'.
        if (text.Contains(StringTable.Lookup(46263)))
        {
            Log.WarnLimited(StringTable.Lookup(212577), text);
            // The replaced text no longer matches DateFormat, so TryParseDate may fail to read it
            // back.
            text = text.Replace('-', '/');
        }
        return text;
    }

    public static bool TryParseDate(string s, out DateTime date)
    {
        try
        {
            date = DateTime.ParseExact(s, DateFormat, AppState.DateFormat, DateTimeStyles.None);
            return true;
        }
        catch (Exception exc)
        {
            Log.Error(StringTable.Lookup(212555), s, exc);
            // On failure the date is set to zero ticks, which AgeSince treats as unset.
            date = new DateTime(0L);
            return false;
        }
    }

    public static bool TryParseRange(string s, out DateTime from, out DateTime to)
    {
        try
        {
            // Only the first two parts are read; a missing second part throws and goes to the
            // catch.
            string[] parts = s.Split(new char[] { '-' });
            from = DateTime.ParseExact(parts[0], DateFormat, AppState.DateFormat, DateTimeStyles.None);
            to = DateTime.ParseExact(parts[1], DateFormat, AppState.DateFormat, DateTimeStyles.None);
            return true;
        }
        catch (Exception exc)
        {
            Log.Error(StringTable.Lookup(212665), s, exc);
            from = new DateTime(0L);
            to = new DateTime(0L);
            return false;
        }
    }

    /// <summary>
    /// Creates a cycle starting yesterday and ending at the next date of a cycle type
    /// </summary>
    public static DataCycle Create(PlatformFlags product, string identifier, CycleType cycle)
    {
        DateTime now = CacheStore.GetUtcNow();
        DateTime validTo = cycle.NextDate(now);
        DateTime validFrom = now.AddDays(-1d);
        // The identifier passed to the constructor is replaced by a new list with room for six.
        DataCycle result = new DataCycle(product, validFrom, validTo, new string[] { identifier });
        result.Identifiers = new List<string>(6);
        result.Identifiers.Add(identifier);
        return result;
    }

    /// <summary>
    /// Writes this cycle as text lines
    /// </summary>
    public void Save(TextWriter writer)
    {
        if (writer == null)
            return;
        // The line order here is the order Load reads back and must stay in step with it.
        writer.WriteLine(FormatRange(StartDate, EndDate));
        writer.WriteLine(PrimaryRecord.Product.FormatFlags());
        writer.WriteLine(Identifiers.Count.ToString());
        foreach (string id in Identifiers)
            writer.WriteLine(id);
        // The count written includes slot 0, but only slots 1 and up follow, each as a presence
        // line and then the record when present.
        writer.WriteLine(records.Length.ToString());
        for (int i = 1; i < records.Length; ++i)
        {
            DataSubscription record = records[i];
            if (record == null)
                writer.WriteLine(StringTable.Lookup(212717));
            else
            {
                writer.WriteLine(StringTable.Lookup(212723));
                record.Save(writer);
            }
        }
    }

    /// <summary>
    /// Reads a cycle written by Save; returns null on failure
    /// </summary>
    public static DataCycle Load(TextReader reader)
    {
        if (reader == null)
            return null;
        try
        {
            DateTime validFrom, validTo;
            // The result is ignored; on failure both dates become zero ticks and loading goes on.
            TryParseRange(reader.ReadLine(), out validFrom, out validTo);
            PlatformFlags product = PlatformFlags.Parse(reader.ReadLine());
            int count = 0;
            // When the count line does not parse, count stays 0 and no identifiers are read.
            Utilities.TryParse(reader.ReadLine(), ref count);
            string[] identifiers = new string[count];
            for (int i = 0; i < count; ++i)
                identifiers[i] = reader.ReadLine();

            DataCycle cycle = new DataCycle(product, validFrom, validTo, identifiers);
            // int.Parse throws on a bad line; the catch below then returns null.
            int recordCount = int.Parse(reader.ReadLine());
            // Starts at 1 to match Save, since the primary record comes from the range and product
            // lines.
            for (int i = 1; i < recordCount; ++i)
            {
                bool present = false;
                Utilities.TryParse(reader.ReadLine(), ref present);
                if (present)
                {
                    DataSubscription record = DataSubscription.Load(cycle, reader);
                    cycle.SetRecord(record);
                }
            }
            return cycle;
        }
        catch (Exception exc)
        {
            // Any read or parse failure is logged and gives null instead of a partial cycle.
            Log.Error(StringTable.Lookup(212728), exc);
            return null;
        }
    }
}
