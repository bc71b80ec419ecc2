/*
 * Keeps a named group of custom locations in a text file under CustomLocation.FolderPath, and
 * holds the static display presets used to draw them. Group checks its name, builds its file path
 * from that name, and writes or reads a versioned header (format version, display mode, count)
 * followed by each location's own text record. Renaming through Name deletes the old file,
 * re-registers the group with Controller.Instance and saves under the new path.
 * Settings.Initialize builds the font-size presets and color schemes once and hooks layout and
 * night-mode events so that cached scaled fonts are rebuilt. LocationRecord joins icon fields into
 * pipe-separated lines and returns icon keys in sorted order, using shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace lorriRo.Data
{   
    public partial class CustomLocation : Utilities.IBinSerializable, IComparable<CustomLocation>
    {
        public partial class Group
        {
            //class-level: versioned file format
            public const string FormatVersion = "1003";

            //class public/static fields

            public const string DefaultName = "Default";
            public static Group Default;

            //public/static methods

            public static void ShowBadGroupNameWarning(string groupName)
            {
                // Shows a modal OK box with the rejected name embedded in the message; it does not
                // change any group.
                iMessageBox.ShowModal(null,
                    "Invalid CustomLocation Group name: '" + groupName + "'. Only letters, numbers, and spaces are allowed. ",
                    StringTable.Lookup(206584), iMessageBox.Buttons.OK
                    );
            }

            /// <summary>
            /// A name passes only if every char lies between space and 'z' inclusive, is an ASCII
            /// letter or digit or one of # space - _ ', and at least one letter or digit is
            /// present. For example "Home-2" passes, "--" fails for lack of a letter or digit, "{a"
            /// fails because '{' is above 'z', and an empty string fails because hasLetters stays
            /// false.
            /// </summary>
            public static bool IsValidName(string name)
            {
                bool hasLetters = false;
                char c;
                for (int i = 0; i < name.Length; i++) {
                    c = name[i];
                    // The range test comes first, so char.IsLetter below only ever sees ASCII
                    // letters; accented or other non-ASCII letters are rejected here.
                    if (c < ' ' || c > 'z')
                        return false;
                    if (char.IsLetter(c) || char.IsDigit(c))
                        hasLetters = true;
                    else if (c != '#' && c != ' ' && c != '-' && c != '_' && c != '\'')
                        return false;
                }
                return hasLetters;
            }

            public string GetDisplayName()
            {
                // Produces text such as "Home (3)", which GetNameFromDisplayName turns back into
                // the bare name.
                return this.Name + " (" + this.Locations.Count + ")";
            }

            public static string LastEditedGroupName = "default";

            /// <summary>
            /// Cuts at the last " (", so "Trip (old) (4)" gives "Trip (old)". A match at index 0,
            /// or no match at all, leaves the text unchanged, and null is returned as null.
            /// </summary>
            public static string GetNameFromDisplayName(string displayName)
            {
                string groupName = displayName;
                if (displayName == null)
                    return groupName;
                int count = displayName.LastIndexOf(" (");
                if (count > 0)
                    groupName = displayName.Substring(0, count);
                return groupName;
            }

            //instance fields

            private string groupName;
            public string Name
            {
                get { return this.groupName; }
                // Renaming has side effects in a fixed order. Filepath is read while the old name
                // is still set, so the old file is deleted; the group is removed from the
                // controller under its old name; then the new name is stored, saved to the new
                // path, re-added, and shown again if it was visible before.
                set {
                    if (value == groupName)
                        return;
                    if (groupName == "default") {
                        Log.Warn("Cannot rename default Custom Location Group '{0}'!", groupName);
                        return;
                    }

                    // An invalid value is not rejected; it is replaced by a generated name after a
                    // warning box, so the stored name can differ from the assigned one.
                    string newName = EnsureValidName(value);
                    if (!string.IsNullOrEmpty(this.groupName)) {
                        string oldFile = this.Filepath;

                        try {
                            Utilities.DeleteFile(oldFile);
                        } catch (Exception e) {
                            Log.Error("Error deleting CustomLocation Group '{0}' renamed to '{1}' : {2}", groupName, newName, e);
                        }
                    }
                    bool wasVisible = this.IsVisible;
                    Controller.Instance.RemoveGroup(this.groupName);
                    this.groupName = newName;

                    //now save the new, renamed group to file
                    this.Save();

                    Controller.Instance.AddGroup(this);
                    if (wasVisible)
                        Controller.Instance.ShowGroup(this.groupName);
                }
            }

            /// <summary>
            /// Returns the name unchanged when IsValidName accepts it; otherwise it shows a modal
            /// box, logs the error and returns a fresh unused name from GenerateUniqueName.
            /// </summary>
            private string EnsureValidName(string name) {
                if (!IsValidName(name)) {
                    string validName = GenerateUniqueName();
                    iMessageBox.ShowModal(null,
                        "Invalid CustomLocation Group name: '" + name + StringTable.Lookup(206489) + validName + StringTable.Lookup(43156),
                        StringTable.Lookup(206584), iMessageBox.Buttons.OK
                        );
                    Log.Error("Invalid CustomLocation Group name '{0}' - falling back to '{1}'!", name, validName);
                    return validName;
                }
                return name;

            }

            public string Filepath {
                get {
                    // Derived from Name on every read, so it changes the moment groupName is
                    // reassigned; Load, Save and Delete all depend on this.
                    return CustomLocation.FolderPath + "/" + this.Name + ".kml";
                }
            }

            /// <summary>
            /// Load replaces this list with a new instance, so references held from before a Load
            /// do not see the loaded locations.
            /// </summary>
            public List<CustomLocation> Locations = new List<CustomLocation>();

            public bool IsVisible = false;


            /// <summary>
            /// Remembers where GetDefaultLocationName last stopped, so its search does not restart
            /// from 1 on each call.
            /// </summary>
            private int defaultLocationCounter = 1;

            //show icon and/or text?
            public bool ShowIcon = true;
            public bool ShowText = true;
            //which to show mode
            public char DisplayMode {
                // Maps the two flags to one char: both set gives 'B', icon only gives 'I', and
                // text only or neither gives 'T'.
                get {
                    if (ShowIcon)
                        return (ShowText ? 'B' : 'I');
                    return 'T';
                }
                // Any char other than 'T' or 'I' turns both flags on. For example 'I' sets
                // ShowIcon true and ShowText false, while 'x' acts like 'B'.
                set {
                    ShowIcon = (value != 'T');
                    ShowText = (value != 'I');
                }
            }

            public string DisplayModeDesc()
            {
                if (ShowIcon)
                    return (ShowText ? "Icons and Text" : "Icons Only");
                return "Text Only";
            }

            //constructor

            public Group(string name)
            {
                // Name checking happens here as well, so building a Group may show a modal box and
                // reads Controller.Instance when the name is invalid.
                this.groupName = EnsureValidName(name);
            }

            //instance methods

            private string GenerateUniqueName()
            {
                string uniqueName;
                // The search starts at one past the current group count and counts up until the
                // controller reports no such group. With 4 groups it tries "BadGroupName5", then
                // "BadGroupName6" if that name is taken, and so on.
                int uniqueCount = Controller.Instance.AllGroups.Count+1;
                do
                {
                    uniqueName = "BadGroupName" + uniqueCount.ToString();
                    if (Controller.Instance.DoesGroupExist(uniqueName))
                        uniqueCount++;
                    else
                        return uniqueName;
                } while (true);
            }

            public override string ToString()
            {
                return "CustomLocation.Group '" + this.Name + "' with " +
                    this.Locations.Count + ")";
            }
            
            //must never collide with the name of an available Location
            public string GetDefaultLocationName()
            {
                // Tries "Location" plus the remembered counter and counts up while any location in
                // the group has exactly that name, then stores the counter it stopped at. With the
                // counter at 1 and Location1 and Location2 present, it returns "Location3" and
                // keeps 3, so it returns Location3 again until that name is used. Freed lower
                // numbers are not reused.
                int counter = defaultLocationCounter;
                do
                {
                    string newName = "Location" + counter.ToString();
                    bool inUse = false;
                    foreach (CustomLocation item in this.Locations)
                        if (item.Name == newName)
                        {
                            inUse = true;
                            break;
                        }
                    if (inUse) { counter++; }
                    else
                    {
                        defaultLocationCounter = counter;
                        return newName;
                    }
                } while (true);
            }

            public void Delete()
            {
                // A missing file is skipped; only the file is removed, and Locations and the
                // controller registration stay as they are.
                if (File.Exists(Filepath))
                    Utilities.DeleteFile(Filepath);
                return;
            }


            public void Save()
            {
                // A group without a name has no usable path, so nothing is written.
                if (string.IsNullOrEmpty(this.Name))
                    return;

                string filepath = this.Filepath;
                // Opened before the try with append set to false, so an existing file is
                // overwritten. A failure to open the file reaches the caller, while errors during
                // writing are only logged.
                StreamWriter writer = new StreamWriter(filepath, false);
                try {
                    // The header is three lines: version, display-mode char, location count. Load
                    // reads them back in this same order before the per-location records.
                    writer.WriteLine(FormatVersion);
                    //Group displayMode
                    writer.WriteLine(this.DisplayMode);
                    //number of locations
                    writer.WriteLine(this.Locations.Count);

                    foreach (CustomLocation item in this.Locations)
                        item.SerializeToText(writer);
                } catch (Exception ex) {
                    Log.Error("Error saving CustomLocations to '{0}' : {1}", filepath, ex);
                } finally {
                    writer.Close();
                    writer.Dispose();
                }
            }

            /// <summary>
            /// Returns true only when the header and all records are read without an exception. A
            /// missing file logs a limited warning, leaves an empty list and returns false.
            /// </summary>
            public bool Load()
            {
                bool success = false;
                string filepath = Filepath;
                if (File.Exists(filepath))
                {
                    StreamReader reader = new StreamReader(filepath);
                    try {
                        // The first line does two jobs: values of 1000 or more are a format
                        // version, and smaller values are the location count of a legacy file with
                        // no header.
                        int fileVersion = int.Parse(reader.ReadLine());
                        char pure_DisplayMode = 'B'; 
                        int count;
                        // A legacy file "5" followed by five records gives text-only display, a
                        // count of 5, and records parsed as version 1001.
                        if (fileVersion < 1000)
                        {
                            //legacy files have no version line: the first line is the count
                            pure_DisplayMode = 'T';
                            count = fileVersion;
                            fileVersion = 1001;
                        }
                        else
                        {
                            // Only version 1003 and later store a display-mode line, so files from
                            // 1000 to 1002 keep the default 'B'. An empty mode line throws in the
                            // indexer and is caught below, so Load returns false.
                            if (fileVersion >= 1003)
                            {
                                pure_DisplayMode = reader.ReadLine()[0];
                            }
                            count = int.Parse(reader.ReadLine());
                        }
                        this.DisplayMode = pure_DisplayMode;
                        // The list is replaced before the records are read, so a failure part way
                        // through leaves the locations read so far in place.
                        this.Locations = new List<CustomLocation>(count + 5);
                        for (int i = 0; i < count; i++) {

                            CustomLocation location = CustomLocation.DeserializeFromText(fileVersion, this.Name, reader);
                            // A record that DeserializeFromText returns as null is dropped without
                            // stopping the loop, so the list can end up shorter than the stored
                            // count.
                            if (location != null)
                                this.Locations.Add(location);
                        }
                        success = true;
                    } catch (Exception ex) {
                        Log.Error("Error loading CustomLocation Group from '{0}' : {1}", filepath, ex);
                    } finally {

                        reader.Close();
                        reader.Dispose();
                    }
                } else
                {
                    Log.WarnLimited("CustomLocation Group could not be loaded from '{0}' because the file doesn't exist!", filepath);
                    Locations = new List<CustomLocation>(8);
                }

                return success;
            }

            /// <summary>
            /// Lazily yields the given first location, if it is visible in this group, ahead of the
            /// rest, then every other visible location in list order. The first location is yielded
            /// even if it is not in Locations. Changing Locations while enumerating makes the list
            /// enumerator throw.
            /// </summary>
            public IEnumerable<CustomLocation> GetAllVisible(bool includeTemp, CustomLocation first)
            {
                if (first != null && first.IsVisibleInGroup(this))
                    yield return first;
                foreach (CustomLocation item in this.Locations)
                    if (item != first && item.IsVisibleInGroup(this))
                        yield return item;
            }



        }

        /// <summary>
        /// Static state with no static constructor: Initialize must run before SetAllDirty or any
        /// lookup, because the arrays and dictionaries are null until then.
        /// </summary>
        public static class Settings
        {
            #region default setup for the CustomLocations

            /// <summary>
            /// Couples a key with a source font; Template scales that font on first use and keeps
            /// the result until ClearCache.
            /// </summary>
            internal class LayoutPreset
            {
                public string Key;

                public int Size;

                private BitmapFont sourceTemplate;

                private BitmapFont cachedTemplate;

                public BitmapFont Template
                {
                    get
                    {
                        // The scaled font is built lazily, so after ClearCache the next read picks
                        // up the current scaling.
                        if (cachedTemplate == null)
                            cachedTemplate = FontScaling.ScaleFont(sourceTemplate);
                        return cachedTemplate;
                    }
                }

                public void ClearCache()
                {
                    this.cachedTemplate = null;
                }



                public LayoutPreset(string key, BitmapFont template)
                {
                    this.Key = key;
                    this.sourceTemplate = template;
                    // Size is taken from the unscaled source font and cut to an int, so it does
                    // not follow later scaling.
                    this.Size = (int)template.Size;
                }
            }

            internal class ColorScheme
            {
                public string Key;
                public ThemeBrush Tint;
                public ThemedPen Outline;
                public ThemedPen Brush;
                public iColor Highlight;
                public iGradientColor Gradient;

                /// <summary>
                /// The single color feeds the tint brush, the fill pen and the gradient, while
                /// highlight and outline are passed in as given.
                /// </summary>
                public ColorScheme(string key, iColor color, iColor highlight, ThemedPen outline)
                {
                    this.Key = key;
                    this.Tint = ThemeBrush.GetOrCreateFromIColor(color);
                    this.Outline = outline;
                    this.Brush = new ThemedPen(color);
                    this.Highlight = highlight;
                    this.Gradient = new iGradientColor(key, color, .2f);
                }

                public override string ToString()
                {
                    return StringTable.Lookup(36343) + this.Key + ")";
                }
            }

            internal static LayoutPreset DefaultLayout;

            internal static ColorScheme DefaultColors;

            internal static LayoutPreset ActiveLayout;

            internal static ColorScheme ActiveColors;

            internal static LayoutPreset[] LayoutPresets;

            internal static ColorScheme[] ColorSchemes;

            internal static Dictionary<string, LayoutPreset> LayoutPresetsByKey;

            internal static Dictionary<string, ColorScheme> ColorSchemesByKey;

            #endregion

            public static void Initialize()
            {
                // Both handlers only clear the cached fonts in the layout presets, so a size or
                // night-mode change is picked up on the next Template read without a restart.
                AppState.NightModeChanged += OnPaletteChanged;
                FontSizes.SizeChanged += OnLayoutChanged;



                // The compact layout uses one step smaller font for each of the five presets; the
                // keys stay the same, so key lookups work in both layouts.
                if (Constants.IsCompactLayout)
                {
                    LayoutPresets = new LayoutPreset[]{
                                                new LayoutPreset("Small",  FontScaling.Font7Regular),
                                                new LayoutPreset("Medium", FontScaling.Font9Regular),
                                                new LayoutPreset("Large",  FontScaling.Font11Regular),
                                                new LayoutPreset("Larger", FontScaling.Font13Bold),
                                                new LayoutPreset("Largest", FontScaling.Font16Bold),
                    };
                }
                else
                {
                    LayoutPresets = new LayoutPreset[]{
                                                new LayoutPreset("Small",  FontScaling.Font8Regular),
                                                new LayoutPreset("Medium", FontScaling.Font10Regular),
                                                new LayoutPreset("Large",  FontScaling.Font12Regular),
                                                new LayoutPreset("Larger", FontScaling.Font14Bold),
                                                new LayoutPreset("Largest", FontScaling.Font18Bold),
                    };
                }

                LayoutPresetsByKey = new Dictionary<string, LayoutPreset>(LayoutPresets.Length);
                foreach (LayoutPreset t in LayoutPresets)
                    LayoutPresetsByKey.Add(t.Key, t);
                // The fixed "Large" lookup throws if that key is ever removed from both preset
                // lists.
                DefaultLayout = LayoutPresetsByKey["Large"];


                iColor textDark = new iColor(iColors.Black, iColors.Black);
                iColor textLight = new iColor(iColors.White, iColors.Gray_Light);
                ThemedPen lightOutline = new ThemedPen(new iColor(iColors.Gray_Lighter, iColors.Gray_Light));
                ThemedPen darkOutline = new ThemedPen(textDark);

                // Some keys come from StringTable; since the dictionary below uses Add, a lookup
                // that returned a key already in the list would throw during Initialize.
                ColorSchemes = new ColorScheme[]
                {
                        new ColorScheme("White", new iColor(iColors.White, iColors.Gray_Lighter), textDark, darkOutline),
                        new ColorScheme(StringTable.Lookup(206367), new iColor(iColors.Gray_Lighter, iColors.Gray), textDark, darkOutline),
                        new ColorScheme(StringTable.Lookup(206439), new iColor(iColors.Red_Paler2, iColors.Red_Paler), textDark, darkOutline),
                        new ColorScheme(StringTable.Lookup(206446), new iColor(iColors.Green_Lighter2, iColors.Green_Lighter), textDark, darkOutline),
                        new ColorScheme("Yellow", new iColor(iColors.Yellow_Pale, iColors.Yellow_Dark), textDark, darkOutline),
                        new ColorScheme("Sapphire", new iColor(iColors.BlueGreen_Lighter, iColors.BlueGreen_Light), textDark, darkOutline),
                        new ColorScheme("Magenta", new iColor(iColors.Magenta_Lighter, iColors.Magenta_Dim), textDark, darkOutline),
                        new ColorScheme("Black", (iColor)iColors.Black, textLight, lightOutline),
                        new ColorScheme(StringTable.Lookup(206455), new iColor(iColors.Gray_Dark, iColors.Gray_Darker), textLight, lightOutline),
                        new ColorScheme("Red", new iColor(iColors.Red_Dim, iColors.Red_Darker), textLight, lightOutline),
                        new ColorScheme("Green", new iColor(iColors.Green_Dim, iColors.Green_Dark), textLight, lightOutline),
                        new ColorScheme("Blue", new iColor(iColors.Blue_Dim, iColors.Blue_Dark), textLight, lightOutline),
                        new ColorScheme("Purple", new iColor(iColors.Purple_Dark, iColors.Purple_Dark2), textLight, lightOutline)
                };

                ColorSchemesByKey = new Dictionary<string, ColorScheme>(ColorSchemes.Length);
                foreach (ColorScheme t in ColorSchemes)
                    ColorSchemesByKey.Add(t.Key, t);

                // "White" is a literal key, so the default scheme lookup does not depend on
                // StringTable.
                DefaultColors = ColorSchemesByKey["White"];

                // The active layout and colors start as the defaults.
                ActiveLayout = DefaultLayout;
                ActiveColors = DefaultColors;

            }

            //must be able to respond to changing layouts without restarting sim
            private static void OnLayoutChanged()
            {
                SetAllDirty();
            }

            private static void OnPaletteChanged()
            {
                SetAllDirty();
            }

            public static void SetAllDirty()
            { 
                // Only layout font caches are cleared; color schemes hold no cache and are left as
                // they are.
                foreach (LayoutPreset t in LayoutPresets)
                    t.ClearCache();
            }
        }

        internal partial class LocationRecord : IComparable<LocationRecord>
        {
            public void WriteRecord(StreamWriter writer)
            {
                // Writes one line per record: the icon key and the icon name, separated by '|'.
                string line = BuildLine(IconKey, Icon.IconName);
                writer.WriteLine(line);
            }

            private string BuildLine(params string[] fields)
            {
                // The StringBuilder is static and shared by all records, so it is emptied before
                // each line is built. A null field throws at Contains.
                builder.Length = 0;
                foreach (string field in fields)
                {
                    if (builder.Length > 0)
                        builder.Append('|');
                    // Every occurrence of the looked-up text is removed from each field before the
                    // field is appended.
                    if (field.Contains(StringTable.Lookup(43006)))
                        builder.Append(field.Replace(StringTable.Lookup(43006), ""));
                    else
                        builder.Append(field);
                }
                return builder.ToString();
            }

            /// <summary>
            /// Sorts AllIcons in place by IconKey as a side effect, then refills and returns the
            /// same shared list instance, so a list held by a caller is overwritten by the next
            /// call.
            /// </summary>
            internal static List<string> GetSortedNames()
            {
                if (fileNames == null)
                    fileNames = new List<string>(AllIcons.Count);
                fileNames.Clear();
                AllIcons.Sort();
                foreach (LocationRecord record in AllIcons)
                    fileNames.Add(record.IconKey);
                return fileNames;
            }

            /// <summary>
            /// Order is string.CompareTo on IconKey, which compares culture-sensitively; this is
            /// what AllIcons.Sort uses through the default comparer.
            /// </summary>
            int IComparable<LocationRecord>.CompareTo(LocationRecord other)
            {
                return IconKey.CompareTo(other.IconKey);
            }

            /// <summary>
            /// Sets up the shared builder, name list and icon dictionary before any static or
            /// instance member of LocationRecord is used.
            /// </summary>
            static LocationRecord()
            {
                builder = new StringBuilder();
                HasFiles = false;
                fileNames = new List<string>();
                IconFiles = new Dictionary<string, IconEntry>();
            }

            internal class IconEntry
            {
                public string IconName;
                public bool UseAlpha;
                public AlphaBitmap Bitmap;

                /// <summary>
                /// With a file path the bitmap is loaded from that file; without one a 1x1 bitmap
                /// named after the icon is created instead.
                /// </summary>
                public IconEntry(string iconName, string filePath, bool useAlpha)
                {
                    this.IconName = iconName;
                    this.UseAlpha = useAlpha;
                    if (filePath != null)
                        this.Bitmap = new AlphaBitmap(filePath, false);
                    else
                        this.Bitmap = new AlphaBitmap(iconName, 1, 1);
                }

                public override string ToString()
                {
                    return StringTable.Lookup(206649) + this.IconName + StringTable.Lookup(36245) + this.Bitmap.Width +
                        StringTable.Lookup(92589) + this.Bitmap.Height + ")";
                }
            }
        }
    }
}
