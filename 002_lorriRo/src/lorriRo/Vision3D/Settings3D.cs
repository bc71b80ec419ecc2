/*
 * Holds the options for the 3D view, saves them as a short token string in
 * AppState.AppSettings.View3DSettings, and provides the popup menus that edit them. The static
 * constructor loads the shared Instance from that string. LoadFromString splits it on ';' and
 * hands each piece through ParseEntry to ApplyToken. SaveToString walks the fields in a fixed
 * order and writes only values that differ from a default-constructed instance. In the nested UI
 * class, each handler changes a field on Instance, calls ApplyChanges to rebuild the renderer or
 * its content and save, then reopens the menu it came from at a remembered location.
 */
#region

using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using lorriRo.Application;
using lorriRo.SerialDevices;
using static lorriRo.Utilities;

#endregion

namespace lorriRo.Vision3D {
    public class Settings3D {
        /// <summary>
        /// Each member name is the key written into the settings string, and ParseEntry turns key
        /// text back into a member, so renaming a member makes stored entries with the old name
        /// fail to load. YS, OSS, OSF, RS, HFpDL, TrSz, TrT, RWC, RLT and RBS carry '=number'; HRd,
        /// SRv, HFp, HRR, HTr and DFs are bare flags.
        /// </summary>
        public enum Token : int {
            /// <summary>
            /// ParseEntry starts from this value and never passes it to ApplyToken, so an entry
            /// that resolves to it is ignored, and a failed name parse is logged with it.
            /// </summary>
            _None,
            YS,
            OSS,
            OSF,
            RS,
            HRd,
            SRv,
            HFp,
            HFpDL,
            HTr,
            TrSz,
            TrT,
            DFs,
            RWC,
            RLT,
            RBS,
            HRR,

            ZZZ // keep this last! Cannot be used, only for enough space in string[]
        }


        /// <summary>
        /// These initial values are also the save defaults, since SaveToString compares against a
        /// new instance; changing one changes which values are left out of the saved string.
        /// </summary>
        public float YScale = 1;
        public Size OverlaySizeSplit = Size.Medium;
        public Size OverlaySizeFull = Size.Large;
        public Speed RenderSpeed = Speed.Medium;
        /// <summary>
        /// The flag tokens record only the opposite of these initial values (HRd means ShowRoads is
        /// false, SRv means ShowRealviews is true), and a missing flag leaves the initial value in
        /// place, so these initializers and the flag handling in ApplyToken and _SaveToString must
        /// agree.
        /// </summary>
        public bool ShowRoads = true;
        public bool ShowTraffic = true;
        public bool ShowRoute = true;
        public bool ShowRouteRails = true;
        public DropLinesMode ShowRouteDropLines = DropLinesMode.Lines;
        public Width RouteWidthCruise = Width.Narrow;
        public Width RouteLineThickness = Width.Medium;
        public Spacing RouteBoxSpacing = Spacing.Medium;
        public Size TrafficSize = Size.Medium;
        public Amount TrafficThrob = Amount.Medium;
        public bool ShowRealviews;
        public bool DefaultToFullscreen;
        /// <summary>
        /// The shared settings object that the UI handlers and ApplyChanges read and write; the
        /// static constructor fills it from AppSettings.
        /// </summary>
        public static Settings3D Instance;

        /// <summary>
        /// Filled by the static constructor with each Token name, indexed by its numeric value,
        /// from _None up to the member before ZZZ.
        /// </summary>
        private static readonly string[] tokenNames;
        /// <summary>
        /// Default-constructed reference that SaveToString compares each field against.
        /// </summary>
        private static readonly Settings3D defaults;
        /// <summary>
        /// Shared output buffer; AppendValue and AppendFlag write into it directly and use its
        /// length to decide whether a ';' separator is needed.
        /// </summary>
        private static readonly StringBuilder saveBuilder;

