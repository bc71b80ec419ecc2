/*
 * Holds the program-wide static settings and derived paths, and sets them up in one startup pass.
 * Initialize finds the data root, fixes the app and data folder paths, reads the saved windowed
 * and compact-layout choices from small files under UserDir, and then sizes the logical screen.
 * Order matters: AppDir must be set before the data folders are built from it, and UserDir must
 * exist before the windowed and compact files are read. Most members are plain static fields, so
 * any later write changes them for every caller. Some flags and paths are worked out lazily on
 * first read and then kept.
 */
using System.IO;
using System.Text;
using System.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using lorriRo.Application;
using lorriRo.Elevations;

namespace lorriRo {
	public partial class Constants {
		public const bool IsWebDisabled = false;

		// Text pieces of the alert descriptions; TFR date ranges swap the en dash for a hyphen.
		public const string kEnDash = "\u2013";
		public const string kEnDashSpaces = " \u2013 ";
		public const string kHyphen = "-";
		/// <summary>
		/// Back image of the round gauges (altimeter).
		/// </summary>
		public const string CircleStencilName = "CircleStencil";
		public static bool AutoInitializeDataFiles = true;

		private static bool? hiRezHydroDataExists = null;
		/// <summary>
		/// Caches the file check after the first read and logs a warning only then. Setting the
		/// property with any value clears the cache, so the next get checks the file again.
		/// </summary>
		public static bool DoesHiRezHydroDataExist {
			set {
				hiRezHydroDataExists = null;
			}
			get {
				if (hiRezHydroDataExists == null) {
					hiRezHydroDataExists = File.Exists(StaticDataDir + StringTable.Lookup(102095));
					if (hiRezHydroDataExists.Value == false) {
						Log.Warn(StringTable.Lookup(100643));
					}
				}
				return hiRezHydroDataExists.Value;
			}
		}

		private static bool? elevationsDataExists = null;
		/// <summary>
		/// Cached like the hydro check, but with no setter, so the first answer is kept for the
		/// whole run.
		/// </summary>
		public static bool DoesElevationsDataExist {
			get {
				if (elevationsDataExists == null) {
					elevationsDataExists = ElevationMap.DoesDataFileExist(0, true);
					if (elevationsDataExists.Value == false) {
						Log.Error(StringTable.Lookup(100608));
						ForceStaticDataRefresh(StringTable.Lookup(100635));
					}
				}
				return elevationsDataExists.Value;
			}
		}
		public static void ForceStaticDataRefresh(string filepath) {

		}

		public static string DataUpdateCompleteFile;

		/// <summary>
		/// The &amp;&amp; runs the elevation check (and its one-time log) first, and reads
		/// DataUpdateCompleteFile only if that check passes. DataUpdateCompleteFile is null until
		/// initializeInternal sets it.
		/// </summary>
		public static bool IsDataUpdateComplete() {
			return DoesElevationsDataExist && Utilities.Paths.FileExists(DataUpdateCompleteFile);
		}

		public const bool IsDebugMode = false;
		public const bool IsWINDOWS = true;
		public static Size OriginalPhysicalScreenSize;
		public static readonly bool Is64Bit = IntPtr.Size == 8;
		public const bool SupportsAdsbNexradConus = true;
		public static bool IsShortScreen = false;
		public static bool IsVeryShortScreen = false;
		public const bool IsWindowsCE = false;
		public const bool IsLorriRo700 = false;
		public const bool IsLorriRo720 = false;
		public const bool IsLorriRo740 = false;
		public static bool IsCompactLayout = false;
		private static string compactModeFilePath;
		public static bool IsiPhone = false;
		public static bool IsiPhone6R = false;
		public static bool IsiPhone6P = false;
		public static int iOS_StatusBarHeight = 20;
		private static bool lastCompactModeSetting = false;
		/// <summary>
		/// Simply follows IsCompactLayout.
		/// </summary>
		public static bool ArePixelsBig { get { return IsCompactLayout; } }

		private static bool windowedModeEnabled;
		private static Size windowedModeSize;
		private static string sizeModeFilePath;
		/// <summary>
		/// The size file is read only on the first get, while sizeModeFilePath is still null. If
		/// the file exists, windowed mode is on. If its first line is anything other than the
		/// full-screen marker, it is parsed as width and height split on 'x' and clamped, so
		/// "5000x300" becomes 3000x480. If anything throws, the error is logged and
		/// windowedModeEnabled keeps its earlier value. The path is already set by then, so the
		/// read is not tried again.
		/// </summary>
		public static bool IsWindowedMode {
			get {
				if (sizeModeFilePath == null) {
					try {
						sizeModeFilePath = UserDir + StringTable.Lookup(100710);
						bool wasFound = Utilities.Paths.FileExists(sizeModeFilePath);
						if (wasFound) {
							var file = new StreamReader(sizeModeFilePath);
							var layout = file.ReadLine();
							if (layout != StringTable.Lookup(100727)) {
								var dimensions = layout.Split('x');
								int w = MathUtil.Clamp(int.Parse(dimensions[0]), 480, 3000), h = MathUtil.Clamp(int.Parse(dimensions[1]), 480, 2000);
								windowedModeSize = new Size(w, h);
							}
							file.Close();
						}
						// This is skipped when parsing throws, so a bad file leaves windowed mode
						// off.
						windowedModeEnabled = wasFound;
					}
					catch (Exception e) {
						Log.Error(StringTable.Lookup(100732), sizeModeFilePath, e.Message);
					}
				}
				return windowedModeEnabled;
			}
		}

