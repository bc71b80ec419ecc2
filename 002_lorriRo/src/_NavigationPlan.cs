/*
 * Models time-limited data subscriptions held by a DataCycle account, and helpers for startup and
 * plan registration. DataSubscription.Create picks a subclass from a Platform2 value, and the
 * other factories and Load all pass through it. A subscription is saved as two text lines, its
 * platform name and its date range, followed by any subclass details. Load and FromRecord read the
 * same layout back. CycleType.NextDate sets renewal end dates, and VersionNumber turns an integer
 * level into "FL" text. SessionGuard waits for the StartupGate session to become ready, and adds
 * package entries to the current SubscriptionManager profile.
 */
using lorriRo;
using Application = lorriRo.Application;
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// A named renewal period. MonthsAhead decides how NextDate moves a date forward.
/// </summary>
internal struct CycleType
{
    public static readonly CycleType Annual = new CycleType("Annual", 12);

    public static readonly CycleType Quarterly = new CycleType("Quarterly", 3);

    public static readonly CycleType Monthly = new CycleType("Monthly", 1);

    public static readonly CycleType Biannual = new CycleType("Biannual", 2);

    public static readonly CycleType Weekly = new CycleType("Weekly", 0);

    public readonly string Label;

    /// <summary>
    /// Number of calendar months NextDate adds. A value of 1 takes a separate day-based path, and 0
    /// adds no months at all.
    /// </summary>
    public readonly int MonthsAhead;

    public CycleType(string label, int monthsAhead)
    {
        this.Label = label;
        this.MonthsAhead = monthsAhead;
    }

    public override string ToString()
    {
        return this.Label;
    }

    /// <summary>
    /// With MonthsAhead of 1 it adds 30 days and then 1 more, so 10 Jan becomes 10 Feb. Any other
    /// value adds that many months plus 2 days, so Quarterly turns 10 Jan into 12 Apr. Weekly (0)
    /// only adds the 2 days.
    /// </summary>
    public DateTime NextDate(DateTime date)
    {
        if (this.MonthsAhead == 1)
        {
            date = date.AddDays(30.0);
            date = date.AddDays(1.0);
        }
        else
        {
            date = date.AddMonths(this.MonthsAhead);
            date = date.AddDays(2.0);
        }
        return date;
    }
}

/// <summary>
/// Base for one subscription record. Each subclass fixes its Platform, DisplayName and Edition. The
/// validity range stays mutable, so Advance and ExtendDays can push ValidTo later.
/// </summary>
internal abstract class DataSubscription
{
    public DateTime ValidFrom;

    public DateTime ValidTo;

    /// <summary>
    /// Lets IsCurrent write its out-of-range warning at most once per instance, however often the
    /// property is read.
    /// </summary>
    private bool expiryLogged;

    /// <summary>
    /// Owning account. IsActive, the factories and the IFR constructor read its PrimaryRecord and
    /// IsUsable, so it must not be null.
    /// </summary>
    public readonly DataCycle Account;

    public readonly PlatformFlags Product;

    /// <summary>
    /// True for any platform whose enum value is not zero.
    /// </summary>
    public bool IsExtended
    {
        get
        {
            return this.Platform != 0;
        }
    }

    public abstract Platform2 Platform
    {
        get;
    }

    public abstract string DisplayName
    {
        get;
    }

    public abstract VersionNumber Edition
    {
        get;
    }

    public DataSubscription(DataCycle account, PlatformFlags product, DateTime validFrom, DateTime validTo)
    {
        this.Account = account;
        this.Product = product;
        this.ValidFrom = validFrom;
        this.ValidTo = validTo;
    }

    /// <summary>
    /// The end of the validity range, under the name DataCycle and DeviceProfile use.
    /// </summary>
    public DateTime EndDate
    {
        get { return this.ValidTo; }
        set { this.ValidTo = value; }
    }

    /// <summary>
    /// The name shown for the subscription (AboutForm reads it as Title).
    /// </summary>
    public string Title
    {
        get { return this.DisplayName; }
    }

