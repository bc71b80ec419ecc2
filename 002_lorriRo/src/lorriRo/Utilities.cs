/*
 * Static helpers shared across the program: tracked byte-buffer allocation, a fixed en-US culture
 * for threads and parsing, substring matching ranked None/Partial/Exact over bytes or strings,
 * lenient parse wrappers, command-line argument lookup, a throttled browser launcher, and a nested
 * geohash phrase encoder. The parse methods and SetCulture share the one dataCulture instance. The
 * encoder's dictionary properties load the codex files lazily on first access, so DictionaryPath
 * must be set before any encode or decode is used.
 */
#region Usings

using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using lorriRo.Data;
using Microsoft.CSharp;
using static lorriRo.NavDB;
using OpenTK;

#endregion

namespace lorriRo {
	public static partial class Utilities {

		public static Dictionary<string, long> ByteAllocationsTable = new Dictionary<string, long>();
		/// <summary>
		/// Running total of byte counts passed to AllocateBytes; it is added to before the
		/// allocation is tried, so it also counts requests that end up returning null.
		/// </summary>
		public static long TotalBytesAllocated;

		/// <summary>
		/// Add an offset to an existing pointer, and get the new pointer
		/// </summary>
		public static IntPtr AddToIntPtr(IntPtr ptr, int offset) {
			// Adds in 64-bit arithmetic, e.g. 0x1000 + 16 gives 0x1010; in a 32-bit process the
			// IntPtr constructor throws OverflowException if the sum does not fit.
			return new IntPtr(ptr.ToInt64() + offset);
		}

		/// <summary>
		/// useUserOverride false keeps the user's regional settings from changing separators, so
		/// "1.5" always parses with a period as the decimal point.
		/// </summary>
		private static CultureInfo dataCulture = new CultureInfo("en-US", false);

		public static void SetCulture() {
			SetCulture(Thread.CurrentThread);
		}

		/// <summary>
		/// Culture is per thread, so each worker thread needs its own call to get the same number
		/// and date formats.
		/// </summary>
		public static void SetCulture(Thread t) {
			t.CurrentCulture = dataCulture;
			t.CurrentUICulture = dataCulture;
		}

		/// <summary>
		/// Earliest application time at which OpenWebBrowser will launch again; starting at
		/// Time.Zero lets the first call through.
		/// </summary>
		private static Time lastBrowserOpenTime = Time.Zero;


		#region Static Methods

		/// <summary>
		/// Tries once, and on any exception logs a warning, forces a full GC.Collect and tries once
		/// more; a second failure returns null, so callers must check the result.
		/// </summary>
		public static byte[] AllocateBytes(string reason, long byteCount) {
			TotalBytesAllocated += byteCount;
			byte[] buffer = null;
			try {
				buffer = new byte[byteCount];
			}
			catch (Exception ex) {
				Log.Warn("Failed allocation of {0} bytes of memory for {1}: {2}", byteCount, reason, ex);
				try {
					GC.Collect();
					buffer = new byte[byteCount];
				}
				catch (Exception ex2) {
					Log.ErrorLimited("Failed allocation of {0} bytes of memory for reason: {1}", new object[] { ex2 });
					buffer = null;
				}
			}
			return buffer;
		}

		/// <summary>
		/// Keeps whichever per-record result compares greatest; an empty recordTexts array returns
		/// MatchType.None.
		/// </summary>
		public static MatchType MatchText(byte[] searchText, bool mustMatchBeginning, params StaticString[] recordTexts) {
			MatchType bestMatch = MatchType.None;
			for (int i = 0; i < recordTexts.Length; ++i) {
				StaticString text = recordTexts[i];
				MatchType matchType = IsPartialTextMatch(searchText, text, mustMatchBeginning);
				if (matchType > bestMatch) {
					bestMatch = matchType;
				}
			}
			return bestMatch;
		}

		/// <summary>
		/// Reads record bytes from the shared StaticString.CharBuffer starting at
		/// recordText.StartIndex. end is the last start offset that still fits, e.g. a 2-byte
		/// search in a 5-byte record tries offsets 0..3, and mustMatchBeginning narrows this to a
		/// prefix test at 0. Comparison is byte-exact, so it is case-sensitive.
		/// </summary>
		public static unsafe MatchType IsPartialTextMatch(byte[] searchText, StaticString recordText, bool mustMatchBeginning) {
			int end = recordText.Length - searchText.Length;
			if (end < 0)
				return MatchType.None;
			if (mustMatchBeginning)
				end = 0;
			for (int i = 0; i <= end; ++i) {
				bool doesMatch = true;
				int k = recordText.StartIndex + i;
				for (int j = 0; j < searchText.Length; ++j) {
					if (searchText[j] != StaticString.CharBuffer[k++]) {
						doesMatch = false;
						break;
					}
				}
				// Exact needs equal lengths, which together with a match means identical text; an
				// empty search matches at offset 0 and gives Partial, or Exact for an empty
				// record.
				if (doesMatch) {
					if (searchText.Length == recordText.Length)
						return MatchType.Exact;
					return MatchType.Partial;
				}
			}
			return MatchType.None;
		}

