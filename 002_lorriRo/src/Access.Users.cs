using System;
using System.Collections.Generic;
using System.IO;
using lorriRo;
using lorriRo.Data;

class SessionRecord
{
    public static readonly string SuffixMarker;

    public string Tag = null;

    public string Note = null;

    public bool IsPinned = false;

    public bool IsEnabled = true;

    private string comment = "";

    public bool IsLocked = false;

    private static List<PackageEntry.Marker2> entries = new List<PackageEntry.Marker2>();

    private string name;

    public static Action<PackageEntry.Marker2> EntryRemoved;

    public int FailureCount = 0;

    private static readonly string keyPrefix;

    private string key = "";

    public int Threshold = 4;

    private bool isActive;

    private DataCycle server;

    public bool HasName
    {
        get
        {
            return !this.IsPlaceholder;
        }
    }

    /// <summary>
    /// The profile's e-mail address, or null for a placeholder profile (read by the activation
    /// prompt in LicenseDialog.cs).
    /// </summary>
    public string aasc
    {
        get
        {
            return this.HasName ? this.Name : null;
        }
    }

    public bool IsPlaceholder
    {
        get
        {
            // A profile counts as a placeholder when it has no name or its name ends with
            // SuffixMarker. DisplayName, aasc and ToString hide the name in that case.
            return string.IsNullOrEmpty(this.Name) || this.Name.EndsWith(SessionRecord.SuffixMarker);
        }
    }

    public string Name
    {
        get
        {
            return this.name;
        }
        set
        {
            // A non-empty name is also copied to SubscriptionManager.pendingProfileName. Setting
            // null or "" leaves that value unchanged.
            this.name = value;
            bool flag = string.IsNullOrEmpty(this.name);
            if (!flag)
            {
                SubscriptionManager.pendingProfileName = this.name;
            }
        }
    }

    public string DisplayName
    {
        get
        {
            return (!this.IsPlaceholder) ? this.Name : "";
        }
    }

    public string Comment
    {
        get
        {
            return this.comment;
        }
        set
        {
            this.comment = value;
        }
    }

    /// <summary>
    /// The list is static, so every SessionRecord shares the same entries. Read replaces it for all
    /// of them.
    /// </summary>
    public List<PackageEntry.Marker2> Entries
    {
        get
        {
            return SessionRecord.entries;
        }
    }

    /// <summary>
    /// Fires EntryRemoved before removal and saves afterwards. An index out of range throws in the
    /// indexer; the catch only logs it, and the list is left as it was.
    /// </summary>
    public void RemoveEntryAt(int index)
    {
        try
        {
            PackageEntry.Marker2 entry = this.Entries[index];
            if (SessionRecord.EntryRemoved != null)
            {
                SessionRecord.EntryRemoved(entry);
            }
            // Rechecked after the handler has run, because the handler may have changed the shared
            // list; RemoveAt would otherwise throw.
            if (index < this.Entries.Count)
            {
                this.Entries.RemoveAt(index);
            }
            SubscriptionManager.Instance.SaveDefault();
        }
        catch (Exception ex)
        {
            Log.Error("Exception while updating registered users list: index {0} | list size {1} | ex: {2}", new object[]
            {
            index,
            this.Entries.Count,
            ex
            });
        }
    }

    public string Key
    {
        get
        {
            return this.key;
        }
        set
        {
            // Key holds either "" or a value starting with keyPrefix. Anything else is logged and
            // cleared, which also applies to keys read from file or json.
            this.key = value;
            bool flag = string.IsNullOrEmpty(this.key);
            if (!flag && !this.key.StartsWith(SessionRecord.keyPrefix))
            {
                Log.Error("error", new object[0]);
                this.key = "";
            }
        }
    }

    public bool IsActive
    {
        get
        {
            return this.isActive;
        }
        set
        {
            this.isActive = value;
        }
    }

    public DataCycle Server
    {
        get
        {
            return this.server;
        }
        set
        {
            // Links the DataCycle back to this record. Setting null leaves the old server's
            // Settings unchanged.
            this.server = value;
            if (value != null)
            {
                value.Settings = this;
            }
        }
    }

