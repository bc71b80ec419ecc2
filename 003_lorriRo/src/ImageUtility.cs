using System;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using lorriRo;
using lorriRo.GraphicsUtilities;
using lorriRo.Core.Common;
// 002 passes its Bitmaps.Bitbank where this file names Bitbank.BBbitmap (same fields).
using BBbitmap = lorriRo.Bitmaps.Bitbank;

namespace lorriRo;

/// <summary>
/// Performs image utility functions
/// </summary>
/// <example>
/// <code>
/// // --- Create a new image...
/// Bitmap b = new Bitmap(filename);
/// 
/// // --- Transform it...
/// b = ImageUtility.RotateNinetyRight("", b);
/// 
/// // --- Save it...
/// b.Save("test_image.bmp");
/// </code>
/// </example>
public partial class ImageUtility
{
    /// <summary>
    /// Block shape with additional scan/start info
    /// </summary>
    public struct BlockShape
    {
        /// <summary>
        /// Coordinate offset needed to handle negative
        /// values when packing into byte.
        /// </summary>
        public const int CoordinateZeroOffset = 32768;

        /// <summary>
        /// X
        /// </summary>
        public ushort XVal;

        /// <summary>
        /// Y
        /// </summary>
        public ushort YVal;

        /// <summary>
        /// Scan line
        /// </summary>
        public ushort ScanLine;

        /// <summary>
        /// Start line
        /// </summary>
        public ushort StartLine;

        /// <summary>
        /// X, Y
        /// </summary>
        public BlockShape(int x, int y, ushort scanLine, ushort startLine)
        {
            // The 32768 offset maps signed coordinates -32768..32767 onto the unsigned range.
            // ToString subtracts it again.
            XVal = (ushort)(x + CoordinateZeroOffset);
            YVal = (ushort)(y + CoordinateZeroOffset);
            ScanLine = scanLine;
            StartLine = startLine;
        }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString()
        {
            // The start and scan values are printed by decoding them back into BlockLine form.
            return "Block(" + (XVal - CoordinateZeroOffset) + ", " + (YVal - CoordinateZeroOffset) +
                " : " + new BlockLine(StartLine) + " : " + new BlockLine(ScanLine) + ")";
        }
    }

    /// <summary>
    /// Block line packing
    /// </summary>
    public struct BlockLine
    {
        // --- DX, DY
        private const int BC_DXY = 7;
        /// <summary>
        /// The 7-bit field mask is 127. The zero offset of 64 centres the signed range -64..63
        /// within it.
        /// </summary>
        private const int BM_DXY = (1 << BC_DXY) - 1;
        public const int ZeroOffset_DXY = BM_DXY / 2 + 1;

        // --- Line DY: [-64 : 64] (7 bits)
        private const int SB_DY = BC_DXY;

        // --- Bit shifts
        private const int SB_BitShifts = SB_DY + BC_DXY;
        /// <summary>
        /// Bit 14; a set bit selects the longer 1/64-pixel step scale.
        /// </summary>
        private const int BM_BitShifts = (1 << SB_BitShifts);

        // --- Axis
        private const int SB_IsYMajorAxis = SB_BitShifts + 1;
        /// <summary>
        /// Bit 15; a set bit means the y axis is the major (stepping) axis.
        /// </summary>
        private const int BM_IsYMajorAxis = (1 << SB_IsYMajorAxis);

        // --- Furthest bit shift reduction
        public const int MinBitShifts = 4;      // 16 pixels
        public const int MaxBitShifts = 6;      // 64 pixels
        /// <summary>
        /// A line longer than this (16) is marked to use the coarser shift.
        /// </summary>
        private const int MinBitShiftThreshold = 1 << MinBitShifts;

        // --- X, Y, bit shifts, axis
        public ushort PackedValue;

        private static int s_OverflowExceptionCount;

        /// <summary>
        /// Get X value
        /// </summary>
        public int DX
        {
            get
            {
                // Removes the +64 storage offset, so a field value of 64 reads as 0.
                return (PackedValue & BM_DXY) - ZeroOffset_DXY;
            }
        }

        /// <summary>
        /// Get Y value
        /// </summary>
        public int DY
        {
            get
            {
                // The y delta sits in bits 7-13, directly above the x delta.
                return ((PackedValue >> SB_DY) & BM_DXY) - ZeroOffset_DXY;
            }
        }

        /// <summary>
        /// Get bit shifts
        /// </summary>
        public int BitShifts
        {
            get
            {
                // Only two scales can be packed, so the flag maps to 4 or 6 shifts.
                if ((PackedValue & BM_BitShifts) == 0)
                    return MinBitShifts;
                return MaxBitShifts;
            }
        }

        /// <summary>
        /// Get axis
        /// </summary>
        public bool IsYMajorAxis
        {
            get
            {
                return ((PackedValue & BM_IsYMajorAxis) != 0);
            }
        }

        /// <summary>
        /// X, Y
        /// </summary>
        public BlockLine(int dx, int dy, ref int xOrigin, ref int yOrigin)
        {
            // Signs are split off so the smoothing below works on magnitudes and is then mirrored
            // back to the side the line points to.
            bool isDxNegative = (dx < 0);
            bool isDyNegative = (dy < 0);
            int absDx = (isDxNegative ? -dx : dx);
            int absDy = (isDyNegative ? -dy : dy);
            // Ties go to the y axis, so an exact 45-degree line is stepped down the rows.
            bool isYMajorAxis = (absDy >= absDx);

            // --- Further bit shifting for longer lines...
            int estimatedLineLength = 2 + (isYMajorAxis ? absDy : absDx);
            bool isLongLine = (estimatedLineLength > MinBitShiftThreshold);

            // --- Do some "smoothing" to aid aliasting and avoid long line
            // corrections at the top of ~80 degree lines...
            int xDeltaAdjust = 0;
            int xOriginAdjust = 0;
            int yDeltaAdjust = 0;
            int yOriginAdjust = 0;
            if (isYMajorAxis)
            {
                // The minor axis gets extra length only when the slope is steep enough. It gets 1
                // pixel above a quarter of the major length and 2 pixels above half.
                if (absDx > (absDy >> 2))
                {
                    if (absDx > (absDy >> 1))
                    {
                        xDeltaAdjust = 2;
                        xOriginAdjust = 1;
                    }
                    else
                    {
                        xDeltaAdjust = 1;
                    }
                }
                // The major axis is always lengthened by 2 pixels, and its origin is pulled back 1
                // pixel to stay centred.
                yDeltaAdjust = 2;
                yOriginAdjust = 1;
            }
            else
            {
                if (absDy > (absDx >> 2))
                {
                    if (absDy > (absDx >> 1))
                    {
                        yDeltaAdjust = 2;
                        yOriginAdjust = 1;
                    }
                    else
                    {
                        yDeltaAdjust = 1;
                    }
                }
                xDeltaAdjust = 2;
                xOriginAdjust = 1;
            }
            if (isDxNegative)
            {
                xDeltaAdjust = -xDeltaAdjust;
                xOriginAdjust = -xOriginAdjust;
            }
            // Example: dx = 10, dy = -3 is x-major. dy exceeds 10 >> 2 but not 10 >> 1, so y gains
            // 1 pixel and x gains 2. The result is dx = 12, xOrigin one less, and dy = -4.
            dx = dx + xDeltaAdjust;
            xOrigin = xOrigin - xOriginAdjust;
            if (isDyNegative)
            {
                yDeltaAdjust = -yDeltaAdjust;
                yOriginAdjust = -yOriginAdjust;
            }
            dy = dy + yDeltaAdjust;
            yOrigin = yOrigin - yOriginAdjust;

            // --- Pack...
            PackedValue = (ushort)((isYMajorAxis ? BM_IsYMajorAxis : 0) +
                (isLongLine ? BM_BitShifts : 0) +
                ((dy + ZeroOffset_DXY) << SB_DY) + (dx + ZeroOffset_DXY));
        }