		public static MatchType MatchText(string searchText, bool mustMatchBeginning, params string[] recordTexts) {
			MatchType bestMatch = MatchType.None;
			for (int i = 0; i < recordTexts.Length; ++i) {
				string record = recordTexts[i];
				MatchType matchType = IsPartialTextMatch(searchText, record, mustMatchBeginning);
				if (matchType > bestMatch) {
					bestMatch = matchType;
				}
			}
			return bestMatch;
		}

		/// <summary>
		/// Same scan as the byte version: j walks the record from offset i and j - i walks the
		/// search text, e.g. "cd" in "abcde" fails at i = 0 and 1, then matches at i = 2 and
		/// returns Partial.
		/// </summary>
		public static MatchType IsPartialTextMatch(string searchText, string recordText, bool mustMatchBeginning) {
			int end = recordText.Length - searchText.Length;
			if (end < 0)
				return MatchType.None;
			if (mustMatchBeginning)
				end = 0;
			for (int i = 0; i <= end; ++i) {
				bool doesMatch = true;
				int k = i + searchText.Length;
				for (int j = i; j < k; ++j) {
					char a = searchText[j - i];
					char c = recordText[j];
					if (a != c) {
						doesMatch = false;
						break;
					}
				}
				if (doesMatch) {
					if (searchText.Length == recordText.Length)
						return MatchType.Exact;
					return MatchType.Partial;
				}
			}
			return MatchType.None;
		}

		/// <summary>
		/// Throws an exception if the specified argument is null.
		/// </summary>
		public static void CheckArgumentNotNull(string argumentName, object arg) {
			if (arg == null) {
				throw new ArgumentNullException(argumentName);
			}
		}

		/// <summary>
		/// Tolerates null, so callers can pass fields that were never created.
		/// </summary>
		public static void DisposeOf(IDisposable obj) {
			if (obj != null)
				obj.Dispose();
		}

		/// <summary>
		/// Any failure, such as a locked file or missing permission, is only logged and never
		/// reaches the caller.
		/// </summary>
		public static void DeleteFile(string filename) {
			try {
				if (File.Exists(filename))
					File.Delete(filename);
			}
			catch (Exception ex) {
				Log.Exceptions.Log("Caught exception deleting file: {0}", ex);
			}
		}

		/// <summary>
		/// Decodes as ASCII, so bytes above 127 become '?'; Convert.ToInt32 throws
		/// OverflowException for files longer than int.MaxValue bytes.
		/// </summary>
		public static string ReadTextFile(string filename) {
			var fi = new FileInfo(filename);
			using (var fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				try {
					var iLen = Convert.ToInt32(fs.Length);
					var arBytes = new byte[iLen + 1];
					fs.Read(arBytes, 0, iLen);
					return Encoding.ASCII.GetString(arBytes, 0, iLen);
				}
				finally {
					fs.Close();
				}
			}
		}

		/// <summary>
		/// Only lengths 4 or 5 get as far as bool.Parse, so "true" or "FALSE" pass but padded text
		/// is refused. Null or empty sets result to false, while other failures leave result
		/// unchanged.
		/// </summary>
		public static bool TryParse(string value, ref bool result) {
			if (!string.IsNullOrEmpty(value)) {
				try {
					if (value.Length > 5 || value.Length < 4) {
						return false;
					}
					result = bool.Parse(value);
					return true;
				}
				catch (Exception e) {
					return false;
				}
			}

			result = false;
			return false;
		}

		/// <summary>
		/// Cuts at the first space or, if there is none, at the first apostrophe: "12 ft" gives 12
		/// and "5'" gives 5. If nothing is left, as with " 7", it returns true without touching
		/// result.
		/// </summary>
		public static bool TryParse(string value, ref int result) {
			if (!string.IsNullOrEmpty(value)) {
				try {
					int pos = value.IndexOf(' ');
					if (pos < 0) {
						pos = value.IndexOf('\'');
					}

					if (pos >= 0) {
						value = value.Substring(0, pos);
					}

					if (value.Length > 0) {
						result = int.Parse(value);
					}

					return true;
				}
				catch (Exception e) {
					return false;
				}
			}

			result = 0;
			return false;
		}

		/// <summary>
		/// A flag found without '=' returns "" rather than defaultValue; the one-argument overload
		/// passes null as the default.
		/// </summary>
		public static string GetArgValue(string argName, string defaultValue) {
			var indexArg = GetArgIndex(argName, out var rslt);
			if (indexArg >= 0) {
				return rslt;
			}
			else {
				return defaultValue;
			}
		}