    /// <summary>
    /// Devices the account may use, as the server sends it ("loc", kept in Threshold).
    /// </summary>
    public int DeviceLimit
    {
        get
        {
            return this.Threshold;
        }
    }

    static SessionRecord()
    {
        SessionRecord.SuffixMarker = "@*.*.*.*";
        SessionRecord.keyPrefix = "4YPPUsqtBG";
    }

    public override string ToString()
    {
        // Gives e.g. "[* / -]" for a placeholder without a server.
        string str = (!this.IsPlaceholder) ? this.Name : "*";
        string str2 = (this.Server == null) ? "-" : DataCycle.FormatDate(this.Server.EndDate);
        return "[" + str + " / " + str2 + "]";
    }

    /// <summary>
    /// Without a server, only Base-platform packages are allowed.
    /// </summary>
    public bool CanAccess(PackageEntry package, string identifier)
    {
        bool result;
        if (this.Server != null)
        {
            result = this.Server.ShouldInclude(package, identifier);
        }
        else
        {
            result = (package.Platform == Platform2.Base);
        }
        return result;
    }

    /// <summary>
    /// Works through the queued entries in order, always taking index 0. It returns true once the
    /// list is empty and false when it stops with entries still queued, so they are tried again on
    /// the next call.
    /// </summary>
    public bool ProcessEntries()
    {
        if (this.Entries.Count == 0)
        {
            return true;
        }
        // Retries for the current entry only. It goes back to 0 after each entry is removed, so
        // every entry gets up to three tries.
        int attempts = 0;
        while (this.Entries.Count > 0)
        {
            PackageEntry.Marker2 entry = this.Entries[0];
            string message;
            ServiceResult result = AccountApi.ValidatePurchase(this, SubscriptionManager.Instance.CurrentAccount, entry, out message);
            AppLog.LogInfo(StringTable.Lookup(204052), new object[]
            {
                result,
                entry.Owner
            });
            if (result != ServiceResult.Success)
            {
                if (result == ServiceResult.Rejected)
                {
                    // A rejection whose message contains this text is only warned about. It then
                    // falls through to the success path below, so the entry is removed.
                    if (message.Contains(StringTable.Lookup(204152)))
                    {
                        AppLog.LogWarning(StringTable.Lookup(204109), new object[]
                        {
                            entry.Primary,
                            entry.Owner.GetLabel(true)
                        });
                    }
                    else
                    {
                        attempts++;
                        if (attempts < 3)
                        {
                            AppLog.LogWarning(StringTable.Lookup(204177), new object[]
                            {
                                attempts
                            });
                            // The entry stays at index 0, so continue sends the same entry again.
                            continue;
                        }
                        AccountApi.ReportError(this, StringTable.Lookup(204275) + entry.Owner.GetLabel(true));
                        AppLog.LogError(StringTable.Lookup(204333), new object[]
                        {
                            entry.Owner.GetLabel(true)
                        });
                        // FailureCount is not reset here and is saved with the entries. The first
                        // three hard rejections only show the message and return false. From the
                        // fourth on, the user is asked, and answering No and then OK drops the
                        // entry.
                        this.FailureCount++;
                        iMessageBox.ShowModal(null, StringTable.Lookup(204300) + entry.Owner.GetLabel(true) + StringTable.Lookup(204384) + message + StringTable.Lookup(203053), StringTable.Lookup(203056), iMessageBox.Buttons.OK);
                        if (this.FailureCount <= 3)
                        {
                            return false;
                        }
                        if (iMessageBox.ShowModal(null, StringTable.Lookup(203810), StringTable.Lookup(203931), iMessageBox.Buttons.YesNo) != iDialogResult.No)
                        {
                            return false;
                        }
                        AppLog.LogError(StringTable.Lookup(203039), new object[0]);
                        if (iMessageBox.ShowModal(null, StringTable.Lookup(204578), StringTable.Lookup(204745), iMessageBox.Buttons.OK) != iDialogResult.OK)
                        {
                            return false;
                        }
                        AppLog.LogError(StringTable.Lookup(204029), new object[0]);
                        this.RemoveEntryAt(0);
                        continue;
                    }
                }
                else
                {
                    // Any result other than Success or Rejected also gets three tries. After that
                    // the entry is kept and the method returns false.
                    attempts++;
                    if (attempts < 3)
                    {
                        AppLog.LogWarning(StringTable.Lookup(204177), new object[]
                        {
                            attempts
                        });
                        continue;
                    }
                    AppLog.LogError(StringTable.Lookup(203072), new object[]
                    {
                        entry.Owner.GetLabel(true)
                    });
                    iMessageBox.ShowModal(null, StringTable.Lookup(204300) + entry.Owner.GetLabel(true) + StringTable.Lookup(203182), StringTable.Lookup(202885), iMessageBox.Buttons.OK);
                    return false;
                }
            }
            AppLog.LogInfo(StringTable.Lookup(202997), new object[]
            {
                entry.Owner
            });
            attempts = 0;
            this.RemoveEntryAt(0);
        }
        AppLog.LogInfo(StringTable.Lookup(202967), new object[0]);
        // Reached only when every entry has been removed.
        AccountApi.ValidateLogin(this);
        SubscriptionManager.Instance.SaveDefault();
        return true;
    }

