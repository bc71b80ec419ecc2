/*
 * Declares the pool of bitmap fonts that GetFont chooses from. Each size and style pair has a
 * private backing field and a public read-only property. The property passes its field by ref to
 * BitmapFont.FontCache.LoadCached, along with a font name taken from StringTable.Lookup(36192), a
 * point size and a FontStyle, and returns whatever that call returns. Every property uses the same
 * looked-up name, so entries differ only in size and style. The sizes are 6 through 14 in steps of
 * one, then 16, 18, 20, 22, 24, 28 and 32.
 */
using System.Drawing;

// Provides fonts and their styles
partial class FontScaling
{
    #region default sizes and styles
    /// <summary>
    /// Sizes 6, 7 and 8 exist only in Regular, which is why GetFont returns these fields for every
    /// style at those sizes.
    /// </summary>
    private static BitmapFont _font6Regular;
    private static BitmapFont _font7Regular;
    private static BitmapFont _font8Regular;
    /// <summary>
    /// Size 9 starts the four-style set of Regular, Underline, Bold and Bold|Underline that every
    /// larger size repeats.
    /// </summary>
    private static BitmapFont _font9Regular;
    private static BitmapFont _font9Underline;
    private static BitmapFont _font9Bold;
    private static BitmapFont _font9BoldUnderline;
    private static BitmapFont _font10Regular;
    private static BitmapFont _font10Underline;
    private static BitmapFont _font10Bold;
    private static BitmapFont _font10BoldUnderline;
    /// <summary>
    /// The only Italic entry in the pool; no other size has an Italic field.
    /// </summary>
    private static BitmapFont _font10Italic;
    private static BitmapFont _font11Regular;
    private static BitmapFont _font11Underline;
    private static BitmapFont _font11Bold;
    private static BitmapFont _font11BoldUnderline;
    /// <summary>
    /// Sizes 11 through 14 keep the one-point spacing, so GetFont maps each of them directly.
    /// </summary>
    private static BitmapFont _font12Regular;
    private static BitmapFont _font12Underline;
    private static BitmapFont _font12Bold;
    private static BitmapFont _font12BoldUnderline;
    private static BitmapFont _font13Regular;
    private static BitmapFont _font13Underline;
    private static BitmapFont _font13Bold;
    private static BitmapFont _font13BoldUnderline;
    private static BitmapFont _font14Regular;
    private static BitmapFont _font14Underline;
    private static BitmapFont _font14Bold;
    private static BitmapFont _font14BoldUnderline;
    /// <summary>
    /// From here the spacing widens: there are no 15 or 17 fields, and GetFont sends those requests
    /// up to 16 and 18.
    /// </summary>
    private static BitmapFont _font16Regular;
    private static BitmapFont _font16Underline;
    private static BitmapFont _font16Bold;
    private static BitmapFont _font16BoldUnderline;
    private static BitmapFont _font18Regular;
    private static BitmapFont _font18Underline;
    private static BitmapFont _font18Bold;
    private static BitmapFont _font18BoldUnderline;
    private static BitmapFont _font20Regular;
    private static BitmapFont _font20Underline;
    private static BitmapFont _font20Bold;
    private static BitmapFont _font20BoldUnderline;
    private static BitmapFont _font22Regular;
    private static BitmapFont _font22Underline;
    private static BitmapFont _font22Bold;
    private static BitmapFont _font22BoldUnderline;
    /// <summary>
    /// There are no 26 or 30 fields between 24, 28 and 32; GetFont covers 23 to 25 with 24, 26 to
    /// 29 with 28, and anything above with 32.
    /// </summary>
    private static BitmapFont _font24Regular;
    private static BitmapFont _font24Underline;
    private static BitmapFont _font24Bold;
    private static BitmapFont _font24BoldUnderline;
    private static BitmapFont _font28Regular;
    private static BitmapFont _font28Underline;
    private static BitmapFont _font28Bold;
    private static BitmapFont _font28BoldUnderline;
    /// <summary>
    /// Size 32 is the largest entry and matches the upper bound of GetFont's clamp, so it is the
    /// default in every GetFont branch.
    /// </summary>
    private static BitmapFont _font32Regular;
    private static BitmapFont _font32Underline;
    private static BitmapFont _font32Bold;
    private static BitmapFont _font32BoldUnderline;

