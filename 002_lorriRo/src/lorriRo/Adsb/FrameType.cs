namespace lorriRo.Adsb
{
    /// <summary>
    /// Type of a UAT uplink information frame (low nibble of its second header byte). Only FIS-B
    /// APDUs (0) are decoded.
    /// </summary>
    public enum FrameType
    {
        FisbApdu = 0,
        Reserved = 14,
        Developmental = 15
    }
}