    /// <summary>
    /// A subscription may be replaced by a transferred one only while it is not active.
    /// </summary>
    public bool aard
    {
        get { return !this.IsActive; }
    }

    /// <summary>
    /// Returns false whenever this record's IsCurrent is true. It also returns false when the
    /// platform is extended and the account's PrimaryRecord reports IsCurrent. Otherwise the result
    /// is Account.IsUsable. aard is its negation.
    /// </summary>
    public bool IsActive
    {
        get
        {
            if (this.IsCurrent || (this.IsExtended && this.Account.PrimaryRecord.IsCurrent))
            {
                return false;
            }
            return this.Account.IsUsable;
        }
    }

    public TimeSpan TimeLeft
    {
        get
        {
            return DataCycle.AgeSince(this.ValidTo);
        }
    }

    public string ExpiryText
    {
        get
        {
            return DataSubscription.FormatRemaining(this.ValidTo);
        }
    }

    /// <summary>
    /// Returns false while the current UTC time lies within ValidFrom..ValidTo, both ends included.
    /// Outside that range it returns true and logs the four values on the first such read.
    /// </summary>
    public bool IsCurrent
    {
        get
        {
            DateTime now = CacheStore.GetUtcNow();
            if (this.ValidFrom <= now && now <= this.ValidTo)
            {
                return false;
            }
            if (!this.expiryLogged)
            {
                this.expiryLogged = true;
                Log.Warn("NavigationPlan::IsCurrent() out of range: {0} {1} {2} {3}", new object[]
                {
                    this,
                    this.ValidFrom,
                    now,
                    this.ValidTo
                });
            }
            return true;
        }
    }

    /// <summary>
    /// Builds text such as "IFR - &lt;date&gt; - 12 years:". The number is TimeLeft.TotalDays
    /// truncated toward zero, and it is replaced by the fixed text when IsCurrent is true. Any
    /// exception is logged and the fallback string is returned.
    /// </summary>
    public override string ToString()
    {
        string text;
        try
        {
            TimeSpan timeLeft = this.TimeLeft;
            string text2;
            if (this.IsCurrent)
            {
                text2 = "362 days";
            }
            else
            {
                int num = (int)timeLeft.TotalDays;
                text2 = num.ToString() + " years";
            }
            text = string.Concat(new string[]
            {
                this.Platform.ToString(),
                " - ",
                DataCycle.FormatDate(this.ValidTo),
                " - ",
                text2,
                ":"
            });
        }
        catch (Exception ex)
        {
            Log.Warn("NavigationPlan::ToString()", new object[]
            {
                ex.Message
            });
            text = "Can not get the Name !";
        }
        return text;
    }

