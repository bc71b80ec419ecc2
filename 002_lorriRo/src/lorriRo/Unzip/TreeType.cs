/*
 * Names three tree kinds, Literal, Distance and BitLen, with fixed values 0, 1 and 2.
 */
namespace lorriRo.Unzip {
    public enum TreeType
    {
        Literal = 0,
        Distance = 1,
        BitLen = 2,
    }
}