		public static bool UseHighResHydroData = false;
		/// <summary>
		/// Uses the path set by the IsWindowedMode getter, so that getter must have run first. The
		/// old file is deleted first because writeTextFile never overwrites. Width 0 or less stores
		/// the full-screen marker. The choice only takes effect after the restart at the end.
		/// </summary>
		public static void SetIsWindowedMode(bool enabled, int width, int height) {
			Utilities.Paths.TryDeleteFile(sizeModeFilePath);
			if (enabled) {
				var content = width > 0 ? width + StringTable.Lookup(29601) + height : StringTable.Lookup(100727);
				writeTextFile(sizeModeFilePath, content);
			}
			windowedModeEnabled = enabled;
			Platform.Instance.RestartApplication();
		}

		/// <summary>
		/// The size stays at its default of 0 when no file exists or the file holds the full-screen
		/// marker, so both cases count as full screen.
		/// </summary>
		public static bool IsWindowedModeFullScreen { get {
				return windowedModeSize.Width <= 0;
			} }

		/// <summary>
		/// A file is written only when the choice differs from the size-based default recorded at
		/// startup. Picking the default again deletes the file instead. The font rating is reset
		/// and saved before the restart, so the new layout starts with the default font size.
		/// </summary>
		public static void SetCompactLayout(bool isCompact) {
			IsCompactLayout = isCompact;
			if (isCompact != lastCompactModeSetting) {
				writeTextFile(compactModeFilePath, isCompact ? StringTable.Lookup(100777) : StringTable.Lookup(100769));
			} else {
				Utilities.Paths.TryDeleteFile(compactModeFilePath);
			}
			AppState.AppSettings.FontSizeRating = FontSizeRating.NotSpecified;
			AppState.AppSettings.Save();
			Platform.Instance.RestartApplication();
		}

		/// <summary>
		/// Does nothing if the file already exists, which is why callers delete it first. A write
		/// error is logged and not thrown.
		/// </summary>
		private static void writeTextFile(string path, string content) {
			if (File.Exists(path)) {
				return;
			}
			StreamWriter writer = null;
			try {
				writer = new StreamWriter(path, false);
				writer.WriteLine(content);
			}
			catch (Exception e) {
				Log.Error(StringTable.Lookup(100786), e);
			}
			finally {
				if (writer != null) {
					writer.Close();
					writer.Dispose();
					writer = null;
				}
			}
		}

		public static bool IsSketchModeEnabled { get { return true; } }

		/// <summary>
		/// Runs once; later calls return with isCompact unchanged. The override file's name depends
		/// on the size-derived default, so each default has its own saved choice. A file whose
		/// first line lacks the known prefix flips the default instead of naming a mode explicitly.
		/// An empty file counts as lacking the prefix.
		/// </summary>
		public static void InitializeCompactLayout(ref bool isCompact) {
			if (compactModeFilePath != null) {
				return;
			}
			// The two file names let compact and full-size defaults each keep their own override.
			var appendfile = StringTable.Lookup(100834);
			if (isCompact == false) {
				appendfile = StringTable.Lookup(100858);
			}
			compactModeFilePath = UserDir + appendfile;
			lastCompactModeSetting = isCompact;
			if (Utilities.Paths.FileExists(compactModeFilePath)) {
				using (var file = new FileStream(compactModeFilePath, FileMode.Open)) {
					var text = new StreamReader(file).ReadLine();
					// Reads only the first line, so anything after it is ignored.
					if (text != null && text.StartsWith(StringTable.Lookup(3644))) {
						isCompact = text.StartsWith(StringTable.Lookup(100817));
					} else {
						isCompact = !isCompact;
					}
				}
			}
			IsCompactLayout = isCompact;
		}

		private static string appDir;
		public static string AppDir { get { return appDir; } set { appDir = value; } }
		/// <summary>
		/// Reads AppDir, so it must not be used before determineAppDir has run.
		/// </summary>
		public static string StreetsPath { get { return AppDir.Contains(StringTable.Lookup(100820)) ? StringTable.Lookup(100386) : AppDir + StringTable.Lookup(100361); } }
		private static string userDir;
		public static string UserDir { get { return userDir; } set { userDir = value; } }


