/*
 * Holds a point as two 16-bit coordinates: construction clamps each coordinate of a Point into the
 * short range, and conversion back to Point widens them without loss.
 */
using System;
using System.Drawing;

namespace lorriRo {
    public struct SmallPoint {
        public SmallPoint(Point p) {
            X = (short)MathUtil.Clamp(p.X, Int16.MinValue, Int16.MaxValue);
            Y = (short)MathUtil.Clamp(p.Y, Int16.MinValue, Int16.MaxValue);
        }

        public override string ToString() {
            return "(" + X + ", " + Y + ")";
        }

        public static implicit operator Point (SmallPoint sp) {
            return new Point(sp.X, sp.Y);
        }

        public short X, Y;
    }
}
