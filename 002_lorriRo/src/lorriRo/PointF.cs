/*
 * Holds a float X and Y pair, set together by its constructor.
 */
using System.Drawing;

namespace lorriRo
{
	public struct PointF
	{
		public float X, Y;
        public PointF(float x, float y) { X = x; Y = y; }
    }
}
