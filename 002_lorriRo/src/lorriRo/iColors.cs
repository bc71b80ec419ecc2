/*
 * Defines the program's named palette as opaque System.Drawing.Color fields, filled in by the
 * static constructor. Nested classes combine those colors into two-color iColor pairs and
 * iGradientColor blends for controls, popup menus, info forms, flight-rule weather categories and
 * a vertical profile sky. The nested classes read the outer Color fields in their own
 * initializers. Because iColors has an explicit static constructor, the first such read runs that
 * constructor, so the palette is filled before any pair is built. The background pairs here pass
 * the darker color second.
 */
using System.Drawing;

namespace lorriRo
{
    public static partial class iColors
    {
        /// <summary>
        /// Built by iColor.FromArgb from a literal RGB value rather than from the Color fields
        /// below. As a field initializer it runs before the static constructor body, so any
        /// reference here to one of those fields would still see the default Color.
        /// </summary>
        public static readonly iColor DefaultTransparent = iColor.FromArgb(128, 128, 0);

        /// <summary>
        /// These base colors are declared without initializers and get their values only in the
        /// static constructor. An initializer in this class that read one of them would get an
        /// empty Color.
        /// </summary>
        public static readonly System.Drawing.Color Black;
        public static readonly System.Drawing.Color White;
        public static readonly System.Drawing.Color Gray;
        public static readonly System.Drawing.Color Gray_Dim;
        public static readonly System.Drawing.Color Gray_Dark;
        public static readonly System.Drawing.Color Gray_Darker;
        public static readonly System.Drawing.Color Gray_Darker2;
        public static readonly System.Drawing.Color Gray_Darker3;
        public static readonly System.Drawing.Color Gray_Darkest;
        public static readonly System.Drawing.Color Gray_MedLight;
        public static readonly System.Drawing.Color Gray_Light;
        public static readonly System.Drawing.Color Gray_Lighter;
        public static readonly System.Drawing.Color Gray_Lighter2;
        public static readonly System.Drawing.Color Gray_Lighter3;
        public static readonly System.Drawing.Color Gray_Lightest;
        public static readonly System.Drawing.Color Green;
        public static readonly System.Drawing.Color Green_Dim;
        public static readonly System.Drawing.Color Green_Dark;
        public static readonly System.Drawing.Color Green_DarkDim;
        public static readonly System.Drawing.Color Green_Darker;
        public static readonly System.Drawing.Color Green_Brighter0;
        public static readonly System.Drawing.Color Green_Brighter1;
        public static readonly System.Drawing.Color Green_Brighter2;
        public static readonly System.Drawing.Color Green_Brighter3;
        public static readonly System.Drawing.Color Green_Brightest;
        public static readonly System.Drawing.Color Green_Light;
        public static readonly System.Drawing.Color Green_Lighter;
        public static readonly System.Drawing.Color Green_Lighter2;
        public static readonly System.Drawing.Color Green_LightestPale;
        public static readonly System.Drawing.Color Green_PlaneIcon;
        public static readonly System.Drawing.Color LighterGrayBlue;
        public static readonly System.Drawing.Color Blue;
        public static readonly System.Drawing.Color Blue_Light;
        public static readonly System.Drawing.Color Blue_Lighter;
        public static readonly System.Drawing.Color Blue_Lighter_Dim;
        public static readonly System.Drawing.Color Blue_Dim;
        public static readonly System.Drawing.Color Blue_Dark;
        public static readonly System.Drawing.Color Blue_Darker;
        public static readonly System.Drawing.Color Blue_Darker2;
        public static readonly System.Drawing.Color Blue_DarkerDull;
        public static readonly System.Drawing.Color Blue_DarkerDuller;
        public static readonly System.Drawing.Color Blue_Darkest;
        public static readonly System.Drawing.Color Blue_Pale;
        public static readonly System.Drawing.Color Blue_LightPale;
        public static readonly System.Drawing.Color Blue_LightPaler;
        public static readonly System.Drawing.Color Blue_DarkPale;
        public static readonly System.Drawing.Color Blue_Lightest;
        public static readonly System.Drawing.Color Blue_Midnight;
        public static readonly System.Drawing.Color BlueGreen_Lighter;
        public static readonly System.Drawing.Color BlueGreen_Light;
        public static readonly System.Drawing.Color BlueGreen;
        public static readonly System.Drawing.Color Blue_Sky;
        public static readonly System.Drawing.Color Teal;
        public static readonly System.Drawing.Color Teal_Light;
        public static readonly System.Drawing.Color Red;
        public static readonly System.Drawing.Color Red_Light;
        public static readonly System.Drawing.Color Red_Dim;
        public static readonly System.Drawing.Color Red_Dark;
        public static readonly System.Drawing.Color Red_Darker;
        public static readonly System.Drawing.Color Red_Darkest;
        public static readonly System.Drawing.Color Red_Pale;
        public static readonly System.Drawing.Color Red_Paler;
        public static readonly System.Drawing.Color Red_Paler2;
        public static readonly System.Drawing.Color Red_Palest;
        public static readonly System.Drawing.Color Yellow;
        public static readonly System.Drawing.Color Yellow_Dim;
        public static readonly System.Drawing.Color Yellow_Dark;
        public static readonly System.Drawing.Color Yellow_Darker;
        public static readonly System.Drawing.Color Yellow_Darkest;
        public static readonly System.Drawing.Color Yellow_Pale;
        public static readonly System.Drawing.Color Yellow_VeryPale;
        public static readonly System.Drawing.Color Yellow_Palest;
        public static readonly System.Drawing.Color Yellow_VeryPale_Dim;
        public static readonly System.Drawing.Color YellowBrown;
        public static readonly System.Drawing.Color Amber;
        public static readonly System.Drawing.Color AmberDark;
        public static readonly System.Drawing.Color AmberDarker;
        public static readonly System.Drawing.Color Orange_Lighter;
        public static readonly System.Drawing.Color Orange_Light;
        public static readonly System.Drawing.Color Orange;
        public static readonly System.Drawing.Color Orange_Dim;
        public static readonly System.Drawing.Color Orange_Dark;
        public static readonly System.Drawing.Color Orange_Darker;
        public static readonly System.Drawing.Color Orange_Darkest;
        public static readonly System.Drawing.Color ReddishBrown;
        public static readonly System.Drawing.Color Brown_Dark;
        public static readonly System.Drawing.Color Brown_Darker;
        public static readonly System.Drawing.Color Brown_Darkest;
        public static readonly System.Drawing.Color Purple;
        public static readonly System.Drawing.Color Purple_Dark;
        public static readonly System.Drawing.Color Purple_Dark2;
        public static readonly System.Drawing.Color Purple_Light;
        public static readonly System.Drawing.Color Purple_Darker;
        public static readonly System.Drawing.Color Purple_Darkest;
        public static readonly System.Drawing.Color Magenta;
        public static readonly System.Drawing.Color Magenta_Dim;
        public static readonly System.Drawing.Color Magenta_Dark;
        public static readonly System.Drawing.Color Magenta_Light;
        public static readonly System.Drawing.Color Magenta_Lighter;
        public static readonly System.Drawing.Color Magenta_Lightest;
        public static readonly System.Drawing.Color Tan;
        public static readonly System.Drawing.Color Aqua;
        public static readonly System.Drawing.Color Aqua_Dark;
        public static readonly System.Drawing.Color Orchid_Dark;

