/*
 * Holds colors that have a day and a night variant and resolve to one of them from
 * AppState.IsNightMode at the moment they are read or converted. iColor is the basic pair, and its
 * implicit conversions turn a plain Color into a cached single-color iColor and turn an iColor
 * back into the Color for the current mode. iGradientColor groups two iColors as the top and
 * bottom of a named gradient. The two iColors are either given directly or derived from one base
 * iColor by brightening it for the top and darkening it for the bottom.
 */
using System.Drawing;
using System.Collections.Generic;

namespace lorriRo
{
    public class iGradientColor
    {
        public string Name;
        public iColor TopColor, BottomColor;

        public iGradientColor(string name, iColor topColor, iColor bottomColor)
        {
            this.Name = name;
            this.TopColor = topColor;
            this.BottomColor = bottomColor;
        }

        /// <summary>A gradient named after its direction.</summary>
        public iGradientColor(System.Drawing.Drawing2D.LinearGradientMode mode, iColor topColor, iColor bottomColor)
            : this(mode.ToString(), topColor, bottomColor)
        {
        }

        /// <summary>
        /// Derives both ends from one color, separately for its day and night parts: a
        /// gradientFactor of 0.2 passes 1.2 to ImageUtility.BrightenColor for the top and 0.8 for
        /// the bottom.
        /// </summary>
        public iGradientColor(string name, iColor color, float gradientFactor)
        {
            Color topDayColor = ImageUtility.BrightenColor(color.DayColor, 1 + gradientFactor, 0);
            Color topNightColor = ImageUtility.BrightenColor(color.NightColor, 1 + gradientFactor, 0);
            TopColor = new iColor (topDayColor, topNightColor);

            Color bottomDayColor = ImageUtility.BrightenColor(color.DayColor, 1 - gradientFactor, 0);
            Color bottomNightColor = ImageUtility.BrightenColor(color.NightColor, 1 - gradientFactor, 0);
            BottomColor = new iColor(bottomDayColor, bottomNightColor);

            Name = name;
        }

        public override string ToString()
        {
            return string.Concat("GradiColor(Name=", Name, " TopColor=", TopColor, " BottomColor=", BottomColor, ")");
        }
    }

    public class iColor
    {
        public readonly Color DayColor, NightColor;
        public Color CurrentColor => (AppState.IsNightMode) ? NightColor : DayColor;
        public bool HasOnlyOneColor => (DayColor == NightColor);
        
        public iColor (Color singleColor) : this(singleColor, singleColor) { }

        public iColor(Color dayColor, Color nightColor)
        {
            DayColor = dayColor;
            NightColor = nightColor;
        }

        public override string ToString()
        {
            if (DayColor != NightColor)
                return string.Concat("iColor(DayColor=", DayColor, ", NightColor=", NightColor, ")");
            else
                return string.Concat("iColor(", DayColor, ")");
        }

        /// <summary>
        /// Resolved once, at conversion time: a Color obtained this way does not follow a later
        /// switch of AppState.IsNightMode.
        /// </summary>
        public static implicit operator Color (iColor c)
        {
            return (AppState.IsNightMode) ? c.NightColor : c.DayColor;
        }

        public static iColor FromGreyscale (int brightness)
        {
            return FromGreyscale(brightness, brightness);
        }

        /// <summary>
        /// Each value is used for all three channels with alpha 255, and Color.FromArgb throws for
        /// values outside 0 to 255.
        /// </summary>
        public static iColor FromGreyscale (int day, int night)
        {
            return new iColor(
                Color.FromArgb(day, day, day),
                Color.FromArgb(night, night, night));
        }
        
        public static iColor FromArgb (int r, int g, int b)
        {
            return new iColor(Color.FromArgb(r, g, b));
        }

        /// <summary>
        /// Shared by the implicit conversion below so that each distinct Color maps to one iColor
        /// instance, which lets reference-keyed caches such as the one in ThemeBrush find it again.
        /// </summary>
        private static Dictionary<Color, iColor> cache = new Dictionary<Color, iColor>();

        public static implicit operator iColor (Color color)
        {
            if (!cache.TryGetValue(color, out iColor value))
            {
                value = new iColor(color);
                cache.Add(color, value);
            }
            return value;
        }
    }
}
