using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace lorriRo;

/// <summary>
/// Managed versions of the device's native routines (cedll.dll, not part of the repository): the
/// cedll imports ImageUtility.cs declares are partial methods implemented here, plus the IntPtr
/// forms 002 calls. They work on the renderer's pixel format
/// (Bitmaps.PixelFormatByteSize: 2 = RGB565, 4 = 32 bpp RGB). Colours given as 565 values are
/// widened to 32 bpp when the renderer draws in 32 bpp; strides are in bytes.
/// </summary>
public partial class ImageUtility
{
    #region Pixel helpers

    /// <summary>
    /// Widens a 565 colour to 32 bpp (opaque), repeating the top bits into the low ones.
    /// </summary>
    internal static uint Rgb565To32(uint c565)
    {
        uint r = (c565 >> 11) & 0x1F;
        uint g = (c565 >> 5) & 0x3F;
        uint b = c565 & 0x1F;
        return 0xFF000000u | (((r << 3) | (r >> 2)) << 16) | (((g << 2) | (g >> 4)) << 8) | ((b << 3) | (b >> 2));
    }

    /// <summary>
    /// Narrows a 32 bpp colour to 565.
    /// </summary>
    internal static ushort Rgb32To565(uint c32)
    {
        return (ushort)((((c32 >> 19) & 0x1F) << 11) | (((c32 >> 10) & 0x3F) << 5) | ((c32 >> 3) & 0x1F));
    }

    /// <summary>
    /// A 565 colour as a pixel value of the renderer's format.
    /// </summary>
    internal static uint PixelFrom565(uint c565)
    {
        return Bitmaps.PixelFormatByteSize == 4 ? Rgb565To32(c565) : (c565 & 0xFFFF);
    }

    /// <summary>
    /// A colour as a pixel value of the renderer's format.
    /// </summary>
    internal static uint PixelFromColor(Color color)
    {
        uint c32 = 0xFF000000u | (uint)(color.R << 16) | (uint)(color.G << 8) | color.B;
        return Bitmaps.PixelFormatByteSize == 4 ? c32 : Rgb32To565(c32);
    }

    /// <summary>
    /// A pixel value of the renderer's format as a colour.
    /// </summary>
    internal static Color ColorFromPixel(uint pixel)
    {
        uint c32 = Bitmaps.PixelFormatByteSize == 4 ? pixel : Rgb565To32(pixel);
        return Color.FromArgb(255, (int)((c32 >> 16) & 0xFF), (int)((c32 >> 8) & 0xFF), (int)(c32 & 0xFF));
    }

    private static unsafe uint GetPixel(byte* p, int bpp)
    {
        return bpp == 4 ? *(uint*)p : *(ushort*)p;
    }

    private static unsafe void SetPixel(byte* p, int bpp, uint value)
    {
        if (bpp == 4) *(uint*)p = value;
        else *(ushort*)p = (ushort)value;
    }

    /// <summary>
    /// True when two pixels have the same colour (32 bpp ignores the alpha byte).
    /// </summary>
    private static bool SameColor(uint a, uint b, int bpp)
    {
        return bpp == 4 ? ((a ^ b) & 0xFFFFFF) == 0 : ((a ^ b) & 0xFFFF) == 0;
    }

    /// <summary>
    /// Blends src over dest; alpha is the source weight out of 256.
    /// </summary>
    internal static uint BlendPixels(uint src, uint dest, int alpha, int bpp)
    {
        if (alpha >= 256) return src;
        if (alpha <= 0) return dest;
        int inv = 256 - alpha;
        if (bpp == 4)
        {
            uint r = (uint)((((src >> 16) & 0xFF) * alpha + ((dest >> 16) & 0xFF) * inv) >> 8);
            uint g = (uint)((((src >> 8) & 0xFF) * alpha + ((dest >> 8) & 0xFF) * inv) >> 8);
            uint b = (uint)(((src & 0xFF) * alpha + (dest & 0xFF) * inv) >> 8);
            return 0xFF000000u | (r << 16) | (g << 8) | b;
        }
        uint r5 = (uint)((((src >> 11) & 0x1F) * alpha + ((dest >> 11) & 0x1F) * inv) >> 8);
        uint g6 = (uint)((((src >> 5) & 0x3F) * alpha + ((dest >> 5) & 0x3F) * inv) >> 8);
        uint b5 = (uint)(((src & 0x1F) * alpha + (dest & 0x1F) * inv) >> 8);
        return (r5 << 11) | (g6 << 5) | b5;
    }

    /// <summary>
    /// Scales each colour channel by factor/256.
    /// </summary>
    private static uint ScalePixel(uint pixel, int factor, int bpp)
    {
        return BlendPixels(0, pixel, 256 - factor, bpp) & (bpp == 4 ? 0xFFFFFFFFu : 0xFFFFu);
    }

