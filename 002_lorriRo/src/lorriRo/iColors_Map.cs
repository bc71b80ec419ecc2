/*
 * Adds the map palette to the partial iColors class. It holds iColor pairs for roads, state
 * boundaries, airspace classes and special-use areas, land and water, airport labels, tile
 * backgrounds and the rings and compass drawn around a goto location. Fields mix literal RGB with
 * the outer Color fields. The first access to Map therefore runs iColors' static constructor, so
 * those fields are set before use.
 */
using System.Resources;
using lorriRo;
using System.Drawing;

namespace lorriRo
{
    public static partial class iColors
    {

        #region Map
        public static class Map
        {
            #region MAP COLORS
            #region Map type colors

            /// <summary>
            /// The interstate pair is a purple-tinted gray, while secondary roads use neutral gray.
            /// Both put the darker color second.
            /// </summary>
            public static readonly iColor Roads_Interstate = new iColor(System.Drawing.Color.FromArgb(153, 148, 156), System.Drawing.Color.FromArgb(105, 100, 108));

            public static readonly iColor Roads_Secondary = new iColor(System.Drawing.Color.FromArgb(164, 164, 164), System.Drawing.Color.FromArgb(84, 84, 84));
            public static readonly iColor StateBoundaries = new iColor(System.Drawing.Color.FromArgb(0, 150, 0), System.Drawing.Color.FromArgb(0, 128, 0));

            /// <summary>
            /// AirspaceB_Fill and AirspaceB_Outline hold identical color pairs. The edge pair runs
            /// the other way, with the darkest blue first and a lighter blue second.
            /// </summary>
            public static readonly iColor AirspaceB_Fill = new iColor(System.Drawing.Color.FromArgb(0, 0, 255), System.Drawing.Color.FromArgb(0, 0, 180));
            public static readonly iColor AirspaceB_Outline = new iColor(System.Drawing.Color.FromArgb(0, 0, 255), System.Drawing.Color.FromArgb(0, 0, 180));
            public static readonly iColor AirspaceB_OutlineEdge = new iColor(Blue_Darkest, Blue_Lighter);
            /// <summary>
            /// AirspaceC_Fill and AirspaceD_Fill come from iColor.FromArgb with one RGB value.
            /// AirspaceC_Outline converts Purple with an explicit cast.
            /// </summary>
            public static readonly iColor AirspaceC_Fill = iColor.FromArgb(120, 0, 255);
            public static readonly iColor AirspaceC_Outline = (iColor)Purple;
            public static readonly iColor AirspaceC_OutlineEdge = new iColor(Purple_Darkest, Magenta_Dark);
            public static readonly iColor AirspaceD_Fill = iColor.FromArgb(120, 120, 255);
            public static readonly iColor AirspaceD_Outline = new iColor(Blue_Darker, Blue_Dim);
            public static readonly iColor AirspaceWarning = new iColor(Purple, Purple_Dark);
            public static readonly iColor AirspaceMOA = new iColor(Gray, Gray_Dark);
            public static readonly iColor AirspaceAlert = new iColor(Yellow, Yellow_Dark);
            /// <summary>
            /// The alert pen uses Yellow_Dark in both halves, while the alert fill lightens to
            /// Yellow for its first color.
            /// </summary>
            public static readonly iColor AirspaceAlertPen = new iColor(Yellow_Dark, Yellow_Dark);
            public static readonly iColor AirspaceRestricted = new iColor(Orange, Orange_Dark);
            public static readonly iColor AirspaceProhibited = new iColor(Red, Red_Dark);
            public static readonly iColor AirspaceTFR = new iColor(Red, Red_Dim);
            /// <summary>
            /// Like the other *_OutlineEdge pairs, this one runs dark to light: Red_Darkest (64, 0,
            /// 0) first and Red_Pale (192, 96, 96) second. That is the opposite of its fill,
            /// AirspaceTFR.
            /// </summary>
            public static readonly iColor AirspaceTFR_OutlineEdge = new iColor(Red_Darkest, Red_Pale);
            public static readonly iColor AirspaceTFRStadium = new iColor(Yellow_Dark, YellowBrown);
            public static readonly iColor AirspaceTFRStadium_OutlineEdge = new iColor(YellowBrown, Yellow);
            #endregion

            public static iColor Land = new iColor(System.Drawing.Color.FromArgb(242, 239, 233), System.Drawing.Color.FromArgb(25, 25, 25));
            public static iColor Water = new iColor(System.Drawing.Color.FromArgb(129, 174, 218), System.Drawing.Color.FromArgb(0, 8, 69));

            public static iColor AirportText = new iColor(Blue_Darker, Blue_Lighter_Dim);
            public static iColor AirportTextOutline = new iColor(White, Gray_Dark);

            /// <summary>
            /// TileBackground's first color has the same RGB as Tan. TileBackgroundText uses that
            /// RGB as its second color, so the text's second color matches the background's first.
            /// </summary>
            public static iColor TileBackground = new iColor(System.Drawing.Color.FromArgb(255, 240, 222), System.Drawing.Color.FromArgb(155, 140, 122));
            public static iColor TileBackgroundText = new iColor(Blue_Darker, System.Drawing.Color.FromArgb(255, 240, 222));

            // For the circles around a goto location (usually)
            public static iColor DistanceRingOutline = (iColor)Black;
            /// <summary>
            /// Built with the one-argument iColor constructor from a bright green literal, unlike
            /// the other map pairs, which pass two colors.
            /// </summary>
            public static iColor DistanceRingFill = new iColor(System.Drawing.Color.FromArgb(16, 255, 24));
            public static iColor DynamicDistanceRing = new iColor(Aqua, Aqua_Dark);

            // For dashed compass rose in center of goto's
            public static iColor CompassRoseOutline = new iColor(System.Drawing.Color.FromArgb(225, 225, 225), Gray_MedLight);
            /// <summary>
            /// The compass rose inner color (30, 30, 30) matches Gray_Darker3, but it is written as
            /// a literal here.
            /// </summary>
            public static iColor CompassRoseInner = new iColor(System.Drawing.Color.FromArgb(30, 30, 30), Gray_Darker);
            public static iColor CompassBall = new iColor(System.Drawing.Color.FromArgb(255, 115, 38), System.Drawing.Color.FromArgb(192, 85, 29));
            #endregion
        }
        #endregion
    }
}