        /// <summary>
        /// Assigns each Color field declared above from a literal RGB triple with Color.FromArgb(r,
        /// g, b), which sets alpha to 255. No statement reads another field, so the assignments can
        /// be reordered freely. A field added above but not assigned here keeps the default Color.
        /// </summary>
        static iColors()
        {
            // The main green scale lowers only the green channel: 128, 96, 64, then 42.
            // Green_DarkDim instead mixes 20 into red and blue on a green of 70.
            Green = System.Drawing.Color.FromArgb(0, 128, 0);
            Green_Dim = System.Drawing.Color.FromArgb(0, 96, 0);
            Green_Dark = System.Drawing.Color.FromArgb(0, 64, 0);
            Green_DarkDim = System.Drawing.Color.FromArgb(20, 70, 20);
            Green_Darker = System.Drawing.Color.FromArgb(0, 42, 0);

            Purple_Dark2 = System.Drawing.Color.FromArgb(80, 0, 80);
            Magenta = System.Drawing.Color.FromArgb(255, 0, 255);
            Purple_Darker = System.Drawing.Color.FromArgb(64, 0, 64);
            Purple_Darkest = System.Drawing.Color.FromArgb(30, 0, 30);
            Purple_Light = System.Drawing.Color.FromArgb(160, 0, 160);

            // Blue_DarkerDuller keeps blue at 42 like Blue_Darkest but lifts red and green to 12,
            // which greys it slightly.
            Blue_DarkerDuller = System.Drawing.Color.FromArgb(12, 12, 42);
            Blue_Darkest = System.Drawing.Color.FromArgb(0, 0, 42);

            Blue_Pale = System.Drawing.Color.FromArgb(112, 142, 242);
            Blue_LightPale = System.Drawing.Color.FromArgb(169, 212, 255);
            Blue_LightPaler = System.Drawing.Color.FromArgb(212, 232, 255);

            LighterGrayBlue = System.Drawing.Color.FromArgb(200, 200, 230);
            Blue = System.Drawing.Color.FromArgb(0, 0, 255);
            Blue_Light = System.Drawing.Color.FromArgb(0, 64, 255);
            Blue_Lighter = System.Drawing.Color.FromArgb(64, 96, 242);
            Blue_Lighter_Dim = System.Drawing.Color.FromArgb(120, 160, 212);

            Yellow_VeryPale = System.Drawing.Color.FromArgb(255, 255, 230);
            Yellow_Palest = System.Drawing.Color.FromArgb(255, 255, 242);

            Yellow_VeryPale_Dim = System.Drawing.Color.FromArgb(220, 220, 180);
            YellowBrown = System.Drawing.Color.FromArgb(112, 96, 32);
            Amber = System.Drawing.Color.FromArgb(255, 231, 203);

            Brown_Dark = System.Drawing.Color.FromArgb(112, 69, 0);
            Brown_Darker = System.Drawing.Color.FromArgb(80, 50, 0);
            Brown_Darkest = System.Drawing.Color.FromArgb(42, 27, 0);
            Purple = System.Drawing.Color.FromArgb(128, 0, 128);

            Purple_Dark = System.Drawing.Color.FromArgb(96, 0, 96);
            Blue_Dim = System.Drawing.Color.FromArgb(0, 0, 212);
            Blue_Dark = System.Drawing.Color.FromArgb(0, 0, 160);
            Blue_Darker = System.Drawing.Color.FromArgb(0, 0, 100);
            Blue_Darker2 = System.Drawing.Color.FromArgb(0, 0, 64);
            Blue_DarkerDull = System.Drawing.Color.FromArgb(18, 18, 64);

            // Black is (5, 5, 5), not zero. A comparison against Color.Black or against an
            // all-zero RGB value will not match it.
            Black = System.Drawing.Color.FromArgb(5, 5, 5);
            White = System.Drawing.Color.FromArgb(255, 255, 255);
            Gray = System.Drawing.Color.FromArgb(128, 128, 128);
            Gray_Dim = System.Drawing.Color.FromArgb(104, 104, 104);
            Gray_Dark = System.Drawing.Color.FromArgb(80, 80, 80);

            BlueGreen = System.Drawing.Color.FromArgb(0, 120, 150);
            // Blue_Sky has the same RGB as BlueGreen_Lighter, which is assigned further down.
            Blue_Sky = System.Drawing.Color.FromArgb(0, 204, 255);
            Teal = System.Drawing.Color.FromArgb(50, 200, 210);
            Teal_Light = System.Drawing.Color.FromArgb(70, 242, 255);

            Red = System.Drawing.Color.FromArgb(255, 0, 0);

            // The light grays climb 160, 180, 205, 225, 240. Gray_Light is also the first color of
            // UI.DefaultBrushStyle and the second color of several text pairs.
            Gray_Light = System.Drawing.Color.FromArgb(160, 160, 160);    // Buttons
            Gray_Lighter = System.Drawing.Color.FromArgb(180, 180, 180);
            Gray_Lighter2 = System.Drawing.Color.FromArgb(205, 205, 205);
            Gray_Lighter3 = System.Drawing.Color.FromArgb(225, 225, 225);
            Gray_Lightest = System.Drawing.Color.FromArgb(240, 240, 240);

            Red_Light = System.Drawing.Color.FromArgb(255, 96, 96);
            Red_Dim = System.Drawing.Color.FromArgb(192, 0, 0);
            Red_Dark = System.Drawing.Color.FromArgb(128, 0, 0);
            Red_Darker = System.Drawing.Color.FromArgb(96, 0, 0);
            Red_Darkest = System.Drawing.Color.FromArgb(64, 0, 0);

            Blue_DarkPale = System.Drawing.Color.FromArgb(80, 112, 169);
            Blue_Lightest = System.Drawing.Color.FromArgb(173, 216, 230);
            Blue_Midnight = System.Drawing.Color.FromArgb(25, 25, 112);
            BlueGreen_Lighter = System.Drawing.Color.FromArgb(0, 204, 255);
            BlueGreen_Light = System.Drawing.Color.FromArgb(0, 160, 200);

            AmberDark = System.Drawing.Color.FromArgb(192, 172, 152);
            AmberDarker = System.Drawing.Color.FromArgb(177, 142, 112);
            // By value the orange scale runs from lightest to darkest: Orange_Lighter (255, 169,
            // 0), Orange_Light (255, 142, 0), Orange (255, 102, 0).
            Orange_Lighter = System.Drawing.Color.FromArgb(255, 169, 0);
            Orange_Light = System.Drawing.Color.FromArgb(255, 142, 0);
            Orange = System.Drawing.Color.FromArgb(255, 102, 0);
            // Green_Brighter0 to Green_Brighter3 and Green_Brightest continue the green scale
            // upward from Green (128): 142, 160, 192, 224, 255.
            Green_Brighter0 = System.Drawing.Color.FromArgb(0, 142, 0);
            Green_Brighter1 = System.Drawing.Color.FromArgb(0, 160, 0);
            Green_Brighter2 = System.Drawing.Color.FromArgb(0, 192, 0);
            Green_Brighter3 = System.Drawing.Color.FromArgb(0, 224, 0);
            Green_Brightest = System.Drawing.Color.FromArgb(0, 255, 0);

            // These are assigned out of order, but by value the pale reds rise Red_Pale (192) <
            // Red_Paler (212) < Red_Paler2 (232) < Red_Palest (255) in the red channel, with green
            // and blue rising alongside.
            Red_Pale = System.Drawing.Color.FromArgb(192, 96, 96);
            Yellow = System.Drawing.Color.FromArgb(255, 255, 0);
            Red_Paler2 = System.Drawing.Color.FromArgb(232, 169, 169);
            Red_Palest = System.Drawing.Color.FromArgb(255, 212, 212);
            Red_Paler = System.Drawing.Color.FromArgb(212, 142, 142);

            Magenta_Dim = System.Drawing.Color.FromArgb(216, 0, 216);
            Magenta_Dark = System.Drawing.Color.FromArgb(180, 0, 180);

            Magenta_Light = System.Drawing.Color.FromArgb(255, 100, 255);
            Magenta_Lighter = System.Drawing.Color.FromArgb(255, 160, 255);
            Magenta_Lightest = System.Drawing.Color.FromArgb(255, 200, 255);

            Yellow_Dim = System.Drawing.Color.FromArgb(212, 212, 0);
            Yellow_Dark = System.Drawing.Color.FromArgb(160, 160, 0);
            Yellow_Darker = System.Drawing.Color.FromArgb(120, 120, 0);
            Yellow_Darkest = System.Drawing.Color.FromArgb(90, 90, 0);
            Yellow_Pale = System.Drawing.Color.FromArgb(255, 255, 160);

            Orange_Dim = System.Drawing.Color.FromArgb(212, 85, 0);
            Orange_Dark = System.Drawing.Color.FromArgb(167, 67, 0);
            Orange_Darker = System.Drawing.Color.FromArgb(99, 39, 0);
            Orange_Darkest = System.Drawing.Color.FromArgb(69, 27, 0);
            ReddishBrown = System.Drawing.Color.FromArgb(112, 42, 0);

            // The dark grays fall 60, 42, 30, 20. Gray_Darkest still sits above Black's 5.
            Gray_Darker = System.Drawing.Color.FromArgb(60, 60, 60);
            Gray_Darker2 = System.Drawing.Color.FromArgb(42, 42, 42);
            Gray_Darker3 = System.Drawing.Color.FromArgb(30, 30, 30);
            Gray_Darkest = System.Drawing.Color.FromArgb(20, 20, 20);

            Gray_MedLight = System.Drawing.Color.FromArgb(142, 142, 142);

            Green_Light = System.Drawing.Color.FromArgb(32, 160, 32);
            Green_Lighter = System.Drawing.Color.FromArgb(42, 212, 42);
            Green_Lighter2 = System.Drawing.Color.FromArgb(70, 255, 70);
            Green_LightestPale = System.Drawing.Color.FromArgb(169, 255, 169);
            Green_PlaneIcon = System.Drawing.Color.FromArgb(20, 254, 24);

            Tan = System.Drawing.Color.FromArgb(255, 240, 222);
            Aqua = System.Drawing.Color.FromArgb(1, 247, 247);
            Aqua_Dark = System.Drawing.Color.FromArgb(0, 169, 169);

            Orchid_Dark = System.Drawing.Color.FromArgb(153, 50, 204);    //#99 32 CC
        }

