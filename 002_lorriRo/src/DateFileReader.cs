/*
 * Reads small text files and pulls date values out of them. TryParsePrimaryDate and
 * TryParseSecondaryDate pass their format lists to TryExtractValue as search keys. TryExtractValue
 * reads the whole file as ASCII through ReadFileText, finds the first key present, and parses the
 * rest of that line with ParseDate in AppState's culture. The static constructor fills the key
 * lists, separator and output format.
 */
using System;
using System.IO;

internal class DateFileReader
{
	public static string[] PrimaryDateFormats;

	public static string[] SecondaryDateFormats;

	public const string LineBreak = "\r\n";

	public static char TimeSeparator;

	public static string OutputDateFormat;

	public static string ReadFirstLine(string path)
	{
		StreamReader streamReader = File.OpenText(path);
		string result;
		try
		{
			result = streamReader.ReadLine();
		}
		finally
		{
			if (streamReader != null)
			{
				streamReader.Dispose();
			}
		}
		return result;
	}

	/// <summary>
	/// With OutputDateFormat "ddHHmm", 5 March at 14:07 gives "051407".
	/// </summary>
	public static string FormatDate(DateTime date)
	{
		return date.ToString(DateFileReader.OutputDateFormat, AppState.DateFormat);
	}

	public static bool TryParsePrimaryDate(string path, out DateTime date)
	{
		return DateFileReader.TryExtractValue<DateTime>(path, new Func<string, DateTime>(DateFileReader.ParseDate), out date, DateFileReader.PrimaryDateFormats);
	}

	public static bool TryParseSecondaryDate(string path, out DateTime date)
	{
		return DateFileReader.TryExtractValue<DateTime>(path, new Func<string, DateTime>(DateFileReader.ParseDate), out date, DateFileReader.SecondaryDateFormats);
	}

	/// <summary>
	/// Keys are tried in the given order, ignoring case, and the first one found wins. Any
	/// exception from parse gives false and the default value.
	/// </summary>
	public static bool TryExtractValue<T>(string path, Func<string, T> parse, out T value, params string[] keys)
	{
		string fileText = DateFileReader.ReadFileText(path);
		int index = -1;
		string key = string.Empty;
		for (int i = 0; i < keys.Length; i++)
		{
			index = fileText.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase);
			if (index >= 0)
			{
				key = keys[i];
				break;
			}
		}
		if (index >= 0)
		{
			// A value is only read if a CRLF follows the key; a match on the last line without a
			// line break returns false.
			int lineEnd = fileText.IndexOf("\r\n", index + 1);
			if (lineEnd > 0)
			{
				int offset = key.Length;
				// Unless the key ends in the separator, one more character after the key is
				// skipped. For example, "yyyyMMddHHmm" has length 12, so offset 13 skips one
				// character.
				if (key[offset - 1] != DateFileReader.TimeSeparator)
				{
					offset++;
				}
				string text = fileText.Substring(index + offset, lineEnd - index - offset);
				try
				{
					value = parse(text);
					return true;
				}
				catch (Exception)
				{
				}
			}
		}
		value = default(T);
		return false;
	}

	public static string ReadFileText(string path)
	{
		FileInfo fileInfo = new FileInfo(path);
		FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		string result;
		try
		{
			// Files longer than int.MaxValue bytes make this conversion throw.
			int length = Convert.ToInt32(fileStream.Length);
			byte[] buffer = new byte[length + 1];
			fileStream.Read(buffer, 0, length);
			result = System.Text.Encoding.ASCII.GetString(buffer, 0, length);
		}
		finally
		{
			fileStream.Close();
		}
		return result;
	}

	public static string[] SplitFileValues(string path)
	{
		string value = DateFileReader.ReadFileText(path);
		string[] result;
		// Text with a dot after the first character drops CRs and splits on LF. Otherwise it
		// splits on CR if present, or on LF.
		if (value.IndexOf(".", 0) > 0)
		{
			result = value.Replace("\r", "").Split("\n".ToCharArray());
		}
		else
		{
			if (value.IndexOf("\r", 0) > 0)
			{
				result = value.Split("\r".ToCharArray());
			}
			else
			{
				result = value.Split("\n".ToCharArray());
			}
		}
		return result;
	}

	public static DateTime ParseDate(string text)
	{
		return DateTime.Parse(text, AppState.AppCulture);
	}

	static DateFileReader()
	{
		DateFileReader.PrimaryDateFormats = new string[]
		{
			"yyyyMMddHHmm",
			"dd/MM/yyyy HH:mm:ss"
		};
		DateFileReader.SecondaryDateFormats = new string[]
		{
			"yyMMddHHmm",
			"dd/MM/yy HH:mm:ss"
		};
		DateFileReader.TimeSeparator = ':';
		DateFileReader.OutputDateFormat = "ddHHmm";
	}
}
