/*
 * Pulls weather groups out of raw METAR text, with one Parse method per group type. Each Parse
 * takes the text by reference, reports whether its group was found, and stores the decoded values
 * in public fields. ParsedWeather turns present-weather codes such as -SHRA into qualifier,
 * descriptor and condition values, then cuts the consumed prefix off the text. ParsedTemps reads a
 * temperature/dewpoint pair and always removes it; ParsedPressure reads a pressure group and
 * removes it only when asked. Because the text is rewritten in place, whatever one Parse leaves
 * behind is what the next call on the same string sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Device.Location;
using System.Text.RegularExpressions;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Metar
        {
   public partial class ParsedWeather
            {
                /// <summary>Sets the weather properties.</summary>
                public bool Parse(ref string rawText)
                {
                    // Create an empty representation
                    var phenomena = new List<WeatherPhenomenon>();

                    // End position of the furthest weather match; everything before it is cut from
                    // rawText once all matches are read.
                    int offset = 0;

                    string raw = null;

                    Metar._EnsureSpace(ref rawText);

                    int wxIndex = 0;

                    // IndexOf yields -1 for an absent keyword, so when no trend keyword is present
                    // wxIndex stays -1.
                    wxIndex = rawText.IndexOf("TEMPO");
                    wxIndex = Math.Max(rawText.IndexOf("NOSIG"), wxIndex); 
                    wxIndex = Math.Max(rawText.IndexOf("BECMG"), wxIndex); 
                    wxIndex = Math.Max(rawText.IndexOf("INTER"), wxIndex);
                    wxIndex = Math.Max(rawText.IndexOf("BECOMING"), wxIndex);
                    wxIndex = Math.Max(rawText.IndexOf("VARY"), wxIndex); // we take the max so we can then assign the substring from 0, to max end on

                    // A keyword at position 0 also takes the else branch, so the whole text is
                    // searched. Example: ' -RA BR TEMPO SHRA' is cut to ' -RA BR ', so the SHRA
                    // after TEMPO is not read as present weather.
                    if (wxIndex > 0) raw = rawText.Substring(0, wxIndex);
                    else raw = rawText;

                    // Each match needs a whitespace character first, then an optional -, + or VC,
                    // then either a descriptor optionally followed by a phenomenon code, or a
                    // phenomenon code alone. Example: ' +TSRA' gives Qualifier '+', DescriptorTwo
                    // 'TS', Phenomenon 'RA'; ' VCSH' gives VC and SH with an empty Phenomenon
                    // group.
                    var matches = Regex.Matches(raw, @"\s(?<Qualifier>\-|\+|VC)?(?:(?<DescriptorTwo>MI|BC|PR|DR|BL|SH|TS|FZ)(?<Phenomenon>NSW|DZ|RA|SN|SG|IC|PE|PL|GR|GS|UP|BR|FG|FU|DU|SA|HZ|PY|VA|PO|SQ|FC|SS|DS)?|(?<Phenomenon>NSW|DZ|RA|SN|SG|IC|PE|PL|GR|GS|UP|BR|FG|FU|DU|SA|HZ|PY|VA|PO|SQ|FC|SS|DS))", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (matches.Count > 0)
                    {
                        foreach (Match match in matches)
                        {
                            string dataFormat = match.Groups["Qualifier"].Value;
                            var _phenomena = new WeatherPhenomenon();
                            // A match with no intensity prefix has an empty Qualifier group, which
                            // lands in the default branch.
                            switch (dataFormat)
                            {
                                case "+":
                                    _phenomena.Qualifier = WeatherPhenomenon.WeatherQualifier.Heavy;
                                    break;
                                case "-":
                                    _phenomena.Qualifier = WeatherPhenomenon.WeatherQualifier.Light;
                                    break;
                                case "VC":
                                    _phenomena.Qualifier = WeatherPhenomenon.WeatherQualifier.Vicinity;
                                    break;
                                default:
                                    _phenomena.Qualifier = WeatherPhenomenon.WeatherQualifier.None;
                                    break;
                            }
                            dataFormat = match.Groups["DescriptorTwo"].Value;
                            switch (dataFormat)
                            {
                                case "MI":
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.Shallow;
                                    break;
                                case "BC":
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.Patches;
                                    break;
                                case "PR":
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.Partial;
                                    break;
                                case "DR":
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.Drifting;
                                    break;
                                case "BL":
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.Blowing;
                                    break;
                                case "SH":
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.Showers;
                                    break;
                                case "TS":
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.Thunderstorm;
                                    break;
                                case "FZ":
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.Freezing;
                                    break;
                                default:
                                    _phenomena.Descriptor = WeatherPhenomenon.WeatherDescriptor.None;
                                    break;
                            }
                            dataFormat = match.Groups["Phenomenon"].Value;
                            // This switch has no default, so phenomenon codes without a case here,
                            // such as NSW, PE and PO, leave Condition unassigned.
                            switch (dataFormat)
                            {
                                case "DZ":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Drizzle;
                                    break;
                                case "RA":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Rain;
                                    break;
                                case "SN":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Snow;
                                    break;
                                case "SG":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.SnowGrains;
                                    break;
                                case "IC":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.IceCrystals;
                                    break;
                                case "PL":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.IcePellets;
                                    break;
                                case "GR":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Hail;
                                    break;
                                case "GS":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.SmallHailorSnowPellets;
                                    break;
                                case "UP":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Unknown;
                                    break;
                                case "BR":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Mist;
                                    break;
                                case "FG":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Fog;
                                    break;
                                case "FU":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Smoke;
                                    break;
                                case "DU":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.WidespreadDust;
                                    break;
                                case "SA":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Sand;
                                    break;
                                case "HZ":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Haze;
                                    break;
                                case "PY":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Spray;
                                    break;
                                case "VA":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.WellDevelopedDustorSandWhirls;
                                    break;
                                case "SQ":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.Squall;
                                    break;
                                case "FC":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.FunnelCloud;
                                    break;
                                case "SS":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.SandStorm;
                                    break;
                                case "DS":
                                    _phenomena.Condition = WeatherPhenomenon.WeatherCondition.DustStorm;
                                    break;
                            }
                            // Phenomena are collected in the order they appear in the text.
                            phenomena.Add(_phenomena);
                            // Matches arrive in increasing position, so this ends up as the end of
                            // the last one; the position is valid in rawText because raw is a
                            // prefix of it.
                            if (offset < match.Index + match.Length)
                                offset = match.Index + match.Length;
                        }
                        // Drops all text up to the end of the last weather group, including
                        // anything before the first match. Example: ' -RA BR TEMPO SHRA' ends the
                        // last match at 7 and leaves ' TEMPO SHRA'.
                        rawText = rawText.Substring(offset);
                        this.Phenomena = phenomena.ToArray();

                        return true;
                    }

                    // Handle special case 'cavok'
                    if (rawText.IndexOf("CAVOK") != -1)
                    {
                        // CAVOK is only looked for when no weather code matched; rawText and
                        // Phenomena are left as they were in that case.
                        IsCavok = true;
                        return true;
                    }

                    // Neither a weather code nor CAVOK was found.
                    return false;
                }

                public override string ToString()
                {
                    // Stays null, not an empty string, when Phenomena is null or an empty array.
                    string text = null;
                    if (this.Phenomena == null) return text;
                    for (int count = 0; count < this.Phenomena.Length; count++)
                    {
                        var phenomenon = this.Phenomena[count];
                        // The separator goes before every item except the first one that produced
                        // text.
                        if (!string.IsNullOrEmpty(text))
                        {
                            text += "; ";
                        }
                        text = text + phenomenon.ToString();
                    }
                    return text;
                }
            }

            /// <summary>
            /// Holds a temperature and dewpoint in whole degrees Celsius read from a group such as
            /// 12/08 or M05/M10.
            /// </summary>
            public class ParsedTemps
            {
                /// <summary>
                /// Set only by a successful Parse; nothing here resets it to false.
                /// </summary>
                public bool IsValid;
                public double Temperature;
                public double Dewpoint;

                public bool Parse(ref string rawtext)
                {
                    // Ensure we have a leading space to match against
                    while (rawtext != string.Empty)
                    {
                        // Empty text skips the loop and cannot match below. Non-empty text that
                        // does not start with a space (character code 32) gets one space
                        // prepended, and the loop then stops on the next pass.
                        if (rawtext[0] == 32) break;

                        rawtext = " " + rawtext;
                    }

                    // Parse the string for the needed data
                    var match = System.Text.RegularExpressions.Regex.Match(rawtext, @"\s(?<Temp>M?\d+)\/(?<Dew>M?\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                    // On failure the fields and the text are left as they were.
                    if (!match.Success) return false;

                    // A leading M means minus: 'M05' becomes '-05' and parses to -5. Int32.Parse
                    // throws if the digit run is outside the int range.
                    this.Temperature = Int32.Parse(match.Groups["Temp"].Value.Replace("M", "-"));
                    this.Dewpoint = Int32.Parse(match.Groups["Dew"].Value.Replace("M", "-"));

                    this.IsValid = true;

                    // Removes the match but keeps its leading whitespace character, so the
                    // surrounding groups stay separated. Example: ' 12/08 Q1013' becomes '
                    // Q1013'.
                    rawtext = rawtext.Remove(match.Index + 1, match.Length - 1);

                    return true;
                }

                public override string ToString()
                {
                    return "Temps: " + DisplayString();
                }

                public string DisplayString()
                {
                    // Example output: '12 In Celsius / 8 In Celsius'.
                    return Temperature.ToString() + " In Celsius / " + Dewpoint.ToString() + " In Celsius";
                }
            }

            public class ParsedPressure
            {
                public enum PressureUnits : byte
                {
                    InchesMercury,
                    Hectopascals
                }

                public bool IsValid;
                public double Value;
                public PressureUnits Units;

                public string ToDisplayString()
                {
                    // Two decimals with no unit, e.g. 29.92.
                    return Value.ToString("F2");
                }
                
                public bool Parse(ref string rawtext, bool removeMatch)
                {
                    Metar._EnsureSpace(ref rawtext);

                    // No leading whitespace is required, so the unit letters can be found inside a
                    // longer group. At any one position the alternatives are tried left to right,
                    // so QNH wins over Q.
                    var match = Regex.Match(rawtext, @"(SLP|QNH|A|Q|QFF|AOA)(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (!match.Success) return false;

                    // Group 1 is the unit prefix and group 2 is its digit run.
                    string unit = match.Groups[1].Value;
                    string dValue = match.Groups[2].Value;

                    // Check for altimeter setting in imperial units
                    if (unit == "A")
                    {
                        // The digits are hundredths of an inch: A2992 gives 2992 * 0.01 = 29.92.
                        IsValid = true;
                        Units = PressureUnits.InchesMercury;
                        Value = Utilities.ParseDouble(dValue) * 0.01;
                    }
                    else if (unit == "Q")
                    {
                        // Q values are hectopascals but are stored converted to inches: Q1013
                        // gives 1013 * 0.0295333727 = 29.917..., which rounds to 29.92.
                        IsValid = true;
                        Units = PressureUnits.InchesMercury;
                        Value = Math.Round(Utilities.ParseDouble(dValue) * 0.0295333727, 2);
                    }

                    // SLP, QNH, QFF and AOA matches also reach here and return true, with IsValid,
                    // Units and Value unchanged. The text changes only when removeMatch is true;
                    // otherwise it is left intact.
                    if (removeMatch) rawtext = rawtext.Remove(match.Index + 1, match.Length - 1);
                    return true;
                }

                public override string ToString()
                {
                    return "Pressure: " + DisplayString(true);
                }

                public string DisplayString(bool includeInHg)
                {
                    // Units starts at InchesMercury (value 0), and Parse stores only that value,
                    // so after parsing the default branch is the one taken.
                    switch (Units)
                    {
                        case PressureUnits.Hectopascals:
                            return Value.ToString("F2") + " hPa";

                        default:
                            if (includeInHg)
                                return Value.ToString("F2") + " inHg";
                            return Value.ToString("F2");
                    }
                }
            }

            /// <summary>
            /// Represents sky conditions found in a raw text METAR/METATFOR/SPECI weather report
            /// </summary>
            public partial class ParsedSkyCondition
            {
                public Cloud[] Clouds;
                public int VerticalVisibility;
                public SkyCondition Condition;
                public FRType FR;
            }
            }
            }
}