		private static int softwareVersionNumber;
		/// <summary>
		/// Reference width for each layout: compact portrait 480, compact landscape 800, full
		/// portrait 768, full landscape 1024. ExtraWidth is how far the fitted Width goes past this
		/// value.
		/// </summary>
		public static int BaseWidth {
			get {
				if (IsCompactLayout) {
					return IsPortraitMode ? 480 : 800;
				} else {
					if (IsPortraitMode) {
						return 768;
					} else {
						return 1024;
					}
				}
			}
		}
		public static int ExtraWidth { get { return Width - BaseWidth; } }
		/// <summary>
		/// Reference height: compact portrait 660 on short screens and 750 otherwise, compact
		/// landscape 480, full portrait 1004, full landscape the 720 threshold.
		/// </summary>
		public static int BaseHeight {
			get {
				if (IsCompactLayout) {
					if (IsPortraitMode) {
						if (IsShortScreen) {
							return 660;
						} else {
							return 750;
						}
					} else {
						return 480;
					}
				} else {
					if (IsPortraitMode) {
						return 1004;
					} else {
						return Constants.CompactDimensionThreshold;
					}
				}
			}
		}
		public static int ExtraHeight { get { return Height - BaseHeight; } }
		public static bool IsLandscapeMode { get { return !IsPortraitMode; } }

		/// <summary>
		/// Works out secondary from primary and the aspect, clamps it, and then recomputes primary
		/// so the ratio holds. Example: compact portrait, primary 480, aspect 1.2 gives 576, which
		/// is clamped to 660, so primary becomes 550. If the recomputed primary falls under
		/// minPrimary, primary is raised to it and secondary is worked out again without the clamp.
		/// </summary>
		private static void fitDimension(ref int primary, out int secondary, double aspect, int minSecondary, int maxSecondary, int minPrimary) {
			secondary = (int)Math.Round(primary * aspect);
			secondary = MathUtil.Clamp(secondary, minSecondary, maxSecondary);
			primary = (int)Math.Round(secondary / aspect);
			if (primary < minPrimary) {
				primary = minPrimary;
				secondary = (int)Math.Round(primary * aspect);
			}
		}

		public const int SectionalExpirationMonths = 12;
		/// <summary>
		/// Picks a logical size that keeps the display's shape, then stores the real-to-logical
		/// scales. Example: a 1920x1080 display in the full layout gives height min(1080, 1048) =
		/// 1048 and width round(1048 × 1920/1080) = 1863, so ScreenScaleX is about 1.031.
		/// </summary>
		public static void SetScreenDimensions(int displayWidth, int displayHeight) {
			int height, width;
			var inverseAspect = (double)displayHeight / (double)displayWidth;
			// A square display counts as portrait.
			IsPortraitMode = inverseAspect >= 1;
			if (IsPortraitMode) {
				if (IsCompactLayout) {
					width = 480;
					fitDimension(ref width, out height, inverseAspect, 660, 9999, 480);
				} else {
					width = MathUtil.Clamp(displayWidth, 748, 1048);
					fitDimension(ref width, out height, inverseAspect, 800, 9999, 640);
				}
			} else {
				if (IsCompactLayout) {
					height = 480;
					fitDimension(ref height, out width, 1 / inverseAspect, 640, 9999, 480);
				} else {
					height = MathUtil.Clamp(displayHeight, Constants.CompactDimensionThreshold, 1048);
					fitDimension(ref height, out width, 1 / inverseAspect, 800, 9999, Constants.CompactDimensionThreshold);
				}
			}
			Width = width;
			Height = height;
			ActualScreenWidth = displayWidth;
			ActualScreenHeight = displayHeight;
			ScreenScaleY = ((double)ActualScreenHeight) / (double)Height;
			ScreenScaleX = ((double)ActualScreenWidth) / (double)Width;
			ScreenScaleY_Inv = 1 / ScreenScaleY;
			ScreenScaleX_Inv = 1 / ScreenScaleX;
			if (IsCompactLayout) {
				// IsShortScreen is only updated in the compact layout. Otherwise it keeps its
				// earlier value.
				IsShortScreen = (IsPortraitMode ? Height : Width) < 750;
			}
			IsNarrow = Width < 520;
			Log.Info(StringTable.Lookup(100456), ActualScreenWidth, ActualScreenHeight, Width, Height, IsCompactLayout, IsNarrow);
		}
		/// <summary>
		/// Removes the touch skew and then divides by the scale. With scale 1.031 and no skew, raw
		/// x 1000 maps to 970.
		/// </summary>
		public static void TranslateRawScreenXY(int rawX, int rawY, out int x, out int y) {
			x = (int)Math.Round((rawX - TouchXSkew) / ScreenScaleX);
			y = (int)Math.Round((rawY - TouchYSkew) / ScreenScaleY);
		}

		internal static string AsciiKeyText {
			get {
				var keyBytes = Encoding.ASCII.GetBytes("<KEY_PLACEHOLDER>");
				return Encoding.ASCII.GetString(keyBytes, 0, keyBytes.Length);
			}
		}