        #region UI
        /// <summary>
        /// Holds the theme pairs for common controls. RedLink, TextLink and TextLink_Dark have
        /// field initializers, so they are set before the static constructor body runs. The
        /// readonly fields below get their values only in that body.
        /// </summary>
        public static class UI
        {
            /// <summary>
            /// RedLink and TextLink_Dark repeat one color in both halves. TextLink alone switches
            /// to the lighter Blue_Pale for its second color.
            /// </summary>
            public static iColor RedLink = new iColor(Red_Dark, Red_Dark);
            public static iColor TextLink = new iColor(Blue_Dark, Blue_Pale);
            public static iColor TextLink_Dark = new iColor(Blue_Dark, Blue_Dark);

            internal static readonly ThemeBrush DefaultBrushStyle;
            public static readonly iColor PanelBackground;
            public static readonly iColor InsetPanelBackground;
            public static readonly iColor TextBoxBackground;
            public static readonly iColor TextBoxBackground_Focused;
            public static readonly iColor TextBoxFontColor;
            public static readonly iColor LabelText;
            public static readonly iColor MessageBoxText;
            public static readonly iGradientColor FormTitleBarGradient;
            public static readonly iColor FormTitleBarBackground;
            public static readonly iColor FormTitleBarText;
            public static readonly iColor ButtonText;
            public static readonly iColor ButtonBackground;
            public static readonly iGradientColor ButtonBackgroundGradient;
            public static readonly iGradientColor HighlightedButtonBackgroundGradient;
            public static readonly iColor HighlightedButtonText;
            public static readonly iColor ButtonTextDisabled;
            public static readonly iColor ButtonDisabledBackground;
            public static readonly iGradientColor ButtonDisabledGradient;
            public static readonly iGradientColor ButtonDownGradient;
            public static readonly iColor ButtonDownBackground;
            public static readonly iColor InstrumentLabelText;
            public static readonly iColor InstrumentText;

