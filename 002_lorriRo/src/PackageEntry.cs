/*
 * Builds and applies purchasable subscription packages. CreateDefaults makes a cached catalogue of
 * six annual entries, and combined entries list the keys of the single-platform entries they
 * include as dependencies. SelectPreferred maps a set of chosen entries to one combined catalogue
 * entry. ResolveDependencies applies an entry through TryProcess, then applies each of its
 * dependencies to the session's server cycle and collects any that fail. TryProcess creates or
 * advances a DataSubscription record, and AlignValidity then redistributes extra days so that
 * grouped records end on the same date. Marker2 ties an entry to a timestamp and writes a few of
 * its fields to JSON.
 */
using System;
using System.Collections.Generic;
using lorriRo;
using lorriRo.Data;
using System.Text;
using System.Linq;

internal class PackageEntry
{
   /// <summary>
   /// One-slot cache of the catalogue that CreateDefaults built last; callers get this same list
   /// instance back, so changing it changes later results for the same platform.
   /// </summary>
   private static List<PackageEntry> cachedDefaults;
   /// <summary>
   /// Platform that cachedDefaults was built for; a call with a different platform rebuilds the
   /// list and replaces both fields.
   /// </summary>
   private static PlatformFlags cachedPlatform;

   public PlatformFlags Project;
   public string Name;
   public CycleType Schedule;
   public lorriRo.Platform2 Platform;
   public VersionNumber Amount;
   public bool IsMultiplatform
   {
      get { return this.Platform == lorriRo.Platform2.Multiplatform; }
   }

   /// <summary>
   /// Keys of other entries that this entry also covers. ResolveDependencies resolves them with
   /// FindByKey; AddEntry fills them from the extra platforms passed to it.
   /// </summary>
   public List<string> Dependencies = new System.Collections.Generic.List<string>();
   public string Key;
   public string Tag;

   public string GetLabel(bool compact)
   {
      string text2 = this.Name + StringTable.Lookup(48355) + this.Schedule.Label + StringTable.Lookup(36853);

      return text2;
   }
   public PackageEntry(PlatformFlags project, string name, CycleType schedule, VersionNumber amount, string key, string tag, lorriRo.Platform2 platform)
   {
      this.Project = project;
      this.Name = name;
      this.Schedule = schedule;
      this.Amount = amount;
      this.Platform = platform;
      this.Key = key;
      this.Tag = tag;
   }

   public override string ToString()
   {
      // Puts the name, schedule and amount between string-table pieces, and TryProcess includes
      // this text in its error reports.
      return StringTable.Lookup(209515) + this.Name + StringTable.Lookup(36245) + this.Schedule + StringTable.Lookup(36245) + this.Amount + StringTable.Lookup(36248);
   }

   public string ValidateTarget(SubscriptionManager manager)
   {
      var pending = manager.PendingSubscription;
      if (pending != null)
      {
         var isCurrent = pending.PrimaryRecord.IsCurrent;
      }

      return "";
   }

   /// <summary>
   /// Returns the first entry whose Key is equal, or null when none matches; an empty list also
   /// gives null.
   /// </summary>
   public static PackageEntry FindByKey(string key, List<PackageEntry> entries)
   {
      foreach (var current in entries)
      {
         if (current.Key == key)
         {
            return current;
         }
      }

      return null;
   }

   /// <summary>
   /// Returns the first entry with exactly this platform, or null.
   /// </summary>
   private static PackageEntry FindByPlatform(lorriRo.Platform2 platform, List<PackageEntry> entries)
   {
      PackageEntry result = null;
      foreach (var current in entries)
      {
         if (current.Platform == platform)
         {
            result = current;
            break;
         }
      }

      return result;
   }

