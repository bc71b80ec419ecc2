/*
 * Holds the updater's settings and lookup tables as static members of one class. The three URL
 * fields start null and are filled by Initialize, which runs as the initializer of Initialized
 * when the class is first initialized. It reads name=value lines from WebUpdateConstants.txt in
 * the running executable's folder. The other fields are fixed tables: weather file names,
 * filename-based group names, package file name parts, extensions left uncompressed, and states
 * paired with codes. Static field initializers run in declaration order, so any field built from
 * other fields must stay below them.
 */
using System;
using System.IO;
using lorriRo.Utils;

public class UpdaterConstants
{
    public static string LicenseFileRequestUrl ;
    public static string ServerManifestRequestUrl ;
    public static string DownloadUrl ;
	/// <summary>
	/// Assigning this field is what triggers Initialize. The value is always true, so it only shows
	/// that the read ran, not that the file existed or held any URL.
	/// </summary>
	public static bool Initialized = Initialize() ;

    // Used only for automatic weather file updates
    public static string[] WeatherUpdateFiles = {"metars.bin", "tfrs.xml", "tfrs.str", "metars.qtr", "tafs2.qtr", "winds.qtr", "weatherversion.txt", "weather.zip"} ;

    // Used for reading component names
    public static string[] FilenameBasedGroups = { "aptdiagrams", "lowenroute", "charts", "sectionals", "tac", "wac", "aptimages", "enrhigh", "enrhighinset", "enrlow", "enrlowinset", "vfrsec", "vfrtac", "vfrwac" };

	/// <summary>
	/// Splits each line at its first '=', trims both sides and compares the name
	/// case-insensitively, so "  downloadurl = a=b " sets DownloadUrl to "a=b". Lines with no '='
	/// or starting with '=' are skipped, unknown names are ignored, and a repeated name keeps its
	/// last value. Without the file, all three URLs stay null.
	/// </summary>
	private static bool Initialize()
	{
		String dir = Path.GetDirectoryName(Process.GetRunningFilename()) ;
		String constantsFile = Path.Combine(dir, "WebUpdateConstants.txt") ;
		if (File.Exists(constantsFile))
		{
            String[] lines = TextUtility.ReadTextFileLines(constantsFile) ;
            foreach (String line in lines)
            {
                Int32 splitIndex = line.IndexOf("=") ;
                if (splitIndex > 0)
                {
                    String name = line.Substring(0, splitIndex).Trim().ToLower() ;
                    String value = line.Substring(splitIndex + 1).Trim() ;
                    if (name == "LicenseFileRequestUrl".ToLower())
                        LicenseFileRequestUrl = value ;
                    else if (name == "ServerManifestRequestUrl".ToLower())
                        ServerManifestRequestUrl = value ;
                    else if (name == "DownloadUrl".ToLower())
                        DownloadUrl = value ;
                }
            }
		}
		return true ;
	}

    /// <summary>
    /// Joined by plain concatenation with no separator added, so the result depends on how
    /// Constants.UserDir ends.
    /// </summary>
    public static string IgnoredUpdateListFilePath { get { return Constants.UserDir + @"Updates-Ignored.txt" ; } }

	// component names not configurable in the manifest
	public const string LicenseComponentName = "License" ;

    // Manifest xml file name
    public static String ManifestFileName = "manifest2.xml" ;
    public static String UpdatePackageFileBaseName = "lorriRoUpdatePackage" ;
    public static String UpdatePackageFileExtension = ".zip" ;
    public static String UpdatePackageFileExtension2 = ".lorriro" ;
    /// <summary>
    /// Gives "lorriRoUpdatePackage.zip". It depends on the two fields above being set first, so
    /// keep them declared earlier.
    /// </summary>
    public static String UpdatePackageDefaultFilename = UpdatePackageFileBaseName + UpdatePackageFileExtension ;
    /// <summary>
    /// Built from the two extension fields, giving { ".zip", ".lorriro" }. Like
    /// UpdatePackageDefaultFilename, it must stay after them or it would hold nulls.
    /// </summary>
    public static String[] UpdatePackageFileExtensions = { UpdatePackageFileExtension, UpdatePackageFileExtension2 } ;
    public static bool Enable2GBPlusZipSupport = true ;