            #region Static Constructor
            static UI()
            {
                // Turns the Gray_Light / Gray_Dark pair into a ThemeBrush through
                // ThemeBrush.GetOrCreateFromIColor. It is the only value in this class that is not
                // an iColor or iGradientColor.
                DefaultBrushStyle = ThemeBrush.GetOrCreateFromIColor(new iColor(Gray_Light, Gray_Dark));

                // The panel colors use literal RGB with blue above red rather than the neutral
                // grays. The inset panel is lighter than the panel in its first color but darker
                // in its second: (170, 180, 200) against (142, 152, 169), and (33, 37, 44) against
                // (43, 47, 54).
                PanelBackground = new iColor(System.Drawing.Color.FromArgb(142, 152, 169), System.Drawing.Color.FromArgb(43, 47, 54));
                InsetPanelBackground = new iColor(System.Drawing.Color.FromArgb(170, 180, 200), System.Drawing.Color.FromArgb(33, 37, 44));
                TextBoxBackground = new iColor(Gray_Lighter3, Gray_Darker2);
                TextBoxBackground_Focused = new iColor(White, Gray_Darkest);
                TextBoxFontColor = new iColor(Black, Gray_Lighter);
                LabelText = new iColor(Black, Gray_Lighter);
                MessageBoxText = new iColor(Black, Gray_Lighter);

                // Horizontal LinearGradientMode blends left to right. Here the two ends are plain
                // Colors, Gray_Darker and Black, passed straight to iGradientColor.
                FormTitleBarGradient = new iGradientColor(System.Drawing.Drawing2D.LinearGradientMode.Horizontal,
                    Gray_Darker, Black);
                // Assigning a Color to an iColor field relies on an implicit conversion from Color
                // to iColor. InstrumentText below does the same with Black.
                FormTitleBarBackground = Gray_Darker;
                FormTitleBarText = new iColor(White, Gray_Lighter);

                ButtonText = new iColor(Black, Gray_Light);
                ButtonBackground = new iColor(Gray_Lighter3, Gray_Darker2);
                // Vertical mode blends top to bottom, and each end is an iColor pair. The first
                // colors of the two ends are White and (144, 152, 162). The second colors are (48,
                // 52, 58) and Gray_Darkest.
                ButtonBackgroundGradient = new iGradientColor(
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical,
                    new iColor(White, System.Drawing.Color.FromArgb(48, 52, 58)),
                    new iColor(System.Drawing.Color.FromArgb(144, 152, 162), Gray_Darkest));
                // The lower end's second argument is a nested iColor built from one Color, so
                // iColor also accepts a (Color, iColor) pair. Its near-black (14, 5, 0) sits under
                // the top end's second color, the orange (214, 86, 0).
                HighlightedButtonBackgroundGradient = new iGradientColor(
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical,
                    new iColor(System.Drawing.Color.FromArgb(255, 249, 245), System.Drawing.Color.FromArgb(214, 86, 0)),
                    new iColor(System.Drawing.Color.FromArgb(255, 139, 57), new iColor(System.Drawing.Color.FromArgb(14, 5, 0))));
                HighlightedButtonText = new iColor(Black, Gray_Light);
                // Disabled text uses Gray_Dim in both halves, so it looks the same whichever color
                // of the pair is drawn.
                ButtonTextDisabled = new iColor(Gray_Dim, Gray_Dim);
                ButtonDisabledBackground = new iColor(Gray_Dark, Gray_Darker);
                ButtonDisabledGradient = new iGradientColor(
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical,
                    new iColor(Gray_Lighter2, Gray_Darker2),
                    new iColor(Gray_Lighter, Gray_Darker3));
                // The pressed state reuses the orange scale: Orange to Orange_Dark for the first
                // colors, and Orange_Dark to Orange_Darker for the second.
                // PopupMenu.ContextMenuItemDownGradient builds the same four colors separately, so
                // editing one leaves the other as it was.
                ButtonDownGradient = new iGradientColor(
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical,
                    new iColor(Orange, Orange_Dark),
                    new iColor(Orange_Dark, Orange_Darker));
                // The pressed background uses Orange_Dark in both halves. That is the same color
                // at which the first blend of ButtonDownGradient ends.
                ButtonDownBackground = new iColor(Orange_Dark, Orange_Dark);

                // Instrument label text is White against Gray. InstrumentText is a single Color
                // converted implicitly to iColor.
                InstrumentLabelText = new iColor(White, Gray);
                InstrumentText = Black;
            }
            #endregion

