/*
 * Builds bitmap fonts and draws text with them into 32-bit bitmaps. A font comes either from a
 * binary file or from a text description of glyph rectangles plus an atlas image. Each glyph's
 * pixels are quantized into gray levels and packed into 32-bit words in a list that the font
 * shares, and the glyph keeps an offset into that list. FontCache turns path, size and style into
 * a key, returns a font it already holds, and otherwise builds one, falling back to FontScaling at
 * smaller sizes when building fails. FontRenderer locks the bitmap, splits the text into lines
 * with a wrapping loop that mirrors LayoutText, and has DrawLine blend each glyph's levels into
 * the pixels. The static SmoothingEnabled flag and the FontRenderer fields are shared by every
 * font.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;

internal class BitmapFont : IEnumerable<BitmapFont.Glyph>, lorriRo.IHasByteSize
{
    /// <summary>
    /// Per-character metrics plus the position of the character's packed pixels in the owning
    /// font's packedPixels list, so a glyph means nothing without the font that rasterized or
    /// loaded it.
    /// </summary>
    public struct Glyph
    {
        /// <summary>
        /// Stored as one byte, so setting Character keeps only the low 8 bits: (char)0x141 is
        /// stored as 0x41.
        /// </summary>
        private byte character;

        public byte Height;

        public byte Width;

        /// <summary>
        /// DrawLine adds this value to the x coordinate when placing the glyph, and BuildFont fills
        /// it from its own key in the description line.
        /// </summary>
        public sbyte OffsetX;

        /// <summary>
        /// DrawLine adds this value to the y coordinate, and LayoutText adds it to Height to get
        /// how far the glyph reaches down its line.
        /// </summary>
        public sbyte OffsetY;

        public byte Advance;

        /// <summary>
        /// Index of the glyph's first word in the font's packedPixels. Because it is a ushort, it
        /// can only address the first 65,536 words of that list.
        /// </summary>
        public ushort DataOffset;

        public char Character
        {
            get
            {
                return (char)this.character;
            }
            set
            {
                this.character = (byte)value;
            }
        }

        public override string ToString()
        {
            return this.Character.ToString();
        }

        /// <summary>
        /// Reads a 2-bit level (16 pixels per word) and maps it through the font's GrayLevels. With
        /// Width 10, x 3 and y 2: bit 23, word 1, shift (23 - 16) * 2 = 14, so bits 14–15 of word
        /// DataOffset + 1 are read, and level 2 gives 120 with the default table.
        /// </summary>
        public int ReadLevel2Bit(int x, int y, BitmapFont font)
        {
            int bit = y * this.Width + x;
            int index = bit >> 4;
            int shift = (bit - (index << 4)) * 2;
            index += this.DataOffset;
            int level = (int)(font.packedPixels[index] >> shift & 3u);
            return font.GrayLevels[level];
        }

        /// <summary>
        /// Reads a 4-bit level (8 pixels per word) and scales it by 16, with level 15 mapped to
        /// full white. With Width 10, x 3 and y 2: bit 23, word 2, shift (23 - 16) * 4 = 28, so a
        /// level of 9 returns 144.
        /// </summary>
        public int ReadLevel4Bit(int x, int y, BitmapFont font)
        {
            int bit = y * this.Width + x;
            int index = bit >> 3;
            int shift = (bit - (index << 3)) * 4;
            index += this.DataOffset;
            uint level = font.packedPixels[index] >> shift & 15u;
            int gray = (int)level << 4;
            if (level == 15u)
            {
                gray = 255;
            }
            return gray;
        }

        /// <summary>
        /// Quantizes the bounds region of the atlas into levels, writes the quantized gray back
        /// into the atlas in place, packs the levels, and appends them to font.packedPixels.
        /// Because it appends, calling it twice for one glyph leaves the first copy's words unused
        /// in the list.
        /// </summary>
        public void Rasterize(Bitmap bitmap, BitmapFont font, Rectangle bounds, int[] thresholds)
        {
            List<uint> levels = new List<uint>();
            for (int row = 0; row < bounds.Height; row++)
            {
                for (int column = 0; column < bounds.Width; column++)
                {
                    Color pixel = bitmap.GetPixel(column + bounds.X, row + bounds.Y);
                    uint level;
                    // Only the red channel is read, so the atlas is treated as grayscale.
                    int gray = pixel.R;
                    if (SmoothingEnabled)
                    {
                        // Uses the top 4 bits of red. Non-bold fonts get one extra step, so their
                        // lightest pixels map to 0 and their strongest to 16, which the switch
                        // leaves alone and the clamp below turns into 15. For example, red 150
                        // gives 9, then 10 for a non-bold font, which the switch maps to 11 (gray
                        // 176).
                        level = (uint)(gray >> 4 & 15);
                        if (!font.IsBold)
                        {
                            level++;
                        }
                        switch (level)
                        {
                            case 1u:
                            case 2u:
                                level = 0u;
                                break;
                            case 3u:
                                level = 1u;
                                break;
                            case 4u:
                                level = 2u;
                                break;
                            case 5u:
                                level = 3u;
                                break;
                            case 6u:
                                level = 4u;
                                break;
                            case 7u:
                                level = 5u;
                                break;
                            case 8u:
                                level = 6u;
                                break;
                            case 9u:
                                level = 7u;
                                break;
                            case 10u:
                                level = 11u;
                                break;
                            case 11u:
                                level = 12u;
                                break;
                            case 12u:
                                level = 13u;
                                break;
                            case 13u:
                                level = 14u;
                                break;
                            case 14u:
                            case 15u:
                                level = 15u;
                                break;
                        }
                        gray = (int)level << 4;
                        // Clamps the unmapped 16 and makes the top level pure white rather than
                        // 240.
                        if (level >= 15u)
                        {
                            level = 15u;
                            gray = 255;
                        }
                    }
                    else if (gray > thresholds[0])
                    {
                        level = 3u;
                        gray = 255;
                    }
                    else if (gray > thresholds[1])
                    {
                        level = 2u;
                        gray = 160;
                    }
                    else if (gray > thresholds[2])
                    {
                        level = 1u;
                        gray = 80;
                    }
                    else
                    {
                        level = 0u;
                        gray = 0;
                    }
                    levels.Add(level);
                    bitmap.SetPixel(column + bounds.X, row + bounds.Y, Color.FromArgb(gray, gray, gray));
                }
            }

            // Levels fill each word from the low bits upward across the whole glyph, without
            // starting a new word for each row. This is why readers can locate a pixel with row *
            // Width + column. A 10x3 glyph at 4 bits is 30 levels: three full words of 8 and a
            // fourth partial word of 6.
            int bitsPerPixel = SmoothingEnabled ? 4 : 2;
            List<uint> packed = new List<uint>(1 + levels.Count * bitsPerPixel / 32);
            uint word = 0u;
            int shift = 0;
            foreach (uint level in levels)
            {
                word |= level << shift;
                shift += bitsPerPixel;
                if (shift < 32)
                {
                    continue;
                }
                packed.Add(word);
                word = 0u;
                shift = 0;
            }
            // Flushes the partly filled last word so trailing pixels are not lost.
            if (shift > 0)
            {
                packed.Add(word);
            }
            // Taken before AddRange so the offset points at the first word this glyph appends.
            this.DataOffset = (ushort)font.packedPixels.Count;
            font.packedPixels.AddRange(packed);
        }

        /// <summary>
        /// Writes a 9-byte record: the character as a ushort, then five single bytes, then
        /// DataOffset. ReadFrom must read the fields in this same order.
        /// </summary>
        public void WriteTo(ushort character, BinaryWriter writer)
        {
            writer.Write(character);
            writer.Write(this.Height);
            writer.Write(this.Width);
            writer.Write(this.OffsetX);
            writer.Write(this.OffsetY);
            writer.Write(this.Advance);
            writer.Write(this.DataOffset);
        }

        /// <summary>
        /// Mirrors WriteTo. The ushort code is also returned separately because Character keeps
        /// only one byte of it.
        /// </summary>
        public static Glyph ReadFrom(BinaryReader reader, out ushort character)
        {
            character = reader.ReadUInt16();
            Glyph glyph = default(Glyph);
            glyph.Character = (char)character;
            glyph.Height = reader.ReadByte();
            glyph.Width = reader.ReadByte();
            glyph.OffsetX = reader.ReadSByte();
            glyph.OffsetY = reader.ReadSByte();
            glyph.Advance = reader.ReadByte();
            glyph.DataOffset = reader.ReadUInt16();
            return glyph;
        }
    }

    /// <summary>
    /// Static text-drawing entry points. Every overload ends in DrawTextLocked, which locks the
    /// bitmap and hands the raw pixel pointer to RenderGlyphs and DrawLine.
    /// </summary>
    public class FontRenderer
    {
        public static int OutlineSize;

        public static int OutlineOffset;

        public static int ShadowSize;

        public static int ShadowOffset;

        /// <summary>
        /// Within this class, only DrawCursor reads this flag, and it draws nothing when the flag
        /// is false.
        /// </summary>
        public static bool UseGammaCorrection;

        static FontRenderer()
        {
            FontRenderer.OutlineSize = 0;
            FontRenderer.OutlineOffset = 0;
            FontRenderer.ShadowSize = 0;
            FontRenderer.ShadowOffset = 0;
            FontRenderer.UseGammaCorrection = true;
        }

        /// <summary>
        /// Draws the text in the outline colour at four offsets of size, plus diagonal offsets of
        /// size - 1 when that is positive, and draws the main colour last so it sits on top. For
        /// size 2, the outline copies go at ±2 horizontally and vertically and at ±1 diagonally;
        /// for size 1, only the four straight copies are drawn.
        /// </summary>
        public static void DrawWithOutline(string text, BitmapFont font, Bitmap bitmap, Color color, Color outlineColor, int x, int y, int size, float scale)
        {
            FontRenderer.DrawText(text, font, bitmap, outlineColor, x, y - size, scale);
            FontRenderer.DrawText(text, font, bitmap, outlineColor, x - size, y, scale);
            FontRenderer.DrawText(text, font, bitmap, outlineColor, x, y + size, scale);
            FontRenderer.DrawText(text, font, bitmap, outlineColor, x + size, y, scale);
            size--;
            if (size > 0)
            {
                FontRenderer.DrawText(text, font, bitmap, outlineColor, x - size, y - size, scale);
                FontRenderer.DrawText(text, font, bitmap, outlineColor, x - size, y + size, scale);
                FontRenderer.DrawText(text, font, bitmap, outlineColor, x + size, y - size, scale);
                FontRenderer.DrawText(text, font, bitmap, outlineColor, x + size, y + size, scale);
            }
            FontRenderer.DrawText(text, font, bitmap, color, x, y, scale);
        }

        public static void DrawText(string text, BitmapFont font, Bitmap bitmap, Color color, int x, int y, float scale)
        {
            // 99999 serves as both width and height when there is no box: RenderGlyphs wraps only
            // when width is below 9999, and the height is clipped to the bitmap.
            FontRenderer.DrawTextWithOptions(text, font, bitmap, color, x, y, 99999, 99999, false, scale);
        }

        public static void DrawTextFlagged(string text, BitmapFont font, Bitmap bitmap, Color color, int x, int y, bool center, float scale)
        {
            // There is no box to centre in (99999 is the no-box width), so centring puts the
            // text's middle at x.
            if (center)
            {
                // The width is measured at scale 1, and since scale only changes line spacing, a
                // single line's width does not depend on it.
                x -= font.MeasureLine(text).Width / 2;
            }
            FontRenderer.DrawTextWithOptions(text, font, bitmap, color, x, y, 99999, 99999, false, scale);
        }

        public static void DrawTextInRectangle(string text, BitmapFont font, Bitmap bitmap, Color color, Rectangle rect, float scale)
        {
            FontRenderer.DrawTextWithOptions(text, font, bitmap, color, rect.X, rect.Y, rect.Width, rect.Height, false, scale);
        }

        public static void DrawTextInRectangleFlagged(string text, BitmapFont font, Bitmap bitmap, Color color, Rectangle rect, bool center, float scale)
        {
            // When center is true, DrawLine centres each wrapped line inside rect.Width on its
            // own.
            FontRenderer.DrawTextWithOptions(text, font, bitmap, color, rect.X, rect.Y, rect.Width, rect.Height, center, scale);
        }

        public static void DrawTextInBox(string text, BitmapFont font, Bitmap bitmap, Color color, int x, int y, int width, int height, float scale)
        {
            FontRenderer.DrawTextWithOptions(text, font, bitmap, color, x, y, width, height, false, scale);
        }

        public static void DrawTextWithOptions(string text, BitmapFont font, Bitmap bitmap, Color color, int x, int y, int width, int height, bool center, float scale)
        {
            // A clipTop of 0 means only rows above the bitmap's top edge are skipped.
            FontRenderer.DrawTextLocked(text, font, bitmap, color, x, y, width, height, center, scale, 0);
        }

        /// <summary>
        /// The bitmap is always unlocked in finally, even when drawing throws. The pixel format
        /// comes from lorriRo.Bitmaps, and rendering writes 32-bit words, so that format has to be
        /// 4 bytes per pixel.
        /// </summary>
        public static void DrawTextLocked(string text, BitmapFont font, Bitmap bitmap, Color color, int x, int y, int width, int height, bool center, float scale, int clipTop)
        {
            BitmapData bitmapData = null;
            try
            {
                // Locks the entire bitmap so that RenderGlyphs can address any pixel as row *
                // bitmapData.Width + column through one uint pointer.
                bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, lorriRo.Bitmaps.PixelFormat);
                FontRenderer.RenderGlyphs(text, font, bitmapData, color, x, y, width, height, center, scale, clipTop);
            }
            finally
            {
                if (bitmapData != null)
                {
                    bitmap.UnlockBits(bitmapData);
                }
            }
        }

        /// <summary>
        /// Clips the box against the bitmap, turns x and y into offsets from the clipped origin
        /// (offsetX, offsetY), then walks the text to find line breaks and draws each line with
        /// DrawLine. For example, with a 100-row bitmap, y = 90 and height 99999: the overflow is
        /// 99989, height becomes 10, y becomes 0, and DrawLine later clips at row 10 + 90 = 100.
        /// </summary>
        public static unsafe void RenderGlyphs(string text, BitmapFont font, BitmapData bitmapData, Color color, int x, int y, int width, int height, bool center, float scale, int clipTop)
        {
            if (y + height <= 0)
            {
                return;
            }
            // The text is shifted 2 pixels right before any test, so both the off-screen check and
            // the drawing use the shifted x.
            x = x + 2;
            if (x + width <= 0)
            {
                return;
            }
            text = font.NormalizeText(text);
            if (text.Length == 0)
            {
                return;
            }
            int overflow = y + height - bitmapData.Height;
            if (overflow > 0)
            {
                height -= overflow;
            }
            int offsetY = y;
            // When the box starts above the bitmap, the origin is moved to row 0 and the visible
            // height shrinks. With y = -5 and height 20, offsetY is 0, height is 15, and y stays
            // at -5, so DrawGlyph skips the rows above clipTop.
            if (y < 0)
            {
                offsetY = 0;
                height += y;
            }
            int offsetX = x;
            if (height <= 0 || width <= 0)
            {
                return;
            }
            x -= offsetX;
            y -= offsetY;
            uint argb = (uint)color.ToArgb();
            uint* pixels = (uint*)(void*)bitmapData.Scan0;
            int lineWidth = 0;
            // The 99999 width used by the simple overloads switches wrapping off.
            bool wrap = width < 9999;
            int lineStart = 0;
            int wordStart = 0;
            // Rounded once per call. LineHeight 14 at scale 1.5 gives 21-pixel steps between
            // lines.
            int lineSpacing = (int)Math.Round((double)(font.LineHeight * scale));
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                // Characters past the font's glyph table are replaced with '_', so every later
                // index into glyphs relies on '_' being inside the table.
                if (character >= font.glyphs.Length)
                {
                    character = '_';
                }
                // The newline itself is not drawn, because the line ends at index - 1. A newline
                // right at lineStart gives an end before the start, so DrawLine draws nothing for
                // that line.
                if (character == '\n')
                {
                    FontRenderer.DrawLine(text, lineStart, index - 1, font, pixels, bitmapData.Width, argb, x, y, width, height, offsetX, offsetY, center, clipTop);
                    y += lineSpacing;
                    lineStart = index + 1;
                    lineWidth = 0;
                    continue;
                }
                int glyphIndex = character;
                if (glyphIndex >= font.glyphs.Length)
                {
                    if (glyphIndex == 248)
                    {
                        glyphIndex = 176;
                    }
                    else if (glyphIndex == 8217)
                    {
                        glyphIndex = 39;
                    }
                    else
                    {
                        glyphIndex = 42;
                    }
                }
                Glyph glyph = font.glyphs[glyphIndex];
                int advance = glyph.Advance;
                // Wraps as soon as the new glyph would reach the box width, not only when it would
                // go past it: with width 100, a line width of 95 and an advance of 6, the total is
                // 101 and the line breaks.
                if (wrap && lineWidth + advance >= width)
                {
                    // Scans back through the current word for whitespace or '/'. The line then
                    // ends on that separator, so it stays on the old line. In "ab cd" breaking at
                    // 'd', the scan stops at the space at index 2, which becomes the last
                    // character of the drawn line, and drawing resumes at 'c'.
                    if (!char.IsWhiteSpace(character))
                    {
                        int wordWidth = glyph.Advance;
                        bool broken = false;
                        for (int back = index - 1; back >= wordStart; back--)
                        {
                            char previous = text[back];
                            if (previous >= font.glyphs.Length)
                            {
                                previous = '_';
                            }
                            if (char.IsWhiteSpace(previous) || previous == '/')
                            {
                                index = back;
                                wordStart = index + 1;
                                lineWidth -= wordWidth;
                                broken = true;
                                break;
                            }
                            wordWidth += font.glyphs[previous].Advance;
                        }
                        // If the word has no separator, the line breaks right before the current
                        // character. The loop's increment then returns to that character as the
                        // first one of the next line.
                        if (!broken)
                        {
                            index--;
                            wordStart = index + 1;
                            lineWidth -= glyph.Advance;
                        }
                    }
                    else
                    {
                        // A whitespace character that causes the wrap ends the current line and
                        // stays on it.
                        wordStart = index + 1;
                    }
                    // Keeps the break from landing before the line start. Without this, a first
                    // character wider than the box would give index lineStart - 1; with it, that
                    // character is drawn alone, which keeps the loop moving forward.
                    if (index < lineStart)
                    {
                        index = lineStart;
                    }
                    FontRenderer.DrawLine(text, lineStart, index, font, pixels, bitmapData.Width, argb, x, y, width, height, offsetX, offsetY, center, clipTop);
                    y += lineSpacing;
                    lineStart = index + 1;
                    lineWidth = 0;
                    // After the break, the new line's width starts from the advance of the
                    // character at the break index, which comes from the loop's final step.
                    char wrapped = text[index];
                    if (wrapped >= font.glyphs.Length)
                    {
                        wrapped = '_';
                    }
                    glyph = font.glyphs[wrapped];
                    advance = glyph.Advance;
                }
                lineWidth += advance;
            }
            // Draws whatever follows the last break. If the text ends with a newline, this range
            // is empty.
            FontRenderer.DrawLine(text, lineStart, text.Length - 1, font, pixels, bitmapData.Width, argb, x, y, width, height, offsetX, offsetY, center, clipTop);
        }

        /// <summary>
        /// Restores absolute coordinates from the offsets, sets the right and bottom clip edges,
        /// optionally centres the line, then draws each character from start to end inclusive while
        /// moving x by its advance.
        /// </summary>
        private static unsafe void DrawLine(string text, int start, int end, BitmapFont font, uint* pixels, int stride, uint color, int x, int y, int width, int height, int offsetX, int offsetY, bool center, int clipTop)
        {
            x += offsetX;
            y += offsetY;
            // The right clip edge is the box's right side, kept within the row length, so glyphs
            // cannot spill into the next row of pixels.
            int right = width + offsetX;
            int clipRight = right;
            if (clipRight >= stride)
            {
                clipRight = stride - 1;
            }
            int clipBottom = height + offsetY;
            // The underline sits 2 pixels above the bottom of the line. It is drawn only when that
            // row lies inside the bitmap and above the clip bottom.
            int underlineY = y + font.LineHeight - 2;
            bool underline = font.IsUnderline && underlineY < clipBottom && underlineY > 0;
            if (center)
            {
                Size size = font.MeasureText(text, start, end);
                // Subtraction binds tighter than >>, so this halves the free space. With right
                // 200, x 10 and a measured width of 90, the shift is 50. Lines wider than the box
                // get a negative shift and stay aligned left.
                int shift = right - x - size.Width >> 1;
                if (shift > 0)
                {
                    x += shift;
                }
            }
            for (int index = start; index <= end; index++)
            {
                char character = text[index];
                // Characters past the table are replaced: two particular code points each get a
                // specific substitute glyph, and every other one gets '*'.
                if (character >= font.glyphs.Length)
                {
                    if (character == '\u00F8')
                    {
                        character = '\u00B0';
                    }
                    else if (character == '\u2019')
                    {
                        character = '\'';
                    }
                    else
                    {
                        character = '*';
                    }
                }
                Glyph glyph = font[character];
                // Glyphs that lie completely left of column 0, or start past the row length, are
                // skipped, but x still moves by their advance below so later glyphs keep their
                // positions.
                if (x + glyph.Advance >= 0 && x + glyph.OffsetY < stride)
                {
                    // Code 1 in the text marks a cursor. It is drawn as a bar whose height comes
                    // from the font's '|' glyph.
                    if (character == '\u0001')
                    {
                        FontRenderer.DrawCursor(font, pixels, clipRight, clipBottom, stride, font['|'], color, x + glyph.OffsetY, y + glyph.OffsetX);
                    }
                    else
                    {
                        FontRenderer.DrawGlyph(font, pixels, clipRight, clipBottom, clipTop, stride, glyph, color, x + glyph.OffsetY, y + glyph.OffsetX);
                        if (underline)
                        {
                            // Writes the underline straight into the pixels: one pixel for each
                            // column of the advance, starting at the glyph's pen x and stopping at
                            // the right clip edge.
                            int pixel = underlineY * stride + x;
                            bool clipped = x + glyph.Advance >= clipRight;
                            for (int column = 0; column < glyph.Advance; column++)
                            {
                                if (clipped && x + column >= clipRight)
                                {
                                    break;
                                }
                                pixels[pixel] = color;
                                pixel++;
                            }
                        }
                    }
                }
                x += glyph.Advance;
            }
        }

        /// <summary>
        /// Draws a 1-pixel-wide vertical bar that is 3 rows taller than the glyph. Rows outside the
        /// vertical clip are skipped, and the method returns once x reaches the right clip edge.
        /// </summary>
        private static unsafe void DrawCursor(BitmapFont font, uint* pixels, int clipRight, int clipBottom, int stride, Glyph glyph, uint color, int x, int y)
        {
            if (!FontRenderer.UseGammaCorrection)
            {
                return;
            }
            for (int row = 0; row < glyph.Height + 3; row++)
            {
                int pixelY = y + row;
                if (pixelY < 0 || pixelY >= clipBottom || x < 0)
                {
                    continue;
                }
                if (x >= clipRight)
                {
                    return;
                }
                pixels[pixelY * stride + x] = color;
            }
        }

        /// <summary>
        /// Decodes the glyph's 4-bit levels row by row and blends them into the bitmap. The start
        /// bit for each row is row * Width, the same position Rasterize packed continuously.
        /// </summary>
        private static unsafe void DrawGlyph(BitmapFont font, uint* pixels, int clipRight, int clipBottom, int clipTop, int stride, Glyph glyph, uint color, int x, int y)
        {
            for (int row = 0; row < glyph.Height; row++)
            {
                int pixelY = y + row;
                if (pixelY < clipTop || pixelY >= clipBottom)
                {
                    continue;
                }
                int rowStart = pixelY * stride;
                int pixelX = x - 1;
                int bit = row * glyph.Width;
                int index = bit >> 3;
                int shift = (bit - (index << 3)) * 4;
                index += glyph.DataOffset;
                uint packed = font.packedPixels[index];
                // pixelX, shift and index move forward for every column before the clip checks.
                // Skipped pixels still use up their bits, so the level read always belongs to the
                // column being drawn.
                for (int column = 0; column < glyph.Width; column++)
                {
                    pixelX++;
                    uint level = packed >> shift & 15u;
                    shift += 4;
                    // Moves to the next word once 8 levels have been consumed. The Count check
                    // keeps the read from going past the end of the list when a glyph ends exactly
                    // on a word boundary.
                    if (shift >= 32)
                    {
                        index++;
                        shift = 0;
                        if (index < font.packedPixels.Count)
                        {
                            packed = font.packedPixels[index];
                        }
                    }
                    if (pixelX < 0)
                    {
                        continue;
                    }
                    if (pixelX >= clipRight)
                    {
                        break;
                    }
                    // Levels 0 and 1 leave the background untouched. Levels 14 and 15 replace it
                    // with the full colour, and the levels between are blended with the existing
                    // pixel.
                    if (level > 1u)
                    {
                        uint result;
                        int offset = rowStart + pixelX;
                        if (level < 14u)
                        {
                            // Alpha is the level times 16, and each channel becomes (fg * a + bg *
                            // (256 - a)) >> 8. At level 8, a red of 255 over 0 gives (255 * 128)
                            // >> 8 = 127.
                            uint alpha = level << 4;
                            uint background = pixels[offset];
                            uint inverse = 256u - alpha;
                            uint red = color >> 16 & 255u;
                            uint green = color >> 8 & 255u;
                            uint blue = color & 255u;
                            uint backgroundRed = background >> 16 & 255u;
                            uint backgroundGreen = background >> 8 & 255u;
                            uint backgroundBlue = background & 255u;
                            uint mixedRed = red * alpha + backgroundRed * inverse >> 8;
                            uint mixedGreen = green * alpha + backgroundGreen * inverse >> 8;
                            uint mixedBlue = blue * alpha + backgroundBlue * inverse >> 8;
                            result = mixedRed << 16 | mixedGreen << 8 | mixedBlue;
                        }
                        else
                        {
                            result = color;
                        }
                        pixels[offset] = result;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Three static dictionaries: fonts by cache key, fonts built from a path kept sorted by Size,
    /// and packed-pixel lists keyed by binary file path. Fonts read from the same binary file
    /// therefore share one list.
    /// </summary>
    public static class FontCache
    {
        /// <summary>
        /// The first Int32 of a binary font file has to equal this value, or LoadBinary rejects the
        /// file.
        /// </summary>
        public const int FileMagic = 100001;

        private static Dictionary<string, BitmapFont> Fonts;

        private static Dictionary<string, List<BitmapFont>> FontsByPath;

        private static Dictionary<string, List<uint>> PixelCache;

        public static int TotalByteSize;

        static FontCache()
        {
            FontCache.Fonts = new Dictionary<string, BitmapFont>();
            FontCache.FontsByPath = new Dictionary<string, List<BitmapFont>>();
            FontCache.PixelCache = new Dictionary<string, List<uint>>();
            FontCache.TotalByteSize = 0;
        }

        public static BitmapFont Load(string path, float size, FontStyle style)
        {
            BitmapFont result = null;
            // Passing a null reference makes every call go through the key lookup.
            return FontCache.LoadCached(ref result, path, size, style);
        }

        /// <summary>
        /// Returns the caller's font if it is already set. Otherwise it snaps the size, looks up
        /// the key, and builds the font when it is missing. The result is also written back through
        /// the ref. Any exception during building makes the method return null.
        /// </summary>
        public static BitmapFont LoadCached(ref BitmapFont font, string path, float size, FontStyle style)
        {
            if (font != null)
            {
                return font;
            }
            BitmapFont result;
            try
            {
                // Fractional sizes below 11 are rounded to the nearest half, and larger ones to a
                // whole number. 9.3 becomes round(18.6) * 0.5 = 9.5, and 12.4 becomes 12.
                // Math.Round rounds halves to even, so 10.25 doubles to 20.5, rounds to 20, and
                // gives 10.
                if (size != (float)((int)size))
                {
                    if (size < 11f)
                    {
                        size = (float)(Math.Round((double)(2f * size)) * 0.5);
                    }
                    else
                    {
                        size = (float)Math.Round((double)size);
                    }
                }
                string key = BitmapFont.BuildCacheKey(path, size, style);
                // On a miss, TryGetValue sets font to null, which AddFont then replaces.
                if (!FontCache.Fonts.TryGetValue(key, out font))
                {
                    font = FontCache.AddFont(ref font, path, size, style, key);
                }
                result = font;
            }
            catch
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Stores the built font under its key and inserts it into the path's list in ascending
        /// Size, placing it after any existing entries of equal size. For example, with sizes [8,
        /// 12], a new size 10 goes in at position 1. A fallback font from CreateFont is stored
        /// under the requested key but not added to the path list.
        /// </summary>
        private static BitmapFont AddFont(ref BitmapFont font, string path, float size, FontStyle style, string key)
        {
            font = FontCache.BuildFont(path, size, style);
            if (font == null)
            {
                font = FontCache.CreateFont(path, size, style);
                FontCache.Fonts.Add(key, font);
                return font;
            }
            FontCache.Fonts.Add(key, font);
            List<BitmapFont> sizes;
            if (!FontCache.FontsByPath.TryGetValue(path, out sizes))
            {
                sizes = new List<BitmapFont>();
                FontCache.FontsByPath.Add(path, sizes);
            }
            for (int i = 0; i <= sizes.Count; i++)
            {
                if (i == sizes.Count)
                {
                    sizes.Add(font);
                    break;
                }
                if (font.Size < sizes[i].Size)
                {
                    sizes.Insert(i, font);
                    break;
                }
            }
            return font;
        }

        /// <summary>
        /// Logs a warning, then asks FontScaling for the size one point smaller, then one smaller
        /// again, logging each miss. The loop ends only when GetFont returns a font. Starting at
        /// 12.5, it tries round(11.5) = 12 and then round(10.5) = 10.
        /// </summary>
        public static BitmapFont CreateFont(string path, float size, FontStyle style)
        {
            lorriRo.Log.Warn(StringTable.Lookup(28904), new object[]
            {
                path,
                size,
                style
            });
            while (true)
            {
                size -= 1f;
                BitmapFont result = FontScaling.GetFont((int)Math.Round((double)size), style);
                if (result != null)
                {
                    return result;
                }
                lorriRo.Log.Warn(StringTable.Lookup(28868), new object[]
                {
                    path,
                    size,
                    style
                });
            }
        }

        /// <summary>
        /// Reads a binary font: the magic value, LineHeight, Baseline, the glyph table length, the
        /// number of glyph records, the records themselves, then a count of packed words followed
        /// by the words. Slots with no record keep default glyphs whose Character is 0. GlyphCount
        /// is not set on this path.
        /// </summary>
        public static bool LoadBinary(BitmapFont font, string path)
        {
            path = path + StringTable.Lookup(29479);
            if (!File.Exists(path))
            {
                return false;
            }
            Stream stream = null;
            BinaryReader reader = null;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                byte[] buffer;
                // GetShared may return a different stream than the file stream. In that case the
                // file is closed and reading continues from the returned stream.
                Stream shared = lorriRo.Utilities.MemoryStreams.GetShared(StringTable.Lookup(29484), stream, (int)stream.Length, false, out buffer);
                if (shared != stream)
                {
                    stream.Close();
                    stream = shared;
                }
                reader = new BinaryReader(stream);
                if (reader.ReadInt32() != FontCache.FileMagic)
                {
                    return false;
                }
                font.LineHeight = reader.ReadInt32();
                font.Baseline = reader.ReadInt32();
                int glyphArrayLength = reader.ReadInt32();
                font.lastGlyphIndex = glyphArrayLength - 1;
                font.glyphs = new Glyph[glyphArrayLength];
                int glyphCount = reader.ReadInt32();
                for (int i = 0; i < glyphCount; i++)
                {
                    ushort character;
                    Glyph glyph = Glyph.ReadFrom(reader, out character);
                    // Each record is placed by its ushort code, so a code at or past the declared
                    // table length throws and LoadBinary returns false.
                    font.glyphs[(int)character] = glyph;
                }
                int pixelCount = reader.ReadInt32();
                font.packedPixels = null;
                // If this file's pixel list is already cached, the words in the stream are not
                // read and the font shares the cached list. Any change to that list is then seen
                // by every font loaded from the same file.
                if (!FontCache.PixelCache.TryGetValue(path, out font.packedPixels))
                {
                    font.packedPixels = new List<uint>(pixelCount);
                    for (int i = 0; i < pixelCount; i++)
                    {
                        font.packedPixels.Add(reader.ReadUInt32());
                    }
                    FontCache.PixelCache.Add(path, font.packedPixels);
                }
                font.ByteSize = (int)((lorriRo.IHasByteSize)font).GetByteSize();
                return true;
            }
            catch (Exception ex)
            {
                lorriRo.Log.Error(StringTable.Lookup(29493), new object[]
                {
                    path,
                    ex
                });
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Creates the font object, derives its file name from the cache key, and tries the binary
        /// form first. Otherwise it parses the text description line by line, rasterizes each glyph
        /// out of the atlas, and builds the glyph table indexed by character code.
        /// </summary>
        public static BitmapFont BuildFont(string path, float size, FontStyle style)
        {
            BitmapFont font = new BitmapFont(path, size, style);
            string name = font.CacheKey;
            // When the key ends with the suffix BuildCacheKey uses for FontStyle.Underline, its
            // last character is dropped, so the underlined font is read from the same files as the
            // plain one.
            if (name.EndsWith(StringTable.Lookup(28896)))
            {
                name = name.Substring(0, name.Length - 1);
            }
            string file = lorriRo.Constants.FontsDir + name + StringTable.Lookup(29550);
            if (FontCache.LoadBinary(font, file))
            {
                return font;
            }
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            if (!File.Exists(file))
            {
                return null;
            }
            char lastCharacter = '\0';
            IDictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();
            string[] lines = lorriRo.Utilities.Streams.ReadAllLines(file);
            // Rasterize writes quantized gray back into this bitmap, so the atlas no longer holds
            // its original pixels afterwards.
            Bitmap atlas = FontCache.LoadAtlas(font, file);
            font.packedPixels = new List<uint>();
            // Thresholds for the 2-bit path. Fonts of size 11 and up use higher cut-offs, so fewer
            // faint pixels survive.
            int[] thresholds = new int[]
            {
                160,
                80,
                32
            };
            if (font.Size >= 11f)
            {
                thresholds = new int[]
                {
                    192,
                    120,
                    40
                };
            }
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = FontCache.SplitLine(lines[i], ' ');
                if (parts.Length == 0)
                {
                    continue;
                }
                string command = parts[0];
                if (command == StringTable.Lookup(29560))
                {
                    font.LineHeight = FontCache.GetInt(parts, StringTable.Lookup(29521));
                    font.Baseline = FontCache.GetInt(parts, StringTable.Lookup(29532));
                }
                else if (command == StringTable.Lookup(29508))
                {
                    // A key missing from the line leaves GetValue returning an empty string, and
                    // Convert.ToInt32 throws a FormatException on that. The exception ends the
                    // build and makes LoadCached return null.
                    Rectangle bounds = new Rectangle(FontCache.GetInt(parts, StringTable.Lookup(29601)), FontCache.GetInt(parts, StringTable.Lookup(29603)), FontCache.GetInt(parts, StringTable.Lookup(21664)), FontCache.GetInt(parts, StringTable.Lookup(21670)));
                    Glyph glyph = default(Glyph);
                    glyph.Character = (char)FontCache.GetInt(parts, StringTable.Lookup(51321));
                    glyph.OffsetY = (sbyte)FontCache.GetInt(parts, StringTable.Lookup(29614));
                    glyph.OffsetX = (sbyte)FontCache.GetInt(parts, StringTable.Lookup(29622));
                    glyph.Advance = (byte)FontCache.GetInt(parts, StringTable.Lookup(29605));
                    glyph.Width = (byte)bounds.Width;
                    glyph.Height = (byte)bounds.Height;
                    // Non-bold fonts get one extra pixel of advance after 'i'.
                    if (glyph.Character == 'i' && !font.IsBold)
                    {
                        glyph.Advance++;
                    }
                    if (glyph.Character > lastCharacter)
                    {
                        lastCharacter = glyph.Character;
                    }
                    glyph.Rasterize(atlas, font, bounds, thresholds);
                    // Dictionary.Add throws on a repeated character code, which also makes
                    // LoadCached return null.
                    glyphs.Add(glyph.Character, glyph);
                }
            }
            // The table is sized to the highest character code plus one. A font whose highest
            // character is 'z' (122) therefore has 123 slots, and codes above that are mapped by
            // callers before indexing.
            font.glyphs = new Glyph[lastCharacter + 1];
            foreach (Glyph glyph in glyphs.Values)
            {
                font.glyphs[(int)glyph.Character] = glyph;
            }
            font.GlyphCount = glyphs.Count;
            font.ByteSize = (int)((lorriRo.IHasByteSize)font).GetByteSize();
            FontCache.TotalByteSize += font.ByteSize;
            return font;
        }

        private static Bitmap LoadAtlas(BitmapFont font, string file)
        {
            // The atlas image path is the description path with the text-file suffix swapped for
            // the image suffix.
            return lorriRo.Bitmaps.LoadFromFile(file.Replace(StringTable.Lookup(29550), StringTable.Lookup(29630)));
        }

        private static int GetInt(string[] parts, string key)
        {
            return Convert.ToInt32(FontCache.GetValue(parts, key));
        }

        /// <summary>
        /// Finds the first part of the form name, separator, value whose name matches the key
        /// without regard to case. Any leading and trailing quote marker is removed from the value.
        /// The result is an empty string when no part matches.
        /// </summary>
        private static string GetValue(string[] parts, string key)
        {
            string result = string.Empty;
            key = key.ToLower();
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                int separator = part.IndexOf(StringTable.Lookup(14087));
                if (separator == -1)
                {
                    continue;
                }
                string name = part.Substring(0, separator).ToLower();
                string value = part.Substring(separator + 1);
                if (name != key)
                {
                    continue;
                }
                if (value.StartsWith(StringTable.Lookup(53321)) && value.EndsWith(StringTable.Lookup(53321)))
                {
                    value = value.Substring(1, value.Length - 2);
                }
                result = value;
                break;
            }
            return result;
        }

        /// <summary>
        /// Lines without a quote marker are split plainly, and empty entries are dropped. Lines
        /// with one are scanned by hand so that a separator falling between two markers does not
        /// end the part. On this path, consecutive separators produce empty parts.
        /// </summary>
        private static string[] SplitLine(string line, char separator)
        {
            if (!line.Contains(StringTable.Lookup(53321)))
            {
                return line.Split(new char[]
                {
                    separator
                }, StringSplitOptions.RemoveEmptyEntries);
            }
            List<string> parts = new List<string>();
            int start = -1;
            do
            {
                int quoteStart = line.IndexOf(StringTable.Lookup(53321), start + 1);
                int quoteEnd = line.IndexOf(StringTable.Lookup(53321), quoteStart + 1);
                int end = line.IndexOf(separator, start + 1);
                if (end == -1)
                {
                    end = line.Length;
                }
                // A part counts as quoted when the next separator falls between the opening and
                // closing marker. Its end then moves to the first separator after the closing
                // marker, which keeps the whole quoted value in one part.
                bool quoted = quoteStart != -1 && end > quoteStart && end < quoteEnd;
                if (quoted)
                {
                    end = line.IndexOf(separator, quoteEnd + 1);
                    if (end == -1)
                    {
                        end = line.Length;
                    }
                }
                parts.Add(line.Substring(start + 1, end - start - 1));
                if (quoted)
                {
                    // Backs up by one so the following IndexOf finds the separator that ended the
                    // quoted part.
                    start = end - 1;
                }
                start = line.IndexOf(separator, start + 1);
            }
            while (start != -1);
            return parts.ToArray();
        }
    }

    /// <summary>
    /// Chooses 4-bit levels (true) or 2-bit thresholded levels (false) when Rasterize packs glyphs.
    /// </summary>
    public static bool SmoothingEnabled;

    /// <summary>
    /// Matches LayoutText, which wraps only when the width is greater than -1.
    /// </summary>
    public const int NoWidthLimit = -1;

    public bool IsDirty;

    /// <summary>
    /// Maps 2-bit levels to gray for ReadLevel2Bit. Every font starts out pointing at the same
    /// default array, so changing an entry in place affects all fonts.
    /// </summary>
    public int[] GrayLevels;

    /// <summary>
    /// Set only by LoadBinary, from the file's glyph table length.
    /// </summary>
    private int lastGlyphIndex;

    /// <summary>
    /// Indexed directly by character code. Slots without a glyph hold the default value, whose
    /// Character is 0.
    /// </summary>
    private Glyph[] glyphs;

    public List<uint> packedPixels;

    private static int[][] DefaultGrayLevels;

    public string CacheKey
    {
        get;
        private set;
    }

    public string FamilyName
    {
        get;
        private set;
    }

    public float Size
    {
        get;
        private set;
    }

    public FontStyle Style
    {
        get;
        private set;
    }

    public bool IsBold
    {
        get
        {
            return (this.Style & FontStyle.Bold) == FontStyle.Bold;
        }
    }

    public bool IsItalic
    {
        get
        {
            return (this.Style & FontStyle.Italic) == FontStyle.Italic;
        }
    }

    public bool IsUnderline
    {
        get
        {
            return (this.Style & FontStyle.Underline) == FontStyle.Underline;
        }
    }

    public int Baseline
    {
        get;
        private set;
    }

    public int LineHeight
    {
        get;
        private set;
    }

    public int ByteSize
    {
        get;
        private set;
    }

    /// <summary>
    /// BuildFont and LoadBinary both assign the glyph table, so this reports whether either one has
    /// run.
    /// </summary>
    public bool IsLoaded
    {
        get
        {
            return this.glyphs != null;
        }
    }

    public int GlyphCount
    {
        get;
        private set;
    }

    [IndexerName("Item")]
    public Glyph this[char character]
    {
        // Does not check bounds: a code at or past the table length throws, so callers map such
        // characters before indexing.
        get
        {
            return this.glyphs[(int)character];
        }
    }

    /// <summary>
    /// SmoothingEnabled starts on. Both rows of the gray table hold the same four values, and the
    /// constructor only uses row 0.
    /// </summary>
    static BitmapFont()
    {
        BitmapFont.SmoothingEnabled = true;
        BitmapFont.DefaultGrayLevels = new int[][]
        {
            new int[] { 0, 40, 120, 255 },
            new int[] { 0, 40, 120, 255 }
        };
    }

    /// <summary>
    /// Protected, so fonts are created through FontCache.BuildFont. FamilyName holds the path it
    /// was given.
    /// </summary>
    protected BitmapFont(string path, float size, FontStyle style)
    {
        this.FamilyName = path;
        this.Size = size;
        this.Style = style;
        this.CacheKey = BitmapFont.BuildCacheKey(path, size, style);
        this.GrayLevels = BitmapFont.DefaultGrayLevels[0];
    }

    public override string ToString()
    {
        return string.Concat(new object[]
        {
            StringTable.Lookup(28819),
            this.FamilyName,
            this.Size,
            (this.Style != FontStyle.Regular) ? (StringTable.Lookup(46263) + this.Style.ToString()) : "",
            StringTable.Lookup(28825),
            this.ByteSize,
            StringTable.Lookup(36248)
        });
    }

    public BitmapFont Clone()
    {
        // MemberwiseClone is shallow, so the clone shares the original's glyph array, packed-pixel
        // list and GrayLevels array.
        return base.MemberwiseClone() as BitmapFont;
    }

    long lorriRo.IHasByteSize.GetByteSize()
    {
        // An estimate: 44 + 8 per glyph slot + 4 per packed word + 50. 128 slots and 2,000 words
        // give 44 + 1,024 + 8,000 + 50 = 9,118.
        return 44 + 8 * this.glyphs.Length + 4 * this.packedPixels.Count + 50;
    }

    /// <summary>
    /// Joins the path, a separator, the size text and a style suffix. Only Regular and five listed
    /// style combinations are distinguished; any other combination, such as Italic with Underline,
    /// gets no suffix and shares the Regular key. Sizes 9 and 9.5 produce different keys.
    /// </summary>
    public static string BuildCacheKey(string path, float size, FontStyle style)
    {
        string suffix = "";
        if (style != FontStyle.Regular)
        {
            if (style == FontStyle.Bold)
            {
                suffix = StringTable.Lookup(28828);
            }
            else if (style == FontStyle.Italic)
            {
                suffix = StringTable.Lookup(28830);
            }
            else if (style == FontStyle.Underline)
            {
                suffix = StringTable.Lookup(28896);
            }
            else if (style == (FontStyle.Bold | FontStyle.Italic))
            {
                suffix = StringTable.Lookup(28898);
            }
            else if (style == (FontStyle.Bold | FontStyle.Underline))
            {
                suffix = StringTable.Lookup(28901);
            }
        }
        return path + StringTable.Lookup(54255) + size.ToString() + suffix;
    }

    public IEnumerator<Glyph> GetEnumerator()
    {
        int count = this.glyphs.Length;
        for (int i = 0; i < count; i++)
        {
            Glyph glyph = this.glyphs[i];
            // Skips every slot whose Character is 0, which covers empty slots and also a real
            // glyph stored at code 0.
            if (glyph.Character != '\0')
            {
                yield return glyph;
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }

    public Size MeasureText(string text, int startIndex, int endIndex)
    {
        // A width of -1 turns wrapping off, so this measures the start..end range as one line
        // except at newlines.
        return this.LayoutText(text, -1, startIndex, endIndex, 1f);
    }

    public Size MeasureLine(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return default(Size);
        }
        return this.LayoutText(text, -1, 0, text.Length - 1, 1f);
    }

    public Size MeasureWrapped(string text, int width)
    {
        if (string.IsNullOrEmpty(text))
        {
            return default(Size);
        }
        return this.LayoutText(text, width, 0, text.Length - 1, 1f);
    }


    public Size MeasureScaled(string text, int width, float scale)
    {
        if (string.IsNullOrEmpty(text))
        {
            return default(Size);
        }
        return this.LayoutText(text, width, 0, text.Length - 1, scale);
    }

    /// <summary>
    /// Measures text using the same break rules as RenderGlyphs. The width is the widest line plus
    /// one. The height is one spacing step for every break, plus the height of the last line, which
    /// is the largest of LineHeight and each glyph's Height + OffsetX. With one break, scale 1,
    /// LineHeight 14 and a last-line glyph of 12 + 4, the height is 14 + 16 = 30.
    /// </summary>
    public Size LayoutText(string text, int width, int startIndex, int endIndex, float scale)
    {
        string normalized = this.NormalizeText(text);
        int lineWidth = 0;
        int lineHeight = this.LineHeight;
        int maxLineWidth = 0;
        int lineCount = 0;
        bool wrap = width > -1;
        int lineStart = 0;
        int wordStart = 0;
        int lineSpacing = (int)Math.Round((double)(this.LineHeight * scale));
        int lastGlyph = this.glyphs.Length - 1;
        // Only the end index is clamped to the text. startIndex is used as given.
        if (endIndex >= normalized.Length)
        {
            endIndex = normalized.Length - 1;
        }
        for (int index = startIndex; index <= endIndex; index++)
        {
            char character = normalized[index];
            if (character >= this.glyphs.Length)
            {
                character = '_';
            }
            if (character == '\n')
            {
                lineStart = index + 1;
                lineCount++;
                maxLineWidth = Math.Max(maxLineWidth, lineWidth);
                lineWidth = 0;
                lineHeight = this.LineHeight;
                continue;
            }
            int glyphIndex = character;
            if (glyphIndex >= this.glyphs.Length)
            {
                if (glyphIndex == 248)
                {
                    glyphIndex = 176;
                }
                else if (glyphIndex == 8217)
                {
                    glyphIndex = 39;
                }
                else
                {
                    glyphIndex = 42;
                }
            }
            Glyph glyph = this.glyphs[glyphIndex];
            int advance = glyph.Advance;
            if (wrap && lineWidth + advance >= width)
            {
                if (!char.IsWhiteSpace(character))
                {
                    int wordWidth = glyph.Advance;
                    bool broken = false;
                    for (int back = index - 1; back >= wordStart; back--)
                    {
                        char previous = normalized[back];
                        if (previous >= this.glyphs.Length)
                        {
                            previous = '_';
                        }
                        if (char.IsWhiteSpace(previous) || previous == '/')
                        {
                            index = back;
                            wordStart = back + 1;
                            lineWidth -= wordWidth;
                            broken = true;
                            break;
                        }
                        wordWidth += this.glyphs[previous].Advance;
                    }
                    if (!broken)
                    {
                        index--;
                        wordStart = index + 1;
                        lineWidth -= glyph.Advance;
                    }
                }
                else
                {
                    wordStart = index + 1;
                }
                if (index < lineStart)
                {
                    index = lineStart;
                }
                lineStart = index + 1;
                lineCount++;
                maxLineWidth = Math.Max(maxLineWidth, lineWidth);
                lineWidth = 0;
                lineHeight = this.LineHeight;
                // The break character is read from the original text and not the normalized one.
                // Codes past the last glyph are measured as '.'.
                char wrapped = text[index];
                if (wrapped > lastGlyph)
                {
                    wrapped = '.';
                }
                glyph = this.glyphs[(int)wrapped];
                advance = glyph.Advance;
            }
            lineWidth += advance;
            lineHeight = Math.Max(lineHeight, glyph.Height + glyph.OffsetX);
        }
        maxLineWidth = Math.Max(maxLineWidth, lineWidth);
        int totalHeight = lineCount * lineSpacing + lineHeight;
        return new Size(maxLineWidth + 1, totalHeight);
    }

    /// <summary>
    /// Returns an empty string for null or empty input. Text that lacks the first marker string is
    /// returned unchanged; otherwise, two marker strings are both replaced with the same
    /// substitute.
    /// </summary>
    public string NormalizeText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        if (!text.Contains(StringTable.Lookup(54257)))
        {
            return text;
        }
        if (text.Contains(StringTable.Lookup(46321)))
        {
            text = text.Replace(StringTable.Lookup(46321), StringTable.Lookup(35801));
        }
        if (text.Contains(StringTable.Lookup(54257)))
        {
            text = text.Replace(StringTable.Lookup(54257), StringTable.Lookup(35801));
        }
        return text;
    }

    /// <summary>
    /// Two fonts are equal when they are the same reference or when their cache keys match, so a
    /// Clone compares equal to its source. Exactly one null operand compares unequal.
    /// </summary>
    public static bool operator ==(BitmapFont f1, BitmapFont f2)
    {
        if ((object)f1 == (object)f2)
        {
            return true;
        }
        if ((object)f1 == null || (object)f2 == null)
        {
            return false;
        }
        return f1.CacheKey == f2.CacheKey;
    }

    public static bool operator !=(BitmapFont f1, BitmapFont f2)
    {
        return !(f1 == f2);
    }

    /// <summary>
    /// Same as FontCache.Load: it shares the cache and returns null when building fails.
    /// </summary>
    public static BitmapFont GetFont(string path, float size, FontStyle style)
    {
        return FontCache.Load(path, size, style);
    }
}
