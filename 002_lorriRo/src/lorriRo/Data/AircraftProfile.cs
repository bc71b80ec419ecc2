/*
 * Holds aircraft performance profiles (speeds, climb and descent rates, fuel figures, runway
 * surfaces, colour and equipment codes), keeps them in one static list, and tracks which profile
 * is current. The static constructor builds a fallback profile from the app settings, validates
 * it, and loads the list from a line-based text file in the user directory. It then picks the
 * profile whose ID matches the saved setting and assigns Current, which writes the ID and map icon
 * back into the settings. Validate resets bad values and runs before every Serialize and after
 * every Deserialize. Serialize and Deserialize must keep the same field order, with Deserialize
 * skipping fields that older FormatVersion files lack. Slope and turn helpers turn the profile's
 * speeds and rates into geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;

using lorriRo.Application;

namespace lorriRo.Data
{
    /** This table stores a list of aircraft profiles, each with their aircraft reg, type, what fuel is being used, and what are their climb, descend, cruise speeds.
     * It is a static, global table, which is stored in the AircraftProfiles.config file of the user directory.
     */
    public class AircraftProfile
    {
        /// <summary>
        /// Initial value only: the static constructor replaces Default before other members are
        /// used, but mCurrent below captures this first instance and keeps it until Current is
        /// assigned at the end of that constructor.
        /// </summary>
        public static AircraftProfile Default = new AircraftProfile() { AircraftID = "N12345", AircraftColor = "White", SpecialEquip = "", CruiseSpeedKnots = 120, GlideRatio = 8, ClimbRateFPM = 500, DescentRateFPM = 500, FuelBurnRate = 8, FuelCapacity = 25 };
        private static AircraftProfile mCurrent = Default;

        /// <summary>
        /// Field defaults apply to every new profile, including ones Deserialize fills in only
        /// partly; Validate later replaces any value outside its allowed range.
        /// </summary>
        public int CruiseSpeedKnots = 100;
        public int ClimbSpeedKnots = 60;
        public int DescendSpeedKnots = 100;
        public double GlideRatio = 8;
        /// <summary>
        /// Zero means no best-glide speed is set; Validate keeps it at zero unless a positive value
        /// is stored.
        /// </summary>
        public int BestGlideSpeedKnots;
        public int ClimbRateFPM = 250;
        public int DescentRateFPM = 500;

        public double FuelBurnRate = 8.0F;                      // Gallons per hour
        public double ClimbBurnRate = 13.0F;                          // Gallons per hour
        public double DescentBurnRate = 5.5F;                           // Gallons per hour

        public double FuelCapacity = 25.0F;                  // Gallons

        public bool IsSelfServiceOK = true;
        public int MinRunwayLength = 700;


        public int ServiceCeiling = 20000;
        public bool AllowRunways_Hard = true;
        public bool AllowRunways_Soft = true;
        public bool AllowRunways_Frozen = true;
        /// <summary>
        /// Copied into AppSettings.PositionIcon whenever this profile becomes Current.
        /// </summary>
        public string MapIcon = ColorChooser.HomeIcon;


        /// <summary>
        /// In-memory list in file order. After LoadProfiles it is never empty, and index 0 is the
        /// fallback when no saved ID matches.
        /// </summary>
        public static readonly List<AircraftProfile> Profiles = new List<AircraftProfile>();
        /// <summary>
        /// The file name is appended straight onto Constants.UserDir with no separator added here.
        /// </summary>
        private static readonly string SavedFileFullPath = Constants.UserDir + @"AircraftProfiles.config";
        public const string SavedFileName = "AircraftProfiles.config";

        /// <summary>
        /// Written as the first line of the file. Files with a higher number are not read at all,
        /// and Deserialize reads WakeTurbulence only when a file's version is at least this value.
        /// </summary>
        public const int FormatVersion = 1009;  // This is the version number of serialization format.

        /// <summary>
        /// Set by UserSelectFromMenu and invoked once, then cleared, when the user picks a
        /// different profile from that menu.
        /// </summary>
        private static System.Action callbackOnProfileChange;


        static AircraftProfile()
        {
            // Settings give the starting figures; the fixed values below replace them when the
            // estimated speed was never set (zero).
            var settings = AppState.AppSettings;
            Default = new AircraftProfile() { AircraftID = "", AircraftColor = "", SpecialEquip = "", CruiseSpeedKnots = settings.EstimatedSpeedKnots, ClimbRateFPM = settings.TargetClimbRateFPM,
                     DescentRateFPM = settings.TargetDescentRateFPM, FuelBurnRate = settings.EstimatedFuelBurn, FuelCapacity = 25,  GlideRatio = 8 };

            if (settings.EstimatedSpeedKnots == 0)
            {
                Default.CruiseSpeedKnots = 120;
                Default.ClimbRateFPM = 500;
                Default.DescentRateFPM = 500;
                Default.FuelBurnRate = 9.0;
                Default.ClimbSpeedKnots = 70;
                Default.DescendSpeedKnots = 120;
                Default.ClimbBurnRate = 14.5;
                Default.DescentBurnRate = 6.3;
            }
            // Brings settings values into range, e.g. a target climb rate of 0 becomes 250.
            Default.Validate();

            // LoadProfiles adds Default itself when the file is missing, empty or unreadable, so
            // Profiles[0] always exists below.
            LoadProfiles();
            if (Profiles.Count > 0)
                Default = Profiles[0];
            // With a saved ID, the first profile with an equal AircraftID wins; if none matches,
            // Default stays Profiles[0].
            if (!string.IsNullOrEmpty(settings.AircraftProfileID))
            {
                foreach (AircraftProfile item in Profiles)
                    if (item.AircraftID == settings.AircraftProfileID)
                    {
                        Default = item;
                        break;
                    }             
            }
            else
            {
                // LoadProfiles has already made the list non-empty, so this branch mainly writes
                // the file, creating it on a first run.
                if (Profiles.Count == 0)
                    Profiles.Add(Default);
                SaveProfiles();
            }

            // Assigning through the property, not mCurrent, pushes the icon and ID into the app
            // settings.
            Current = Default;
        }

        public static AircraftProfile Current
        {
            get { return mCurrent; }
            set
            {
                // A null profile is stored but leaves the settings untouched.
                mCurrent = value;
                if (value != null)
                {
                    AppState.AppSettings.PositionIcon = value.MapIcon;
                    // Settings are saved only when the ID actually changes, so reassigning the
                    // same profile costs no write.
                    if (AppState.AppSettings.AircraftProfileID != value.AircraftID)
                    {
                        AppState.AppSettings.AircraftProfileID = value.AircraftID;
                        AppState.AppSettings.Save();
                    }
                }
            }
        }

        public string AircraftID = "";

        /// <summary>
        /// Reads and writes go through AircraftDescription, which creates an empty Info on first
        /// use, so this never goes through a null description.
        /// </summary>
        public string AircraftType { get { return AircraftDescription.ICAOCode; } set { AircraftDescription.ICAOCode = value; } }

        public List<string> AircraftColors = new List<string>();


        /** This string can be either empty, or contain one or more aircraft colors/letters, separated by a / (slash).  */
        public string AircraftColor
        {
            get
            {
                if (AircraftColors.Count == 0)
                    return "";
                mStringBuilder.Length = 0;
                foreach (string code in AircraftColors)
                {
                    if (mStringBuilder.Length > 0)
                        mStringBuilder.Append('/');
                    mStringBuilder.Append(code);
                }
                return mStringBuilder.ToString();
            }
            set
            {
                if (AircraftColors != null)
                    AircraftColors.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    var split = value.Split(new char[] { '/' });
                    AircraftColors.AddRange(split);
                }
            }
        }

        /// <summary>
        /// Codes starting with "*" never count as selected. Anything from the first space on is
        /// dropped before the lookup, so "W White" checks "W"; a leading space (index 0) is not
        /// trimmed.
        /// </summary>
        public bool IsColorSelected(string code)
        {
            if (code.StartsWith("*"))
                return false;
            int i = code.IndexOf(' ');
            if (i > 0)    code = code.Substring(0, i);

            return AircraftColors.Contains(code);
        }


        /// <summary>
        /// Plain storage; ToggleSpecialEquip clears it when the RNAV eligible code is removed.
        /// </summary>
        public string SpecialEquip_PBN
        {
            get => _SpecialEquip_PBN;
            set { _SpecialEquip_PBN = value;  }
        }

        private string _SpecialEquip_PBN = "";

        public List<string> SpecialEquipList = new List<string>(4);

        /// <summary>
        /// One builder shared by the AircraftColor and SpecialEquip getters; each getter resets its
        /// length before use.
        /// </summary>
        StringBuilder mStringBuilder = new StringBuilder();
        /// <summary>
        /// The getter joins the list with '/'. The setter clears the list and re-parses the string,
        /// so it also serves as the copy path in AddNewProfile.
        /// </summary>
        public string SpecialEquip
        {
            get
            {
                if (SpecialEquipList == null || SpecialEquipList.Count == 0)
                    return "";

                mStringBuilder.Length = 0;
                foreach (var s in SpecialEquipList)
                {
                    if (mStringBuilder.Length > 0)
                        mStringBuilder.Append('/');
                    mStringBuilder.Append(s);
                }

                return mStringBuilder.ToString();
            }
            set
            {
                var SpecialEquipList = this.SpecialEquipList;
                if (SpecialEquipList != null)
                    SpecialEquipList.Clear();
                else
                    return;

                if (string.IsNullOrEmpty(value))
                    return;
                
                // Any value starting with "*" or containing a capital N anywhere collapses to the
                // single code "*", e.g. "G/N" stores ["*"].
                if (value.StartsWith("*") || value.Contains("N"))
                {
                    SpecialEquipList.Add("*");
                }
                else
                {
                    int index = 0;
                    while (true)
                    {
                        int slash = value.IndexOf('/', index);
                        if (slash < 0)
                        {
                            // No slash was found anywhere, so the whole value is stored as one
                            // code without the PBN prefix check.
                            if (index == 0)
                            {
                                SpecialEquipList.Add(value);
                                break;
                            }
                            // The last piece after the final slash is added without the prefix
                            // check; only earlier pieces are filtered, e.g. "G/PBN1/R" stores
                            // ["G", "R"].
                            SpecialEquipList.Add(value.Substring(index));
                            break;
                        }
                        string code = value.Substring(index, slash - index);
                        // Codes with the PBN prefix are kept out of the list; they are held
                        // separately in SpecialEquip_PBN.
                        if (!code.StartsWith(Aircraft.RNAV_Navigation_Prefix))
                            SpecialEquipList.Add(code);
                        // The scan resumes just past the slash, so each code runs up to the next
                        // slash. For "A/B/C" the codes read are "A", "B" and "C".
                        index = slash + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Trims at the first space like IsColorSelected, but has no "*" exclusion.
        /// </summary>
        public bool IsSpecialEquipSelected(string code)
        {
            int index = code.IndexOf(' ');
            if (index > 0)    code = code.Substring(0, index);
            return SpecialEquipList.Contains(code);
        }

        public void ToggleSpecialEquip(string code)
        {
            // When the list is exactly "*" or the joined string starts with the PBN prefix, the
            // list is emptied first, so the toggle starts from a clean set.
            string mBackup = SpecialEquip;
            if (mBackup == "*" || mBackup.StartsWith(Aircraft.RNAV_Navigation_Prefix))
                SpecialEquipList.Clear();
            
            if (SpecialEquipList.Contains(code))
            {
                SpecialEquipList.Remove(code);
                // Dropping the RNAV eligible code also clears the stored PBN string, so the two
                // stay consistent.
                if (code == Aircraft.RNAV_Navigation_Eligible)
                    SpecialEquip_PBN = "";
            }
            else
            {
                // Adding "*" removes every other code, so "*" stands alone after being toggled on.
                if (code == "*")
                    SpecialEquipList.Clear();
                SpecialEquipList.Add(code);
            }
        }

        public string _surveilEquip;

        public string SurveilEquip
        {
            get { return _surveilEquip; }
            set { _surveilEquip = value; }
        }

        /// <summary>
        /// Example result: "N12345 ( C172 )"; the type part is empty when no ICAO code is set.
        /// </summary>
        public string DisplayName { get { return AircraftID + " ( " + AircraftType + " )"; } }

        public FlightPlan.AircraftType.Info AircraftDescription
        {
            get {
                if (_AircraftDescription == null)
                    _AircraftDescription = new FlightPlan.AircraftType.Info();
                return _AircraftDescription;
            }
            set { _AircraftDescription = value; }
        }
        private FlightPlan.AircraftType.Info _AircraftDescription;

        public FuelTypeOption FuelType = FuelTypeOption.Default_100LL;
        public bool AllowRunways_Water = false;
        public string WakeTurbulence;


        /// <summary>
        /// Any option other than 100LL and Jet A, currently only Any, falls to the default branch.
        /// </summary>
        public static string FuelOptionDisplayName(FuelTypeOption option)
        {
            switch (option)
            {
                case FuelTypeOption.Default_100LL: return Aircraft.FuelType_68;
                case FuelTypeOption.JetA: return Aircraft.FuelType_4;
                default: return Aircraft.FuelType_3;
            }
        }

        /// <summary>
        /// Reverses FuelOptionDisplayName for its three strings; any other string, including null,
        /// maps to 100LL.
        /// </summary>
        public static FuelTypeOption ConvertStringToFuelTypeOption(string enumStr)
        {
            if (enumStr == Aircraft.FuelType_68)
                return FuelTypeOption.Default_100LL;
            if (enumStr == Aircraft.FuelType_4)
                return FuelTypeOption.JetA;
            if (enumStr == Aircraft.FuelType_3)
                return FuelTypeOption.Any;

            return FuelTypeOption.Default_100LL;
        }


        /// <summary>
        /// Returns vertical feet per minute divided by horizontal feet per minute at climb speed.
        /// For example, 60 knots covers one nautical mile (about 6076 ft) per minute, so 500 fpm
        /// gives about 0.082.
        /// </summary>
        public float GetClimbSlope(Waypoint wp)
        {
            Distance PerSecondClimbRateDist = Speed.FromKnots(ClimbSpeedKnots).ToDistancePerMinute();
            int horzFt = PerSecondClimbRateDist.Feet;
            // A waypoint's own climb rate replaces the profile rate whenever a waypoint is given.
            int vertFt = (wp != null)
                ? wp.ClimbRateFPM
                : ClimbRateFPM;
            if (wp != null && wp.ProcedureOwner != null)
            {
                // A procedure's vertical rate can only raise the climb rate, never lower it.
                if (wp.ProcedureOwner.VerticalRateFPM > vertFt)
                    vertFt = wp.ProcedureOwner.VerticalRateFPM;
            }
            return (float)vertFt / horzFt;
        }



        /// <summary>
        /// Same ratio as GetClimbSlope but at descend speed, and with no procedure override. The
        /// result is a positive number.
        /// </summary>
        public float GetDescentSlope(Waypoint wp)
        {
            int horzFt;
            {
                Speed PerSecondSpeed = Speed.FromKnots(DescendSpeedKnots);
                Distance PerSecondDistance = PerSecondSpeed.ToDistancePerMinute();
                horzFt = PerSecondDistance.Feet;
            }
            int numerator = (wp != null) ? wp.DescentRateFPM : DescentRateFPM;
            return (float)numerator / horzFt;
        }

        public string RunwayTypes
        {
            get
            {
                string allowedruns = "";

                if (AllowRunways_Hard)
                    allowedruns += Aircraft.SURFACE_PAVED + ", ";
                if (AllowRunways_Soft)
                    allowedruns += Aircraft.SURFACE_SOFT + ", ";
                if (AllowRunways_Frozen)
                    allowedruns += Aircraft.SURFACE_SNOW + ", ";
                if (AllowRunways_Water)
                    allowedruns += Aircraft.SURFACE_WATER + ", ";
                if (allowedruns == "")
                    allowedruns = "None!";

                // Every entry ends with ", ", so the last two characters are removed, e.g. Hard
                // and Soft allowed gives "Hard, Soft".
                return allowedruns.Substring(0, allowedruns.Length - 2);
            }
        }


        /// <summary>
        /// Stored in the profile file by name through ToString and parsed back by name in
        /// Deserialize.
        /// </summary>
        public enum FuelTypeOption { Default_100LL, JetA, Any }

        /// <summary>
        /// Equipment codes, fuel names and runway surface names used by the profile. The RNAV code
        /// is the one the profile form toggles when a PBN code is chosen.
        /// </summary>
        private static class Aircraft
        {
            public static readonly string RNAV_Navigation_Eligible = StringTable.Lookup(46216);
            public const string RNAV_Navigation_Prefix = "PBN";
            public const string FuelType_68 = "100LL";
            public const string FuelType_4 = "Jet A";
            public const string FuelType_3 = "Any";
            public const string SURFACE_PAVED = "Hard";
            public const string SURFACE_SOFT = "Soft";
            public const string SURFACE_SNOW = "Frozen";
            public const string SURFACE_WATER = "Water";
        }



        /// <summary>
        /// If user profile has crazy values, like climb rate being negative 2 or speed being 0, then we need to adjust them to proper values.
        /// </summary>
        public void Validate()
        {
            // With the replace flag set, an out-of-range value is swapped for the fallback rather
            // than clamped, e.g. a cruise speed of 0 becomes 100.
            CruiseSpeedKnots = ValidateVariable(CruiseSpeedKnots, 10, 9999, 100, true);
            ClimbSpeedKnots = ValidateVariable(ClimbSpeedKnots, 10, 9999, 100, true);
            DescendSpeedKnots = ValidateVariable(DescendSpeedKnots, 10, 9999, 100, true);

            // A zero or negative best-glide speed is treated as not set and stored as 0; only
            // positive values are range-checked.
            if (BestGlideSpeedKnots > 0)
                BestGlideSpeedKnots = ValidateVariable(BestGlideSpeedKnots, 10, 9999, 70, true);
            else
                BestGlideSpeedKnots = 0;

            // The only clamped field: 0 becomes 0.1 and 150 becomes 99.9.
            GlideRatio = ValidateVariable(GlideRatio, 0.1, 99.9, 8.0, false);

            ClimbRateFPM = ValidateVariable(ClimbRateFPM, 10, 9999, 250, true);
            DescentRateFPM = ValidateVariable(DescentRateFPM, 10, 9999, 500, true);

            // The climb speed was range-checked above, so the minimum below is based on at least
            // 10 knots.
            Speed climbSpeed = Speed.FromKnots(ClimbSpeedKnots);
            Distance ClimbPerMinute = climbSpeed.ToDistancePerMinute();
            // The minimum rate is one hundredth of the horizontal feet flown per minute, about a
            // 1% gradient; at 60 knots (about 6076 ft/min) the floor is 60 fpm.
            int MinimumDefaultClimb = ClimbPerMinute.Feet / 100;

            if (ClimbRateFPM < MinimumDefaultClimb)
                ClimbRateFPM = MinimumDefaultClimb;

            Speed cSpeed = Speed.FromKnots(DescendSpeedKnots);

            Distance PerMinuteSpeed = cSpeed.ToDistancePerMinute();  // How far will this slide in a minute?
            int MiniumumDefaultDescend = PerMinuteSpeed.Feet / 100;  

            // The same 1% floor applies to descent, based on the descend speed.
            if (DescentRateFPM < MiniumumDefaultDescend)
                DescentRateFPM = MiniumumDefaultDescend;

            FuelBurnRate = ValidateVariable(FuelBurnRate, 0.2, 9999, 8.0, true);

            ClimbBurnRate = ValidateVariable(ClimbBurnRate, 0.2, 9999, 13.0, true);
            DescentBurnRate = ValidateVariable(DescentBurnRate, 0.2, 9999, 5.5, true);
            FuelCapacity = ValidateVariable(FuelCapacity, 0.5, 99999, 25.0, true);

            MinRunwayLength = ValidateVariable(MinRunwayLength, 5, 50000, 700, true);
            // An out-of-range ceiling resets to 15000, not to the 20000 field default.
            ServiceCeiling = ValidateVariable(ServiceCeiling, 100, 99999, 15000, true);
        }


        /// <summary>
        /// With useDefaultIfOutOfRange false the value is clamped into [min, max]; otherwise any
        /// value outside the range is replaced whole by the fallback.
        /// </summary>
        private int ValidateVariable(int val, int min, int max, int ifWorthlessUseThis, bool useDefaultIfOutOfRange)
        {
            if (!useDefaultIfOutOfRange)
                return MathUtil.Clamp(val, min, max);
            if (val < min || val > max)
            {
                return ifWorthlessUseThis;
            }
            return val;
        }

        private double ValidateVariable(double val, double min, double max, double ifWorthlessUseThis, bool useDefaultIfOutOfRange)
        {
            if (!useDefaultIfOutOfRange)
                return MathUtil.Clamp(val, min, max);
            if (val < min || val > max)
            {
                return ifWorthlessUseThis;
            }
            return val;
        }



        /// <summary>
        /// Multiplier from knots to the user's distance unit: 1 for nautical miles, 1.15077945 for
        /// statute miles, else 1.852 for kilometres. For example, 120 knots shows as about 138.1
        /// mph or 222.2 km/h.
        /// </summary>
        public static double GetCruiseSpeedConversionFactor()
        {
            if (AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.NauticalMiles)
                return 1;
            return AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles
                ? 1.15077945
                : 1.852;
        }



        /// <summary>
        /// Builds a popup whose first item shows the current profile and opens the settings form. A
        /// radio item follows for each profile in list order, and the last item opens the form in
        /// create mode.
        /// </summary>
        public static void UserSelectFromMenu(IForm owner, System.Action callback)
        {
            callbackOnProfileChange = callback;

            PopupMenu menu = new PopupMenu("Select Aircraft Profile", Coordinate.Null, Platform.Instance.MousePosition, owner);
            menu.AddItem("Aircraft ID: " + Current.AircraftID + " ( " + Current.AircraftType + " )", menu.ForwardImgPath, delegate { AppServices.AppSettings.ShowForm(null, false); });
            menu.HighlightLastItem();

            List<AircraftProfile>.Enumerator A = Profiles.GetEnumerator();

            while (A.MoveNext())
            {
                AircraftProfile Item = A.Current;
                menu.AddItem<AircraftProfile>(Item.DisplayName, menu.RadioImage(Item == Current), Item, delegate(Coordinate coord, System.Drawing.Point screen, AircraftProfile profile)
                {
                    // Picking the already current profile returns early, leaving the stored
                    // callback in place until the next menu call overwrites it.
                    if (Current == profile)
                        return;

                    // The switch takes effect before the question is asked; answering No opens the
                    // settings form and does not undo the change.
                    Current = profile;
                    if (callbackOnProfileChange != null)
                        callbackOnProfileChange.Invoke();
                    callbackOnProfileChange = null;

                    var newProfile = Current;
                    iMessageBox.HighlightButtonIndex = 2;
                    iDialogResult result = iMessageBox.ShowModal(null, "Change aircraft profile from " + newProfile.AircraftID + " ( " + newProfile.AircraftDescription.ICAOCode + " / " + newProfile.AircraftDescription.Manufacturer + " ) to ... ?", "Switching Planes!", iMessageBox.Buttons.YesNo, null, "Keep this profile");
                    if (result == iDialogResult.No)
                        AppServices.AppSettings.ShowForm(null, false);
                });
            }

            menu.AddItem("Create NEW and Go Edit Profile.", null, delegate { AppServices.AppSettings.ShowForm(null, true); });
            menu.Show();
        }


        /// <summary>
        /// Copies every setting of Current except the ID, which starts empty. The description is
        /// rebuilt as a new Info, and colours and equipment go through the string setters into
        /// fresh lists, so nothing is shared with the source.
        /// </summary>
        public static void AddNewProfile()
        {
            AircraftProfile source = Current;
            AircraftProfile profile = new AircraftProfile()
            {
                AircraftID = "",
                AircraftColor = source.AircraftColor,
                AircraftDescription = new FlightPlan.AircraftType.Info(source.AircraftDescription.ICAOCode, source.AircraftDescription.Manufacturer, source.AircraftDescription.Model),
                SpecialEquip = source.SpecialEquip,
                SpecialEquip_PBN = source.SpecialEquip_PBN,
                SurveilEquip = source.SurveilEquip,
                CruiseSpeedKnots = source.CruiseSpeedKnots,
                GlideRatio = source.GlideRatio,
                BestGlideSpeedKnots = source.BestGlideSpeedKnots,
                ClimbRateFPM = source.ClimbRateFPM,
                DescentRateFPM = source.DescentRateFPM,
                ClimbSpeedKnots = source.ClimbSpeedKnots,
                DescendSpeedKnots = source.DescendSpeedKnots,
                ClimbBurnRate = source.ClimbBurnRate,
                DescentBurnRate = source.DescentBurnRate,
                FuelBurnRate = source.FuelBurnRate,
                FuelCapacity = source.FuelCapacity,
                FuelType = source.FuelType,
                IsSelfServiceOK = source.IsSelfServiceOK,
                WakeTurbulence = source.WakeTurbulence,
                MinRunwayLength = source.MinRunwayLength,
                ServiceCeiling = source.ServiceCeiling,
                AllowRunways_Hard = source.AllowRunways_Hard,
                AllowRunways_Soft = source.AllowRunways_Soft,
                AllowRunways_Frozen = source.AllowRunways_Frozen,
                AllowRunways_Water = source.AllowRunways_Water,
                MapIcon = source.MapIcon,
            };

            // Making the blank-ID profile current also stores an empty ID in the app settings.
            Current = profile;
            Profiles.Add(profile);
            SaveProfiles();
        }


        /// <summary>
        /// File layout: a version line, a count line, then count records in Serialize order. A file
        /// with a newer version is logged and skipped.
        /// </summary>
        public static void LoadProfiles()
        {
            Profiles.Clear();

            StreamReader sr = null;
            try
            {
                var path = SavedFileFullPath;
                if (Utilities.Paths.FileExists(path))
                {
                    sr = new StreamReader(path);
                    int version = int.Parse(sr.ReadLine());
                    if (version > FormatVersion)
                    {
                        Log.Error("Aircraft profile file '{0}' has bad version number = '{1}'.  Only reading {2}.", SavedFileFullPath, version, FormatVersion);
                    }
                    else
                    {
                        int count = int.Parse(sr.ReadLine());
                        for (int i = 0; i < count; i++)
                        {
                            // Deserialize catches its own errors, so a bad record yields a
                            // validated partial profile and reading moves on to the next one.
                            AircraftProfile profile = Deserialize(sr, version);
                            Profiles.Add(profile);
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception e)
            {
                // Profiles read before the failure stay in the list.
                Log.Error("Aircraft profile file '{0}' could not be loaded.  Reason = {1}", SavedFileFullPath, e);
            }
            finally
            {
                if (sr != null) sr.Close();
            }

            // Guarantees at least one profile so Profiles[0] is always valid.
            if (Profiles.Count == 0)
                Profiles.Add(Default);
        }


        public static void SaveProfiles()
        {
            // While the app is busy the save is rescheduled one second later, repeating until it
            // can run; this early return skips the map refresh.
            if (AppCore.IsBusy)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), SaveProfiles);
                return;
            }

            StreamWriter sw = null;
            try
            {
                // Overwrites the whole file each time rather than appending.
                sw = new StreamWriter(SavedFileFullPath, append: false);

                sw.WriteLine(FormatVersion);
                

                sw.WriteLine(Profiles.Count);
                foreach (AircraftProfile profile in Profiles)
                {
                    // Serialize validates each profile first, so saving can change values held in
                    // memory.
                    profile.Serialize(sw);
                }
                sw.Close();
            }
            catch (Exception e)
            {
                Log.Error("Aircraft profile file '{0}' could not be saved, of {1} profiles.  Reason = {2}", SavedFileFullPath, Profiles.Count, e);
            }
            finally
            {
                if (sw != null) sw.Close();
                // The map is refreshed even when the save failed.
                AppState.MapEventRouter.Refresh();
            }
        }

        public override string ToString()
        {
            return "AircraftProfile:  " + AircraftID + "  " + AircraftType + "";
        }


        public void Serialize(TextWriter writer)
        {
            string FuelTypeStr;
            // Values are validated before writing, so the file only ever holds in-range figures.
            Validate();

            writer.WriteLine(AircraftID);
            // Despite the variable name, this line holds the aircraft description text, which
            // Deserialize passes to the Info constructor.
            FuelTypeStr = AircraftDescription.ToString();
            writer.WriteLine(FuelTypeStr);
            writer.WriteLine(AircraftColor);
            writer.WriteLine(SpecialEquip);
            writer.WriteLine(SpecialEquip_PBN);

            writer.WriteLine(CruiseSpeedKnots);
            // Deserialize parses these doubles with AppState.AppCulture, so the writer's number
            // format must agree with that culture.
            writer.WriteLine(GlideRatio);
            writer.WriteLine(BestGlideSpeedKnots);
            writer.WriteLine(ClimbRateFPM);
            writer.WriteLine(DescentRateFPM);
            writer.WriteLine(FuelBurnRate);

            writer.WriteLine(FuelCapacity);
            writer.WriteLine(FuelType.ToString());
            writer.WriteLine(IsSelfServiceOK);
            writer.WriteLine(MinRunwayLength);
            writer.WriteLine(ServiceCeiling);
            writer.WriteLine(AllowRunways_Hard);
            writer.WriteLine(AllowRunways_Soft);
            writer.WriteLine(AllowRunways_Frozen);
            writer.WriteLine(AllowRunways_Water);
            writer.WriteLine(MapIcon);

            writer.WriteLine(SurveilEquip);
            writer.WriteLine(ClimbSpeedKnots);
            writer.WriteLine(DescendSpeedKnots);
            writer.WriteLine(ClimbBurnRate);
            writer.WriteLine(DescentBurnRate);
            writer.WriteLine(WakeTurbulence);
        }

        /// <summary>
        /// Reads lines in Serialize order, with fields added in later formats read only when
        /// formatVersion is high enough. Any exception is logged, and the profile keeps what was
        /// read plus its field defaults before Validate runs.
        /// </summary>
        public static AircraftProfile Deserialize(TextReader reader, int formatVersion)
        {
            string fType = default;
            var aPro = new AircraftProfile();
            try
            {
                aPro.AircraftID = reader.ReadLine(); 
                aPro.AircraftDescription = new FlightPlan.AircraftType.Info(reader.ReadLine());

                aPro.AircraftColor = reader.ReadLine();
                aPro.SpecialEquip = reader.ReadLine();
                // The PBN line exists only from format 1005 on; GlideRatio needs more than 1001
                // and BestGlideSpeedKnots needs at least 1008.
                if (formatVersion >= 1005)
                    aPro.SpecialEquip_PBN = reader.ReadLine();
                aPro.CruiseSpeedKnots = int.Parse(reader.ReadLine());
                if (formatVersion > 1001)
                    aPro.GlideRatio = double.Parse(reader.ReadLine(), AppState.AppCulture);
                if (formatVersion >= 1008)
                    aPro.BestGlideSpeedKnots = int.Parse(reader.ReadLine(), AppState.AppCulture);
                aPro.ClimbRateFPM = int.Parse(reader.ReadLine());

                aPro.DescentRateFPM = int.Parse(reader.ReadLine());
                aPro.FuelBurnRate = double.Parse(reader.ReadLine(), AppState.AppCulture);
                aPro.FuelCapacity = double.Parse(reader.ReadLine(), AppState.AppCulture);
                fType = reader.ReadLine();
                aPro.FuelType = (FuelTypeOption)Utilities.Enums.Parse(typeof(FuelTypeOption), fType);
                aPro.IsSelfServiceOK = bool.Parse(reader.ReadLine());
                aPro.MinRunwayLength = int.Parse(reader.ReadLine());
                aPro.ServiceCeiling = int.Parse(reader.ReadLine());
                aPro.AllowRunways_Hard = bool.Parse(reader.ReadLine());
                aPro.AllowRunways_Soft = bool.Parse(reader.ReadLine());
                aPro.AllowRunways_Frozen = bool.Parse(reader.ReadLine());
                aPro.AllowRunways_Water = bool.Parse(reader.ReadLine());
                aPro.MapIcon = reader.ReadLine();
                
                
                if (formatVersion > 1002)
                    aPro.SurveilEquip = reader.ReadLine();

                // Files older than 1004 have their equipment strings cleared even though they were
                // read above.
                if (formatVersion < 1004)
                {
                    aPro.SpecialEquip = "";
                    aPro.SpecialEquip_PBN = "";
                    aPro.SurveilEquip = "";
                }

                if (formatVersion >= 1007)
                {    
                    aPro.ClimbSpeedKnots = int.Parse(reader.ReadLine());
                    aPro.DescendSpeedKnots = int.Parse(reader.ReadLine());
                    aPro.ClimbBurnRate = double.Parse(reader.ReadLine());
                    aPro.DescentBurnRate = double.Parse(reader.ReadLine());
                }
                else // If the file is from older versions, the climb/descent speeds and burn rates were not stored, so we need to set defaults.
                    aPro.SetDefaultClimbDescendDefaults();
                
                // WakeTurbulence is read only for the current format; older files leave it null.
                if (formatVersion >= FormatVersion)
                    aPro.WakeTurbulence = reader.ReadLine();
            }
            catch (Exception e)
            {
                Log.Error("ERROR: While trying to read in an aircraft profile!  Reason = {0}", e);
            }
            aPro.Validate();
            return aPro;
        }


        public AircraftProfile()
        {
            // Everything is initialized on their decleration, above.  Thus C# will automatically construct that every creation.
        }

        /// <summary>
        /// Derives climb and descent figures from cruise values. For example, cruise 120 knots at 9
        /// gph gives climb 72 knots, descend 120 knots, climb burn 14.4 gph and descent burn 6.3
        /// gph.
        /// </summary>
        public void SetDefaultClimbDescendDefaults()
        {
            ClimbSpeedKnots = (int)Math.Round(CruiseSpeedKnots * 0.6);
            DescendSpeedKnots = CruiseSpeedKnots;
            ClimbBurnRate = Math.Round(FuelBurnRate * 1.6, 1);
            DescentBurnRate = Math.Round(FuelBurnRate * 0.7, 1);
        }

        public Distance FindTurnDiameter()
        {
            // With the 200-knot cap, the integer product below stays at most 20,736,000, well
            // within int range.
            int CruiseSpeed = CruiseSpeedKnots;
            if (CruiseSpeed > 200)
                CruiseSpeed = 200;
            // Multiplication runs before the shift, so the product is divided by 1024 and then
            // scaled by 2/π. At 120 knots: 12,441,600 >> 10 = 12150, and 12150 × 0.6366 truncates
            // to 7734.
            int turndist = (int)((CruiseSpeed * 1728 * 60 >> 10) * (2 / Math.PI));
            // Adding one foot keeps the result from ever being zero; the 120-knot example gives
            // 7735 ft.
            turndist += 1;
            return Distance.FromFeet(turndist);
        }

        public Distance FindTurnRadius()
        {
            // Halves the diameter with an integer shift, so 7735 ft gives 3867 ft.
            return Distance.FromFeet(FindTurnDiameter().Feet >> 1);
        }

        public Distance FindTurnDist(int turnDeg)    // IN degrees.
        {
            // Left and right turns of the same size give the same distance.
            if (turnDeg < 0)
                turnDeg *= -1;

            // Converts degrees to hours at this rate: 90° gives 1/120 hour (30 seconds).
            double turnHours = turnDeg * (1 / 10800.0);
            // Uses the uncapped cruise speed, unlike FindTurnDiameter. At 120 knots a 90° turn
            // covers 1 nm × 2/π, about 0.64 nm.
            return Distance.FromNauticalMiles(CruiseSpeedKnots * turnHours * (2 / Math.PI));

        }

    }
}