		public static readonly string[] SDCardOptions = new [] {
			StringTable.Lookup(111657),
			StringTable.Lookup(111669),
			StringTable.Lookup(111620),
			StringTable.Lookup(111638),
			StringTable.Lookup(111720),
			StringTable.Lookup(111734),
			StringTable.Lookup(111684),
			StringTable.Lookup(111698),
			StringTable.Lookup(111794),
			StringTable.Lookup(111767),
			StringTable.Lookup(111871),
			""
		};
		public static readonly string[] SDCardOptionsPC = new [] {
			StringTable.Lookup(111720),
			StringTable.Lookup(111734),
			StringTable.Lookup(111684),
			StringTable.Lookup(111698)
		};
		public static string RequiredSDCardDataFolder = StringTable.Lookup(11523);
		public static string SDCardRequiredFileOrSubdirectory = StringTable.Lookup(112084);
		public static bool HasSDCardContent = false;

		public static string[] UsbDirOptions = {
			StringTable.Lookup(112029),
			StringTable.Lookup(112104),
			StringTable.Lookup(112110)
		};
		private static string[] usbDirs = new string[0];

		public static string UsbDir;
		private static DateTime lastUsbDirsRefresh = DateTime.MinValue;

		/// <summary>
		/// Refresh the list of USB directories, if a certain amount of time has passed.
		/// </summary>
		public static void RefreshUsbDirsList() {
			lorriRo.Time.UpdateApplicationTime();
			// The 10-second limit applies only once some directory has been found. While the list
			// is empty, every call scans again.
			if (usbDirs.Length != 0) {
				var check = lorriRo.Time.Now - lastUsbDirsRefresh;
				if (!(check.TotalSeconds > 10)) {
					return;
				}
			}
			lastUsbDirsRefresh = lorriRo.Time.Now;
			var results = new List<string>();
			// With a single option its absolute path is used. Otherwise the first option that
			// exists is used. Removable drives are added after it.
			var found = UsbDirOptions.Length == 1 ? Utilities.Paths.GetAbsoluteFolderPath(UsbDirOptions[0]) : Utilities.Paths.GetFirstExistingDirectory(UsbDirOptions);
			if (string.IsNullOrEmpty(found) == false) {
				results.Add(found);
			}
			results.AddRange(Utilities.Paths.GetRemovableDrives());
			usbDirs = results.ToArray();
		}

		public static string[] UsbDirs {
			get {
				RefreshUsbDirsList();
				return usbDirs;
			}
		}

		public static bool IsAndroid7_0 = false;

		/// <summary>
		/// Adds one option per size index, skipping the indexes listed in the exclusions.
		/// </summary>
		private static void addScreenSizeOptions(List<ScreenSizeOption> options, bool isCompact, bool isPortrait, Size[] sizes, List<int> excludedIndexes) {
			// A null exclusion list means nothing is skipped. Only the count of sizes is used, not
			// their values.
			if (excludedIndexes == null) {
				excludedIndexes = new List<int>();
			}
			for (var x = 0; x < sizes.Length; x++) {
				if (excludedIndexes.Contains(x)) {
					continue;
				}
				var opt = new ScreenSizeOption(isCompact, isPortrait, x);
				options.Add(opt);
			}
		}

		/// <summary>
		/// Gets the data root through Utilities.GetArgIndex. If that leaves it null or empty,
		/// initializeInternal falls back to the current data mount.
		/// </summary>
		public static void Initialize() {
			string dataRoot;
			Utilities.GetArgIndex(StringTable.Lookup(100439), out dataRoot);
			Initialize(dataRoot);
		}

		public static bool WasInitialized;

		/// <summary>
		/// Returns at once after the first run, so the update-state check runs only once too.
		/// </summary>
		public static void Initialize(string rootDataFolder) {
			if (WasInitialized) {
				return;
			}
			initializeInternal(rootDataFolder);
			DataSynchronizer.VerifyUpdateState();
		}

