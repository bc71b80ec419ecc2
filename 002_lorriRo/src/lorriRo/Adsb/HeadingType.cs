namespace lorriRo.Adsb
{
    /// <summary>
    /// What the track/heading field of a GDL90 traffic or ownship report holds (its two low
    /// "misc" bits).
    /// </summary>
    public enum HeadingType
    {
        NotValid = 0,
        TrueTrackAngle = 1,
        MagneticHeading = 2,
        TrueHeading = 3
    }
}
