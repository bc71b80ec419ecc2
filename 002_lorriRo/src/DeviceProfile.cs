/*
 * Describes one device, either this machine or one read back from storage or JSON, and converts it
 * to and from JSON key/value pairs and a line-per-field text format. Create fills in the machine's
 * identity: LoadMacAddress picks a network interface, encodes its hardware address with
 * FormatMacAddress and caches the result for the process, and the OS version is read once into
 * static fields. GetValue and SetValue map keys to fields for the
 * AddFields/AddIdentity/AddExtendedFields writers and for ApplyItems. Save and LoadFrom must agree
 * on line order. Static helpers classify device name strings into PlatformFlags values or display
 * labels, using caches that are filled on first use.
 */
using lorriRo;
using lorriRo.Application;
using lorriRo.Data;
using static lorriRo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

/// <summary>
/// Instances hold per-device fields; static members hold process-wide state: the cached address,
/// the OS version, the kind and name lookups, and the latest version number read from a version
/// key.
/// </summary>
internal class DeviceProfile
{
	/// <summary>
	/// Category given to every new profile by the constructor and again by Create; it is writable,
	/// so changing it affects only profiles built afterward.
	/// </summary>
	public static PlatformFlags DefaultSource;

	public static PlatformFlags FallbackSource;

	public static readonly DeviceType Device;

	public static readonly String UserDataPath;

	/// <summary>
	/// Stays null until LoadMacAddress finds an address; a null result is not kept, so the
	/// interface scan runs again on the next call.
	/// </summary>
	private static String cachedMacAddress;

	public static Func<String> ValueProvider;

	/// <summary>
	/// Int32.MinValue means the value has not been computed yet; OsVersionCode replaces it on first
	/// read.
	/// </summary>
	private static int osVersionCode;

	/// <summary>
	/// Valid only after OsVersionCode has run; it keeps its initial 1 if the OS version could not
	/// be read.
	/// </summary>
	private static int osMajor;

	public bool IsEnabled;

	public String MacAddress;

	public String Product;

	public String Vendor;

	public PlatformFlags Category;

	public int Width;

	public int Height;

	public String Tag;

	/// <summary>
	/// The account the device is attached to (its Vendor field, sent with the device's fields and
	/// set to the profile name when the device joins a subscription), as the sign-out screen
	/// calls it: signing out clears it, as StatusForm does with Vendor.
	/// </summary>
	public String DeviceToken
	{
		get { return Vendor; }
		set { Vendor = value; }
	}

	/// <summary>
	/// The same account e-mail as the activation prompt (LicenseDialog.cs) reads and sets it before
	/// UpdateDevice.
	/// </summary>
	public String wdk
	{
		get { return Vendor; }
		set { Vendor = value; }
	}

	/// <summary>
	/// Starts of the app with this device profile (counted on the map's first tick).
	/// </summary>
	public int wdn;

	private DataCycle location;

	/// <summary>
	/// Shared by all profiles: whichever profile last applied the version key sets it, and
	/// UpdateAvailable compares it with the running build's number.
	/// </summary>
	public static int LatestVersion;

	/// <summary>
	/// Memo for LookupKind, keyed by the exact string passed in, so names differing only in case or
	/// whitespace get separate entries.
	/// </summary>
	private static Dictionary<String, PlatformFlags> kindCache;

	/// <summary>
	/// Null until GetDeviceNames first loads the name file.
	/// </summary>
	private static Dictionary<String, String> deviceNames;

	static DeviceProfile()
	{
		UserDataPath = Constants.UserDir + StringTable.Lookup(211204);
		DefaultSource = PlatformFlags.Windows2;
		FallbackSource = PlatformFlags.ExceptWindows;
		Device = DeviceType.Windows;
		cachedMacAddress = null;
		ValueProvider = null;
		osVersionCode = Int32.MinValue;
		osMajor = 1;
		kindCache = new Dictionary<String, PlatformFlags>();
		deviceNames = null;
		return ;
	}

