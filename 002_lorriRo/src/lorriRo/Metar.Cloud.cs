/*
 * Models one cloud layer of a weather report: its coverage code, an optional convective modifier,
 * and its height above ground in feet. The FR property classifies the layer into a flight-rule
 * category from that height. DisplayString renders the layer either as a compact code with the
 * height in hundreds of feet, or as readable text with a formatted altitude.
 */
using lorriRo.Data;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Metar
        {
            public class Cloud
            {
                public CloudCoverage Coverage;
                public CloudModifier Modifier;
                public int AGL;

                /// <summary>
                /// Only BKN and OVC layers can lower the category, and any other coverage is VFR at
                /// any height. The bands are 3000 ft and up VFR, 1000–2999 MVFR, 500–999 IFR and
                /// below 500 LIFR, so BKN at 800 ft gives IFR.
                /// </summary>
                public FRType FR
                {
                    get
                    {
                        if ((Coverage == CloudCoverage.OVC) | (Coverage == CloudCoverage.BKN))
                        {
                            if (AGL >= 3000)
                            {
                                return FRType.VFR;
                            }
                            else
                            {
                                if (AGL >= 1000)
                                    return FRType.MVFR;
                                else if (AGL >= 500)
                                    return FRType.IFR;
                                else
                                    return FRType.LIFR;
                            }
                        }
                        else
                        {
                            return FRType.VFR;
                        }
                    }
                }

                public override string ToString()
                {
                    return DisplayString(false);
                }

                public string DisplayString(bool useAbbrev)
                {
                    if (useAbbrev)
                    {
                        // Adding 50 before dividing rounds to the nearest hundred feet: AGL 2450
                        // gives 25, printed as "0025", so a BKN layer reads "BKN0025".
                        int hundreds = (AGL + 50) / 100;

                        return Coverage.ToString() + hundreds.ToString("0000");
                    }
                    else
                    {
                        // If Coverage is none of the four handled members, s stays null and string
                        // concatenation treats it as empty.
                        string s = null;

                        switch (Coverage)
                        {
                            case CloudCoverage.SCT:
                                s += "SCT";
                                break;

                            case CloudCoverage.BKN:
                                s += "BKN";
                                break;

                            case CloudCoverage.FEW:
                                s += "FEW";
                                break;

                            case CloudCoverage.OVC:
                                s += "OVC";
                                break;
                        }

                        // The modifier code follows the coverage with no separator, e.g. "OVCCB".
                        switch (Modifier)
                        {
                            case CloudModifier.Cumulonimbus:
                                s += "CB";
                                break;

                            case CloudModifier.ToweringCumulus:
                                s += "TCU";
                                break;
                        }

                        Altitude altitude = Altitude.FromFeet(AGL);

                        string sAlt = altitude.ToPrettyString();

                        return s + " @ " + sAlt;
                    }
                }

                public enum CloudModifier
                {
                    None,
                    Cumulonimbus,
                    ToweringCumulus
                }
            }

        }

    }
}