   /// <summary>
   /// Picks one entry for a selection: an empty or null list gives null, and a single entry is
   /// returned as it is. With several entries whose first entry has the zero platform, the result
   /// is the default-catalogue entry that bundles what was selected. For example, a selection
   /// holding both an IFR and a Multiplatform entry gives the Prefix (iOS) or Badge key, which is
   /// the entry built from Base, IFR and Multiplatform in CreateDefaults.
   /// </summary>
   public static PackageEntry SelectPreferred(List<PackageEntry> entries)
   {
      var recordAvailableLightMx = entries;

      if (recordAvailableLightMx == null || entries.Count <= 0)
      {
         return null;
      }

      var checklist = entries[0];

      if (entries.Count > 1)
      {
         // Zero is the enum's default value, which is what the one-element array used for the
         // first catalogue entry holds. Any other first entry is only logged and then returned
         // unchanged.
         if (checklist.Platform == 0)
         {
            var flavorIfrChecklist = FindByPlatform(lorriRo.Platform2.IFR, entries);
            var flavorMxChecklist = FindByPlatform(lorriRo.Platform2.Multiplatform, entries);

            // The keys are looked up in the catalogue for the default device, not in the caller's
            // list, so the result may be null if that catalogue lacks the key.
            var checklists = CreateDefaults(DeviceProfile.DefaultSource);
            if (flavorIfrChecklist != null)
            {
               if (flavorMxChecklist != null)
               {
                  checklist = FindByKey(DeviceProfile.DefaultSource.IsIOS ? DataSubscription.BaseSubscription.Prefix : DataSubscription.BaseSubscription.Badge, checklists);
               }
               else
               {
                  // IFR without Multiplatform maps to the Base plus IFR bundle (Detail on iOS,
                  // Marker otherwise).
                  checklist = FindByKey(DeviceProfile.DefaultSource.IsIOS ? DataSubscription.BaseSubscription.Detail : DataSubscription.BaseSubscription.Marker, checklists);
               }
            }
            else
            {
               if (flavorMxChecklist != null)
               {
                  if (DeviceProfile.DefaultSource.IsIOS)
                  {
                     // Multiplatform without IFR maps to the Base plus Multiplatform bundle. When
                     // neither is present, the first entry is kept.
                     checklist = FindByKey(DataSubscription.BaseSubscription.Suffix, checklists);
                  }
                  else
                  {
                     checklist = FindByKey(DataSubscription.BaseSubscription.Stamp, checklists);
                  }
               }
            }
         }
         else
         {
            Log.Error(StringTable.Lookup(209525), new object[]
             {
                 checklist
             });
         }
      }

      return checklist;
   }

   /// <summary>
   /// Applies this entry and then, only if that worked and this is a zero-platform entry with
   /// dependencies, each dependency found in entries whose platform is non-zero. It returns the
   /// dependencies whose TryProcess failed. The list is empty when everything succeeded or when
   /// this entry itself failed. The identifier pruning below runs in every case where the session
   /// has a server cycle.
   /// </summary>
   public List<PackageEntry> ResolveDependencies(SessionRecord session, string identifier, int days, List<PackageEntry> entries)
   {
      bool flag = false;
      var list = new List<PackageEntry>();

      flag = this.TryProcess(session, identifier, days, entries);
      AppLog.LogInfo(StringTable.Lookup(209586), new object[] { flag });

      if (flag && this.Platform == 0 && this.Dependencies.Count > 0)
      {
         foreach (var text2 in this.Dependencies)
         {
            var checklist = FindByKey(text2, entries);
            if (checklist != null)
            {
               if (checklist.Platform != 0)
               {
                  flag = checklist.TryProcess(session, identifier, days, entries);
                  if (!flag)
                  {
                     list.Add(checklist);
                  }
               }
            }
         }
      }
      else
      {
         // Reached both when this entry failed and when it has no dependencies to apply.
         AppLog.LogInfo(StringTable.Lookup(209551), new object[0]);
      }

      var cycle = session.Server;
      AppLog.LogInfo(StringTable.Lookup(209649), cycle);
      if (cycle != null)
      {
         bool removed = false;

         // Walks backwards so that RemoveAt does not shift items that are still to be checked.
         for (int i = cycle.Identifiers.Count - 1; i >= 0; i--)
         {
            string text3 = cycle.Identifiers[i];
            var kind = DeviceProfile.LookupKind(text3);
            if (!cycle.IsAccepted(kind))
            {
               cycle.Identifiers.RemoveAt(i);
               AppLog.LogWarning(StringTable.Lookup(209628), new object[]
                        {
                            i,
                            text3
                        });
               removed = true;
            }
         }

         // Any removal is persisted outside test mode through the same switch-then-save pair that
         // TryProcess uses.
         if (removed)
         {
            AppLog.LogWarning(StringTable.Lookup(212232), new object[] { AccountApi.IsTestMode });
            if (!AccountApi.IsTestMode)
            {
               SubscriptionManager.Instance.SwitchProfile(null, SubscriptionManager.Instance.CurrentProfile);
               SubscriptionManager.Instance.SaveDefault();
            }
         }
      }

      AppLog.LogInfo(StringTable.Lookup(212336), new object[] { list.Count });

      return list;
   }

