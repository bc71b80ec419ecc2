/*
 * Works out once per process, in the static constructor, which device model the code runs on,
 * where the application binary lives and which storage root holds the data. It then builds the
 * data folder paths from those results and stores them in public static fields. The constructor's
 * call order matters: the device type steers the storage search, and both roots must be known
 * before the paths are built. USB storage is looked up lazily through UsbDirs and rescanned at
 * most every ten seconds once something has been found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using lorriRo.Utils;

public class Constants
{
    public const int SectionalExpirationMonths = 12;

    public static string SDCard;
    public static string DataDir;
    public static string CustomDir;
    public static string StaticDataDir;
    public static string ImagesDir;
    public static string TfrWeatherDir;
    public static string SectionalsDir;
    /// <summary>
    /// Starts empty so the first read of UsbDirs always scans; it holds at most one entry, the
    /// first existing directory from UsbDirOptions.
    /// </summary>
    private static string[] _UsbDirs = new string[0];
    public static string UsbDir;
    private static string _AppDir;
    public static string AppBinDir;
    public static string FlashDir;
    public static string PlatesDir;
    public static string AptDiagramsDir;
    public static string AptImagesDir;
    public static string LowEnrouteDir;
    public static string TacDir;
    public static string WacDir;
    public static string ImageLoaderApp; //full path to the image loader application

    public static string UserDir;
    public static string TempDir;
    public static int Width = 800;
    public static int Height = 480;
    public static bool UseHighResHydroData = false; //set this to true if we have high res Hydro data available
    public static string ExceptionLogFile = "exceptions.log";
    public static string LegacyLicenseSourceFileName = "license0.lic";
    public static string LicenseSourceFilename = "lorriro.lic";

    public enum DeviceTypeENUM { Windows, lorriRo700, lorriRo720, lorriRo520, lorriRo740 };
    /// <summary>
    /// Candidate storage roots, tried in order by FindSDCard; the final entry is the fallback when
    /// none of them contains SDCardRequiredFileOrSubdirectory.
    /// </summary>
    public static readonly string[] SDCardOptions = new string[] {
        @"\sdmmcdisk\",                            //Navia Network
        @"\storage card\",                         //Navia Network
        @"\sdmmc\",                                //Navi 700
        @"d:\sdmmcdisk\",                          //Navi Windows - mobile card B
        @"c:\sdmmcdisk\",                          //Navi Windows
        @"c:\source\esectional\sdmmcdisk\",        //Navi Windows
        @"..\..\..\..\..\esectional\sdmmcdisk\",   //Navi Windows
        @"..\..\..\..\..\..\esectional\sdmmcdisk\", //Navi Windows
        ""
    };
    public static string RequiredSDCardDataFolder = @"data\";
    public static string SDCardRequiredFileOrSubdirectory = @"navi\navi.exe";
    public static bool HasSDCardContent = false;

    public static string[] UsbDirOptions = new string[] { @"\usb disk\", @"\usb\", @"\sdmmcdisk\usb\" };
    public static DeviceTypeENUM DeviceType;

    //we need to refresh this list every once in a while.
    private static DateTime _lastUsbDirRefresh = DateTime.MinValue;
    public static readonly object GraphicsRenderingLock = new object();

    /// <summary>
    /// Static field initializers such as SDCardOptions run before this body. DetermineDeviceType
    /// must come first because FindSDCard searches removable drives only for the Windows type, and
    /// both AppDir and SDCard must be set before InitializeDataDirectoryPaths uses them.
    /// </summary>
    static Constants()
    {
        DetermineDeviceType();
        InitializeAppDirectory();
        FindSDCard();
        InitializeDataDirectoryPaths();
        // Needs StaticDataDir, so it can only be computed after the paths exist; lorriRo700 is
        // excluded even when the file is present.
        UseHighResHydroData = File.Exists(StaticDataDir + "/Hydro/Hydro_L0.str") && DeviceType != DeviceTypeENUM.lorriRo700;
    }

    public static string[] UsbDirs
    {
        get
        {
            RefreshUsbDirsList();
            return _UsbDirs;
        }
    }


    public static string AppDir
    {
        get { return _AppDir; }
        set { _AppDir = value; }
    }

    public static string DBPassword
    {
        get
        {
            byte[] bytes = ASCIIEncoding.ASCII.GetBytes("DB_PASSWORD_");
            return ASCIIEncoding.ASCII.GetString(bytes, 0, Constants.SectionalExpirationMonths);
        }
    }

    public static bool IsPC
    {
        get { return DeviceType == DeviceTypeENUM.Windows; }
    }
    public static bool HasBattery
    {
        get { return DeviceType == DeviceTypeENUM.lorriRo520 || DeviceType == DeviceTypeENUM.Windows; }
    }
    public static bool IsNetworkCapable
    {
        get { return DeviceType == DeviceTypeENUM.lorriRo720 || DeviceType == DeviceTypeENUM.lorriRo740 || DeviceType == DeviceTypeENUM.Windows; }
    }

    /// <summary>
    /// The application clock is updated first so the age check below compares against a current
    /// Time.Now.
    /// </summary>
    public static void RefreshUsbDirsList() {
        lorriRo.Time.UpdateApplicationTime();

        // Rescans when the last scan found nothing or is over ten seconds old; e.g. a folder found
        // at t=0 s is reused until t=10 s, while an empty result triggers a rescan on every read.
        if (Constants._UsbDirs.Length == 0 || lorriRo.Time.Now.Subtract(_lastUsbDirRefresh).TotalSeconds > 10)
        {
            Constants._lastUsbDirRefresh = lorriRo.Time.Now;
            List<string> usbDirs = new List<string>();
            string existingUsbDir = PathUtility.GetFirstExistingDirectory(Constants.UsbDirOptions);
            if (!String.IsNullOrEmpty(existingUsbDir))
            {
                usbDirs.Add(existingUsbDir);
            }
            Constants._UsbDirs = usbDirs.ToArray();
        }
    }

    private static void InitializeAppDirectory() {
        Assembly assembly = Assembly.GetExecutingAssembly();
        AppDir = PathUtility.GetDirectoryForAssembly(assembly);
        AppDir = AppDir.ToLower();
        AppBinDir = AppDir;
    }

    /// <summary>
    /// Windows-type devices try removable drives first, then the fixed candidate list is tried. If
    /// no root contains the required file, HasSDCardContent becomes false and SDCard takes the
    /// absolute form of the last candidate, so the derived paths still have a root.
    /// </summary>
    public static void FindSDCard() {
        if (Constants.DeviceType == DeviceTypeENUM.Windows) {
            SDCard = PathUtility.GetFirstExistingDirectoryContaining(Constants.SDCardRequiredFileOrSubdirectory, PathUtility.GetRemovableDrives());
        }
        if (SDCard == null) {
            SDCard = PathUtility.GetFirstExistingDirectoryContaining(Constants.SDCardRequiredFileOrSubdirectory, Constants.SDCardOptions);
        }
        Constants.HasSDCardContent = SDCard != null;
        if (!Constants.HasSDCardContent) {
            string existingCardPath = Constants.SDCardOptions[Constants.SDCardOptions.Length - 1];
            string absolutePath = PathUtility.GetAbsoluteFolderPath(existingCardPath);
            Constants.SDCard = absolutePath;
        }
    }

    /// <summary>
    /// OS major version 5 means lorriRo700; otherwise the model name is read from the Version key's
    /// Model value, or from the PRODUCT key's MODELID when that is empty.
    /// </summary>
    static void DetermineDeviceType() {
        int osMajorVersion = Environment.OSVersion.Version.Major;

        if (osMajorVersion == 5) //CE
        {
            DeviceType = DeviceTypeENUM.lorriRo700;
            return;
        }
        
        string modelName = "";
        // Any registry failure, including a value that is not a string failing the cast, leaves
        // modelName empty and so leads to lorriRo720.
        try {
            RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"\SOFTWARE\CNS_LINK\Version");
            if (regKey != null) {
                modelName = (string)regKey.GetValue("Model", "");
            }

            if (string.IsNullOrEmpty(modelName)) {
                regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"\SOFTWARE\CNS_LINK\PRODUCT");
                if (regKey != null) {
                    modelName = (string)regKey.GetValue("MODELID", "");
                }

            }
        } catch {
        }




            // One exact model name selects lorriRo520, any name starting with i7 selects
            // lorriRo740, and every other name, empty included, selects lorriRo720.
            if (modelName == "MyDean-4301") {
                DeviceType = DeviceTypeENUM.lorriRo520;
                return;
            }


            if (modelName.StartsWith("i7")) {
                DeviceType = DeviceTypeENUM.lorriRo740;
            return;

            } else {
                DeviceType = DeviceTypeENUM.lorriRo720;
            return;
            }
        
    }

    /// <summary>
    /// Paths are built by plain concatenation, so SDCard and AppDir must end in a backslash; an
    /// empty SDCard is first replaced by a fixed default root.
    /// </summary>
    private static void InitializeDataDirectoryPaths() {
        if (string.IsNullOrEmpty(SDCard)) {
            SDCard = @"\SDMMCDisk\";
        }
            DataDir = SDCard + @"data\";
            CustomDir = SDCard + @"Custom\";
            StaticDataDir = SDCard + @"StaticData\";
            TfrWeatherDir = DataDir;
            ImagesDir = AppDir + @"Resources\";
            SectionalsDir = SDCard + @"sectionals\";
            PlatesDir = SDCard + @"charts\";
            AptDiagramsDir = SDCard + @"aptdiagrams\";
            AptImagesDir = SDCard + @"aptimages\";
            LowEnrouteDir = SDCard + @"lowenroute\";
            TacDir = SDCard + @"tac\";
            WacDir = SDCard + @"wac\";
            UserDir = SDCard + @"user\";
            TempDir = SDCard + @"temp\";

            UsbDir = @"\USB Disk\";
            FlashDir = @"\ResidentFlash\APPs\";

            // Only the user and flash folders are created here; the other folders are expected to
            // exist already on the storage.
            PathUtility.EnsureDirectoryExists(UserDir);
            PathUtility.EnsureDirectoryExists(FlashDir);

            Constants.ImageLoaderApp = Constants.AppDir + "LoadImage.exe";
    }

}
