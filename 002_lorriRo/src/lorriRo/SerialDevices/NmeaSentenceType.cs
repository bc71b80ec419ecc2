namespace lorriRo.SerialDevices
{
    /// <summary>
    /// An NMEA 0183 sentence the output can send. NmeaOutputDialog parses its toggles' names
    /// ("Nmea_" and the sentence id, as its hidden Nmea_TA / Nmea_TX toggles show) into these.
    /// </summary>
    public enum NmeaSentenceType
    {
        Nmea_GGA,
        Nmea_GLL,
        Nmea_GSA,
        Nmea_GSV,
        Nmea_RMC,
        Nmea_VTG,
        Nmea_RMB,
        Nmea_APB,
        Nmea_XTE,
        Nmea_BOD,
        Nmea_BWC,
        Nmea_WPL,
        Nmea_RTE,
        Nmea_PGRMZ
    }
}