   /// <summary>
   /// Creates or renews the subscription record for this entry's platform on the session's server
   /// cycle, and returns false instead of throwing when any step fails.
   /// </summary>
   public bool TryProcess(SessionRecord session, string identifier, int days, List<PackageEntry> entries)
   {
      bool result;
      try
      {
         var cycle = session.Server;
         DataSubscription record = null;

         if (cycle == null)
         {
            // A new cycle uses this entry's schedule for zero-platform entries and a weekly cycle
            // for all others, and its primary record is extended by the granted days.
            var cycleType = (this.Platform == 0 ? this.Schedule : CycleType.Weekly);
            cycle = DataCycle.Create(DeviceProfile.LookupKind(identifier), identifier, cycleType);
            cycle.PrimaryRecord.ExtendDays((double)days);
            session.Server = cycle;
         }
         else
         {
            // Only an existing cycle is searched for a record; a newly created cycle always gets a
            // fresh record in the else branch below.
            record = cycle.GetForPlatform(this.Platform);
         }

         // A record that exists but is not current is advanced one schedule step and extended. A
         // missing record, or a current one, is replaced by a new record.
         if (record != null && !record.IsCurrent)
         {
            record.Advance(this.Schedule);
            record.ExtendDays((double)days);
         }
         else
         {
            DateTime dateTime = CacheStore.GetUtcNow();
            DateTime nextDate = this.Schedule.NextDate(dateTime);
            // The new record starts one day before now and ends at the schedule's next date after
            // now, before the granted days are added.
            dateTime = dateTime.AddDays(-1.0);
            record = DataSubscription.Create(cycle, this.Project, this.Platform, dateTime, nextDate);
            record.ExtendDays((double)days);
            cycle.SetRecord(record);
         }

         // Only non-zero platforms are aligned with the other records of the cycle.
         if (this.Platform != 0)
         {
            this.AlignValidity(cycle, record, entries);
         }

         if (!AccountApi.IsTestMode)
         {
            SubscriptionManager.Instance.SwitchProfile(null, SubscriptionManager.Instance.CurrentProfile);
            SubscriptionManager.Instance.SaveDefault();
         }

         result = true;
      }
      catch (Exception ex)
      {
         AccountApi.ReportError(session, StringTable.Lookup(212304) + this + StringTable.Lookup(257161) + ex.ToString());
         Log.Error(StringTable.Lookup(212400), new object[]
         {
                this,
                ex
         });
         result = false;
      }

      return result;
   }