		private static void initializeInternal(string rootDataFolder) {
			DiskMountManager.Initialize();
			if (string.IsNullOrEmpty(rootDataFolder) == false) {
				SDCard = rootDataFolder;
			} else {
				SDCard = DiskMountManager.CurrentDataMount.DataPath;
			}
			// Set this early, so a nested Initialize call made during the rest of setup returns
			// without redoing it.
			WasInitialized = true;

			Log.Info(StringTable.Lookup(100513), DeviceType.Windows);
			var device = DeviceType.Windows;
			// Both flags start true and are cleared for the default device type and the listed
			// models. Because the device is fixed as Windows here, they stay true unless Windows
			// is that default.
			IsNetworkCapable = true;
			if (device == default(DeviceType) || device == DeviceType.lorriRo700) {
				IsNetworkCapable = false;
			}
			HasBattery = true;
			if (device == default(DeviceType) || device == DeviceType.lorriRo700 || device == DeviceType.lorriRo720) {
				HasBattery = false;
			}

			// Must come before reconfigureDataDirs, which builds AssetsDir and ImageLoaderApp from
			// AppDir.
			determineAppDir();
			reconfigureDataDirs();

			OriginalPhysicalScreenSize = new Size((int)System.Windows.SystemParameters.PrimaryScreenWidth, (int)System.Windows.SystemParameters.PrimaryScreenHeight);
			Size fullSize;
			// A forced size skips the windowed-mode file and the chrome adjustments entirely.
			if (ForcedWindowSize.Width != 0) {
				MainWindow2.isCompactLayout = false;
				fullSize = new Size(ForcedWindowSize.Width, ForcedWindowSize.Height);
			} else {
				bool isNotFullScreen = true;
				// Not being in windowed mode selects the full primary screen area.
				MainWindow2.isCompactLayout = IsWindowedMode == false;

				if (MainWindow2.isCompactLayout) {
					fullSize = new Size((int)System.Windows.SystemParameters.FullPrimaryScreenWidth, (int)System.Windows.SystemParameters.FullPrimaryScreenHeight);
				} else {
					var d = new Size((int)System.Windows.SystemParameters.FullPrimaryScreenWidth, (int)System.Windows.SystemParameters.FullPrimaryScreenHeight);
					var caption = (int)System.Windows.SystemParameters.WindowCaptionHeight;
					var fixedFrameVerticalBorderWidth = (int)System.Windows.SystemParameters.FixedFrameVerticalBorderWidth;
					var frameHeight = (int)System.Windows.SystemParameters.FixedFrameHorizontalBorderHeight;
					// The window frame is taken out of the work area: the caption plus the border
					// height from the height, and two vertical borders from the width. Windows
					// with an OS major version of 6 or lower loses a further 5 by 10.
					var chromeHeight = caption + frameHeight;
					var borderWidth = 2 * fixedFrameVerticalBorderWidth;
					Log.Info(StringTable.Lookup(100537), System.Windows.SystemParameters.WindowCaptionHeight, System.Windows.SystemParameters.FixedFrameVerticalBorderWidth);
					d.Height -= chromeHeight;
					d.Width -= borderWidth;
					if (DeviceProfile.OsMajor <= 6) {
						d.Height -= 5;
						d.Width -= 10;
					}
					// The saved size is used only when it is smaller than the full screen in both
					// directions. Otherwise the window takes the frame-reduced screen size.
					if (windowedModeSize.Width <= 0 || windowedModeSize.Width >= System.Windows.SystemParameters.FullPrimaryScreenWidth || windowedModeSize.Height >= System.Windows.SystemParameters.FullPrimaryScreenHeight) {
						fullSize = d;
						var screenWidth = (int)System.Windows.SystemParameters.PrimaryScreenWidth;
						var firstRowWidthToTransparent = screenWidth - d.Width;
						if (firstRowWidthToTransparent > 5 + borderWidth) {
							Log.Info(StringTable.Lookup(100576), screenWidth, Width, firstRowWidthToTransparent);
							// SetScreenDimensions has not run yet at this point, so this uses the
							// scale left from any earlier call, which is 0.0 if there was none.
							MainWindow2.retryCount = (int)(firstRowWidthToTransparent * ScreenScaleX_Inv);
						}
					} else {
						isNotFullScreen = false;
						fullSize = windowedModeSize;
					}
				}
				if (isNotFullScreen) {
					// Adds back any height that the full-screen area leaves out beyond a fixed
					// allowance (48 when windowed, 42 otherwise). Example: 1080 - 1032 - 42 = 6
					// adds 6, while 1080 - 1040 - 42 = -2 adds nothing.
					var heightAboveFullScreen = (int)System.Windows.SystemParameters.PrimaryScreenHeight - (int)System.Windows.SystemParameters.FullPrimaryScreenHeight - (IsWindowedMode ? 48 : 42);
					if (heightAboveFullScreen > 0) {
						fullSize.Height += heightAboveFullScreen;
					}
				}
			}

			// For example, 1366x705 is compact because its height is under 720.
			var isCompact = fullSize.Width < CompactDimensionThreshold || fullSize.Height < CompactDimensionThreshold;

			// A saved choice may flip the default here, and SetScreenDimensions then sizes for the
			// resulting IsCompactLayout.
			InitializeCompactLayout(ref isCompact);

			SetScreenDimensions(fullSize.Width, fullSize.Height);

			DataUpdateCompleteFile = UserDir + StringTable.Lookup(101165);
			CacheStore.CacheDirectory = UserDir;

			// Reading the property caches the file check, so later reads do not touch the disk
			// again.
			UseHighResHydroData = DoesHiRezHydroDataExist;
			if (UseHighResHydroData == false) {
				ForceStaticDataRefresh(StringTable.Lookup(101128));
			}

			if (Is64Bit) {
				Log.Info(StringTable.Lookup(101134));
			}
		}

		public static DeviceType _DetermineDeviceType() {
			return DeviceType.Windows;
		}


		public static string AppBinDir;
		/// <summary>
		/// Also fixes AssetsDir and the version file path, which InitializeSoftwareVersion reads
		/// later.
		/// </summary>
		private static void determineAppDir() {
			var app = Assembly.GetExecutingAssembly();
			if (app != null) {
				AppDir = Utilities.Paths.GetDirectoryForAssembly(app);
				AppBinDir = AppDir;
			} else {
				AppDir = StringTable.Lookup(101228);
			}
			AssetsDir = AppDir + StringTable.Lookup(101231);
			versionFilePath = AppDir + StringTable.Lookup(101239);
		}

