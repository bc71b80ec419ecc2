namespace lorriRo.Updating {
    /// <summary>
    /// The underscore members are placeholders for no group and an unrecognised group, not real
    /// downloads.
    /// </summary>
    public enum GroupCode
    {
        _None,
        _Unknown,
        Software,
        AviationDB,
        GeographicDB,
        VfrSec,
        VfrTac,
        VfrWac,
        AirportDiagram,
        AirportImages,
        EnrLow,
        EnrHigh,
        Plates,
        Weather,
        WeatherV8,
        WxData,
        // ComponentGroup's names for the unrecognised group and the 60th enroute-high group.
        EnrHigh60,
        Unknown = _Unknown,
    }
}