    /// <summary>
    /// Compares encoded forms, so Key is never decoded for the check.
    /// </summary>
    public bool MatchesKey(string value)
    {
        return SessionRecord.Encode(value) == this.Key;
    }

    public void SetKey(string value)
    {
        string str = SessionRecord.Encode(value);
        this.Key = str;
        string str2 = SessionRecord.Decode(this.Key);
        if (value != str2)
        {
            Log.Error("error ({0}) - decoded: {1}", new object[]
            {
            value.Length,
            new string('*', str2.Length)
            });
        }
    }

    public static string EncodeKey(string value)
    {
        return SessionRecord.Encode(value);
    }

    /// <summary>
    /// Null or empty input gives "", which the Key setter accepts as no key.
    /// </summary>
    internal static string Encode(string value)
    {
        string result;
        if (string.IsNullOrEmpty(value))
        {
            result = "";
        }
        else
        {
            // Encodes each printable ASCII code (33..126) by mirroring it in that range, adding 17
            // per 1-based position and wrapping by 94. The output is reversed. Other characters
            // are copied unchanged but still moved.
            int length = value.Length;
            char[] array = new char[value.Length];
            for (int i = 0; i < length; i++)
            {
                int code = value[i];
                if (code >= 33 && code <= 126)
                {
                    // Example for "AB". 'A' (65) becomes 94, plus 17 gives 111 ('o'). 'B' (66)
                    // becomes 93, plus 34 gives 127, which wraps to 33 ('!'). The reversal gives
                    // "!o" after the prefix.
                    code = 33 + (126 - code);
                    code += (i + 1) * 17;
                    for (; code > 126; code -= 94)
                    {
                    }
                }
                int position = length - 1 - i;
                array[position] = (char)code;
            }
            string text = SessionRecord.keyPrefix + new string(array);
            // Round-trip check. Only the length and asterisks are logged, so neither string itself
            // reaches the log.
            string text2 = SessionRecord.Decode(text);
            if (value != text2)
            {
                Log.Error("error ({0}) - decoded: {1}", new object[]
                {
                value.Length,
                new string('*', text2.Length)
                });
            }
            result = text;
        }
        return result;
    }

    public static string Decode(string value)
    {
        int length = value.Length;
        string result;
        // Values shorter than 4 characters decode to "".
        if (length >= 4)
        {
            value = value.Substring(3);
            int count = value.Length;
            char[] array = new char[value.Length];
            for (int i = 0; i < count; i++)
            {
                int code = value[i];
                int position = count - 1 - i;
                if (code >= 33 && code <= 126)
                {
                    // Undoes Encode. The shift is taken from the character's position after
                    // reversal, which is the 1-based index it had before encoding.
                    code -= (position + 1) * 17;
                    for (; code < 33; code += 94)
                    {
                    }
                    code = 33 + (126 - code);
                }
                array[position] = (char)code;
            }
            result = new string(array);
        }
        else
        {
            result = "";
        }
        return result;
    }