		/// <summary>
		/// Look through the given drive letters and see if a data directory exists on one. If yes, return it (creating the subfolder if needed)!
		/// Otherwise, null.
		/// </summary>
		private static string findDriveDataFolder(params char[] driveLetters) {
			for (var i = 0; i < driveLetters.Length; i++) {
				var letter = driveLetters[i];
				// Drives are tried in the order given, and the first drive where the probe folder
				// exists wins.
				if (Directory.Exists(letter + StringTable.Lookup(34939))) {
					var path = letter + StringTable.Lookup(101195);
					if (Directory.Exists(path) == false) {
						Directory.CreateDirectory(path);
					}
					return path;
				}
			}
			return null;
		}
		/// <summary>
		/// The drive scan and the PC option list are tried only when no root is set yet. The full
		/// option list comes last.
		/// </summary>
		public static void FindSDCard() {
			if (SDCard == null) {
				SDCard = findDriveDataFolder('C', 'D', 'E', 'F', 'G', 'H', 'I', 'J');
				if (SDCard == null) {
					SDCard = Utilities.Paths.GetFirstExistingDirectoryContaining(SDCardRequiredFileOrSubdirectory, SDCardOptionsPC);
				}
			}
			if (SDCard == null) {
				SDCard = Utilities.Paths.GetFirstExistingDirectoryContaining(SDCardRequiredFileOrSubdirectory, SDCardOptions);
			}
			HasSDCardContent = SDCard != null;
			// When nothing is found, the root falls back to the absolute form of the last
			// SDCardOptions entry, and HasSDCardContent stays false.
			if (HasSDCardContent == false) {
				SDCard = Utilities.Paths.GetAbsoluteFolderPath(SDCardOptions[SDCardOptions.Length - 1]);
			}
		}

		public static bool IsDroid { get { return false; } }

		public static bool IsMac { get { return false; } }

		/// <summary>
		/// Each directory has its own try, so one failure is logged and the rest are still created.
		/// </summary>
		private static void ensureDirectoriesExist(bool mayContainUserFiles, params string[] dirs) {
			for (var i = 0; i < dirs.Length; i++) {
				try {
					Utilities.Paths.EnsureDirectoryExists(dirs[i], mayContainUserFiles);
				}
				catch (Exception e) {
					Log.Error(StringTable.Lookup(101212), dirs[i], e);
				}
			}
		}

		public static bool IsIOS { get { return false; } }

		private static void copyDirectoryFiles(string sourceDir, string destDir, bool flag) {
			Utilities.Paths.EnsureDirectoryExists(destDir);
			var files = Directory.GetFiles(sourceDir);
			for (var i = 0; i < files.Length; i++) {
				var source = files[i];
				var filename = Path.GetFileName(source);
				var destfile = destDir + filename;
				// Only top-level files are copied. destDir is joined directly to the file name, so
				// it has to end with a separator. File.Copy without overwrite throws if the target
				// file already exists.
				File.Copy(source, destfile);
			}
		}