    /// <summary>
    /// Grey level 0..255 of a mask pixel (the blue channel of a grey mask).
    /// </summary>
    private static int MaskLevel(uint pixel, int bpp)
    {
        if (bpp == 4) return (int)(pixel & 0xFF);
        int b = (int)(pixel & 0x1F);
        return (b << 3) | (b >> 2);
    }

    /// <summary>
    /// Clips a copy of a cw by ch block from source (sx, sy) to destination (dx, dy) against both
    /// images. Returns false when nothing is left.
    /// </summary>
    private static bool ClipBlock(ref int dx, ref int dy, ref int sx, ref int sy, ref int cw, ref int ch,
        int destWidth, int destHeight, int srcWidth, int srcHeight)
    {
        if (sx < 0) { dx -= sx; cw += sx; sx = 0; }
        if (sy < 0) { dy -= sy; ch += sy; sy = 0; }
        if (dx < 0) { sx -= dx; cw += dx; dx = 0; }
        if (dy < 0) { sy -= dy; ch += dy; dy = 0; }
        cw = Math.Min(cw, Math.Min(destWidth - dx, srcWidth - sx));
        ch = Math.Min(ch, Math.Min(destHeight - dy, srcHeight - sy));
        return (cw > 0) && (ch > 0);
    }

    private static unsafe void CopyBlock(byte* dest, int destStride, int destWidth, int destHeight,
        byte* src, int srcStride, int srcWidth, int srcHeight, int destX, int destY,
        int srcX, int srcY, int width, int height)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        if (!ClipBlock(ref destX, ref destY, ref srcX, ref srcY, ref width, ref height,
            destWidth, destHeight, srcWidth, srcHeight)) return;
        long rowBytes = (long)width * bpp;
        for (int row = 0; row < height; row++)
        {
            byte* d = dest + (long)(destY + row) * destStride + (long)destX * bpp;
            byte* s = src + (long)(srcY + row) * srcStride + (long)srcX * bpp;
            Buffer.MemoryCopy(s, d, rowBytes, rowBytes);
        }
    }

    /// <summary>
    /// Walks the source block clipped onto the destination and calls blend(dest, src, sx, sy)
    /// for each pixel pair.
    /// </summary>
    private unsafe delegate void PixelBlend(byte* destPixel, byte* srcPixel, int srcX, int srcY);

    private static unsafe void BlendBlock(byte* dest, int destStride, int destWidth, int destHeight,
        byte* src, int srcStride, int srcWidth, int srcHeight, int destX, int destY, PixelBlend blend)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        int srcX = 0, srcY = 0, width = srcWidth, height = srcHeight;
        if (!ClipBlock(ref destX, ref destY, ref srcX, ref srcY, ref width, ref height,
            destWidth, destHeight, srcWidth, srcHeight)) return;
        for (int row = 0; row < height; row++)
        {
            byte* d = dest + (long)(destY + row) * destStride + (long)destX * bpp;
            byte* s = src + (long)(srcY + row) * srcStride + (long)srcX * bpp;
            for (int col = 0; col < width; col++)
            {
                blend(d, s, srcX + col, srcY + row);
                d += bpp;
                s += bpp;
            }
        }
    }

    #endregion

    #region Fills and lines

    /// <summary>
    /// Fills blockSize by blockSize squares whose upper left corners are the x, y pairs.
    /// </summary>
    public unsafe static partial void FillRectangles565(Int16* destPointer, int destDataStride, int destWidth,
        int destHeight, Int16* xyPositions, int rectangleCount, int blockSize,
        UInt16 color565)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        uint pixel = PixelFrom565(color565);
        byte* dest = (byte*)destPointer;
        for (int i = 0; i < rectangleCount; i++)
        {
            FillRect(dest, destDataStride, destWidth, destHeight, bpp,
                xyPositions[2 * i], xyPositions[2 * i + 1], blockSize, blockSize, pixel);
        }
    }

    private static unsafe void FillRect(byte* dest, int stride, int destWidth, int destHeight, int bpp,
        int x, int y, int width, int height, uint pixel)
    {
        int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
        int x1 = Math.Min(destWidth, x + width), y1 = Math.Min(destHeight, y + height);
        for (int row = y0; row < y1; row++)
        {
            byte* p = dest + (long)row * stride + (long)x0 * bpp;
            for (int col = x0; col < x1; col++, p += bpp)
                SetPixel(p, bpp, pixel);
        }
    }

    /// <summary>
    /// Fills block shapes into a one-byte-per-pixel colour index buffer.
    /// </summary>
    public unsafe static partial void FillBlockShapes565(byte* destPointer, int destWidth, int destHeight,
        byte colorIndex, int rectangleCount, UInt32* blockData,
        bool areTriangles)
    {
        _FillBlockShapes565(destPointer, destWidth, destHeight, colorIndex, rectangleCount,
            blockData, null, areTriangles);
    }

    /// <summary>
    /// Draws connected lines one pixel wide.
    /// </summary>
    private unsafe static partial void DrawLinesWidth1(Int16* destPointer, int destDataStride, int destWidth,
        int destHeight, UInt16 color565, int lineCount, Int32* pointData,
        bool isPolygon)
    {
        DrawLines(destPointer, destDataStride, destWidth, destHeight, color565, lineCount, pointData, 1, isPolygon);
    }

    /// <summary>
    /// Draws connected lines 1 to 4 pixels wide; lineCount is the number of points.
    /// </summary>
    private unsafe static partial void DrawLines(Int16* destPointer, int destDataStride, int destWidth,
        int destHeight, UInt16 color565, int lineCount, Int32* pointData,
        int width, bool isPolygon)
    {
        DrawPolyline((byte*)destPointer, destDataStride, destWidth, destHeight, PixelFrom565(color565),
            lineCount, pointData, width, isPolygon);
    }

    private static unsafe void DrawPolyline(byte* dest, int stride, int destWidth, int destHeight, uint pixel,
        int pointCount, Int32* pointData, int width, bool isPolygon)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        if (width < 1) width = 1;
        if (pointCount == 1)
        {
            Stamp(dest, stride, destWidth, destHeight, bpp, pointData[0], pointData[1], width, pixel);
            return;
        }
        int segments = isPolygon ? pointCount : pointCount - 1;
        for (int i = 0; i < segments; i++)
        {
            int j = (i + 1) % pointCount;
            DrawLine(dest, stride, destWidth, destHeight, bpp,
                pointData[2 * i], pointData[2 * i + 1], pointData[2 * j], pointData[2 * j + 1], width, pixel);
        }
    }

    /// <summary>
    /// Bresenham line; each point is stamped as a width by width square centred on the line.
    /// </summary>
    private static unsafe void DrawLine(byte* dest, int stride, int destWidth, int destHeight, int bpp,
        int x0, int y0, int x1, int y1, int width, uint pixel)
    {
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            Stamp(dest, stride, destWidth, destHeight, bpp, x0, y0, width, pixel);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    private static unsafe void Stamp(byte* dest, int stride, int destWidth, int destHeight, int bpp,
        int x, int y, int width, uint pixel)
    {
        if (width == 1)
        {
            if (x >= 0 && y >= 0 && x < destWidth && y < destHeight)
                SetPixel(dest + (long)y * stride + (long)x * bpp, bpp, pixel);
            return;
        }
        int half = (width - 1) >> 1;
        FillRect(dest, stride, destWidth, destHeight, bpp, x - half, y - half, width, width, pixel);
    }

    #endregion

    #region Blends

    /// <summary>
    /// Blends the source at alphaPercent (100 = source only) into the destination, leaving the
    /// destination where the source has the transparent colour.
    /// </summary>
    public unsafe static partial void BlendAlphaAndTransparency565(Int16* destPointer, Int16* srcPointer, int destDataStride,
        int srcDataStride, int destWidth, int destHeight, int srcWidth,
        int srcHeight, int destX, int destY, int alphaPercent, int transparentColor)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        int alpha = Math.Max(0, Math.Min(100, alphaPercent)) * 256 / 100;
        uint transparent = (uint)transparentColor;
        BlendBlock((byte*)destPointer, destDataStride, destWidth, destHeight,
            (byte*)srcPointer, srcDataStride, srcWidth, srcHeight, destX, destY,
            (d, s, x, y) =>
            {
                uint sp = GetPixel(s, bpp);
                if (!SameColor(sp, transparent, bpp))
                    SetPixel(d, bpp, BlendPixels(sp, GetPixel(d, bpp), alpha, bpp));
            });
    }

    /// <summary>
    /// Blends the whole source into the destination; alphaPercent 0 = source only, 100 =
    /// destination only.
    /// </summary>
    public unsafe static partial void BlendAlpha565(Int16* destPointer, Int16* srcPointer, int destDataStride,
        int srcDataStride, int destWidth, int destHeight, int srcWidth,
        int srcHeight, int destX, int destY, int alphaPercent)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        int alpha = (100 - Math.Max(0, Math.Min(100, alphaPercent))) * 256 / 100;
        BlendBlock((byte*)destPointer, destDataStride, destWidth, destHeight,
            (byte*)srcPointer, srcDataStride, srcWidth, srcHeight, destX, destY,
            (d, s, x, y) => SetPixel(d, bpp, BlendPixels(GetPixel(s, bpp), GetPixel(d, bpp), alpha, bpp)));
    }

    /// <summary>
    /// Blends with the per-pixel alpha taken from a grey alpha image laid out like the source,
    /// scaled by masterAlpha (0..256).
    /// </summary>
    public unsafe static partial void BlendPerPixelAlpha565AB(Int16* destPointer, Int16* srcPointer, Int16* alphaPointer,
        int destDataStride, int srcDataStride, int alphaDataStride, int destWidth,
        int destHeight, int srcWidth, int srcHeight, int destX, int destY, int masterAlpha)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        byte* alphaBase = (byte*)alphaPointer;
        BlendBlock((byte*)destPointer, destDataStride, destWidth, destHeight,
            (byte*)srcPointer, srcDataStride, srcWidth, srcHeight, destX, destY,
            (d, s, x, y) =>
            {
                int level = MaskLevel(GetPixel(alphaBase + (long)y * alphaDataStride + (long)x * bpp, bpp), bpp);
                int alpha = ((level + (level >> 7)) * masterAlpha) >> 8;
                if (alpha > 0)
                    SetPixel(d, bpp, BlendPixels(GetPixel(s, bpp), GetPixel(d, bpp), alpha, bpp));
            });
    }

    /// <summary>
    /// Colours the destination from a one-byte-per-pixel index buffer of the same size: index 0
    /// leaves the pixel, 1 blends color1 and 2 blends color2, at alphaFactor (0..256).
    /// </summary>
    public unsafe static partial void Blend3ColorPixels565(Int16* destPointer, byte* srcPointer, int width, int height,
        int alphaFactor, UInt16 color1, UInt16 color2)
    {
        Blend3ColorPixels((byte*)destPointer, width * Bitmaps.PixelFormatByteSize, srcPointer, width, height,
            alphaFactor, PixelFrom565(color1), PixelFrom565(color2));
    }

    private static unsafe void Blend3ColorPixels(byte* dest, int stride, byte* indices, int width, int height,
        int alphaFactor, uint pixel1, uint pixel2)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        for (int row = 0; row < height; row++)
        {
            byte* d = dest + (long)row * stride;
            for (int col = 0; col < width; col++, d += bpp)
            {
                byte index = *indices++;
                if (index == 0) continue;
                uint pixel = (index == 1) ? pixel1 : pixel2;
                SetPixel(d, bpp, BlendPixels(pixel, GetPixel(d, bpp), alphaFactor, bpp));
            }
        }
    }

    /// <summary>
    /// Blends with per-pixel alpha values indexed [source row, source column], scaled by
    /// masterAlpha (0..256); 255 at full master alpha copies the source pixel.
    /// </summary>
    public unsafe static partial void BlendPerPixelAlpha565(Int16* destPointer, Int16* srcPointer, Byte[,] alphaValues,
        int destDataStride, int srcDataStride, int destWidth, int destHeight,
        int srcWidth, int srcHeight, int destX, int destY, int masterAlpha)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        int rows = alphaValues.GetLength(0), cols = alphaValues.GetLength(1);
        BlendBlock((byte*)destPointer, destDataStride, destWidth, destHeight,
            (byte*)srcPointer, srcDataStride, Math.Min(srcWidth, cols), Math.Min(srcHeight, rows), destX, destY,
            (d, s, x, y) =>
            {
                int level = alphaValues[y, x];
                int alpha = ((level + (level >> 7)) * masterAlpha) >> 8;
                if (alpha > 0)
                    SetPixel(d, bpp, BlendPixels(GetPixel(s, bpp), GetPixel(d, bpp), alpha, bpp));
            });
    }

    #endregion

    #region Blits

    /// <summary>
    /// Copies the source image to (destX, destY), clipped.
    /// </summary>
    public unsafe static partial void Blit16BitMemcpy(char* destPointer, char* srcPointer, int srcDataStride, int destDataStride,
        int destWidth, int destHeight, int srcWidth, int srcHeight, int destX, int destY)
    {
        CopyBlock((byte*)destPointer, destDataStride, destWidth, destHeight,
            (byte*)srcPointer, srcDataStride, srcWidth, srcHeight, destX, destY, 0, 0, srcWidth, srcHeight);
    }

    /// <summary>
    /// Copies the source image to (destX, destY), clipped.
    /// </summary>
    public unsafe static partial void Blit16Bit(char* destPointer, char* srcPointer, int destDataStride, int srcDataStride,
        int destWidth, int destHeight, int srcWidth, int srcHeight, int destX, int destY)
    {
        CopyBlock((byte*)destPointer, destDataStride, destWidth, destHeight,
            (byte*)srcPointer, srcDataStride, srcWidth, srcHeight, destX, destY, 0, 0, srcWidth, srcHeight);
    }

    /// <summary>
    /// Copies the source region (srcX, srcY, widthToCopy, heightToCopy) to (destX, destY),
    /// clipped. Both wrappers pass the destination stride first.
    /// </summary>
    public unsafe static partial void BlitSubset16Bit(char* destPointer, char* srcPointer, int destDataStride, int srcDataStride,
        int destWidth, int destHeight, int srcWidth, int srcHeight, int destX, int destY,
        int srcX, int srcY, int widthToCopy, int heightToCopy)
    {
        CopyBlock((byte*)destPointer, destDataStride, destWidth, destHeight,
            (byte*)srcPointer, srcDataStride, srcWidth, srcHeight, destX, destY, srcX, srcY, widthToCopy, heightToCopy);
    }

    /// <summary>
    /// Stretches the source region over the whole destination (nearest pixel).
    /// </summary>
    public unsafe static partial void StretchBlit16Bit(Int16* destPointer,
        int destDataStride,
        int destWidth,
        int destHeight,
        Int16* srcPointer,
        int srcDataStride,
        int srcX,
        int srcY,
        int srcWidth,
        int srcHeight)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        if (destWidth <= 0 || destHeight <= 0 || srcWidth <= 0 || srcHeight <= 0) return;
        byte* dest = (byte*)destPointer;
        byte* src = (byte*)srcPointer;
        for (int row = 0; row < destHeight; row++)
        {
            int sy = srcY + (int)((long)row * srcHeight / destHeight);
            byte* d = dest + (long)row * destDataStride;
            byte* s = src + (long)sy * srcDataStride;
            for (int col = 0; col < destWidth; col++, d += bpp)
            {
                int sx = srcX + (int)((long)col * srcWidth / destWidth);
                SetPixel(d, bpp, GetPixel(s + (long)sx * bpp, bpp));
            }
        }
    }

    /// <summary>
    /// Fast blit of a region with zoom: the source rectangle is scaled by zoomFactor and placed at
    /// destLocation (nearest pixel), clipped to the destination.
    /// </summary>
    public unsafe static void FastBlitZoom(IntPtr src, Size srcSize, int srcStride, Rectangle srcRect,
        IntPtr dest, Size destSize, int destStride, Point destLocation, double zoomFactor)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        if (zoomFactor <= 0) return;
        int width = (int)Math.Ceiling(srcRect.Width * zoomFactor);
        int height = (int)Math.Ceiling(srcRect.Height * zoomFactor);
        byte* d0 = (byte*)dest;
        byte* s0 = (byte*)src;
        for (int row = Math.Max(0, -destLocation.Y); row < height; row++)
        {
            int dy = destLocation.Y + row;
            if (dy >= destSize.Height) break;
            int sy = srcRect.Y + (int)(row / zoomFactor);
            if (sy < 0 || sy >= srcSize.Height || sy >= srcRect.Bottom) continue;
            for (int col = Math.Max(0, -destLocation.X); col < width; col++)
            {
                int dx = destLocation.X + col;
                if (dx >= destSize.Width) break;
                int sx = srcRect.X + (int)(col / zoomFactor);
                if (sx < 0 || sx >= srcSize.Width || sx >= srcRect.Right) continue;
                SetPixel(d0 + (long)dy * destStride + (long)dx * bpp, bpp,
                    GetPixel(s0 + (long)sy * srcStride + (long)sx * bpp, bpp));
            }
        }
    }

    #endregion

    #region Rotations

    /// <summary>
    /// Rotates 90 degrees clockwise: destination width is the source height.
    /// </summary>
    public unsafe static partial void RotateNinetyRight16Bit(Int16* destPointer, Int16* srcPointer,
        int destDataStride, int srcDataStride, int destWidth, int destHeight,
        int srcWidth, int srcHeight)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        byte* dest = (byte*)destPointer, src = (byte*)srcPointer;
        for (int dy = 0; dy < destHeight && dy < srcWidth; dy++)
            for (int dx = 0; dx < destWidth && dx < srcHeight; dx++)
                SetPixel(dest + (long)dy * destDataStride + (long)dx * bpp, bpp,
                    GetPixel(src + (long)(srcHeight - 1 - dx) * srcDataStride + (long)dy * bpp, bpp));
    }

    /// <summary>
    /// Rotates 90 degrees anticlockwise: destination width is the source height.
    /// </summary>
    public unsafe static partial void RotateNinetyLeft16Bit(Int16* destPointer, Int16* srcPointer,
        int destDataStride, int srcDataStride, int destWidth, int destHeight,
            int srcWidth, int srcHeight)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        byte* dest = (byte*)destPointer, src = (byte*)srcPointer;
        for (int dy = 0; dy < destHeight && dy < srcWidth; dy++)
            for (int dx = 0; dx < destWidth && dx < srcHeight; dx++)
                SetPixel(dest + (long)dy * destDataStride + (long)dx * bpp, bpp,
                    GetPixel(src + (long)dx * srcDataStride + (long)(srcWidth - 1 - dy) * bpp, bpp));
    }

    /// <summary>
    /// Draws the source, rotated by dRadAngle (clockwise on screen) about srcOrigin and scaled by
    /// zoomFactor, so that srcOrigin lands on destOrigin. Only source pixels inside
    /// [minSrcX, maxSrcX] x [minSrcY, maxSrcY] and inside the image are drawn, into the
    /// destination area (destStartX, destStartY, destWidth, destHeight). With areaMapped and a
    /// zoom below 1 each destination pixel averages the source pixels it covers. A transparent
    /// colour, when given, leaves the destination unchanged.
    /// </summary>
    private static unsafe void RotateZoom(byte* src, int srcWidth, int srcHeight, int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY, int srcStride,
        byte* dest, int destStartX, int destStartY, int destWidth, int destHeight,
        int destOriginX, int destOriginY, int destStride,
        double dRadAngle, double zoomFactor, long transparentColor, bool areaMapped, int opacity)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        if (zoomFactor <= 0) return;
        minSrcX = Math.Max(minSrcX, 0);
        minSrcY = Math.Max(minSrcY, 0);
        maxSrcX = Math.Min(maxSrcX, srcWidth - 1);
        maxSrcY = Math.Min(maxSrcY, srcHeight - 1);
        double cos = Math.Cos(dRadAngle) / zoomFactor;
        double sin = Math.Sin(dRadAngle) / zoomFactor;
        int span = (areaMapped && zoomFactor < 1.0) ? (int)Math.Ceiling(1.0 / zoomFactor) : 1;
        bool hasTransparent = transparentColor >= 0;
        uint transparent = (uint)transparentColor;
        int x0 = Math.Max(0, destStartX), y0 = Math.Max(0, destStartY);
        int x1 = destStartX + destWidth, y1 = destStartY + destHeight;
        for (int dy = y0; dy < y1; dy++)
        {
            byte* d = dest + (long)dy * destStride + (long)x0 * bpp;
            double ry = dy - destOriginY;
            for (int dx = x0; dx < x1; dx++, d += bpp)
            {
                double rx = dx - destOriginX;
                // Inverse rotation of the destination offset gives the source offset.
                double fx = rx * cos + ry * sin + srcOriginX;
                double fy = -rx * sin + ry * cos + srcOriginY;
                int sx = (int)Math.Floor(fx + 0.5);
                int sy = (int)Math.Floor(fy + 0.5);
                if (sx < minSrcX || sy < minSrcY || sx > maxSrcX || sy > maxSrcY) continue;
                uint pixel;
                if (span == 1)
                {
                    pixel = GetPixel(src + (long)sy * srcStride + (long)sx * bpp, bpp);
                    if (hasTransparent && SameColor(pixel, transparent, bpp)) continue;
                }
                else
                {
                    int ax = Math.Max(minSrcX, sx - span / 2), ay = Math.Max(minSrcY, sy - span / 2);
                    pixel = AveragePixels(src, srcStride, bpp, ax, ay, Math.Min(maxSrcX, ax + span - 1),
                        Math.Min(maxSrcY, ay + span - 1), hasTransparent, transparent, out bool any);
                    if (!any) continue;
                }
                SetPixel(d, bpp, opacity >= 256 ? pixel : BlendPixels(pixel, GetPixel(d, bpp), opacity, bpp));
            }
        }
    }

    private static unsafe uint AveragePixels(byte* src, int stride, int bpp, int x0, int y0, int x1, int y1,
        bool hasTransparent, uint transparent, out bool any)
    {
        int r = 0, g = 0, b = 0, n = 0;
        for (int y = y0; y <= y1; y++)
            for (int x = x0; x <= x1; x++)
            {
                uint p = GetPixel(src + (long)y * stride + (long)x * bpp, bpp);
                if (hasTransparent && SameColor(p, transparent, bpp)) continue;
                Color c = ColorFromPixel(p);
                r += c.R; g += c.G; b += c.B; n++;
            }
        any = n > 0;
        return any ? PixelFromColor(Color.FromArgb(r / n, g / n, b / n)) : 0;
    }

    public unsafe static partial void RotateFromToIntAccHelper16Bit(Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle)
    {
        RotateZoom((byte*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY, minSrcX, maxSrcX, minSrcY, maxSrcY,
            srcStride, (byte*)destPointer, 0, 0, destWidth, destHeight, destOriginX, destOriginY, destStride,
            dRadAngle, 1.0, -1, false, 256);
    }

    public unsafe static partial void RotateFromToIntAccHelper16BitAreaMapped(Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle)
    {
        RotateZoom((byte*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY, minSrcX, maxSrcX, minSrcY, maxSrcY,
            srcStride, (byte*)destPointer, 0, 0, destWidth, destHeight, destOriginX, destOriginY, destStride,
            dRadAngle, 1.0, -1, true, 256);
    }

    public unsafe static partial void RotateFromToIntAccHelper16BitAreaMappedZoom(Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle,
        double zoomFactor)
    {
        RotateZoom((byte*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY, minSrcX, maxSrcX, minSrcY, maxSrcY,
            srcStride, (byte*)destPointer, 0, 0, destWidth, destHeight, destOriginX, destOriginY, destStride,
            dRadAngle, zoomFactor, -1, true, 256);
    }

    /// <summary>
    /// The form 002 calls, with image pointers as IntPtr.
    /// </summary>
    public unsafe static void RotateFromToIntAccHelper16BitAreaMappedZoom(
        IntPtr srcPointer, int srcWidth, int srcHeight, int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY, int srcStride,
        IntPtr destPointer, int destWidth, int destHeight, int destOriginX, int destOriginY,
        int destStride, double dRadAngle, double zoomFactor)
    {
        RotateFromToIntAccHelper16BitAreaMappedZoom((Int16*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY,
            minSrcX, maxSrcX, minSrcY, maxSrcY, srcStride, (Int16*)destPointer, destWidth, destHeight,
            destOriginX, destOriginY, destStride, dRadAngle, zoomFactor);
    }

    /// <summary>
    /// The form 002 calls with a choice of area mapping (true) or nearest pixel (false).
    /// </summary>
    public unsafe static void RotateFromToIntAccHelper16BitAreaMappedZoom(
        IntPtr srcPointer, int srcWidth, int srcHeight, int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY, int srcStride,
        IntPtr destPointer, int destWidth, int destHeight, int destOriginX, int destOriginY,
        int destStride, double dRadAngle, double zoomFactor, bool areaMapped)
    {
        RotateZoom((byte*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY, minSrcX, maxSrcX, minSrcY, maxSrcY,
            srcStride, (byte*)destPointer, 0, 0, destWidth, destHeight, destOriginX, destOriginY, destStride,
            dRadAngle, zoomFactor, -1, areaMapped, 256);
    }

    public unsafe static partial void RotateFromToIntAccHelper16BitZoom(Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle,
        double zoomFactor)
    {
        RotateZoom((byte*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY, minSrcX, maxSrcX, minSrcY, maxSrcY,
            srcStride, (byte*)destPointer, 0, 0, destWidth, destHeight, destOriginX, destOriginY, destStride,
            dRadAngle, zoomFactor, -1, false, 256);
    }

    public unsafe static partial void RotateFromToIntAccHelper16BitZoomTransparency(Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle,
        double zoomFactor,
        int transparentColor)
    {
        RotateZoom((byte*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY, minSrcX, maxSrcX, minSrcY, maxSrcY,
            srcStride, (byte*)destPointer, 0, 0, destWidth, destHeight, destOriginX, destOriginY, destStride,
            dRadAngle, zoomFactor, (uint)transparentColor, false, 256);
    }

    /// <summary>
    /// The form 002 calls, with image pointers as IntPtr and a 32-bit transparent colour.
    /// </summary>
    public unsafe static void RotateFromToIntAccHelper16BitZoomTransparency(
        IntPtr srcPointer, int srcWidth, int srcHeight, int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY, int srcStride,
        IntPtr destPointer, int destWidth, int destHeight, int destOriginX, int destOriginY,
        int destStride, double dRadAngle, double zoomFactor, uint transparentColor)
    {
        RotateFromToIntAccHelper16BitZoomTransparency((Int16*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY,
            minSrcX, maxSrcX, minSrcY, maxSrcY, srcStride, (Int16*)destPointer, destWidth, destHeight,
            destOriginX, destOriginY, destStride, dRadAngle, zoomFactor, (int)transparentColor);
    }

    public unsafe static partial void RotateFromTo16BitTransparent(Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destStartX, int destStartY,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle,
        int transparentColor)
    {
        RotateZoom((byte*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY, minSrcX, maxSrcX, minSrcY, maxSrcY,
            srcStride, (byte*)destPointer, destStartX, destStartY, destWidth, destHeight, destOriginX, destOriginY,
            destStride, dRadAngle, 1.0, (uint)transparentColor, false, 256);
    }

    /// <summary>
    /// The form 002 calls, with image pointers as IntPtr and a 32-bit transparent colour.
    /// </summary>
    public unsafe static void RotateFromTo16BitTransparent(
        IntPtr srcPointer, int srcWidth, int srcHeight, int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY, int srcStride,
        IntPtr destPointer, int destStartX, int destStartY, int destWidth, int destHeight,
        int destOriginX, int destOriginY, int destStride, double dRadAngle, uint transparentColor)
    {
        RotateFromTo16BitTransparent((Int16*)srcPointer, srcWidth, srcHeight, srcOriginX, srcOriginY,
            minSrcX, maxSrcX, minSrcY, maxSrcY, srcStride, (Int16*)destPointer, destStartX, destStartY,
            destWidth, destHeight, destOriginX, destOriginY, destStride, dRadAngle, (int)transparentColor);
    }

    /// <summary>
    /// Rotates and zooms a Bitbank image onto another, skipping the transparent colour and
    /// blending at opacity percent (0..100) of the source.
    /// </summary>
    public unsafe static void RotateZoomTransparentBlend(Bitmaps.Bitbank srcB, Point srcOrigin, Rectangle srcRect,
        Bitmaps.Bitbank destB, Point destOrigin, double dRadAngle, double zoomFactor, uint transparentColor, uint opacity)
    {
        int alpha = (int)(Math.Min(100u, opacity) * 256 / 100);
        if (alpha <= 0) return;
        RotateZoom((byte*)srcB.pBits, srcB.Width, srcB.Height, srcOrigin.X, srcOrigin.Y,
            srcRect.X, srcRect.Right - 1, srcRect.Y, srcRect.Bottom - 1, srcB.Pitch,
            (byte*)destB.pBits, 0, 0, destB.Width, destB.Height, destOrigin.X, destOrigin.Y, destB.Pitch,
            dRadAngle, zoomFactor, transparentColor, true, alpha);
    }

    #endregion

    #region Darken and JPEG

    /// <summary>
    /// Halves every colour channel.
    /// </summary>
    public unsafe static partial void Darken565ByFiftyPercent(Int16* destPointer, int destDataStride, int destWidth, int destHeight)
    {
        ScaleImage((byte*)destPointer, destDataStride, destWidth, destHeight, 128);
    }

    /// <summary>
    /// Keeps a quarter of every colour channel.
    /// </summary>
    public unsafe static partial void Darken565BySeventyFivePercent(Int16* destPointer, int destDataStride, int destWidth, int destHeight)
    {
        ScaleImage((byte*)destPointer, destDataStride, destWidth, destHeight, 64);
    }

    private static unsafe void ScaleImage(byte* dest, int stride, int width, int height, int factor)
    {
        int bpp = Bitmaps.PixelFormatByteSize;
        for (int row = 0; row < height; row++)
        {
            byte* p = dest + (long)row * stride;
            for (int col = 0; col < width; col++, p += bpp)
                SetPixel(p, bpp, ScalePixel(GetPixel(p, bpp), factor, bpp));
        }
    }

    /// <summary>
    /// Decodes a JPEG into decodeBuffer in the renderer's pixel format, rows of width * bytes per
    /// pixel. Returns 0 on success; 1 when the data is not a readable image.
    /// </summary>
    public unsafe static partial int JpegDecode(byte* jpegSourcePointer, int sourceSize,
        byte* decodeBuffer,
        int* width, int* height, int* pitch)
    {
        byte[] data = new byte[sourceSize];
        Marshal.Copy((IntPtr)jpegSourcePointer, data, 0, sourceSize);
        try
        {
            using (MemoryStream stream = new MemoryStream(data))
            using (Bitmap decoded = new Bitmap(stream))
            {
                int w = decoded.Width, h = decoded.Height, bpp = Bitmaps.PixelFormatByteSize;
                *width = w;
                *height = h;
                *pitch = w * bpp;
                if (decodeBuffer == null) return 0;
                using (Bitmap converted = new Bitmap(w, h, w * bpp, Bitmaps.PixelFormat, (IntPtr)decodeBuffer))
                using (Graphics g = Graphics.FromImage(converted))
                {
                    g.DrawImage(decoded, 0, 0, w, h);
                }
                return 0;
            }
        }
        catch (ArgumentException)
        {
            return 1;
        }
    }

    /// <summary>
    /// The five-argument form 002 calls: the whole array is the JPEG.
    /// </summary>
    public static int JpegDecode(byte[] jpegBytes, IntPtr outPointer, ref int width, ref int height, ref int pitch)
    {
        return JpegDecode(jpegBytes, jpegBytes.Length, outPointer, ref width, ref height, ref pitch);
    }

    #endregion
}