            #region Context Menu

            /// <summary>
            /// The two gradients are initialized inline, before the static constructor body.
            /// Background, Text, BackgroundHighlight and TextHighlight are plain static fields set
            /// in the constructor.
            /// </summary>
            public static class PopupMenu
            {
                /// <summary>
                /// Item gradient: the first colors go from White to Gray_Lighter3, and the second
                /// colors from Gray_Darker3 to Black.
                /// </summary>
                public static readonly iGradientColor ContextMenuItemGradient = new iGradientColor(System.Drawing.Drawing2D.LinearGradientMode.Vertical,
                    new iColor(White, Gray_Darker3), new iColor(Gray_Lighter3, Black));

                public static readonly iGradientColor ContextMenuItemDownGradient = new iGradientColor(
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical,
                    new iColor(Orange, Orange_Dark),
                    new iColor(Orange_Dark, Orange_Darker));

                public static iColor Background;
                public static iColor Text;
                public static iColor BackgroundHighlight;
                public static iColor TextHighlight;

                #region Static Constructor
                /// <summary>
                /// The plain fields are set here rather than inline. They still see the filled
                /// outer palette, because reading any outer field first runs iColors' static
                /// constructor.
                /// </summary>
                static PopupMenu()
                {
                    Background = new iColor(White, Gray_Darker3);
                    Text = new iColor(Black, Gray_Light);
                    // The highlight swaps the gray menu background for navy pairs: Blue_Midnight
                    // (25, 25, 112) and Blue_Darker (0, 0, 100). Both carry the same light text,
                    // White / Gray_Lighter.
                    BackgroundHighlight = new iColor(Blue_Midnight, Blue_Darker);
                    TextHighlight = new iColor(White, Gray_Lighter);
                }
                #endregion
            }

