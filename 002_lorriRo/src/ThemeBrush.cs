/*
 * Hands out ThemeBrush objects that pair a day and a night SolidBrush and pick one from
 * AppState.IsNightMode whenever ActiveBrush, ActiveColor or the implicit conversion is read. Three
 * static dictionaries share the work: two map a Color or an iColor to a ThemeBrush, and a third
 * maps each Color to a single SolidBrush, so ThemeBrushes built from equal colors reuse the same
 * brush object. Both constructors are private, so callers obtain instances only through the static
 * factories.
 */
using System.Collections.Generic;

using lorriRo;
using System.Drawing;

// Helper class that caches all backgroundbrushes as SolidBrush 

// because creating those instances many times is redundant and can cause lags
internal class ThemeBrush
{
    public Color ActiveColor
    {
        get
        {
            if (!AppState.IsNightMode)
                return DayBrush.Color;
            return NightBrush.Color;
        }
    }

    public SolidBrush ActiveBrush
    {
        get
        {
            if (!AppState.IsNightMode)
                return DayBrush;
            return NightBrush;
        }
    }

    private static Dictionary<Color, ThemeBrush> colorCache
        = new Dictionary<Color, ThemeBrush>();

    /// <summary>
    /// Keyed by iColor reference, since iColor defines no equality of its own: two separately built
    /// iColors with equal colors get two entries, while iColors produced by the implicit Color
    /// conversion are cached and so hit here.
    /// </summary>
    private static Dictionary<iColor, ThemeBrush> iColorCache
        = new Dictionary<iColor, ThemeBrush>();

    private static Dictionary<Color, SolidBrush> solidBrushCache
        = new Dictionary<Color, SolidBrush>();

    public readonly SolidBrush DayBrush, NightBrush;


    /// <summary>
    /// Bypasses both ThemeBrush caches and builds a new object on every call, although its
    /// SolidBrushes still come from solidBrushCache.
    /// </summary>
    public static ThemeBrush FromDayAndNightColors(Color dayColor, Color nightColor) =>
        new ThemeBrush(new iColor(dayColor, nightColor));

    public static ThemeBrush GetOrCreateFromColor(Color color)
    {
        if (colorCache.TryGetValue(color, out ThemeBrush r))
            return r;
        colorCache.Add(color, r = new ThemeBrush(color));
        return r;
    }

    public static ThemeBrush GetOrCreateFromIColor(iColor color)
    {
        if (!iColorCache.TryGetValue(color, out ThemeBrush brush))
        {
            brush = new ThemeBrush(color);
            iColorCache.Add(color, brush);
        }
        return brush;
    }

    private ThemeBrush(Color color) =>
        DayBrush = NightBrush = GetOrCreateSolidBrush(color);

    private ThemeBrush(iColor color)
    {
        DayBrush = GetOrCreateSolidBrush(color.DayColor);
        // Reusing DayBrush when both colors match keeps the two fields the same reference, which
        // ToString relies on.
        NightBrush = color.HasOnlyOneColor ? DayBrush : GetOrCreateSolidBrush(color.NightColor);
    }

    /// <summary>
    /// Brushes are shared per color, so the reference comparison is true only when the day and
    /// night colors differ.
    /// </summary>
    public override string ToString() => DayBrush != NightBrush
        ? string.Concat("Brush(", DayBrush.Color, ", ", NightBrush.Color, ")")
        : string.Concat("Brush(", DayBrush.Color, ")");

    private SolidBrush GetOrCreateSolidBrush(Color color)
    {
        if (!solidBrushCache.TryGetValue(color, out SolidBrush r))
        {
            r = new SolidBrush(color);
            solidBrushCache.Add(color, r);
        }
        return r;
    }

    public static implicit operator SolidBrush (ThemeBrush b) =>
        AppState.IsNightMode ? b.NightBrush : b.DayBrush;
}