		/// <summary>
		/// The data folders come from BaseDataDir (the SD card root), while the asset folders come
		/// from AppDir. UserDir comes from the default mount.
		/// </summary>
		private static void reconfigureDataDirs() {
			// Skipped when initializeInternal has already set SDCard from a root argument or the
			// current mount.
			if (SDCard == null) {
				FindSDCard();
				Log.Info(StringTable.Lookup(101310), SDCard);
				if (string.IsNullOrEmpty(SDCard)) {
					if (IsMac || IsDroid) {
						SDCard = BaseUserFolder + StringTable.Lookup(101270);
						Utilities.Paths.EnsureDirectoryExists(SDCard);
					} else if (string.IsNullOrEmpty(SDCard)) {
						SDCard = StringTable.Lookup(101277);
					}
				}
			}
			BaseDataDir = SDCard;
			Log.Info(StringTable.Lookup(100885), BaseDataDir);
			NavDBDir = SDCard + StringTable.Lookup(11523);
			AssetsDir = AppDir + StringTable.Lookup(101231);
			ResourcesDir = AssetsDir + StringTable.Lookup(100978);
			ImagesDir = ResourcesDir + StringTable.Lookup(100906);
			SoundsDir = ResourcesDir + StringTable.Lookup(101364);
			FontsDir = ResourcesDir + StringTable.Lookup(100866);
			DataDir = BaseDataDir + StringTable.Lookup(11523);
			WxDataDir = BaseDataDir + StringTable.Lookup(11529);
			StaticDataDir = BaseDataDir + StringTable.Lookup(100873);
			SectionalsDir = BaseDataDir + StringTable.Lookup(47198);
			PlatesDir = BaseDataDir + StringTable.Lookup(100922);
			AptDiagramsDir = BaseDataDir + StringTable.Lookup(101324);
			AptImagesDir = BaseDataDir + StringTable.Lookup(101353);
			LowEnrouteDir = BaseDataDir + StringTable.Lookup(100914);
			HighEnrouteDir = BaseDataDir + StringTable.Lookup(100897);
			TacDir = BaseDataDir + StringTable.Lookup(101316);
			WacDir = BaseDataDir + StringTable.Lookup(101337);
			CustomDir = BaseDataDir + StringTable.Lookup(101372);
			CustomDir2 = DiskMountManager.Custom2Path;
			if (CustomDir2 != null) {
				Log.Info(StringTable.Lookup(100989), CustomDir2);
			}

			TempDir = BaseDataDir + StringTable.Lookup(100956);
			// The size and compact-layout files read later in initializeInternal live under this
			// folder.
			UserDir = DiskMountManager.DefaultMount.DataPath + StringTable.Lookup(101026);
			if (userDir == null) {
				UserDir = BaseDataDir + StringTable.Lookup(101026);
			}
			// If StatusText3 already has a value, it is kept and copied into StatusText2.
			// Otherwise both are derived from UserDir.
			if (MapOverlayManager.StatusText3 != null) {
				MapOverlayManager.StatusText2 = MapOverlayManager.StatusText3;
			} else {
				MapOverlayManager.StatusText2 = UserDir;
				MapOverlayManager.StatusText3 = UserDir + StringTable.Lookup(101032);
			}
			userSettingsDir = UserDir + StringTable.Lookup(101046);

			// The data folders are created with the flag off. Failures are logged one folder at a
			// time.
			ensureDirectoriesExist(false, BaseDataDir, DataDir, StaticDataDir, SectionalsDir, PlatesDir, AptDiagramsDir, LowEnrouteDir, HighEnrouteDir, TacDir, WacDir, TempDir, WxDataDir);
			// UserDir is ensured with the flag set, unlike the data folders. The display state
			// (PersistentState2) is kept in its Sceneries folder.
			ensureDirectoriesExist(true, UserDir, UserDir + @"/Sceneries");
			UsbDir = StringTable.Lookup(101015);
			FlashDir = StringTable.Lookup(100994);
			Utilities.Paths.EnsureDirectoryExists(UserDir);
			ImageLoaderApp = AppDir + StringTable.Lookup(101090);
		}

		/// <summary>
		/// Runs only while the marker file is missing from WxDataDir and the asset source folder
		/// exists. Files already in the target are left alone. Any error is logged, not thrown.
		/// </summary>
		private static void copyInitialWxDataFiles() {
			try {
				if (Utilities.Paths.FileExists(WxDataDir + StringTable.Lookup(101104))) {
					return;
				}
				var sourceDir = AssetsDir + StringTable.Lookup(101115);
				if (Directory.Exists(sourceDir) == false) {
					return;
				}
				var files = Directory.GetFiles(sourceDir, StringTable.Lookup(101062));
				for (var i = 0; i < files.Length; i++) {
					var source = files[i];
					var filename = Utilities.Paths.GetFileNameFromPath(source).Replace(StringTable.Lookup(101069), StringTable.Lookup(11542));
					var destfile = WxDataDir + filename;
					if (Utilities.Paths.FileExists(destfile) == false) {
						File.Copy(source, destfile);
					}
				}
			}
			catch (Exception e) {
				Log.Error(StringTable.Lookup(101075), e);
			}
		}

		/// <summary>
		/// A width of 0 means no forced size, and initializeInternal then measures the screen.
		/// </summary>
		public static Size ForcedWindowSize = new Size(0, 0);

		/// <summary>
		/// These hold the real display size and the real-to-logical scales, with their inverses,
		/// set by SetScreenDimensions.
		/// </summary>
		public static int ActualScreenHeight, ActualScreenWidth;
		public static double ScreenScaleY, ScreenScaleY_Inv;
		public static double ScreenScaleX, ScreenScaleX_Inv;

		public static int ClickMargin = 2;
		public static int TouchYSkew = 0;
		public static int TouchXSkew = 0;

		public static int Width;

		public static int Height;

		public static double AspectRatio;
		public static bool IsSmallScreen;
		public static bool IsPortraitMode = true;
		public static bool IsNarrow;

		/// <summary>
		/// Used three ways: for compact detection, as the landscape full-layout base height, and as
		/// the minimum height in that layout.
		/// </summary>
		public static readonly int CompactDimensionThreshold = 720;

		public static string ExceptionLogFile = StringTable.Lookup(112014);

		internal static string FolderNamePrimary = StringTable.Lookup(112126);
		internal static string FolderNameSecondary = StringTable.Lookup(112075);

		public static readonly object GraphicsRenderingLock = new object();

		/// <summary>
		/// The user's Personal folder from the environment.
		/// </summary>
		public static string BaseUserFolder {
			get {
				return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}
		}

		public static string SDCard;

		public static string DataDir, WxDataDir, NavDBDir, StaticDataDir, ResourcesDir, ImagesDir, SoundsDir, FontsDir, SectionalsDir;
		public static string BaseDataDir;

		public static string AssetsDir;
		internal static string versionFilePath;
		public static string FlashDir;
		public static string PlatesDir, AptDiagramsDir, AptImagesDir, LowEnrouteDir, HighEnrouteDir, TacDir, WacDir;

