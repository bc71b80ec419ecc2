using System.Globalization;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Esectional.Core.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Esectional.Scene.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Esectional.Data.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Esectional.Graphics.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Esectional.MapLayers.Tests")]

/// <summary>
/// The hidden-string tables. The first commit looks its user-visible and file-name strings up by
/// number in tables whose text is not part of the sources. They stay hidden: each lookup returns a
/// marker made from its key alone ("S" and the number, e.g. "S100439"), with no text and no
/// decoding. StringTable, StringLookup and StringResources are the three names the callers use.
/// </summary>
internal static class StringTable
{
	public static string Lookup(int key)
	{
		return HiddenString.Marker(key);
	}

	public static string Get(int key)
	{
		return HiddenString.Marker(key);
	}

	/// <summary>Lookup by name (the NMEA receiver's keys): the marker is the name itself.</summary>
	public static string Get(string key)
	{
		return key;
	}
}

internal static class StringLookup
{
	public static string Lookup(int key)
	{
		return HiddenString.Marker(key);
	}

	public static string Get(int key)
	{
		return HiddenString.Marker(key);
	}
}

internal static class StringResources
{
	public static string Lookup(int key)
	{
		return HiddenString.Marker(key);
	}
}

internal static class HiddenString
{
	public static string Marker(int key)
	{
		return "S" + key.ToString(CultureInfo.InvariantCulture);
	}
}
