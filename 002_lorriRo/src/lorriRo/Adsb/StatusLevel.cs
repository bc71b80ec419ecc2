namespace lorriRo.Adsb
{
    /// <summary>
    /// Level of an indicator on the ADS-B status screen.
    /// </summary>
    public enum StatusLevel
    {
        None,
        OK,
        Warning,
        Difficulty
    }
}
