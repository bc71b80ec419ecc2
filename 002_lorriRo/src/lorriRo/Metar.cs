/*
 * Turns parts of a METAR weather report into visibility, wind and weather-phenomenon objects, and
 * sets up shared static state: Like-style regexes, a data-file format version, a lock object and
 * the data file path. ParsedVisibility.parse and ParsedWinds.Parse each take the raw report by ref
 * and cut the token they used out of it, so later parsers see less text. Visibility is turned into
 * statute miles to pick a flight-rule category. DisplayString and ToString format the parsed
 * values for output.
 */
using System;
using System.Text.RegularExpressions;

namespace lorriRo
{
	public partial class Weather
	{
		public partial class Metar : lorriRo.Data.IDataFileItem<Metar.Stub, Metar>
{
	static Metar()
	{
		LikePatternRegex = CreateLikeRegex("M?##/M?#");
		AltLikePatternRegex = CreateLikeRegex("(1|2)##/M?#");
		IsInitialized = true;
		DataFileFormatVersion = 1001;
		DataLock = new object();
		MetarsPath = Constants.WxDataDir + "\\Metars.dat";
	}

	/// <summary>
	/// A Regex matching a whole string the way Visual Basic's Like operator does: '?' is any one
	/// character, '#' one digit, '*' any run of characters; anything else matches itself.
	/// </summary>
	private static Regex CreateLikeRegex(string likePattern)
	{
		// Example: the pattern "##/M" becomes ^\d\d/M$, which matches only the whole string,
		// because of the anchors added here and at the return.
		var sb = new System.Text.StringBuilder("^");
		foreach (char c in likePattern)
			sb.Append(c == '?' ? "." : c == '#' ? "\\d" : c == '*' ? ".*" : Regex.Escape(c.ToString()));
		return new Regex(sb.Append('$').ToString());
	}

	public class ParsedVisibility
	{
		public double Visibility;

		public DistanceUnit VisibilityUnits;

		public FRType FR;

		public bool IsCavok;

