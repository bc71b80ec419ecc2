namespace lorriRo.Adsb
{
    /// <summary>
    /// Traffic address type: the low nibble of byte 1 of a GDL90 traffic report (0-5 as GDL90
    /// defines them). ExtendedSquitterMessage marks traffic decoded from raw 1090 squitters, so it
    /// is keyed apart from the same aircraft heard by UAT.
    /// </summary>
    public enum AddressType
    {
        AdsbWithIcaoAddress = 0,
        AdsbWithSelfAssignedAddress = 1,
        TisbWithIcaoAddress = 2,
        TisbWithTrackFileId = 3,
        SurfaceVehicle = 4,
        GroundStationBeacon = 5,
        Reserved14 = 14,
        ExtendedSquitterMessage = 15
    }
}
