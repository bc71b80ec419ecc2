using System.Collections.Generic;

namespace lorriRo
{
    /// <summary>
    /// Pens made from palette colours, cached by colour, and the text-field border shade.
    /// </summary>
    public static partial class iColors
    {
        /// <summary>The border shade of text fields (the darker gray of the palette).</summary>
        public static readonly System.Drawing.Color Gray_Deep = System.Drawing.Color.FromArgb(60, 60, 60);

        static readonly Dictionary<System.Drawing.Color, ThemedPen> fastPens = new Dictionary<System.Drawing.Color, ThemedPen>();

        /// <summary>A 1-pixel pen of the colour, made once per colour.</summary>
        internal static ThemedPen FastPen(System.Drawing.Color color)
        {
            ThemedPen pen;
            lock (fastPens) {
                if (!fastPens.TryGetValue(color, out pen)) {
                    pen = new ThemedPen(new iColor(color));
                    fastPens.Add(color, pen);
                }
            }
            return pen;
        }
    }
}
