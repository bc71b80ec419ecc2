/*
 * Three run states, numbered 0 to 2 in declared order.
 */
namespace lorriRo.Adsb
{
    public enum ThreadLoopState
    {
        Started,
        Stopping,
        Stopped
    }
}