    // Most files will be in the manifest, but if not, or if they are extra files ("Contents\GarminReader.cnt"), they are copied over to a temp dir with this name
    public static String NonManifestUpdateFilesTempDirName = @"Unknown Update Files" ;

    // Since certain files can't be compressed because we add them to the install, we don't compress them on the update server.
    public static String[] UncompressableFileExtensions = { ".dat", ".sdf", ".jpg" } ;

    public static char BetaVersionSuffix = 'b' ;

    public static TimeSpan EstimatedTimePerComponentForProgressBar = TimeSpan.FromSeconds(60) ;

	// Very basic filtering hacks for missing properties in the manifest. 
	public static string[] SuffixesToRemoveFromComponentDisplayName = { "_North", "_South", "_East", "_West" } ;


    /// <summary>
    /// Pairs a state or region name with its code. The constructor takes the name first and the
    /// code second, the reverse of the field order.
    /// </summary>
    public struct StateCode
    {
        public string Code;
        public string Name;

        public StateCode(string name, string code)
        {
            Code = code;
            Name = name;
        }
        /// <summary>
        /// The code comes first, so the Alabama entry displays as "AL - Alabama". ToString returns
        /// the same text.
        /// </summary>
        public string CombinedDisplayName { get { return Code + " - " + Name; } }
        public override string ToString(){ return CombinedDisplayName; }
    }
    
    /// <summary>
    /// Entries are ordered by name rather than by code, so walking the array in order yields names
    /// alphabetically.
    /// </summary>
    public static StateCode[] StateCodeToNameMapping = new StateCode[] 
    {
        new StateCode("Alabama", "AL"),
        new StateCode("Alaska","AK"),
        new StateCode("Arizona","AZ"),
        new StateCode("Arkansas","AR"),
        new StateCode("California","CA"),
        new StateCode("Colorado","CO"),
        new StateCode("Connecticut","CT"),
        new StateCode("Delaware","DE"),
        new StateCode("District of Columbia","DC"),
        new StateCode("Florida","FL"),
        new StateCode("Georgia","GA"),
        new StateCode("Hawaii","HI"),
        new StateCode("Idaho","ID"),
        new StateCode("Illinois","IL"),
        new StateCode("Indiana","IN"),
        new StateCode("Iowa","IA"),
        new StateCode("Kansas","KS"),
        new StateCode("Kentucky","KY"),
        new StateCode("Louisiana","LA"),
        new StateCode("Maine","ME"),
        new StateCode("Maryland","MD"),
        new StateCode("Massachusetts","MA"),
        new StateCode("Michigan","MI"),
        new StateCode("Minnesota","MN"),
        new StateCode("Mississippi","MS"),
        new StateCode("Missouri","MO"),
        new StateCode("Montana","MT"),
        new StateCode("Nebraska","NE"),
        new StateCode("Nevada","NV"),
        new StateCode("New Hampshire","NH"),
        new StateCode("New Jersey","NJ"),
        new StateCode("New Mexico","NM"),
        new StateCode("New York","NY"),
        new StateCode("North Carolina","NC"),
        new StateCode("North Dakota","ND"),
        new StateCode("Ohio","OH"),
        new StateCode("Oklahoma","OK"),
        new StateCode("Oregon","OR"),
        new StateCode("Pacific Territories","XX"),
        new StateCode("Pennsylvania","PA"),
        new StateCode("Puerto Rico","PR"),
        new StateCode("Rhode Island","RI"),
        new StateCode("South Carolina","SC"),
        new StateCode("South Dakota","SD"),
        new StateCode("Tennessee","TN"),
        new StateCode("Texas","TX"),
        new StateCode("Utah","UT"),
        new StateCode("Vermont","VT"),
        new StateCode("Virgin Islands","VI"),
        new StateCode("Virginia","VA"),
        new StateCode("Washington","WA"),
        new StateCode("West Virginia","WV"),
        new StateCode("Wisconsin","WI"),
        new StateCode("Wyoming","WY")
    };
}
