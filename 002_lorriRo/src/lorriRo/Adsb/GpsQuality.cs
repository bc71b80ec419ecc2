namespace lorriRo.Adsb
{
    /// <summary>
    /// Position quality a receiver reports in byte 3 of its status message.
    /// </summary>
    public enum GpsQuality : byte
    {
        NoFix = 0,
        Fix = 1,
        WaasFix = 2
    }
}
