using System.IO.Ports;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// The line settings a port is opened with, and the check that decides from the bytes read
    /// at those settings whether the device is one a controller handles.
    /// </summary>
    public interface ISerialPortRule
    {
        int RequiredBaud { get; }
        int RequiredDataBits { get; }
        Parity RequiredParity { get; }
        StopBits RequiredStopBits { get; }
        bool CanHandle(SerialPortSample sample);
    }
}