	public DeviceProfile()
	{
		this.IsEnabled = true;
		this.Product = "";
		this.Vendor = "";
		this.Category = DefaultSource;
		// Placeholder tag for profiles not built by Create, which overwrites it with the OS label.
		this.Tag = StringTable.Lookup(14963);
		return ;
	}

	/// <summary>
	/// Builds the profile for this machine: the cached encoded address, an OS version label as Tag,
	/// and the default category.
	/// </summary>
	public static DeviceProfile Create()
	{
		DeviceProfile profile = new DeviceProfile();
		profile.MacAddress = LoadMacAddress();
		GetOsVersionLabel(out profile.Tag);
		profile.Category = DefaultSource;
		return profile;
	}

	public static String LoadMacAddress()
	{
		// Only the first successful lookup scans interfaces and logs; later calls return the
		// cached string.
		if (cachedMacAddress == null)
		{
			cachedMacAddress = ReadMacAddress();
			Log.Info(StringTable.Lookup(211222), cachedMacAddress, Device);
			if (Constants.IsiPhone)
			{
				if (Constants.IsiPhone6P)
				{
					Log.Info(StringTable.Lookup(211312));
				}
				else if (Constants.IsiPhone6R)
				{
					Log.Info(StringTable.Lookup(211273));
				}
			}
		}
		return cachedMacAddress;
	}

	private static String ReadMacAddress()
	{
		return FindMacAddress();
	}