    /// <summary>
    /// The copy goes through the Name and Key setters, so it updates pendingProfileName and
    /// rechecks the key prefix. Entries are shared and not copied.
    /// </summary>
    public SessionRecord Clone()
    {
        return new SessionRecord
        {
            Name = this.Name,
            Key = this.Key,
            IsActive = this.IsActive
        };
    }

    public void SaveBasic(JsonObject json)
    {
        this.AddFields(json, new string[]
        {
            "id"
        });
    }

    public void SaveExtended(JsonObject json)
    {
        this.AddFields(json, new string[]
        {
            "id",
            "cfg",
            "reg",
            "dev"
        });
    }

    public void SaveFull(JsonObject json)
    {
        this.SaveExtended(json);
        this.AddFields(json, new string[]
        {
            "vip",
            "mod"
        });
    }

    /// <summary>
    /// This payload gets the full field set without "cfg", so the stored key is not sent here.
    /// </summary>
    public JsonObject PrepareJson(JsonObject json)
    {
        this.SaveFull(json);
        if (json.Items.ContainsKey("cfg"))
        {
            json.Items.Remove("cfg");
        }
        this.AddFields(json, new string[]
        {
            "bye"
        });
        this.AddFields(json, new string[]
        {
            "laa"
        });
        // The "lo" fields read Server directly in GetFieldValue, so they are added only when a
        // server is set.
        if (this.Server != null)
        {
            this.AddFields(json, new string[]
            {
                "log",
                "los",
                "lot",
                "lou"
            });
        }
        return json;
    }

    /// <summary>
    /// Fields whose value is null are left out of the json instead of being written empty.
    /// </summary>
    private void AddFields(JsonObject json, params string[] keys)
    {
        for (int i = 0; i < keys.Length; i++)
        {
            string text = keys[i];
            string text2 = this.GetFieldValue(text);
            if (text2 != null)
            {
                json.Add(text, text2);
            }
        }
    }

    private string GetFieldValue(string fieldKey)
    {
        switch (fieldKey)
        {
            case "laa":
                return this.IsPinned.ToString();
            case "id":
                return this.Name;
            case "vip":
                return this.Tag;
            case "mod":
                return this.Note;
            case "cfg":
                return this.Key;
            case "reg":
                return this.Comment;
            case "bye":
                return this.IsLocked.ToString();
            case "dev":
                return DeviceProfile.LoadMacAddress();
            case "log":
                {
                    DataSubscription record = this.Server.PrimaryRecord;
                    PlatformFlags product = record.Product;
                    return product.FormatFlags() + ", " + DataCycle.FormatRange(record.ValidFrom, record.ValidTo);
                }
            case "los":
                {
                    // Null when there are no identifiers, so the key is omitted. Otherwise the
                    // identifiers are comma-joined, e.g. "a,b".
                    if (this.Server.Identifiers.Count <= 0)
                    {
                        return null;
                    }
                    string text = this.Server.Identifiers[0];
                    for (int i = 1; i < this.Server.Identifiers.Count; i++)
                    {
                        text = text + "," + this.Server.Identifiers[i];
                    }
                    return text;
                }
            case "lot":
                {
                    DataSubscription amendment = this.Server.AmendmentRecord;
                    if (amendment == null)
                    {
                        return null;
                    }
                    return DataCycle.FormatRange(amendment.ValidFrom, amendment.ValidTo);
                }
            case "lou":
                {
                    DataSubscription multiplatform = this.Server.GetForPlatform(Platform2.Multiplatform);
                    if (multiplatform == null)
                    {
                        return null;
                    }
                    return DataCycle.FormatRange(multiplatform.ValidFrom, multiplatform.ValidTo);
                }
        }
        Log.Error("Non-existent key: {0}", new object[]
        {
            fieldKey
        });
        return null;
    }