   /// <summary>
   /// Takes the days by which record runs past the cycle end and turns them into extra days on the
   /// primary record, weighted by the annual price. The record and every other active record that
   /// ends within two days of the cycle end then get the primary's new end date. Overhangs under
   /// half a day change nothing.
   /// </summary>
   private void AlignValidity(DataCycle cycle, DataSubscription record, List<PackageEntry> entries)
   {
      TimeSpan timeSpan = record.ValidTo - cycle.EndDate;

      double num;

      num = timeSpan.TotalDays;

      if (num < 0.5000000D)
      {
         return;
      }

      // Other active records ending within two days of the cycle end are counted as part of the
      // same group, and their Edition values are added into edition.
      List<DataSubscription> list = new List<DataSubscription>(3);
      VersionNumber edition = cycle.PrimaryRecord.Edition;

      foreach (var current in cycle.GetActiveRecords())
      {
         if (current != record)
         {
            var timeSpan2 = current.ValidTo - cycle.EndDate;

            if (Math.Abs(timeSpan2.TotalDays) < 2.0000D)
            {
               list.Add(current);
               edition.Value += current.Edition.Value;
            }
         }
      }

      // FindMatch must find an annual entry for this platform; the catalogue from CreateDefaults
      // has annual entries only.
      var annualEntry = FindMatch(this.Platform, CycleType.Annual, entries);
      var total = VersionNumber.Of(edition.Value + annualEntry.Amount.Value);

      // Worked example: an overhang of 100 days and an annual amount of 50 give (int)(100/365*50)
      // = 13. With a group edition of 100 the total is 150, so the primary is extended by
      // 13/150*366, about 31.7 days.
      double num2 = (double)VersionNumber.Of((int)(num / 365.0000D * (double)annualEntry.Amount.Value)).Value / (double)total.Value * 366.0;
      cycle.PrimaryRecord.ExtendDays(num2);

      DateTime date;

      date = cycle.PrimaryRecord.ValidTo;

      record.ValidTo = date;

      foreach (var current2 in list)
      {
         current2.ValidTo = date;
      }
   }

   static PackageEntry()
   {
   }

