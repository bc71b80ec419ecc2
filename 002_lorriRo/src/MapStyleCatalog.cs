/*
 * Builds a catalog of map line styles and colored pens, held in public static fields that a static
 * constructor fills before any member of the class is first used. Each StrokeStyle bundles a
 * resource key from StringTable, a themed color and numeric Range, Width and Priority values. It
 * creates its ThemedPen lazily from that color on first request. Road and water styles are also
 * collected into ordered arrays, so those arrays have to be built after their member styles exist.
 * One airspace outline style carries a zoom-dependent width function, and four pens are switched
 * to dashed lines as the last step.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>
/// Has no instance state; callers read the static fields directly. They are plain public fields,
/// not read-only ones, so any code may replace a style or pen, and every later reader sees the
/// replacement.
/// </summary>
internal class MapStyleCatalog
{
    /// <summary>
    /// StrokeStyle is a reference type, so editing a field of, say, InterstateRoadStyle also
    /// changes what RoadStyles hands out, because the array stores the same objects rather than
    /// copies.
    /// </summary>
    public static StrokeStyle InterstateRoadStyle;
    public static StrokeStyle SecondaryRoadStyle;
    public static StrokeStyle MinorRoadStyle;
    /// <summary>
    /// Four slots holding the interstate style in both of the first two, then secondary and minor,
    /// so the widths by index run 4, 4, 2, 1.
    /// </summary>
    public static StrokeStyle[] RoadStyles;
    public static StrokeStyle AirspaceBOutlineStyle;
    public static StrokeStyle AirspaceCOutlineStyle;
    public static StrokeStyle AirspaceDOutlineStyle;
    public static StrokeStyle AirspaceWarningStyle;
    public static StrokeStyle AirspaceMoaStyle;
    public static StrokeStyle AirspaceAlertStyle;
    public static StrokeStyle AirspaceRestrictedStyle;
    public static StrokeStyle AirspaceProhibitedStyle;
    public static StrokeStyle AirspaceTfrStyle;
    public static StrokeStyle AirspaceTfrStadiumStyle;
    public static StrokeStyle AirspaceTfrWideStyle;
    public static StrokeStyle StateBoundariesStyle;
    public static StrokeStyle WaterShallowStyle;
    public static StrokeStyle LandStyle;
    public static StrokeStyle WaterStyle;
    public static StrokeStyle WaterNarrowStyle;
    public static StrokeStyle WaterEdgeStyle;
    /// <summary>
    /// Ordered like RoadStyles: WaterStyle twice, then the narrow and edge styles, giving widths 4,
    /// 4, 2, 1 by index.
    /// </summary>
    public static StrokeStyle[] WaterStyles;
    /// <summary>
    /// Where a pen name ends in a number, that number matches the width passed to its constructor,
    /// e.g. MagentaPen20 gets 20f. Names starting with Dashed get their dash style only at the end
    /// of the static constructor.
    /// </summary>
    public static ThemedPen RoadOutlinePen;
    public static ThemedPen RoadOutlinePenCompact;
    public static ThemedPen BlackPen1;
    public static ThemedPen BlackPen2;
    public static ThemedPen BlackPen3;
    public static ThemedPen BlackPen4;
    public static ThemedPen BlackPen5;
    public static ThemedPen BlackPen6;
    public static ThemedPen BlackPen8;
    public static ThemedPen BlackPen9;
    public static ThemedPen WhitePen;
    public static ThemedPen WhitePen2;
    public static ThemedPen WhitePen4;
    public static ThemedPen WhitePen6;
    public static ThemedPen WhitePen8;
    public static ThemedPen WhitePen10;
    public static ThemedPen RedPen1;
    public static ThemedPen RedPen2;
    public static ThemedPen RedPen3;
    public static ThemedPen RedPen4;
    public static ThemedPen RedPen5;
    public static ThemedPen RedPen6;
    public static ThemedPen DashedRedPen5;
    public static ThemedPen RedPen7;
    public static ThemedPen RedPen8;
    public static ThemedPen RedPen10;
    public static ThemedPen DimRedPen2;
    public static ThemedPen DimRedPen3;
    public static ThemedPen DimRedPen4;
    public static ThemedPen DimRedPen5;
    public static ThemedPen DimRedPen6;
    public static ThemedPen DarkRedPen2;
    public static ThemedPen DarkRedPen3;
    public static ThemedPen DarkRedPen4;
    public static ThemedPen DarkRedPen5;
    public static ThemedPen DarkRedPen6;
    public static ThemedPen DarkerRedPen4;
    public static ThemedPen GreenPen;
    public static ThemedPen GreenPen2;
    public static ThemedPen GreenPen3;
    public static ThemedPen DashedGreenPen4;
    public static ThemedPen PlaneIconGreenPen1;
    public static ThemedPen PlaneIconGreenPen2;
    public static ThemedPen PlaneIconGreenPen3;
    public static ThemedPen BrightestGreenPen4;
    public static ThemedPen BluePen;
    public static ThemedPen BluePen1;
    public static ThemedPen BluePen2;
    public static ThemedPen BluePen3;
    public static ThemedPen BluePen4;
    public static ThemedPen DarkBluePen;
    public static ThemedPen DarkBluePen2;
    public static ThemedPen DashedDarkerBluePen4;
    public static ThemedPen DarkerBluePen2;
    public static ThemedPen MagentaPen1;
    public static ThemedPen MagentaPen8;
    public static ThemedPen MagentaPen12;
    public static ThemedPen MagentaPen2;
    public static ThemedPen MagentaPen20;
    public static ThemedPen MagentaPen3;
    public static ThemedPen MagentaPen4;
    public static ThemedPen MagentaPen6;
    public static ThemedPen DarkMagentaPen12;
    public static ThemedPen DarkMagentaPen10;
    public static ThemedPen DarkMagentaPen2;
    public static ThemedPen DarkMagentaPen3;
    public static ThemedPen DarkMagentaPen4;
    public static ThemedPen DarkMagentaPen6;
    public static ThemedPen LightGrayPen1;
    public static ThemedPen GrayPen1;
    public static ThemedPen GrayPen2;
    public static ThemedPen GrayPen4;
    public static ThemedPen GrayPen6;
    public static ThemedPen GrayPen9;
    public static ThemedPen DarkerGrayPen1;
    public static ThemedPen DarkGrayPen2;
    public static ThemedPen DarkestGrayPen2;
    public static ThemedPen LighterGrayPen;
    public static ThemedPen LighterGrayPen2;
    public static ThemedPen LighterGrayPen3;
    public static ThemedPen LighterGrayPen4;
    public static ThemedPen LighterGrayPen5;
    public static ThemedPen LighterGrayPen6;
    public static ThemedPen LightGrayPen2;
    public static ThemedPen LightGrayPen3;
    public static ThemedPen LightGrayPen4;
    public static ThemedPen SkyBluePen2;
    public static ThemedPen LighterGrayBluePen4;
    public static ThemedPen OrangePen1;
    public static ThemedPen DashedOrangePen2;
    public static ThemedPen OrangePen3;
    public static ThemedPen DarkOrangePen1;
    public static ThemedPen DarkOrangePen2;
    public static ThemedPen PurplePen1;
    public static ThemedPen PurplePen2;
    public static ThemedPen PurplePen3;
    public static ThemedPen PurplePen4;
    public static ThemedPen PurplePen5;
    public static ThemedPen PurplePen6;
    public static ThemedPen PurplePen9;
    public static ThemedPen PurplePen10;

    /// <summary>
    /// Mutable bag of line settings. The initializers below set ResourceKey, Color, Range, Priority
    /// and Width, while Layer is never set there and keeps its default of 0. Transform stays null
    /// except on the class B outline style.
    /// </summary>
    public class StrokeStyle
    {
        public string ResourceKey;
        public lorriRo.iColor Color;
        public int Layer;
        public float Range;
        public float Width;
        public float Priority;
        /// <summary>
        /// Optional mapping from one float to another; null unless assigned, and invoking it while
        /// null throws NullReferenceException, so readers have to test it first.
        /// </summary>
        public Func<float, float> Transform;
        /// <summary>
        /// Backing cache for the Pen property; stays null until the first read.
        /// </summary>
        private ThemedPen pen;

        /// <summary>
        /// Creates the pen on first access from Color alone, so Width plays no part in it here, and
        /// later reads return that same instance. Assigning a new Color after the first read leaves
        /// the cached pen unchanged.
        /// </summary>
        public ThemedPen Pen
        {
            get
            {
                if (pen == null)
                {
                    pen = new ThemedPen(Color);
                }
                return pen;
            }
        }
    }

    /// <summary>
    /// Maps zoom to a line width in three bands: above 2 the width equals the zoom, below 0.31 it
    /// is 1, and from 0.31 to 2 inclusive it is 2. For example, zoom 3.5 returns 3.5, zoom 0.2
    /// returns 1, and zoom exactly 2 returns 2 because the first test is strict. A NaN zoom fails
    /// both comparisons and also returns 2. The upper edge is continuous (2.01 gives 2.01), while
    /// the lower edge steps from 1 to 2.
    /// </summary>
    static float CustomChildAirspacesLineWidthExp(float zoom)
    {
        const float minZoomLevel = 0.31f;
        const float maxZoomLevel = 2f;


        if (zoom > maxZoomLevel)
            return zoom;              // width follows the zoom level

        if (zoom < minZoomLevel)
            return 1f;                // thin constant width

        return 2f;                    // default constant width
    }

    /// <summary>
    /// Runs once, before the first access to any static member, so the fields below are set by the
    /// time callers read them. Order matters only where one value depends on another: the two
    /// arrays reference styles that must already be assigned, and dash styles are applied after
    /// their pens exist.
    /// </summary>
    static MapStyleCatalog()
    {
        // StringTable.Lookup runs here during type initialization, so an exception from any lookup
        // would surface as a TypeInitializationException on first use of the class.
        InterstateRoadStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33325),
            Color = lorriRo.iColors.Map.Roads_Interstate,
            Range = 200,
            Priority = 1,
            Width = 4,
        };
        SecondaryRoadStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33337),
            Color = lorriRo.iColors.Map.Roads_Secondary,
            Range = 150,
            Priority = 1,
            Width = 2,
        };

        // Shares the secondary road color but has a smaller Range (50 against 150) and width (1
        // against 2).
        MinorRoadStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33288),
            Color = lorriRo.iColors.Map.Roads_Secondary,
            Range = 50,
            Priority = 1,
            Width = 1,
        };


        // Built after the three road styles because each element copies the field's value at this
        // moment; placed earlier, it would hold null entries that the later assignments would not
        // fill.
        RoadStyles = new StrokeStyle[] {
            InterstateRoadStyle,
            InterstateRoadStyle,
            SecondaryRoadStyle,
            MinorRoadStyle,
        };
        // Highest Priority (3) among the styles here; the stadium and wide TFR variants and state
        // boundaries use 2, and the rest use 1.
        AirspaceTfrStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33383),
            Color = lorriRo.iColors.Map.AirspaceTFR,
            Range = 800,
            Priority = 3,
            Width = 6
        };
        AirspaceRestrictedStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33395),
            Color = lorriRo.iColors.Map.AirspaceRestricted,
            Range = 200,
            Priority = 1,
            Width = 4
        };
        AirspaceWarningStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33350),
            Color = lorriRo.iColors.Map.AirspaceWarning,
            Range = 200,
            Priority = 1,
            Width = 4
        };
        // WaterEdgeStyle and WaterShallowStyle carry identical Color, Range, Priority and Width
        // and differ only in their resource key.
        WaterEdgeStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33366),
            Color = lorriRo.iColors.Map.Water,
            Range = 50,
            Priority = 1,
            Width = 1
        };
        WaterStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33442),
            Color = lorriRo.iColors.Map.Water,
            Range = 400,
            Priority = 1,
            Width = 4
        };

        WaterShallowStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33453),
            Color = lorriRo.iColors.Map.Water,
            Range = 50,
            Priority = 1,
            Width = 1
        };

        AirspaceTfrStadiumStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33467),
            Color = lorriRo.iColors.Map.AirspaceTFRStadium,
            Range = 400,
            Priority = 2,
            Width = 5
        };

        AirspaceProhibitedStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33516),
            Color = lorriRo.iColors.Map.AirspaceProhibited,
            Range = 200,
            Priority = 1,
            Width = 4
        };

        StateBoundariesStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33422),
            Color = lorriRo.iColors.Map.StateBoundaries,
            Range = 4000,
            Priority = 2,
            Width = 2
        };

        AirspaceAlertStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33438),
            Color = lorriRo.iColors.Map.AirspaceAlert,
            Range = 200,
            Priority = 1,
            Width = 4
        };

        // Same color as AirspaceTfrStyle but with the largest Range in the catalog, 4200, and one
        // less in both width (5 against 6) and Priority (2 against 3).
        AirspaceTfrWideStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33535),
            Color = lorriRo.iColors.Map.AirspaceTFR,
            Range = 4200,
            Priority = 2,
            Width = 5
        };
        AirspaceCOutlineStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33309),
            Color = lorriRo.iColors.Map.AirspaceC_Outline,
            Range = 300,
            Priority = 1,
            Width = 5
        };

        // The only style given a Transform; the static method group converts to Func<float,
        // float>, and the fixed width 6 is kept alongside it.
        AirspaceBOutlineStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33486),
            Color = lorriRo.iColors.Map.AirspaceB_Outline,
            Range = 400,
            Priority = 1,
            Width = 6,
            Transform = CustomChildAirspacesLineWidthExp,
        };

        AirspaceMoaStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33496),
            Color = lorriRo.iColors.Map.AirspaceMOA,
            Range = 800,
            Priority = 1,
            Width = 4,
        };

        AirspaceDOutlineStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(33299),
            Color = lorriRo.iColors.Map.AirspaceD_Outline,
            Range = 300,
            Priority = 1,
            Width = 3
        };

        LandStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(36145),
            Color = lorriRo.iColors.Map.Land,
            Range = 50,
            Priority = 1,
            Width = 1
        };

        WaterNarrowStyle = new StrokeStyle
        {
            ResourceKey = StringTable.Lookup(36132),
            Color = lorriRo.iColors.Map.Water,
            Range = 150,
            Priority = 1,
            Width = 2
        };

        // Like RoadStyles, assembled only after WaterStyle, WaterNarrowStyle and WaterEdgeStyle
        // are assigned; WaterShallowStyle and LandStyle are not part of it.
        WaterStyles = new StrokeStyle[]
        {
            WaterStyle,
            WaterStyle,
            WaterNarrowStyle,
            WaterEdgeStyle,
        };

        // Width depends on lorriRo.Constants.IsCompactLayout as read when the static constructor
        // runs: 2 in compact layout, 3 otherwise. The color pairs two fixed RGB values rather than
        // a named iColors entry.
        RoadOutlinePen = new ThemedPen(new lorriRo.iColor(Color.FromArgb(0, 141, 255), Color.FromArgb(0, 106, 192)), lorriRo.Constants.IsCompactLayout ? 2f : 3f);
        // Also layout-dependent, 5 in compact layout and 6 otherwise, with Blue_Darker in both
        // color slots.
        RoadOutlinePenCompact = new ThemedPen(new lorriRo.iColor(lorriRo.iColors.Blue_Darker, lorriRo.iColors.Blue_Darker), lorriRo.Constants.IsCompactLayout ? 5f : 6f);

        BlackPen1 = new ThemedPen(lorriRo.iColors.Black, 1f);
        BlackPen2 = new ThemedPen(lorriRo.iColors.Black, 2f);
        BlackPen3 = new ThemedPen(lorriRo.iColors.Black, 3f);
        BlackPen4 = new ThemedPen(lorriRo.iColors.Black, 4f);
        BlackPen5 = new ThemedPen(lorriRo.iColors.Black, 5f);
        BlackPen6 = new ThemedPen(lorriRo.iColors.Black, 6f);
        BlackPen8 = new ThemedPen(lorriRo.iColors.Black, 8f);
        BlackPen9 = new ThemedPen(lorriRo.iColors.Black, 9f);

        // Single-argument constructor, so the width is left to ThemedPen's own default, as with
        // GreenPen, BluePen, DarkBluePen and LighterGrayPen.
        WhitePen = new ThemedPen(lorriRo.iColors.White);
        WhitePen2 = new ThemedPen(lorriRo.iColors.White, 2f);
        WhitePen4 = new ThemedPen(lorriRo.iColors.White, 4f);
        WhitePen6 = new ThemedPen(lorriRo.iColors.White, 6f);
        WhitePen8 = new ThemedPen(lorriRo.iColors.White, 8f);
        WhitePen10 = new ThemedPen(lorriRo.iColors.White, 10f);

        RedPen1 = new ThemedPen(lorriRo.iColors.Red, 1f);
        RedPen2 = new ThemedPen(lorriRo.iColors.Red, 2f);
        RedPen3 = new ThemedPen(lorriRo.iColors.Red, 3f);
        RedPen4 = new ThemedPen(lorriRo.iColors.Red, 4f);
        RedPen5 = new ThemedPen(lorriRo.iColors.Red, 5f);
        RedPen6 = new ThemedPen(lorriRo.iColors.Red, 6f);
        // Constructed exactly like RedPen5; only the DashStyle assignment at the end of this
        // constructor sets it apart.
        DashedRedPen5 = new ThemedPen(lorriRo.iColors.Red, 5f);
        RedPen7 = new ThemedPen(lorriRo.iColors.Red, 7f);
        RedPen8 = new ThemedPen(lorriRo.iColors.Red, 8f);
        RedPen10 = new ThemedPen(lorriRo.iColors.Red, 10f);

        DimRedPen2 = new ThemedPen(lorriRo.iColors.Red_Dim, 2f);
        DimRedPen3 = new ThemedPen(lorriRo.iColors.Red_Dim, 3f);
        DimRedPen4 = new ThemedPen(lorriRo.iColors.Red_Dim, 4f);
        DimRedPen5 = new ThemedPen(lorriRo.iColors.Red_Dim, 5f);
        DimRedPen6 = new ThemedPen(lorriRo.iColors.Red_Dim, 6f);

        DarkRedPen2 = new ThemedPen(lorriRo.iColors.Red_Dark, 2f);
        DarkRedPen3 = new ThemedPen(lorriRo.iColors.Red_Dark, 3f);
        DarkRedPen4 = new ThemedPen(lorriRo.iColors.Red_Dark, 4f);
        DarkRedPen5 = new ThemedPen(lorriRo.iColors.Red_Dark, 5f);
        DarkRedPen6 = new ThemedPen(lorriRo.iColors.Red_Dark, 6f);
        DarkerRedPen4 = new ThemedPen(lorriRo.iColors.Red_Darker, 4f);

        GreenPen = new ThemedPen(lorriRo.iColors.Green);
        GreenPen2 = new ThemedPen(lorriRo.iColors.Green, 2f);
        GreenPen3 = new ThemedPen(lorriRo.iColors.Green, 3f);
        DashedGreenPen4 = new ThemedPen(lorriRo.iColors.Green, 4f);
        PlaneIconGreenPen1 = new ThemedPen(lorriRo.iColors.Green_PlaneIcon, 1f);
        PlaneIconGreenPen2 = new ThemedPen(lorriRo.iColors.Green_PlaneIcon, 2f);
        PlaneIconGreenPen3 = new ThemedPen(lorriRo.iColors.Green_PlaneIcon, 3f);
        BrightestGreenPen4 = new ThemedPen(lorriRo.iColors.Green_Brightest, 4f);

        BluePen = new ThemedPen(lorriRo.iColors.Blue);
        BluePen1 = new ThemedPen(lorriRo.iColors.Blue, 1f);
        BluePen2 = new ThemedPen(lorriRo.iColors.Blue, 2f);
        BluePen3 = new ThemedPen(lorriRo.iColors.Blue, 3f);
        BluePen4 = new ThemedPen(lorriRo.iColors.Blue, 4f);
        DarkBluePen = new ThemedPen(lorriRo.iColors.Blue_Dark);
        DarkBluePen2 = new ThemedPen(lorriRo.iColors.Blue_Dark, 2f);
        DashedDarkerBluePen4 = new ThemedPen(lorriRo.iColors.Blue_Darker, 4f);
        DarkerBluePen2 = new ThemedPen(lorriRo.iColors.Blue_Darker, 2f);

        MagentaPen1 = new ThemedPen(lorriRo.iColors.Magenta, 1f);
        MagentaPen8 = new ThemedPen(lorriRo.iColors.Magenta, 8f);
        MagentaPen12 = new ThemedPen(lorriRo.iColors.Magenta, 12f);
        MagentaPen2 = new ThemedPen(lorriRo.iColors.Magenta, 2f);
        MagentaPen20 = new ThemedPen(lorriRo.iColors.Magenta, 20f);
        MagentaPen3 = new ThemedPen(lorriRo.iColors.Magenta, 3f);
        MagentaPen4 = new ThemedPen(lorriRo.iColors.Magenta, 4f);
        MagentaPen6 = new ThemedPen(lorriRo.iColors.Magenta, 6f);

        DarkMagentaPen12 = new ThemedPen(lorriRo.iColors.Magenta_Dark, 12f);
        DarkMagentaPen10 = new ThemedPen(lorriRo.iColors.Magenta_Dark, 10f);
        DarkMagentaPen2 = new ThemedPen(lorriRo.iColors.Magenta_Dark, 2f);
        DarkMagentaPen3 = new ThemedPen(lorriRo.iColors.Magenta_Dark, 3f);
        DarkMagentaPen4 = new ThemedPen(lorriRo.iColors.Magenta_Dark, 4f);
        DarkMagentaPen6 = new ThemedPen(lorriRo.iColors.Magenta_Dark, 6f);

        LightGrayPen1 = new ThemedPen(lorriRo.iColors.Gray_Light, 1f);
        GrayPen1 = new ThemedPen(lorriRo.iColors.Gray, 1f);
        GrayPen2 = new ThemedPen(lorriRo.iColors.Gray, 2f);
        GrayPen4 = new ThemedPen(lorriRo.iColors.Gray, 4f);
        GrayPen6 = new ThemedPen(lorriRo.iColors.Gray, 6f);
        GrayPen9 = new ThemedPen(lorriRo.iColors.Gray, 9f);
        DarkerGrayPen1 = new ThemedPen(lorriRo.iColors.Gray_Darker, 1f);
        DarkGrayPen2 = new ThemedPen(lorriRo.iColors.Gray_Dark, 2f);
        DarkestGrayPen2 = new ThemedPen(lorriRo.iColors.Gray_Darker2, 2f);

        LighterGrayPen = new ThemedPen(lorriRo.iColors.Gray_Lighter2);
        LighterGrayPen2 = new ThemedPen(lorriRo.iColors.Gray_Lighter2, 2f);
        LighterGrayPen3 = new ThemedPen(lorriRo.iColors.Gray_Lighter2, 3f);
        LighterGrayPen4 = new ThemedPen(lorriRo.iColors.Gray_Lighter2, 4f);
        LighterGrayPen5 = new ThemedPen(lorriRo.iColors.Gray_Lighter2, 5f);
        LighterGrayPen6 = new ThemedPen(lorriRo.iColors.Gray_Lighter2, 6f);
        LightGrayPen2 = new ThemedPen(lorriRo.iColors.Gray_Light, 2f);
        LightGrayPen3 = new ThemedPen(lorriRo.iColors.Gray_Light, 3f);
        LightGrayPen4 = new ThemedPen(lorriRo.iColors.Gray_Light, 4f);
        SkyBluePen2 = new ThemedPen(lorriRo.iColors.Blue_Sky, 2f);
        LighterGrayBluePen4 = new ThemedPen(lorriRo.iColors.LighterGrayBlue, 4f);

        OrangePen1 = new ThemedPen(lorriRo.iColors.Orange, 1f);
        DashedOrangePen2 = new ThemedPen(lorriRo.iColors.Orange, 2f);
        OrangePen3 = new ThemedPen(lorriRo.iColors.Orange, 3f);
        DarkOrangePen1 = new ThemedPen(lorriRo.iColors.Orange_Dark, 1f);
        DarkOrangePen2 = new ThemedPen(lorriRo.iColors.Orange_Dark, 2f);

        PurplePen1 = new ThemedPen(lorriRo.iColors.Purple, 1f);
        PurplePen2 = new ThemedPen(lorriRo.iColors.Purple, 2f);
        PurplePen3 = new ThemedPen(lorriRo.iColors.Purple, 3f);
        PurplePen4 = new ThemedPen(lorriRo.iColors.Purple, 4f);
        PurplePen5 = new ThemedPen(lorriRo.iColors.Purple, 5f);
        PurplePen6 = new ThemedPen(lorriRo.iColors.Purple, 6f);
        PurplePen9 = new ThemedPen(lorriRo.iColors.Purple, 9f);
        PurplePen10 = new ThemedPen(lorriRo.iColors.Purple, 10f);

        // Runs last because each pen must exist before its DashStyle can be set; moved above the
        // constructions, these lines would dereference null fields and fail type initialization.
        // These four are the only pens given a dash style here.
        DashedOrangePen2.DashStyle = DashStyle.Dash;
        DashedRedPen5.DashStyle = DashStyle.Dash;
        DashedGreenPen4.DashStyle = DashStyle.Dash;
        DashedDarkerBluePen4.DashStyle = DashStyle.Dash;
    }
}
