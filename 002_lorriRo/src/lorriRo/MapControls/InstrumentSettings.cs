/*
 * Reads, writes and rescales widget layouts, each a list of instrument groups stored as XML in a
 * file whose name GetSavedFilename builds from the panel, EFIS, layout and orientation flags. Load
 * reads the user's file through LoadSettingsFromFile and, when that yields no usable groups, falls
 * back to a clone of GetDefault, which reads the matching file under the assets Widgets folder and
 * caches it in a static slot for its mode. When a file's stored screen size differs from the
 * current one, LoadSettingsFromFile shifts every widget with one of three layout strategies and
 * saves the result back. The static menu handlers let the user pick the active group, add default
 * groups that are missing, reset everything, or copy widgets from another saved layout into the
 * active group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Xml.Serialization;

namespace lorriRo.MapControls
{
    [XmlRoot("InstrumentSettings")]
    public class InstrumentSettings
    {
        /// <summary>
        /// Save fills this from the mode-derived name; it is not part of the stored XML.
        /// </summary>
        [XmlIgnore]
        private string filename;

        [XmlIgnore]
        public string Filename
        {
            get { return filename; }
            private set { filename = value; }
        }

        /// <summary>
        /// The groups reach the XML through the public InstrumentGroups property, not through this
        /// field.
        /// </summary>
        [XmlIgnore]
        private List<InstrumentGroup> instrumentGroups = new List<InstrumentGroup>();
        /// <summary>
        /// Holds the screen the positions were laid out for, as "WIDTHxHEIGHT", for example
        /// "1024x748". LoadSettingsFromFile compares it with the current screen to decide whether
        /// to shift widgets.
        /// </summary>
        private string configuredScreenSize;
        public static DisplayOrientationMode StartupOrientation = DisplayOrientationMode.Landscape;
        public static bool DoCEv7SettingsExist = false;
        /// <summary>
        /// Set on layouts read from the assets folder. Save returns at once when it is true, so a
        /// cached default is not written to the user folder. Clone leaves it false on the copy, so
        /// the copy can be saved.
        /// </summary>
        [XmlIgnore]
        public bool IsDefault = false;
        /// <summary>
        /// Records the most recent GetDefault result and the panel flag it was built for.
        /// </summary>
        private static InstrumentSettings lastDefault;
        private static bool lastDefaultWasPanelMode;
        /// <summary>
        /// One cache slot per mode combination, keyed only on panel mode, EFIS active and EFIS full
        /// screen. LoadSettingsFromFile fills a slot through its ref parameter, and once a slot is
        /// filled it returns that object without reading the file again.
        /// </summary>
        private static InstrumentSettings defaultMap;
        private static InstrumentSettings defaultPanel;
        private static InstrumentSettings defaultEfis;
        private static InstrumentSettings defaultEfisFullScreen;
        private static InstrumentSettings defaultEfisPanel;
        private static InstrumentSettings defaultEfisFullScreenPanel;
        public string ConfiguredScreenSize { get => configuredScreenSize; set => configuredScreenSize = value; }
        /// <summary>
        /// Built on first use by the Serializer property and then reused for every read and write.
        /// </summary>
        private static XmlSerializer serializer;

        /// <summary>
        /// Reads the live panel and EFIS flags and returns the user-folder path, passing the bare
        /// file name out for Save to record.
        /// </summary>
        private static string GetSavedFilePath(out string filename)
        {
            filename = GetSavedFilename(AviationMap.Instance.IsInstrumentPanelMode, EFIS.Instance.IsActive);
            return Constants.UserDir + filename;
        }

        /// <summary>
        /// The name is built from four parts in a fixed order. For example, panel mode with
        /// full-screen EFIS and a compact layout on a short portrait screen gives
        /// "InstrSettings_.Panel.EFIS_FS_SplitS_P.ips", while landscape map mode with no EFIS and
        /// no compact layout gives "InstrSettings_.ips". isEfisActive only decides whether an EFIS
        /// part is added; the choice between ".EFIS" and ".EFIS_FS" always comes from
        /// EFIS.Instance.IsFullScreen.
        /// </summary>
        public static string GetSavedFilename(bool isPanelMode, bool isEfisActive)
        {
            var firstPart = "";
            string efisPart = "";
            string pos;
            // Landscape adds nothing; any other orientation adds "_P".
            if (Constants.IsLandscapeMode) { pos = ""; } else { pos = "_P"; }

            string assetVersion = "";
            if (isPanelMode)
            {
                assetVersion = ".Panel";
            }

            if (isEfisActive)
            {
                efisPart = EFIS.Instance.IsFullScreen ? ".EFIS_FS" : ".EFIS";
            }

            // "_SplitS" replaces "_Split" only when the layout is compact, the screen is in
            // portrait and it is a short screen.
            if (Constants.IsCompactLayout)
            {
                firstPart = "_Split";
                if (Constants.IsPortraitMode)
                {
                    if (Constants.IsShortScreen)
                    {
                        firstPart = "_SplitS";
                    }
                }            
            }
            return "InstrSettings_" + assetVersion + efisPart + firstPart + pos + ".ips";
        }
        public override string ToString() { return "InstrumentSettings: " + Filename + ", " + InstrumentGroups.Count + ", " + ConfiguredScreenSize + " "; }

        public List<InstrumentGroup> InstrumentGroups { get => instrumentGroups; set => instrumentGroups = value; }
        /// <summary>
        /// Uses the same name scheme as the user file, but the path is under AssetsDir\Widgets.
        /// Exactly one of the six cache slots is passed by ref, chosen from EFIS active, EFIS full
        /// screen and panel mode.
        /// </summary>
        public static InstrumentSettings GetDefault()
        {
            var isInstrPanel = AviationMap.Instance.IsInstrumentPanelMode;
            var filename = Constants.AssetsDir + "Widgets\\" + GetSavedFilename(isInstrPanel, EFIS.Instance.IsActive);

            InstrumentSettings settings;
            // Each panel, map and EFIS mode combination keeps its own cached default, so switching modes
            // never hands back a layout meant for another mode.
            if (EFIS.Instance.IsActive)
                settings = EFIS.Instance.IsFullScreen ? (isInstrPanel ? LoadSettingsFromFile(filename, isInstrPanel, EFIS.Instance.IsActive, ref defaultEfisFullScreenPanel, true) : LoadSettingsFromFile(filename, isInstrPanel, EFIS.Instance.IsActive, ref defaultEfisFullScreen, true)) : (isInstrPanel ? LoadSettingsFromFile(filename, isInstrPanel, EFIS.Instance.IsActive, ref defaultEfisPanel, true) : LoadSettingsFromFile(filename, isInstrPanel, EFIS.Instance.IsActive, ref defaultEfis, true));
            else
                settings = isInstrPanel ? LoadSettingsFromFile(filename, isInstrPanel, EFIS.Instance.IsActive, ref defaultPanel, true) : LoadSettingsFromFile(filename, isInstrPanel, EFIS.Instance.IsActive, ref defaultMap, true);

            if (settings == null)
            {
                Log.ErrorLimited("Couldn't find {0}. Default file missing. Default settings were missing: {1}", isInstrPanel, filename);
                // This fallback, a single empty group, is not placed in the cache slot. A later
                // call therefore tries the asset file again.
                settings = new InstrumentSettings();
                settings.InstrumentGroups.Add(new InstrumentGroup());
            }
            lastDefault = settings;
            // Marking the result as a default makes Save a no-op on it, so callers clone it before
            // saving.
            settings.IsDefault = true;
            lastDefaultWasPanelMode = isInstrPanel;
            return settings;
        }
        /// <summary>
        /// The local defaults variable starts null, so the user file is read from disk on every
        /// call rather than taken from a cache.
        /// </summary>
        public static InstrumentSettings Load()
        {
            var filepath = GetSavedFilePath(out string filename);
            var isInstrPanel = AviationMap.Instance.IsInstrumentPanelMode;

            var defaults = default(InstrumentSettings);

            var settings = LoadSettingsFromFile(filepath, isInstrPanel, EFIS.Instance.IsActive, ref defaults, false);
            // The layout counts as unusable when it is missing, has no groups, or has a single
            // group whose InstrumentInfos is null.
            if (settings == null || settings.InstrumentGroups == null || settings.InstrumentGroups.Count == 0 || (settings.InstrumentGroups.Count == 1 && settings.InstrumentGroups[0].InstrumentInfos == null))
            {
                if (settings != null)
                    Log.Warn("Loaded Settings is Null; applying Default Settings {0}", filepath);
                else
                    Log.Warn("settings.InstrumentGroups is Null/Empty; applying Defaults {0}", filepath);

                // Cloning drops IsDefault, so Save writes the default layout into the user folder
                // for the next start.
                settings = GetDefault().Clone();
                settings.Save();
            }
            return settings;
        }

        /// <summary>
        /// Gives the design resolution assumed when a layout carries no readable size. Compact
        /// layouts use 800x480 in landscape and 480x750 in portrait, or 480x660 on a short screen.
        /// Full layouts use 1024x748 in landscape and 768x1004 in portrait.
        /// </summary>
        private System.Drawing.Size GetDefaultScreenSize()
        {
            System.Drawing.Size defaultRes;
            bool isPortraitOrLandscape = Constants.IsLandscapeMode;

            if (Constants.IsCompactLayout)
            {
                int height = isPortraitOrLandscape ? 480 : (Constants.IsShortScreen ? 660 : 750);
                int width = isPortraitOrLandscape ? 800 : 480;
                defaultRes = new Size(width, height);
            }
            else
            {
                int height = isPortraitOrLandscape ? 748 : 1004;
                int width = isPortraitOrLandscape ? 1024 : 768;
                defaultRes = new Size(width, height);
            }

            return defaultRes;
        }

        /// <summary>
        /// The new size is recorded before any shifting, so even when an adjustment throws and is
        /// only logged, the layout is treated as matching the current screen from then on, possibly
        /// with only some widgets moved.
        /// </summary>
        private void AdjustToScreen(string name, System.Drawing.Size def, bool instrumentPanel, bool isEfisActive)
        {
            ConfiguredScreenSize = name;
            try
            {
                // Non-full-screen EFIS in landscape takes precedence over the compact and full
                // strategies.
                if (isEfisActive && EFIS.Instance.IsFullScreen == false && Constants.IsLandscapeMode)
                {
                    AdjustEfisLandscapeLayout(name, def);
                }
                else if (Constants.IsCompactLayout)
                {
                    AdjustCompactLayout(name, def, instrumentPanel);
                }
                else
                {
                    AdjustFullLayout(name, def, instrumentPanel);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not adjust {0} ex {1}", this, ex);
            }
        }

        /// <summary>
        /// For example, landscape map mode with a design size of 800x480 on a 1024x600 screen gives
        /// myHSize 224, myVSize 120, centerX 512, centerY 348 and centeredX 112. A widget at X 600
        /// moves to 824 and one at Y 400 moves to 520. The value 9999 acts as a threshold that no
        /// position exceeds, which switches the matching test off.
        /// </summary>
        private void AdjustCompactLayout(string name, System.Drawing.Size def, bool instrumentPanel)
        {
            // Do some basic math/adjustments to the settings x, y, centers, insets etc.
            var isPortraitOrLandscape = Constants.IsLandscapeMode;

            var myHeight = def.Height;
            var myVSize = Constants.Height - myHeight;
            var myWidth = def.Width;
            var myHSize = Constants.Width - myWidth;
            // Right-edge shifting only happens in landscape map mode; in every other case the 9999
            // threshold disables it.
            var centerX = (instrumentPanel == false && isPortraitOrLandscape == true) ? Constants.Width / 2 : 9999;
            // Here the bottom threshold is measured from the current screen height, whereas
            // AdjustFullLayout measures it from the design height.
            var centerY = instrumentPanel ? 9999 : Constants.Height - 252;
            var centeredX = (Constants.Width - myWidth) / 2;
            // In portrait or panel mode, when the screen is wider than the design, every widget
            // moves right by half the extra width instead of being pinned to one side.
            var centerAll = (isPortraitOrLandscape == false || instrumentPanel == true) && (centeredX > 0);
            int yOff = 0;

            if (isPortraitOrLandscape == false && instrumentPanel == true)
                yOff = MathUtil.Clamp((Constants.Height - myHeight) / 2, 0, 60);


            foreach (var ig in instrumentGroups)
            {
                if (ig.InstrumentInfos == null) continue;
                foreach (var ii in ig.InstrumentInfos)
                {
                    if (((centerAll == false)) && (ii.X > centerX))
                        ii.X += myHSize;
                    bool center = centerAll;
                    if ((center == false) && (centeredX > 0))
                    {
                        switch (ii.Type)
                        {
                            case InstrumentType.CourseTape:
                            case InstrumentType.VerticalProfile:
                                // The test runs on X after any right-edge shift. For example, on a
                                // 1024-wide screen a course tape at 200 lies within 160 to 794, so
                                // it gains the 112-pixel centering offset and ends at 312.
                                center = ii.X >= 160 && ii.X < Constants.Width - 230;
                                break;
                        }
                    }
                    if (center == true) ii.X += centeredX;
                    if (ii.Y > centerY) ii.Y += myVSize; // Adjust any widget likely to be on the botton
                    ii.Y += yOff;
                    ii.X = ii.X / 5 * 5; // Round down to a multiple of 5.
                    ii.Y = ii.Y / 5 * 5;
                }
            }
        }

        /// <summary>
        /// Differs from the compact version in four ways: both thresholds come from the design
        /// size, only panel mode centers everything, a course tape is always centered, and
        /// positions are not rounded. For example, landscape map mode with a 1024x748 design on a
        /// 1280x800 screen gives centerX 512, centerY 496 and centeredX 128. A widget at X 700
        /// moves to 956, a course tape at 300 moves to 428, and one at Y 600 moves to 652.
        /// </summary>
        private void AdjustFullLayout(string name, System.Drawing.Size def, bool instrumentPanel)
        {
            // Do some basic math/adjustments to the settings x, y, centers, insets etc.
            var isPortraitOrLandscape = Constants.IsLandscapeMode;

            var myHeight = def.Height;
            var myVSize = Constants.Height - myHeight;
            var myWidth = def.Width;
            var myHSize = Constants.Width - myWidth;
            var centerX = instrumentPanel ? 9999 : myWidth / 2;
            var centerY = instrumentPanel ? 9999 : myHeight - 252;
            var centeredX = (Constants.Width - myWidth) / 2;
            var centerAll = instrumentPanel == true && (centeredX > 0);
            int yOff = 0;
            if (isPortraitOrLandscape == false && instrumentPanel == true)
                yOff = MathUtil.Clamp((Constants.Height - myHeight) / 2, 0, 60);

            foreach (var ig in instrumentGroups)
            {
                if (ig.InstrumentInfos == null) continue;
                foreach (var ii in ig.InstrumentInfos)
                {
                    if ((centerAll == false) && (ii.X > centerX))
                        ii.X += myHSize;
                    bool center = centerAll;
                    if ((center == false) && (centeredX > 0))
                    {
                        switch (ii.Type)
                        {
                            case InstrumentType.CourseTape:
                                center = true;
                                break;
                            case InstrumentType.VerticalProfile:
                                center = ii.X >= 160 && ii.X < myWidth - 230;
                                break;
                        }
                    }
                    if (center == true) ii.X += centeredX;
                    if (ii.Y > centerY) ii.Y += myVSize; // Adjust any widget likely to be on the botton
                    ii.Y += yOff;
                }
            }
        }

        /// <summary>
        /// Splits the design width into bands and moves each widget by a share of the extra width
        /// that matches its band. With a design width of 1024 the half is 512, the quarter 256 and
        /// the eighth 128, so oldRightX is 728. On a 1280-wide screen the extra 256 gives a half of
        /// 128 and a quarter of 64.
        /// </summary>
        private void AdjustEfisLandscapeLayout(string name, System.Drawing.Size def)
        {
            var myHeight = def.Height;
            var myVSize = Constants.Height - myHeight;
            var myWidth = def.Width;
            var myHSize = Constants.Width - myWidth;
            var myHHalf2 = myWidth >> 1;
            var myHQuarter2 = myHHalf2 >> 1;
            var myHEighth2 = myHQuarter2 >> 1;
            var oldRightX = myHHalf2 + myHQuarter2 - 40;
            var oldBottom = myHeight - 252;
            var myHHalf = myHSize >> 1;
            var myHQuarter = myHHalf >> 1;
            foreach (var ig in instrumentGroups)
            {
                if (ig.InstrumentInfos == null) continue;
                foreach (var ii in ig.InstrumentInfos)
                {
                    int whichHalf;
                    // With those numbers, X above 728 shifts by the full 256, X from 256 to 728
                    // shifts by 128, and X below 256 stays where it is. Bands 1 and 3 only come
                    // from the type checks below.
                    if (ii.X > oldRightX)
                    {
                        whichHalf = 4;
                    }
                    else if (ii.X >= myHQuarter2)
                    {
                        whichHalf = 2;
                    }
                    else whichHalf = 0;

                    // A course tape is re-banded by its own position: below 256 it shifts by 64,
                    // up to 512 by 128, and beyond that by 192.
                    if (ii.Type == InstrumentType.CourseTape)
                    {
                        if (ii.X < myHQuarter2)
                            whichHalf = 1;
                        else if (ii.X <= myHHalf2)
                            whichHalf = 2;
                        else
                            whichHalf = 3;
                    }
                    else if (ii.Type == InstrumentType.VerticalProfile)
                    {
                        // A vertical profile between 128 and 256 shifts by 64, and one between 512
                        // and 728 shifts by 192. Any other position keeps the band chosen above.
                        if (ii.X >= myHEighth2 && ii.X <= myHQuarter2)
                            whichHalf = 1;
                        else if (ii.X >= myHHalf2 && ii.X <= oldRightX)
                            whichHalf = 3;
                    }

                    if (whichHalf == 1)
                    {
                        ii.X += myHQuarter;
                    }
                    else if (whichHalf == 2)
                    {
                        ii.X += myHHalf;
                    }
                    else if (whichHalf == 3)
                    {
                        ii.X += myHHalf + myHQuarter;
                    }
                    else if (whichHalf == 4)
                    {
                        ii.X += myHSize;
                    }

                    // Widgets lower than 252 pixels above the design bottom move down by the full
                    // extra height.
                    if (ii.Y > oldBottom)
                    {
                        ii.Y += myVSize;
                    }
                }
            }
        }

        /// <summary>
        /// Compares names with the current layout through GetGroup, ignoring case, and logs a
        /// warning for each name it does not find. The returned groups are the cached default's own
        /// objects, so callers clone them before adding them to a layout.
        /// </summary>
        public List<InstrumentGroup> GetMissingDefaultGroups()
        {
            var current = GetDefault();
            var found = new List<InstrumentGroup>();
            foreach (var defaultGroup in current.InstrumentGroups)
            {
                var group = GetGroup(defaultGroup.Name);
                if (group == null)
                {
                    found.Add(defaultGroup);
                    continue;
                }
            }
            return found;
        }
        /// <summary>
        /// Copies each group through its own Clone and keeps ConfiguredScreenSize, so a later load
        /// does not shift the copy again. Filename and IsDefault are left at their initial values.
        /// </summary>
        public InstrumentSettings Clone()
        {
            var set = new InstrumentSettings();
            foreach (var ig in InstrumentGroups)
            {
                set.InstrumentGroups.Add(ig.Clone());
            }
            set.ConfiguredScreenSize = ConfiguredScreenSize;
            return set;
        }
        public static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer(typeof(InstrumentSettings));
                }
                return serializer;
            }
        }
        /// <summary>
        /// The ref parameter is both a cache and the result. When it is already set it is returned
        /// unchanged, with no file read and no size check. When the file is missing, null is
        /// returned. Otherwise the layout is deserialized, flagged when it is a default, and
        /// shifted to the current screen if its recorded size differs. It is saved only when the
        /// path is the current mode's user file.
        /// </summary>
        public static InstrumentSettings LoadSettingsFromFile(string filepath, bool isInstrPanel, bool isEfisActive, ref InstrumentSettings settings, bool isDefaults)
        {
            if (settings != null)
            {
                return settings;
            }

            FileStream settingsFile = null;
            try
            {
                if (Utilities.Paths.FileExists(filepath) == false)
                {
                    Log.Info($"Instrument Settings Could not be found {filepath}");
                }
                else
                {
                    Log.Info($"Loading Instrument Settings {filepath}");
                    // The file is opened with FileShare.None, so no other handle may read or write
                    // it during deserialization.
                    settingsFile = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.None);
                    settings = (InstrumentSettings)Serializer.Deserialize(settingsFile);
                    settingsFile.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error("ERROR LoadSettingsFromFile {0} ex {1}", filepath, ex);
                // The user is told before the file is removed; the dialog offers only OK.
                iMessageBox.ShowModal(AppState.MainForm, "ERROR LoadSettingsFromFile. Choose OK to delete the file.", "Error", iMessageBox.Buttons.OK);
                Log.Exceptions.Log("LoadSettingsFromFile", ex);
                try
                {
                    if (settingsFile != null)
                        settingsFile.Close();
                    // Deleting the unreadable file makes the next Load find nothing and fall back
                    // to the defaults.
                    File.Delete(filepath);
                }
                catch (Exception deleteError)
                {
                    Log.Error("ERROR LoadSettingsFromFile deleting file. {0} ex {1}", filepath, deleteError);
                }
            }

            // For example, a 1280x800 screen gives "1280x800", in the same format AdjustToScreen
            // stores.
            var widthheight = Constants.Width + "x" + Constants.Height;
            if (settings == null)
            {
                // This returns null when the file was missing or could not be read.
                return settings;
            }
            if (isDefaults == true)
            {
                settings.IsDefault = true;
            }

            if (widthheight == settings.ConfiguredScreenSize)
            {
                return settings;
            }

            Log.Warn($"InstrumentSettings orientation doesn't match, using default adjusions for screen.\n widthheight {widthheight} configured {settings.ConfiguredScreenSize}");
            var def = settings.GetDefaultScreenSize();
            // A stored "1280x800" becomes the design size 1280x800. A null value, one without
            // exactly two parts, or one with a part that does not parse keeps the
            // GetDefaultScreenSize value.
            if (settings.ConfiguredScreenSize != null)
            {
                try
                {
                    int height = 0, width = 0;
                    var parts = settings.ConfiguredScreenSize.Split(new char[] { 'x' });
                    if (parts.Length == 2)
                    {
                        width = int.Parse(parts[0]);
                        height = int.Parse(parts[1]);
                        def = new Size(width, height);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Could not parse ConfiguredScreenSize {settings.ConfiguredScreenSize} ex {ex}");
                }
            }
            // The layout is shifted once and saved with the new size, so the next load matches at
            // once and is not shifted a second time. Only the current mode's own file is saved;
            // another mode's file, read by the reset menu, stays as stored.
            settings.AdjustToScreen(widthheight, def, isInstrPanel, EFIS.Instance.IsActive);
            if (filepath == GetSavedFilePath(out _))
                settings.Save();
            return settings;
        }
        /// <summary>
        /// Defaults are skipped. Until the app reports ready, the call reschedules itself after one
        /// second. The path comes from the mode current at save time, not from where the layout was
        /// read.
        /// </summary>
        public void Save()
        {
            if (IsDefault) return;
            if (AppState.IsReady == false)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), this.Save);
                return;
            }
            var filepath = GetSavedFilePath(out string filename);
            Filename = filename;
            WriteToFile(filepath);
        }
        private void WriteToFile(string filepath)
        {
            try
            {
                // FileMode.Create replaces any existing file, so the whole layout is rewritten on
                // each save.
                FileStream settingsFile = new FileStream(filepath, FileMode.Create);
                Serializer.Serialize(settingsFile, this);
                settingsFile.Close();
            }
            catch (Exception)
            {
                iMessageBox.ShowModal(AppState.MainForm, "Couldn't save Instrument Layout changes!", "Error", iMessageBox.Buttons.OK);
            }
        }
        /// <summary>
        /// Matching lowers both sides, so "Map" finds "MAP". With duplicate names the first match
        /// wins. A null name is compared as the empty string.
        /// </summary>
        public InstrumentGroup GetGroup(string groupName)
        {
            groupName = (groupName != null) ? groupName.ToLower() : "";
            foreach (var ig in InstrumentGroups)
            {
                if (ig.Name.ToLower() == groupName) return ig;
            }
            Log.WarnLimited($"Could NOT find InstrumentGroup {groupName}");
            return null;
        }
        public static void SettingsMenu_Instruments(Coordinate coord, System.Drawing.Point point, object tag)
        {
            // Same menu with no back action.
            SettingsMenu_Instruments(coord, point, tag, null);
        }
        public static void SettingsMenu_Instruments(Coordinate coord, System.Drawing.Point point, object tag, Action<System.Drawing.Point> backMenuMethod)
        {
            // The settings session is ended before the menu is built.
            AppServices.AppSettings.EndSession();
            var menu = new lorriRo.Application.PopupMenu("Layout Choices", Coordinate.Null, point, AppState.MainForm);

            if (InstrumentEditorForm.Active != null)
            {
                string item0name = "LOAD: ";
                // Only the label depends on whether the editor is unchanged from the default; the
                // handler is DeleteGroup_Selected either way.
                if (InstrumentEditorForm.Active.IsUnchangedFromDefault())
                {
                    item0name = "SAVE &AND* ";
                }
                menu.AddItem($"{item0name}selected:  { InstrumentEditorForm.CurrentGroup.Name } ", "SaveEFIS", DeleteGroup_Selected);
            }

            bool thisOne;
            int count = 0;
            foreach (var ig in AppState.InstrumentOptions.InstrumentGroups)
            {
                // The tag is the group's index as a string, which SelectGroup_Selected converts
                // back. The group whose index equals ActiveInstrumentGroup gets the selected radio
                // image and is highlighted.
                menu.AddItem(ig.Name, menu.RadioImage(thisOne = (AppState.StateStore.ActiveInstrumentGroup == count)), count.ToString(), SelectGroup_Selected);
                if (thisOne) menu.HighlightLastItem();
                count++;
            }
            if (AppState.IsInstrumentConfigMode == true)
            {
                menu.AddItem("SAVE mode parameters for Demos", menu.ForwardImgPath, MissingDefaults_Selected);
                menu.AddItem("GO &RESET defaults...", menu.ForwardImgPath, ResetDefaults_Selected);
            }

            if (AppState.IsInstrumentConfigMode == false)
            {
                menu.menuView.ViewName = "Detailed";
                menu.menuView.OtherViewName = "Condensed";
                menu.menuView.ViewSwitched = MenuView_Action;
            }

            menu.Show(backMenuMethod);
        }
        private static void DeleteGroup_Selected(Coordinate coord, System.Drawing.Point point, object tag)
        {
            InstrumentEditorForm.Active.DeleteGroup();
        }

        private static void MenuView_Action()
        {
            AppServices.AppSettings.ShowInstrumentSettingsDialog(default(InstrumentType?));
        }

        /// <summary>
        /// After a Yes confirmation, opens a second menu. ReplaceSource_Selected only checks
        /// whether the tag is empty, so the two non-empty tags behave the same, and which EFIS file
        /// is read follows the live full-screen state.
        /// </summary>
        private static void ResetDefaults_Selected(Coordinate coord, System.Drawing.Point point, object tag)
        {
            iMessageBox.HighlightButtonIndex = 2;
            var result = iMessageBox.ShowModal(null, "Warning, this will replace all the Widget/Instrument\nsettings with the latest standard images. This\nis recommended if the width or helght has\nchanged, like from portrait to landscape.\n\nAny changes you may have done will be lost.\n\nAre You Sure?", "Danger, Will Robinson", iMessageBox.Buttons.YesNo, "&YES, overwrite!", "Cancel &NO");
            if (result == iDialogResult.No) return;
            var resetOrienMenu = new lorriRo.Application.PopupMenu("Select One:", Coordinate.Null, point, null);
            resetOrienMenu.AddItem("Replace Based on Current Mode", null, "", ReplaceSource_Selected);
            resetOrienMenu.AddItem("Replace Portrait", null, ".EFIS", ReplaceSource_Selected);
            resetOrienMenu.AddItem("Replace Landscape", null, ".EFIS_FS", ReplaceSource_Selected);
            resetOrienMenu.Show();
        }
        /// <summary>
        /// Reads a user-folder layout with panel mode off into a fresh variable, so it comes from
        /// disk. It may be shifted to the screen, and saved if that path is the current mode's
        /// file. Each of its groups is then offered as a source of widgets.
        /// </summary>
        private static void ReplaceSource_Selected(Coordinate coord, System.Drawing.Point point, string tag)
        {
            string filename;
            InstrumentSettings inst = null;
            var isEfis = tag != "";
            filename = GetSavedFilename(false, isEfis);
            LoadSettingsFromFile(Constants.UserDir + filename, false, isEfis, ref inst, false);
            if (inst == null) return;

            var dos = new lorriRo.Application.PopupMenu("Instrument Layouts", Coordinate.Null, point, null);
            foreach (var ig in inst.InstrumentGroups)
            {
                dos.AddItem(ig.Name, null, ig, AddWidgets_Selected);
            }
            dos.Show();
        }
        /// <summary>
        /// Copies into the active group only widgets whose Type is not already present. For
        /// example, if the active group holds a compass and an altimeter and the source holds an
        /// altimeter and a course tape, only the course tape is cloned in. The layout is then saved
        /// and the map controls are rebuilt.
        /// </summary>
        private static void AddWidgets_Selected(Coordinate coord, System.Drawing.Point point, InstrumentGroup ex)
        {
            iMessageBox.HighlightButtonIndex = 2;
            var result = iMessageBox.ShowModal(null, "Add Widgets to: " + ex.Name + "\nWidgets will stack", "Confirm DanGer", iMessageBox.Buttons.YesNo, "&YES, Add", "Cancel &NO");
            // The active group is looked up by index before the answer is checked; nothing changes
            // unless the answer is Yes.
            var old = AppState.InstrumentOptions.InstrumentGroups[AppState.StateStore.ActiveInstrumentGroup];
            switch (result)
            {
                case iDialogResult.Yes:
                    {
                        foreach (var g in ex.InstrumentInfos)
                        {
                            var added = false;
                            for (int j = 0; j < old.InstrumentInfos.Count; j++)
                            {
                                if (old.InstrumentInfos[j].Type == g.Type)
                                {
                                    added = true;
                                    break;
                                }
                            }
                            if (added == false)
                                old.InstrumentInfos.Add(g.Clone());
                        }
                        AppState.InstrumentOptions.Save();
                        AppState.MapEventRouter.BuildMapControls(null, false, "SettingsMenu");
                        AviationMap.Instance.SetMapChanged("SettingsMenu");
                    }
                    break;
            }
        }
        /// <summary>
        /// Lists each default group whose name is absent from the live layout, followed by a full
        /// reset entry.
        /// </summary>
        private static void MissingDefaults_Selected(Coordinate coord, System.Drawing.Point point, object tag)
        {
            var missing = AppState.InstrumentOptions.GetMissingDefaultGroups();
            var eg = new lorriRo.Application.PopupMenu("Missing Default Instrument Colors", Coordinate.Null, point, AppState.MainForm);
            foreach (var ig in missing)
            {
                eg.AddItem(ig.Name, eg.ForwardImgPath, ig, AddMissingGroup_Selected);
            }
            eg.AddItem("Reset ALL instrument colors", eg.ForwardImgPath, ResetAll_Selected);
            eg.Show();
        }

        private static void AddMissingGroup_Selected(Coordinate coord, System.Drawing.Point point, object tag)
        {
            var ig = tag as InstrumentGroup;
            if (ig != null)
            {
                // The group is cloned so that later edits do not touch the cached default it came
                // from. The new group is activated by its index, Count - 1, before the layout is
                // saved.
                var igclone = ig.Clone();
                AppState.InstrumentOptions.InstrumentGroups.Add(igclone);
                AppState.MapEventRouter.SetActiveInstrumentGroup(AppState.InstrumentOptions.InstrumentGroups.Count - 1);
                AppState.InstrumentOptions.Save();
            }
            else
            {
                Log.Error("GA-Settings Missing instrument group {0}",tag);
            }
        }

        private static void ResetAll_Selected(Coordinate coord, System.Drawing.Point point, object tag)
        {
            var result = iMessageBox.ShowModal(null, "Are you sure you want to reset ALL the color settings to Default?", "CAUTION", iMessageBox.Buttons.YesNo);
            if (result == iDialogResult.Yes)
            {
                // Replaces the whole live layout with a saveable copy of the default and makes
                // group 0 active, since the old index may not exist any more.
                AppState.InstrumentOptions = GetDefault().Clone();
                AppState.MapEventRouter.SetActiveInstrumentGroup(0);
                AppState.InstrumentOptions.Save();
            }
        }
        private static void SelectGroup_Selected(Coordinate coord, System.Drawing.Point point, object tag)
        {
            // The tag is the index string set when the menu was built.
            AppState.MapEventRouter.SetActiveInstrumentGroup(Convert.ToInt32(tag));
        }
    }
}