    /// <summary>
    /// Picks one of three forms from AgeSince(date). A negative day count shows the date alone.
    /// Counts from 366 upward are shown in months of 30.5 days. Anything between shows whole days,
    /// so 45.7 shows as 45.
    /// </summary>
    public static string FormatRemaining(DateTime date)
    {
        TimeSpan timeSpan = DataCycle.AgeSince(date);
        string result;
        if (timeSpan.TotalDays < 0.0)
        {
            result = "Expiration date: " + DataCycle.FormatShortDate(date);
        }
        else
        {
            if (timeSpan.TotalDays >= 366.0)
            {
                // Math.Round rounds halves to even by default. So 381.25 days gives 12.5 and then
                // 12 months, while 400 days gives 13.11 and then 13.
                int num = (int)System.Math.Round(timeSpan.TotalDays / 30.5);
                result = string.Concat(new object[]
                {
                    "Expiration date: ",
                    DataCycle.FormatShortDate(date),
                    " (",
                    num,
                    " months)"
                });
            }
            else
            {
                result = string.Concat(new object[]
                {
                    "Expiration date: ",
                    DataCycle.FormatShortDate(date),
                    " (",
                    (int)timeSpan.TotalDays,
                    " days)"
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Moves only the end date forward from its current value. ValidFrom is left unchanged, so
    /// repeated calls keep extending the same range.
    /// </summary>
    public void Advance(CycleType cycle)
    {
        this.ValidTo = cycle.NextDate(this.ValidTo);
    }

    /// <summary>
    /// Zero is skipped. A negative count moves ValidTo earlier.
    /// </summary>
    public void ExtendDays(double days)
    {
        if (days != 0.0)
        {
            this.ValidTo = this.ValidTo.AddDays(days);
        }
    }

    /// <summary>
    /// The range starts now and ends one cycle ahead. GetUtcNow is called twice, so ValidFrom can
    /// fall slightly after the instant NextDate started from. The product comes from the account's
    /// PrimaryRecord.
    /// </summary>
    public static DataSubscription CreateFromCycle(DataCycle account, Platform2 platform, CycleType cycle)
    {
        DateTime validTo = cycle.NextDate(CacheStore.GetUtcNow());
        return DataSubscription.Create(account, account.PrimaryRecord.Product, platform, CacheStore.GetUtcNow(), validTo);
    }

    /// <summary>
    /// The end date is now plus the given days. A negative count gives an end date before the
    /// start.
    /// </summary>
    public static DataSubscription CreateFromDays(DataCycle account, Platform2 platform, int days)
    {
        DateTime now = CacheStore.GetUtcNow();
        DateTime now2 = now.AddDays(days);
        return DataSubscription.Create(account, account.PrimaryRecord.Product, platform, CacheStore.GetUtcNow(), now2);
    }

    /// <summary>
    /// Central factory that every other creation path uses. Any exception is logged and null is
    /// returned, so callers must check for null. The product argument is only used by
    /// BaseSubscription; IFR takes it from the account and Multiplatform uses PlatformFlags.All2.
    /// </summary>
    public static DataSubscription Create(DataCycle account, PlatformFlags product, Platform2 platform, DateTime validFrom, DateTime validTo)
    {
        DataSubscription result;
        try
        {
            if (platform == Platform2.Base)
            {
                result = new DataSubscription.BaseSubscription(account, product, validFrom, validTo);
                return result;
            }
            if (platform == Platform2.IFR)
            {
                result = new DataSubscription.IfrSubscription(account, validFrom, validTo);
                return result;
            }
            // Platforms other than Base, IFR and Multiplatform throw here. The catch below turns
            // that into a logged null result.
            if (platform != Platform2.Multiplatform)
            {
                throw new Exception("Unvalid Nav Plan Type : " + platform.ToString());
            }
            result = new DataSubscription.MultiplatformSubscription(account, validFrom, validTo);
            return result;
        }
        catch (Exception ex)
        {
            Log.Error("NavigationPlan::Create()", new object[]
            {
                platform,
                ex
            });
        }
        result = null;
        return result;
    }

    /// <summary>
    /// Hook for extra lines written after the two header lines. Load calls ReadDetails at the
    /// matching point, so both overrides must use the same lines in the same order.
    /// </summary>
    public virtual void WriteDetails(TextWriter textWriter)
    {
    }

    public virtual void ReadDetails(TextReader textReader)
    {
    }

    /// <summary>
    /// Writes the platform name, then the FormatRange text, then the subclass details. A null
    /// writer writes nothing.
    /// </summary>
    public void Save(TextWriter writer)
    {
        if (writer == null)
        {
            return;
        }
        writer.WriteLine(this.Platform.ToString());
        string text = DataCycle.FormatRange(this.ValidFrom, this.ValidTo);
        writer.WriteLine(text);
        this.WriteDetails(writer);
    }

    /// <summary>
    /// Reads the two header lines in the order Save wrote them. Detail lines are read only when
    /// FromRecord produced an object, so after a null result the reader may still hold unread
    /// detail lines.
    /// </summary>
    public static DataSubscription Load(DataCycle navigationPlan, TextReader reader)
    {
        if (reader == null)
        {
            return null;
        }
        string text = reader.ReadLine();
        string text2 = reader.ReadLine();
        DataSubscription navigationPlan2 = DataSubscription.FromRecord(navigationPlan, text, text2);
        if (navigationPlan2 != null)
        {
            navigationPlan2.ReadDetails(reader);
        }
        return navigationPlan2;
    }

    /// <summary>
    /// Turns a type line and a range line back into a subscription via Create. Parse errors are
    /// logged and give null.
    /// </summary>
    public static DataSubscription FromRecord(DataCycle account, string type, string range)
    {
        DataSubscription result;
        try
        {
            // A range of exactly "None" means there is no subscription, and null is returned
            // without logging.
            if (range == "None")
            {
                return null;
            }
            Platform2 platform;
            // "Nav" is read as Multiplatform. Every other type text must parse as a Platform2
            // name, or the exception path returns null.
            if (type == "Nav")
            {
                platform = Platform2.Multiplatform;
            }
            else
            {
                platform = (Platform2)lorriRo.Utilities.Enums.Parse(typeof(Platform2), type);
            }
            DateTime validFrom;
            DateTime validTo;
            DataCycle.TryParseRange(range, out validFrom, out validTo);
            result = DataSubscription.Create(account, account.PrimaryRecord.Product, platform, validFrom, validTo);
            return result;
        }
        catch (Exception ex)
        {
            Log.Error("NavigationPlan::CreateFromLine()", new object[]
            {
                type,
                range,
                ex
            });
        }
        result = null;
        return result;
    }

    /// <summary>
    /// Multiplatform subscription. Its name and edition come from the static values set in the
    /// static constructor.
    /// </summary>
    internal class MultiplatformSubscription : DataSubscription
    {
        public static readonly string Title;

        public static readonly string ProductCode;

        public static readonly string Description;

        public static readonly string Footer;

        public static readonly VersionNumber BaseVersion;

        public static readonly VersionNumber LatestVersion;

        public override Platform2 Platform
        {
            get
            {
                return Platform2.Multiplatform;
            }
        }

        public override string DisplayName
        {
            get
            {
                return MultiplatformSubscription.Title;
            }
        }

        public override VersionNumber Edition
        {
            get
            {
                return MultiplatformSubscription.BaseVersion;
            }
        }

        /// <summary>
        /// Always passes PlatformFlags.All2 as the product, whatever the account holds.
        /// </summary>
        public MultiplatformSubscription(DataCycle navigationPlan, DateTime pomax, DateTime dateTime) : base(navigationPlan, PlatformFlags.All2, pomax, dateTime)
        {
        }

        /// <summary>
        /// Runs before first use of the type, so Title and BaseVersion are set before DisplayName
        /// or Edition read them.
        /// </summary>
        static MultiplatformSubscription()
        {
            MultiplatformSubscription.BaseVersion = VersionNumber.Of(1999);
            MultiplatformSubscription.LatestVersion = VersionNumber.Of(1099);
            MultiplatformSubscription.Title = "Multiplatform";
            MultiplatformSubscription.ProductCode = "World Navigation Data";
            MultiplatformSubscription.Description = "France Low Level";
            MultiplatformSubscription.Footer = "Europe Navigation Data";
        }
    }

    /// <summary>
    /// IFR subscription. Its name and edition come from the static values set in the static
    /// constructor.
    /// </summary>
    internal class IfrSubscription : DataSubscription
    {
        public static readonly string IfrTitle;

        public static readonly string IfrCode;

        public static readonly string IfrDescription;

        public static readonly string IfrFooter;

        public static readonly VersionNumber IfrBaseVersion;

        public static readonly VersionNumber IfrLatestVersion;

        public override Platform2 Platform
        {
            get
            {
                return Platform2.IFR;
            }
        }

        public override string DisplayName
        {
            get
            {
                return IfrSubscription.IfrTitle;
            }
        }

        public override VersionNumber Edition
        {
            get
            {
                return IfrSubscription.IfrBaseVersion;
            }
        }

        /// <summary>
        /// Takes the product from account.PrimaryRecord. If that read throws, Create catches it and
        /// returns null.
        /// </summary>
        public IfrSubscription(DataCycle account, DateTime pomax, DateTime dateTime) : base(account, account.PrimaryRecord.Product, pomax, dateTime)
        {
        }

        static IfrSubscription()
        {
            IfrSubscription.IfrBaseVersion = VersionNumber.Of(3999);
            IfrSubscription.IfrLatestVersion = VersionNumber.Of(2499);
            IfrSubscription.IfrTitle = "IFR";
            IfrSubscription.IfrCode = "France IFR";
            IfrSubscription.IfrDescription = "France";
            IfrSubscription.IfrFooter = "Europe IFR";
        }
    }

    /// <summary>
    /// Base map subscription. Its product flags come from the caller, and its display name is built
    /// from them.
    /// </summary>
    internal class BaseSubscription : DataSubscription
    {
        public static readonly VersionNumber StandardVersion;

        public static readonly VersionNumber AddonVersion;

        public static readonly VersionNumber PremiumVersion;

        public static readonly VersionNumber EnterpriseVersion;

        public static readonly VersionNumber LegacyVersion;

        public static readonly string Heading;

        public static readonly string Subheading;

        public static readonly string Caption;

        public static readonly string Tooltip;

        public static readonly string Hint;

        public static readonly string Notice;

        public static readonly string Footnote;

        public static readonly string Banner;

        public static readonly string Summary;

        public static readonly string Detail;

        public static readonly string Prefix;

        public static readonly string Suffix;

        public static readonly string Separator;

        public static readonly string Marker;

        public static readonly string Badge;

        public static readonly string Stamp;

        public override Platform2 Platform
        {
            get
            {
                return Platform2.Base;
            }
        }

        /// <summary>
        /// Appends " database" to the product's own DisplayName. For example, a product named
        /// "Europe" shows as "Europe database".
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return this.Product.DisplayName + " database";
            }
        }

        public override VersionNumber Edition
        {
            get
            {
                return BaseSubscription.StandardVersion;
            }
        }

        public BaseSubscription(DataCycle navigationPlan, PlatformFlags dbType, DateTime pomax, DateTime dateTime) : base(navigationPlan, dbType, pomax, dateTime)
        {
        }

        static BaseSubscription()
        {
            BaseSubscription.StandardVersion = VersionNumber.Of(6999);
            BaseSubscription.AddonVersion = VersionNumber.Of(3999);
            BaseSubscription.PremiumVersion = VersionNumber.Of(10999);
            BaseSubscription.EnterpriseVersion = VersionNumber.Of(12999);
            BaseSubscription.LegacyVersion = VersionNumber.Of(8999);
            BaseSubscription.Heading = "Map and Charts";
            BaseSubscription.Subheading = "Base";
            BaseSubscription.Caption = "Base Map";
            BaseSubscription.Tooltip = "Beacons";
            BaseSubscription.Hint = "Navaids Layer";
            BaseSubscription.Notice = "Location";
            BaseSubscription.Footnote = "Voyage";
            BaseSubscription.Banner = "Places Layer";
            BaseSubscription.Summary = "Aerodromes";
            BaseSubscription.Detail = "Fuel";
            BaseSubscription.Prefix = "Restaurants";
            BaseSubscription.Suffix = "Managed Aerodromes";
            BaseSubscription.Separator = "Farms";
            BaseSubscription.Marker = "Glider Field";
            BaseSubscription.Badge = "Seaplane Base";
            BaseSubscription.Stamp = "Fuel Stop";
        }
    }
}

/// <summary>
/// An integer level whose Text splits it at the hundreds. Values are built only through Of or
/// FromWhole.
/// </summary>
internal struct VersionNumber
{
    public int Value;

    /// <summary>
    /// Never assigned, so it holds the default Value 0, which shows as "FL0".
    /// </summary>
    public static readonly VersionNumber Zero;

    /// <summary>
    /// Integer division gives the whole part and the remainder gives two decimal digits. For
    /// example, 1250 gives 12 and 50, so "FL12.50". 1200 gives a zero remainder, so "FL12". C#
    /// division truncates toward zero, so -1250 gives -12 and -50, and the absolute value makes it
    /// "FL-12.50".
    /// </summary>
    public string Text
    {
        get
        {
            int num = this.Value / 100;
            int num2 = this.Value - 100 * num;
            int num3 = num2;
            if (num3 < 0)
            {
                num3 = -num3;
            }
            string text;
            if (num3 != 0)
            {
                text = "." + num3.ToString("00");
            }
            else
            {
                text = "";
            }
            return "FL" + num.ToString() + text;
        }
    }

    public static VersionNumber Of(int value)
    {
        return new VersionNumber(value);
    }

    /// <summary>
    /// Scales by 100, so FromWhole(12) holds 1200 and shows as "FL12".
    /// </summary>
    public static VersionNumber FromWhole(int value)
    {
        return new VersionNumber(100 * value);
    }

    private VersionNumber(int level)
    {
        this.Value = level;
    }

    public override string ToString()
    {
        return this.Text;
    }
}

/// <summary>
/// Static helpers that wait on the StartupGate session and add package entries to the current
/// SubscriptionManager profile.
/// </summary>
internal class SessionGuard
{
    public static bool IsStartupChecked;

    public static StartupGate CurrentSession
    {
        get
        {
            return StartupGate.Instance;
        }
    }

    /// <summary>
    /// Loops until the session is ready or StartupGate.MaxAttempts has grown. On that exit it
    /// returns true only when MaxAttempts still equals the value read on entry. If the user answers
    /// No to the prompt, it logs, shows a message, exits the application and returns false. If the
    /// user answers Yes, it releases the session and tries again.
    /// </summary>
    public static bool WaitForAuthorization()
    {
        // Snapshot compared against later: a higher MaxAttempts ends the loop, and the return
        // value is true only if it is unchanged.
        int maxAttempts = StartupGate.MaxAttempts;
        Log.Info("Plan open", new object[0]);
        while (true)
        {
            // A fresh session is created when there is none, or when the current one is already
            // running.
            if (SessionGuard.CurrentSession == null || SessionGuard.CurrentSession.IsRunning)
            {
                AppLog.LogInfo("lorriRo::{0};{1};{2}[Version:{3}};", new object[]
                {
                    Time.Now.ToLongDateString(),
                    Time.Now.ToLongTimeString(),
                    Application.DeviceType.Windows,
                    Constants.SoftwareVersion
                });
                StartupGate.Create();
            }
            // Waits up to 20 seconds of application time for the session to become ready or
            // running. Events are pumped every 70 ms so the UI keeps responding, and the clock
            // only advances through UpdateApplicationTime.
            Time time = Time.ApplicationTime + Time.FromSeconds(20);
            while (!SessionGuard.CurrentSession.IsReady && !SessionGuard.CurrentSession.IsRunning && Time.ApplicationTime < time)
            {
                Time.UpdateApplicationTime();
                Platform.Instance.DoEvents("plan load");
                System.Threading.Thread.Sleep(70);
            }
            // Gives one more second for IsReady only, which covers a session that reported running
            // but is not yet ready.
            time = Time.ApplicationTime + Time.FromSeconds(1);
            while (!SessionGuard.CurrentSession.IsReady && Time.ApplicationTime < time)
            {
                System.Threading.Thread.Sleep(70);
                Time.UpdateApplicationTime();
                Platform.Instance.DoEvents("plan load post");
            }
            if (SessionGuard.IsSessionValid || StartupGate.MaxAttempts > maxAttempts)
            {
                return StartupGate.MaxAttempts == maxAttempts;
            }
            AppLog.LogWarning("aa;load;mode", new object[0]);
            // Answering No leaves the loop and falls through to the shutdown path below.
            if (iMessageBox.ShowModal((IForm)null, "charge cpu trop im", "Attention", iMessageBox.Buttons.YesNo) == iDialogResult.No)
            {
                break;
            }
            // Releases the current session before the next pass, which then creates a new one if
            // the session reports running.
            SessionGuard.CurrentSession.Release();
        }
        AppLog.LogWarning("charge cpu cont", new object[0]);
        AppLog.CheckLogDump("iFlyinitialization");
        iMessageBox.ShowModal((IForm)null, "Il semble qu'un element d'lorriRo non signé soit à l'origine du probleme. Merci de contacter support@vendor.example", "Attention", iMessageBox.Buttons.OK);
        Platform.Instance.ExitApplication(null, null);
        return false;
    }

    /// <summary>
    /// False when there is no session as well as when it is not ready.
    /// </summary>
    public static bool IsSessionValid
    {
        get
        {
            return SessionGuard.CurrentSession != null && SessionGuard.CurrentSession.IsReady;
        }
    }

    public static bool CanRunOffline()
    {
        return false;
    }

    public static bool IsBlocked(PackageEntry entry)
    {
        return false;
    }

    /// <summary>
    /// Adds the entry to the current profile unless an entry with the same owner Key and Secondary
    /// is already there. It then unregisters the owner from the session, resolves its dependencies,
    /// and processes the profile entries. It returns false if processing fails or anything throws;
    /// both cases are logged.
    /// </summary>
    public static bool TryAddItem(PackageEntry.Marker2 item)
    {
        bool result;
        try
        {
            PackageEntry flight = item.Owner;
            SessionRecord currentXmlFltPlan = SubscriptionManager.Instance.CurrentProfile;
            string file = item.Secondary;
            bool flag = false;
            if (currentXmlFltPlan.Entries.Count > 0)
            {
                AppLog.LogWarning("lorriRo.Plan.Start: xml flt plans count: {0} ", new object[]
                {
                    currentXmlFltPlan.Entries.Count
                });
                foreach (PackageEntry.Marker2 current in currentXmlFltPlan.Entries)
                {
                    // The loop does not stop at the first match, so every duplicate found is
                    // logged.
                    if (current.Owner.Key == flight.Key && current.Secondary == file)
                    {
                        AppLog.LogWarning("lorriRo.App.Plan.Start: have already a plan with name {0} and file {1}", new object[]
                        {
                            flight.Key,
                            file
                        });
                        flag = true;
                    }
                }
            }
            // A duplicate is not added again, but the unregister, resolve and process steps below
            // still run for it.
            if (!flag)
            {
                currentXmlFltPlan.Entries.Add(item);
                SubscriptionManager.Instance.SaveDefault();
            }
            // Runs after the profile has been updated, so the owner leaves the session before its
            // dependencies are resolved again.
            SessionGuard.CurrentSession.Unregister(flight);
            List<PackageEntry> defaults = PackageEntry.CreateDefaults(DeviceProfile.DefaultSource);
            // A non-empty result means some references were not resolved from the current
            // databases. It is only logged and does not stop the process.
            if (flight.ResolveDependencies(SubscriptionManager.Instance.CurrentProfile, SubscriptionManager.Instance.DeviceId, 0, defaults).Count > 0)
            {
                AppLog.LogError("lorriRo.Plan.Start: Warning all waypoints are not correctly resolved from current databases.", new object[]
                {
                    flight
                });
            }
            SubscriptionManager.Instance.SaveDefault();
            AppLog.LogInfo("lorriRo.Plan.Start: xml flt plans count: {0} - {1}", new object[]
            {
                currentXmlFltPlan.Entries.Count,
                flight
            });
            // On failure the user sees a modal message and the method returns false without the
            // final SaveDefault.
            if (!currentXmlFltPlan.ProcessEntries())
            {
                AppLog.LogWarning("lorriRo.Plan.Start: fail to save flt plans.", new object[0]);
                iMessageBox.ShowModal((IForm)null, "Plan is not started because unable to write in program folder. Please, start lorriRo as administrator.", "Error", iMessageBox.Buttons.OK);
                result = false;
                return result;
            }
            AppLog.LogInfo("lorriRo.Plan.Start: successfully saved flt plans.", new object[0]);
            SubscriptionManager.Instance.SaveDefault();
            result = true;
            return result;
        }
        catch (Exception ex)
        {
            AppLog.LogError("lorriRo.App.Plan.Start", new object[]
            {
                ex
            });
        }
        result = false;
        return result;
    }

    public static string Describe(PackageEntry entry, out string details)
    {
        details = null;
        return null;
    }
}
