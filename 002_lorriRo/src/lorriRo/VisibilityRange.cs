namespace lorriRo
{
    /// <summary>
    /// How far (distance or altitude band) traffic is shown or alerted. Unlimited is 0, so
    /// TrafficReport.AltRanges[(int)Unlimited] is its 99999 ft entry, and a report whose band is
    /// below the chosen threshold lies outside it (TrafficLayer).
    /// </summary>
    public enum VisibilityRange
    {
        Unlimited,
        Far,
        Moderate,
        Near,
        Nearest
    }
}