   /// <summary>
   /// Returns the cached list when it exists and the platform matches; otherwise it builds six
   /// annual entries in a fixed order. The three single-platform entries come first, because
   /// AddEntry can only link a combined entry's dependencies to entries that are already in the
   /// list. The iOS and non-iOS branches differ only in the key of each entry.
   /// </summary>
   public static List<PackageEntry> CreateDefaults(PlatformFlags platform)
   {
      var checklists = cachedDefaults;

      if (checklists != null)
      {
         if (platform.IsSameAs(cachedPlatform))
         {
            return cachedDefaults;
         }
      }

      bool flag = platform.IsIOS;
      var list = new System.Collections.Generic.List<PackageEntry>(8);

      if (flag)
      {
         PackageEntry.AddEntry(list, platform, DataSubscription.BaseSubscription.Heading, CycleType.Annual, DataSubscription.BaseSubscription.StandardVersion, DataSubscription.BaseSubscription.Summary, DataSubscription.BaseSubscription.Subheading, new lorriRo.Platform2[1]);
         PackageEntry.AddEntry(list, platform, DataSubscription.IfrSubscription.IfrTitle, CycleType.Annual, DataSubscription.IfrSubscription.IfrBaseVersion, DataSubscription.IfrSubscription.IfrDescription, DataSubscription.IfrSubscription.IfrCode, new[]
         {
             lorriRo.Platform2.IFR
         });
         // The Multiplatform entry always uses PlatformFlags.All2 as its project, whatever
         // platform was requested.
         PackageEntry.AddEntry(list, PlatformFlags.All2, DataSubscription.MultiplatformSubscription.Title, CycleType.Annual, DataSubscription.MultiplatformSubscription.BaseVersion, DataSubscription.MultiplatformSubscription.Description, DataSubscription.MultiplatformSubscription.ProductCode, new[]
         {
             lorriRo.Platform2.Multiplatform
         });
         // Entry for Base plus IFR; its IFR dependency is the IFR entry added above.
         PackageEntry.AddEntry(list, platform, DataSubscription.BaseSubscription.Caption, CycleType.Annual, DataSubscription.BaseSubscription.PremiumVersion, DataSubscription.BaseSubscription.Detail, DataSubscription.BaseSubscription.Tooltip, new[]
         {
             lorriRo.Platform2.Base,
             lorriRo.Platform2.IFR
         });
         PackageEntry.AddEntry(list, platform, DataSubscription.BaseSubscription.Footnote, CycleType.Annual, DataSubscription.BaseSubscription.LegacyVersion, DataSubscription.BaseSubscription.Suffix, DataSubscription.BaseSubscription.Banner, new[]
         {
             lorriRo.Platform2.Base,
             lorriRo.Platform2.Multiplatform
         });
         PackageEntry.AddEntry(list, platform, DataSubscription.BaseSubscription.Hint, CycleType.Annual, DataSubscription.BaseSubscription.EnterpriseVersion, DataSubscription.BaseSubscription.Prefix, DataSubscription.BaseSubscription.Notice, new[]
         {
             lorriRo.Platform2.Base,
             lorriRo.Platform2.IFR,
             lorriRo.Platform2.Multiplatform
         });
      }
      else
      {
         PackageEntry.AddEntry(list, platform, DataSubscription.BaseSubscription.Heading, CycleType.Annual, DataSubscription.BaseSubscription.StandardVersion, DataSubscription.BaseSubscription.Separator, DataSubscription.BaseSubscription.Subheading, new lorriRo.Platform2[1]);
         PackageEntry.AddEntry(list, platform, DataSubscription.IfrSubscription.IfrTitle, CycleType.Annual, DataSubscription.IfrSubscription.IfrBaseVersion, DataSubscription.IfrSubscription.IfrFooter, DataSubscription.IfrSubscription.IfrCode, new[]
         {
             lorriRo.Platform2.IFR
         });
         PackageEntry.AddEntry(list, PlatformFlags.All2, DataSubscription.MultiplatformSubscription.Title, CycleType.Annual, DataSubscription.MultiplatformSubscription.BaseVersion, DataSubscription.MultiplatformSubscription.Footer, DataSubscription.MultiplatformSubscription.ProductCode, new[]
         {
             lorriRo.Platform2.Multiplatform
         });
         PackageEntry.AddEntry(list, platform, DataSubscription.BaseSubscription.Caption, CycleType.Annual, DataSubscription.BaseSubscription.PremiumVersion, DataSubscription.BaseSubscription.Marker, DataSubscription.BaseSubscription.Tooltip, new[]
         {
             lorriRo.Platform2.Base,
             lorriRo.Platform2.IFR
         });
         PackageEntry.AddEntry(list, platform, DataSubscription.BaseSubscription.Footnote, CycleType.Annual, DataSubscription.BaseSubscription.LegacyVersion, DataSubscription.BaseSubscription.Stamp, DataSubscription.BaseSubscription.Banner, new[]
         {
             lorriRo.Platform2.Base,
             lorriRo.Platform2.Multiplatform
         });
         PackageEntry.AddEntry(list, platform, DataSubscription.BaseSubscription.Hint, CycleType.Annual, DataSubscription.BaseSubscription.EnterpriseVersion, DataSubscription.BaseSubscription.Badge, DataSubscription.BaseSubscription.Notice, new[]
         {
             lorriRo.Platform2.Base,
             lorriRo.Platform2.IFR,
             lorriRo.Platform2.Multiplatform
         });
      }

      cachedDefaults = list;
      cachedPlatform = platform;

      return list;
   }

   /// <summary>
   /// Gives the entry platforms[0] as its own platform and records the key of the entry matching
   /// each further platform as a dependency. The match uses the same schedule and looks only at
   /// entries added earlier. A platform with no match is logged and left out, and the entry is
   /// still added.
   /// </summary>
   private static void AddEntry(List<PackageEntry> entries, PlatformFlags project, string name, CycleType schedule, VersionNumber amount, string key, string tag, params lorriRo.Platform2[] platforms)
   {
      var checklist = new PackageEntry(project, name, schedule, amount, key, tag, platforms[0]);

      for (int j = 1; j < platforms.Length; j++)
      {
         var flavor = platforms[j];
         PackageEntry checklist2 = FindMatch(flavor, schedule, entries);

         if (checklist2 == null)
         {
            Log.Error(StringTable.Lookup(212457), new object[]
            {
                     flavor,
                     schedule
            });
         }
         else
         {
            checklist.Dependencies.Add(checklist2.Key);
         }
      }

      entries.Add(checklist);
   }