        /// <summary>
        /// Sets the field for one parsed entry. Numbers are read with int.Parse and cast without
        /// checking them against the enum's members, and the byte casts keep only the low eight
        /// bits, so "260" becomes 4. An empty value makes int.Parse throw a FormatException, which
        /// ParseEntry catches and logs. Flag tokens ignore the value and set the non-default state.
        /// </summary>
        private void ApplyToken(Token token, string value) {
            byte t;

            switch(token){
                case Token.YS:
                    // float.Parse uses the current culture, as does the float text that
                    // AppendValue writes, so YS round-trips as long as the culture stays the same.
                    YScale = float.Parse(value);
                    break;

                case Token.RWC:
                    t = (byte) int.Parse(value);
                    RouteWidthCruise = (Width) t;
                    break;

                case Token.RLT:
                    t = (byte) int.Parse(value);
                    RouteLineThickness = (Width) t;
                    break;

                case Token.RBS:
                    // Spacing is int-backed, so it is cast straight from the parsed int with no
                    // byte step.
                    RouteBoxSpacing = (Spacing) int.Parse(value);
                    break;

                case Token.OSS:
                    t = (byte) int.Parse(value);
                    OverlaySizeSplit = (Size) t;
                    break;

                case Token.OSF:
                    t = (byte) int.Parse(value);
                    OverlaySizeFull = (Size) t;
                    break;

                case Token.RS:
                    t = (byte) int.Parse(value);
                    RenderSpeed = (Speed) t;
                    break;

                case Token.HRd:
                    ShowRoads = false;
                    break;

                case Token.SRv:
                    ShowRealviews = true;
                    break;

                case Token.HFp:
                    ShowRoute = false;
                    break;

                case Token.HRR:
                    ShowRouteRails = false;
                    break;

                case Token.HFpDL:
                    ShowRouteDropLines = (DropLinesMode) int.Parse(value);
                    break;

                case Token.HTr:
                    ShowTraffic = false;
                    break;

                case Token.TrSz:
                    t = (byte) int.Parse(value);
                    TrafficSize = (Size) t;
                    break;

                case Token.TrT:
                    t = (byte) int.Parse(value);
                    TrafficThrob = (Amount) t;
                    break;

                case Token.DFs:
                    DefaultToFullscreen = true;
                    break;

                // ZZZ and any token without a case are ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes each setting in a fixed order. Values are skipped when they equal the matching
        /// field of ds, and flags are written only in their non-default state. Output goes to the
        /// static saveBuilder through the Append helpers. Example: with only RouteWidthCruise set
        /// to Wide and ShowRoads off, the buffer ends up as "RWC=4;HRd".
        /// </summary>
        public void _SaveToString(StringBuilder sb, Settings3D ds) {
            AppendValue(Token.YS, YScale, ds.YScale);
            // Enums are cast to their numeric type before boxing, so the saved text is a number
            // rather than a member name; reordering an enum's members therefore changes what
            // already stored numbers mean.
            AppendValue(Token.RWC, (byte) RouteWidthCruise, (byte) ds.RouteWidthCruise);
            AppendValue(Token.RLT, (byte) RouteLineThickness, (byte) ds.RouteLineThickness);
            AppendValue(Token.RBS, (int) RouteBoxSpacing, (int) ds.RouteBoxSpacing);
            AppendValue(Token.OSS, (byte) OverlaySizeSplit, (byte) ds.OverlaySizeSplit);
            AppendValue(Token.OSF, (byte) OverlaySizeFull, (byte) ds.OverlaySizeFull);
            AppendValue(Token.RS, (byte) RenderSpeed, (byte) ds.RenderSpeed);
            AppendFlag(Token.HRd, !ShowRoads);
            AppendFlag(Token.SRv, ShowRealviews);
            AppendFlag(Token.HFp, !ShowRoute);
            AppendFlag(Token.HRR, !ShowRouteRails);
            AppendValue(Token.HFpDL, (byte) ShowRouteDropLines, (byte) ds.ShowRouteDropLines);
            AppendFlag(Token.HTr, !ShowTraffic);
            AppendValue(Token.TrSz, (byte) TrafficSize, (byte) ds.TrafficSize);
            AppendValue(Token.TrT, (byte) TrafficThrob, (byte) ds.TrafficThrob);
            AppendFlag(Token.DFs, DefaultToFullscreen);
        }

        /// <summary>
        /// Static field initializers such as routeWidths and spacingSteps run before this body.
        /// Instance is loaded before defaults and saveBuilder are assigned, so the load path must
        /// not use them; it only runs ParseEntry and ApplyToken on fresh instances.
        /// </summary>
        static Settings3D() {
            Instance = new Settings3D();
            // LoadFromString calls Split on the stored string, so View3DSettings must not be null
            // here; an exception thrown in a static constructor surfaces as a
            // TypeInitializationException when the class is first used.
            Instance = LoadFromString(AppState.AppSettings.View3DSettings);
            // The length equals the numeric value of ZZZ, so the array covers every member
            // declared before it.
            tokenNames = new string[(int) Token.ZZZ];
            Token token;

            for (byte index = 0; index < tokenNames.Length; index++) {
                token = (Token) index;
                tokenNames[index] = token.ToString();
            }

            defaults = new Settings3D();
            saveBuilder = new StringBuilder();
        }

        /// <summary>
        /// Writes and saves the app settings only when the newly built string differs from the
        /// stored one, so repeated ApplyChanges calls that change nothing do not save.
        /// </summary>
        public void Save() {
            var saved = AppState.AppSettings.View3DSettings;
            var current = SaveToString();
            if (current != saved) {
                AppState.AppSettings.View3DSettings = current;
                AppState.AppSettings.Save();
            }
        }

        /// <summary>
        /// Clears the shared buffer first, then builds against defaults. The buffer is static and
        /// shared by every instance, so only one save string can be built at a time.
        /// </summary>
        public string SaveToString() {
            Settings3D reference;
            saveBuilder.Length = 0;
            reference = defaults;
            _SaveToString(saveBuilder, reference);
            return saveBuilder.ToString();
        }

        /// <summary>
        /// Boxed values are compared with Equals, which matches only when both boxes hold the same
        /// type, so callers cast both arguments alike. Example: YScale 1.4 against the default 1
        /// appends "YS=1.4", with a ';' in front if the buffer already holds anything.
        /// </summary>
        private void AppendValue(Token token, object value, object defaultValue) {
            if (value == null || value.Equals(defaultValue)) {
                return;
            }

            if (saveBuilder.Length > 0) {
                saveBuilder.Append(';');
            }

            saveBuilder.Append(token);
            saveBuilder.Append('=');
            saveBuilder.Append(value);
        }

        /// <summary>
        /// Writes the bare token name with no '=', so on load ParseEntry takes its whole-entry
        /// branch for it.
        /// </summary>
        private void AppendFlag(Token token, bool isSet) {
            if (!isSet) {
                return;
            }

            if (saveBuilder.Length > 0) {
                saveBuilder.Append(';');
            }

            saveBuilder.Append(token);
        }

        /// <summary>
        /// Starts from a fresh instance, so any setting not named in val keeps its field
        /// initializer value. Empty pieces from leading, trailing or doubled ';' are skipped in
        /// ParseEntry, and a bad entry is logged without stopping the rest.
        /// </summary>
        public static Settings3D LoadFromString(string val) {
            var settings = new Settings3D();
            var entries = val.Split(';');
            for (var index = 0; index < entries.Length; index++) {
                var entry = entries[index];
                settings.ParseEntry(entry);
            }

            return settings;
        }

        private void ParseEntry(string entry) {
            if (string.IsNullOrEmpty(entry)) {
                return;
            }

            // Declared outside the try so the warning can show which token was being applied; it
            // stays _None when the name itself failed to parse.
            var token = Token._None;
            try {
                var value = string.Empty;
                int separator;

                // This branch needs an '=' that is neither the first nor the last character.
                // "RWC=4" splits at index 3 into name "RWC" and value "4". "HRd", "=4" and "RWC="
                // all fall to the else branch, which parses the whole entry as a token name.
                if ((separator = entry.IndexOf('=')) > 0 && separator < entry.Length - 1) {
                    value = entry.Substring(separator + 1);

                    token = Utilities.Enums.Parse<Token>(entry.Substring(0, separator));
                }
                else {
                    token = Utilities.Enums.Parse<Token>(entry);
                }

                if (token != Token._None) {
                    ApplyToken(token, value);
                }
            }
            catch (Exception ex) {
                Log.Warn("Settings3D<{0}> failed with val: {1} Ex: {2}", token, entry, ex);
            }
        }

        /// <summary>
        /// Any value other than Lines or Shadows, including None, gets the hide label.
        /// </summary>
        public static string GetDropLineModeDesc(DropLinesMode mode) {
            switch (mode) {
                case DropLinesMode.Lines:
                    return "Show Lines";

                case DropLinesMode.Shadows:
                    return "Show Shadows";

                default:
                    return "Hide Drop Lines";
            }
        }

        /// <summary>
        /// Indexed by the numeric Width value, with one entry per Width member in declaration
        /// order. GetWidth and GetHalfWidthFt index it directly, so a Width outside Narrowest to
        /// Widest throws IndexOutOfRangeException.
        /// </summary>
        private static readonly Distance[] routeWidths = new Distance[] { Distance.FromFeet(607), Distance.FromFeet(868), Distance.FromFeet(1215), Distance.FromFeet(1519), Distance.FromFeet(2025), Distance.FromFeet(3038), Distance.FromFeet(6076) };

        /// <summary>
        /// Example: Width.Medium is 3, which picks the 1519-foot entry and returns 759.5.
        /// </summary>
        public static float GetHalfWidthFt(Width width) => routeWidths[(byte)width].Feet / 2;
        public static Distance GetWidth(Width width) => routeWidths[(byte) width];

        /// <summary>
        /// Medium falls to the default label, as does any undefined value.
        /// </summary>
        public static string GetSpacingDesc(Spacing spacing) {
            switch (spacing) {
                case Spacing.Hidden:
                    return "Hidden";

                case Spacing.Far:
                    return "Spaced Out";

                case Spacing.Close:
                    return "Close Together";

                case Spacing.Closest:
                    return "Very Close";

                default:
                    return "Normal Spacing";
            }
        }

        /// <summary>
        /// Indexed by the int value of Spacing: Closest (0) gives 10, Close 5, Medium 2, Far 1 and
        /// Hidden 0. It must keep exactly one entry per Spacing member.
        /// </summary>
        private static readonly int[] spacingSteps = new int[] { 10, 5, 2, 1, 0 };

        public static int GetSpacingSteps(Spacing spacing) => spacingSteps[(int) spacing];

        /// <summary>
        /// Like the other setting enums, this is stored by number in the settings string, so new
        /// members belong at the end; AddSizeItems also compares sizes by this numeric order.
        /// </summary>
        public enum Size : byte {
            Small,
            Medium,
            Large,
            Larger,
            Huge
        }

        public enum Speed : byte {
            Slowest,
            Slow,
            Medium,
            Fast,
            Faster,
            Fastest
        }

        public enum Amount : byte {
            None,
            Less,
            Medium,
            More,
            Most
        }

        public enum DropLinesMode : byte {
            None,
            Lines,
            Shadows
        }

        /// <summary>
        /// The only int-backed setting enum; _SaveToString and ApplyToken cast it through int
        /// rather than byte.
        /// </summary>
        public enum Spacing : int {
            Closest,
            Close,
            Medium,
            Far,
            Hidden,
        }

        public enum Width : byte {
            Narrowest,
            Narrower,
            Narrow,
            Medium,
            Wide,
            Wider,
            Widest
        }

        /// <summary>
        /// Menu handlers for the settings. The location fields remember where each menu was opened
        /// so a handler can reopen it at the same spot after a change. subMenuLocation is shared by
        /// the route and traffic submenus, so whichever of them opened last owns it.
        /// </summary>
        public static class UI {
            /// <summary>
            /// Set by ConfigureSettings and read by ShowSettingsMenu to choose which Show overload
            /// to call.
            /// </summary>
            private static bool returnToToggleMenu;
            private static Point settingsMenuLocation;
            private static Point editMenuLocation;
            private static Point subMenuLocation;

            /// <summary>
            /// Has the menu-item handler signature; coord and tag are ignored, and the toggle-menu
            /// return is always requested.
            /// </summary>
            public static void ConfigureSettings(Coordinate coord, Point mouseLoc, object tag) {
                ConfigureSettings(mouseLoc, true);
            }

            public static void ConfigureSettings(Point mouseLoc, bool goBackToToggleMenu) {
                returnToToggleMenu = goBackToToggleMenu;
                ShowSettingsMenu(mouseLoc);
            }

            /// <summary>
            /// Rebuilds the whole menu from current Instance values each time. This is how toggles
            /// show their new state: handlers change a field and call this again through
            /// RefreshSettingsMenu.
            /// </summary>
            private static void ShowSettingsMenu(Point location) {
                settingsMenuLocation = location;
                var settings = Settings3D.Instance;
                var menu = new PopupMenu("View 3D Settings", Coordinate.Null, location, AppState.MainForm);
                // The size shown depends on whether the view is fullscreen, matching the field
                // that SetOverlaySize writes.
                var overlaySize = (EfisMode.IsModeFullScreen ? settings.OverlaySizeFull : settings.OverlaySizeSplit);

                menu.AddItem("Overlay Size: " + overlaySize + "...", null, EditOverlaySize);
                menu.AddItem("Vertical Scale: " + settings.YScale + "x", null, EditVerticalAmp);
                menu.AddItem("Render Speed: " + settings.RenderSpeed + "...", null, EditRenderSpeed);
                AddToggleItem(menu, "Show Realview Imagery", settings.ShowRealviews, ToggleRealviews);
                AddToggleItem(menu, "Show Roads", settings.ShowRoads, ToggleRoads);
                AddToggleItem(menu, "Show Traffic", Settings3D.Instance.ShowTraffic, ToggleTraffic, ShowTrafficMenuAtCursor);
                lorriRo.Application.MainMenuController.AddFilterObstructionsOption(menu, ShowSettingsMenu, location);
                AddToggleItem(menu, "Show Flight Route", Settings3D.Instance.ShowRoute, ToggleRoute, ShowRouteMenuAtCursor);
                AddToggleItem(menu, "Default to Fullscreen", settings.DefaultToFullscreen, ToggleDefaultFullscreen);

                // AHRS items appear only with an attached gyro; any nonzero pitch or roll
                // adjustment offers clearing instead of calibrating.
                if (GyroController.Instance.IsAttached) {
                    if (AppState.AppSettings.PitchAdjustment != 0 || AppState.AppSettings.RollAdjustment != 0) {
                        menu.AddItem("Clear AHRS Calibration...", null, ShowClearCalibrationMenu);
                    }
                    else {
                        menu.AddItem("Calibrate AHRS...", null, lorriRo.Application.MainMenuController.RecalibrateAHRS);
                    }
                }

                // When opened with goBackToToggleMenu, EfisMode's ShowContextMenu method is handed
                // to Show.
                if (returnToToggleMenu) {
                    menu.Show(EfisMode.Instance.ShowContextMenu);
                }
                else {
                    menu.Show();
                }
            }

            /// <summary>
            /// Besides flipping the flag, sets CameraFollower's snapPending before the content
            /// rebuild.
            /// </summary>
            private static void ToggleRoute(Coordinate coord, Point mouseLoc, object tag) {
                Settings3D.Instance.ShowRoute = !Settings3D.Instance.ShowRoute;
                CameraFollower.Instance.snapPending = true;
                ApplyChanges(false);
                RefreshSettingsMenu();
            }

            /// <summary>
            /// Ignores the clicked control and point and opens the submenu at the current mouse
            /// position.
            /// </summary>
            internal static void ShowRouteMenuAtCursor(ControlBase control, Point point) {
                ShowRouteMenu(Platform.Instance.MousePosition);
            }

            private static void ShowRouteMenu(Point location) {
                subMenuLocation = location;
                var settings = Settings3D.Instance;

                string str;
                var menu = new PopupMenu("View 3D Route Display", Coordinate.Null, location, AppState.MainForm);

                menu.AddItem("Show Rail Boxes", menu.CheckImage(settings.ShowRouteRails), ToggleRouteRails);

                var mode = settings.ShowRouteDropLines;

                // The drop-line item always names a visible mode. When None is set, the label
                // reads "Show Shadows" with an empty check, and the check below reflects whether
                // any mode is on.
                if (mode == DropLinesMode.None) {
                    mode = DropLinesMode.Shadows;
                }

                str = GetDropLineModeDesc(mode);
                menu.AddItem(str, menu.CheckImage(Settings3D.Instance.ShowRouteDropLines != DropLinesMode.None), EditDropLines);

                menu.AddItem("Route Width " + GetWidth(settings.RouteWidthCruise).ToStringNM(2, true), null, EditRouteWidth);
                menu.AddItem("Line Thickness " + settings.RouteLineThickness.ToString(), null, EditLineThickness);
                menu.AddItem("Box Spacing " + GetSpacingDesc(settings.RouteBoxSpacing), null, EditBoxSpacing);
                menu.Show(ShowSettingsMenu);
            }

            /// <summary>
            /// Route setters save through ApplyChanges(false), then reopen the route submenu at
            /// subMenuLocation so its labels and checks refresh.
            /// </summary>
            private static void ToggleRouteRails(Coordinate coord, Point mouseLoc, object tag) {
                Settings3D.Instance.ShowRouteRails = !Settings3D.Instance.ShowRouteRails;
                ApplyChanges(false);
                ShowRouteMenu(subMenuLocation);
            }

            private static void EditBoxSpacing(Coordinate coord, Point mouseLoc, object tag) {
                var menu = new PopupMenu("View 3D Route Box Spacing", coord, mouseLoc, AppState.MainForm);

                // Listed in enum order; AddSpacingItems marks and highlights the current
                // RouteBoxSpacing.
                AddSpacingItems(menu, Spacing.Closest,
                    Spacing.Close,
                    Spacing.Medium,
                    Spacing.Far,
                    Spacing.Hidden);

                menu.Show(ShowRouteMenu);
            }

            /// <summary>
            /// Each item carries its Spacing as the tag that SetBoxSpacing receives.
            /// </summary>
            private static void AddSpacingItems(PopupMenu menu, params Spacing[] spacings) {
                for (int i = 0, enumLen = spacings.Length; i < enumLen; i++) {
                    var spacing = spacings[i];
                    var selected = Settings3D.Instance.RouteBoxSpacing == spacing;
                    var txt = GetSpacingDesc(spacing);

                    menu.AddItem(txt, menu.RadioImage(selected), spacing, SetBoxSpacing);

                    if (selected) {
                        menu.HighlightLastItem();
                    }
                }
            }

            private static void SetBoxSpacing(Coordinate coord, Point mouseLoc, Spacing spacing) {
                Settings3D.Instance.RouteBoxSpacing = spacing;
                ApplyChanges(false);
                ShowRouteMenu(subMenuLocation);
            }

            private static void EditRouteWidth(Coordinate coord, Point mouseLoc, object tag) {
                var menu = new PopupMenu("View 3D Route Width", coord, mouseLoc, AppState.MainForm);
                AddWidthItems(menu, Settings3D.Instance.RouteWidthCruise, true, SetRouteWidth, Width.Narrowest, Width.Narrower, Width.Narrow, Width.Medium, Width.Wide,
                            Width.Wider, Width.Widest);
                menu.Show(ShowRouteMenu);
            }

            private static void EditLineThickness(Coordinate coord, Point mouseLoc, object tag) {
                var menu = new PopupMenu("View 3D Route Line Thickness", coord, mouseLoc, AppState.MainForm);
                AddWidthItems(menu, Settings3D.Instance.RouteLineThickness, false, SetLineThickness, Width.Narrowest, Width.Narrower, Width.Narrow, Width.Medium, Width.Wide,
                    Width.Wider, Width.Widest);
                menu.Show(ShowRouteMenu);
            }

            /// <summary>
            /// With showDistance, the label adds the routeWidths distance formatted by ToStringNM.
            /// EditRouteWidth asks for it, while EditLineThickness shows names only. The item equal
            /// to current gets the selected radio image and is highlighted.
            /// </summary>
            private static void AddWidthItems(PopupMenu menu, Width current, bool showDistance, System.Action<Coordinate, Point, Settings3D.Width> onSelected, params Width[] widths) {
                for (var index = 0; index < widths.Length; index++) {
                    var width = widths[index];
                    var equals = current == width;
                    var text = width.ToString() + (!showDistance ? "" : " (" + GetWidth(width).ToStringNM(2, true) + ")");

                    menu.AddItem<Settings3D.Width>(text, menu.RadioImage(equals), width, onSelected);

                    if (equals) {
                        menu.HighlightLastItem();
                    }
                }
            }

            private static void SetRouteWidth(Coordinate coord, Point mouseLoc, Settings3D.Width width) {
                Settings3D.Instance.RouteWidthCruise = width;
                ApplyChanges(false);
                ShowRouteMenu(subMenuLocation);
            }

            private static void SetLineThickness(Coordinate coord, Point mouseLoc, Settings3D.Width width) {
                Settings3D.Instance.RouteLineThickness = width;
                ApplyChanges(false);
                ShowRouteMenu(subMenuLocation);
            }

            private static void EditDropLines(Coordinate coord, Point mouseLoc, object tag) {
                var menu = new PopupMenu("View 3D Show Drop Lines", coord, mouseLoc, AppState.MainForm);
                AddDropLineItems(menu, DropLinesMode.None, DropLinesMode.Lines, DropLinesMode.Shadows);
                menu.Show(ShowRouteMenu);
            }

            /// <summary>
            /// Each mode's label comes from GetDropLineModeDesc, and the mode equal to the saved
            /// one is marked and highlighted.
            /// </summary>
            private static void AddDropLineItems(PopupMenu menu, params DropLinesMode[] modes) {
                for (int i = 0, enumLen = modes.Length; i < enumLen; i++) {
                    var dl = modes[i];
                    var desc = Settings3D.GetDropLineModeDesc(dl);
                    var selected = dl == Settings3D.Instance.ShowRouteDropLines;
                    menu.AddItem<DropLinesMode>(desc, menu.RadioImage(selected), dl, SetDropLines);

                    if (selected) {
                        menu.HighlightLastItem();
                    }
                }
            }

            private static void SetDropLines(Coordinate coord, Point mouseLoc, DropLinesMode mode) {
                Settings3D.Instance.ShowRouteDropLines = mode;
                ApplyChanges(false);
                ShowRouteMenu(subMenuLocation);
            }

            /// <summary>
            /// Offers two ways out of a nonzero calibration: RecalibrateAHRS or ClearCalibAHRS on
            /// MainMenuController.
            /// </summary>
            private static void ShowClearCalibrationMenu(Coordinate coord, Point mouseLoc, object tag) {
                var menu = new PopupMenu("Clear AHRS Calibration?", Coordinate.Null, mouseLoc, AppState.MainForm);
                menu.AddItem("Clear Current Calibration", null, lorriRo.Application.MainMenuController.RecalibrateAHRS);
                menu.AddItem("Revert To Default Calibration", null, lorriRo.Application.MainMenuController.ClearCalibAHRS);
                menu.Show();
            }

            private static void RefreshSettingsMenu() {
                ShowSettingsMenu(settingsMenuLocation);
            }

            /// <summary>
            /// Adds a check item. When onMore is given, a blank button 90 pixels wide and one row
            /// high is attached to the same row, and its Clicked event opens the extra submenu, so
            /// the row has two click targets.
            /// </summary>
            internal static void AddToggleItem(PopupMenu menu, string text, bool isChecked, PopupMenu.MenuItemSelectedDelegate onSelected, System.Action<ControlBase, Point> onMore = null) {
                var item = menu.AddItem(text, menu.CheckImage(isChecked), onSelected);

                if (onMore != null) {
                    PushButton button = new PushButton(string.Empty, new Rectangle(0, 0, 90, menu.RowHeight));
                    button.Clicked += onMore;
                    menu.AddControlToLastItem(button);
                }
            }

            /// <summary>
            /// Opens at the current mouse position rather than mouseLoc.
            /// </summary>
            public static void EditRenderSpeed(Coordinate coord, Point mouseLoc, object tag) {
                var menu = new PopupMenu("3D Rendering Speed", Coordinate.Null, Platform.Instance.MousePosition, AppState.MainForm);
                AddSpeedItems(menu, Settings3D.Instance.RenderSpeed, SetRenderSpeed);
                menu.Show(ShowSettingsMenu);
            }

            /// <summary>
            /// Lists all six speeds with the current one marked; unlike the spacing and drop-line
            /// lists, no item is highlighted.
            /// </summary>
            private static void AddSpeedItems(PopupMenu menu, Speed current, System.Action<Coordinate, Point, Settings3D.Speed> onSelected) {
                var speeds = new Speed[] {
                                        Speed.Slowest,
                                        Speed.Slow,
                                        Speed.Medium,
                                        Speed.Fast,
                                        Speed.Faster,
                                        Speed.Fastest
                                    };

                for (var index = 0; index < speeds.Length; index++) {
                    var speed = speeds[index];
                    menu.AddItem<Speed>(speed.ToString(), menu.RadioImage(speed == current), speed, onSelected);
                }
            }

            private static void SetRenderSpeed(Coordinate coord, Point mouseLoc, Settings3D.Speed speed) {
                Settings3D.Instance.RenderSpeed = speed;
                ApplyChanges(false);
                RefreshSettingsMenu();
            }

            /// <summary>
            /// Stores mouseLoc in editMenuLocation so SetOverlaySize can reopen this menu in the
            /// same place. The fullscreen state picks which of the two size fields the menu edits.
            /// </summary>
            public static void EditOverlaySize(Coordinate coord, Point mouseLoc, object tag) {
                editMenuLocation = mouseLoc;
                var current = EfisMode.IsModeFullScreen ? Settings3D.Instance.OverlaySizeFull : Settings3D.Instance.OverlaySizeSplit;
                var menu = new PopupMenu("3D Overlay Size", Coordinate.Null, mouseLoc, AppState.MainForm);
                // Huge is passed as the maximum, so all five sizes are listed.
                AddSizeItems(menu, current, SetOverlaySize, Size.Huge);
                menu.Show(ShowSettingsMenu);
            }

            private static void SetOverlaySize(Coordinate coord, Point mouseLoc, Settings3D.Size size) {
                if (EfisMode.IsModeFullScreen) {
                    Settings3D.Instance.OverlaySizeFull = size;
                }
                else {
                    Settings3D.Instance.OverlaySizeSplit = size;
                }

                // Overlay size and vertical scale rebuild the whole renderer; the other settings
                // only rebuild content.
                ApplyChanges(true);
                EditOverlaySize(Coordinate.Null, editMenuLocation, null);
            }

            /// <summary>
            /// The radio marks compare against Terrain3D.YScale, not the saved YScale, using exact
            /// float equality; a scale other than 1, 1.4, 2 or 3 leaves every item unmarked.
            /// </summary>
            public static void EditVerticalAmp(Coordinate coord, Point mouseLoc, object tag) {
                editMenuLocation = mouseLoc;
                var menu = new PopupMenu("3D Vertical Amplification", Coordinate.Null, mouseLoc, AppState.MainForm);
                menu.AddItem<float>("None", menu.RadioImage(Terrain3D.YScale == 1), 1, SetVerticalScale);
                menu.AddItem<float>("Mild", menu.RadioImage(Terrain3D.YScale == 1.4f), 1.4f, SetVerticalScale);
                menu.AddItem<float>("Extreme+", menu.RadioImage(Terrain3D.YScale == 2), 2, SetVerticalScale);
                menu.AddItem<float>("Extreme", menu.RadioImage(Terrain3D.YScale == 3), 3, SetVerticalScale);
                menu.Show(ShowSettingsMenu);
            }

            private static void SetVerticalScale(Coordinate coord, Point mouseLoc, float scale) {
                Settings3D.Instance.YScale = scale;
                ApplyChanges(true);
                EditVerticalAmp(Coordinate.Null, editMenuLocation, null);
            }

            /// <summary>
            /// Touches the renderer only when both the EfisRenderHost and Renderer3D instances
            /// exist; the LastPitch assignment and the save happen either way, and Save writes only
            /// if the serialized string changed.
            /// </summary>
            private static void ApplyChanges(bool rebuildRenderer) {
                var host = EfisRenderHost.Instance;

                if (host != null) {
                    var renderer = Renderer3D.Instance;
                    if (renderer != null) {
                        if (rebuildRenderer) {
                            EfisRenderHost.Instance.RebuildRenderer();
                        }
                        else {
                            Renderer3D.Instance.RebuildContent();
                        }
                    }
                }

                EfisMode.Overlay.LastPitch = -999;
                Settings3D.Instance.Save();
            }

            /// <summary>
            /// After saving, switches the current view to match the new default when an EfisMode
            /// exists and its fullscreen state differs; the settings menu is rebuilt before that
            /// switch.
            /// </summary>
            private static void ToggleDefaultFullscreen(Coordinate coord, Point mouseLoc, object tag) {
                Settings3D.Instance.DefaultToFullscreen = !Settings3D.Instance.DefaultToFullscreen;
                ApplyChanges(false);
                RefreshSettingsMenu();
                if (EfisMode.Instance == null) {
                    return;
                }

                if (EfisMode.Instance.IsFullScreen != Settings3D.Instance.DefaultToFullscreen) {
                    EfisMode.Instance.ToggleFullscreen();
                }
            }

            private static void ToggleRoads(Coordinate coord, Point mouseLoc, object tag) {
                Settings3D.Instance.ShowRoads = !Settings3D.Instance.ShowRoads;
                ApplyChanges(false);
                RefreshSettingsMenu();
            }

            private static void ToggleRealviews(Coordinate coord, Point mouseLoc, object tag) {
                Settings3D.Instance.ShowRealviews = !Settings3D.Instance.ShowRealviews;
                ApplyChanges(false);
                RefreshSettingsMenu();
            }

            private static void ToggleTraffic(Coordinate coord, Point mouseLoc, object tag) {
                Settings3D.Instance.ShowTraffic = !Settings3D.Instance.ShowTraffic;
                ApplyChanges(false);
                RefreshSettingsMenu();
            }

            /// <summary>
            /// Like the route button, ignores its arguments and opens at the current mouse
            /// position.
            /// </summary>
            internal static void ShowTrafficMenuAtCursor(ControlBase control, Point point) {
                ShowTrafficMenu(Platform.Instance.MousePosition);
            }

            /// <summary>
            /// Stores its location in subMenuLocation so RefreshTrafficMenu can reopen it after a
            /// traffic setting changes.
            /// </summary>
            private static void ShowTrafficMenu(Point location) {
                subMenuLocation = location;
                var settings = Settings3D.Instance;
                var menu = new PopupMenu("3D Traffic Settings", Coordinate.Null, location, AppState.MainForm);
                menu.AddItem("Traffic Size " + settings.TrafficSize + "...", null, EditTrafficSize);
                menu.AddItem("Traffic Throbbing " + settings.TrafficThrob + "...", null, EditTrafficThrob);
                menu.Show(ShowSettingsMenu);
            }

            private static void RefreshTrafficMenu() {
                ShowTrafficMenu(subMenuLocation);
            }

            private static void EditTrafficSize(Coordinate coord, Point mouseLoc, object tag) {
                var size = Settings3D.Instance.TrafficSize;
                var menu = new PopupMenu("Traffic Size", Coordinate.Null, Platform.Instance.MousePosition, AppState.MainForm);
                AddSizeItems(menu, Settings3D.Instance.TrafficSize, SetTrafficSize, Size.Huge);
                menu.Show(ShowTrafficMenu);
            }

            /// <summary>
            /// Traffic setters refresh the traffic submenu rather than the route one, using the
            /// shared subMenuLocation.
            /// </summary>
            private static void SetTrafficSize(Coordinate coord, Point mouseLoc, Settings3D.Size size) {
                Settings3D.Instance.TrafficSize = size;
                ApplyChanges(false);
                RefreshTrafficMenu();
            }

            /// <summary>
            /// Skips sizes above maximum by numeric value, so a maximum of Size.Large would list
            /// only Small, Medium and Large; the current size gets the selected radio image.
            /// </summary>
            private static void AddSizeItems(PopupMenu menu, Settings3D.Size current, System.Action<Coordinate, Point, Settings3D.Size> onSelected, Settings3D.Size maximum) {
                var sizes = new Size[] {
                                       Settings3D.Size.Small,
                                       Settings3D.Size.Medium,
                                       Settings3D.Size.Large,
                                       Settings3D.Size.Larger,
                                       Settings3D.Size.Huge
                                   };

                for (var index = 0; index < sizes.Length; index++) {
                    var size = sizes[index];

                    if (size > maximum) {
                        continue;
                    }

                    menu.AddItem<Settings3D.Size>(size.ToString(), menu.RadioImage(size == current), size, onSelected);
                }
            }

            private static void EditTrafficThrob(Coordinate coord, Point mouseLoc, object tag) {
                var size = Settings3D.Instance.TrafficSize;
                var menu = new PopupMenu("Traffic Throb", Coordinate.Null, Platform.Instance.MousePosition, AppState.MainForm);
                AddAmountItems(menu, Settings3D.Instance.TrafficThrob, SetTrafficThrob);
                menu.Show(ShowTrafficMenu);
            }

            private static void SetTrafficThrob(Coordinate coord, Point mouseLoc, Settings3D.Amount amount) {
                Settings3D.Instance.TrafficThrob = amount;
                ApplyChanges(false);
                RefreshTrafficMenu();
            }

            /// <summary>
            /// Lists all five amounts in enum order, with the current one marked and none
            /// highlighted.
            /// </summary>
            private static void AddAmountItems(PopupMenu menu, Settings3D.Amount current, System.Action<Coordinate, Point, Settings3D.Amount> onSelected) {
                var amounts = new Amount[] { Amount.None, Amount.Less, Amount.Medium, Amount.More, Amount.Most };

                for (var index = 0; index < amounts.Length; index++) {
                    var amount = amounts[index];
                    menu.AddItem<Amount>(amount.ToString(), menu.RadioImage(amount == current), amount, onSelected);
                }
            }
        }
    }
}
