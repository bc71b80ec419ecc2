/*
 * Draws a wind barb from the current METAR as an overlay, by pointing the base layer's overlay
 * callback at a renderer sized at construction.
 */
using System.Drawing;
using lorriRo;

internal class WindBarbLayer : OverlayLayer
{
    public lorriRo.Weather.WindBarbRenderer BarbRenderer;
    public lorriRo.Weather.Metar CurrentMetar;

    public WindBarbLayer(System.Drawing.Rectangle bounds, ThemeBrush theme, int barbWidth, int barbHeight) : base(bounds, theme, null)
    {
        // The base constructor gets null for the handler, so it is set here.
        OverlayHandler = new System.Action<ControlBase, Graphics, Bitmap, System.Drawing.Point>(DrawBarb);
        BarbRenderer = new lorriRo.Weather.WindBarbRenderer(barbWidth, barbHeight);
    }

    private void DrawBarb(ControlBase control, Graphics graphics, Bitmap bitmap, System.Drawing.Point location)
    {
        // CurrentMetar is read at each draw, so a value assigned later shows on the next draw.
        BarbRenderer.Draw(graphics, bitmap, location, CurrentMetar);
    }

    public static lorriRo.Distance OneNauticalMile = lorriRo.Distance.FromNauticalMiles(1);
}