	/// <summary>
	/// Returns the first address for which SubscriptionManager.IsLocalDataCurrent is true, and
	/// otherwise falls back to the first address enumerated, logging a warning. It returns null
	/// when there are no candidates or when the scan throws.
	/// </summary>
	private static String FindMacAddress()
	{
		try
		{
			String firstAddress = null;
			String address;
			// The enumeration is lazy, so returning early means the remaining interfaces are never
			// inspected.
			using (IEnumerator<String> enumerator = EnumerateMacAddresses().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					address = enumerator.Current;
					if (firstAddress == null)
					{
						firstAddress = address;
					}
					if (SubscriptionManager.IsLocalDataCurrent(address))
					{
						return address;
					}
				}
			}
			Log.Warn(StringTable.Lookup(211366), firstAddress);
			return firstAddress;
		}
		catch (Exception ex)
		{
			Log.Error(StringTable.Lookup(211424), ex);
		}
		return null;
	}

	/// <summary>
	/// Yields encoded addresses only for interfaces that are not loopback or PPP, that have at
	/// least one multicast address and that have IPv4 properties. An interface whose properties
	/// throw is logged and skipped, not fatal.
	/// </summary>
	private static IEnumerable<String> EnumerateMacAddresses()
	{
		foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
		{
			String address = null;
			try
			{
				if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && networkInterface.GetIPProperties().MulticastAddresses.Any())
				{
					IPv4InterfaceProperties ipProperties = networkInterface.GetIPProperties().GetIPv4Properties();
					if (ipProperties != null)
					{
						if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ppp)
						{
							// PhysicalAddress.ToString gives hex digits with no separators;
							// lowercasing puts the letters in the a–z range that FormatMacAddress
							// remaps. An interface with no hardware address yields an empty
							// string, which is still yielded because it is not null.
							address = FormatMacAddress(networkInterface.GetPhysicalAddress().ToString().ToLowerInvariant());
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warn(StringTable.Lookup(206121), networkInterface, ex.Message);
			}
			if (address != null)
			{
				yield return address;
			}
		}
	}

	/// <summary>
	/// Maps each lowercase letter and digit to a lowercase letter, leaves other characters as they
	/// are, reverses the result and adds a fixed prefix. For example, "a1": 'a' mirrors to 'z'
	/// (122), plus 1*17 gives 139, and wrapping down by 26 gives 113 ('q'); '1' becomes 122-2*8=106
	/// ('j'). After reversal the body is "jq". Empty or null input returns "" with no prefix.
	/// </summary>
	internal static String FormatMacAddress(String text)
	{
		if (String.IsNullOrEmpty(text))
		{
			return "";
		}
		int lastIndex = text.Length - 1;
		char[] chars = new char[text.Length];
		for (int index = 0; index < lastIndex + 1; index++)
		{
			int code = text[index];
			if (code >= 97 && code <= 122)
			{
				// Mirrors the letter within a–z, then shifts it by 17 times its one-based
				// position, so the same letter encodes differently at different positions.
				code = 97 + (122 - code);
				code += (index + 1) * 17;
				// Subtracting 26 from any value above 122 leaves it above 96, so the result always
				// stays within a–z.
				while (code > 122)
				{
					code -= 26;
				}
			}
			else
			{
				if (code >= 48)
				{
					if (code <= 57)
					{
						// Digits '0' through '9' map to the even-offset letters 'h' through 'z'.
						code = 122 - 2 * (57 - code);
					}
				}
			}
			// Writing to the mirrored index reverses the string while encoding it.
			int target = lastIndex - index;
			chars[target] = (char) code;
		}
		String encoded = new String(chars);
		if (encoded.EndsWith(StringTable.Lookup(211392)))
		{
			Log.Info(StringTable.Lookup(211399) + text + StringTable.Lookup(36455) + encoded);
		}
		// This prefix is the same lookup key that ParseKind, ComputeKind and ClassifyDevice test
		// for, so encoded addresses classify as Windows devices.
		return StringTable.Lookup(134455) + encoded;
	}

	public static int OsMajor
	{
		get
		{
			// Reading OsVersionCode is done for its side effect of filling osMajor on first use.
			int versionCode = OsVersionCode;
			return osMajor;
		}
	}

	public static int OsVersionCode
	{
		get
		{
			if (osVersionCode == Int32.MinValue)
			{
				String versionText = StringTable.Lookup(211003);
				try
				{
					versionText = GetOsVersionString();
					OperatingSystem osVersion = Environment.OSVersion;
					osMajor = osVersion.Version.Major;
					int minor = osVersion.Version.Minor;
					// Packs major and minor into one comparable number, e.g. version 6.1 gives
					// 60100 and 10.0 gives 100000.
					osVersionCode = osMajor * 10000 + minor * 100;
					Log.Info(StringTable.Lookup(210946), osMajor, minor, Environment.OSVersion);
				}
				catch (Exception ex)
				{
					Log.Error(StringTable.Lookup(211045), versionText, ex);
					// On failure the code falls back to 10100, and osMajor keeps whatever value it
					// already had.
					osVersionCode = 10100;
				}
			}
			return osVersionCode;
		}
	}

	public static String GetOsVersionString()
	{
		return Environment.OSVersion.Version.ToString();
	}

	public static void GetOsVersionLabel(out String label)
	{
		String verLine = GetOsVersionString();
		label = StringTable.Lookup(211033) + verLine;
	}

	public DataCycle Location
	{
		get
		{
			return location;
		}
		set
		{
			// Logs only when an existing cycle is cleared. Any new cycle is marked draft, and if
			// it is not usable for IFR, a monthly IFR cycle ending on the same date is added
			// before it is marked draft again.
			DataCycle previous = location;
			if (previous != null)
			{
				if (value == null)
				{
					Log.Info(StringTable.Lookup(211106), location);
				}
			}
			location = value;
			if (location != null)
			{
				location.IsDraft = true;
				if (!location.IsPlatformUsable(Platform2.IFR))
				{
					location.CreateForPlatform(Platform2.IFR, CycleType.Monthly).EndDate = location.EndDate;
					location.IsDraft = true;
				}
			}
			return;
		}
	}

	public override String ToString()
	{
		String productPart = !String.IsNullOrEmpty(Product) ? StringTable.Lookup(211075) + Product : "";
		String vendorPart = !String.IsNullOrEmpty(Vendor) ? StringTable.Lookup(211083) + Vendor : "";
		return StringTable.Lookup(211091) + MacAddress + StringTable.Lookup(36245) + Category.ToString() + productPart + vendorPart + StringTable.Lookup(36248);
	}

	public void AddFields(JsonObject json)
	{
		AddValues(json, StringTable.Lookup(254846), StringTable.Lookup(211096), StringTable.Lookup(211178), StringTable.Lookup(211190), StringTable.Lookup(211141), StringTable.Lookup(211150), StringTable.Lookup(211754));
		return;
	}

	public void AddIdentity(JsonObject json)
	{
		AddValues(json, StringTable.Lookup(254846));
		return;
	}

	public JsonObject AddExtendedFields(JsonObject json)
	{
		AddValues(json, StringTable.Lookup(254846), StringTable.Lookup(211096), StringTable.Lookup(211178), StringTable.Lookup(211190), StringTable.Lookup(211141), StringTable.Lookup(211150), StringTable.Lookup(211770), StringTable.Lookup(211724), StringTable.Lookup(211741));
		return json;
	}

	/// <summary>
	/// Adds one JSON entry per key, in the order given. Keys that GetValue does not recognise, and
	/// null field values, produce no entry.
	/// </summary>
	private void AddValues(JsonObject json, params String[] keys)
	{
		int index;
		String key;
		String value;
		String[] values = keys;
		for (index = 0; index < values.Length; index++)
		{
			key = values[index];
			value = GetValue(key);
			if (value != null)
			{
				json.Add(key, value);
			}
		}
		return;
	}

	/// <summary>
	/// The range key returns a placeholder string when there is no Location, which SetValue and
	/// LoadFrom treat as "no range". Unknown keys are logged as errors and return null.
	/// </summary>
	private String GetValue(String key)
	{
		if (key == StringTable.Lookup(254846))
		{
			return MacAddress;
		}
		if (key == StringTable.Lookup(211096))
		{
			return Product;
		}
		if (key == StringTable.Lookup(211178))
		{
			return Vendor;
		}
		if (key == StringTable.Lookup(211141))
		{
			return Tag;
		}
		if (key == StringTable.Lookup(211190))
		{
			return Category.FormatFlags();
		}
		if (key == StringTable.Lookup(211724))
		{
			String range;
			if (Location == null)
			{
				range = StringTable.Lookup(46263);
			}
			else
			{
				range = DataCycle.FormatRange(Location.StartDate, Location.EndDate);
			}
			return range;
		}
		if (key == StringTable.Lookup(211150))
		{
			return Width.ToString();
		}
		if (key == StringTable.Lookup(211770))
		{
			return Height.ToString();
		}
		if (key == StringTable.Lookup(211754))
		{
			return Constants.SoftwareVersionNumber.ToString();
		}
		Log.Error(StringTable.Lookup(211829), key);
		return null;
	}

	/// <summary>
	/// Applies entries in the SortedDictionary's key order. The range branch of SetValue builds its
	/// cycle from MacAddress as it stands at that moment, so whether the address key has already
	/// been applied depends on that order.
	/// </summary>
	public void ApplyItems(JsonObject json)
	{
		KeyValuePair<String, String> item;
		using (SortedDictionary<String, String>.Enumerator enumerator = json.Items.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				item = enumerator.Current;
				// Keys with this prefix are skipped here, and entries with null values are
				// ignored, leaving their fields unchanged.
				if (item.Key.StartsWith(StringTable.Lookup(54255)))
				{
					continue;
				}
				if (item.Value != null)
				{
					SetValue(item.Key, item.Value);
					continue;
				}
			}
		}
		return;
	}

	/// <summary>
	/// Each recognised key sets one field; a parse failure is caught and logged, and leaves that
	/// field as it was.
	/// </summary>
	private void SetValue(String key, String value)
	{
		try
		{
			if (key == StringTable.Lookup(254846))
			{
				MacAddress = value;
				return;
			}
			if (key == StringTable.Lookup(211096))
			{
				Product = value;
				return;
			}
			if (key == StringTable.Lookup(211178))
			{
				Vendor = value;
				return;
			}
			if (key == StringTable.Lookup(211190))
			{
				Category = PlatformFlags.Parse(value);
				return;
			}
			if (key == StringTable.Lookup(211141))
			{
				Tag = value;
				return;
			}
			if (key == StringTable.Lookup(211724))
			{
				DateTime startDate = default(DateTime);
				DateTime endDate = default(DateTime);
				// The placeholder keeps both dates at default(DateTime), but a Location cycle is
				// still created, unlike LoadFrom, which leaves Location null in that case.
				if (value != StringTable.Lookup(46263))
				{
					DataCycle.TryParseRange(value, out startDate, out endDate);
				}
				Location = new DataCycle(PlatformFlags.All2, startDate, endDate, MacAddress);
				return;
			}
			if (key == StringTable.Lookup(211150))
			{
				Width = Int32.Parse(value);
				return;
			}
			if (key == StringTable.Lookup(211770))
			{
				Height = Int32.Parse(value);
				return;
			}
			if (key == StringTable.Lookup(211754))
			{
				// Updates the shared LatestVersion rather than anything on this instance.
				LatestVersion = Int32.Parse(value);
				return;
			}
			if (key.StartsWith(StringTable.Lookup(54255)))
			{
				return;
			}
			Log.Error(StringTable.Lookup(211877), key, value);
		}
		catch (Exception ex)
		{
			Log.Error(StringTable.Lookup(211942), key, value, ex);
		}
	}

	public static bool UpdateAvailable
	{
		get
		{
			return LatestVersion > Constants.SoftwareVersionNumber;
		}
	}

	/// <summary>
	/// Case-sensitive prefix test. Its iOS prefix key differs from the one ComputeKind and
	/// ParseAltKind use.
	/// </summary>
	public static PlatformFlags ParseKind(String name)
	{
		if (name.StartsWith(StringTable.Lookup(28830)))
		{
			return PlatformFlags.IOS;
		}
		if (name.StartsWith(StringTable.Lookup(134449)))
		{
			return PlatformFlags.Android2;
		}
		if (name.StartsWith(StringTable.Lookup(134455)))
		{
			return PlatformFlags.Windows2;
		}
		return PlatformFlags.Device2;
	}

	/// <summary>
	/// Line order must match LoadFrom: in test mode address, flags and tag come first, then
	/// product, vendor, range or placeholder, width and height. An exception is logged and may
	/// leave a partial record.
	/// </summary>
	public void Save(TextWriter writer)
	{
		if (writer == null)
		{
			return;
		}
		try
		{
			String range;
			if (AccountApi.IsTestMode)
			{
				writer.WriteLine(MacAddress);
				writer.WriteLine(Category.FormatFlags());
				writer.WriteLine(Tag);
			}
			writer.WriteLine(Product);
			writer.WriteLine(Vendor);
			if (Location != null)
			{
				range = DataCycle.FormatRange(Location.StartDate, Location.EndDate);
				writer.WriteLine(range);
			}
			else
			{
				writer.WriteLine(StringTable.Lookup(46263));
			}
			writer.WriteLine(Width.ToString());
			writer.WriteLine(Height.ToString());
		}
		catch (Exception ex)
		{
			Log.Error(StringTable.Lookup(211499), this, ex);
		}
	}

	public static DeviceProfile Load(TextReader reader)
	{
		return LoadFrom(1102, reader);
	}

	public static DeviceProfile LoadFrom(int version, TextReader reader)
	{
		if (reader == null)
		{
			return null;
		}
		// Outside test mode the address, category and tag come from this machine via Create rather
		// than from the reader, matching Save, which omits those lines. A parse failure is logged
		// and the partly filled profile is still returned.
		DeviceProfile profile = AccountApi.IsTestMode ? new DeviceProfile() : Create();
		String range;
		String width;
		String height;
		String flags;
		try
		{
			if (AccountApi.IsTestMode)
			{
				profile.MacAddress = reader.ReadLine();
				flags = reader.ReadLine();
				profile.Category = PlatformFlags.Parse(flags);
				profile.Tag = reader.ReadLine();
			}
			profile.Product = reader.ReadLine();
			profile.Vendor = reader.ReadLine();
			range = reader.ReadLine();
			DateTime startDate;
			DateTime endDate;
			// The placeholder leaves Location null.
			if (range != StringTable.Lookup(46263))
			{
				DataCycle.TryParseRange(range, out startDate, out endDate);
				profile.Location = new DataCycle(PlatformFlags.All2, startDate, endDate, profile.MacAddress);
			}
			width = reader.ReadLine();
			profile.Width = Int32.Parse(width);
			height = reader.ReadLine();
			profile.Height = Int32.Parse(height);
		}
		catch (Exception ex)
		{
			Log.Error(StringTable.Lookup(211556), profile, ex);
		}
		return profile;
	}

	/// <summary>
	/// Combines the label from ClassifyDevice with the detail from ExtractDetail when both are
	/// non-empty, falls back to the label alone, and returns the raw name only when the label is
	/// empty.
	/// </summary>
	public static String FormatDisplayName(String name)
	{
		String kind = ClassifyDevice(name);
		String detail = ExtractDetail(name);
		if (kind != "")
		{
			if (detail != "")
			{
				return kind + StringTable.Lookup(48355) + detail + StringTable.Lookup(36853);
			}
		}
		if (kind != "")
		{
			return kind;
		}
		return name;
	}

	/// <summary>
	/// For the listed model prefixes the whole name is uppercased. Otherwise the text after the
	/// separator is taken, provided the separator sits at index 2 or later. If no detail results,
	/// the text after the first '.' is returned, or else the name unchanged.
	/// </summary>
	public static String ExtractDetail(String name)
	{
		int position;
		String lower = name.Trim().ToLower();
		String detail = "";
		if (lower.StartsWith(StringTable.Lookup(211551)) || lower.StartsWith(StringTable.Lookup(84871)) || lower.StartsWith(StringTable.Lookup(211618)) || lower.StartsWith(StringTable.Lookup(211621)) || lower.StartsWith(StringTable.Lookup(211624)))
		{
			detail = name.ToUpper();
		}
		else
		{
			// Case-sensitive, unlike the trimmed lowercase checks above, and it drops exactly
			// three characters.
			if (name.StartsWith(StringTable.Lookup(134455)))
			{
				return name.Substring(3);
			}
			// A missing separator gives IndexOf -1, so position becomes 0 and the substring is
			// skipped.
			position = name.IndexOf(StringTable.Lookup(50209)) + 1;
			if (position > 2)
			{
				detail = name.Substring(position);
			}
		}
		if (!String.IsNullOrEmpty(detail))
		{
			return detail;
		}
		position = name.IndexOf('.');
		if (position >= 0)
		{
			return name.Substring(position + 1);
		}
		return name;
	}

	/// <summary>
	/// Order matters: the two substring checks win over every prefix check. Names with the prefix
	/// ComputeKind maps to Android2 are resolved through the device-name table; anything unmatched
	/// gets a fixed default label.
	/// </summary>
	public static String ClassifyDevice(String name)
	{
		String lower = name.Trim().ToLower();
		if (lower.Contains(StringTable.Lookup(211627)))
		{
			return StringTable.Lookup(211634);
		}
		if (lower.Contains(StringTable.Lookup(211641)))
		{
			return StringTable.Lookup(211646);
		}
		if (lower.StartsWith(StringTable.Lookup(211551)))
		{
			return StringTable.Lookup(211587);
		}
		if (lower.StartsWith(StringTable.Lookup(84871)))
		{
			return StringTable.Lookup(211596);
		}
		if (lower.StartsWith(StringTable.Lookup(211618)) || lower.StartsWith(StringTable.Lookup(211621)))
		{
			return StringTable.Lookup(211605);
		}
		if (lower.StartsWith(StringTable.Lookup(211624)) || lower.StartsWith(StringTable.Lookup(211614)))
		{
			return StringTable.Lookup(211681);
		}
		if (lower.StartsWith(StringTable.Lookup(211690)))
		{
			return StringTable.Lookup(198007);
		}
		if (lower.StartsWith(StringTable.Lookup(134455)))
		{
			return StringTable.Lookup(198007);
		}
		if (lower.StartsWith(StringTable.Lookup(134449)))
		{
			return LookupDeviceName(lower);
		}
		return StringTable.Lookup(211698);
	}

	/// <summary>
	/// Computes each distinct name once and serves repeats from kindCache.
	/// </summary>
	public static PlatformFlags LookupKind(String name)
	{
		PlatformFlags kind;
		bool found = kindCache.TryGetValue(name, out kind);
		if (found)
		{
			return kind;
		}
		kind = ComputeKind(name);
		kindCache.Add(name, kind);
		return kind;
	}

	private static PlatformFlags ComputeKind(String name)
	{
		String lower = name.Trim().ToLower();
		if (lower.StartsWith(StringTable.Lookup(134449)))
		{
			return PlatformFlags.Android2;
		}
		if (lower.StartsWith(StringTable.Lookup(134446)))
		{
			return PlatformFlags.IOS;
		}
		if (lower.StartsWith(StringTable.Lookup(134455)))
		{
			return PlatformFlags.Windows2;
		}
		return PlatformFlags.Device2;
	}

	/// <summary>
	/// Uses the same prefixes as ComputeKind but returns the complementary "all except" flags.
	/// </summary>
	public static PlatformFlags ParseAltKind(String name)
	{
		String lower = name.Trim().ToLower();
		if (lower.StartsWith(StringTable.Lookup(134449)))
		{
			return PlatformFlags.ExceptAndroid;
		}
		if (lower.StartsWith(StringTable.Lookup(134446)))
		{
			return PlatformFlags.ExceptIOS;
		}
		if (lower.StartsWith(StringTable.Lookup(134455)))
		{
			return PlatformFlags.ExceptWindows;
		}
		return PlatformFlags.ExceptDevice;
	}

	/// <summary>
	/// Removes one substring, cuts the name at the separator when it sits after index 2, and looks
	/// up the rest; a name with no match, or with the separator too early, gets a fixed default
	/// label.
	/// </summary>
	private static String LookupDeviceName(String name)
	{
		String deviceName = "";
		int position;
		name = name.Replace(StringTable.Lookup(211649), "");
		position = name.IndexOf(StringTable.Lookup(50209));
		if (position > 2)
		{
			name = name.Substring(0, position);
			if (GetDeviceNames().ContainsKey(name))
			{
				deviceName = GetDeviceNames()[name];
			}
		}
		if (deviceName == "")
		{
			deviceName = StringTable.Lookup(211656);
		}
		return deviceName;
	}

	/// <summary>
	/// Loaded once. A missing file leaves an empty table for the rest of the run. Each line must
	/// split into exactly two parts, with the first part lowercased as the key. A duplicate key
	/// throws, the exception is swallowed, and the lines after it are never read.
	/// </summary>
	private static Dictionary<String, String> GetDeviceNames()
	{
		if (deviceNames == null)
		{
			deviceNames = new Dictionary<String, String>();
			try
			{
				String path = Constants.DataDir + StringTable.Lookup(211671);
				if (Paths.FileExists(path))
				{
					String[] lines = Streams.ReadAllLines(path);
					for (int index = 0; index < lines.Length; index++)
					{
						String[] parts = lines[index].Split(StringTable.Lookup(53466).ToCharArray());
						if (parts.Length == 2)
						{
							deviceNames.Add(parts[0].ToLower(), parts[1]);
						}
					}
				}
			}
			catch
			{
			}
		}
		return deviceNames;
	}
}
