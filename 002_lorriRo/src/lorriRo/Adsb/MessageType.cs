namespace lorriRo.Adsb
{
    /// <summary>
    /// The message id, the first byte of every message AdsbMessageParser takes out of a
    /// receiver's stream (GDL90 framing). Heartbeat through TrafficReport are GDL90's own ids;
    /// StatusMessage is the 0x65 extension (12-byte AHRS with sub-id 1, 39-byte device id with
    /// sub-id 0), iLEVILData Levil's 0x4C and StratuxStatus Stratux's 'S' status. The code names no
    /// numbers for the vendors' other messages, so they get ids from 0xD0 up, which the device
    /// stand-ins in stubs/ send.
    /// </summary>
    public enum MessageType : byte
    {
        Heartbeat = 0,
        UplinkData = 7,
        HeightAboveTerrain = 9,
        OwnshipReport = 10,
        OwnshipGeometricAltitude = 11,
        TrafficReport = 20,
        iLEVILData = 0x4C,
        StratuxStatus = 0x53,
        StatusMessage = 0x65,
        ExtendedSquitterMessage = 0xD0,
        SkyGuardTWX = 0xD1,
        SkyGuardTWXACK = 0xD2,
        ClarityAHRS = 0xD3,
        ClarityStatus = 0xD4,
        DualXGPS190AHRS = 0xD5,
        XGPS190 = 0xD6,
        LEVILdataViaSkyradar = 0xD7,
        NavWorxStatus = 0xD8,
        PathfinderStatus = 0xD9,
        Stratus3Status = 0xDA
    }
}
