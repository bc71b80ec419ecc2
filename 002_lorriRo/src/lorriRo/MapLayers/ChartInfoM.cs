/*
 * Describes one map chart, built by LoadFromFile from a line-based text file that gives the image
 * size, corner and center coordinates, dates, version and optional zoom factors. LoadFromFile
 * turns the corner coordinates and the factors into parallel per-zoom-level arrays of display
 * sizes and pixel sizes. FindClosestZoomLevel and GetNextZoomMapScale then look up those arrays,
 * and GetNextZoomMapScale depends on LastZoomLevel having been set to a valid index first. Static
 * helpers turn a chart filename into legend names and a display name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using lorriRo.Data;

namespace lorriRo.MapLayers
{
    /// <summary>
    /// Fields are public and filled by LoadFromFile; the ZoomLevel arrays are parallel and all have
    /// one entry per zoom factor.
    /// </summary>
    public class ChartInfoM
    {
        public string TypeName;
        public int TypeValue;
        public int UniqueKey;
        public AviationMap.ModeType MapMode = AviationMap.ModeType._None;

        public double LastScalingError;
        public double LastPixelScale;

        /// <summary>
        /// The default of -1 means no zoom level has been chosen yet, and GetNextZoomMapScale
        /// returns false while it stays negative.
        /// </summary>
        public int LastZoomLevel = -1;

        public int ImageHeight;
        public int ImageWidth;
        public double MetersPerPixel;
        public GeoRectangle ImageGeoRectangle;
        public string NiceChartName;
        public string DisplayName;
        public string ComboFilename;
        public string ComboDirectory;
        public string Version;
        public System.DateTime StartDate;
        public System.DateTime ExpireDate;
        public long ValidateCode;
        public short DataFileSizeMB;
        public Coordinate TopLeftLatLon;
        public Coordinate BottomRightLatLon;
        public Coordinate CenterLatLon;
        public Coordinate1 DiagSize;
        public Coordinate CoordSize;
        public double[] ZoomLevelFactors;
        public double[] ZoomLevelSizes;
        public int[] ZoomLevelSizesI;
        public int[] ZoomLevelMapScales;
        public Coordinate1[] ZoomLevelPixelSizes;
        public double[] ZoomLevelPixelSizesBU;
        public Coordinate1[] ZoomLevelPixelSizesLg;
        public double[] ZoomLevelPixelSizesLgBU;
        /// <summary>
        /// Shared by all instances and post-incremented in LoadFromFile, so the first chart loaded
        /// gets key 10000 and each later one the next integer.
        /// </summary>
        private static int nextUniqueKey = 10000;

        /// <summary>
        /// Picks the zoom level whose longitude-based pixel size best matches the given screen
        /// pixel, returning 0 when there are no levels. Example: for a screen pixel of 100 and
        /// levels of 80 and 115, the errors are 20 doubled to 40 and 15, so the level of 115 wins.
        /// </summary>
        public int FindClosestZoomLevel(Coordinate1 screenPixelSizeLg)
        {
            int indexOfClosestZoomLevelSize = 0,
                sizeErr = 0,
                minSizeErr = int.MaxValue;

            // The loop is bounded by ZoomLevelSizesI but reads ZoomLevelPixelSizesLg; LoadFromFile
            // gives both the same length.
            for (var zoomLevel = 0; zoomLevel < ZoomLevelSizesI.Length; zoomLevel++)
            {
                sizeErr = screenPixelSizeLg.BaseUnits - ZoomLevelPixelSizesLg[zoomLevel].BaseUnits;

                if (sizeErr > 0) // a screen pixel larger than the zoom level's pixel counts double
                    sizeErr <<= 1;

                var absoluteSizeErr = System.Math.Abs(sizeErr);

                // Strict less-than means that on an equal error the earlier, lower index is kept.
                if (absoluteSizeErr < minSizeErr)
                {
                    minSizeErr = absoluteSizeErr;
                    indexOfClosestZoomLevelSize = zoomLevel;
                }
            }

            return indexOfClosestZoomLevelSize;
        }

        /// <summary>
        /// Moves zoomIncrement levels from LastZoomLevel and returns false, leaving nextScale
        /// unchanged, when no level is current or the target falls outside the array.
        /// </summary>
        public bool GetNextZoomMapScale(int zoomIncrement, int currentMapScale, ref int nextScale)
        {
            if (LastZoomLevel < 0)
                return false;

            int findZoomLevel = LastZoomLevel + zoomIncrement; // LastZoomLevel >= 0

            if (findZoomLevel < 0 || findZoomLevel >= ZoomLevelMapScales.Length)
                return false;

            nextScale = ZoomLevelMapScales[findZoomLevel];

            // A positive entry in ZoomLevelMapScales is used as is; LoadFromFile leaves every
            // entry at zero, so that path falls through to scaling by factors.
            if (nextScale > 0)
                return true;

            // Example: going from factor 0.5 to 0.375 gives a ratio of about 1.333, so a current
            // scale of 50000 becomes 66667 before being capped at AviationMap.MaximumScale.
            double currentToNextScaleFactor = ZoomLevelFactors[LastZoomLevel] / ZoomLevelFactors[findZoomLevel];

            nextScale = (int)System.Math.Round(currentMapScale * currentToNextScaleFactor);
            if (nextScale > AviationMap.MaximumScale) nextScale = AviationMap.MaximumScale;

            return true;
        }

        public override string ToString() { return "Chart:" + TypeName + "-" + NiceChartName; }

        /// <summary>
        /// Maps a chart filename to an ordered list of legend base names, matching on prefixes of
        /// the lower-cased name without its extension.
        /// </summary>
        public static List<string> GetLegendBaseNamesFromChartFilename(string chartFilename)
        {
            string fileBase = System.IO.Path.GetFileNameWithoutExtension(chartFilename);
            List<string> result = new List<string>();
            // Lower-cased, so every prefix test below ignores case.
            string chartFilenameUC = fileBase.ToLower();

            if (chartFilenameUC.StartsWith("pgd-en"))
            {
                result.Add("LEGPGDCD1");
                result.Add("LEGPGDCD2");
            }
            else if (chartFilenameUC.StartsWith("pgd-esp"))
            {
                result.Add("LEGPGDCD2");
                result.Add("LEGPGDCD1");
            }
            else if (chartFilenameUC.StartsWith("fac-en"))
            {
                result.Add("LEGFACCD1");
                result.Add("LEGFACCD2");
            }
            else if (chartFilenameUC.StartsWith("fac-esp"))
            {
                result.Add("LEGFACCD2");
                result.Add("LEGFACCD1");
            }
            else if (chartFilenameUC.StartsWith("fac-fr"))
            {
                result.Add("LEGPGDCD2");
                result.Add("LEGFACCD1");
            }
            else if (chartFilenameUC.StartsWith("plan-l"))
            {
                result.Add("LEGPLANCHL");
                result.Add("LEGPLANCHC");
            }
            else if (chartFilenameUC.StartsWith("plan-c"))
            {
                result.Add("LEGPLANCH");
                result.Add("LEGPLANCHLC");
            }
            else if (chartFilenameUC.StartsWith("pgd-fr"))
            {
                result.Add("LEGPLANCHLC");
                result.Add("LEGPLANCH");
            }
            else if (chartFilenameUC.StartsWith("kneeboarda"))
            {
                // The page number is the two characters at offset 10; a name shorter than 12
                // characters throws here.
                int page = -1;
                if (Utilities.TryParse(chartFilenameUC.Substring(10, 2), ref page))
                {
                    // Pages are paired: an even page adds the one before it and an odd page the
                    // one after, so page 04 gives 04 then 03, and page 07 gives 07 then 08.
                    result.Add("LEGKNEEBOARD" + page.ToString("00"));
                    if((page % 2) == 0)
                        result.Add("LEGKNEEBOARD" + (page-1).ToString("00"));
                    else
                        result.Add("LEGKNEEBOARD" + (page+1).ToString("00"));
                }
            }
            else if (chartFilenameUC.StartsWith("kneeb"))
            {
                int page = -1;
                // The page is read from offset 8, so a name shorter than 10 characters throws, and
                // nothing catches it in this method.
                if (Utilities.TryParse(chartFilenameUC.Substring(8, 2), ref page))
                {
                    result.Add("LEGKNEEBOARD" + page.ToString("00"));
                    if((page % 2) == 0)
                        result.Add("LEGKNEEBOARD" + (page-1).ToString("00"));
                    else
                        result.Add("LEGKNEEBOARD" + (page+1).ToString("00"));
                }
            }
            else
            {
                // A name matching no prefix uses the bare file name itself as its only legend.
                result.Add(fileBase);
            }

            // A second, independent check appends one list legend; "fac" names get it on top of
            // the pair added above.
            if (chartFilenameUC.StartsWith("fac"))
                result.Add("LEGCAOCLIST01");
            else if (chartFilenameUC.StartsWith("pnr"))
            {
                result.Add("LEGGENPNRLIST");
            }
            else if (chartFilenameUC.StartsWith("planl"))
            {
                result.Add("LEGPLANCHLIST");
            }
            else if (chartFilenameUC.StartsWith("planc"))
            {
                result.Add("LEGPLANCHLIST");
            }
            else if (chartFilenameUC.StartsWith("plan"))
            {
                result.Add("LEGPLANCHLIST");
            }

            return result;
        }

        /// <summary>
        /// Builds a display name from "type-location": the type becomes a fixed key for known
        /// types, and the rest of the name has hyphens turned into spaces. Example:
        /// "pgd-north-east.txt" gives "CHARTPGD north east".
        /// </summary>
        public static string NiceNameFromFilename(string filename)
        {
            var chartFilename = System.IO.Path.GetFileNameWithoutExtension(filename);
            var iMinus = chartFilename.IndexOf('-');
            if (iMinus >= 0)
            {
                var chartType = chartFilename.Substring(0, iMinus);
                var chartLocation = chartFilename.Substring(iMinus + 1).Trim().Replace("-", " ");
                string chartTypeName = chartType;
                // An unknown type is kept with its original case.
                switch (chartType.ToLower())
                {
                    case "pgd": chartTypeName = "CHARTPGD"; break;
                    case "fac": chartTypeName = "CHARTFAC"; break;
                    case "plan": chartTypeName = "CHARTPLAN"; break;
                    case "planl": chartTypeName = "CHARTPLANL"; break;
                    case "planc": chartTypeName = "CHARTPLANC"; break;
                    case "pnr": chartTypeName = "CHARTPNR"; break;
                    case "pta": chartTypeName = "CHARTPTA"; break;
                }
                return chartTypeName + " " + chartLocation;
            }
            // With no hyphen the argument is returned unchanged, including any directory and
            // extension.
            return filename;
        }

        public ChartInfoM() : base() { }

        /// <summary>
        /// Returns null for an empty file and also, after logging, for any exception, such as a
        /// missing file, a short or malformed file, or a type that cannot be cast to int.
        /// </summary>
        public static ChartInfoM LoadFromFile(object type, string filename)
        {
            try
            {
                var fi = new System.IO.FileInfo(filename);
                if (fi.Length > 0)
                {
                    var c = new ChartInfoM();

                    // type must box an int or an enum with an int base, otherwise the cast throws
                    // and the load fails.
                    c.TypeName = type.ToString();
                    c.TypeValue = (int)type;
                    c.UniqueKey = nextUniqueKey++;

                    // Drops the last four characters, which assumes a four-character extension
                    // such as ".txt".
                    c.ComboFilename = fi.Name.Substring(0, fi.Name.Length - 4);
                    c.ComboDirectory = fi.DirectoryName;

                    var lines = Utilities.Streams.ReadAllLines(filename);
                    // Line layout: 0 name, 1 height, 2 width, 3 meters per pixel, 4-5, 6-7 and 8-9
                    // the top-left, bottom-right and center coordinates, 10 start date, 11 expiry
                    // date, 12 version, and an optional 13 with zoom factors.
                    c.NiceChartName = lines[0];
                    var uns = c.NiceChartName.IndexOf('_');
                    // DisplayName is the text after the first underscore, so "A_North" gives
                    // "North".
                    c.DisplayName = uns >= 0 ? c.NiceChartName.Substring(uns + 1) : c.NiceChartName;
                    c.ImageHeight = int.Parse(lines[1]);
                    c.ImageWidth = int.Parse(lines[2]);
                    c.MetersPerPixel = double.Parse(lines[3]);
                    c.TopLeftLatLon = Coordinate.FromDegrees(double.Parse(lines[4]), double.Parse(lines[5]));
                    // A positive longitude has this fixed constant taken off its base units, and
                    // the same adjustment is repeated for each of the three coordinates.
                    if (c.TopLeftLatLon.Longitude.BaseUnits > 0)
                        c.TopLeftLatLon.Longitude.BaseUnits -= 707788800;
                    c.BottomRightLatLon = Coordinate.FromDegrees(double.Parse(lines[6]), double.Parse(lines[7]));
                    if (c.BottomRightLatLon.Longitude.BaseUnits > 0)
                        c.BottomRightLatLon.Longitude.BaseUnits -= 707788800;
                    c.CenterLatLon = Coordinate.FromDegrees(double.Parse(lines[8]), double.Parse(lines[9]));
                    if (c.CenterLatLon.Longitude.BaseUnits > 0)
                        c.CenterLatLon.Longitude.BaseUnits -= 707788800;

                    // The diagonal and the longitude span are measured in coordinate base units
                    // and feed the pixel sizes computed below.
                    var diag = MathUtil.DistanceBetweenPoints(c.TopLeftLatLon.Longitude.BaseUnits, c.TopLeftLatLon.Latitude.BaseUnits, c.BottomRightLatLon.Longitude.BaseUnits, c.BottomRightLatLon.Latitude.BaseUnits);
                    double lonSize = System.Math.Abs(c.BottomRightLatLon.Longitude.BaseUnits - c.TopLeftLatLon.Longitude.BaseUnits);

                    // The rectangle is built from the bottom-left corner (bottom latitude, left
                    // longitude) and the top-right corner (top latitude, right longitude).
                    c.ImageGeoRectangle = new GeoRectangle(
                        new Coordinate(c.BottomRightLatLon.Latitude, c.TopLeftLatLon.Longitude),
                        new Coordinate(c.TopLeftLatLon.Latitude, c.BottomRightLatLon.Longitude));
                    c.Version = lines[12];
                    c.ExpireDate = Utilities.ParseDate(lines[11]);
                    c.DiagSize = Coordinate1.FromBaseUnits((int)System.Math.Round(diag));
                    c.CoordSize = Coordinate.FromBaseUnits(
                        System.Math.Abs(c.TopLeftLatLon.Latitude.BaseUnits - c.BottomRightLatLon.Latitude.BaseUnits),
                        System.Math.Abs(c.TopLeftLatLon.Longitude.BaseUnits - c.BottomRightLatLon.Longitude.BaseUnits));
                    c.StartDate = Utilities.ParseDate(lines[10]);

                    var factors = "";
                    if (lines.Length >= 14) factors = lines[13];
                    if (factors.Trim() == "")
                    {
                        c.ZoomLevelFactors = new double[8] { 0.5, 0.375, 0.27, 0.2025, 0.1215, 0.06075, 0.030375, 0.0151875 };
                    }
                    else
                    {
                        // Factors are comma-separated, and an empty or non-numeric entry makes
                        // double.Parse throw, which fails the whole load.
                        var lf = factors.Split(','.ToString().ToCharArray());
                        c.ZoomLevelFactors = new double[lf.Length];
                        int i = 0;
                        foreach (var f in lf)
                            c.ZoomLevelFactors[i++] = double.Parse(f);
                    }

                    var nLevel = c.ZoomLevelFactors.Length;
                    c.ZoomLevelSizes = new double[nLevel];
                    c.ZoomLevelSizesI = new int[nLevel];
                    c.ZoomLevelMapScales = new int[nLevel];
                    c.ZoomLevelPixelSizes = new Coordinate1[nLevel];
                    c.ZoomLevelPixelSizesBU = new double[nLevel];
                    c.ZoomLevelPixelSizesLg = new Coordinate1[nLevel];
                    c.ZoomLevelPixelSizesLgBU = new double[nLevel];
                    var diagPixels = MathUtil.DistanceBetweenPoints(0d, 0d, c.ImageWidth, c.ImageHeight);
                    // Base units covered by one image pixel along the diagonal; lonPixelSizeBU is
                    // the same along the width, from the longitude span.
                    var diagPixelSizeBU = diag * (1d / diagPixels);
                    var lonPixelSizeBU = lonSize * (1d / c.ImageWidth);

                    for (int i = 0; i < nLevel; i++)
                    {
                        var itemFactor = c.ZoomLevelFactors[i];
                        // A smaller factor means fewer display pixels and a larger pixel size.
                        // Example: with a 5000-pixel diagonal, 10 base units per pixel and factor
                        // 0.5, the level size is 2500 and the pixel size 20.
                        var diagSize = diagPixels * itemFactor;
                        c.ZoomLevelSizes[i] = diagSize;
                        c.ZoomLevelSizesI[i] = (int)System.Math.Round(diagSize);
                        var mapPixelSizeBU = diagPixelSizeBU / itemFactor;
                        c.ZoomLevelPixelSizesBU[i] = mapPixelSizeBU;
                        c.ZoomLevelPixelSizes[i] = Coordinate1.FromBaseUnits((int)System.Math.Round(mapPixelSizeBU));

                        var legMapPixelSizeBU = lonPixelSizeBU / itemFactor;
                        c.ZoomLevelPixelSizesLgBU[i] = legMapPixelSizeBU;
                        c.ZoomLevelPixelSizesLg[i] = Coordinate1.FromBaseUnits((int)System.Math.Round(legMapPixelSizeBU));
                    }

                    // Replaces every ".txt" in the path, so "dir/a.txt" becomes "dir/ae.txt".
                    var fmt = filename.Replace(".txt", "e.txt");

                    if (Utilities.Paths.FileExists(fmt))
                    {
                        var fInfFile = new System.IO.FileInfo(fmt);
                        // Whole mebibytes plus one: a 3.5 MiB file gives 4, and a file under 1 MiB
                        // gives 1.
                        c.DataFileSizeMB = (short)(1 + (fInfFile.Length >> 20));
                    }
                    else 
                        Log.Warn("Missing chart txt file ", new object[] { fmt });

                    return c;
                }
            }
            catch (System.Exception e)
            {
                Log.Error("Error reading txt file ", new object[] { filename, e });
            }
            return null;
        }
    }
}
