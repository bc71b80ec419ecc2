using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace lorriRo;

/// <summary>
/// The parts of ImageUtility that take 002's theme colours (iColor, iGradientColor, iColors), kept
/// apart from the pixel routines: vertical gradient fills and the named 565 colours 002 uses.
/// </summary>
public partial class ImageUtility
{
    /// <summary>
    /// Named colours 002 draws with, taken from the matching iColors entries.
    /// </summary>
    public partial struct Color565
    {
        /// <summary>BlueDark</summary>
        public readonly static Color565 BlueDark = FromColor(iColors.Blue_Dark);

        /// <summary>BlueLight</summary>
        public readonly static Color565 BlueLight = FromColor(iColors.Blue_Light);

        /// <summary>BrightGreen (no iColors entry: full green)</summary>
        public readonly static Color565 BrightGreen = FromColor(Color.Lime);

        /// <summary>DarkGray</summary>
        public readonly static Color565 DarkGray = FromColor(iColors.Gray_Dark);

        /// <summary>GreenBrighter2</summary>
        public readonly static Color565 GreenBrighter2 = FromColor(iColors.Green_Brighter2);

        /// <summary>GreenLighter2</summary>
        public readonly static Color565 GreenLighter2 = FromColor(iColors.Green_Lighter2);

        /// <summary>LightGray</summary>
        public readonly static Color565 LightGray = FromColor(iColors.Gray_Light);

        /// <summary>LightestGray</summary>
        public readonly static Color565 LightestGray = FromColor(iColors.Gray_Lightest);

        /// <summary>MagentaLighter</summary>
        public readonly static Color565 MagentaLighter = FromColor(iColors.Magenta_Lighter);

        /// <summary>Orange</summary>
        public readonly static Color565 Orange = FromColor(iColors.Orange);

        /// <summary>OrangeDark</summary>
        public readonly static Color565 OrangeDark = FromColor(iColors.Orange_Dark);

        /// <summary>PurpleLight</summary>
        public readonly static Color565 PurpleLight = FromColor(iColors.Purple_Light);

        /// <summary>RedDark</summary>
        public readonly static Color565 RedDark = FromColor(iColors.Red_Dark);

        /// <summary>RedLight</summary>
        public readonly static Color565 RedLight = FromColor(iColors.Red_Light);

        /// <summary>TealLight</summary>
        public readonly static Color565 TealLight = FromColor(iColors.Teal_Light);

        /// <summary>YellowDark</summary>
        public readonly static Color565 YellowDark = FromColor(iColors.Yellow_Dark);
    }

    /// <summary>
    /// Fills rect from the gradient's top colour down to its bottom colour.
    /// </summary>
    public static void GradientFill(Bitmap bitmap, Rectangle rect, iGradientColor gradient)
    {
        GradientFill(bitmap, rect, gradient.TopColor, gradient.BottomColor);
    }

    /// <summary>
    /// Fills rect with color, lit from the top: strength 0.2 runs from 1.2 times the colour down
    /// to 0.8 times it; 0 gives a flat fill.
    /// </summary>
    public static void GradientFill(Bitmap bitmap, Rectangle rect, iColor color, float strength)
    {
        GradientFill(bitmap, rect, color, strength, null);
    }

    /// <summary>
    /// Fills rect with the gradient when one is given, else as GradientFill(bitmap, rect, color,
    /// strength).
    /// </summary>
    public static void GradientFill(Bitmap bitmap, Rectangle rect, iColor color, float strength, iGradientColor gradient)
    {
        if (gradient != null)
        {
            GradientFill(bitmap, rect, gradient);
            return;
        }
        Color c = color;
        GradientFill(bitmap, rect, (iColor)BrightenColor(c, 1 + strength, 0), (iColor)BrightenColor(c, 1 - strength, 0));
    }

    /// <summary>
    /// Fills rect with a vertical gradient from top to bottom (the current day or night colours).
    /// </summary>
    public static void GradientFill(Bitmap bitmap, Rectangle rect, iColor top, iColor bottom)
    {
        if (rect.Width <= 0 || rect.Height <= 0) return;
        Color topColor = top, bottomColor = bottom;
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            if (topColor == bottomColor)
            {
                using (SolidBrush brush = new SolidBrush(topColor))
                    g.FillRectangle(brush, rect);
                return;
            }
            // The brush spans one pixel beyond the rectangle so the last row gets the bottom colour.
            Rectangle span = new Rectangle(rect.X, rect.Y - 1, rect.Width, rect.Height + 1);
            using (LinearGradientBrush brush = new LinearGradientBrush(span, topColor, bottomColor, LinearGradientMode.Vertical))
                g.FillRectangle(brush, rect);
        }
    }
}
