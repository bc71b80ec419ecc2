using System.Collections.Generic;
using lorriRo.Application;
using lorriRo.Core.IO;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// A controller for one kind of serial device (ADS-B receiver, NMEA GPS, gyro, NMEA output).
    /// SerialDeviceControllerMediator offers it ports whose sampled bytes one of its rules accepts.
    /// </summary>
    public interface ISerialDeviceController
    {
        DeviceType DeviceType { get; }
        /// <summary>
        /// Offered ports only after every other controller has had its chance.
        /// </summary>
        bool IsDefaultController { get; }
        IEnumerable<ISerialPortRule> GetRules();
        /// <summary>
        /// Takes over a port whose sample one of the rules accepted.
        /// </summary>
        void HandlePort(ISmartSerialPort serialPort);
        void OnSystemReadyForData();
        string GetStatusText();
    }
}
