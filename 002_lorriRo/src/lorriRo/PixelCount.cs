/*
 * Wraps an integer pixel distance and supplies a ladder of preset sizes from Zero up to MaxValue.
 * Each preset between them has a compact and a normal value, chosen by Constants.IsCompactLayout,
 * and the compact value is the smaller at every step.
 */
namespace lorriRo
{
    public struct PixelCount
    {
        public static PixelCount Zero;
        public static PixelCount Near;
        public static PixelCount Standard;
        public static PixelCount AboveStandard;
        public static PixelCount Far;
        public static PixelCount Farther;
        public static PixelCount Farthest;
        public static PixelCount MaxValue;

        /// <summary>
        /// The layout flag is read here only once, when the type is first used.
        /// </summary>
        static PixelCount()
        {
            Zero = new PixelCount(0);
            Near = new PixelCount(Constants.IsCompactLayout ? 16 : 20);
            Standard = new PixelCount(Constants.IsCompactLayout ? 28 : 36);
            AboveStandard = new PixelCount(Constants.IsCompactLayout ? 42 : 52);
            Far = new PixelCount(Constants.IsCompactLayout ? 60 : 75);
            Farther = new PixelCount(Constants.IsCompactLayout ? 90 : 112);
            Farthest = new PixelCount(Constants.IsCompactLayout ? 120 : 150);
            MaxValue = new PixelCount(int.MaxValue);
        }

        public int Value;

        public PixelCount(int val)
        {
            Value = val;
        }

        /// <summary>
        /// Math.Round rounds halves to the even integer by default, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public PixelCount(double val)
        {
            Value = (int)System.Math.Round(val);
        }

        public override string ToString()
        {
            return "PixelCount(" + Value + ")";
        }
    }
}
