namespace lorriRo.Application
{
    /// <summary>
    /// The hardware the program runs on (Windows and the lorriRo units, as the launcher's
    /// DeviceTypeENUM), and the kinds of serial device a controller serves (GPS, Adsb, Gyro,
    /// NmeaOutput).
    /// </summary>
    public enum DeviceType
    {
        // Not yet known: the default, which Constants.initializeInternal treats as no network and no battery.
        Unknown,
        Windows,
        lorriRo700,
        lorriRo720,
        lorriRo520,
        lorriRo740,
        GPS,
        Adsb,
        Gyro,
        NmeaOutput
    }
}