            #endregion

            #region InfoForms

            /// <summary>
            /// Holds the pairs for info forms. Every field is initialized inline, and there is no
            /// static constructor.
            /// </summary>
            public static class InfoForms
            {
                // For types of infoforms that have a simple label/data format
                public static readonly iColor LabelBackground = new iColor(System.Drawing.Color.Silver, Gray_Darker2);
                /// <summary>
                /// DataBackground goes from White to Gray (128). Its second color is far lighter
                /// than LabelBackground's Gray_Darker2 (42).
                /// </summary>
                public static readonly iColor DataBackground = new iColor(White, Gray);
                public static readonly iColor LabelText = new iColor(Black, Gray);
                /// <summary>
                /// DataText is Black in both halves, even though the DataBackground it sits on
                /// changes from White to Gray.
                /// </summary>
                public static readonly iColor DataText = new iColor(Black, Black);

                /// <summary>
                /// The header uses red pairs, Red_Dark and Red_Darkest, behind White and Gray_Light
                /// text.
                /// </summary>
                public static readonly iColor HeaderBackground = new iColor(Red_Dark, Red_Darkest);
                public static readonly iColor HeaderText = new iColor(White, Gray_Light);

                // For Nav info forms
                public static readonly iColor FormHeaderBackground_Code = Black;
                /// <summary>
                /// FormHeaderBackground_Code and FormHeaderText_Name come straight from the single
                /// Black Color through the implicit Color-to-iColor conversion.
                /// </summary>
                public static readonly iColor FormHeaderText_Code = new iColor(White, Gray_Light);