		public static string GetArgValue(string argName) {
			return GetArgValue(argName, default);
		}

		public static int GetArgIndex(string argName) {
			return GetArgIndex(Environment.GetCommandLineArgs(), argName, out var _);
		}

		public static int GetArgIndex(string argName, out string value) {
			return GetArgIndex(Environment.GetCommandLineArgs(), argName, out value);
		}

		/// <summary>
		/// Case-insensitive prefix test on the trimmed argument, so "-log" also matches
		/// "-logfile=x". The index counts from the array start, and with
		/// Environment.GetCommandLineArgs element 0 is the program path. The value is everything
		/// after the first '=', untrimmed.
		/// </summary>
		public static int GetArgIndex(string[] args, string argName, out string value) {
			var rslt = -1;
			value = "";
			foreach (var arg in args) {
				rslt++;
				if (arg.ToLower().Trim().StartsWith(argName.ToLower())) {
					if (arg.Contains("="))
						value = arg.Substring(arg.IndexOf("=") + 1);
					return rslt;
				}

			}

			return -1;
		}

		/// <summary>
		/// Rounds only after a successful parse, e.g. "3.14159" with 2 decimals gives 3.14.
		/// </summary>
		public static bool TryParse(string value, int decimals, ref double result) {
			if (TryParse(value, ref result)) {
				result = Math.Round(result, decimals);
				return true;
			}

			return false;
		}

		public static bool TryParse(string value, ref double result) {
			if (!string.IsNullOrEmpty(value)) {
				try {
					char first = value[0];
					// Screens the first character so text such as "abc" or "NaN" is refused
					// without an exception, leaving only malformed numeric text to be logged
					// below.
					if (char.IsDigit(first) || first == '.' || first == ',' || first == '-' || char.IsWhiteSpace(first)) {
						result = double.Parse(value, dataCulture);
						return true;
					}

					result = 0.0;
					return false;
				}
				catch (Exception e) {
					Log.WarnLimited("Failed to parse double from '{0}': {1}", value, e.Message);
					return false;
				}
			}

			result = 0.0;
			return false;
		}

		public static bool TryParse(string value, ref DateTime result) {
			if (!string.IsNullOrEmpty(value)) {
				try {
					result = DateTime.Parse(value, dataCulture);
					return true;
				}
				catch (Exception e) {
					// If Log.ErrorLimited returns false, a shorter warning with only the exception
					// message is logged in its place.
					if (false == Log.ErrorLimited("Failed to parse DateTime '{0}': {1}", value, e)) {
						Log.Warn("Failed to parse DateTime '{0}': {1}", value, e.Message);
					}

					return false;
				}
			}

			result = DateTime.MinValue;
			return false;
		}

