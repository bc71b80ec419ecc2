/*
 * Pairs a text colour with a font and one brush. Font returns Theme, and Brush and Background both
 * return Layout, so they are aliases for the same objects.
 */
using OpenTK;

namespace lorriRo
{
    public class UIStyle
    {
        public iColor TextColor;
        internal ThemeBrush Layout;
        internal UIStyle(BitmapFont theme, iColor textColor, ThemeBrush layout)
        {
            Theme = theme;
            TextColor = textColor;
            Layout = layout;
        }

        internal BitmapFont Theme;

        internal BitmapFont Font { get { return Theme; } }
        internal ThemeBrush Brush { get { return Layout; } }
        internal ThemeBrush Background { get { return Layout; } }
    }
}
