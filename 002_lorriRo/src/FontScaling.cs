/*
 * Gives the five PixelFontSet roles one shared pool font each, fixed once in the static
 * constructor: Font13Bold when Constants.ArePixelsBig is set, Font16Bold otherwise. These are pool
 * fonts, not scaled ones, so later ScaleX or ScaleY changes leave them as they are.
 */
using OpenTK;

using Constants = lorriRo.Constants;


internal partial class FontScaling
{
    public static class PixelFontSet
    {
        public static readonly BitmapFont
           HeadingFont , SubheadingFont, BodyFont,
         CaptionFont,
        FooterFont;

        static PixelFontSet()
        {
            BitmapFont heading;
            if (Constants.ArePixelsBig)
                heading = Font13Bold;
            else
                heading = Font16Bold;

            HeadingFont = heading;
            SubheadingFont = (Constants.ArePixelsBig ? Font13Bold : Font16Bold);
            BodyFont = (Constants.ArePixelsBig ? Font13Bold : Font16Bold);
            CaptionFont = (Constants.ArePixelsBig ? Font13Bold : Font16Bold);

            FooterFont = (Constants.ArePixelsBig ? Font13Bold : Font16Bold);
        }
    }
}
