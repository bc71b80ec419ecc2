/*
 * Acts as the GPS device controller: its rules accept 8N1 ports at 4800, 9600 or 57600 baud whose
 * sampled text contains the GPS header, and each accepted port becomes a GpsConnectionHolder in a
 * candidate list. Every holder's DataArrived feeds back into this class, which runs
 * SelectBestGpsSignal periodically, or at once when the app reports a GPS signal problem. That
 * method moves the application's GPS connection onto the candidate with the lowest horizontal
 * accuracy value and returns the previously used port to the list. The static locker guards the
 * list for adds and selection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using lorriRo.Application;
using lorriRo.Core.IO;

namespace lorriRo.SerialDevices
{
    public class NmeaReceiver : ISerialDeviceController
    {
        SerialDeviceControllerMediator _mediator;

        List<GpsConnectionHolder> possibleGpsConnections = new List<GpsConnectionHolder>();

        DateTime dtLastQualityQuery = DateTime.MinValue;

        /// <summary>
        /// Deadline for the next periodic reselection, starting 60 seconds after construction;
        /// DataArrived pushes it forward 60 seconds each time it passes.
        /// </summary>
        Time lastNonZeroAccuracy = Time.ApplicationTime + Time.FromSeconds(60);

        public NmeaReceiver()
        {
        }

        public IEnumerable<ISerialPortRule> GetRules()
        {
            yield return new GenericSerialPortRule
            {
                RequiredBaud = 4800,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                RequiredDataBits = 8,
                CanHandle = isGpsConnection
            };
            yield return new GenericSerialPortRule
            {
                RequiredBaud = 9600,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                RequiredDataBits = 8,
                CanHandle = isGpsConnection
            };
            yield return new GenericSerialPortRule
            {
                RequiredBaud = 57600,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                RequiredDataBits = 8,
                CanHandle = isGpsConnection
            };
        }

        bool isGpsConnection(SerialPortSample sample)
        {
            // All four checks must hold; HandlePort relies on them when it casts the port down to
            // the underlying SerialPort.
            return sample is SerialPortSample
                 && sample.Port is SmartSerialPort
                 && (sample.Port as SmartSerialPort).InternalPort is SmartSerialPort.BclSerialPortWrapper
                 && sample.Text.Contains(StringTable.Get("GPS_HEADER"));
        }

        public void HandlePort(ISmartSerialPort serialPort)
        {
            // The holder subscribes to the raw SerialPort's DataReceived, so sentences can be
            // parsed as soon as this constructor returns, before the holder is in the list.
            GpsConnectionHolder conn = new GpsConnectionHolder(((SmartSerialPort.BclSerialPortWrapper)((SmartSerialPort)serialPort).InternalPort).InternalPort);
            conn.DataArrived += new DataArrived(DataArrived);
            Lock.Execute(locker, "Add GPS Candidate", new Action(
            delegate ()
            {
                possibleGpsConnections.Add(conn);
            }));
        }

        public void DataArrived(GpsConnectionHolder sender, EventArgs e)
        {
            bool SelectGpsSignal = false;
            // A reported signal problem triggers selection on every incoming sentence; otherwise
            // selection runs at most once per 60 seconds of application time.
            if (AppState.Gps.SignalProblem)
            {
                SelectGpsSignal = true;
            }
            else if (Time.ApplicationTime > lastNonZeroAccuracy)
            {
                SelectGpsSignal = true;
                lastNonZeroAccuracy = Time.ApplicationTime + Time.FromSeconds(60);
            }
            if (SelectGpsSignal)
            {
                SelectBestGpsSignal();
            }
        }

        /// <summary>
        /// Static, so one lock is shared by all instances; HandlePort and SelectBestGpsSignal both
        /// take it.
        /// </summary>
        public static object locker = new object();
        public void SelectBestGpsSignal()
        {
            Lock.Execute(locker, "Select Best GPS", new Action(
            delegate ()
            {
                GpsConnectionHolder bestConn = null;
                // Lowest non-null accuracy wins and a null best is always replaced; e.g.
                // candidates null, 2.5, 1.2 give the first, then 2.5, then 1.2.
                foreach (GpsConnectionHolder it in possibleGpsConnections)
                {
                    if (bestConn == null)
                    {
                        bestConn = it;
                    }
                    else if (bestConn.HorizontalAccuracy == null || (it.HorizontalAccuracy != null && it.HorizontalAccuracy.Value < bestConn.HorizontalAccuracy.Value))
                    {
                        bestConn = it;
                    }
                }
                // Switching only happens when the winner has a value and beats the application's
                // current accuracy, or the application has none.
                if (bestConn != null && bestConn.HorizontalAccuracy != null && (AppState.Gps.HorizontalAccuracy == null || AppState.Gps.HorizontalAccuracy.Value > bestConn.HorizontalAccuracy.Value))
                {
                    bool connected = AppState.Gps.serialPort != null && AppState.Gps.serialPort.IsOpen;

                    // Old port and baud are saved before Disconnect so the previously used port
                    // can rejoin the candidates below.
                    string portName = AppState.Gps.PortName;
                    int baudRate = AppState.Gps.BaudRate;

                    AppState.Gps.Disconnect();

                    AppState.Gps.PortName = bestConn.SerialPort.PortName;
                    AppState.Gps.BaudRate = bestConn.SerialPort.BaudRate;

                    possibleGpsConnections.Remove(bestConn);
                    bestConn.DataArrived -= DataArrived;
                    // The candidate's own port is closed before Connect so the application's GPS
                    // connection can open the same port name.
                    bestConn.SerialPort.Close();

                    AppState.Gps.Connect();

                    AppState.DisplayState.GpsPort = AppState.Gps.PortName;
                    AppState.DisplayState.GpsBaud = AppState.Gps.BaudRate;
                    AppState.DisplayState.Save();

                    // Only a port that was open before the switch is reopened and watched again,
                    // so it can win back later if its accuracy becomes better than the applied
                    // one.
                    if (connected)
                    {
                        SerialPort serialPort = new SerialPort(portName, baudRate);
                        serialPort.Open();
                        GpsConnectionHolder possibleHolder = new GpsConnectionHolder(serialPort);
                        possibleHolder.DataArrived += new DataArrived(DataArrived);
                        possibleGpsConnections.Add(possibleHolder);
                    }

                }
            }));
        }

        public void ReleasePort(string reason, string portName)
        {
        }

        public DeviceType DeviceType => DeviceType.GPS;

        public SerialDeviceControllerMediator Mediator
        {
            get
            {
                return _mediator;
            }
            set
            {
                _mediator = value;
            }
        }

        /// <summary>
        /// Lists the applied port and baud, then, if any candidates remain, each candidate's port
        /// and baud separated by the newline string.
        /// </summary>
        public string GetStatusText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(StringTable.Get("DEVICE_STATUS_APPLIED_CONNECTION") + AppState.Gps.PortName + StringTable.Get("DEVICE_STATUS_BAUD") + AppState.Gps.BaudRate);
            if(possibleGpsConnections.Count > 0)
            {
                sb.AppendLine(StringTable.Get("DEVICE_STATUS_SECTION"));
                sb.Append(StringTable.Get("DEVICE_STATUS_ACTIVE_CONNECTIONS"));
                foreach(GpsConnectionHolder holder in possibleGpsConnections)
                {
                    sb.Append(holder.SerialPort.PortName);
                    sb.Append(StringTable.Get("DEVICE_STATUS_BAUD"));
                    sb.Append(holder.SerialPort.BaudRate);
                    sb.Append(StringTable.Get("DEVICE_STATUS_NEWLINE"));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public override String ToString()
        {
            return StringTable.Get("APPLICATION_SET_DEVICE_CONTROLLER_GPS");
        }

        public bool IsDefaultController => false;

        public void OnSystemReadyForData()
        {
        }
    }
}
