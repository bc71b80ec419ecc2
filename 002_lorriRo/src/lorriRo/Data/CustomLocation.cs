/*
 * Models a user-placed map location with a name, description and coordinate, plus optional icon,
 * size and color overrides, and holds cached rendering state for its label. Locations belong to a
 * named group. They are written as one pipe-delimited text line per location and read back from
 * that form or from an older three-line form. Static search methods find the nearest location to a
 * coordinate within a radius derived from screen pixels. The nested LocationRecord builds the icon
 * catalog from PNG files and caches it in an index file; its Initialize must run before text
 * deserialization, because icon keys are resolved through IconsByKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;

using static lorriRo.Utilities;


namespace lorriRo.Data
{
    [Serializable]
    public partial class CustomLocation : IBinSerializable, IComparable<CustomLocation>
    {
        /// <summary>
        /// Only locations with a landing icon produce an airport header, built at Location; all
        /// others return Airport.Header.Null.
        /// </summary>
        public Airport.Header GetFakeAirport() => IsLanding ? Airport.Header.CreateFake(Location) : Airport.Header.Null;
        public bool IsLanding => IconType.IsLandingIcon;

        /// <summary>
        /// A null backing field means "use the default": the setter stores null when given
        /// DefaultIcon, and the getter substitutes whatever DefaultIcon currently is.
        /// </summary>
        private LocationRecord _iconType;
        internal LocationRecord IconType
        {
            get { return _iconType ?? LocationRecord.DefaultIcon; }
            set { _iconType = value == LocationRecord.DefaultIcon ? null : value; }
        }

        /// <summary>
        /// Same null-means-default scheme as the icon, here against Settings.DefaultLayout.
        /// </summary>
        private Settings.LayoutPreset _size;
        internal Settings.LayoutPreset Size
        {
            get { return _size ?? Settings.DefaultLayout; }
            set { _size = value == Settings.DefaultLayout ? null : value; }
        }

        /// <summary>
        /// Same null-means-default scheme, here against Settings.DefaultColors.
        /// </summary>
        private Settings.ColorScheme _color;
        internal Settings.ColorScheme Color
        {
            get { return _color ?? Settings.DefaultColors; }
            set { _color = value == Settings.DefaultColors ? null : value; }
        }

        public string Name;
        public string Description;
        public Coordinate Location;


        /// <summary>
        /// Rendering state is not computed here; IsRenderedLabelDirty starts true and OnEdited sets
        /// it back to true so the label bitmap gets rebuilt.
        /// </summary>
        public Rectangle RenderedRectangle, ExpandedRenderedRectangle;
        public CustomLocation Overlapped;
        public Point RenderedErasePt1, RenderedErasePt2;
        public Bitmap RenderedLabel;
        public bool IsRenderedLabelDirty = true;
        internal BitmapFont RenderedFont;
        public string RenderedName;
        public bool IsNightMode;
        public string GroupName;


        /// <summary>
        /// Shared by all instances and reused by JoinFields, which clears it at the start of each
        /// call.
        /// </summary>
        static StringBuilder _sb = new StringBuilder();

        public static DispQuant DisplayQuantity = DispQuant.Moderate;
        /// <summary>
        /// Indexed by the integer value of DisplayQuantity, so that value must be 0 to 3; for
        /// example, a value of 2 gives 20 loops.
        /// </summary>
        static int[] s_dispQuant = { 3, 10, 20, 30 };
        public static int MaxDisplayLoops { get { return s_dispQuant[(int)DisplayQuantity]; } }

        public static string FolderPath, DefaultFilePath, ImportFolder;
        public const string FOLDERNAME = "#CustomWaypoints/";
        public const string _Old_FILENAME = "CustomLocations.txt";
        public const string FileExt = ".icw";

        public CustomLocation()
        {
        }

        private static string NormalizeCase(string value)
        {
            return value.ToLowerInvariant();
        }

        public override string ToString() { return Name; }



        /// <summary>
        /// Moves this location between group lists and does nothing when the name is unchanged. A
        /// null name means no group.
        /// </summary>
        public void SetGroup(string newGroupName, bool saveGroup)
        {
            if (newGroupName != GroupName)
            {
                // The old group has to be resolved before GroupName changes, because GetGroup
                // looks groups up by the current name.
                var oldGroup = GetGroup();
                if (oldGroup != null)
                {
                    oldGroup.Locations.Remove(this);
                    if (saveGroup)
                        oldGroup.Save();
                }

                GroupName = newGroupName;

                var newGroup = GetGroup();
                if (newGroup != null)
                {
                    newGroup.Locations.Add(this);
                    if (saveGroup)
                        newGroup.Save();
                }
            }
        }

        /// <summary>
        /// Resolves the group by name through the controller each time; returns null when GroupName
        /// is null.
        /// </summary>
        public Group GetGroup()
        {
            return GroupName == null ? null : Controller.Instance.GetGroupByName(GroupName);
        }

        /// <summary>
        /// Non-default icons add their key in parentheses, so Name "Camp" with key "tent" displays
        /// as "Camp (tent)".
        /// </summary>
        public string GetDisplayText()
        {
            return IconType != LocationRecord.DefaultIcon ? Name + " (" + IconType.IconKey + ")" : Name;
        }


        /// <summary>
        /// The label is marked dirty first, then pipes are replaced so the saved line still splits
        /// into six fields, and only then is the owning group saved.
        /// </summary>
        public void OnEdited()
        {
            IsRenderedLabelDirty = true;

            SanitizeFields();

            var g = GetGroup();
            if (g != null)
                g.Save();
        }



        /// <summary>
        /// Binary layout: an Int32 version, the name, then a boolean telling whether a serialized
        /// coordinate follows; false yields Coordinate.Null.
        /// </summary>
        public void BinDeserialize(BinaryReader reader)
        {
            int formatVersion = reader.ReadInt32();

            Name = reader.ReadString();

            if (reader.ReadBoolean() == false)
                Location = Coordinate.Null;
            else
            {
                Location = new Coordinate();
                Location.BinDeserialize(reader);
            }
        }

        public void BinSerialize(BinaryWriter writer)
        {
        }

        /// <summary>
        /// Formats from 1002 upward use one line of at least six pipe-separated fields (name,
        /// coordinate, icon key, size key, color key, description), and extra fields are ignored.
        /// Older formats use three lines, of which the first is skipped, then the coordinate, then
        /// the name.
        /// </summary>
        public static CustomLocation DeserializeFromText(int formatVersion, string groupName, StreamReader reader)
        {
            const int NEW_VERSION = 1002;

            var cw = new CustomLocation();
            cw.GroupName = groupName;

            if (formatVersion >= NEW_VERSION)
            {
                string line = reader.ReadLine();
                string[] args = line.Split('|');

                // With fewer than six fields the line is logged and null is returned, so callers
                // must handle a missing location.
                if (args.Length < 6)
                {
                    Log.Warn("Invalid CW data on line:", line);
                    return null;
                }

                cw.Name = args[0];
                cw.Location = Coordinate.FromSerializedString(args[1]);

                // TryGetValue writes directly into the backing field; an unknown key leaves it
                // null, which the getter turns into the default.
                if (args[2] != "")
                    LocationRecord.IconsByKey.TryGetValue(args[2], out cw._iconType);
                if (args[3] != "")
                    Settings.LayoutPresetsByKey.TryGetValue(args[3], out cw._size);
                if (args[4] != "")
                    Settings.ColorSchemesByKey.TryGetValue(args[4], out cw._color);

                cw.Description = args[5] == "" ? "" : args[5];
                return cw;
            }
            else
            {
                reader.ReadLine();
                cw.Location = Coordinate.FromSerializedString(reader.ReadLine());
                cw.Name = reader.ReadLine();
                cw.Description = "";

                return cw;
            }
        }

        /// <summary>
        /// Fields are written in the order DeserializeFromText reads them, and default styles are
        /// written as empty strings. The local named description holds the icon key, which is the
        /// third field. Example: "Camp|coord||L||notes" for a custom size key L.
        /// </summary>
        public void SerializeToText(StreamWriter writer)
        {
            string description, size, color;

            if (Size == Settings.DefaultLayout)
                size = "";
            else
                size = Size.Key;

            if (Color == Settings.DefaultColors)
                color = "";
            else
                color = Color.Key;

            if (IconType == LocationRecord.DefaultIcon)
                description = "";
            else
                description = IconType.IconKey;

            string line = JoinFields(Name, Location.ToSerializedString(), description, size, color, Description);
            writer.WriteLine(line);
        }

        /// <summary>
        /// Joins with '|' between items, so ("a", "b", "") gives "a|b|"; a null item adds nothing
        /// between its separators.
        /// </summary>
        private string JoinFields(params string[] args)
        {
            _sb.Length = 0;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (i > 0)
                    _sb.Append('|');

                _sb.Append(arg);
            }

            return _sb.ToString();
        }

        private void SanitizeFields()
        {
            SanitizePipe(ref Name);
            SanitizePipe(ref Description);
        }

        /// <summary>
        /// Each '|' becomes ':' so user text cannot add fields to the serialized line; "A|B|C"
        /// becomes "A:B:C". The search restarts from the beginning after each replacement.
        /// </summary>
        private void SanitizePipe(ref string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                int barIndex = str.IndexOf('|');
                while (barIndex >= 0)
                {
                    str = str.Substring(0, barIndex) + ":" + str.Substring(barIndex + 1);
                    barIndex = str.IndexOf('|');
                }
            }
        }



        /// <summary>
        /// Searches every group, whether or not it is visible.
        /// </summary>
        public static CustomLocation FindClosest(Coordinate coord)
        {
            return FindClosestCore(coord, false, false);
        }

        /// <summary>
        /// Restricts the search to the controller's visible groups.
        /// </summary>
        public static CustomLocation FindClosestSelected(Coordinate coord)
        {
            return FindClosestCore(coord, true, false);
        }

        /// <summary>
        /// Also returns null at once when custom locations are hidden in settings.
        /// </summary>
        public static CustomLocation FindClosestVisible(Coordinate coord)
        {
            return FindClosestCore(coord, true, true);
        }

        /// <summary>
        /// The search radius is PixelCount.Far converted to feet at this coordinate's map scale,
        /// plus a fixed 12000 ft buffer. For example, 20 px at 100 ft per pixel gives 2000 + 12000
        /// = 14000 ft.
        /// </summary>
        private static CustomLocation FindClosestCore(Coordinate coord, bool selectedOnly, bool visibleOnly)
        {
            if (visibleOnly && !AppState.AppSettings.AreCustomLocationsShown)
                return null;

            try
            {
                Distance minDistance, radius;

                int maxDistPixels = PixelCount.Far.Value;
                var distPerPixel = AppState.Map.Projection.Map.ApproxDistancePerPixelX(coord);
                radius = Distance.FromFeet(maxDistPixels * distPerPixel.Feet);
                radius.Feet += 12000; // this is so that there's a buffer if the user is clicking on the other side of the location icon
                minDistance = Distance.MaxValue;

                CustomLocation closest = null;

                var groups = selectedOnly
                           ? Controller.Instance.VisibleGroups
                           : Controller.Instance.AllGroups;

                foreach (var group in groups)
                {
                    foreach (var cw in group.Locations)
                    {
                        // Both comparisons are strict, so on equal distances the first location
                        // found is kept. Any exception during the search is logged and treated as
                        // no match.
                        var dist = Geo.FindDistance(coord, cw.Location, false);
                        if (dist < radius)
                        {
                            if (dist < minDistance)
                            {
                                minDistance = dist;
                                closest = cw;
                            }
                        }
                    }
                }

                return closest;
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to find closest CW to", coord, ex);
                return null;
            }
        }

        /// <summary>
        /// Orders by Name using string.CompareTo, which is a culture-sensitive comparison.
        /// </summary>
        int IComparable<CustomLocation>.CompareTo(CustomLocation other)
        {
            return Name.CompareTo(other.Name);
        }



        #region Inner class: Icons

        internal partial class LocationRecord : IComparable<LocationRecord>
        {
            public const string FormatVersion = "1002";

            private string iconKey;
            public IconEntry Icon;
            private bool isLandingIcon;

            private static string indexFilePath;
            public static IconEntry DefaultIconFile;
            private static StringBuilder builder;
            internal static LocationRecord DefaultIcon;
            internal static LocationRecord ActiveDefault;
            internal static bool HasFiles;
            internal static List<LocationRecord> AllIcons;
            internal static Dictionary<string, LocationRecord> IconsByKey;
            private static List<string> fileNames;
            public static Dictionary<string, IconEntry> IconFiles;

            #region Properties

            /// <summary>
            /// Setting the key also recomputes IsLandingIcon: keys ending in "_b" or "_landing"
            /// count as landing icons, and a null key does not.
            /// </summary>
            public string IconKey
            {
                get { return iconKey; }
                set
                {
                    if (iconKey == value)
                        return;

                    iconKey = value;

                    IsLandingIcon = iconKey != null && (iconKey.EndsWith("_b") || iconKey.EndsWith("_landing"));
                }
            }

            public string DisplayName
            {
                get { return Icon.IconName; }
            }

            public bool IsLandingIcon
            {
                get { return isLandingIcon; }
                private set { isLandingIcon = value; }
            }

            #endregion

            public LocationRecord(string name)
                : this(name, name)
            { }

            /// <summary>
            /// The record key and the icon file name can differ. An unknown file name falls back to
            /// DefaultIconFile, so IconFiles must be filled before records are built.
            /// </summary>
            public LocationRecord(string name, string iconName)
            {
                IconKey = name;

                if (!IconFiles.TryGetValue(iconName, out Icon))
                    Icon = DefaultIconFile;
            }

            public override string ToString()
            {
                return "Icon(" + (IconKey == DisplayName ? IconKey : (IconKey + " / " + DisplayName)) + ")";
            }

            /// <summary>
            /// Order matters. The index path is set first, then PNG files are loaded, then the
            /// cached index is tried; if loading fails the lists are rebuilt from the files and
            /// saved. ActiveDefault is set last so it sees the final DefaultIcon.
            /// </summary>
            public static void Initialize()
            {
                indexFilePath = CustomLocation.FolderPath + StringTable.Lookup(206655);

                LoadIconFiles();

                if (!TryLoadIconFile())
                    BuildIconLists();

                ActiveDefault = DefaultIcon;
            }

            /// <summary>
            /// Expects IconFiles to already hold a dictionary, since it is cleared here rather than
            /// created.
            /// </summary>
            private static void LoadIconFiles()
            {
                IconFiles.Clear();

                var userFiles = Directory.GetFiles(CustomLocation.FolderPath, "*.png");
                HasFiles = userFiles.Length != 0;
                // User PNGs are registered before the built-in ones. Because RegisterIcons skips
                // names already present, a user file overrides a built-in icon with the same base
                // name. HasFiles is true when the user folder has any PNG.
                RegisterIcons(userFiles, true);

                var files = GetIconFiles();
                RegisterIcons(files, false);

                // If "wp_star" is missing, an entry with a null path is used as the fallback icon
                // file.
                if (!IconFiles.TryGetValue("wp_star", out DefaultIconFile))
                {
                    Log.Error("wp_star");
                    DefaultIconFile = new IconEntry(StringTable.Lookup(61993), null, false);
                }
            }

            internal static string[] GetIconFiles()
            {
                return Directory.GetFiles(Constants.ImagesDir + StringTable.Lookup(206698), "*.png");
            }

            private static void RegisterIcons(string[] files, bool isUserFile)
            {
                foreach (var fileFullPath in files)
                {
                    var name = Paths.GetBaseFileNameFromPath(fileFullPath);
                    if (IconFiles.ContainsKey(name))
                        continue;

                    var icon = new IconEntry(name, fileFullPath, isUserFile);
                    IconFiles.Add(name, icon);
                }
            }

            /// <summary>
            /// Creates one record per icon file, using the file's base name as both the key and the
            /// icon name. It then picks "wp_star" as the default and writes the index file.
            /// </summary>
            private static void BuildIconLists()
            {
                AllIcons = new List<LocationRecord>(IconFiles.Count);
                IconsByKey = new Dictionary<string, LocationRecord>(IconFiles.Count);

                foreach (var pair in IconFiles)
                {
                    var record = new LocationRecord(pair.Key, pair.Key);
                    AllIcons.Add(record);
                    IconsByKey.Add(pair.Key, record);
                }

                SelectDefaultIcon("wp_star");
                SaveIconFile();
            }

            /// <summary>
            /// An unknown key is logged and the first record is used instead. With no records at
            /// all, DefaultIcon stays null because TryGetValue clears it.
            /// </summary>
            private static void SelectDefaultIcon(string key)
            {
                if (!IconsByKey.TryGetValue(key, out DefaultIcon))
                {
                    Log.Error(StringTable.Lookup(206703), key, AllIcons.Count);

                    if (AllIcons.Count > 0)
                        DefaultIcon = AllIcons[0];
                }
            }

            /// <summary>
            /// Index layout: a version line, the default key, a record count, then that many record
            /// lines. A parse error or a duplicate key throws here and is caught, returning false,
            /// and Initialize then rebuilds the lists from the files. Malformed records are
            /// skipped, so fewer than the stated count may load.
            /// </summary>
            private static bool TryLoadIconFile()
            {
                if (!File.Exists(indexFilePath))
                    return false;

                var sr = new StreamReader(indexFilePath);
                try
                {
                    var versionOfLoadedFile = int.Parse(sr.ReadLine());
                    var defaultKey = sr.ReadLine();
                    var iconCount = int.Parse(sr.ReadLine());
                    AllIcons = new List<LocationRecord>(iconCount + 5);
                    IconsByKey = new Dictionary<string, LocationRecord>(iconCount + 5);

                    for (int i = 0; i < iconCount; i++)
                    {
                        var icon = ReadIcon(versionOfLoadedFile, sr);
                        if (icon == null)
                            continue;

                        AllIcons.Add(icon);
                        IconsByKey.Add(icon.IconKey, icon);
                    }

                    SelectDefaultIcon(defaultKey);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to load the icons file:", indexFilePath, ex);
                    return false;
                }
                finally
                {
                    sr.Close();
                    sr.Dispose();
                }
            }

            /// <summary>
            /// A record line must have two or three pipe-separated fields: the key, then the icon
            /// file name. A third field is accepted but not read.
            /// </summary>
            public static LocationRecord ReadIcon(int version, StreamReader reader)
            {
                string firstLine = reader.ReadLine();
                string[] args = firstLine.Split('|');

                if (args.Length < 2 || args.Length > 3)
                {
                    Log.Warn("Invalid icon entry:", firstLine);
                    return null;
                }

                return new LocationRecord(args[0], args[1]);
            }

            /// <summary>
            /// Sorts AllIcons in place, then overwrites the index file in the layout
            /// TryLoadIconFile reads: a version line, the default key, the count, then one record
            /// per icon. Write errors are logged, not rethrown.
            /// </summary>
            public static void SaveIconFile()
            {
                AllIcons.Sort();

                var sw = new StreamWriter(indexFilePath, false);
                try
                {
                    sw.WriteLine(StringTable.Lookup(206368));
                    sw.WriteLine(DefaultIcon.IconKey);
                    sw.WriteLine(AllIcons.Count);

                    foreach (var icon in AllIcons)
                        icon.WriteRecord(sw);
                }
                catch (Exception ex)
                {
                    Log.Error(StringTable.Lookup(206373), indexFilePath, ex);
                }
                finally
                {
                    sw.Close();
                    sw.Dispose();
                }
            }
        }

        #endregion Inner class: Icons
    }
}
