namespace lorriRo.Adsb
{
    /// <summary>
    /// GDL90 emitter category (byte 18 of a traffic report).
    /// </summary>
    public enum EmitterCategory
    {
        NoAircraftTypeInformation = 0,
        Light = 1,
        Small = 2,
        Large = 3,
        HighVortexLarge = 4,
        Heavy = 5,
        HighlyManeuverable = 6,
        Rotorcraft = 7,
        Glider = 9,
        LighterThanAir = 10,
        Parachutist = 11,
        Ultralight = 12,
        UnmannedAerialVehicle = 14,
        SpaceVehicle = 15,
        SurfaceEmergencyVehicle = 17,
        SurfaceServiceVehicle = 18,
        PointObstacle = 19,
        ClusterObstacle = 20,
        LineObstacle = 21
    }
}
