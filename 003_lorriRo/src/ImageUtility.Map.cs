using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo;

/// <summary>
/// The ImageUtility members 002's map rendering calls that this older copy lacked. They work on
/// the renderer's pixel format (Bitmaps.PixelFormat); buffers passed as a pointer and a size are
/// taken as rows of width * Bitmaps.PixelFormatByteSize bytes.
/// </summary>
public partial class ImageUtility
{
    /// <summary>
    /// The colour key 002 uses for transparent pixels (magenta).
    /// </summary>
    private const uint TransparentKey = 0xFFFF00FFu;

    /// <summary>
    /// Fills a whole buffer with one colour.
    /// </summary>
    public static unsafe void ClearImage(IntPtr scan0, Size size, Color color)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        FillRect((byte*)scan0, size.Width * bpp, size.Width, size.Height, bpp, 0, 0, size.Width, size.Height,
            PixelFromColor(color));
    }

    /// <summary>
    /// Fills a rectangle of a locked image, clipped to it.
    /// </summary>
    public static unsafe void FillRectangle(IntPtr scan0, int width, int height, int stride, Rectangle rect, Color color)
    {
        FillRect((byte*)scan0, stride, width, height, Bitmaps.PixelFormatByteSize, rect.X, rect.Y, rect.Width, rect.Height,
            PixelFromColor(color));
    }

    /// <summary>
    /// Scales each channel by factor and adds offset, clamped to 0..255; alpha is kept.
    /// </summary>
    public static Color BrightenColor(Color color, float factor, int offset)
    {
        return Color.FromArgb(color.A, Channel(color.R * factor + offset), Channel(color.G * factor + offset),
            Channel(color.B * factor + offset));
    }

    private static int Channel(float value)
    {
        return value <= 0 ? 0 : value >= 255 ? 255 : (int)(value + 0.5f);
    }

    /// <summary>
    /// Writes a darkened copy of src into dest: each channel keeps
    /// darkenStrength / (darkenFactor + darkenStrength) of its value (5, 3 keeps 3/8). A mode other
    /// than 0 copies the transparent key colour unchanged so it stays transparent.
    /// </summary>
    public static unsafe void DarkenImage(IntPtr src, IntPtr dest, int width, int height, uint darkenFactor,
        int darkenStrength, int mode)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        int keep = (int)(256L * darkenStrength / Math.Max(1, darkenFactor + darkenStrength));
        uint key = bpp == 4 ? TransparentKey : Rgb32To565(TransparentKey);
        byte* s = (byte*)src, d = (byte*)dest;
        for (long i = 0, n = (long)width * height; i < n; i++, s += bpp, d += bpp)
        {
            uint pixel = GetPixel(s, bpp);
            SetPixel(d, bpp, (mode != 0 && SameColor(pixel, key, bpp)) ? pixel : ScalePixel(pixel, keep, bpp));
        }
    }

    /// <summary>
    /// Writes an inverted copy of src into dest, keeping the transparent key colour. The device
    /// routine's last argument (5 at its only call) has no counterpart here.
    /// </summary>
    public static unsafe void InvertImage(IntPtr src, IntPtr dest, int width, int height, int unused)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        uint key = bpp == 4 ? TransparentKey : Rgb32To565(TransparentKey);
        uint mask = bpp == 4 ? 0x00FFFFFFu : 0xFFFFu;
        byte* s = (byte*)src, d = (byte*)dest;
        for (long i = 0, n = (long)width * height; i < n; i++, s += bpp, d += bpp)
        {
            uint pixel = GetPixel(s, bpp);
            SetPixel(d, bpp, SameColor(pixel, key, bpp) ? pixel : pixel ^ mask);
        }
    }

    /// <summary>
    /// Inverts locked image data in place; with darken set the result is also darkened by half
    /// (night mode).
    /// </summary>
    public static unsafe void InvertColors2(BitmapData data, bool darken)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        uint mask = bpp == 4 ? 0x00FFFFFFu : 0xFFFFu;
        for (int row = 0; row < data.Height; row++)
        {
            byte* p = (byte*)data.Scan0 + (long)row * data.Stride;
            for (int col = 0; col < data.Width; col++, p += bpp)
            {
                uint pixel = GetPixel(p, bpp) ^ mask;
                SetPixel(p, bpp, darken ? ScalePixel(pixel, 128, bpp) : pixel);
            }
        }
    }

    /// <summary>
    /// Darkens locked image data by 50%.
    /// </summary>
    public static unsafe void DarkenBitmap50(BitmapData data)
    {
        Darken565ByFiftyPercent((Int16*)data.Scan0, data.Stride, data.Width, data.Height);
    }

    /// <summary>
    /// The form 002 calls, with colours as pixel values of the renderer's format.
    /// </summary>
    public unsafe static void Blend3ColorFull(BitmapData destData, IntPtr colorIndicesPtr,
        int width, int height, int masterAlpha, uint color1, uint color2)
    {
        Blend3ColorPixels((byte*)destData.Scan0, destData.Stride, (byte*)colorIndicesPtr, width, height,
            masterAlpha, color1, color2);
    }

    /// <summary>
    /// Loads an image file into a Bitbank in the renderer's pixel format.
    /// </summary>
    public static Bitmaps.Bitbank LoadBitbankFromFile(string filename)
    {
        return LoadBBbitmapFromFile(filename);
    }

    /// <summary>
    /// Draws a per-pixel alpha image into a bitmap at dest.Location: through its alpha factors,
    /// else skipping its transparent colour, else as a plain copy.
    /// </summary>
    public static unsafe void DrawImage(AlphaBitmap image, Bitmap target, Graphics g, Rectangle dest)
    {
        if (image == null) return;
        g.Flush();
        AlphaBitmap.BitmapPixels pixels = image.BitmapData;
        BitmapData data = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), ImageLockMode.ReadWrite,
            Bitmaps.PixelFormat);
        try
        {
            if (pixels != null && pixels.PixelsPtr != IntPtr.Zero)
            {
                if (image.AlphaFactors != null)
                    pixels.BlendToBitmap(data, 0, 0, dest.X, dest.Y, 256, image.AlphaFactors);
                else if (image.UsesTransparentColor)
                    pixels.BlendToBitmap(data, 0, 0, dest.X, dest.Y, 256, PixelFromColor(image.TransparentColor));
                else
                    CopyBlock((byte*)data.Scan0, data.Stride, data.Width, data.Height, (byte*)pixels.PixelsPtr,
                        pixels.Width * Bitmaps.PixelFormatByteSize, pixels.Width, pixels.Height, dest.X, dest.Y, 0, 0,
                        Math.Min(dest.Width, pixels.Width), Math.Min(dest.Height, pixels.Height));
            }
            else if (image.Bitmap != null)
            {
                Bitmap bitmap = image.Bitmap;
                BitmapData src = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly,
                    Bitmaps.PixelFormat);
                try
                {
                    if (image.AlphaFactors != null)
                        AlphaBlend(target, data, bitmap, src, dest.X, dest.Y, 256, image.AlphaFactors);
                    else if (image.UsesTransparentColor)
                        AlphaBlend(target, data, bitmap, src, dest.X, dest.Y, 256, image.TransparentColor);
                    else
                        Blit16Bit(target, data, bitmap, src, dest.X, dest.Y);
                }
                finally
                {
                    bitmap.UnlockBits(src);
                }
            }
        }
        finally
        {
            target.UnlockBits(data);
        }
    }

    /// <summary>
    /// Copies image memory given as byte pointers (destination stride first).
    /// </summary>
    public unsafe static void Blit16Bit(byte* dest, byte* src, int destStride, int srcStride,
        int destWidth, int destHeight, int srcWidth, int srcHeight, int destX, int destY)
    {
        Blit16Bit((char*)dest, (char*)src, destStride, srcStride, destWidth, destHeight, srcWidth, srcHeight, destX, destY);
    }

    /// <summary>
    /// Blends the source region (srcX, srcY, srcWidth, srcHeight) to (destX, destY) at
    /// alphaFactor (0..256), leaving the destination where the source has the transparent colour.
    /// </summary>
    public unsafe static void AlphaBlend(Bitmap destImage, BitmapData destData, Bitmap srcImage, BitmapData srcData,
        int srcX, int srcY, int srcWidth, int srcHeight, int destX, int destY, int alphaFactor, Color transparentColor)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        uint transparent = PixelFromColor(transparentColor);
        BlendRegion(destImage, destData, srcImage, srcData, srcX, srcY, srcWidth, srcHeight, destX, destY,
            (d, s, x, y) =>
            {
                uint sp = GetPixel(s, bpp);
                if (!SameColor(sp, transparent, bpp))
                    SetPixel(d, bpp, BlendPixels(sp, GetPixel(d, bpp), alphaFactor, bpp));
            });
    }

    /// <summary>
    /// Blends the source region (srcX, srcY, srcWidth, srcHeight) to (destX, destY) through
    /// per-pixel alpha values indexed [source row, source column], scaled by alphaFactor (0..256).
    /// </summary>
    public unsafe static void AlphaBlend(Bitmap destImage, BitmapData destData, Bitmap srcImage, BitmapData srcData,
        int srcX, int srcY, int srcWidth, int srcHeight, int destX, int destY, int alphaFactor, byte[,] alphaFactors)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        BlendRegion(destImage, destData, srcImage, srcData, srcX, srcY,
            Math.Min(srcWidth, alphaFactors.GetLength(1) - srcX), Math.Min(srcHeight, alphaFactors.GetLength(0) - srcY),
            destX, destY,
            (d, s, x, y) =>
            {
                int level = alphaFactors[y, x];
                int alpha = ((level + (level >> 7)) * alphaFactor) >> 8;
                if (alpha > 0)
                    SetPixel(d, bpp, BlendPixels(GetPixel(s, bpp), GetPixel(d, bpp), alpha, bpp));
            });
    }

    /// <summary>
    /// Calls blend for each pixel of the source region that lands on the destination; x and y
    /// are source coordinates.
    /// </summary>
    private static unsafe void BlendRegion(Bitmap destImage, BitmapData destData, Bitmap srcImage, BitmapData srcData,
        int srcX, int srcY, int srcWidth, int srcHeight, int destX, int destY, PixelBlend blend)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        if (srcX < 0) { srcWidth += srcX; destX -= srcX; srcX = 0; }
        if (srcY < 0) { srcHeight += srcY; destY -= srcY; srcY = 0; }
        srcWidth = Math.Min(srcWidth, srcImage.Width - srcX);
        srcHeight = Math.Min(srcHeight, srcImage.Height - srcY);
        if (srcWidth <= 0 || srcHeight <= 0) return;
        byte* src = (byte*)srcData.Scan0 + (long)srcY * srcData.Stride + (long)srcX * bpp;
        int offsetX = srcX, offsetY = srcY;
        BlendBlock((byte*)destData.Scan0, destData.Stride, destImage.Width, destImage.Height,
            src, srcData.Stride, srcWidth, srcHeight, destX, destY,
            (d, s, x, y) => blend(d, s, x + offsetX, y + offsetY));
    }

    /// <summary>
    /// The form 002 calls with a 32-bit transparent colour.
    /// </summary>
    public static void RotateFromToWrapper(Bitmaps.Bitbank srcB, Point srcOrigin, Rectangle srcRect,
        Bitmaps.Bitbank destB, Point destOrigin, double dRadAngle, double zoomFactor, uint transColor)
    {
        RotateFromToWrapper(srcB, srcOrigin, srcRect, destB, destOrigin, dRadAngle, zoomFactor, (int?)(int)transColor);
    }

    #region Sketch pens

    /// <summary>
    /// Draws a filled round dot of the given diameter (or, with sizeIsRadius 1, radius) at each
    /// point. See PaintSketchPixel for the pen and highlighter rules.
    /// </summary>
    public static unsafe void DrawTransparentDots(BitmapData imageData, Color565 color, Point[] points, int size,
        uint[] highlighterMask, bool isDarkMode, uint highlightThreshold, Color modeColor, int sizeIsRadius = 0)
    {
        if (points == null) return;
        int diameter = sizeIsRadius != 0 ? 2 * size + 1 : size;
        if (diameter < 1) diameter = 1;
        double r = diameter / 2.0;
        uint pixel = PixelFrom565(color.Value);
        foreach (Point p in points)
        {
            int x0 = p.X - (int)r, y0 = p.Y - (int)r;
            for (int y = y0; y < y0 + diameter; y++)
                for (int x = x0; x < x0 + diameter; x++)
                {
                    double dx = x + 0.5 - (x0 + r), dy = y + 0.5 - (y0 + r);
                    if (dx * dx + dy * dy <= r * r)
                        PaintSketchPixel(imageData, x, y, pixel, highlighterMask, isDarkMode, highlightThreshold, modeColor);
                }
        }
    }

    /// <summary>
    /// Draws connected lines width pixels wide through the points, painted like DrawTransparentDots.
    /// </summary>
    public static unsafe void DrawTransparentLines(BitmapData imageData, Color565 color, Point[] points, int width,
        uint[] highlighterMask, bool isDarkMode, uint highlightThreshold, Color modeColor)
    {
        if (points == null || points.Length < 2) return;
        if (width < 1) width = 1;
        int half = (width - 1) >> 1;
        uint pixel = PixelFrom565(color.Value);
        for (int i = 0; i + 1 < points.Length; i++)
        {
            int x0 = points[i].X, y0 = points[i].Y, x1 = points[i + 1].X, y1 = points[i + 1].Y;
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                for (int y = y0 - half; y < y0 - half + width; y++)
                    for (int x = x0 - half; x < x0 - half + width; x++)
                        PaintSketchPixel(imageData, x, y, pixel, highlighterMask, isDarkMode, highlightThreshold, modeColor);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }
    }

    /// <summary>
    /// Without a mask (a pen) the pixel takes the colour. With a mask (a highlighter, one entry
    /// per pixel) each pixel is painted once per mask clearing: it is left alone where it has
    /// the mode colour (text: black by day, white in dark mode), takes the colour where it is
    /// background (all channels at or above the threshold by day, at or below it in dark mode),
    /// and elsewhere is mixed with it (multiplied by day, screened in dark mode).
    /// </summary>
    private static unsafe void PaintSketchPixel(BitmapData data, int x, int y, uint pixel, uint[] mask,
        bool isDarkMode, uint threshold, Color modeColor)
    {
        if (x < 0 || y < 0 || x >= data.Width || y >= data.Height) return;
        int bpp = Bitmaps.PixelFormatByteSize;
        byte* p = (byte*)data.Scan0 + (long)y * data.Stride + (long)x * bpp;
        if (mask == null)
        {
            SetPixel(p, bpp, pixel);
            return;
        }
        long index = (long)y * data.Width + x;
        if (index >= mask.Length || mask[index] != 0) return;
        mask[index] = 1;
        Color under = ColorFromPixel(GetPixel(p, bpp));
        if (under.R == modeColor.R && under.G == modeColor.G && under.B == modeColor.B) return;
        Color ink = ColorFromPixel(pixel);
        int min = Math.Min(under.R, Math.Min(under.G, under.B)), max = Math.Max(under.R, Math.Max(under.G, under.B));
        Color result;
        if (!isDarkMode && min >= threshold || isDarkMode && max <= threshold)
            result = ink;
        else if (!isDarkMode)
            result = Color.FromArgb(under.R * ink.R / 255, under.G * ink.G / 255, under.B * ink.B / 255);
        else
            result = Color.FromArgb(255 - (255 - under.R) * (255 - ink.R) / 255,
                255 - (255 - under.G) * (255 - ink.G) / 255, 255 - (255 - under.B) * (255 - ink.B) / 255);
        SetPixel(p, bpp, PixelFromColor(result));
    }

    #endregion

    #region Georeferenced plates

    /// <summary>
    /// Builds the plate's opacity mask, one byte per pixel: 255 - the darkest channel, so white
    /// paper gets 0 (see-through) and ink stays opaque.
    /// </summary>
    public static unsafe void CreateGeoPlateOpacityMask(uint* image, byte* mask, int width, int height)
    {
        for (long i = 0, n = (long)width * height; i < n; i++)
        {
            uint c = image[i];
            uint min = Math.Min((c >> 16) & 0xFF, Math.Min((c >> 8) & 0xFF, c & 0xFF));
            mask[i] = (byte)(255 - min);
        }
    }

    /// <summary>
    /// Draws a plate rotated by angle (clockwise on screen) about srcOrigin and scaled by scale,
    /// with srcOrigin on destOrigin, inside the destination area [minX, maxX] x [minY, maxY].
    /// Only source pixels within srcRect are drawn. Opacity is 0..100; where an opacity mask
    /// (one byte per plate pixel) is given, masked pixels are raised toward fully opaque by their
    /// mask value, so plate ink stays visible over the map.
    /// </summary>
    public static unsafe void RenderGeoPlate(Bitmaps.Bitbank src, int srcOriginX, int srcOriginY, Rectangle srcRect,
        Bitmaps.Bitbank dest, int destOriginX, int destOriginY, double angle, double scale, uint opacity,
        int minX, int maxX, int minY, int maxY, byte* opacityMask)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        if (src.IsNull || dest.IsNull || scale <= 0) return;
        int baseAlpha = (int)(Math.Min(100u, opacity) * 256 / 100);
        double cos = Math.Cos(angle) / scale, sin = Math.Sin(angle) / scale;
        minX = Math.Max(0, minX);
        minY = Math.Max(0, minY);
        maxX = Math.Min(dest.Width - 1, maxX);
        maxY = Math.Min(dest.Height - 1, maxY);
        int left = Math.Max(0, srcRect.Left), top = Math.Max(0, srcRect.Top);
        int right = Math.Min(src.Width, srcRect.Right), bottom = Math.Min(src.Height, srcRect.Bottom);
        for (int y = minY; y <= maxY; y++)
        {
            byte* d = (byte*)dest.pBits + (long)y * dest.Pitch + (long)minX * bpp;
            double ry = y - destOriginY;
            for (int x = minX; x <= maxX; x++, d += bpp)
            {
                double rx = x - destOriginX;
                int sx = (int)Math.Floor(rx * cos + ry * sin + srcOriginX + 0.5);
                int sy = (int)Math.Floor(-rx * sin + ry * cos + srcOriginY + 0.5);
                if (sx < left || sy < top || sx >= right || sy >= bottom) continue;
                uint pixel = GetPixel((byte*)src.pBits + (long)sy * src.Pitch + (long)sx * bpp, bpp);
                int alpha = baseAlpha;
                if (opacityMask != null)
                    alpha += (256 - baseAlpha) * opacityMask[(long)sy * src.Width + sx] / 255;
                SetPixel(d, bpp, BlendPixels(pixel, GetPixel(d, bpp), alpha, bpp));
            }
        }
    }

    #endregion

    /// <summary>
    /// Polygon filling as 002's Android build does it: a row of colour values is made once and
    /// copied into each span.
    /// </summary>
    public static class Droid
    {
        /// <summary>
        /// Widest row a colour buffer covers.
        /// </summary>
        public const int MaxRowPixels = 4096;

        /// <summary>
        /// A row of MaxRowPixels pixel values of the colour in the renderer's format.
        /// </summary>
        public static int[] GetColorBuffer(Color color)
        {
            int[] buffer = new int[MaxRowPixels];
            int value = (int)PixelFromColor(color);
            for (int i = 0; i < buffer.Length; i++) buffer[i] = value;
            return buffer;
        }

        /// <summary>
        /// Fills the polygon (even-odd rule, pixel centres) with the colour of the buffer.
        /// </summary>
        public static unsafe void FillPolygon(Point[] points, BitmapData data, int[] colorBuffer)
        {
            if (points == null || points.Length < 3 || colorBuffer == null || colorBuffer.Length == 0) return;
            int bpp = Bitmaps.PixelFormatByteSize;
            int minY = int.MaxValue, maxY = int.MinValue;
            foreach (Point p in points) { minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); }
            minY = Math.Max(0, minY);
            maxY = Math.Min(data.Height - 1, maxY);
            double[] xs = new double[points.Length];
            for (int y = minY; y <= maxY; y++)
            {
                double cy = y + 0.5;
                int count = 0;
                for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
                {
                    Point a = points[i], b = points[j];
                    if ((a.Y <= cy) != (b.Y <= cy))
                        xs[count++] = a.X + (cy - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                }
                Array.Sort(xs, 0, count);
                byte* row = (byte*)data.Scan0 + (long)y * data.Stride;
                for (int k = 0; k + 1 < count; k += 2)
                {
                    int x0 = Math.Max(0, (int)Math.Ceiling(xs[k] - 0.5));
                    int x1 = Math.Min(data.Width - 1, (int)Math.Ceiling(xs[k + 1] - 0.5) - 1);
                    for (int x = x0; x <= x1; x++)
                        SetPixel(row + (long)x * bpp, bpp, (uint)colorBuffer[(x - x0) % colorBuffer.Length]);
                }
            }
        }
    }
}
