/*
 * Holds the names, file lists and extensions used by the update code, plus three server URLs
 * filled during type initialization from an optional WebUpdateConstants.txt beside the running
 * executable. Static field initializers run in the order they are written. Initialize therefore
 * runs when Initialized is assigned, and the package file name and extension list are built from
 * fields declared above them. StateCode pairs a region name with its two-letter code, and
 * StateCodeToNameMapping lists these pairs for display.
 */
using System;
using lorriRo;
using lorriRo.Utils;
using System.IO;

public class UpdaterConstants
{
    public const string LicenseComponentName = "License";
    // Group and component folder names that ManifestBuilder matches (the values 004's ManifestBuilder writes inline).
    public const string WeatherGroupName = "weather";
    public const string WeatherGroupName2 = "wxdata";
    public const string SoftwareName = "navi";
    public const string ImagesName = "images";
    public const string DataName = "data";
    public const string StaticDataName = "staticdata";
    public const string StaticDataVersionFileName = "staticdataversion.txt";
    /// <summary>
    /// These three fields have no initializer. They stay null unless WebUpdateConstants.txt
    /// supplies a value, and because they are declared above Initialized, no later initializer
    /// overwrites what Initialize sets.
    /// </summary>
    public static string LicenseFileRequestUrl;
    public static string ServerManifestRequestUrl;
    public static string DownloadUrl;

    /// <summary>
    /// Runs Initialize once as part of static initialization. The stored value is always true, so
    /// it shows only that initialization has run.
    /// </summary>
    public static bool Initialized = Initialize();

    public static string[] WeatherUpdateFiles = { "metars.bin", "tfrs.xml", "tfrs.str", "metars.qtr", "tafs2.qtr", "winds.qtr", "weatherversion.txt", "weather.zip" };
    
    public static string[] FilenameBasedGroups =
    {
        "aptdiagrams", "lowenroute", "charts", "sectionals", "tac", "wac", "aptimages", 
        "enrhigh", "enrhighinset", "enrlow", "enrlowinset",
        "vfrsec", "vfrtac", "vfrwac"
    };

    public static string ManifestFileName = "manifest2.xml";

    public static string UpdatePackageFileBaseName = "lorriRoUpdatePackage"; 
	public static string UpdatePackageFileExtension = ".zip";
    // begin feature 985
    public static string UpdatePackageFileExtension2 = ".lorriro";
    /// <summary>
    /// This must stay below the two fields it joins. Moved above them, both would still be null and
    /// this would become an empty string. With the values shown it is "lorriRoUpdatePackage.zip".
    /// </summary>
    public static string UpdatePackageDefaultFilename = UpdatePackageFileBaseName + UpdatePackageFileExtension;
    /// <summary>
    /// Holds the extension strings as they were at initialization. Assigning either extension field
    /// later does not change this array.
    /// </summary>
    public static string[] UpdatePackageFileExtensions = { UpdatePackageFileExtension, UpdatePackageFileExtension2 };
    // end feature 985
    public static bool Enable2GBPlusZipSupport = true;

	public static string NonManifestUpdateFilesTempDirName = "Unknown Update Files"; 

    // begin fix 1117
    public static string[] UncompressableFileExtensions = { ".dat", ".sdf", ".jpg" };
    // end fix 1117

    // begin 1621
    public static char BetaVersionSuffix = 'b';
    // end 1621

    public static TimeSpan EstimatedTimePerComponentForProgressBar = TimeSpan.FromSeconds(60);

    public static string[] SuffixesToRemoveFromComponentDisplayName = 
    {
        "_North", "_South", "_East", "_West"
    };

    /// <summary>
    /// Recomputed on each access by plain concatenation, so the path has a separator before the
    /// file name only if Constants.UserDir ends with one.
    /// </summary>
    public static string IgnoredUpdateListFilePath
    { get { return Constants.UserDir + "Updates-Ignored.txt"; } }