                /// <summary>
                /// The name header inverts the code header: a White / Gray_Light background with
                /// Black text, where the code header has Black with White / Gray_Light text.
                /// </summary>
                public static readonly iColor FormHeaderBackground_Name = new iColor(White, Gray_Light);
                public static readonly iColor FormHeaderText_Name = Black;
            }
            #endregion

            #region WeatherFR

            /// <summary>
            /// Holds one iColor per flight-rule category, each built by WithDarkVariant from a
            /// single base color. NotSet and Unknown share the same gray, so they cannot be told
            /// apart by color.
            /// </summary>
            public static class WeatherFR
            {
                public static readonly iColor NotSet = WithDarkVariant(Gray_Dark);
                public static readonly iColor Unknown = WithDarkVariant(Gray_Dark);
                public static readonly iColor VFR = WithDarkVariant(System.Drawing.Color.FromArgb(0, 190, 50));
                public static readonly iColor MVFR = WithDarkVariant(System.Drawing.Color.FromArgb(30, 115, 255));
                public static readonly iColor IFR = WithDarkVariant(System.Drawing.Color.FromArgb(220, 0, 0));
                public static readonly iColor LIFR = WithDarkVariant(System.Drawing.Color.FromArgb(220, 0, 220));

                /// <summary>
                /// Keeps c as the first color and, for the second, scales each channel to 60% and
                /// truncates toward zero. For VFR (0, 190, 50) that gives (0, 114, 30); for
                /// Gray_Dark (80, 80, 80) it gives (48, 48, 48). Results stay within 0–255, so
                /// FromArgb accepts them. The three-argument FromArgb sets alpha to 255, so any
                /// alpha in c is not carried into the darker color.
                /// </summary>
                private static iColor WithDarkVariant(System.Drawing.Color c)
                {
                    System.Drawing.Color darken = System.Drawing.Color.FromArgb((int)(0.6f * (float)c.R), (int)(0.6f * (float)c.G), (int)(0.6f * (float)c.B));

                    return new iColor(c, darken);
                }
            }
            #endregion
        }
        #endregion

        #region Vertical Profile
        /// <summary>
        /// Holds two sky pairs. SkyBottom is lighter than SkyTop in both halves: (232, 250, 255)
        /// against (142, 169, 212), and (0, 0, 112) against (0, 0, 42).
        /// </summary>
        public static class VerticalProfile
        {
            public static readonly iColor SkyTop = new iColor(System.Drawing.Color.FromArgb(142, 169, 212), System.Drawing.Color.FromArgb(0, 0, 42));
            public static readonly iColor SkyBottom = new iColor(System.Drawing.Color.FromArgb(232, 250, 255), System.Drawing.Color.FromArgb(0, 0, 112));
        }
        #endregion
    }
}
