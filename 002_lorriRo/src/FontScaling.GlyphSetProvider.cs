/*
 * Maps requested font sizes and styles onto a fixed pool of bitmap fonts, and produces scaled
 * copies of them for the current UI scale. RecalcScale derives baseScale, zoomScale and
 * layoutScale from the two UI factors and empties every scaled-font cache. ScaleFont and
 * ScaleZoomFont then go through GetScaledFont, which looks up or builds a clone of the nearest
 * pooled font and records the reverse mapping that FindSourceFont reads. While a scale lock set by
 * StartScaleLock is running, both scaling methods hand fonts back unchanged; ClearScaleLock resets
 * that lock. GetFont picks pool entries, and StepFontSize walks through them.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using lorriRo;


// Stores fonts at various sizes, and scales them as necessary.
partial class FontScaling
{
    /// <summary>
    /// The two factors multiplied together in RecalcScale; the other partial exposes them as ScaleX
    /// and ScaleY.
    /// </summary>
    private static float _uiScale = 1.0f;
    private static float _uiBaseScale = 1.0f;

    /// <summary>
    /// Before this time ScaleFont and ScaleZoomFont return their input untouched; ClearScaleLock
    /// sets it to Time.Zero.
    /// </summary>
    private static Time _actualSizeTextUntil;


    /// <summary>
    /// Reads pool properties through GetFont for sizes 6 to 40 in three styles so they are touched
    /// ahead of use; because GetFont clamps to 32, sizes 33 to 40 repeat the size-32 lookups.
    /// </summary>
    public static void PreloadFonts()
    {
        for (int size = 6; size <= 40; size++)
        {
            GetFont(size, FontStyle.Regular);
            GetFont(size, FontStyle.Bold);
            GetFont(size, FontStyle.Italic);
        }
    }


    /// <summary>
    /// Must run whenever either UI factor changes, because the caches below hold fonts built for
    /// the old factors.
    /// </summary>
    private static void RecalcScale(float uiScale, float uiBaseScale)
    {
        _uiScale = uiScale;
        _uiBaseScale = uiBaseScale;
        {
            // Example: uiScale 1.5 and uiBaseScale 1.5 give 2.25, so baseScale is capped to 2 and
            // zoomScale to 1.6, or to 1.25 in compact layout.
            baseScale = _uiScale * _uiBaseScale;
            zoomScale = baseScale;

            if (baseScale > 2f)
                baseScale = 2f;

            float maxZoomScale = (Constants.IsCompactLayout ? 1.25f : 1.6f);

            if (zoomScale > maxZoomScale)
                zoomScale = maxZoomScale;
            else
                if (zoomScale < 1f)
                    zoomScale = 1f;
        }


        // Only uiScale is tested here, not the product, so uiScale 1.2 with any base factor counts
        // as high density.
        isHighDensity = (uiScale >= 1.2f);
        layoutScale = (isHighDensity ? 1.25f : 1.0f);

        // Delete any cached fonts.
        _baseScaled.Clear();
        _baseSources.Clear();
        _zoomScaled.Clear();
        _zoomSources.Clear();

        // Clearing the one-entry memo keeps the next GetScaledFont call from returning a font from
        // the emptied caches.
        _lastSource = null;
    }



    public static int ScaleValue(int length)
    {
        // Example: with layoutScale 1.25, 14 becomes 17.5 and rounds to 18; 10 becomes 12.5 and
        // rounds to even, giving 12. With layoutScale 1 the value comes back unchanged.
        return (int) Math.Round(length * layoutScale);
    }



    public static void StartScaleLock()
    {
        // Each call moves the end of the lock to two seconds after the current application time,
        // so repeated calls extend it.
        _actualSizeTextUntil = Time.ApplicationTime + Time.FromSeconds(2);
    }

    public static void ClearScaleLock()
    {
        _actualSizeTextUntil = Time.Zero;
    }


    /// <summary>
    /// Returns the font the given scaled font was made from, otherwise the given font.
    /// </summary>
    public static BitmapFont FindSourceFont(BitmapFont v)
    {
        // Only the base-scale reverse map is searched, so a font produced by ScaleZoomFont is
        // logged as an error and returned as is.
        BitmapFont result;
        if (!_baseSources.TryGetValue(v, out result))
        {
            Log.Error(StringTable.Lookup(36150), v);
            result = v;
        }

        return result;
    }


    /// <summary>
    /// A cache of scaled fonts.
    /// </summary>
    private static Dictionary<BitmapFont, BitmapFont> _baseScaled = new Dictionary<BitmapFont, BitmapFont>();
    /// <summary>
    /// Reverse of _baseScaled: maps each scaled clone back to the font it was made from, for
    /// FindSourceFont.
    /// </summary>
    private static Dictionary<BitmapFont, BitmapFont> _baseSources = new Dictionary<BitmapFont, BitmapFont>();
    /// <summary>
    /// Zoom-scale counterparts of the two base maps, filled by ScaleZoomFont.
    /// </summary>
    private static Dictionary<BitmapFont, BitmapFont> _zoomScaled = new Dictionary<BitmapFont, BitmapFont>();
    private static Dictionary<BitmapFont, BitmapFont> _zoomSources = new Dictionary<BitmapFont, BitmapFont>();

    /// <summary>
    /// One-entry memo of the last GetScaledFont call, shared by the base and zoom paths and keyed
    /// by source font and scale together.
    /// </summary>
    private static BitmapFont _lastSource = null;
    private static BitmapFont _lastResult = null;
    private static float _lastScale = 0;

    public static BitmapFont ScaleFont(BitmapFont v)
    {
        // Lock check comes first, so while the lock runs the caches are neither read nor filled.
        if (Time.ApplicationTime < _actualSizeTextUntil)
            return v;

        return GetScaledFont(v, baseScale, _baseScaled, _baseSources);
    }
    public static BitmapFont ScaleZoomFont(BitmapFont v)
    {
        if (Time.ApplicationTime < _actualSizeTextUntil)
            return v;

        return GetScaledFont(v, zoomScale, _zoomScaled, _zoomSources);
    }

    /// <summary>
    /// Returns the input for scale 1 or a null font, else a cached or newly built clone, filling
    /// both maps on a miss.
    /// </summary>
    private static BitmapFont GetScaledFont(BitmapFont v, float scale,
        Dictionary<BitmapFont, BitmapFont> scaledBySource, Dictionary<BitmapFont, BitmapFont> sourceByScaled)
    {
        if (scale == 1.0)
            return v;

        if (v == null)
            return null;

        // The scale is compared as well as the font, because base and zoom calls share this memo.
        if (v == _lastSource && scale == _lastScale)
            return _lastResult;

        BitmapFont result;
        if (!scaledBySource.TryGetValue(v, out result))
        {
            // Example: a 12-point source at scale 1.25 asks for 15, which GetFont answers with the
            // 16-point pool font of the same style.
            result = GetFont((int) Math.Round(v.Size * scale), v.Style);
            // The cache entry is a clone marked dirty, not the pool font itself.
            result = result.Clone();
            result.IsDirty = true;
            scaledBySource.Add(v, result);

            // The guard keeps Add from throwing if this result is already recorded as a key.
            if (!sourceByScaled.ContainsKey(result))
                sourceByScaled.Add(result, v);
        }

        _lastSource = v;
        _lastResult = result;
        _lastScale = scale;

        return _lastResult;
    }

    /// <summary>
    /// Gets a font of the given size and style. This
    /// pulls from a pool of available fonts and selects the closest
    /// available one corresponding to the required style.
    /// </summary>
    public static BitmapFont GetFont(int size, FontStyle style)
    {
        // Example: 40 is clamped to 32 and 4 to 6 before the switch.
        size = MathUtil.Clamp(size, 6, 32);

        if (style == FontStyle.Regular)
        {
            // Sizes between pool entries round to a nearby entry: 15 gives 16, 23 and 25 give 24,
            // 26 to 29 give 28, and 30 to 32 fall to the default of 32.
            switch (size)
            {
                case 6: return Font6Regular;
                case 7: return Font7Regular;
                case 8: return Font8Regular;
                case 9: return Font9Regular;
                case 10: return Font10Regular;
                case 11: return Font11Regular;
                case 12: return Font12Regular;
                case 13: return Font13Regular;
                case 14: return Font14Regular;
                case 15:
                case 16: return Font16Regular;
                case 17:
                case 18: return Font18Regular;
                case 19:
                case 20: return Font20Regular;
                case 21:
                case 22: return Font22Regular;
                case 23:
                case 24:
                case 25: return Font24Regular;
                case 26:
                case 27:
                case 28:
                case 29: return Font28Regular;
                default: return Font32Regular;
            }
        }
        else if (style == FontStyle.Bold)
        {
            switch (size)
            {
                // The pool holds only Regular fonts at 6 to 8, so this style falls back to them
                // there; the two branches below do the same.
                case 6: return Font6Regular;
                case 7: return Font7Regular;
                case 8: return Font8Regular;
                case 9: return Font9Bold;
                case 10: return Font10Bold;
                case 11: return Font11Bold;
                case 12: return Font12Bold;
                case 13: return Font13Bold;
                case 14: return Font14Bold;
                case 15:
                case 16: return Font16Bold;
                case 17:
                case 18: return Font18Bold;
                case 19:
                case 20: return Font20Bold;
                case 21:
                case 22: return Font22Bold;
                case 23:
                case 24:
                case 25: return Font24Bold;
                case 26:
                case 27:
                case 28:
                case 29: return Font28Bold;
                default: return Font32Bold;
            }
        }
        else if (style == FontStyle.Underline)
        {
            switch (size)
            {
                case 6: return Font6Regular;
                case 7: return Font7Regular;
                case 8: return Font8Regular;
                case 9: return Font9Underline;
                case 10: return Font10Underline;
                case 11: return Font11Underline;
                case 12: return Font12Underline;
                case 13: return Font13Underline;
                case 14: return Font14Underline;
                case 15:
                case 16: return Font16Underline;
                case 17:
                case 18: return Font18Underline;
                case 19:
                case 20: return Font20Underline;
                case 21:
                case 22: return Font22Underline;
                case 23:
                case 24:
                case 25: return Font24Underline;
                case 26:
                case 27:
                case 28:
                case 29: return Font28Underline;
                default: return Font32Underline;
            }
        }
        else
        {
            // Bold|Underline and any other style value reach this branch.
            switch (size)
            {
                case 6: return Font6Regular;
                case 7: return Font7Regular;
                case 8: return Font8Regular;
                case 9: return Font9BoldUnderline;
                case 10: return Font10BoldUnderline;
                case 11: return Font11BoldUnderline;
                case 12: return Font12BoldUnderline;
                case 13: return Font13BoldUnderline;
                case 14: return Font14BoldUnderline;
                case 15:
                case 16: return Font16BoldUnderline;
                case 17:
                case 18: return Font18BoldUnderline;
                case 19:
                case 20: return Font20BoldUnderline;
                case 21:
                case 22: return Font22BoldUnderline;
                case 23:
                case 24:
                case 25: return Font24BoldUnderline;
                case 26:
                case 27:
                case 28:
                case 29: return Font28BoldUnderline;
                default: return Font32BoldUnderline;
            }
        }
    }

    public static BitmapFont GetSmallerFont(BitmapFont gs)
    {
        return StepFontSize(gs, -1);
    }
    public static BitmapFont GetLargerFont(BitmapFont gs)
    {
        return StepFontSize(gs, 1);
    }
    /// <summary>
    /// Repeats the step until GetFont returns a different pool entry, since neighbouring sizes can
    /// share one. Example: 16 stepping down tries 15, which still gives Font16, then 14, which
    /// gives Font14. Outside 8 to 32 it stops and returns gs itself. gs.Size is truncated to int
    /// first.
    /// </summary>
    public static BitmapFont StepFontSize(BitmapFont gs, int h)
    {
        BitmapFont result = gs;
        int nextSize = (int) gs.Size;
        while (result == gs)
        {
            nextSize += h;

            if (nextSize < 8 || nextSize > 32)
                // Can't go any higher/lower
                break;

            result = GetFont(nextSize, gs.Style);
        }

        return result;
    }

    public static void NoOp()
    {
    }
}
