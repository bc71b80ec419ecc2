namespace lorriRo.Adsb
{
    /// <summary>
    /// GDL90 emergency/priority code (high nibble of byte 27 of a traffic report).
    /// </summary>
    public enum EmergencyPriorityCode
    {
        NoEmergency = 0,
        GeneralEmergency = 1,
        MedicalEmergency = 2,
        MinimumFuel = 3,
        NoCommunication = 4,
        UnlawfulInterference = 5,
        DownedAircraft = 6
    }
}
