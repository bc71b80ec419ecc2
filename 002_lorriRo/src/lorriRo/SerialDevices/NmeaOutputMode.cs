namespace lorriRo.SerialDevices
{
    /// <summary>
    /// What an NMEA output port sends: nothing (Off, Disabled), the normal or the extended set of
    /// sentences, or the port's own list of sentences (Custom).
    /// </summary>
    public enum NmeaOutputMode
    {
        Off,
        Normal,
        Extended,
        Custom,
        Disabled
    }
}
