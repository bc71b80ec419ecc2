/*
 * A private value type that holds three integers, all set together by its constructor; the code
 * gives the three fields no further meaning.
 */
namespace lorriRo
{
    public partial class Waypoint
    {
        private struct IntTriple
        {
            public int FirstValue;
            public int SecondValue;
            public int ThirdValue;

            public IntTriple(int firstValue, int secondValue, int thirdValue)
            {
                FirstValue = firstValue;
                SecondValue = secondValue;
                ThirdValue = thirdValue;
            }
        }
    }
}
