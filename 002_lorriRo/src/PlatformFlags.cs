/*
 * Describes a set of target platforms as a bit mask over four flags: Device, IOS, Android and
 * Windows. Shared static instances cover each single platform, every "all but one" set, none and
 * all. The Is properties match exactly one flag, while the Has properties and Includes test
 * individual bits. Name lookups return a fixed string only for single-flag or full sets; other
 * combinations fall back to defaults. Parse turns text into a set and returns None on any failure.
 */
using System;

internal struct PlatformFlags
{
	[Flags]
	public enum Type
	{
		_None = 0x0,
		Device = 0x1,
		IOS = 0x2,
		Android = 0x4,
		Windows = 0x8,
		All = 0xF
	}

	public static readonly PlatformFlags None;

	public static readonly PlatformFlags Device2;

	public static readonly PlatformFlags ExceptDevice;

	public static readonly PlatformFlags IOS;

	public static readonly PlatformFlags ExceptIOS;

	public static readonly PlatformFlags Android2;

	public static readonly PlatformFlags ExceptAndroid;

	public static readonly PlatformFlags Windows2;

	public static readonly PlatformFlags ExceptWindows;

	public static readonly PlatformFlags All2;

	private Type flags;

	/// <summary>
	/// Is demands exactly this one bit; for Device|IOS (3) IsDevice is false but HasDevice is true.
	/// </summary>
	public bool IsDevice => flags == Type.Device;

	public bool HasDevice => (flags & Type.Device) == Type.Device;

	public bool IsNotDevice => !IsDevice;

	public bool IsIOS => flags == Type.IOS;

	public bool HasIOS => (flags & Type.IOS) == Type.IOS;

	public bool IsAndroid => flags == Type.Android;

	public bool HasAndroid => (flags & Type.Android) == Type.Android;

	public bool IsWindows => flags == Type.Windows;

	public bool HasWindows => (flags & Type.Windows) == Type.Windows;

	public bool IsAll => flags == Type.All;

	private PlatformFlags(params Type[] types)
	{
		flags = Type._None;
		foreach (Type type in types)
		{
			flags |= type;
		}
	}

	private PlatformFlags(Type type)
	{
		flags = type;
	}

	public string DisplayName
	{
		get
		{
			if (flags != Type.IOS)
			{
				return PlatformName;
			}
			return StringTable.Lookup(197995);
		}
	}

	public string PlatformName
	{
		get
		{
			if (IsDevice)
			{
				return StringTable.Lookup(170609);
			}
			if (IsAndroid)
			{
				return StringTable.Lookup(197999);
			}
			if (IsIOS)
			{
				return StringTable.Lookup(197995);
			}
			if (IsWindows)
			{
				return StringTable.Lookup(198007);
			}
			// Reached for None, All and every mixed set.
			return StringTable.Lookup(198015);
		}
	}

	public override string ToString()
	{
		switch (flags)
		{
		case Type.Device:
			return StringTable.Lookup(197963);
		case Type.IOS:
			return StringTable.Lookup(197995);
		case Type.Android:
			return StringTable.Lookup(197999);
		case Type.Windows:
			return StringTable.Lookup(198007);
		case Type.All:
			return StringTable.Lookup(197975);
		// Mixed sets use the enum's own flag formatting, so IOS|Android prints as "IOS, Android".
		default:
			return flags.ToString();
		}
	}

	/// <summary>
	/// True when any bit is shared: ExceptDevice (14) and IOS (2) give 2, so true; None never
	/// includes anything.
	/// </summary>
	public bool Includes(PlatformFlags other)
	{
		return (flags & other.flags) != 0;
	}

	public bool IsSameAs(PlatformFlags other)
	{
		return flags == other.flags;
	}

	public void AddFlag(PlatformFlags other)
	{
		flags |= other.flags;
	}

	public string FormatFlags()
	{
		return flags.ToString();
	}

	/// <summary>
	/// Failures are logged with the input text and yield None instead of throwing, so callers must
	/// treat None as possibly meaning bad input.
	/// </summary>
	public static PlatformFlags Parse(string text)
	{
		try
		{
			return new PlatformFlags((Type)lorriRo.Utilities.Enums.Parse(typeof(Type), text));
		}
		catch (Exception ex)
		{
			lorriRo.Log.Error(StringTable.Lookup(198050), text, ex);
			return new PlatformFlags(Type._None);
		}
	}

	/// <summary>
	/// Each Except set is All with one bit cleared; ExceptIOS is 15 with bit 2 removed, giving 13.
	/// </summary>
	static PlatformFlags()
	{
		None = new PlatformFlags(Type._None);
		Device2 = new PlatformFlags(Type.Device);
		ExceptDevice = new PlatformFlags(Type.IOS | Type.Android | Type.Windows);
		IOS = new PlatformFlags(Type.IOS);
		ExceptIOS = new PlatformFlags(Type.Device | Type.Android | Type.Windows);
		Android2 = new PlatformFlags(Type.Android);
		ExceptAndroid = new PlatformFlags(Type.Device | Type.IOS | Type.Windows);
		Windows2 = new PlatformFlags(Type.Windows);
		ExceptWindows = new PlatformFlags(Type.Device | Type.IOS | Type.Android);
		All2 = new PlatformFlags(Type.All);
	}
}
