namespace lorriRo.Adsb
{
    /// <summary>
    /// The message id, the first byte of every message AdsbMessageParser takes out of a
    /// receiver's stream (GDL90 framing). Heartbeat through TrafficReport are the ids of the GDL90
    /// Data Interface Specification (560-1058-00 Rev A); StatusMessage is ForeFlight's published
    /// 0x65 extension (12-byte AHRS with sub-id 1, 39-byte device id with sub-id 0), iLEVILData the
    /// 0x4C AHRS report Levil and Stratux publish, StratuxStatus Stratux's 'S' (0x53) status. The
    /// vendors' other messages have no published id: each says so beside its value, which only
    /// this program and its stand-ins use.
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
        ExtendedSquitterMessage = 0xD0, // no published id (raw 1090ES squitter relay)
        SkyGuardTWX = 0xD1, // no published id (SkyGuard TWX transceiver status)
        SkyGuardTWXACK = 0xD2, // no published id (SkyGuard TWX update ACK)
        ClarityAHRS = 0xD3, // no published id (Clarity AHRS)
        ClarityStatus = 0xD4, // no published id (Clarity status)
        DualXGPS190AHRS = 0xD5, // no published id (Dual XGPS190 AHRS)
        XGPS190 = 0xD6, // no published id (Dual XGPS190)
        LEVILdataViaSkyradar = 0xD7, // no published id (Levil data relayed by SkyRadar)
        NavWorxStatus = 0xD8, // no published id (NavWorx status)
        PathfinderStatus = 0xD9, // no published id (Pathfinder status)
        Stratus3Status = 0xDA // no published id (Stratus 3 status)
    }
}
