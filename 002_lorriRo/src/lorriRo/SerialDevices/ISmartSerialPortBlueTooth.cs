using lorriRo.Core.IO;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// A serial port reached over Bluetooth. Callers tell it apart from a wired port with "is";
    /// it is read through the ISmartSerialPort members (ListenOnce, ReadExistingBytes).
    /// </summary>
    public interface ISmartSerialPortBlueTooth : ISmartSerialPort
    {
    }
}