		public bool parse(ref string rawText)
		{
			Metar._EnsureSpace(ref rawText);
			// Quantity is an optional whole number and a space, then digits and slashes, and the
			// match needs trailing whitespace. For example "1 1/2SM " gives quantity "1 1/2" and
			// units SM. IgnoreCase lets "sm" match, but the comparisons below are case-sensitive,
			// so lowercase units fall to the final Miles branch.
			Match match = Regex.Match(rawText, "((\\s|^)((?<quantity>(\\d+\\s)?[\\d\\/]+)(?<units>SM|NM|KM)))\\s+", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (match != null && match.Success)
			{
				this.Visibility = ParseVisibilityValue(match.Groups["quantity"].Value);
				string a = match.Groups["units"].Value.Trim();
				if (a == "SM")
				{
					this.VisibilityUnits = DistanceUnit.Miles;
				}
				else if (a == "KM")
				{
					this.VisibilityUnits = DistanceUnit.Kilometers;
				}
				else if (a == "NM")
				{
					this.VisibilityUnits = DistanceUnit.NauticalMiles;
				}
				else
				{
					this.VisibilityUnits = DistanceUnit.Miles;
				}
				this.DeriveFlightRules();
				// Removes the whole match, including the leading and trailing whitespace it
				// consumed.
				rawText = rawText.Remove(match.Index, match.Length);
				return true;
			}
			// Used only when no unit-tagged value was found: a bare four-digit group is read as
			// meters and converted to whole statute miles.
			Match metersMatch = Regex.Match(rawText, "((\\s|^)(?<quantity>\\d\\d\\d\\d)\\s+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (metersMatch.Success)
			{
				int meters = int.Parse(metersMatch.Groups["quantity"].Value);
				// The result is rounded to an integer. For example 9999 m gives 6.21, which rounds
				// to 6 miles (VFR), and 0800 gives 0.497, which rounds to 0 (LIFR).
				this.Visibility = (int)Math.Round((double)meters * 0.0006215040397762585);
				this.VisibilityUnits = DistanceUnit.Miles;
				this.DeriveFlightRules();
				rawText = rawText.Remove(metersMatch.Index + 1, 4);
				return true;
			}
			// CAVOK leaves Visibility at its current value and sets the VFR category directly,
			// without calling DeriveFlightRules.
			if (rawText.IndexOf("CAVOK") == -1)
			{
				return false;
			}
			this.IsCavok = true;
			this.FR = FRType.VFR;
			return true;
		}

		/// <summary>
		/// Sums space-separated parts, reading "a/b" parts as fractions. For example "1 1/2" gives
		/// 1 + 0.5 = 1.5. Parts with a magnitude above 70000 are not added.
		/// </summary>
		private static double ParseVisibilityValue(string quantity)
		{
			double total = 0.0;
			double result = 0.0;
			string[] array = quantity.Trim().Split(' ');
			for (int index = 0; index < array.Length; index++)
			{
				string text = array[index];
				try
				{
					if (text.IndexOf("/") != -1)
					{
						double numerator = Utilities.ParseDouble(text.Substring(0, text.IndexOf("/")));
						double denominator = Utilities.ParseDouble(text.Substring(text.IndexOf("/") + 1));
						result = numerator / denominator;
					}
					else if (text.Length == 0)
					{
						result = 0.0;
					}
					else
					{
						result = Utilities.ParseDouble(text);
					}
				}
				catch
				{
				}
				if (Math.Abs(result) <= 70000.0)
				{
					total += result;
				}
			}
			return total;
		}

		/// <summary>
		/// Categories in statute miles: 5 or more is VFR, 3 to under 5 is MVFR, 0.5 to under 3 is
		/// IFR, and below 0.5 is LIFR. For example 5 KM gives 5000 / 1609.344 = 3.11, which is
		/// MVFR. A value of zero or less is compared as is, so it yields LIFR.
		/// </summary>
		private void DeriveFlightRules()
		{
			double statuteMiles = 0.0;
			if (this.Visibility > 0.0)
			{
				switch (this.VisibilityUnits)
				{
				case DistanceUnit.Miles:
					statuteMiles = this.Visibility;
					break;
				case DistanceUnit.NauticalMiles:
					statuteMiles = this.Visibility / 0.8689927583936801;
					break;
				case DistanceUnit.Meters:
					statuteMiles = this.Visibility / 1609.344;
					break;
				case DistanceUnit.Kilometers:
					statuteMiles = 1000.0 * this.Visibility / 1609.344;
					break;
				}
			}
			else
			{
				statuteMiles = this.Visibility;
			}
			if (statuteMiles >= 5.0)
			{
				this.FR = FRType.VFR;
			}
			else if (statuteMiles >= 3.0)
			{
				this.FR = FRType.MVFR;
			}
			else if (statuteMiles >= 0.5)
			{
				this.FR = FRType.IFR;
			}
			else
			{
				this.FR = FRType.LIFR;
			}
		}

		public string DisplayString()
		{
			string result;
			if (this.IsCavok)
			{
				result = "CAVOK";
			}
			else
			{
				result = this.Visibility.ToString() + " " + Metar.DistUnitStr(this.VisibilityUnits);
			}
			return result;
		}

		public override string ToString()
		{
			string result;
			if (this.IsCavok)
			{
				result = "CAVOK";
			}
			else
			{
				result = "Visibility: " + this.Visibility.ToString() + " " + Metar.DistUnitStr(this.VisibilityUnits);
			}
			return result;
		}
	}

	public class ParsedWinds
	{
		public Angle Winddir;

		public Angle VarWindDir1;

		public Angle VarWindDir2;

		public int WindSpeed;

		public int GustSpeed;

		public bool Parse(ref string rawtext)
		{
			// Direction is VRB or three digits, followed by an optional P, the speed, an optional
			// G and gust, and a unit. Unlike the visibility regexes, this one needs no trailing
			// whitespace.
			Match match = Regex.Match(rawtext, "((\\s|^)(?<Dir>VRB|[\\d]{3})P?(?<Speed>\\d+)(G(?<Gust>\\d+))?(?<Units>MPS|KT|KMH))", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (match == null || !match.Success)
			{
				return false;
			}
			this.WindSpeed = int.Parse(match.Groups["Speed"].Value);
			if (match.Groups["Dir"].Value == "VRB")
			{
				this.Winddir = Angle.Null;
			}
			else
			{
				this.Winddir = Angle.FromDegrees(int.Parse(match.Groups["Dir"].Value));
			}
			if (match.Groups["Gust"].Value != string.Empty)
			{
				this.GustSpeed = int.Parse(match.Groups["Gust"].Value);
			}
			// Speeds are stored in knots. For example 10MPS gives 10 × 1.94384 = 19.44, which
			// rounds to 19 kt.
			double toKnots = 1.0;
			string value = match.Groups["Units"].Value;
			if (value == "MPS")
			{
				toKnots = 1.94384;
			}
			else if (value == "KMH")
			{
				toKnots = 0.539957;
			}
			if (toKnots != 1.0)
			{
				this.WindSpeed = (int)Math.Round(toKnots * (double)this.WindSpeed);
				this.GustSpeed = (int)Math.Round(toKnots * (double)this.GustSpeed);
			}
			// Keeps only the text after the wind group, so anything before it is dropped from
			// rawtext too.
			rawtext = rawtext.Substring(match.Index + match.Length);
			// A variable-direction range such as "180V240 " is searched only in the text left
			// after the wind group. Finding no range still counts as a successful parse.
			match = Regex.Match(rawtext, "((\\s|^)(?<Dir>\\d\\d\\d)V(?<Dir2>\\d\\d\\d)\\s+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (match == null || !match.Success)
			{
				return true;
			}
			this.VarWindDir1 = Angle.FromDegrees(int.Parse(match.Groups["Dir"].Value));
			this.VarWindDir2 = Angle.FromDegrees(int.Parse(match.Groups["Dir2"].Value));
			rawtext = rawtext.Substring(match.Index + match.Length);
			return true;
		}

		public override string ToString()
		{
			return "Winds: " + this.DisplayString(false);
		}

		/// <summary>
		/// A speed of zero or less prints CALM and nothing else. A full example is "270° 15kt
		/// gusting 25kt (240&gt;300°)", and with shorten set it is "270° 15kt G25" without the
		/// range.
		/// </summary>
		public string DisplayString(bool shorten)
		{
			string result;
			if (this.WindSpeed <= 0)
			{
				result = "CALM";
				return result;
			}
			if (this.Winddir.IsNull)
			{
				result = "VRB";
			}
			else
			{
				result = this.Winddir.Degrees360.ToString("000") + "°";
			}
			result = result + " " + this.WindSpeed.ToString() + "kt";
			if (this.GustSpeed != 0)
			{
				if (shorten)
				{
					result = result + "G" + this.GustSpeed.ToString();
				}
				else
				{
					result = result + " gusting " + this.GustSpeed.ToString() + "kt";
				}
			}
			// The range is shown only when the two variable directions differ.
			if (!shorten && this.VarWindDir1 != this.VarWindDir2)
			{
				result += " (";
				result += this.VarWindDir1.Degrees360.ToString("000");
				result += ">";
				result += this.VarWindDir2.Degrees360.ToString("000");
				result += "°)";
			}
			return result;
		}
	}

	public class WeatherPhenomenon
	{
		public enum WeatherCondition
		{
			Drizzle,
			Rain,
			Snow,
			SnowGrains,
			IceCrystals,
			IcePellets,
			Hail,
			SmallHailorSnowPellets,
			Mist,
			Fog,
			Smoke,
			VolcanicAsh,
			WidespreadDust,
			Sand,
			Haze,
			Spray,
			WellDevelopedDustorSandWhirls,
			Squall,
			FunnelCloud,
			SandStorm,
			DustStorm,
			Unknown
		}

		public enum WeatherDescriptor
		{
			None,
			Shallow,
			Patches,
			Partial,
			Drifting,
			Blowing,
			Showers,
			Thunderstorm,
			Freezing
		}

		public enum WeatherQualifier
		{
			None,
			Light,
			Heavy,
			Vicinity
		}

		public WeatherQualifier Qualifier;

		public WeatherDescriptor Descriptor;

		public WeatherCondition Condition;

		public override string ToString()
		{
			// Starts as null; concatenating null treats it as empty. For example Light, Showers
			// and Rain give "-Showers Rain". Vicinity and None add no prefix.
			string result = null;
			if (this.Qualifier == WeatherQualifier.Light)
			{
				result += "-";
			}
			else if (this.Qualifier == WeatherQualifier.Heavy)
			{
				result += "+";
			}
			if (this.Descriptor != WeatherDescriptor.None)
			{
				result = result + this.Descriptor.ToString() + " ";
			}
			result += this.Condition.ToString();
			return result;
		}
	}

	public partial class ParsedWeather
	{
		public WeatherPhenomenon[] Phenomena;

		public bool IsCavok;
	}
}
	}
}
