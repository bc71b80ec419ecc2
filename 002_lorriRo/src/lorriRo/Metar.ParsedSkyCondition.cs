/*
 * Parses and describes the sky-condition part of a weather report. Parse tries, in order, a
 * clear-sky token, one or more cloud layers, a vertical-visibility group and finally the literal
 * "N/O SKY CONDITIONS", and stops at the first that matches. It sets Condition, plus Clouds or
 * VerticalVisibility, and the flight-rule category, and through the ref parameter it can hand back
 * the text with the parsed part removed. SetFR derives the category from the lowest broken or
 * overcast layer or from the vertical visibility, and GetDescriptions turns the parsed state into
 * display lines that ToString joins.
 */
using System.Text.RegularExpressions;
using System.Text;
using System.Collections.Generic;
using System;
namespace lorriRo
{
    public partial class Weather
    {
        public partial class Metar
        {

            public partial class ParsedSkyCondition
            {
                /// <summary>
                /// Returns false, with Condition and FR left as they were, when none of the four
                /// forms is found.
                /// </summary>
                public bool Parse(ref string rawtext)
                {
                    int index = 0;
                    _EnsureSpace(ref rawtext);

                    Cloud c = null;

                    List<Cloud> cloudlist = new List<Cloud>();

                    Match match;
                    MatchCollection clouds = null;

                    match = Regex.Match(rawtext, @"(?:CAVOK\/?)|(?:SKC)|(?:NSC)|(?:CLR)", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                    string sVal;

                    if (match.Success)
                    {
                        // Matching ignores case but the comparisons below do not, so CAVOK (with
                        // or without its slash) and any lowercase token all end up as CLR. Only
                        // the matched token is cut out of rawtext.
                        sVal = match.Value.Trim();

                        if (sVal == "SKC")
                        {
                            Condition = SkyCondition.SKC;
                        }
                        else if (sVal == "NSC")
                        {
                            Condition = SkyCondition.NSC;
                        }
                        else if (sVal == "CLR")
                        {
                            Condition = SkyCondition.CLR;
                        }
                        else
                        {
                            Condition = SkyCondition.CLR;
                        }

                        FR = FRType.VFR;
                        rawtext = rawtext.Remove(match.Index, match.Length);
                        return true;
                    }

                    // Each layer is a coverage code, three digits of height in hundreds of feet,
                    // and an optional TCU or CB suffix that is consumed as part of the match;
                    // "FEW020 BKN045" gives layers at 2000 and 4500 ft.
                    clouds = Regex.Matches(rawtext, @"((?<Coverage>(FEW)|(SCT)|(BKN)|(OVC))(?<Alt>\d\d\d)(TCU|CB)?)", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                    if (clouds.Count > 0)
                    {
                        Condition = SkyCondition.Clouds;
                        foreach (Match m in clouds)
                        {
                            c = new Cloud();
                            c.AGL = int.Parse(m.Groups["Alt"].Value) * 100;

                            sVal = m.Groups["Coverage"].Value;

                            if (sVal == "FEW")
                            {
                                c.Coverage = CloudCoverage.FEW;
                            }
                            else if (sVal == "SCT")
                            {
                                c.Coverage = CloudCoverage.SCT;
                            }
                            else if (sVal == "BKN")
                            {
                                c.Coverage = CloudCoverage.BKN;
                            }
                            else if (sVal == "OVC")
                            {
                                c.Coverage = CloudCoverage.OVC;
                            }

                            cloudlist.Add(c);

                            // index ends at the end of the furthest match, and Substring drops
                            // everything before it, including any text ahead of the first layer:
                            // "X BKN045 Y" leaves " Y".
                            if (index < m.Index + m.Length)
                            {
                                index = m.Index + m.Length;
                            }
                        }

                        Clouds = cloudlist.ToArray();
                        rawtext = rawtext.Substring(index);

                        // Clouds must be assigned before SetFR runs, because SetFR reads it.
                        SetFR();
                        return true;
                    }

                    // Accepts "VV" with optional spaces and slashes, then either three characters
                    // whose first may be a digit or "//", or "////" for an unknown height; "VV002"
                    // gives 200 ft. In this branch rawtext is left unchanged.
                    match = Regex.Match(rawtext, @"VV\s*\/*(?<Alt>((\d|(\/\/))\d\d)|(\/\/\/\/))", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                    if (match.Success)
                    {
                        Condition = SkyCondition.VerticalVis;

                        if (match.Groups["Alt"].Value == "////")
                        {
                            VerticalVisibility = 0;
                        }
                        else
                        {
                            // Any slashes in the group are removed before it reaches
                            // int.Parse.
                            VerticalVisibility = int.Parse(match.Groups["Alt"].Value.Replace("/", "")) * 100;
                        }

                        SetFR();
                        return true;
                    }
                    else
                    {
                        // The fallback records VFR and CAVOK without shortening rawtext.
                        if (rawtext.IndexOf("N/O SKY CONDITIONS") != -1)
                            FR = FRType.VFR;
                        else
                            return false;
                    }

                    Condition = SkyCondition.CAVOK;
                    return true;
                }

                public void SetFR()
                {
                    // 5000 is the starting ceiling, so the result is VFR when there is no broken
                    // or overcast layer, or when Condition is anything other than Clouds or
                    // VerticalVis. FEW010 BKN008 OVC030 gives 800, hence IFR, and a
                    // VerticalVisibility of 0 gives LIFR.
                    int vert = 5000;

                    switch (Condition)
                    {
                        case SkyCondition.Clouds:

                            // Relies on Clouds being non-null whenever Condition is Clouds, which
                            // Parse ensures.
                            for (int i = 0; i < Clouds.Length; ++i)
                            {
                                Cloud cloud = Clouds[i];

                                if ((cloud.Coverage == CloudCoverage.BKN) |
                                        (cloud.Coverage == CloudCoverage.OVC))
                                {
                                    if (cloud.AGL < vert)
                                    {
                                        vert = cloud.AGL;
                                    }
                                }
                            }
                            break;

                        case SkyCondition.VerticalVis:
                            vert = VerticalVisibility;
                            break;
                    }

                    if (vert >= 3000)
                        FR = FRType.VFR;
                    else if (vert >= 1000)
                        FR = FRType.MVFR;
                    else if (vert >= 500)
                        FR = FRType.IFR;
                    else
                    {
                        FR = FRType.LIFR;
                    }
                }

                public override string ToString()
                {
                    return ToString(false);
                }

                public string ToString(bool useAbbrev)
                {
                    StringBuilder sb = new StringBuilder();

                    // Always asks for the "Sky Condition: " prefix and joins descriptions with ",
                    // "; an empty sequence, as for Condition None, gives an empty string.
                    foreach (string s in GetDescriptions(true, useAbbrev))
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(", " + s);
                        }
                        else
                        {
                            sb.Append(s);
                        }
                    }

                    return sb.ToString();
                }

                /// <summary>
                /// Lazily yields one string per cloud layer, or a single string for each other
                /// condition, and nothing for None; NSC never gets the prefix.
                /// </summary>
                public IEnumerable<string> GetDescriptions(bool useSkyPrefix, bool useAbbrev)
                {
                    string skyPrefix = useSkyPrefix ? "Sky Condition: " : "";
                    string coverageSuffix = useAbbrev ? "" : " Coverage";
                    string altSuffix = "";

                    if (Condition == SkyCondition.CLR)
                        yield return skyPrefix + "Clear";
                    else if (Condition == SkyCondition.NSC)
                        yield return useAbbrev ? "NSC" : "No Significant Clouds";
                    else if (Condition == SkyCondition.SKC)
                    {
                        yield return skyPrefix + "Sky Clear";
                        yield break;
                    }
                    else if (Condition == SkyCondition.CAVOK)
                        yield return coverageSuffix + "CAVOK";
                    else if (Condition == SkyCondition.VerticalVis)
                    {
                        Altitude alt = Altitude.FromFeet(VerticalVisibility);
                        yield return skyPrefix + (useAbbrev ? "VV" : "Vertical Visibility: ") + alt + altSuffix;
                    }
                    else if (Condition == SkyCondition.Clouds)
                    {
                        bool justOnePart = true;

                        Cloud[] clouds = Clouds;
                        Cloud first;

                        for (int i = 0; i < clouds.Length; ++i)
                        {
                            first = clouds[i];

                            // Only the first layer carries the prefix. In full form a line ends
                            // with the abbreviated layer in parentheses, e.g. "Sky Condition: BKN
                            // @ <altitude> (FR:BKN0025)"; other layers drop that suffix when
                            // Constants.Width is below 710.
                            if (useSkyPrefix & justOnePart)
                            {
                                if (useAbbrev)
                                {
                                    yield return "Sky Condition: " + first.DisplayString(useAbbrev) + altSuffix;
                                }
                                else
                                {
                                    yield return "Sky Condition: " + first.DisplayString(useAbbrev) + altSuffix + " (FR:" + first.DisplayString(true) + ")";
                                }
                            }
                            else
                            {
                                if (useAbbrev)
                                    yield return first.DisplayString(true) + altSuffix;
                                else
                                {
                                    if (Constants.Width < 710)
                                    {
                                        yield return first.DisplayString(false) + altSuffix;
                                    }
                                    else
                                    {
                                        yield return first.DisplayString(false) + altSuffix + " (FR:" + first.DisplayString(true) + ")";
                                    }
                                }
                            }

                            justOnePart = false;
                        }
                    }

                    yield break;
                }

                /// <summary>
                /// None is the zero value of the enum.
                /// </summary>
                public enum SkyCondition
                {
                    None,
                    Clouds,
                    VerticalVis,
                    SKC,
                    NSC,
                    CLR,
                    CAVOK
                }
            }

        }
    }
}