    /// <summary>
    /// Each getter calls LoadCached on every read, and the ref argument lets that call read and
    /// assign the backing field. Its size argument is a float, matching the value GetScaledFont
    /// later reads back as Size.
    /// </summary>
    public static BitmapFont Font6Regular { get { return BitmapFont.FontCache.LoadCached(ref _font6Regular, StringTable.Lookup(36192), 6f, FontStyle.Regular); } }
    public static BitmapFont Font7Regular { get { return BitmapFont.FontCache.LoadCached(ref _font7Regular, StringTable.Lookup(36192), 7f, FontStyle.Regular); } }
    public static BitmapFont Font8Regular { get { return BitmapFont.FontCache.LoadCached(ref _font8Regular, StringTable.Lookup(36192), 8f, FontStyle.Regular); } }
    /// <summary>
    /// Font9Regular is the first size with all four styles beside it; GetFont's Regular branch
    /// returns it for 9.
    /// </summary>
    public static BitmapFont Font9Regular { get { return BitmapFont.FontCache.LoadCached(ref _font9Regular, StringTable.Lookup(36192), 9f, FontStyle.Regular); } }
    public static BitmapFont Font9Underline { get { return BitmapFont.FontCache.LoadCached(ref _font9Underline, StringTable.Lookup(36192), 9f, FontStyle.Underline); } }
    public static BitmapFont Font9Bold { get { return BitmapFont.FontCache.LoadCached(ref _font9Bold, StringTable.Lookup(36192), 9f, FontStyle.Bold); } }
    /// <summary>
    /// The Bold and Underline flags are combined with bitwise OR; these combined fonts are what
    /// GetFont's final branch returns.
    /// </summary>
    public static BitmapFont Font9BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font9BoldUnderline, StringTable.Lookup(36192), 9f, FontStyle.Bold | FontStyle.Underline); } }
    public static BitmapFont Font10Regular { get { return BitmapFont.FontCache.LoadCached(ref _font10Regular, StringTable.Lookup(36192), 10f, FontStyle.Regular); } }
    public static BitmapFont Font10Underline { get { return BitmapFont.FontCache.LoadCached(ref _font10Underline, StringTable.Lookup(36192), 10f, FontStyle.Underline); } }
    public static BitmapFont Font10Bold { get { return BitmapFont.FontCache.LoadCached(ref _font10Bold, StringTable.Lookup(36192), 10f, FontStyle.Bold); } }
    public static BitmapFont Font10BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font10BoldUnderline, StringTable.Lookup(36192), 10f, FontStyle.Bold | FontStyle.Underline); } }
    /// <summary>
    /// Loaded like the others but in FontStyle.Italic, at size 10 only.
    /// </summary>
    public static BitmapFont Font10Italic { get { return BitmapFont.FontCache.LoadCached(ref _font10Italic, StringTable.Lookup(36192), 10f, FontStyle.Italic); } }
    public static BitmapFont Font11Regular { get { return BitmapFont.FontCache.LoadCached(ref _font11Regular, StringTable.Lookup(36192), 11f, FontStyle.Regular); } }
    public static BitmapFont Font11Underline { get { return BitmapFont.FontCache.LoadCached(ref _font11Underline, StringTable.Lookup(36192), 11f, FontStyle.Underline); } }
    public static BitmapFont Font11Bold { get { return BitmapFont.FontCache.LoadCached(ref _font11Bold, StringTable.Lookup(36192), 11f, FontStyle.Bold); } }
    public static BitmapFont Font11BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font11BoldUnderline, StringTable.Lookup(36192), 11f, FontStyle.Bold | FontStyle.Underline); } }
    public static BitmapFont Font12Regular { get { return BitmapFont.FontCache.LoadCached(ref _font12Regular, StringTable.Lookup(36192), 12f, FontStyle.Regular); } }
    public static BitmapFont Font12Underline { get { return BitmapFont.FontCache.LoadCached(ref _font12Underline, StringTable.Lookup(36192), 12f, FontStyle.Underline); } }
    public static BitmapFont Font12Bold { get { return BitmapFont.FontCache.LoadCached(ref _font12Bold, StringTable.Lookup(36192), 12f, FontStyle.Bold); } }
    public static BitmapFont Font12BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font12BoldUnderline, StringTable.Lookup(36192), 12f, FontStyle.Bold | FontStyle.Underline); } }
    /// <summary>
    /// Font13Bold is also one of the two fonts PixelFontSet chooses between for all its roles.
    /// </summary>
    public static BitmapFont Font13Regular { get { return BitmapFont.FontCache.LoadCached(ref _font13Regular, StringTable.Lookup(36192), 13f, FontStyle.Regular); } }
    public static BitmapFont Font13Underline { get { return BitmapFont.FontCache.LoadCached(ref _font13Underline, StringTable.Lookup(36192), 13f, FontStyle.Underline); } }
    public static BitmapFont Font13Bold { get { return BitmapFont.FontCache.LoadCached(ref _font13Bold, StringTable.Lookup(36192), 13f, FontStyle.Bold); } }
    public static BitmapFont Font13BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font13BoldUnderline, StringTable.Lookup(36192), 13f, FontStyle.Bold | FontStyle.Underline); } }
    public static BitmapFont Font14Regular { get { return BitmapFont.FontCache.LoadCached(ref _font14Regular, StringTable.Lookup(36192), 14f, FontStyle.Regular); } }
    public static BitmapFont Font14Underline { get { return BitmapFont.FontCache.LoadCached(ref _font14Underline, StringTable.Lookup(36192), 14f, FontStyle.Underline); } }
    public static BitmapFont Font14Bold { get { return BitmapFont.FontCache.LoadCached(ref _font14Bold, StringTable.Lookup(36192), 14f, FontStyle.Bold); } }
    public static BitmapFont Font14BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font14BoldUnderline, StringTable.Lookup(36192), 14f, FontStyle.Bold | FontStyle.Underline); } }
    /// <summary>
    /// Size 16 also answers requests for 15, and Font16Bold is PixelFontSet's choice when
    /// Constants.ArePixelsBig is not set.
    /// </summary>
    public static BitmapFont Font16Regular { get { return BitmapFont.FontCache.LoadCached(ref _font16Regular, StringTable.Lookup(36192), 16f, FontStyle.Regular); } }
    public static BitmapFont Font16Underline { get { return BitmapFont.FontCache.LoadCached(ref _font16Underline, StringTable.Lookup(36192), 16f, FontStyle.Underline); } }
    public static BitmapFont Font16Bold { get { return BitmapFont.FontCache.LoadCached(ref _font16Bold, StringTable.Lookup(36192), 16f, FontStyle.Bold); } }
    public static BitmapFont Font16BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font16BoldUnderline, StringTable.Lookup(36192), 16f, FontStyle.Bold | FontStyle.Underline); } }
    public static BitmapFont Font18Regular { get { return BitmapFont.FontCache.LoadCached(ref _font18Regular, StringTable.Lookup(36192), 18f, FontStyle.Regular); } }
    public static BitmapFont Font18Underline { get { return BitmapFont.FontCache.LoadCached(ref _font18Underline, StringTable.Lookup(36192), 18f, FontStyle.Underline); } }
    public static BitmapFont Font18Bold { get { return BitmapFont.FontCache.LoadCached(ref _font18Bold, StringTable.Lookup(36192), 18f, FontStyle.Bold); } }
    public static BitmapFont Font18BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font18BoldUnderline, StringTable.Lookup(36192), 18f, FontStyle.Bold | FontStyle.Underline); } }
    public static BitmapFont Font20Regular { get { return BitmapFont.FontCache.LoadCached(ref _font20Regular, StringTable.Lookup(36192), 20f, FontStyle.Regular); } }
    public static BitmapFont Font20Underline { get { return BitmapFont.FontCache.LoadCached(ref _font20Underline, StringTable.Lookup(36192), 20f, FontStyle.Underline); } }
    public static BitmapFont Font20Bold { get { return BitmapFont.FontCache.LoadCached(ref _font20Bold, StringTable.Lookup(36192), 20f, FontStyle.Bold); } }
    public static BitmapFont Font20BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font20BoldUnderline, StringTable.Lookup(36192), 20f, FontStyle.Bold | FontStyle.Underline); } }
    public static BitmapFont Font22Regular { get { return BitmapFont.FontCache.LoadCached(ref _font22Regular, StringTable.Lookup(36192), 22f, FontStyle.Regular); } }
    public static BitmapFont Font22Underline { get { return BitmapFont.FontCache.LoadCached(ref _font22Underline, StringTable.Lookup(36192), 22f, FontStyle.Underline); } }
    public static BitmapFont Font22Bold { get { return BitmapFont.FontCache.LoadCached(ref _font22Bold, StringTable.Lookup(36192), 22f, FontStyle.Bold); } }
    public static BitmapFont Font22BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font22BoldUnderline, StringTable.Lookup(36192), 22f, FontStyle.Bold | FontStyle.Underline); } }
    /// <summary>
    /// Size 24 also answers requests for 23 and 25.
    /// </summary>
    public static BitmapFont Font24Regular { get { return BitmapFont.FontCache.LoadCached(ref _font24Regular, StringTable.Lookup(36192), 24f, FontStyle.Regular); } }
    public static BitmapFont Font24Underline { get { return BitmapFont.FontCache.LoadCached(ref _font24Underline, StringTable.Lookup(36192), 24f, FontStyle.Underline); } }
    public static BitmapFont Font24Bold { get { return BitmapFont.FontCache.LoadCached(ref _font24Bold, StringTable.Lookup(36192), 24f, FontStyle.Bold); } }
    public static BitmapFont Font24BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font24BoldUnderline, StringTable.Lookup(36192), 24f, FontStyle.Bold | FontStyle.Underline); } }
    /// <summary>
    /// Size 28 also answers requests for 26 through 29.
    /// </summary>
    public static BitmapFont Font28Regular { get { return BitmapFont.FontCache.LoadCached(ref _font28Regular, StringTable.Lookup(36192), 28f, FontStyle.Regular); } }
    public static BitmapFont Font28Underline { get { return BitmapFont.FontCache.LoadCached(ref _font28Underline, StringTable.Lookup(36192), 28f, FontStyle.Underline); } }
    public static BitmapFont Font28Bold { get { return BitmapFont.FontCache.LoadCached(ref _font28Bold, StringTable.Lookup(36192), 28f, FontStyle.Bold); } }
    public static BitmapFont Font28BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font28BoldUnderline, StringTable.Lookup(36192), 28f, FontStyle.Bold | FontStyle.Underline); } }
    /// <summary>
    /// Size 32 answers requests for 30 and above, after clamping.
    /// </summary>
    public static BitmapFont Font32Regular { get { return BitmapFont.FontCache.LoadCached(ref _font32Regular, StringTable.Lookup(36192), 32f, FontStyle.Regular); } }
    public static BitmapFont Font32Underline { get { return BitmapFont.FontCache.LoadCached(ref _font32Underline, StringTable.Lookup(36192), 32f, FontStyle.Underline); } }
    public static BitmapFont Font32Bold { get { return BitmapFont.FontCache.LoadCached(ref _font32Bold, StringTable.Lookup(36192), 32f, FontStyle.Bold); } }
    public static BitmapFont Font32BoldUnderline { get { return BitmapFont.FontCache.LoadCached(ref _font32BoldUnderline, StringTable.Lookup(36192), 32f, FontStyle.Bold | FontStyle.Underline); } }
    #endregion
}