		public static bool HasBattery;
		public static bool IsNetworkCapable;
		public static string CustomDir, CustomDir2;
		public static string ImageLoaderApp;
		public static string LocalDeviceDescription;
		public const DeviceType LocalDeviceType = DeviceType.Windows;
		public const bool IsWindows = true;
		public static string TempDir;
		internal static string userSettingsDir;

		/// <summary>
		/// Clears only the string, so the next InitializeSoftwareVersion call reads the file again.
		/// The old number stays unless the new string parses.
		/// </summary>
		public static void ResetSoftwareVersion() {
			SoftwareVersion = null;
		}
		public static int SoftwareVersionNumber { get { return softwareVersionNumber; } private set { softwareVersionNumber = value; } }
		/// <summary>
		/// Reads the version string and derives a numeric version from it.
		/// </summary>
		public static string InitializeSoftwareVersion() {
			// Runs when nothing has been read yet or the file was missing, since the missing-file
			// result is the same marker checked here.
			if (string.IsNullOrEmpty(SoftwareVersion) || SoftwareVersion == StringTable.Lookup(61583)) {
				try {
					SoftwareVersion = GetSoftwareVersion();
					var parts = SoftwareVersion.Split('.');
					if (parts.Length == 3) {
						int major = int.Parse(parts[0]);
						int minor = int.Parse(parts[1]);
						// The patch part is lowercased, two substrings are removed, and one
						// trailing letter is dropped. Example: "8.3.12b" gives 8*1000000 + 3*1000
						// + 12 = 8003012. This ordering holds only while minor and patch stay
						// under 1000.
						var patchStr = parts[2].ToLower().Replace(StringTable.Lookup(28828), "").Replace(StringTable.Lookup(111934), "");
						// An empty patch string throws here, and the error is caught below.
						var isBeta = char.IsLetter(patchStr[patchStr.Length - 1]);
						if (isBeta) {
							patchStr = patchStr.Substring(0, patchStr.Length - 1);
						}
						int patch = int.Parse(patchStr);

						SoftwareVersionNumber = major * 1000*1000 + minor * 1000 + patch;
					}
				}
				catch (Exception e) {
					Log.Error(StringTable.Lookup(111872), SoftwareVersion, e);
				}
				// A version that could not be parsed gets 8001001, which is 8.1.1 under the same
				// formula.
				if (SoftwareVersionNumber == 0) {
					SoftwareVersionNumber = 8001001;
				}
			}
			return SoftwareVersion;
		}

		/// <summary>
		/// Clears the release date first. A missing file returns the marker that
		/// InitializeSoftwareVersion retries on, while a read error returns a different marker.
		/// </summary>
		private static string GetSoftwareVersion() {
			SoftwareReleaseDate = "";
			var versionFile = versionFilePath;
			TextReader reader = null;
			try {
				if (File.Exists(versionFile) == false) {
					return StringTable.Lookup(61583);
				}
				reader = File.OpenText(versionFile);
				// First line is the version, second line releaseDate
				return ReadSoftwareVersionNumber(versionFile, reader, out SoftwareReleaseDate);
			}
			catch (Exception e) {
				Log.Error(StringTable.Lookup(111991), versionFile, e);
				return StringTable.Lookup(111965);
			}
			finally {
				if (reader != null) {
					reader.Close();
				}
			}
		}

		/// <summary>
		/// Skips blank lines to find the version, then the next non-blank line as the release date.
		/// Reaching the end of the file makes ReadLine return null, and Trim then throws. Example:
		/// a file with only a version line hits the end in the second loop, so the version is
		/// replaced by the error marker and releaseDate is left null.
		/// </summary>
		public static string ReadSoftwareVersionNumber(string filepath, TextReader reader, out string releaseDate) {
			releaseDate = "";
			string version = null;
			try {
				while (true) { 
					version = reader.ReadLine();
					if (string.IsNullOrEmpty(version.Trim()) == false) break;
				}
				while (true) {
					releaseDate = reader.ReadLine();
					if (string.IsNullOrEmpty(releaseDate.Trim()) == false) break;
				}
				reader.Close();
			}
			catch (Exception e) {
				Log.Error(StringTable.Lookup(112033), filepath, e);
				version = StringTable.Lookup(111965);
			}
			return version;
		}
	    public static string SoftwareVersion = "";
	    public static string SoftwareReleaseDate;

	    public Constants()
	    {
	    }

	    static Constants()
	    {
        }

		/// <summary>
		/// Records one layout and orientation choice plus the index of its size in the list it came
		/// from, as built by addScreenSizeOptions.
		/// </summary>
		private struct ScreenSizeOption {
			public bool UsesCompactLayout;
			public bool UsesPortraitMode;
			public int SizeIndex;

			public ScreenSizeOption(bool usesCompactLayout, bool usesPortraitMode, int sizeIndex) {
				UsesCompactLayout = usesCompactLayout;
				UsesPortraitMode = usesPortraitMode;
				SizeIndex = sizeIndex;
			}
		}
    }
}
