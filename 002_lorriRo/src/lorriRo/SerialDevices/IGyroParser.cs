namespace lorriRo.SerialDevices
{
    /// <summary>
    /// Reads pitch and roll (whole degrees) from one AHRS's text sentence or binary packet.
    /// </summary>
    public interface IGyroParser
    {
        string Name { get; }
        bool Parse(string line, out int pitch, out int roll);
        bool ParseBytes(byte[] data, out int pitch, out int roll);
    }
}