    /// <summary>
    /// Keys starting with "lo" (server data and "loc") are skipped here. Null values are skipped
    /// too.
    /// </summary>
    public void LoadFields(JsonObject json)
    {
        foreach (KeyValuePair<string, string> current in json.Items)
        {
            KeyValuePair<string, string> keyValuePair = current;
            if (!keyValuePair.Key.StartsWith("lo"))
            {
                if (keyValuePair.Value != null)
                {
                    this.LoadField(keyValuePair.Key, keyValuePair.Value);
                }
            }
        }
    }

    private void LoadField(string fieldKey, string value)
    {
        try
        {
            DateTime from;
            DateTime to;
            switch (fieldKey)
            {
                case "vip":
                    this.Tag = value;
                    break;
                case "log":
                    {
                        // Expects "flags:range". A value without ':' throws at parts[1], and the
                        // catch logs it, leaving Server unchanged.
                        string[] parts = value.Split(new char[]
                        {
                            ':'
                        });
                        string flags = parts[0];
                        if (flags == StringTable.Lookup(163482))
                        {
                            flags = StringTable.Lookup(170609);
                        }
                        PlatformFlags product = PlatformFlags.Parse(flags);
                        DataCycle.TryParseRange(parts[1], out from, out to);
                        this.Server = new DataCycle(product, from, to, null);
                        break;
                    }
                case "loe":
                case "loi":
                case "loa":
                    break;
                case "id":
                    this.Name = value;
                    break;
                case "cfg":
                    this.Key = value;
                    break;
                case "laa":
                    Utilities.TryParse(value, ref this.IsPinned);
                    break;
                case "bye":
                    Utilities.TryParse(value, ref this.IsLocked);
                    break;
                case "reg":
                    this.Comment = value;
                    break;
                case "mod":
                    this.Note = value;
                    break;
                case "loc":
                    Utilities.TryParse(value, ref this.Threshold);
                    // The record keeps any parsed value, but the static DataCycle.Threshold is
                    // only raised from values of 4 or more.
                    if (this.Threshold >= 4)
                    {
                        DataCycle.Threshold = this.Threshold;
                    }
                    break;
                case "los":
                    {
                        // Replaces the list rather than appending to it. Empty items and
                        // duplicates are dropped. A null Server throws here, and the catch logs
                        // it.
                        this.Server.Identifiers.Clear();
                        string[] array = value.Split(new char[]
                        {
                            ','
                        });
                        for (int i = 0; i < array.Length; i++)
                        {
                            string text = array[i];
                            if (!string.IsNullOrEmpty(text))
                            {
                                if (!this.Server.Identifiers.Contains(text))
                                {
                                    this.Server.Identifiers.Add(text);
                                }
                            }
                        }
                        break;
                    }
                case "lot":
                    {
                        DataCycle.TryParseRange(value, out from, out to);
                        DataSubscription.IfrSubscription ifr = new DataSubscription.IfrSubscription(this.Server, from, to);
                        this.Server.SetRecord(ifr);
                        break;
                    }
                case "lou":
                    {
                        DataCycle.TryParseRange(value, out from, out to);
                        DataSubscription.MultiplatformSubscription multiplatform = new DataSubscription.MultiplatformSubscription(this.Server, from, to);
                        this.Server.SetRecord(multiplatform);
                        break;
                    }
                default:
                    // These three keys are accepted and ignored without logging.
                    if (fieldKey == StringTable.Lookup(203349) || fieldKey == StringTable.Lookup(203358) || fieldKey == StringTable.Lookup(203446))
                    {
                        break;
                    }
                    if (!fieldKey.StartsWith("lo"))
                    {
                        Log.Error("non-existent key: {0} | val: {1}", new object[]
                        {
                            fieldKey,
                            value
                        });
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("parse error: {0} | val: {1} | ex: {2}", new object[]
            {
                fieldKey,
                value,
                ex
            });
        }
    }

    /// <summary>
    /// The line order must match Read exactly. The Key and entry lines are left out in test mode,
    /// so a file has to be read in the same mode it was written in, or every later line shifts.
    /// </summary>
    public void Save(TextWriter writer)
    {
        if (writer != null)
        {
            writer.WriteLine(this.IsEnabled.ToString());
            writer.WriteLine(this.Name);
            if (!AccountApi.IsTestMode)
            {
                writer.WriteLine(this.Key);
            }
            writer.WriteLine(this.Comment);
            bool flag = this.Server != null;
            writer.WriteLine(flag);
            if (flag)
            {
                this.Server.Save(writer);
            }
            if (!AccountApi.IsTestMode)
            {
                bool flag2 = this.Entries.Count > 0;
                // FailureCount is written only when there are entries, matching the conditional
                // read in Read.
                writer.WriteLine(this.Entries.Count.ToString());
                if (flag2)
                {
                    writer.WriteLine(this.FailureCount.ToString());
                    foreach (PackageEntry.Marker2 current in this.Entries)
                    {
                        string text = DataCycle.FormatDate(current.Timestamp);
                        // Each entry is one line, "date|packageKey|primary|secondary".
                        string str = text + "|" + current.Owner.Key + "|" + current.Primary + "|" + current.Secondary;
                        writer.WriteLine(str);
                    }
                }
            }
            writer.WriteLine(this.IsPinned);
        }
    }

    public static SessionRecord Load(TextReader reader)
    {
        // Files from Save are read as version 1102, which includes the IsPinned line.
        return SessionRecord.Read(1102, reader);
    }

    public static SessionRecord Read(int version, TextReader reader)
    {
        SessionRecord record = new SessionRecord();
        if (reader != null)
        {
            Utilities.TryParse(reader.ReadLine(), ref record.IsEnabled);
            record.Name = reader.ReadLine();
            if (!AccountApi.IsTestMode)
            {
                record.Key = reader.ReadLine();
            }
            record.Comment = reader.ReadLine();
            // Files older than 1100 have eight extra lines after Comment, which are skipped.
            if (version < 1100)
            {
                for (int i = 0; i < 8; i++)
                {
                    reader.ReadLine();
                }
            }
            bool flag = false;
            Utilities.TryParse(reader.ReadLine(), ref flag);
            if (flag)
            {
                record.Server = DataCycle.Load(reader);
            }
            if (!AccountApi.IsTestMode)
            {
                int num = 0;
                Utilities.TryParse(reader.ReadLine(), ref num);
                List<PackageEntry.Marker2> list = new List<PackageEntry.Marker2>();
                if (num > 0)
                {
                    Utilities.TryParse(reader.ReadLine(), ref record.FailureCount);
                }
                for (int i = 0; i < num; i++)
                {
                    string[] array = reader.ReadLine().Split(new char[]
                    {
                '|'
                    });
                    // Lines that don't split into exactly four parts, or that have a bad date or a
                    // package key not among the defaults, are dropped without logging.
                    if (array.Length == 4)
                    {
                        DateTime timestamp;
                        if (DataCycle.TryParseDate(array[0], out timestamp))
                        {
                            string packageKey = array[1];
                            List<PackageEntry> packages = PackageEntry.CreateDefaults(DeviceProfile.DefaultSource);
                            PackageEntry package = PackageEntry.FindByKey(packageKey, packages);
                            if (package != null)
                            {
                                string primary = array[2];
                                string secondary = array[3];
                                PackageEntry.Marker2 item = new PackageEntry.Marker2(package, timestamp, primary, secondary);
                                list.Add(item);
                            }
                        }
                    }
                }
                SessionRecord.entries = list;
            }
            // IsPinned is stored only from version 1102 on. Older files keep the default false.
            if (version >= 1102)
            {
                Utilities.TryParse(reader.ReadLine(), ref record.IsPinned);
            }
        }
        return record;
    }
}