		/// <summary>
		/// Any failure, including a null value, is logged and yields DateTime.MinValue instead of
		/// throwing.
		/// </summary>
		public static DateTime ParseDate(string value) {
			try {
				return DateTime.Parse(value, dataCulture);
			}
			catch (Exception e) {
				if (false == Log.ErrorLimited("Failed to parse DateTime '{0}': {1}", value, e)) {
					Log.Warn("Failed to parse DateTime '{0}': {1}", value, e.Message);
				}

				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Unlike TryParse, this throws on null or malformed input.
		/// </summary>
		public static double ParseDouble(string value) {
			return double.Parse(value, dataCulture);
		}

		/// <summary>
		/// Calls within 10 seconds of the last launch return false and are dropped, not queued; the
		/// URL is handed to explorer.exe as its argument.
		/// </summary>
		public static bool OpenWebBrowser(string url) {
			if (Time.ApplicationTime < lastBrowserOpenTime) {
				return false;
			}

			lastBrowserOpenTime = Time.ApplicationTime + lorriRo.Time.FromSeconds(10f);
			Process.Start("explorer.exe", url);
			return true;
		}


		/// <summary>
		/// Each byte becomes "0x" plus two lowercase hex digits, followed by string-table entry
		/// 47022; an empty array gives "".
		/// </summary>
		public static string BytesToHexString(byte[] bytes) {
			var sb = new StringBuilder(bytes.Length * 2);
			foreach (var b in bytes) {
				sb.AppendFormat("0x{0:x2}", b);
				sb.Append(StringTable.Lookup(47022));
			}

			return sb.ToString();
		}

		#endregion


		#region Nested

		public partial class GeohashPhraseEncoder {
			/// <summary>
			/// Directory where data files will be found
			/// </summary>
			public static string DictionaryPath;
			/// <summary>
			/// Parallel lists indexed by group: encode maps key to uppercase phrase, decode maps
			/// phrase back to key, and phraseLengths holds the key length of each group.
			/// </summary>
			private static List<Dictionary<string, string>> encodeDictionaries;
			private static List<Dictionary<string, string>> decodeDictionaries;
			private static List<int> phraseLengths;
			/// <summary>
			/// Standard geohash base-32 alphabet, which leaves out the letters a, i, l and o.
			/// </summary>
			public const string Base32 = "0123456789bcdefghjkmnpqrstuvwxyz";
			private static readonly int[] base32Values;
			private static StringBuilder encodeBuffer;

			/// <summary>
			/// Each access goes through EnsureDictionariesLoaded, so the first caller triggers the
			/// load from DictionaryPath.
			/// </summary>
			private static List<Dictionary<string, string>> PhraseDictionaries {
				get {
					EnsureDictionariesLoaded(DictionaryPath);
					return encodeDictionaries;
				}
			}

			private static List<Dictionary<string, string>> ReversePhraseDictionaries {
				get {
					EnsureDictionariesLoaded(DictionaryPath);
					return decodeDictionaries;
				}
			}

			private static List<int> PhraseLengths {
				get {
					EnsureDictionariesLoaded(DictionaryPath);
					return phraseLengths;
				}
			}

			/// <summary>
			/// Loads geohash encoding data from files if not already loaded.
			/// </summary>
			/// <param name="path">Directory path from which to load the data files.</param>
			private static void EnsureDictionariesLoaded(string path) {
				// Once the lists exist the load is never tried again, so a failed load leaves
				// empty lists for the rest of the run.
				if (encodeDictionaries != null)
					return;

				encodeDictionaries = new List<Dictionary<string, string>>();
				decodeDictionaries = new List<Dictionary<string, string>>();
				phraseLengths = new List<int>();

				if (LoadDictionaryFiles(path))
					return;

				// With no codex file in path, the bundled copy in the resources directory is
				// copied there and loading is retried; path is joined by plain concatenation and
				// so must end with a separator.
				const string filename = "lorriRo_geoCodex_1.csv";
				var sourcePath = Constants.ResourcesDir + filename;
				var destPath = path + filename;
				try {
					File.Copy(sourcePath, destPath);
					if (false == LoadDictionaryFiles(path)) {
						Log.Error("Failed loading geohash codec data from copy of {0} to {1}", sourcePath, destPath);
					}
				}
				catch (Exception exception) {
					Log.Error("Caught exception copying geohash codec data file from {0} to {1}: {2}", sourcePath, destPath, exception);
				}
			}

			/// <summary>
			/// Picks the last file in sorted order, e.g. _2 over _1, and skips its header line.
			/// Each line holds key, phrase and group separated by tabs; a new dictionary pair
			/// starts whenever the group differs from the previous line, so a group's lines must be
			/// contiguous. Dictionary.Add throws on a duplicate key or phrase within a group.
			/// </summary>
			private static bool LoadDictionaryFiles(string path) {
				Utilities.Paths.EnsureDirectoryExists(path);
				var files = Directory.GetFiles(path, "lorriRo_geoCodex_*.csv");
				if (files == null || files.Length == 0)
					return false;

				Array.Sort(files);
				var filename = files[files.GetUpperBound(0)];
				var dictionary = new Dictionary<string, string>();
				var reverseDictionary = new Dictionary<string, string>();
				var lineCount = 0;
				var lastGroup = "";
				var lines = Utilities.Streams.ReadAllLines(filename);

				for (var i = 0; i < lines.Length; ++i) {
					var line = lines[i];
					++lineCount;
					if (lineCount <= 1)
						continue;

					var fields = line.Split('\t');
					var key = fields[0];
					var upper = fields[1].ToUpper();
					var group = fields[2];
					if (group != lastGroup) {
						dictionary = new Dictionary<string, string>();
						reverseDictionary = new Dictionary<string, string>();
						encodeDictionaries.Add(dictionary);
						decodeDictionaries.Add(reverseDictionary);
						phraseLengths.Add(key.Length);
						lastGroup = group;
					}

					dictionary.Add(key, upper);
					reverseDictionary.Add(upper, key);
				}

				// Returns true even when the file holds only a header and no groups were added.
				return true;
			}

			/// <summary>
			/// Encodes a location to a Geohash phrase
			/// </summary>
			/// <param name="point">The GpsLocation to encode</param>
			/// <param name="precision">Precision of 1-10. Generally, 6 is a good balance between readability and precision.</param>
			/// <returns>A GeohashPhrase for that location</returns>
			public static GeohashPhraseInfo Encode(Coordinate point, int precision) {
				// Forwards the coordinate's degrees to the latitude/longitude overload.
				return Encode(point.Latitude.Degrees, point.Longitude.Degrees, precision);
			}
		}

		#endregion
	}
}