   /// <summary>
   /// Returns a copy of entries. When more than 60 days of subscription remain, the copy drops
   /// every entry whose schedule is at most three months ahead; otherwise all entries are kept. The
   /// input list is not modified.
   /// </summary>
   public static List<PackageEntry> PruneStale(SubscriptionManager manager, List<PackageEntry> entries)
   {
      var list = new List<PackageEntry>(entries);
      var ts = manager.SubscriptionRemaining;

      bool flag = ts.TotalDays > 60.0000;

      int i = list.Count - 1;
      while (i >= 0)
      {
         // Reading from the original list is fine, because removals from the copy happen at or
         // above i while walking down, so indexes below i still line up.
         var checklist = entries[i];

         if (flag && checklist.Schedule.MonthsAhead <= 3)
         {
            list.RemoveAt(i);
         }

         i--;
      }

      return list;
   }

   /// <summary>
   /// Adds together the amounts of the entries that match each given platform on this schedule;
   /// platforms with no matching entry add nothing, and an empty platforms array gives the starting
   /// value.
   /// </summary>
   public static VersionNumber SumQuantity(CycleType schedule, List<PackageEntry> entries, params lorriRo.Platform2[] platforms)
   {
      var result = VersionNumber.Zero;

      for (int i = 0; i < platforms.Length; i++)
      {
         var checklist = FindMatch(platforms[i], schedule, entries);
         if (checklist != null)
         {
            result.Value += checklist.Amount.Value;
         }
      }

      return result;
   }

   /// <summary>
   /// Matches the schedule by MonthsAhead rather than by CycleType identity, and returns the first
   /// entry that also has the platform, or null.
   /// </summary>
   public static PackageEntry FindMatch(lorriRo.Platform2 platform, CycleType schedule, List<PackageEntry> entries)
   {
      PackageEntry result = null;

      foreach (var current in entries)
      {
         if (current.Schedule.MonthsAhead == schedule.MonthsAhead)
         {
            if (current.Platform == platform)
            {
               result = current;
               break;
            }
         }
      }
      return result;
   }

   /// <summary>
   /// Scales value by numerator/denominator in double arithmetic, so 2/4 applied to 10 gives 5, and
   /// a zero denominator gives infinity or NaN instead of an exception.
   /// </summary>
   protected double ScaleRatio(double value, VersionNumber numerator, VersionNumber denominator)
   {
      return (double)numerator.Value / (double)denominator.Value * value;
   }

   public void FillJson(lorriRo.Data.JsonObject json)
   {
      this.FillFields(json, new string[]
      {
            StringTable.Lookup(212016)
      });
   }

   /// <summary>
   /// Adds each requested field that GetFieldValue resolves; unknown fields give null and are
   /// skipped, so the JSON stays partial rather than failing.
   /// </summary>
   private void FillFields(lorriRo.Data.JsonObject json, params string[] fields)
   {
      for (int i = 0; i < fields.Length; i++)
      {
         var text2 = fields[i];
         var text = this.GetFieldValue(text2);

         if (text != null)
         {
            json.Add(text2, text);
         }
      }
   }

   /// <summary>
   /// Only the single field name used by FillJson is known and maps to Key; any other name is
   /// logged and returns null.
   /// </summary>
   private string GetFieldValue(string field)
   {
      if (field == StringTable.Lookup(212016))
      {
         return this.Key;
      }

      Log.Error(StringTable.Lookup(212029), new object[]
      {
            field
      });
      return null;
   }
   /// <summary>
   /// Pairs a package entry with a timestamp and two strings. Owner and Product return the same
   /// entry, and all setters are private, so values are fixed at construction.
   /// </summary>
   internal class Marker2
   {
      private PackageEntry owner;
      private DateTime timestamp;
      private string primary;
      private string secondary;