    /// <summary>
    /// Reads WebUpdateConstants.txt from the executable's directory when it exists. Each line is
    /// split at its first '=': the key is trimmed and lowercased and the value trimmed, so
    /// "DownloadUrl = a=b" gives key "downloadurl" and value "a=b". Lines with no '=' or starting
    /// with '=' are skipped, unknown keys are ignored, and for a repeated key the last value wins.
    /// </summary>
    private static bool Initialize()
    {            
        string exeDir = Path.GetDirectoryName(Process.GetRunningFilename());
        string webPath = Path.Combine(exeDir, "WebUpdateConstants.txt");
        if (File.Exists(webPath))
        {
            string[] lines = TextUtility.ReadTextFileLines(webPath);
            foreach (string line in lines)
            {
                int iPos = line.IndexOf("=");
                if (iPos > 0)
                {
                    // Lowercasing here and comparing against lowercased names below makes key
                    // matching case-insensitive.
                    string key = line.Substring(0, iPos).Trim().ToLower();
                    string val = line.Substring(iPos + 1).Trim();
                    // if it is present in our file, use that value, otherwise we stick with the value from the license file
                    if (key == "LicenseFileRequestUrl".ToLower()) LicenseFileRequestUrl = val;
                    else if (key == "ServerManifestRequestUrl".ToLower()) ServerManifestRequestUrl = val;
                    else if (key == "DownloadUrl".ToLower()) DownloadUrl = val;
                }
            }
        }

        // Returns true whether or not the file existed or set any value.
        return true;
    }

    // begin fix 1597
    public static StateCode[] StateCodeToNameMapping = 
    {   new StateCode("Alabama","AL")
    ,   new StateCode("Alaska","AK")
    ,   new StateCode("Arizona","AZ")
    ,   new StateCode("Arkansas","AR")
    ,   new StateCode("California","CA")
    ,   new StateCode("Colorado","CO")
    ,   new StateCode("Connecticut","CT")
    ,   new StateCode("Delaware","DE")
    ,   new StateCode("District of Columbia","DC")
    ,   new StateCode("Florida","FL")
    ,   new StateCode("Georgia","GA")
    ,   new StateCode("Hawaii","HI")
    ,   new StateCode("Idaho","ID")
    ,   new StateCode("Illinois","IL")
    ,   new StateCode("Indiana","IN")
    ,   new StateCode("Iowa","IA")
    ,   new StateCode("Kansas","KS")
    ,   new StateCode("Kentucky","KY")
    ,   new StateCode("Louisiana","LA")
    ,   new StateCode("Maine","ME")
    ,   new StateCode("Maryland","MD")
    ,   new StateCode("Massachusetts","MA")
    ,   new StateCode("Michigan","MI")
    ,   new StateCode("Minnesota","MN")
    ,   new StateCode("Mississippi","MS")
    ,   new StateCode("Missouri","MO")
    ,   new StateCode("Montana","MT")
    ,   new StateCode("Nebraska","NE")
    ,   new StateCode("Nevada","NV")
    ,   new StateCode("New Hampshire","NH")
    ,   new StateCode("New Jersey","NJ")
    ,   new StateCode("New Mexico","NM")
    ,   new StateCode("New York","NY")
    ,   new StateCode("North Carolina","NC")
    ,   new StateCode("North Dakota","ND")
    ,   new StateCode("Ohio","OH")
    ,   new StateCode("Oklahoma","OK")
    ,   new StateCode("Oregon","OR")
    ,   new StateCode("Pacific Territories","XX")
    ,   new StateCode("Pennsylvania","PA")
    ,   new StateCode("Puerto Rico","PR")
    ,   new StateCode("Rhode Island","RI")
    ,   new StateCode("South Carolina","SC")
    ,   new StateCode("South Dakota","SD")
    ,   new StateCode("Tennessee","TN")
    ,   new StateCode("Texas","TX")
    ,   new StateCode("Utah","UT")
    ,   new StateCode("Vermont","VT")
    ,   new StateCode("Virgin Islands","VI")
    ,   new StateCode("Virginia","VA")
    ,   new StateCode("Washington","WA")
    ,   new StateCode("West Virginia","WV")
    ,   new StateCode("Wisconsin","WI")
    ,   new StateCode("Wyoming","WY")
    };

    /// <summary>
    /// StateCodeToNameMapping above is sorted alphabetically by Name, and "Pacific Territories"
    /// uses the code "XX".
    /// </summary>
    public struct StateCode
    {
        public StateCode(string name, string code)
        {
            this.Code = code;
            this.Name = name;
        }
        public string Code;
        public string Name;
        /// <summary>
        /// Joins code and name, giving for example "AL - Alabama". ToString returns the same text,
        /// so anything that formats the struct through ToString shows this form.
        /// </summary>
        public string CombinedDisplayName { get { return Code + " - " + Name; } }
        public override string ToString() { return CombinedDisplayName; }
    }
    // end fix 1597
}
