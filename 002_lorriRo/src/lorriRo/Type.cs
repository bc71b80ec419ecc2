/*
 * Byte-backed chart categories with fixed numeric values, where 8 marks an unrecognised kind.
 */
namespace lorriRo
{
    public partial class Charts
    {
        public enum Type : byte
        {
            Diagram = 0,
            STAR = 1,
            Approach = 2,
            Departure = 3,
            Minimums = 4,
            Hotspot = 5,
            Legend = 6,
            Sketch = 7,
            Unknown = 8,
        }
    }
}