        /// <summary>
        /// Construct from packed value
        /// </summary>
        /// <param name="packedValue"></param>
        public BlockLine(ushort packedValue)
        {
            PackedValue = packedValue;
        }
        /// <summary>
        /// To string
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            return "Line" + (IsYMajorAxis ? "Y" : "X") + "[(" + DY + " / " + DX + ") >> " + BitShifts + "]";
        }
    }

    /// <summary>
    /// To optimize the rendering of the vertical profile lines, a sampled
    /// set of display positions are rendered as vertical lines.
    /// </summary>
    public struct ProfileLineSample
    {
        /// <summary>
        /// X - Lateral position
        /// </summary>
        public int X;

        /// <summary>
        /// MaxY - Vertical position of where the profile line is unsafe
        /// </summary>
        public short MaxY;

        /// <summary>
        /// SafeY - Vertical position of where the profile line is safe
        /// </summary>
        public short SafeY;

        /// <summary>
        /// X, MaxY, SafeY
        /// </summary>
        public ProfileLineSample(int x, int maxY, int safeY)
        {
            X = x;
            // Negative tops are clamped to row 0. SafeY is not clamped.
            if (maxY < 0) maxY = 0;
            MaxY = (short)maxY;
            SafeY = (short)safeY;
            // A difference here means the value did not fit in a short and was truncated. The
            // sample is still kept, and only a log entry is written.
            if ((MaxY != maxY) || (SafeY != safeY))
            {
                Log.Error("Math conversion error in ProfileLineSample.Construct(): {0}, {1}, {2}",
                    x, maxY, safeY);
            }
        }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString()
        {
            // The safe position is shown only when it lies below the unsafe top, which is when a
            // warning band exists.
            if (SafeY > MaxY)
                return "ProfileLine[" + X + " : " + MaxY + " => " + SafeY + "]";
            else
                return "ProfileLine[" + X + " : " + MaxY + "]";
        }
    }

    /// <summary>
    /// Pixel-base image pen
    /// </summary>
    public class PixelImage
    {
        /// <summary>
        /// Pixel position XYs
        /// </summary>
        public sbyte[] PositionData;

        /// <summary>
        /// Min data value
        /// </summary>
        public Point MinPoint;

        /// <summary>
        /// Max data value
        /// </summary>
        public Point MaxPoint;

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="positionData">Position data</param>
        public PixelImage(sbyte[] positionData)
        {
            PositionData = positionData;

            // The bounds start at 0, so the box always includes the image origin even if every
            // offset is positive.
            int minX = 0;
            int minY = 0;
            int maxX = 0;
            int maxY = 0;
            // Data is x, y pairs, so the length must be even; an odd length reads one past the
            // end.
            for (int posIndex = 0; posIndex < positionData.Length; )
            {
                int x = positionData[posIndex++];
                if (x > maxX) maxX = x;
                if (x < minX) minX = x;
                int y = positionData[posIndex++];
                if (y > maxY) maxY = y;
                if (y < minY) minY = y;
            }

            MinPoint = new Point(minX, minY);
            MaxPoint = new Point(maxX, maxY);
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            return "PixelImage[" + (PositionData.Length >> 1) + ", " +
                "Min: " + MinPoint + ", Max: " + MaxPoint + "]";
        }

        /// <summary>
        /// Get points
        /// </summary>
        public Point[] GetPoints()
        {
            // Each pair of signed bytes gives one point, so the count is half the array length.
            Point[] points = new Point[PositionData.Length >> 1];
            int pointIndex = 0;
            for (int index = 0; index < PositionData.Length; )
            {
                int x = PositionData[index++];
                int y = PositionData[index++];
                points[pointIndex++] = new Point(x, y);
            }
            return points;
        }

        /// <summary>Circle outline, radius 4, centred on 0,0</summary>
        public static readonly PixelImage Circle_Radius4 = Circle(4, false);

        /// <summary>Circle outline, radius 6</summary>
        public static readonly PixelImage Circle_Radius6 = Circle(6, false);

        /// <summary>Circle outline, radius 8</summary>
        public static readonly PixelImage Circle_Radius8 = Circle(8, false);

        /// <summary>Circle outline, radius 10</summary>
        public static readonly PixelImage Circle_Radius10 = Circle(10, false);

        /// <summary>Circle outline, radius 14</summary>
        public static readonly PixelImage Circle_Radius14 = Circle(14, false);

        /// <summary>Filled circle, radius 2</summary>
        public static readonly PixelImage FilledCircle_Radius2 = Circle(2, true);

        /// <summary>Filled circle, radius 4</summary>
        public static readonly PixelImage FilledCircle_Radius4 = Circle(4, true);

        /// <summary>Filled circle, radius 6</summary>
        public static readonly PixelImage FilledCircle_Radius6 = Circle(6, true);

        /// <summary>Filled circle, radius 8</summary>
        public static readonly PixelImage FilledCircle_Radius8 = Circle(8, true);

        /// <summary>
        /// The pixels of a circle of the given radius centred on 0,0: the one-pixel ring whose
        /// distance from the centre rounds to radius, or (filled) every pixel within radius + 0.5.
        /// </summary>
        static PixelImage Circle(int radius, bool filled)
        {
            List<sbyte> data = new List<sbyte>();
            double outer = (radius + 0.5) * (radius + 0.5);
            double inner = (radius - 0.5) * (radius - 0.5);
            for (int y = -radius; y <= radius; y++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    int d = x * x + y * y;
                    if (d <= outer && (filled || d >= inner))
                    {
                        data.Add((sbyte)x);
                        data.Add((sbyte)y);
                    }
                }
            }
            return new PixelImage(data.ToArray());
        }
    }

    /// <summary>
    /// 565 one-piece color
    /// </summary>
    public partial struct Color565
    {
        /// <summary>
        /// Red: Max value
        /// </summary>
        public const UInt16 MaxRedValue = 63488;

        /// <summary>
        /// Green: Max value
        /// </summary>
        public const UInt16 MaxGreenValue = 2016;

        /// <summary>
        /// Blue: Max value
        /// </summary>
        public const UInt16 MaxBlueValue = 31;

        /// <summary>
        /// Max 5 bit value
        /// </summary>
        const int MaxValue5Bits = (0x1 << 5) - 1;

        /// <summary>
        /// Max 6 bit value
        /// </summary>
        const int MaxValue6Bits = (0x1 << 6) - 1;

        /// <summary>
        /// Inverse scale: 1 / bit5
        /// </summary>
        const double InverseBit5 = 1 / (Double)MaxValue5Bits;

        /// <summary>
        /// Inverse scale: 1 / bit6
        /// </summary>
        const double InverseBit6 = 1 / (Double)MaxValue6Bits;

        /// <summary>
        /// 565 value
        /// </summary>
        public ushort Value;

        /// <summary>
        /// Get Red component value
        /// </summary>
        public int R
        {
            get
            {
                // Red sits in the top 5 bits, so a shift alone isolates it (0..31).
                return (this.Value >> 11);
            }
        }

        /// <summary>
        /// Get Green component value
        /// </summary>
        public int G
        {
            get
            {
                // Green is the 6 bits at position 5 (0..63), with twice the resolution of red and
                // blue.
                return ((this.Value >> 5) & MaxValue6Bits);
            }
        }

        /// <summary>
        /// Get Blue component value
        /// </summary>
        public int B
        {
            get
            {
                return (this.Value & MaxValue5Bits);
            }
        }

        /// <summary>
        /// Get Red component intensity
        /// </summary>
        public Double RedIntensity
        {
            get
            {
                // Intensities are scaled by 1/31 or 1/63, so the top value maps to exactly 1.0.
                return (this.R * InverseBit5);
            }
        }

        /// <summary>
        /// Get Green component intensity
        /// </summary>
        public Double GreenIntensity
        {
            get
            {
                return (this.G * InverseBit6);
            }
        }

        /// <summary>
        /// Get Blue component intensity
        /// </summary>
        public Double BlueIntensity
        {
            get
            {
                return (this.B * InverseBit5);
            }
        }

        /// <summary>
        /// Get color from the .NET Color object
        /// </summary>
        /// <param name="color">.NET Color</param>
        /// <returns>Color565</returns>
        public static Color565 FromColor(Color color)
        {
            // 8-bit channels are truncated to 5/6/5 bits by dropping low bits. Color.Red (255, 0,
            // 0) gives 31, 0, 0, which is 0xF800.
            int red = color.R >> 3;
            int green = color.G >> 2;
            int blue = color.B >> 3;
            return FromRGB565Values(red, green, blue);
        }

        /// <summary>
        /// Get from rgb values
        /// </summary>
        /// <param name="redIntensity">Red: [0 - 1]</param>
        /// <param name="greenIntensity">Green: [0 - 1]</param>
        /// <param name="blueIntensity">Blue: [0 - 1]</param>
        /// <returns>565 color</returns>
        public static Color565 FromRGB(Double redIntensity, Double greenIntensity, Double blueIntensity)
        {
            // Only values above the top are clamped. An intensity of 0.5 gives red 15 and green
            // 31.
            int red = (int)(redIntensity * MaxValue5Bits);
            if (red > MaxValue5Bits) red = MaxValue5Bits;

            int green = (int)(greenIntensity * MaxValue6Bits);
            if (green > MaxValue6Bits) green = MaxValue6Bits;

            int blue = (int)(blueIntensity * MaxValue5Bits);
            if (blue > MaxValue5Bits) blue = MaxValue5Bits;

            return FromRGB565Values(red, green, blue);
        }

        /// <summary>
        /// Get color from rgb565 values
        /// </summary>
        /// <param name="red">Red (bits 11 - 15)</param>
        /// <param name="green">Green (bits 5 - 10)</param>
        /// <param name="blue">Blue (bits 0 - 4)</param>
        /// <returns>565 color</returns>
        public static Color565 FromRGB565Values(int red, int green, int blue)
        {
            // Each channel is masked to its width before shifting, so an oversized value cannot
            // carry into the neighbouring channel.
            UInt16 value = (UInt16)(((red & MaxValue5Bits) << 11) +
                ((green & MaxValue6Bits) << 5) + (blue & MaxValue5Bits));
            Color565 color = new Color565()
            {
                Value = value,
            };
            return color;
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            return "C565(" + R + "," + G + "," + B + ")";
        }

        /// <summary>
        /// To the .NET Color (opaque): each channel widened to 8 bits by repeating its top bits,
        /// so 0x1F gives 255 and 0 gives 0.
        /// </summary>
        /// <returns>.NET Color</returns>
        public Color ToColor()
        {
            int r = R, g = G, b = B;
            return Color.FromArgb((r << 3) | (r >> 2), (g << 2) | (g >> 4), (b << 3) | (b >> 2));
        }

        /// <summary>Red</summary>
        public readonly static Color565 Red = FromColor(Color.Red);

        /// <summary>Green</summary>
        public readonly static Color565 Green = FromColor(Color.Green);

        /// <summary>Blue</summary>
        public readonly static Color565 Blue = FromColor(Color.Blue);

        /// <summary>Yellow</summary>
        public readonly static Color565 Yellow = FromColor(Color.Yellow);

        /// <summary>Pink</summary>
        public readonly static Color565 Pink = FromColor(Color.Pink);

        /// <summary>Purple</summary>
        public readonly static Color565 Purple = FromColor(Color.Purple);

        /// <summary>White</summary>
        public readonly static Color565 White = new Color565() { Value = 0xFFFF };

        /// <summary>Gray</summary>
        public readonly static Color565 Gray = new Color565() { Value = 0x7BEF };

        /// <summary>Black</summary>
        public readonly static Color565 Black = new Color565() { Value = 0x0000 };

        /// <summary>Magenta</summary>
        public readonly static Color565 Magenta = new Color565() { Value = 0xF81F };
    }

    /// <summary>
    /// Alpha per pixel image
    /// </summary>
    public struct PixelData
    {
        /// <summary>Blue</summary>
        public byte Blue;

        /// <summary>Green</summary>
        public byte Green;

        /// <summary>Red</summary>
        public byte Red;

        /// <summary>Alpha</summary>
        public byte Alpha;
    }

    /// <summary>
    /// Blend fill block rectangles. Each rectangle has two-bytes
    /// of data for x, y positions from the upper left corner, 
    /// which puts an 8-bit limit on the size of the area that can
    /// be covered: e.g., [0 - 256] x [0 - 256]. The block size is
    /// a fixed-size five pixels width/height.
    /// </summary>
    /// <param name="destPointer"></param>
    /// <param name="destDataStride"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="xyPositions"></param>
    /// <param name="rectangleCount"></param>
    /// <param name="blockSize"></param>
    /// <param name="color565"></param>
    public unsafe static partial void FillRectangles565(
        [In, Out] Int16* destPointer, int destDataStride, int destWidth,
        int destHeight, Int16* xyPositions, int rectangleCount, int blockSize,
        UInt16 color565);

    /// <summary>
    /// Fill block shapes, where the block shape is triangle or complex shape,
    /// and color index is the palette index written to the destination.
    /// </summary>
    /// <param name="destPointer"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="colorIndex">Color index</param>
    /// <param name="rectangleCount"></param>
    /// <param name="blockData"></param>
    /// <param name="areTriangles">True: triangles, False: general polygon</param>
    public unsafe static partial void FillBlockShapes565(
        [In, Out] byte* destPointer, int destWidth, int destHeight,
        byte colorIndex, int rectangleCount, UInt32* blockData,
        bool areTriangles);

    /// <summary>
    /// Draw lines with width 1.
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="destDataStride">Destination bitmap data stride in short multiples</param>
    /// <param name="destWidth">Destination width</param>
    /// <param name="destHeight">Destination height</param>
    /// <param name="color565">Fill color</param>
    /// <param name="lineCount">Total integer pair count in pointData</param>
    /// <param name="pointData">Pairs of x,y integer values</param>
    /// <param name="isPolygon">True: Polygon (close the loop)</param>
    private unsafe static partial void DrawLinesWidth1(
        [In, Out] Int16* destPointer, int destDataStride, int destWidth,
        int destHeight, UInt16 color565, int lineCount, Int32* pointData,
        bool isPolygon);

    /// <summary>
    /// Draw lines
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="destDataStride">Destination bitmap data stride in short multiples</param>
    /// <param name="destWidth">Destination width</param>
    /// <param name="destHeight">Destination height</param>
    /// <param name="color565">Fill color</param>
    /// <param name="lineCount">Total integer pair count in pointData</param>
    /// <param name="pointData">Pairs of x,y integer values</param>
    /// <param name="width">1, 2, 3 or 4 : Line width in pixels</param>
    /// <param name="isPolygon">True: Polygon (close the loop)</param>
    private unsafe static partial void DrawLines(
        [In, Out] Int16* destPointer, int destDataStride, int destWidth,
        int destHeight, UInt16 color565, int lineCount, Int32* pointData,
        int width, bool isPolygon);

    /// <summary>
    /// Blend an image into another with an alpha value and transparent color.
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="srcPointer">Source image data pointer</param>
    /// <param name="destDataStride">Destination bitmap data stride in short multiples</param>
    /// <param name="srcDataStride">Source bitmap data stride in short multiples</param>
    /// <param name="destWidth">Destination width</param>
    /// <param name="destHeight">Destination height</param>
    /// <param name="srcWidth">Source width</param>
    /// <param name="srcHeight">Source height</param>
    /// <param name="destX">Destination X origin</param>
    /// <param name="destY">Destination Y origin</param>
    /// <param name="alphaPercent">Blend alpha percent: Source alpha percent with dest contribution percent = 100 - alpha</param>
    /// <param name="transparentColor">Transparent color merged into dest at source contribution percent = 100 - alpha</param>
    public unsafe static partial void BlendAlphaAndTransparency565(
        [In, Out] Int16* destPointer, [In] Int16* srcPointer, int destDataStride,
        int srcDataStride, int destWidth, int destHeight, int srcWidth,
        int srcHeight, int destX, int destY, int alphaPercent, int transparentColor);

    /// <summary>
    /// Opaque alpha blending
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="srcPointer">Source image data pointer</param>
    /// <param name="destDataStride">Destination bitmap data stride in short multiples</param>
    /// <param name="srcDataStride">Source bitmap data stride in short multiples</param>
    /// <param name="destWidth">Destination width</param>
    /// <param name="destHeight">Destination height</param>
    /// <param name="srcWidth">Source width</param>
    /// <param name="srcHeight">Source height</param>
    /// <param name="destX">Destination X origin</param>
    /// <param name="destY">Destination Y origin</param>
    /// <param name="alphaPercent">Blend alpha percent in range [0, 100] : 0 = opaque/source, 100 = transparent/dest</param>
    public unsafe static partial void BlendAlpha565(
        [In, Out] Int16* destPointer, [In] Int16* srcPointer, int destDataStride,
        int srcDataStride, int destWidth, int destHeight, int srcWidth,
        int srcHeight, int destX, int destY, int alphaPercent);

    /// <summary>
    /// Blend per pixel, static alpha
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="srcPointer">Source image data pointer</param>
    /// <param name="alphaPointer">Alpha image data pointer</param>
    /// <param name="destDataStride">Destination bitmap data stride in short multiples</param>
    /// <param name="srcDataStride">Source bitmap data stride in short multiples</param>
    /// <param name="alphaDataStride">Alpha bitmap data stride in short multiples</param>
    /// <param name="destWidth">Destination width</param>
    /// <param name="destHeight">Destination height</param>
    /// <param name="srcWidth">Source width</param>
    /// <param name="srcHeight">Source height</param>
    /// <param name="destX">Destination X origin</param>
    /// <param name="destY">Destination Y origin</param>
    /// <param name="masterAlpha">Master alpha scale factor 0.. 256 (i.e., 0..255)</param>
    public unsafe static partial void BlendPerPixelAlpha565AB(
        [In, Out] Int16* destPointer, [In] Int16* srcPointer, [In] Int16* alphaPointer,
        int destDataStride, int srcDataStride, int alphaDataStride, int destWidth,
        int destHeight, int srcWidth, int srcHeight, int destX, int destY, int masterAlpha);

    /// <summary>
    /// Blend 16-bit pixels into the dest pointer from the source color indices,
    /// using a midpoint color and a second color.
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="srcPointer">Source image data pointer</param>
    /// <param name="width">Uniform width</param>
    /// <param name="height">Uniform height</param>
    /// <param name="alphaFactor">Master alpha scale factor 0 .. 256 (i.e., 0 .. 255)</param>
    /// <param name="color1">Midpoint color</param>
    /// <param name="color2">Color2 color</param>
    public unsafe static partial void Blend3ColorPixels565(
        [In, Out] Int16* destPointer,[In] byte* srcPointer, int width, int height,
        int alphaFactor, UInt16 color1, UInt16 color2);

    /// <summary>
    /// Blends a source image into a destination image with per pixel dynamic alpha mask.
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="srcPointer">Source image data pointer</param>
    /// <param name="alphaValues">Alpha values per pixel (in destination XY space, which determines XY dimensions</param>
    /// <param name="destDataStride">Destination bitmap data stride in short multiples</param>
    /// <param name="srcDataStride">Source bitmap data stride in short multiples</param>
    /// <param name="destWidth">Destination width</param>
    /// <param name="destHeight">Destination height</param>
    /// <param name="srcWidth">Source width</param>
    /// <param name="srcHeight">Source height</param>
    /// <param name="destX">Destination X origin</param>
    /// <param name="destY">Destination Y origin</param>
    /// <param name="masterAlpha">Master alpha scale factor 0.. 256 (i.e., 0..255)</param>
    public unsafe static partial void BlendPerPixelAlpha565(
        [In, Out] Int16* destPointer, [In] Int16* srcPointer, [In] Byte[,] alphaValues,
        int destDataStride, int srcDataStride, int destWidth, int destHeight,
        int srcWidth, int srcHeight, int destX, int destY, int masterAlpha);

    /// <summary>
    /// Fast blit a 16-bit color image using memcpy
    /// </summary>
    /// <param name="destPointer"></param>
    /// <param name="srcPointer"></param>
    /// <param name="srcDataStride"></param>
    /// <param name="destDataStride"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="destX"></param>
    /// <param name="destY"></param>
    public unsafe static partial void Blit16BitMemcpy(
        [In, Out] char* destPointer, [In] char* srcPointer, int srcDataStride, int destDataStride,
        int destWidth, int destHeight, int srcWidth, int srcHeight, int destX, int destY);

    /// <summary>
    /// Fast blit a 16-bit color image
    /// </summary>
    /// <param name="destPointer"></param>
    /// <param name="srcPointer"></param>
    /// <param name="destDataStride"></param>
    /// <param name="srcDataStride"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="destX"></param>
    /// <param name="destY"></param>
    public unsafe static partial void Blit16Bit(
        [In, Out] char* destPointer, [In] char* srcPointer, int destDataStride, int srcDataStride,
        int destWidth, int destHeight, int srcWidth, int srcHeight, int destX, int destY);

    /// <summary>
    /// Fast blit a subset of a 16-bit color image
    /// </summary>
    /// <param name="destPointer"></param>
    /// <param name="srcPointer"></param>
    /// <param name="srcDataStride"></param>
    /// <param name="destDataStride"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="destX"></param>
    /// <param name="destY"></param>
    /// <param name="srcX"></param>
    /// <param name="srcY"></param>
    /// <param name="widthToCopy"></param>
    /// <param name="heightToCopy"></param>
    public unsafe static partial void BlitSubset16Bit(
        [In, Out] char* destPointer, [In] char* srcPointer, int srcDataStride, int destDataStride,
        int destWidth, int destHeight, int srcWidth, int srcHeight, int destX, int destY,
        int srcX, int srcY, int widthToCopy, int heightToCopy);

    /// <summary>
    /// Stretch blit a 16-bit color image
    /// <param name="destPointer"></param>
    /// <param name="destDataStride"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="srcPointer"></param>
    /// <param name="srcDataStride"></param>
    /// <param name="srcX"></param>
    /// <param name="srcY"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// </summary>
    public unsafe static partial void StretchBlit16Bit(
        [In, Out] Int16* destPointer,
        int destDataStride,
        int destWidth,
        int destHeight,
        [In] Int16* srcPointer,
        int srcDataStride,
        int srcX,
        int srcY,
        int srcWidth,
        int srcHeight);

    /// <summary>
    /// Rotation 90 degrees
    /// <param name="destPointer"></param>
    /// <param name="srcPointer"></param>
    /// <param name="destDataStride"></param>
    /// <param name="srcDataStride"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// </summary>
    public unsafe static partial void RotateNinetyRight16Bit(
        [In, Out] Int16* destPointer, [In] Int16* srcPointer,
        int destDataStride, int srcDataStride, int destWidth, int destHeight,
        int srcWidth, int srcHeight);

    /// <summary>
    /// Rotation -90 degrees
    /// <param name="destPointer"></param>
    /// <param name="srcPointer"></param>
    /// <param name="destDataStride"></param>
    /// <param name="srcDataStride"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// </summary>
    public unsafe static partial void RotateNinetyLeft16Bit(
        [In, Out] Int16* destPointer, [In] Int16* srcPointer,
        int destDataStride, int srcDataStride, int destWidth, int destHeight,
            int srcWidth, int srcHeight);

    /// <summary>
    /// Rotation by angle
    /// <param name="srcPointer"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="srcOriginX"></param>
    /// <param name="srcOriginY"></param>
    /// <param name="minSrcX"></param>
    /// <param name="maxSrcX"></param>
    /// <param name="minSrcY"></param>
    /// <param name="maxSrcY"></param>
    /// <param name="srcStride"></param>
    /// <param name="destPointer"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="destOriginX"></param>
    /// <param name="destOriginY"></param>
    /// <param name="destStride"></param>
    /// <param name="dRadAngle"></param>
    /// </summary>
    public unsafe static partial void RotateFromToIntAccHelper16Bit(
        Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle);

    /// <summary>
    /// Rotation by angle helper
    /// <param name="srcPointer"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="srcOriginX"></param>
    /// <param name="srcOriginY"></param>
    /// <param name="minSrcX"></param>
    /// <param name="maxSrcX"></param>
    /// <param name="minSrcY"></param>
    /// <param name="maxSrcY"></param>
    /// <param name="srcStride"></param>
    /// <param name="destPointer"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="destOriginX"></param>
    /// <param name="destOriginY"></param>
    /// <param name="destStride"></param>
    /// <param name="dRadAngle"></param>
    /// </summary>
    public unsafe static partial void RotateFromToIntAccHelper16BitAreaMapped(
        Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle);

    /// <summary>
    /// Rotation by angle helper
    /// <param name="srcPointer"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="srcOriginX"></param>
    /// <param name="srcOriginY"></param>
    /// <param name="minSrcX"></param>
    /// <param name="maxSrcX"></param>
    /// <param name="minSrcY"></param>
    /// <param name="maxSrcY"></param>
    /// <param name="srcStride"></param>
    /// <param name="destPointer"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="destOriginX"></param>
    /// <param name="destOriginY"></param>
    /// <param name="destStride"></param>
    /// <param name="dRadAngle"></param>
    /// <param name="zoomFactor"></param>
    /// </summary>
    public unsafe static partial void RotateFromToIntAccHelper16BitAreaMappedZoom(
        Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle,
        double zoomFactor);

    /// <summary>
    /// Rotation by angle helper
    /// <param name="srcPointer"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="srcOriginX"></param>
    /// <param name="srcOriginY"></param>
    /// <param name="minSrcX"></param>
    /// <param name="maxSrcX"></param>
    /// <param name="minSrcY"></param>
    /// <param name="maxSrcY"></param>
    /// <param name="srcStride"></param>
    /// <param name="destPointer"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="destOriginX"></param>
    /// <param name="destOriginY"></param>
    /// <param name="destStride"></param>
    /// <param name="dRadAngle"></param>
    /// <param name="zoomFactor"></param>
    /// </summary>
    public unsafe static partial void RotateFromToIntAccHelper16BitZoom(
        Int16* srcPointer,
        int srcWidth, int srcHeight,
        int srcOriginX, int srcOriginY,
        int minSrcX, int maxSrcX, int minSrcY, int maxSrcY,
        int srcStride,
        Int16* destPointer,
        int destWidth, int destHeight,
        int destOriginX, int destOriginY,
        int destStride,
        double dRadAngle,
        double zoomFactor);

    /// <summary>
    /// Rotation by angle helper Zoom with Tranparency
    /// <param name="srcPointer"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="srcOriginX"></param>
    /// <param name="srcOriginY"></param>
    /// <param name="minSrcX"></param>
    /// <param name="maxSrcX"></param>
    /// <param name="minSrcY"></param>
    /// <param name="maxSrcY"></param>
    /// <param name="srcStride"></param>
    /// <param name="destPointer"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="destOriginX"></param>
    /// <param name="destOriginY"></param>
    /// <param name="destStride"></param>
    /// <param name="dRadAngle"></param>
    /// <param name="zoomFactor"></param>
    /// <param name="transparentColor"></param>
    /// </summary>
    public unsafe static partial void RotateFromToIntAccHelper16BitZoomTransparency(
        Int16* srcPointer,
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
        int transparentColor);

    /// <summary>
    /// Rotation by angle helper with transparency
    /// <param name="srcPointer"></param>
    /// <param name="srcWidth"></param>
    /// <param name="srcHeight"></param>
    /// <param name="srcOriginX"></param>
    /// <param name="srcOriginY"></param>
    /// <param name="minSrcX"></param>
    /// <param name="maxSrcX"></param>
    /// <param name="minSrcY"></param>
    /// <param name="maxSrcY"></param>
    /// <param name="srcStride"></param>
    /// <param name="destPointer"></param>
    /// <param name="destStartX"></param>
    /// <param name="destStartY"></param>
    /// <param name="destWidth"></param>
    /// <param name="destHeight"></param>
    /// <param name="destOriginX"></param>
    /// <param name="destOriginY"></param>
    /// <param name="destStride"></param>
    /// <param name="dRadAngle"></param>
    /// <param name="transparentColor"></param>
    /// </summary>
    public unsafe static partial void RotateFromTo16BitTransparent(
        Int16* srcPointer,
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
        int transparentColor);

    /// <summary>
    /// Decodes a JPEG image from a binary array of bytes
    /// <param name="jpegSourcePointer"></param>
    /// <param name="sourceSize"></param>
    /// <param name="decodeBuffer"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="pitch"></param>
    /// </summary>
    public unsafe static partial int JpegDecode(
        [In] byte* jpegSourcePointer, int sourceSize,
        [In, Out] byte* decodeBuffer,
        int* width, int* height, int* pitch);
    #region Wrapper/adaptor code for the above unsafe access

    /// <summary>
    /// Fill blocks with 565 color
    /// </summary>
    /// <param name="b">Bitmap</param>
    /// <param name="xyPositions">XYs</param>
    /// <param name="blockSize">Size</param>
    /// <param name="color565">Color</param>
    public static unsafe void FillRectangles(Bitmap b, Int16[] xyPositions, int blockSize,
        UInt16 color565)
    {
        BitmapData bData;
        // Each block has an x and a y value, so the count is half the array length. An empty array
        // throws when it is pinned below.
        int rectangleCount = xyPositions.Length >> 1;
        bData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            Bitmaps.PixelFormat);

        // The array is pinned so the native code gets a fixed address that the collector cannot
        // move.
        fixed (Int16* pRects = &xyPositions[0])
        {
            FillRectangles565((Int16*)bData.Scan0.ToPointer(), bData.Stride, b.Width, b.Height,
                pRects, rectangleCount, blockSize, color565);
        }

        b.UnlockBits(bData);
    }

    /// <summary>
    /// Fill block shapes, where the block shape is triangle or complex shape,
    /// and color index is the palette index written to the destination.
    /// </summary>
    /// <param name="colorIndices"></param>
    /// <param name="height"></param>
    /// <param name="width"></param>
    /// <param name="colorIndex"></param>
    /// <param name="blockShapes"></param>
    /// <param name="blockCount"></param>
    public static unsafe void FillBlockShapes(IntPtr colorIndices, int height, int width,
        byte colorIndex, BlockShape[] blockShapes, int blockCount)
    {
        try
        {
            byte* destPointer = (byte*)colorIndices;
            // BlockShape is four ushorts, so each shape is read as two 32-bit words. An empty
            // array throws when pinned; that is caught and logged.
            fixed (BlockShape* pBlockData = &blockShapes[0])
            {
                FillBlockShapes565(destPointer, width, height, colorIndex,
                    blockCount, (UInt32*)pBlockData, false);
            }
        }
        catch (Exception e)
        {
            Log.Error("FillBlockShapes565() - exception: {0}", e);
        }

    }

    /// <summary>
    /// Draw polygonal lines
    /// </summary>
    /// <param name="b">Bitmap</param>
    /// <param name="color565">Color</param>
    /// <param name="points">X, Y Points per line</param>
    /// <param name="width">Width: 1-4</param>
    /// <param name="isPolygon">True: polygon (close the loop of points)</param>
    public unsafe static void DrawLines(Bitmap b, Color565 color565, Point[] points,
        int width, bool isPolygon)
    {
        BitmapData bData = null;
        try
        {
            bData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                Bitmaps.PixelFormat);

            // A Point is laid out as X then Y ints, so the array can be passed as flat int pairs.
            // An empty array throws here; in this overload that is caught and logged.
            fixed (Point* pConnectedPoints = &points[0]) // --- X first
            {
                // Width 0 or below is treated as 1.
                if (width <= 1) // --- Indigenous pen width
                {
                    DrawLinesWidth1(
                        (Int16*)bData.Scan0.ToPointer(), bData.Stride, b.Width, b.Height,
                        color565.Value, points.Length, (Int32*)pConnectedPoints, isPolygon);
                }
                else
                {
                    DrawLines(
                        (Int16*)bData.Scan0.ToPointer(), bData.Stride, b.Width, b.Height,
                        color565.Value, points.Length, (Int32*)pConnectedPoints, width, isPolygon);
                }
            }
        }
        catch (Exception e)
        {
            Log.Error("ImageUtility.BlockShapes.DrawLines - failed with exception: {0}", e);
        }
        finally
        {
            // Unlocking in finally releases the bitmap even when the native call fails.
            if (bData != null) b.UnlockBits(bData);
        }
    }

    /// <summary>
    /// Draw polygonal lines
    /// </summary>
    /// <param name="imageData">Image data</param>
    /// <param name="color565">Color</param>
    /// <param name="points">X, Y Points per line</param>
    /// <param name="width">Width: 1-4</param>
    /// <param name="isPolygon">True: polygon (close the loop of points)</param>
    public unsafe static void DrawLines(BitmapData imageData, Color565 color565, Point[] points,
        int width, bool isPolygon)
    {
        fixed (Point* pConnectedPoints = &points[0]) // --- X first
        {
            if (width <= 1) // --- Indigenous pen width
            {
                DrawLinesWidth1(
                    (Int16*)imageData.Scan0.ToPointer(), imageData.Stride, imageData.Width, imageData.Height,
                    color565.Value, points.Length, (Int32*)pConnectedPoints, isPolygon);
            }
            else
            {
                DrawLines(
                    (Int16*)imageData.Scan0.ToPointer(), imageData.Stride, imageData.Width, imageData.Height,
                    color565.Value, points.Length, (Int32*)pConnectedPoints, width, isPolygon);
            }
        }
    }

    /// <summary>
    /// Draw polygonal lines
    /// </summary>
    /// <param name="bBitmap">Bitbank bitmap</param>
    /// <param name="color565">Color</param>
    /// <param name="points">X, Y Points per line</param>
    /// <param name="width">Width: 1-4</param>
    /// <param name="isPolygon">True: polygon (close the loop of points)</param>
    public unsafe static void DrawLines(BBbitmap bBitmap, Color565 color565, Point[] points,
        int width, bool isPolygon)
    {
        fixed (Point* pConnectedPoints = &points[0]) // --- X first
        {
            int destWidth = bBitmap.Width;
            if (width <= 1) // --- Indigenous pen width
            {
                DrawLinesWidth1(
                    (Int16*)bBitmap.pBits.ToPointer(), bBitmap.Pitch, destWidth, bBitmap.Height,
                    color565.Value, points.Length, (Int32*)pConnectedPoints, isPolygon);
            }
            else
            {
                DrawLines(
                    (Int16*)bBitmap.pBits.ToPointer(), bBitmap.Pitch, destWidth, bBitmap.Height,
                    color565.Value, points.Length, (Int32*)pConnectedPoints, width, isPolygon);
            }
        }
    }

    /// <summary>
    /// Draw polygonal lines in a pixel value as the bitmap stores it (e.g. 0xFFFF00FF)
    /// </summary>
    /// <param name="bBitmap">Bitbank bitmap</param>
    /// <param name="pixel">Pixel value</param>
    /// <param name="points">X, Y Points per line</param>
    /// <param name="width">Width</param>
    /// <param name="isPolygon">True: polygon (close the loop of points)</param>
    public unsafe static void DrawLines(BBbitmap bBitmap, uint pixel, Point[] points,
        int width, bool isPolygon)
    {
        fixed (Point* pConnectedPoints = &points[0]) // --- X first
        {
            DrawPolyline((byte*)bBitmap.pBits.ToPointer(), bBitmap.Pitch, bBitmap.Width, bBitmap.Height,
                pixel, points.Length, (Int32*)pConnectedPoints, width, isPolygon);
        }
    }

    /// <summary>
    /// Draw vertical profile lines
    /// </summary>
    /// <param name="b">Bitmap</param>
    /// <param name="safeColor">Safe color</param>
    /// <param name="warningColor">Warning color</param>
    /// <param name="criticalColor">Critical color</param>
    /// <param name="samples">Lateral position, max Y, safe Y</param>
    /// <param name="warningBandHeight">Warning band height</param>
    /// <param name="leftMargin">Left margin value</param>
    public static void DrawVerticalProfileLines(Bitmap b, Color565 safeColor,
        Color565 warningColor, Color565 criticalColor, List<ProfileLineSample> samples,
        int warningBandHeight, int leftMargin)
    {
        BitmapData bData = null;
        try
        {
            bData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                Bitmaps.PixelFormat);
            DrawVerticalProfileLines(
                bData, safeColor.Value, warningColor.Value, criticalColor.Value,
                samples, warningBandHeight, leftMargin);
        }
        catch (Exception e)
        {
            Log.Error("ImageUtility.BlockShapes.DrawVerticalProfileLines - failed with exception: {0}", e);
        }
        finally
        {
            if (bData != null) b.UnlockBits(bData);
        }
    }

    /// <summary>
    /// Draw vertical profile lines
    /// </summary>
    /// <param name="imageData">Image data</param>
    /// <param name="safeColor">Safe color</param>
    /// <param name="warningColor">Warning color</param>
    /// <param name="criticalColor">Critical color</param>
    /// <param name="samples">Lateral position, max Y, safe Y</param>
    /// <param name="warningBandHeight">Warning band height</param>
    /// <param name="leftMargin">Left margin value</param>
    public unsafe static void DrawVerticalProfileLines(
        BitmapData imageData, ushort safeColor,
        ushort warningColor, ushort criticalColor, List<ProfileLineSample> samples,
        int warningBandHeight, int leftMargin)
    {
        // Samples are expected in increasing X order. Each one paints whole columns down to the
        // bottom of the image.
        int sampleCount = samples.Count;
        int lastX = 0;
        int lastMaxY = int.MinValue;
        int lastSafeY = int.MinValue;
        int destHeightM1 = imageData.Height - 1;
        int destWidth = imageData.Width;
        byte* destBytes = (byte*)imageData.Scan0.ToPointer();
        int bpp = Bitmaps.PixelFormatByteSize;
        uint safePixel = PixelFrom565(safeColor), warningPixel = PixelFrom565(warningColor), criticalPixel = PixelFrom565(criticalColor);
        int sampleIndex, columnX, sampleX, pixelIndex;

        for (sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
        {
            ProfileLineSample sample = samples[sampleIndex];
            sampleX = sample.X;
            int boundedMaxY = sample.MaxY;
            int boundedSafeY = sample.SafeY;
            int yValue = boundedMaxY;
            int safeYValue = boundedSafeY;
            int yIncrement = 0;
            int safeYIncrement = 0;
            // Between two samples the tops are interpolated across the skipped columns. The first
            // sample has nothing to start from, so its values fill columns 0 through its X
            // unchanged.
            if ((lastMaxY != int.MinValue) && (sampleX > lastX))
            {
                if ((boundedMaxY != lastMaxY) || (boundedSafeY != lastSafeY))
                {
                    // Integer steps truncate toward zero. From X = 9 to X = 13 (lastX = 10) with
                    // tops 20 then 28, stepCount is 4 and the step is 2. Columns 10-12 get 22, 24
                    // and 26, and column 13 gets exactly 28.
                    int stepCount = 1 + sampleX - lastX;
                    yIncrement = (boundedMaxY - lastMaxY) / stepCount;
                    safeYIncrement = (boundedSafeY - lastSafeY) / stepCount;
                    yValue = lastMaxY + yIncrement;
                    safeYValue = lastSafeY + safeYIncrement;
                }
            }

            // Columns are drawn from just after the previous sample through this one. A sample
            // whose X is less than lastX draws nothing.
            for (columnX = lastX; columnX <= sampleX; columnX++)
            {
                // --- Black pixel just above the top edge...
                if ((yValue > 1) && (yValue < destHeightM1))
                {
                    // Rows are indexed by image width, and leftMargin shifts every column to the
                    // right.
                    pixelIndex = (yValue - 1) * destWidth + columnX + leftMargin;
                    SetPixel(destBytes + (long)pixelIndex * bpp, bpp, 0);
                }

                pixelIndex = yValue * destWidth + columnX + leftMargin;
                // The column is filled from its top to the last row. This is the full length
                // before the upper bands are taken out.
                int safeSize = 1 + destHeightM1 - yValue;
                // The upper band exists only when the safe position lies below the top.
                int warningSize = safeYValue - yValue;
                if (warningSize > 0)
                {
                    safeSize -= warningSize;
                    // --- Split the band into critical (top) and warning (bottom)...
                    int criticalSize = warningSize - warningBandHeight;
                    if (criticalSize > 0)
                    {
                        warningSize = warningBandHeight;
                        for (int j = 0; j < criticalSize; j++)
                        {
                            SetPixel(destBytes + (long)pixelIndex * bpp, bpp, criticalPixel);
                            pixelIndex += destWidth;
                        }
                    }
                    for (int k = 0; k < warningSize; k++)
                    {
                        SetPixel(destBytes + (long)pixelIndex * bpp, bpp, warningPixel);
                        pixelIndex += destWidth;
                    }
                }
                // The remainder, down to the bottom row, gets the safe colour.
                for (int n = 0; n < safeSize; n++)
                {
                    SetPixel(destBytes + (long)pixelIndex * bpp, bpp, safePixel);
                    pixelIndex += destWidth;
                }
                // The last column snaps to the exact sample values, so truncated steps do not
                // build up error.
                if (columnX == sampleX)
                {
                    yValue = boundedMaxY;
                    safeYValue = boundedSafeY;
                }
                else
                {
                    yValue += yIncrement;
                    safeYValue += safeYIncrement;
                }
            }

            // The next sample starts one column to the right of this one.
            lastX = sampleX + 1;
            lastMaxY = boundedMaxY;
            lastSafeY = boundedSafeY;
        }
    }

    /// <summary>
    /// Create a block triangle fill image
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="destWidth">Width</param>
    /// <param name="destHeight">Height</param>
    /// <param name="colorIndex">Color index</param>
    /// <param name="rectangleCount">Total XY, Scan, Start pairs</param>
    /// <param name="blockData">Block data</param>
    /// <param name="blockShapes">Original shapes (optional)</param>
    /// <param name="areTriangles">True: triangle pairs, False: general polygon pairs</param>
    private static unsafe void _FillBlockShapes565(byte* destPointer, int destWidth,
        int destHeight, byte colorIndex, int rectangleCount, UInt32* blockData,
        BlockShape[] blockShapes, bool areTriangles)
    {
        int majorFactor, minorFactor, majorLimit, minorLimit;
        int majorOrigin, minorOrigin, majorDelta, minorDelta;
        int destIndex, lineMinorDelta, lineMajorDelta;
        int boundsMargin = 0;
        int dataIndex = 0;
        // A rectangle count larger than half the words in blockData reads past the end of the
        // data.
        for (int rectangleIndex = 0; rectangleIndex < rectangleCount; rectangleIndex++)
        {
            // --- First is x, y
            UInt32 dimData = blockData[dataIndex++];

            // --- Second is Scan, Start lines
            UInt32 dxyData = blockData[dataIndex++];
            // The low 16 bits are used as the line (start) direction and the high 16 bits as the
            // block (scan) direction.
            ushort startLine = (ushort)(dxyData & 0xFFFF);
            ushort scanLine = (ushort)(dxyData >> 16);

            // --- Unpack...
            bool isyMajor = ((scanLine >> 15) != 0);
            // Bit 15 of the scan value marks a y-major shape. The major axis then runs down the
            // rows, so it uses the row width as its index factor, and the packed x and y halves
            // are swapped.
            if (isyMajor)
            {
                // --- Block...
                majorOrigin = (int)(dimData >> 16) - BlockShape.CoordinateZeroOffset;
                // Coordinates were stored with a 32768 offset so negative values fit in 16
                // unsigned bits. Subtracting it restores the signed value.
                minorOrigin = ((int)dimData & 0xFFFF) - BlockShape.CoordinateZeroOffset;
                // Each delta is a 7-bit field stored with a +64 offset, so the field values 0..127
                // give deltas -64..63.
                majorDelta = ((scanLine >> 7) & 0x7F) - BlockLine.ZeroOffset_DXY;
                minorDelta = (scanLine & 0x7F) - BlockLine.ZeroOffset_DXY;
                // The destination is one byte per pixel, and its row length is taken to equal
                // destWidth.
                majorFactor = destWidth;
                minorFactor = 1;
                majorLimit = destHeight;
                minorLimit = destWidth;

                // --- Line...
                lineMinorDelta = (startLine & 0x7F) - BlockLine.ZeroOffset_DXY;
                lineMajorDelta = ((startLine >> 7) & 0x7F) - BlockLine.ZeroOffset_DXY;
            }
            else
            {
                // --- Block...
                majorOrigin = ((int)dimData & 0xFFFF) - BlockShape.CoordinateZeroOffset;
                minorOrigin = (int)(dimData >> 16) - BlockShape.CoordinateZeroOffset;
                majorDelta = (scanLine & 0x7F) - BlockLine.ZeroOffset_DXY;
                minorDelta = ((scanLine >> 7) & 0x7F) - BlockLine.ZeroOffset_DXY;
                majorFactor = 1;
                minorFactor = destWidth;
                majorLimit = destWidth;
                minorLimit = destHeight;

                // --- Line...
                lineMinorDelta = ((startLine >> 7) & 0x7F) - BlockLine.ZeroOffset_DXY;
                lineMajorDelta = (startLine & 0x7F) - BlockLine.ZeroOffset_DXY;
            }

            // --- Two sizes
            int blockShift = ((scanLine & 0x4000) != 0) ? 6 : 4; // (64 vs. 16)
            int lineShift = ((startLine & 0x4000) != 0) ? 6 : 4; // (64 vs. 16)
            // Short edge lines, within 8 pixels either way, step in eighths so they still reach
            // each pixel with few iterations.
            if ((lineMinorDelta < 9) && (lineMinorDelta > -9))
                lineShift = 3; // (8)

            int shiftHalf = (1 << (blockShift - 1));
            int majorEnd = majorOrigin + majorDelta;

            bool isInside = true;
            // The margin is taken from the first shape only and reused for every later shape in
            // this call.
            if (boundsMargin == 0)
            {
                // --- 3/2 x max length
                boundsMargin = Math.Abs(majorDelta) + Math.Abs(lineMinorDelta);
                // One and a half times the summed extents. For a major delta of 40 and a line
                // delta of 20 the margin is 60 * 3 / 2 = 90 pixels.
                boundsMargin = boundsMargin * 3 >> 1;
            }

            // --- Check whether bounds checks can be skipped
            if ((majorOrigin < boundsMargin) || (majorOrigin >= (majorLimit - boundsMargin)) ||
                (minorOrigin < boundsMargin) || (minorOrigin >= (minorLimit - boundsMargin)))
                isInside = false;

            // Positions are kept as fixed-point sums, scaled by 2^blockShift, with half a unit
            // added so the shift rounds to the nearest pixel. With shift 4 an origin of 10 becomes
            // 168, and 168 >> 4 = 10.
            int blockMajorSum = (majorOrigin << blockShift) + shiftHalf;
            int blockMinorSum = (minorOrigin << blockShift) + shiftHalf;
            int blockMajorPos = blockMajorSum >> blockShift;
            int blockMinorPos = blockMinorSum >> blockShift;

            int priorMajorPos = int.MinValue;
            int priorMinorPos = int.MinValue;

            // --- Triangle edge reduction
            int lineReduction = -1;
            int aspectIncrement = 0;
            int aspectAccumulator = 0;
            if (areTriangles)
            {
                int absLineDelta = (lineMinorDelta >= 0) ? lineMinorDelta : -lineMinorDelta;
                int absMajorDelta = (majorDelta >= 0) ? majorDelta : -majorDelta;
                // A zero major delta would divide by zero above. This returns from the whole
                // method, so any shapes after this one are not filled.
                if (absMajorDelta == 0) return;
                // The fraction of the line length removed per block step, in 8.8 fixed point with
                // rounding. For a line delta of 20 and a major delta of 40 this is (5120 + 128) /
                // 40 = 131, a little over half a unit per step.
                aspectIncrement = ((absLineDelta << 8) + 128) / absMajorDelta;
                // Starting two increments below zero keeps the first rows at full length. With an
                // increment of 131 the accumulator goes -262, -131, 0, 131, 262, so the reduction
                // shifted out of it is -1, 0, 0, 1 on the following rows.
                aspectAccumulator = -2 * aspectIncrement;
            }

            while (true)
            {
                // The walk stops only when the major position lands exactly on the end. The inner
                // stepping loop advances one pixel at a time, so each pixel value is visited in
                // turn.
                bool isBlockEnd = (blockMajorPos == majorEnd);
                // When both coordinates changed in one step the path moved diagonally. The corner
                // pixel at the new major and old minor position is filled so the outline has no
                // gaps an edge could leak through.
                if ((priorMinorPos != blockMinorPos) && (priorMajorPos != blockMajorPos) &&
                    (priorMajorPos != int.MinValue))
                {
                    if ((blockMajorPos >= 0) && (blockMajorPos < majorLimit) &&
                        (priorMinorPos >= 0) && (priorMinorPos < minorLimit))
                    {
                        destIndex = blockMajorPos * majorFactor + priorMinorPos * minorFactor;
                        destPointer[destIndex] = colorIndex;
                    }

                    // At the last step the opposite corner is filled as well, closing the end of
                    // the outline.
                    if (isBlockEnd && (priorMajorPos >= 0) && (priorMajorPos < majorLimit) &&
                        (blockMinorPos >= 0) && (blockMinorPos < minorLimit))
                    {
                        destIndex = priorMajorPos * majorFactor + blockMinorPos * minorFactor;
                        destPointer[destIndex] = colorIndex;
                    }
                }
                int lineEnd = blockMinorPos + lineMinorDelta;

                // --- Triangle edge...
                if (lineReduction > 0)
                {
                    // The edge line is shortened by the current reduction, moving toward zero from
                    // whichever side its sign is on.
                    int reducedDelta = lineMinorDelta -
                        ((lineMinorDelta >= 0) ? lineReduction : -lineReduction);
                    // If the reduction overshoots and the sign flips, the line shrinks to zero
                    // length instead of growing the other way.
                    reducedDelta = ((reducedDelta * lineMinorDelta) < 0) ? 0 : reducedDelta;
                    // Only the end point moves; the line still starts on the block edge.
                    lineEnd += reducedDelta - lineMinorDelta;
                }

                // The inner line starts from the same pixel as the current block position, but
                // uses its own fixed-point scale.
                shiftHalf = (1 << (lineShift - 1));
                int lineMinorSum = (blockMinorPos << lineShift) + shiftHalf;
                int lineMajorSum = (blockMajorPos << lineShift) + shiftHalf;
                int lineMinorPos = lineMinorSum >> lineShift;
                int lineMajorPos = lineMajorSum >> lineShift;

                int priorLineMinorPos = int.MinValue;
                int priorLineMajorPos = int.MinValue;
                while (true)
                {
                    bool isLineEnd = (lineMinorPos == lineEnd);

                    // Same diagonal corner fill as on the block outline, here applied along the
                    // inner line.
                    if ((priorLineMajorPos != lineMajorPos) && (priorLineMinorPos != lineMinorPos) &&
                        (priorLineMinorPos != int.MinValue))
                    {
                        // The bounds test runs first; a shape already found to be inside skips it.
                        if (isInside || ((lineMinorPos >= 0) && (lineMinorPos < minorLimit) &&
                            (priorLineMajorPos >= 0) && (priorLineMajorPos < majorLimit)))
                        {
                            destIndex = lineMinorPos * minorFactor + priorLineMajorPos * majorFactor;
                            destPointer[destIndex] = colorIndex;
                        }
                        if (isLineEnd && (isInside || ((priorLineMinorPos >= 0) &&
                            (priorLineMinorPos < minorLimit) && (lineMajorPos >= 0) &&
                            (lineMajorPos < majorLimit))))
                        {
                            destIndex = priorLineMinorPos * minorFactor + lineMajorPos * majorFactor;
                            destPointer[destIndex] = colorIndex;
                        }
                    }

                    if (isInside || ((lineMinorPos >= 0) && (lineMinorPos < minorLimit) &&
                        (lineMajorPos >= 0) && (lineMajorPos < majorLimit)))
                    {
                        destIndex = lineMinorPos * minorFactor + lineMajorPos * majorFactor;
                        destPointer[destIndex] = colorIndex;
                    }

                    if (isLineEnd) break;

                    priorLineMinorPos = lineMinorPos;
                    priorLineMajorPos = lineMajorPos;

                    // --- Next line position...
                    while ((priorLineMinorPos == lineMinorPos) && (priorLineMajorPos == lineMajorPos))
                    {
                        lineMinorSum = lineMinorSum + lineMinorDelta;
                        lineMajorSum = lineMajorSum + lineMajorDelta;
                        lineMinorPos = lineMinorSum >> lineShift;
                        lineMajorPos = lineMajorSum >> lineShift;
                    }
                }

                if (areTriangles)
                {
                    // Each completed row adds one more reduction step, so successive edge lines
                    // get shorter and the filled area tapers to a triangle.
                    aspectAccumulator += aspectIncrement;
                    lineReduction = aspectAccumulator >> 8;
                }

                if (isBlockEnd) break;
                priorMajorPos = blockMajorPos;
                priorMinorPos = blockMinorPos;
                // Steps until the block position reaches a new pixel. A shape whose major and
                // minor deltas are both zero would never leave this loop.
                while ((priorMajorPos == blockMajorPos) && (priorMinorPos == blockMinorPos))
                {
                    blockMajorSum = blockMajorSum + majorDelta;
                    blockMinorSum = blockMinorSum + minorDelta;
                    blockMajorPos = blockMajorSum >> blockShift;
                    blockMinorPos = blockMinorSum >> blockShift;
                }
            }
        }
    }

    /// <summary>
    /// Draw line with width 1-4
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="lineMajorOrigin">Line major origin</param>
    /// <param name="lineMinorOrigin">Line minor origin</param>
    /// <param name="lineMajorDelta">Line major delta: ±[0-64], Bit shifts: 4 or 6</param>
    /// <param name="lineMinorDelta">Line minor delta: ±[0-64], Bit shifts: 4 or 6</param>
    /// <param name="lineMajorDestFactor">Destination major factor</param>
    /// <param name="lineMinorDestFactor">Destination minor factor</param>
    /// <param name="lineMaxMajorPos">Line max major position</param>
    /// <param name="lineMaxMinorPos">Line max minor position</param>
    /// <param name="lineBitShifts">Bit shifts = 4 or 6</param>
    /// <param name="color565">Color: 565</param>
    /// <param name="lineMajorReduction">Line major reductionv</param>
    private static unsafe void _DrawLine(ushort* destPointer,
        int lineMajorOrigin, int lineMinorOrigin, int lineMajorDelta, int lineMinorDelta,
        int lineMajorDestFactor, int lineMinorDestFactor,
        int lineMaxMajorPos, int lineMaxMinorPos,
        int lineBitShifts, UInt16 color565, int lineMajorReduction)
    {
        // Half a step unit, so positions round to the pixel centre. With 4 shifts this is 8.
        int halfBitShift = (1 << lineBitShifts - 1);

        // --- With indigenous poly width's...
        int lineMajorLimit = lineMajorOrigin + lineMajorDelta;
        // Shortens the line at its far end by lineMajorReduction along the major axis, never past
        // its origin.
        if (lineMajorReduction > 0)
        {
            // --- Bound between -reduce and +reduce...
            int deltaAdjustment = lineMajorDelta -
                ((lineMajorDelta >= 0) ? lineMajorReduction : -lineMajorReduction);

            // --- Bound between zero and lineMajorDelta...
            deltaAdjustment = ((deltaAdjustment * lineMajorDelta) < 0) ? 0 : deltaAdjustment;
            lineMajorLimit += deltaAdjustment - lineMajorDelta;
        }

        int lineMajorSum = (lineMajorOrigin << lineBitShifts) + halfBitShift;
        int lineMinorSum = (lineMinorOrigin << lineBitShifts) + halfBitShift;
        int lineMajorPos = (lineMajorSum >> lineBitShifts);
        int lineMinorPos = (lineMinorSum >> lineBitShifts);

        int priorMajorPos = int.MinValue;
        int priorMinorPos = int.MinValue;

        while (true)
        {
            int destByteIndex;

            // The walk ends only when the major position equals the limit exactly.
            bool is_major_end = lineMajorPos == lineMajorLimit;
            // After a diagonal step the corner pixel is also written so the line stays
            // 4-connected.
            if ((priorMinorPos != lineMinorPos) && (priorMajorPos != lineMajorPos) &&
                (priorMajorPos != int.MinValue))
            {
                if ((lineMajorPos >= 0) && (lineMajorPos < lineMaxMajorPos) &&
                    (priorMinorPos >= 0) && (priorMinorPos < lineMaxMinorPos))
                {
                    destByteIndex = lineMajorPos * lineMajorDestFactor + priorMinorPos * lineMinorDestFactor;
                    destPointer[destByteIndex] = color565;
                }

                if (is_major_end && (priorMajorPos >= 0) &&
                    (priorMajorPos < lineMaxMajorPos) && (lineMinorPos >= 0) &&
                    (lineMinorPos < lineMaxMinorPos))
                {
                    destByteIndex = priorMajorPos * lineMajorDestFactor + lineMinorPos * lineMinorDestFactor;
                    destPointer[destByteIndex] = color565;
                }
            }

            if ((lineMajorPos >= 0) && (lineMajorPos < lineMaxMajorPos) &&
                (lineMinorPos >= 0) && (lineMinorPos < lineMaxMinorPos))
            {
                destByteIndex = lineMajorPos * lineMajorDestFactor + lineMinorPos * lineMinorDestFactor;
                destPointer[destByteIndex] = color565;
            }

            if (is_major_end) break;

            priorMajorPos = lineMajorPos;
            priorMinorPos = lineMinorPos;

            // --- Next Major Position...
            while ((priorMajorPos == lineMajorPos) && (priorMinorPos == lineMinorPos))
            {
                lineMajorSum += lineMajorDelta;
                lineMinorSum += lineMinorDelta;
                lineMajorPos = (lineMajorSum >> lineBitShifts);
                lineMinorPos = (lineMinorSum >> lineBitShifts);
            }
        }
    }
    #endregion

    #region ICUI Wrapper Code

    /// <summary>
    /// Fill right triangle block shapes, where color index is the palette
    /// index written to the destination.
    /// </summary>
    /// <param name="colorIndices"></param>
    /// <param name="height"></param>
    /// <param name="width"></param>
    /// <param name="colorIndex"></param>
    /// <param name="blockShapes"></param>
    /// <param name="blockCount"></param>
    public static unsafe void FillRightTriangles565(IntPtr colorIndices, int height, int width,
        byte colorIndex, BlockShape[] blockShapes, int blockCount)
    {
        try
        {
            byte* destPointer = (byte*)colorIndices;
            // The shapes array is pinned for the fill. The array itself is passed too but only the
            // pointer is read.
            fixed (BlockShape* pBlockData = &blockShapes[0])
            {
                _FillBlockShapes565(destPointer, width, height, colorIndex,
                    blockCount, (UInt32*)pBlockData, blockShapes, true);
            }
        }
        catch (Exception e)
        {
            Log.Error("ImageUtility.BlockShapes.FillRightTriangles565 - failed with exception: {0}", e);
        }
    }

    /// <summary>
    /// Creates a right triangle image with in-place fill.
    /// Only the target pixels are changed. All other pixels are ignored.
    /// </summary>
    /// <param name="destPointer">Destination image data pointer</param>
    /// <param name="destDataStride">Destination bitmap data stride in short multiples</param>
    /// <param name="destWidth">Destination width</param>
    /// <param name="destHeight">Destination height</param>
    /// <param name="color565">Color</param>
    /// <param name="rectangleCount">Total XY, line data pairs</param>
    /// <param name="blockData">Block data</param>
    /// <param name="blockShapes">Block shape data</param>
    private static unsafe void _FillRightTriangles565(ushort* destPointer, int destDataStride,
        int destWidth, int destHeight, UInt16 color565, int rectangleCount, UInt32* blockData,
        BlockShape[] blockShapes)
    {
        int blockIndex = 0;
        int dataIndex = 0;
        // Limits are in 1/128-pixel units to match the stepping below, so the bounds test happens
        // before shifting. Negative positions are rejected before an arithmetic shift could round
        // them onto pixel 0.
        int xLimitT128 = destWidth << 7;
        int yLimitT128 = destHeight << 7;
        for (int rectangleIndex = 0; rectangleIndex < rectangleCount; rectangleIndex++)
        {
            // --- First is x, y
            UInt32 dimData = blockData[dataIndex++];
            // This packing puts x in the low 16 bits and y in the high 16 bits.
            int blockX = ((int)dimData & 0xFFFF) - BlockShape.CoordinateZeroOffset;
            int blockY = (int)(dimData >> 16) - BlockShape.CoordinateZeroOffset;

            // --- Second is line length, triangle height and line steps
            UInt32 dxyData = blockData[dataIndex++];

            // Top byte is the first row length, next byte the row count. The low two bytes hold
            // the step vector, each stored with an offset of 127, so a component ranges -127..128
            // in 1/128-pixel units.
            int lineLength = (int)(dxyData >> 24);
            int triangleHeight = (int)(dxyData >> 16) & 0xFF;
            int lineStepX = (int)((dxyData >> 8) & 0xFF) - 127;
            int lineStepY = (int)(dxyData & 0xFF) - 127;

            // --- Set up indices
            int xStartT128 = (blockX << 7) + 64;
            int yStartT128 = (blockY << 7) + 64;

            // The destination is indexed by width, so its row length in pixels is taken to equal
            // destWidth.
            blockIndex = blockY * destWidth + blockX;
            int remainingLength = lineLength;
            for (int row = 0; row < triangleHeight; row++)
            {
                int yT128 = yStartT128;
                int xT128 = xStartT128;

                // --- One pixel test...
                int priorYIndex = -1;

                for (int step = 0; step < remainingLength; step++)
                {
                    // Each pixel is bounds-tested, so the triangle may extend past the image
                    // edges.
                    if ((yT128 >= 0) && (yT128 < yLimitT128) &&
                        (xT128 >= 0) && (xT128 < xLimitT128))
                    {
                        int yPixel = yT128 >> 7;
                        int xPixel = xT128 >> 7;
                        blockIndex = yPixel * destWidth + xPixel;
                        destPointer[blockIndex] = color565;

                        // When a step moves onto a new row, the pixel in the same column on the
                        // previous row is also set. This fills gaps a shallow step would otherwise
                        // leave.
                        if (yPixel != priorYIndex)
                        {
                            if (priorYIndex >= 0)
                            {
                                blockIndex = priorYIndex * destWidth + xPixel;
                                destPointer[blockIndex] = color565;
                            }
                            priorYIndex = yPixel;
                        }
                    }

                    xT128 = xT128 + lineStepX;
                    yT128 = yT128 + lineStepY;
                }

                // Each row starts one step away at right angles to the line, as (-stepY, stepX).
                // Each row is one step shorter than the last, which together trace a right
                // triangle.
                xStartT128 = xStartT128 - lineStepY;
                yStartT128 = yStartT128 + lineStepX;

                remainingLength -= 1;
            }
        }
    }
    #endregion

    /// <summary>
    /// Locks image data
    /// </summary>
    /// <param name="b">To bitmap</param>
    /// <returns>For unlocking</returns>
    private static BitmapData LockBits(Bitmap b)
    {
        // Locks for read and write in 16-bit 565 form, converting from the bitmap's own format if
        // needed. Every lock must be paired with UnlockBits.
        return b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
            System.Drawing.Imaging.ImageLockMode.ReadWrite,
            Bitmaps.PixelFormat);
    }

    /// <summary>
    /// Unlocks image data
    /// </summary>
    /// <param name="b">To bitmap</param>
    /// <param name="bd">From data stream</param>
    private static void UnlockBits(Bitmap b, BitmapData bd)
    {
        b.UnlockBits(bd);
    }

    /// <summary>
    /// Create an alpha mask from alpha components
    /// </summary>
    /// <param name="name">Bitmap name</param>
    /// <param name="sourceBitmap">ARGB32 source</param>
    /// <returns>RGB565 dest</returns>
    public static Bitmap CreateAlphaMask(string name, Bitmap sourceBitmap)
    {
        return CreateAlphaMask(name, sourceBitmap, 1.0);
    }

    /// <summary>
    /// Create an alpha mask from alpha components
    /// </summary>
    /// <param name="name">Bitmap name</param>
    /// <param name="sourceBitmap">ARGB32 source</param>
    /// <param name="transparancyFactor">0 -> No transparancy, 1 -> Full transparency</param>
    /// <returns>RGB565 dest</returns>
    public unsafe static Bitmap CreateAlphaMask(string name, Bitmap sourceBitmap, double transparancyFactor)
    {
        int width = sourceBitmap.Width;
        int height = sourceBitmap.Height;
        Bitmap destImage = Bitmaps.Create(name, width, height, Bitmaps.PixelFormat);

        BitmapData sourceData = sourceBitmap.LockBits(new Rectangle(0, 0, width, height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        BitmapData destData = LockBits(destImage);
        PixelData* sourcePointer = (PixelData*)sourceData.Scan0.ToPointer();
        UInt16* destPointer = (UInt16*)destData.Scan0.ToPointer();

        int sourceIndex = 0;
        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                // The source alpha is copied into all three colour channels, scaled by the factor,
                // so the mask appears as grey. Alpha 200 at a factor of 0.5 gives 100.
                int maskValue = (byte)(sourcePointer[sourceIndex].Alpha * transparancyFactor);
                destPointer[sourceIndex] = Color565.FromRGB565Values(maskValue >> 3, maskValue >> 2, maskValue >> 3).Value;
                sourceIndex++;
            }
        }
        UnlockBits(destImage, destData);
        UnlockBits(sourceBitmap, sourceData);
        return destImage;
    }

    /// <summary>
    /// Inverts the colors of the bitmap and return the new inverted
    /// bitmap
    /// </summary>
    /// <param name="name">Bitmap name</param>
    /// <param name="sourceBitmap">Bitmap to invert</param>
    /// <returns>Inverted bitmap</returns>
    public unsafe static Bitmap InvertColors(string name, Bitmap sourceBitmap)
    {
        int width = sourceBitmap.Width;
        int height = sourceBitmap.Height;
        Bitmap destImage = Bitmaps.Create(name, width, height, Bitmaps.PixelFormat);

        BitmapData sourceData = LockBits(sourceBitmap);
        BitmapData destData = LockBits(destImage);
        Int16* sourcePointer = (Int16*)sourceData.Scan0.ToPointer();
        Int16* destPointer = (Int16*)destData.Scan0.ToPointer();

        // The index advances one pixel per column with no per-row stride adjustment, so rows are
        // taken to be exactly width pixels.
        int sourceIndex = 0;
        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width * Bitmaps.PixelFormatByteSize / 2; col++)
            {
                // Flipping all 16 bits turns each channel value c into its maximum minus c; 0xF800
                // becomes 0x07FF.
                destPointer[sourceIndex] = (Int16)(~sourcePointer[sourceIndex]);
                sourceIndex++;
            }
        }
        UnlockBits(destImage, destData);
        UnlockBits(sourceBitmap, sourceData);
        return destImage;
    }

    /// <summary>
    /// Inverts the colors of the bitmap in place
    /// </summary>
    /// <param name="bmp">Bitmap in place</param>
    public unsafe static void InvertColors2(Bitmap bmp)
    {
        int width = bmp.Width;
        int height = bmp.Height;
        BitmapData bitmapData = LockBits(bmp);
        Int16* pointer = (Int16*)bitmapData.Scan0.ToPointer();

        int index = 0;
        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width * Bitmaps.PixelFormatByteSize / 2; col++)
            {
                pointer[index] = (Int16)(~pointer[index]);
                index++;
            }
        }
        UnlockBits(bmp, bitmapData);
    }

    /// <summary>
    /// Load bitmap from file
    /// </summary>
    /// <param name="filename">File to load</param>
    /// <param name="alphaFilename">Alpha mask file to load</param>
    /// <returns>Bitmap</returns>
    public static AlphaBitmap LoadBitmapFromFile(string filename, string alphaFilename)
    {
        return new AlphaBitmap(filename, alphaFilename);
    }

    /// <summary>
    /// Decodes a JPEG image from a binary array of bytes
    /// </summary>
    /// <param name="jpegBytes">Jpeg bytes</param>
    /// <param name="sourceSize">Source size</param>
    /// <param name="outPointer">Out ptr</param>
    /// <param name="width">Width</param>
    /// <param name="height">height</param>
    /// <param name="pitch">Pitch</param>
    /// <returns>Returns the errorCode of type JpegDecodeErrorCode</returns>
    public unsafe static int JpegDecode(byte[] jpegBytes, int sourceSize, IntPtr outPointer,
        ref int width, ref int height, ref int pitch)
    {
        // All buffers are pinned for the native call. The width, height and pitch are written back
        // through the ref arguments.
        fixed (byte* pJpegData = &jpegBytes[0])
        {
            byte* pBuffer = (byte*)outPointer;
            fixed(int* pWidth = &width)
            {
                fixed(int* pHeight = &height)
                {
                    fixed(int* pPitch = &pitch)
                    {
                        return JpegDecode(pJpegData, sourceSize, pBuffer, pWidth, pHeight, pPitch);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Darken a bitmap 50%
    /// </summary>
    /// <param name="b">Bitmap</param>
    public static unsafe void DarkenBitmap50(Bitmap b)
    {
        // Darkening happens in place on the locked pixels.
        BitmapData bData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            Bitmaps.PixelFormat);

        Darken565ByFiftyPercent(
            (Int16*)bData.Scan0.ToPointer(), bData.Stride,
            b.Width, b.Height);

        b.UnlockBits(bData);
    }

    /// <summary>
    /// Darken a bitmap 50%
    /// </summary>
    /// <param name="b">Bitmap</param>
    public static unsafe void DarkenBitmap50(BBbitmap b)
    {
        // The pixel memory pointer is cast directly; it is not locked.
        Darken565ByFiftyPercent(
            (Int16*)b.pBits, b.Pitch,
            b.Width, b.Height);
    }

    /// <summary>
    /// Darken 565 image data by 50%
    /// </summary>
    public unsafe static partial void Darken565ByFiftyPercent(
        [In, Out] Int16* destPointer, int destDataStride, int destWidth, int destHeight);

    /// <summary>
    /// Darken a bitmap 75%
    /// </summary>
    /// <param name="b">Bitmap</param>
    public static unsafe void DarkenBitmap75(Bitmap b)
    {
        BitmapData bData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            Bitmaps.PixelFormat);

        Darken565BySeventyFivePercent(
            (Int16*)bData.Scan0.ToPointer(), bData.Stride,
            b.Width, b.Height);

        b.UnlockBits(bData);
    }

    /// <summary>
    /// Darken a bitmap 75%
    /// </summary>
    /// <param name="b">Bitmap</param>
    public static unsafe void DarkenBitmap75(BBbitmap b)
    {
        Darken565BySeventyFivePercent(
            (Int16*)b.pBits, b.Pitch,
            b.Width, b.Height);
    }

    /// <summary>
    /// Darken 565 image data by 75%
    /// </summary>
    public unsafe static partial void Darken565BySeventyFivePercent(
        [In, Out] Int16* destPointer, int destDataStride, int destWidth, int destHeight);

    /// <summary>
    /// Create a RGB565 bitmap from a Bitbank RGB565 bitmap
    /// </summary>
    /// <param name="name">Bitmap name</param>
    /// <param name="source">Source</param>
    /// <returns>Bitmap</returns>
    public static Bitmap BitbankToBitmap(string name, BBbitmap source)
    {
        Bitmap destImage = Bitmaps.Create(name, source.Width, source.Height,
            Bitmaps.PixelFormat);

        BitmapData bitmapData = destImage.LockBits(
            new Rectangle(0, 0, source.Width, source.Height),
            ImageLockMode.ReadWrite, Bitmaps.PixelFormat);

        // --- Memory copy...
        uint imageSize = (uint)(source.Pitch * source.Height);
        // Copies pitch * height bytes in one block, so the source pitch must equal the new
        // bitmap's stride.
        MemoryManager.MemoryCopy(bitmapData.Scan0, source.pBits, imageSize);

        destImage.UnlockBits(bitmapData);
        return destImage;
    }

    /// <summary>
    /// Load a bitmap from a file into a 16-bit color bitmap
    /// </summary>
    /// <param name="filename">File to load</param>
    /// <returns>A Bitbank bitmap</returns>
    /// <example>
    /// <code>
    /// BBbitmap b = ImageUtility.LoadBBbitmapFromFile("image.png");
    /// </code>
    /// </example>
    public static BBbitmap LoadBBbitmapFromFile(string filename)
    {
        Bitmap bitmap = new Bitmap(filename);
        BBbitmap destBBbitmap = BitmapToBitbank("", bitmap);
        // The intermediate bitmap is disposed; only the copied pixel memory is returned.
        bitmap.Dispose();
        return destBBbitmap;
    }

    /// <summary>
    /// Convert a Bitmap to a Bitbank image for fast drawing
    /// </summary>
    /// <param name="name">Name of new bitmap</param>
    /// <param name="sourceBitmap">Source</param>
    /// <returns>Bitbank image</returns>
    public static BBbitmap BitmapToBitbank(string name, Bitmap sourceBitmap)
    {
        Bitmap rgb565bitmap = Bitmaps.Create(name,
            sourceBitmap.Width, sourceBitmap.Height, Bitmaps.PixelFormat);

        // Drawing through Graphics converts any source pixel format into 565.
        Graphics graphics = Graphics.FromImage(rgb565bitmap);
        graphics.DrawImage(sourceBitmap, 0, 0, sourceBitmap.Width, sourceBitmap.Height);
        graphics.Flush();
        graphics.Dispose();
        BitmapData destDataLock = rgb565bitmap.LockBits(
            new Rectangle(0, 0, rgb565bitmap.Width, rgb565bitmap.Height),
            ImageLockMode.ReadOnly, Bitmaps.PixelFormat);

        BBbitmap destBBbitmap = new BBbitmap();
        destBBbitmap.Width = rgb565bitmap.Width;
        destBBbitmap.Height = rgb565bitmap.Height;
        destBBbitmap.Pitch = destDataLock.Stride;
        destBBbitmap.BitsPerPixel = Bitmaps.PixelFormatBitSize;

        // --- Memory...
        int byteCount = destDataLock.Height * destDataLock.Stride;
        destBBbitmap.pBits = MemoryManager.VirtualAllocAndLockWrap(byteCount);

        MemoryManager.MemoryCopy(
            destBBbitmap.pBits, destDataLock.Scan0, (UInt32)byteCount);

        rgb565bitmap.UnlockBits(destDataLock);

        rgb565bitmap.Dispose();

        return destBBbitmap;
    }

    /// <summary>
    /// Stretch blit a region of the source bitmap onto the whole destination bitmap
    /// </summary>
    /// <param name="destB">Destination bitmap</param>
    /// <param name="srcB">Source bitmap</param>
    /// <param name="srcX">Source X</param>
    /// <param name="srcY">Source Y</param>
    /// <param name="srcWidth">Source width</param>
    /// <param name="srcHeight">Source height</param>
    public unsafe static void StretchBlit16Bit(Bitmap destB, Bitmap srcB,
        int srcX, int srcY, int srcWidth, int srcHeight)
    {
        BitmapData srcData = srcB.LockBits(
            new Rectangle(0, 0, srcB.Width, srcB.Height),
            ImageLockMode.ReadOnly,
            Bitmaps.PixelFormat);

        BitmapData destData = destB.LockBits(
            new Rectangle(0, 0, destB.Width, destB.Height),
            ImageLockMode.ReadWrite,
            Bitmaps.PixelFormat);

        IntPtr destP = destData.Scan0;
        // The selected source region is stretched to cover the whole destination.
        StretchBlit16Bit(
            (Int16*)destP.ToPointer(), destData.Stride,
            destB.Width, destB.Height,
            (Int16*)srcData.Scan0.ToPointer(),
            srcData.Stride,
            srcX,
            srcY,
            srcWidth,
            srcHeight);
        destB.UnlockBits(destData);
        srcB.UnlockBits(srcData);
    }

    /// <summary>
    /// Stretch blit a region of the source bitmap into locked destination data
    /// </summary>
    public unsafe static void StretchBlit16Bit(Bitmap destB, BitmapData destData, Bitmap srcB,
        int srcX, int srcY, int srcWidth, int srcHeight, int destX, int destY, int destWidth, int destHeight)
    {
        BitmapData srcData = srcB.LockBits(
            new Rectangle(0, 0, srcB.Width, srcB.Height),
            ImageLockMode.ReadOnly,
            Bitmaps.PixelFormat);

        IntPtr destP = destData.Scan0;
        // Here only destWidth by destHeight of the locked destination is covered, from destX,
        // destY.
        StretchBlit16Bit(
            (Int16*)destP.ToPointer() + destX + destY * (destData.Stride >> 1), destData.Stride,
            destWidth, destHeight,
            (Int16*)srcData.Scan0.ToPointer(),
            srcData.Stride,
            srcX,
            srcY,
            srcWidth,
            srcHeight);
        srcB.UnlockBits(srcData);
    }

    /// <summary>
    /// Slow blit for 16-bit bitmaps with a transparent color value. Only
    /// unmatched pixels are copied to the destB, using a GetPixel/SetPixel
    /// pair for each pixel.
    /// 
    /// The dest coords are translations (offsets) from the origin
    /// of the destB. Negative values and values outside the bounds
    /// are accepted. Only the target pixels are changed.
    /// All other pixels are ignored. 
    /// </summary>
    /// <param name="destB">Destination bitmap</param>
    /// <param name="srcB">Source image</param>
    /// <param name="destX">X dest coord translation</param>
    /// <param name="destY">Y dest coord translation</param>
    /// <param name="transparentColor">Transparent color value</param>
    public static void BlitImage16Bit_SLOW(Bitmap destB, Bitmap srcB,
        int destX, int destY, Color transparentColor)
    {
        int destWidth = destB.Width;
        int destHeight = destB.Height;
        for (int y = 0; y < srcB.Height; y++)
        {
            for (int x = 0; x < srcB.Width; x++)
            {
                Color c = srcB.GetPixel(x, y);
                // Only RGB is compared; the alpha channel does not affect transparency.
                if (c.R != transparentColor.R ||
                    c.G != transparentColor.G || c.B != transparentColor.B)
                {
                    int cx = destX + x;
                    int cy = destY + y;
                    // Pixels landing outside the destination are skipped, so any offset is
                    // accepted.
                    if ((cx >= 0) && (cx < destWidth) &&
                        (cy >= 0) && (cy < destHeight))
                    {
                        destB.SetPixel(destX + x, destY + y, c);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Blit a 16-bit bitmap into another
    /// </summary>
    public unsafe static void Blit16Bit(Bitmap destB, Bitmap srcB, int destX, int destY)
    {
        BitmapData srcData, destData;
        srcData = srcB.LockBits(
            new Rectangle(0, 0, srcB.Width, srcB.Height),
            ImageLockMode.ReadOnly,
            Bitmaps.PixelFormat);

        destData = destB.LockBits(
            new Rectangle(0, 0, destB.Width, destB.Height),
            ImageLockMode.ReadWrite,
            Bitmaps.PixelFormat);

        IntPtr destP = destData.Scan0;
        // Strides are passed in bytes as GetBitmapData gives them.
        Blit16Bit((char*)(destP.ToPointer()), (char*)(srcData.Scan0.ToPointer()),
            destData.Stride, srcData.Stride,
            destB.Width, destB.Height, srcB.Width, srcB.Height,
            destX, destY);
        destB.UnlockBits(destData);
        srcB.UnlockBits(srcData);
    }

    /// <summary>
    /// Blit a 16-bit bitmap into locked destination data
    /// </summary>
    public static void Blit16Bit(Bitmap destB, BitmapData destData, Bitmap srcB,
        int destX, int destY)
    {
        BitmapData srcData = null;
        try
        {
            srcData = srcB.LockBits(
            new Rectangle(0, 0, srcB.Width, srcB.Height),
            ImageLockMode.ReadOnly,
            Bitmaps.PixelFormat);

            Blit16Bit(destB, destData, srcB, srcData, destX, destY);
        }
        finally
        {
            // Unlocking in finally releases the source even when the blit throws.
            srcB.UnlockBits(srcData);
        }
    }

    /// <summary>
    /// Blit locked 16-bit source data into locked destination data
    /// </summary>
    public unsafe static void Blit16Bit(Bitmap destB, BitmapData destData, Bitmap srcB,
        BitmapData srcData, int destX, int destY)
    {
        IntPtr destP = destData.Scan0;
        Blit16Bit((char*)(destP.ToPointer()), (char*)(srcData.Scan0.ToPointer()),
            destData.Stride, srcData.Stride,
            destB.Width, destB.Height, srcB.Width, srcB.Height,
            destX, destY);
    }

    /// <summary>
    /// Blit 16-bit image memory into other image memory
    /// </summary>
    public unsafe static void Blit16Bit(IntPtr dest, int destX, int destY, int destWidth, int destHeight,
        int destStride, IntPtr src, int srcWidth, int srcHeight, int srcStride)
    {
        Blit16Bit((char*)(dest.ToPointer()), (char*)(src.ToPointer()),
            destStride, srcStride,
            destWidth, destHeight, srcWidth, srcHeight,
            destX, destY);
    }

    /// <summary>
    /// Rotate a 16-bit bitmap 90 degrees into a new bitmap
    /// </summary>
    /// <param name="name">Bitmap name</param>
    /// <param name="srcB">Source bitmap</param>
    /// <returns>Rotated bitmap</returns>
    public unsafe static Bitmap RotateNinetyRight(string name, Bitmap srcB)
    {
        Bitmap destB = Bitmaps.Create(name, srcB.Height, srcB.Width, Bitmaps.PixelFormat);
        // The new bitmap has swapped dimensions. The rotation runs only if they came back as
        // requested; otherwise the unrotated blank bitmap is returned.
        if ((destB.Width == srcB.Height) && (destB.Height == srcB.Width))
        {
            BitmapData destData = destB.LockBits(
                new Rectangle(0, 0, destB.Width, destB.Height),
                ImageLockMode.ReadWrite,
                Bitmaps.PixelFormat);

            BitmapData srcData = srcB.LockBits(
                new Rectangle(0, 0, srcB.Width, srcB.Height),
                ImageLockMode.ReadOnly,
                Bitmaps.PixelFormat);

            IntPtr destP = destData.Scan0;
            RotateNinetyRight16Bit((Int16*)destP.ToPointer(), (Int16*)srcData.Scan0.ToPointer(),
                destData.Stride, srcData.Stride,
                destB.Width, destB.Height, srcB.Width, srcB.Height);
            destB.UnlockBits(destData);
            srcB.UnlockBits(srcData);
        }
        return destB;
    }

    /// <summary>
    /// Rotate a 16-bit bitmap -90 degrees into a new bitmap
    /// </summary>
    /// <param name="name">Bitmap name</param>
    /// <param name="srcB">Source bitmap</param>
    /// <returns>Rotated bitmap</returns>
    public unsafe static Bitmap RotateNinetyLeft(string name, Bitmap srcB)
    {
        Bitmap destB = Bitmaps.Create(name, srcB.Height, srcB.Width, Bitmaps.PixelFormat);
        if ((destB.Width == srcB.Height) && (destB.Height == srcB.Width))
        {
            BitmapData destData = destB.LockBits(
                new Rectangle(0, 0, destB.Width, destB.Height),
                ImageLockMode.ReadWrite,
                Bitmaps.PixelFormat);

            BitmapData srcData = srcB.LockBits(
                new Rectangle(0, 0, srcB.Width, srcB.Height),
                ImageLockMode.ReadOnly,
                Bitmaps.PixelFormat);

            IntPtr destP = destData.Scan0;
            RotateNinetyLeft16Bit((Int16*)destP.ToPointer(), (Int16*)srcData.Scan0.ToPointer(),
                destData.Stride, srcData.Stride,
                destB.Width, destB.Height, srcB.Width, srcB.Height);
            destB.UnlockBits(destData);
            srcB.UnlockBits(srcData);
        }
        return destB;
    }

    /// <summary>
    /// Rotate and zoom a region of a Bitbank bitmap into another,
    /// optionally with a transparent color
    /// </summary>
    /// <param name="srcB">Source bitmap</param>
    /// <param name="srcOrigin">Source rotation origin</param>
    /// <param name="srcRect">Source region</param>
    /// <param name="destB">Destination bitmap</param>
    /// <param name="destOrigin">Destination origin</param>
    /// <param name="dRadAngle">Angle in radians</param>
    /// <param name="zoomFactor">Zoom factor</param>
    /// <param name="transColor">Transparent color (optional)</param>
    public unsafe static void RotateFromToWrapper(BBbitmap srcB, Point srcOrigin, Rectangle srcRect,
        BBbitmap destB, Point destOrigin, double dRadAngle, double zoomFactor, int? transColor)
    {
        // The transparent path takes precedence over the zoom choice. Without transparency, zoom
        // above 4 uses the plain sampler and lower zoom the area-mapped one.
        if (transColor.HasValue)
        {
            RotateFromToIntAccHelper16BitZoomTransparency(
                (Int16*)srcB.pBits, srcB.Width, srcB.Height,
                srcOrigin.X, srcOrigin.Y,
                srcRect.X, srcRect.Right, srcRect.Y, srcRect.Bottom,
                srcB.Pitch,
                (Int16*)destB.pBits, destB.Width, destB.Height,
                destOrigin.X, destOrigin.Y,
                destB.Pitch,
                dRadAngle, zoomFactor, transColor.Value);
        }
        else if (zoomFactor > 4.0)
        {
            RotateFromToIntAccHelper16BitZoom(
                (Int16*)srcB.pBits, srcB.Width, srcB.Height,
                srcOrigin.X, srcOrigin.Y,
                srcRect.X, srcRect.Right, srcRect.Y, srcRect.Bottom,
                srcB.Pitch,
                (Int16*)destB.pBits, destB.Width, destB.Height,
                destOrigin.X, destOrigin.Y,
                destB.Pitch,
                dRadAngle, zoomFactor);
        }
        else
        {
            RotateFromToIntAccHelper16BitAreaMappedZoom(
                (Int16*)srcB.pBits, srcB.Width, srcB.Height,
                srcOrigin.X, srcOrigin.Y,
                srcRect.X, srcRect.Right, srcRect.Y, srcRect.Bottom,
                srcB.Pitch,
                (Int16*)destB.pBits, destB.Width, destB.Height,
                destOrigin.X, destOrigin.Y,
                destB.Pitch,
                dRadAngle, zoomFactor);
        }
    }

    /// <summary>
    /// Blit a region of a Bitbank bitmap into another
    /// </summary>
    /// <param name="srcB">Source bitmap</param>
    /// <param name="srcRect">Source region</param>
    /// <param name="destB">Destination bitmap</param>
    /// <param name="destX">Destination X</param>
    /// <param name="destY">Destination Y</param>
    public unsafe static void BlitSubset16Bit(BBbitmap srcB, Rectangle srcRect, BBbitmap destB,
        int destX, int destY)
    {
        BlitSubset16Bit((char*)destB.pBits, (char*)srcB.pBits,
            destB.Pitch, srcB.Pitch,
            destB.Width, destB.Height, srcB.Width, srcB.Height,
            destX, destY,
            srcRect.X, srcRect.Y, srcRect.Width, srcRect.Height);
    }

    /// <summary>
    /// Blit a region of 16-bit image memory into other image memory
    /// </summary>
    public unsafe static void BlitSubset16Bit(IntPtr dest, int destX, int destY, int destWidth, int destHeight,
        int destStride, IntPtr src, int srcWidth, int srcHeight, int srcStride,
        int srcX, int srcY, int widthToCopy, int heightToCopy)
    {
        BlitSubset16Bit((char*)(dest.ToPointer()), (char*)(src.ToPointer()),
            destStride, srcStride,
            destWidth, destHeight, srcWidth, srcHeight,
            destX, destY,
            srcX, srcY, widthToCopy, heightToCopy);
    }

    /// <summary>
    /// Blit 16-bit image, memcpy'ing a list of pixels starting at each point
    /// of the list.
    /// </summary>
    /// <param name="b">Bitmap</param>
    /// <param name="positions">Points</param>
    /// <param name="localImage">Pixel XYs</param>
    /// <param name="color565">Color</param>
    public static void BlitPixels(Bitmap b, List<Point> positions, PixelImage localImage, Color565 color565)
    {
        BitmapData bData = null;
        try
        {
            bData = b.LockBits(
                new Rectangle(0, 0, b.Width, b.Height),
                ImageLockMode.ReadOnly,
                Bitmaps.PixelFormat);

            BlitPixels(bData, positions, localImage, color565);
        }
        catch (Exception e)
        {
            Log.Error("BlitPixels() - failed with exception: {0}", e);
        }
        finally
        {
            if (bData != null) b.UnlockBits(bData);
        }
    }

    /// <summary>
    /// Blit 16-bit image, memcpy'ing a list of pixels starting at each point
    /// of the list.
    /// </summary>
    /// <param name="imageData">Image data</param>
    /// <param name="positions">Points</param>
    /// <param name="localImage">Pixel XYs</param>
    /// <param name="color565">Color</param>
    public unsafe static void BlitPixels(BitmapData imageData, List<Point> positions,
        PixelImage localImage, Color565 color565)
    {
        int minx = localImage.MinPoint.X;
        int miny = localImage.MinPoint.Y;
        int maxx = localImage.MaxPoint.X;
        int maxy = localImage.MaxPoint.Y;

        int destWidth = imageData.Width;
        int destHeight = imageData.Height;

        byte* destBytes = (byte*)imageData.Scan0.ToPointer();
        int bpp = Bitmaps.PixelFormatByteSize;
        SByte[] positionData = localImage.PositionData;
        int positionDataCount = positionData.Length;
        uint colorValue = PixelFrom565(color565.Value);

        foreach (Point p in positions)
        {
            int xo = p.X;
            int yo = p.Y;
            // --- Check...
            if (((xo + maxx) >= destWidth) || ((yo + maxy) >= destHeight) ||
                ((xo + minx) < 0) || ((yo + miny) < 0))
                continue;

            for (int index = 0; index < positionDataCount; )
            {
                // --- Plot the same pixel image at the new locations...
                int x = xo + positionData[index++];
                int y = yo + positionData[index++];
                // Indexed by image width, so rows are taken to be width pixels long.
                SetPixel(destBytes + ((long)y * destWidth + x) * bpp, bpp, colorValue);
            }
        }
    }

    // --------------------------------------------
    //   Alpha blending methods
    // --------------------------------------------

    /// <summary>
    /// Alpha blend with a transparent color
    /// </summary>
    public unsafe static void AlphaBlend(Bitmap destImage, BitmapData destData,
        Bitmap srcImage, BitmapData srcData,
        int destX, int destY, int alphaFactor,
        Color transparentColor)
    {
        // The transparent colour is packed into 565 form so it can be compared with raw source
        // pixels.
        int r = transparentColor.R >> 3;
        int g = transparentColor.G >> 2;
        int b = transparentColor.B >> 3;
        int color = (Bitmaps.PixelFormatByteSize == 4) ? transparentColor.ToArgb() : (r << 11) | (g << 5) | b;
        // Converts a 0..256 factor into the 0..100 percent the native blend takes. 256 gives 100
        // and 128 gives 50.
        int masterAlpha = (int)(alphaFactor / 2.56);
        IntPtr destP = destData.Scan0;
        BlendAlphaAndTransparency565((Int16*)destP.ToPointer(), (Int16*)srcData.Scan0.ToPointer(),
            destData.Stride, srcData.Stride,
            destImage.Width, destImage.Height, srcImage.Width, srcImage.Height,
            destX, destY, masterAlpha, color);
    }

    /// <summary>
    /// Alpha blend with per pixel alpha factors
    /// </summary>
    public unsafe static void AlphaBlend(Bitmap destImage, BitmapData destData,
        Bitmap srcImage, BitmapData srcData,
        int destX, int destY, int alphaFactor,
        byte[,] alphaFactors)
    {
        IntPtr destP = destData.Scan0;
        BlendPerPixelAlpha565((Int16*)destP.ToPointer(), (Int16*)srcData.Scan0.ToPointer(),
            alphaFactors,
            destData.Stride, srcData.Stride,
            destImage.Width, destImage.Height, srcImage.Width, srcImage.Height,
            destX, destY, alphaFactor);
    }

    public unsafe static void Blend3ColorFull(BitmapData destData, IntPtr colorIndicesPtr,
        int width, int height, int masterAlpha, UInt16 color1,
        UInt16 color2)
    {
        byte* colorIndices = (byte*)colorIndicesPtr;
        Blend3ColorPixels565(
            (Int16*)destData.Scan0.ToPointer(), colorIndices,
            width, height, masterAlpha, color1, color2);
    }

    /// <summary>
    /// Copy or blend source pixels, read through getPixel, into the bitmap data,
    /// clipped to the destination bounds.
    /// </summary>
    public static void BlendToBitmap(BitmapData bData,
        int srcStartX, int srcStartY, int srcWidth, int srcHeight,
        int destStartX, int destStartY,
        Func<int, UInt16> getPixel,
        int masterAlpha, byte[,] alphaFactors)
    {
        int srcEndX = srcWidth - 1;
        int srcEndY = srcHeight - 1;
        int srcXStart = srcStartX;
        // A negative destination origin is clipped by starting later in the source and pinning the
        // destination to 0.
        if (destStartX < 0)
        {
            srcStartX += -destStartX;
            // srcXStart counts the source columns skipped per row: the ones cut on the left plus,
            // below, any cut on the right.
            srcXStart = srcStartX;
            destStartX = 0;
        }
        if (destStartY < 0)
        {
            srcStartY += -destStartY;
            destStartY = 0;
        }

        // Destination end positions are inclusive.
        int destEndX = destStartX + (srcEndX - srcStartX);
        int destEndY = destStartY + (srcEndY - srcStartY);
        // Example: width 100, destination start 90, source 0..19 gives an end of 109. Ten columns
        // are cut, so srcEndX becomes 9.
        if (destEndX >= bData.Width)
        {
            int adjust = destEndX - bData.Width + 1;
            srcEndX -= adjust;
            destEndX -= adjust;
            // It is passed on as the source row increment, so after each row the source index
            // skips the cut columns.
            srcXStart += adjust;
        }
        if (destEndY >= bData.Height)
        {
            int adjust = destEndY - bData.Height + 1;
            srcEndY -= adjust;
            destEndY -= adjust;
        }

        int destWidth = 1 + destEndX - destStartX;
        int destHeight = 1 + destEndY - destStartY;

        // Also returns when the clipped region is empty or alpha is zero or negative.
        if (destHeight <= 0 || destWidth <= 0 || masterAlpha <= 0)
            return;

        int destArrayWidth = bData.Width;
        // Stride is in bytes, so halving gives pixels per row. Rows can be padded past Width, and
        // the stride is what moves between rows.
        int strideWidth = bData.Stride >> 1; // 16-bit image has Stride = 2 * Width
        if (strideWidth != destArrayWidth)
        {
            destArrayWidth = strideWidth;
        }
        int destRowIncrement = destArrayWidth - destWidth;
        int destIndexStart = destStartX + destArrayWidth * destStartY;

        // At full master alpha with no per-pixel mask, a straight copy is used instead of
        // blending.
        if ((alphaFactors == null) && (masterAlpha == 256))
        {
            _CopyToBitmap(bData,
                srcStartX, srcEndX, srcStartY, srcEndY, srcWidth, srcXStart, destIndexStart, destRowIncrement,
                getPixel);
        }
        else
        {
            _BlendToBitmap(bData,
                srcStartX, srcEndX, srcStartY, srcEndY, srcWidth, srcXStart, destStartX, destStartY, destRowIncrement, masterAlpha,
                alphaFactors, getPixel);
        }
    }

    /// <summary>
    /// Internal use only
    /// </summary>
    protected unsafe static void _CopyToBitmap(BitmapData bData,
        int srcStartX, int srcEndX, int srcStartY, int srcEndY, int srcWidth,
        int srcRowIncrement, int destIndexStart, int destRowIncrement,
        Func<int, UInt16> getPixel)
    {
        UInt16* pDestPixel = (UInt16*)bData.Scan0.ToPointer();
        // The source is read as one linear array of srcWidth pixels per row.
        int srcIndex = srcStartX + (srcWidth * srcStartY);
        int destIndex = destIndexStart;

        for (int rowValue = srcStartY; rowValue <= srcEndY; rowValue++)
        {
            for (int colValue = srcStartX; colValue <= srcEndX; colValue++)
            {
                UInt16 pixel = getPixel(srcIndex);
                pDestPixel[destIndex] = pixel;

                destIndex++;
                srcIndex++;
            }
            // Skips the source columns outside the clipped range.
            srcIndex += srcRowIncrement;   // because end-of-row values are skipped
            destIndex += destRowIncrement; // dest is one big array
        }
    }

    /// <summary>
    /// Internal use only
    /// </summary>
    protected unsafe static void _BlendToBitmap(BitmapData bData,
        int srcStartX, int srcEndX, int srcStartY, int srcEndY, int srcWidth,
        int srcRowIncrement, int destStartX, int destStartY, int destRowIncrement,
        int masterAlpha, byte[,] alphaFactors, Func<int, UInt16> getPixel)
    {
        UInt16* pDestPixel = (UInt16*)bData.Scan0.ToPointer();

        int destIndex = destStartX + ((bData.Stride >> 1) * destStartY);
        int srcIndex = srcStartX + (srcWidth * srcStartY);

        for (int rowValue = srcStartY; rowValue <= srcEndY; rowValue++)
        {
            for (int colValue = srcStartX; colValue <= srcEndX; colValue++)
            {
                // The per-pixel mask is indexed [row, column] in source coordinates. Without a
                // mask every pixel counts as opaque (255).
                int alphaFactor = (alphaFactors != null) ? alphaFactors[rowValue, colValue] : 255;

                if (alphaFactor == 0)
                {
                    // nothing need to be done for this pixel
                }
                else
                {
                    // get the source pixel
                    UInt16 srcPixel = getPixel.Invoke(srcIndex);
                    if (masterAlpha != 256)
                    {
                        // The master alpha scales the pixel alpha out of 256. Pixel alpha 200 at
                        // master 128 gives 100.
                        alphaFactor = (alphaFactor * masterAlpha) >> 8;
                    }
                    if (alphaFactor == 0)
                    {
                        // nothing to do
                    }
                    else
                    {
                        // Only exactly 255 copies directly; 254 and below blend.
                        if (alphaFactor == 255)
                        {
                            // Straight copy of the source pixel to the destPixel
                            pDestPixel[destIndex] = srcPixel;
                        }
                        else
                        {
                            // need to blend the source pixel into the dest pixel
                            UInt16 destPixel = pDestPixel[destIndex];
                            UInt16 outPixel = BlendPixel(srcPixel, destPixel, alphaFactor);
                            pDestPixel[destIndex] = outPixel;
                        }
                    }
                }

                destIndex++;
                srcIndex++;
            }
            srcIndex += srcRowIncrement;   // because end-of-row values are skipped
            destIndex += destRowIncrement; // dest is one big array
        }
    }

    protected static UInt16 BlendPixel(UInt16 srcPixel, UInt16 destPixel, int alphaFactor)
    {
        // Weights are out of 256. Alpha 255 keeps 1/256 of the destination, which is why callers
        // treat 255 as a plain copy.
        int destFactor = 256 - alphaFactor;
        int srcBlue = srcPixel & 0x1F;
        int srcGreen = (srcPixel >> 5) & 0x3F;
        int srcRed = (srcPixel >> 11) & 0x1F;
        int destBlue = destPixel & 0x1F;
        int destGreen = (destPixel >> 5) & 0x3F;
        int destRed = (destPixel >> 11) & 0x1F;
        // Each channel is blended separately. Source red 31 over destination red 0 at alpha 128
        // gives 31 * 128 >> 8 = 15.
        int newBlue = (srcBlue * alphaFactor + destBlue * destFactor) >> 8;
        int newGreen = (srcGreen * alphaFactor + destGreen * destFactor) >> 8;
        int newRed = (srcRed * alphaFactor + destRed * destFactor) >> 8;

        // Weights sum to 256, so each result stays within its 5- or 6-bit field and the fields do
        // not overlap.
        UInt16 outPixel = (UInt16)(newBlue |(newGreen << 5) | (newRed << 11));
        return outPixel;
    }   

    private unsafe void __FAST_BlendAlphaAndTransparency565(
        UInt16* destPointer, UInt16* srcPointer,
            int destDataStride, int srcDataStride, int destWidth, int destHeight,
            int srcWidth, int srcHeight, int destX, int destY, int alphaPercent,
            int transparentColor)
    {
        int srcPixel, destPixel;
        int alpha, otherAlpha;

        // Blending uses 16 levels: otherAlpha is the source weight and alpha the destination
        // weight, always summing to 16. 25 percent gives 4 and 12.
        if (alphaPercent >= 100)
            otherAlpha = 16;
        else
            otherAlpha = (alphaPercent * 16) / 100;

        alpha = 16 - otherAlpha;

        // The copy region is first limited by the destination's right and bottom edges, then cut
        // further for negative origins below.
        int srcHeightCount = Math.Min(srcHeight, destHeight - destY);
        int srcWidthCount = Math.Min(srcWidth, destWidth - destX);

        if ((srcHeightCount <= 0) || (srcWidthCount <= 0))
            return;

        int srcPosition = 0;

        if (destX < 0)
        {
            srcPosition = -destX;
            srcWidthCount += destX;
        }

        if (destY < 0)
        {
            // Strides are in bytes; halving gives 16-bit pixels per row.
            srcPosition += -destY * srcDataStride / 2;
            srcHeightCount += destY;
        }

        int destPosition = Math.Max(destX, 0) + Math.Max(destY, 0) * destDataStride / 2;
        // After each row, the row increment skips the pixels past the copied width so the next row
        // starts in the same column.
        int srcRowIncrement = srcDataStride / 2 - srcWidthCount;
        int destRowIncrement = destDataStride / 2 - srcWidthCount;

        for (int row = 0; row < srcHeightCount; row++)
        {
            for (int col = 0; col < srcWidthCount; col++)
            {
                srcPixel = srcPointer[srcPosition];
                // Pixels equal to the transparent colour leave the destination untouched.
                if (srcPixel != transparentColor)
                {
                    destPixel = destPointer[destPosition];
                    // The fields are spread apart (blue in bits 0-4, green from bit 10, red from
                    // bit 21). A weight of up to 16 then multiplies all three at once without one
                    // channel carrying into the next.
                    int val1 = otherAlpha * (((srcPixel & 0x1F)) + ((srcPixel & 0x7E0) << 5) + ((srcPixel & 0xF800) << 10));
                    int val2 = alpha * (((destPixel & 0x1F)) + ((destPixel & 0x7E0) << 5) + ((destPixel & 0xF800) << 10));
                    int val = val1 + val2;
                    destPointer[destPosition] = (UInt16)(((val >> 4) & 0x1F) | ((val >> 9) & 0x7e0) | ((val >> 14) & 0xf800));
                }
                srcPosition++;
                destPosition++;
            }
            // jump to next row
            srcPosition += srcRowIncrement;
            destPosition += destRowIncrement;
        }
    }
}
