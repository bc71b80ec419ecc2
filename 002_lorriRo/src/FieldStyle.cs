/*
 * Holds the font, color, brush and pen used to draw a field, with no behavior.
 */
using System.Drawing;

using lorriRo;

internal class FieldStyle
{
    public BitmapFont Renderer;

    public lorriRo.iColor Colors;

    public ThemeBrush Brush;

    public ThemedPen Pen;

    public FieldStyle() { }
}