      public PackageEntry Owner
      {
         get { return this.owner; }
         private set { this.owner = value; }
      }

      public DateTime Timestamp
      {
         get { return this.timestamp; }
         private set { this.timestamp = value; }
      }

      public string Primary
      {
         get { return this.primary; }
         private set { this.primary = value; }
      }

      public string Secondary
      {
         get { return this.secondary; }
         private set { this.secondary = value; }
      }
      public PackageEntry Product
      {
         get { return this.owner; }
      }

      public Marker2(PackageEntry entry, DateTime time, string first, string second)
      {
         this.Owner = entry;
         this.Timestamp = time;
         this.Primary = first;
         this.Secondary = second;
      }

      /// <summary>
      /// Whole days since Timestamp, with the fraction dropped by the int cast; a timestamp in the
      /// future counts as 0 rather than negative.
      /// </summary>
      public int GetAgeDays()
      {
         int result;
         var timeSpan = CacheStore.GetUtcNow() - this.Timestamp;
         int num = (int)timeSpan.TotalDays;

         if (num >= 0)
         {
            result = num;
         }
         else
         {
            result = 0;
         }

         return result;
      }

      /// <summary>
      /// Writes each byte with byte.ToString, so in decimal form such as 255, with a string-table
      /// separator between items and nothing before the first item.
      /// </summary>
      public static string ToHexString(byte[] bytes)
      {
         var stringBuilder = new System.Text.StringBuilder();

         for (int i = 0; i < bytes.Length; i++)
         {
            if (i > 0)
            {
               stringBuilder.Append(StringTable.Lookup(36466));
            }

            byte b = bytes[i];
            var text = b.ToString();
            stringBuilder.Append(text);
         }

         return stringBuilder.ToString();
      }

      /// <summary>
      /// Splits on commas and parses each piece as a byte. A piece that fails to parse is logged
      /// and left as 0, so the array always has one slot per piece.
      /// </summary>
      public static byte[] ParseBytes(string value)
      {
         var array = value.Split(new char[]
         {
            ','
         });
         var array2 = new byte[array.Length];

         for (int i = 0; i < array2.Length; i++)
         {
            string text = array[i];
            byte b;

            if (!byte.TryParse(text, out b))
            {
               Log.Error(StringTable.Lookup(212081), new object[]
                         {
                            i,
                            text
                         });
            }
            else
            {
               array2[i] = b;
            }
         }

         return array2;
      }

      /// <summary>
      /// Writes the owner's key, the age in days and Secondary; Primary and Timestamp are not
      /// written directly.
      /// </summary>
      public void FillJson(lorriRo.Data.JsonObject json)
      {
         this.FillFields(json, new string[]
         {
            StringTable.Lookup(212016),
            StringTable.Lookup(254922),
            StringTable.Lookup(212148)
         });
      }

      private void FillFields(lorriRo.Data.JsonObject json, params string[] fields)
      {
         for (int i = 0; i < fields.Length; i++)
         {
            var text2 = fields[i];
            var text = this.GetFieldValue(text2);

            if (text != null)
            {
               json.Add(text2, text);
            }
         }
      }

      /// <summary>
      /// The first field reads through Owner, which the constructor sets from its argument with no
      /// null check.
      /// </summary>
      private string GetFieldValue(string field)
      {
         if (field == StringTable.Lookup(212016))
         {
            return this.Owner.Key;
         }

         if (field == StringTable.Lookup(254922))
         {
            int num = this.GetAgeDays();

            return num.ToString();
         }

         if (field == StringTable.Lookup(212148))
         {
            return this.Secondary;
         }

         Log.Error(StringTable.Lookup(212029), new object[]
         {
             field
         });
         return null;
      }
   }
}
