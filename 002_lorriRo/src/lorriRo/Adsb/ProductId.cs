namespace lorriRo.Adsb
{
    /// <summary>
    /// FIS-B product id of an uplink information frame (the 11-bit field of the APDU header, as
    /// InfoFrame.GetProductId reads it). _ERROR marks a frame too short to hold a header.
    /// </summary>
    public enum ProductId
    {
        _ERROR = -1,
        NOTAM = 8,
        AIRMET = 11,
        SIGMET = 12,
        SUA = 13,
        Nexrad = 63,
        NexradConus = 64,
        Dlac = 413
    }
}
