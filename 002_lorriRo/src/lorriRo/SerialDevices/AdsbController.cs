/*
 * Finds an ADS-B receiver on network ports or takes one over a serial line, then hands the chosen
 * port to the shared mediator, which passes it back through HandlePort. OnSystemReadyForData picks
 * the route from the saved settings. Auto-detect fills a list of port detectors, and a background
 * thread polls them until one reports traffic. A fixed brand is bound directly by BindToDevice
 * instead. For serial lines, GetRules gives the mediator baud-rate rules whose check feeds the
 * sample through the message parser. ReleasePort undoes all of this: it closes every port held and
 * removes the controller from the mediator.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using Brand = lorriRo.Application.Settings.Wifi.Brand;
using lorriRo.Data;
using lorriRo.Adsb;
using lorriRo.Adsb.Dynon;
using lorriRo.Application;
using lorriRo.Core.IO;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// Class for handling a connection/configuration from an ADS-B device.
    /// Handles connection of device as well as mediation of a connection.
    /// This is a controller to be used by an instance of SerialDeviceControllerMediatior.
    /// </summary>
    public class AdsbController : ISerialDeviceController
    {
        #region Properties
        /// <summary>
        /// Set by each constructor call, so it points at the most recently built controller. That
        /// can differ from what GetActiveDevice finds in the mediator's list.
        /// </summary>
        public static AdsbController Instance { get; private set; }


        public ISmartSerialPort UDPSerialPort { get; private set; }

        /// <summary>
        /// The bluetooth port used for a bluetooth connected external device
        /// </summary>
        public ISmartSerialPortBlueTooth BluetoothPort { get; private set; }
        public DeviceType DeviceType { get { return DeviceType.Adsb; } }
        public SerialDeviceControllerMediator Mediator { get; set; }
        #endregion

        private readonly AdsbMessageParser _adsbMessageParser;
        /// <summary>
        /// The device holds the active port. A null SerialPort here is what lets HandlePort accept
        /// a new one.
        /// </summary>
        public AdsbDevice _adsbDevice;
        private System.Threading.Thread _scanningThread;

        /// <summary>
        /// Scans the mediator's attached controllers and returns the first AdsbController found, or
        /// null when none is attached, for example after ReleasePort has removed it.
        /// </summary>
        public static AdsbController GetActiveDevice()
        {
            var dm = SerialDeviceControllerMediator.Instance;
            AdsbController controller = null;

            foreach (var d in dm.AttachedControllers)
            {
                if (d is AdsbController)
                {
                    controller = (AdsbController)d;
                    break;
                }
            }
            return controller;
        }

        public enum ConnectionStatusENUM
        {
            NotConnected = 0,
            Serial = 1,
            UDP = 2,
            BlueTooth = 3

        }
        /// <summary>
        /// Checks run in order, so a port that reports IsUDP counts as UDP even if it is also a
        /// Bluetooth type. An open port matching none of the three checks, or a closed or missing
        /// port, reports NotConnected.
        /// </summary>
        public ConnectionStatusENUM ConnectionStatus
        {
            get
            {
                if (_adsbDevice != null)
                {
                    if (_adsbDevice.SerialPort != null)
                    {
                        if (_adsbDevice.SerialPort.IsOpen)
                        {
                            if (_adsbDevice.SerialPort.IsUDP)
                                return ConnectionStatusENUM.UDP;

                            if (_adsbDevice.SerialPort is ISmartSerialPortBlueTooth)
                                return ConnectionStatusENUM.BlueTooth;

                            if (_adsbDevice.SerialPort is SmartSerialPort)
                                return ConnectionStatusENUM.Serial;
                        }
                    }
                }
                return ConnectionStatusENUM.NotConnected;
            }
        }


        /// <summary>
        /// Candidate listeners tested by the detection thread. The list is also cleared from other
        /// methods, so its contents change between passes.
        /// </summary>
        private List<AdsbPortDetector> _portDetectors = new List<AdsbPortDetector>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parser"></param>
        /// <param name="adsbDevice"></param>
        public AdsbController(AdsbMessageParser parser, AdsbDevice adsbDevice)
        {   

            Instance = this;

            Utilities.CheckArgumentNotNull("parser", parser);
            Utilities.CheckArgumentNotNull("adsbDevice", adsbDevice);

            _adsbMessageParser = parser;
            _adsbDevice = adsbDevice;
        }

        #region ISerialDeviceController
        /// <summary>
        /// Acts only on network-capable systems. When playback is auto-started, BindToDevice wins
        /// over every other choice, even for NavWorx or None. With no playback, NavWorx uses port
        /// scanning, any other brand except None is bound directly, and None does nothing.
        /// </summary>
        public void OnSystemReadyForData()
        {
            Log.Info("AdsbController.OnSystemReady. {0}, {1}, {2}, {3}", this, Constants.IsNetworkCapable, AppState.AppSettings.SelectedWifiDevice, this.UDPSerialPort);

            //if any device is connectable
            if (Constants.IsNetworkCapable)
            {
                if (AppState.AppSettings.SelectedWifiDevice == Brand.AutoDetect)
                {
                    Log.Info("AdsbController.OnSystemReady: Auto detecting device");
                    WaitForAnyDevice();
                }
                else
                {
                    if (AdsbDevice.IsPlaybackAutoStarted)
                        BindToDevice(AppState.AppSettings.SelectedWifiDevice);

                    else if (AppState.AppSettings.SelectedWifiDevice == Brand.NavWorx)
                        BindToNavworxDevice();

                    else if (AppState.AppSettings.SelectedWifiDevice != Brand.None)
                        BindToDevice(AppState.AppSettings.SelectedWifiDevice);
                }
            }
        }


        /// <summary>
        /// Able to connect to any of the supported devices
        /// </summary>
        public void WaitForAnyDevice()
        {
            // Marks the type as auto-detect until a detector succeeds; HandleUDPConnection changes
            // it only for a Bluetooth match.
            _adsbDevice.ConnectedAdsbType = Brand.AutoDetect;

            // Releases any ports held from an earlier scan before new detectors open theirs.
            if (_portDetectors.Count > 0)
                ClearPortDetectors();

            // Detectors are tested in list order on each pass, so this Dynon detector, which also
            // needs a valid Dynon packet, wins over the others when several would match.
            _portDetectors.Add(new AdsbPortDetector(8384, false, _hasValidDynonPacket, new lorriRo.Adsb.Dynon.DynonController.DynonSerialPort()));

            _portDetectors.Add(new AdsbPortDetector(4000, false));

            _portDetectors.Add(new AdsbPortDetector(43211, false));

            _portDetectors.Add(new AdsbPortDetector(41502, false));
            
            StartPortTestingThread();
        }

        private bool _hasValidDynonPacket()
        {
            return DynonController.ListenOnce();
        }


        /// <summary>
        /// Binds to a NavWorx device
        /// </summary>
        public void BindToNavworxDevice()
        {
            // Same scan as WaitForAnyDevice, but only the two ports given below are tried, and the
            // type is set to NavWorx up front.
            _adsbDevice.ConnectedAdsbType = Brand.NavWorx;

            if (_portDetectors.Count > 0)
                ClearPortDetectors();

            _portDetectors.Add(new AdsbPortDetector(4000, false));

            _portDetectors.Add(new AdsbPortDetector(43211, false));

            StartPortTestingThread();
        }

        /// <summary>
        /// Starts the port detection thread
        /// </summary>
        private void StartPortTestingThread()
        {
            // Each call starts a new thread and overwrites the field, so the field only tracks the
            // latest one.
            _scanningThread = ThreadHandler.CreateThread("ADSB detection thread", _deviceDetector);
            _scanningThread.Start();
        }

        /// <summary>
        /// Takes care of figuring out what adsb device (or iPad) is utlizing the port
        /// </summary>
        private void _deviceDetector()
        {
            // Waits 1200 ms, then polls every 100 ms. The loop ends when a detector matches, when
            // detection is disabled through the map event router, or when a port is already
            // connected, in which case all detectors are released first.
            bool deviceFound = false;

            System.Threading.Thread.Sleep(1200);

            while (!deviceFound && !AppState.MapEventRouter.DisableDeviceDetection)
            {
                try
                {
                    //used for detecting which ADSB device or iPad is being used.
                    foreach (var detector in _portDetectors)
                    {
                        if (detector.Test())
                        {
                            deviceFound = true;

                            // HandleUDPConnection clears _portDetectors, so the break right after
                            // it is needed: moving to the next item of a modified List would
                            // throw.
                            HandleUDPConnection(detector);
                            break;
                        }
                    }
                    // Covers a device connected by another route, such as a serial rule, during
                    // the scan; the scan stops and frees its listeners.
                    if (ConnectionStatus != ConnectionStatusENUM.NotConnected)
                    {
                        Log.Info("ADSBController._deviceDetector: No device found");
                        foreach (var detector in _portDetectors)
                            detector.ReleasePort();

                        _portDetectors.Clear();

                        return;
                    }
                }
                catch (Exception e)
                {
                    // Errors are only logged; the loop sleeps and tries the next pass.
                    Log.Error("Error within _deviceDetector: {0}", e);
                }

                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// This will take in the possibility of xgps
        /// </summary>
        /// <param name="a"></param>
        private void HandleUDPConnection(AdsbPortDetector a)
        {
            // Releases every detector except the matching one, so its port stays open. It then
            // passes that port to the mediator and finally empties the list without releasing the
            // kept port.
            _adsbDevice.ResetStats();

            //ensure this port is NOT released
            foreach (var detector in _portDetectors)
            {
                if (a != detector)
                    detector.ReleasePort();
            }

            //if the port is not a bluetooth port ...
            if (!a.IsBluetooth)
            {
                //otherwise it is either a TCP or UDP so various drivers will be utilized. (i.e. XGPS or Navworx or other brands)
                AdsbDevice.ActivePortNumber = a.PortNumber;

                Log.Info("ADSBController.HandleUDPConnection: Port Handled {0}", a.UdpSerialPort);
                SerialDeviceControllerMediator.Instance.OnPortHandled(a.UdpSerialPort, this);
            }
            else //else treat as bluetooth
            {
                Log.Info("ADSBController.HandleUDPConnection: Port Handled {0}", a.BluetoothPort);
                SerialDeviceControllerMediator.Instance.OnPortHandled(a.BluetoothPort, this);

                // A Bluetooth match is always recorded as Dual_XGPS; a network match keeps the
                // type set before scanning.
                _adsbDevice.ConnectedAdsbType = Brand.Dual_XGPS;
            }

            //There is only one device per COM Port or Bluetooth Handle ...
            _portDetectors.Clear();
        }

        /// <summary>
        /// Able to connect to Dynon, Garmin, AdsbX, DualXGPS, Visual Skyview
        /// </summary>
        public void BindToDevice(Brand brand)
        {
            // For Dynon it listens once on 8384, the Dynon detector's port, and connects when a
            // packet arrived or playback exists. If neither holds, nothing is connected and the
            // type is left unchanged.
            _adsbDevice.ResetStats();

            byte[] data = null;
            //DYNON
            if (brand == Brand.Dynon_SkyView)
            {
                HolePuncher.PunchHole(8384);
                data = DynonController.ListenOnceRaw();
                if (data != null || AdsbDevice.Playback != null)
                {
                    this.UDPSerialPort = new DynonController.DynonSerialPort();
                    HandleAdsbDataReceived(data);

                    _adsbDevice.ConnectedAdsbType = brand;
                }
            }
            else
            {
                // Stops the Dynon listener before another brand is bound.
                DynonController.StopListening();
                // Does nothing when a UDP port already exists or the brand is Dual_XGPS. The port
                // number comes from the saved selected device, not from the brand argument.
                if (this.UDPSerialPort == null && brand != Brand.Dual_XGPS)
                {
                    int port = Settings.Wifi.GetUdpPortByBrand(AppState.AppSettings.SelectedWifiDevice);
                    HolePuncher.PunchHole(port);
                    this.UDPSerialPort = new UDPSerialPort(port);
                    Log.Info("AdsbController.BindToDevice: Port {0}", this.UDPSerialPort);
                    this.UDPSerialPort.ListenOnce(HandleAdsbDataReceived);

                    // Set as soon as listening starts, before any data has arrived; the mediator
                    // is told of the port only when the ListenOnce callback fires.
                    _adsbDevice.ConnectedAdsbType = brand;
                }
            }
        }

        /// <summary>
        /// Tears down in order: detectors, device, device port, stats, UDP port, Bluetooth port,
        /// and finally removal from the mediator. An exception in any step skips the steps after it
        /// and is only logged.
        /// </summary>
        public void ReleasePort(string reason, string portName)
        {
            Log.Info("Releasing port {0} - {1}", portName, reason);

            ClearPortDetectors();

            _adsbDevice.Stop();

            try
            {
                if (_adsbDevice.SerialPort != null)
                {
                    _adsbDevice.SerialPort.Close();
                    _adsbDevice.SerialPort.Dispose();
                    // Clearing this lets a later HandlePort call attach a new port.
                    _adsbDevice.SerialPort = null;
                }
                _adsbDevice.ResetStats();

                if (UDPSerialPort != null)
                {
                    UDPSerialPort.Close();
                    UDPSerialPort.Dispose();
                    UDPSerialPort = null;
                }

                if (BluetoothPort != null)
                {
                    BluetoothPort.Close();
                    BluetoothPort.Dispose();
                    BluetoothPort = null;
                }
                SerialDeviceControllerMediator.Instance.AttachedControllers.Remove(this);
            }
            catch (Exception err)
            {
                Log.Error("Error attempting to release port {0} - {1} : Error: {2}", portName, reason, err);
            }
        }

        /// <summary>
        /// Releases each detector's port before emptying the list; clearing the list alone would
        /// leave those ports open.
        /// </summary>
        private void ClearPortDetectors()
        {
            foreach (var detector in _portDetectors)
                detector.ReleasePort();

            _portDetectors.Clear();
        }

        private void HandleAdsbDataReceived(byte[] a)
        {
            SerialDeviceControllerMediator.Instance.OnPortHandled(this.UDPSerialPort, this);
        }

        private void OnBluetoothDataReceived(byte[] a)
        {

            SerialDeviceControllerMediator.Instance.OnPortHandled(BluetoothPort, this);
        }

        /// <summary>
        /// Yields four rules lazily, from 230400 down to 38400 baud, all 8 data bits, no parity and
        /// one stop bit. Every rule uses the same content check, so only the baud rate differs.
        /// </summary>
        public IEnumerable<ISerialPortRule> GetRules()
        {
            yield return new GenericSerialPortRule
            {
                RequiredBaud = 230400,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                RequiredDataBits = 8,
                CanHandle = CanHandleSample
            };
            yield return new GenericSerialPortRule
            {
                RequiredBaud = 115200,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                RequiredDataBits = 8,
                CanHandle = CanHandleSample
            };
            yield return new GenericSerialPortRule
            {
                RequiredBaud = 57600,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                RequiredDataBits = 8,
                CanHandle = CanHandleSample
            };
            yield return new GenericSerialPortRule
            {
                RequiredBaud = 38400,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                RequiredDataBits = 8,
                CanHandle = CanHandleSample
            };
        }

        /// <summary>
        /// A sample is accepted when the parser returns at least one message from its bytes.
        /// </summary>
        private bool CanHandleSample(SerialPortSample sample)
        {
            Utilities.CheckArgumentNotNull("sample", sample);
            _adsbMessageParser.Consume(sample.Bytes, sample.Bytes.Length);

            bool canHandle = _adsbMessageParser.Parse().Count != 0;
            _adsbMessageParser.Reset("ADSB Data Valid"); // new initialization, otherwise data will be continued from where it was left
            return canHandle;
        }

        /// <summary>
        /// This either gets called by serial, or UDP, hooking up the port to be part of the ADSB controller. (different method for blue tooth)
        /// </summary>
        /// <param name="serialPort"></param>
        public void HandlePort(ISmartSerialPort serialPort)
        {
            Utilities.CheckArgumentNotNull("serialPort", serialPort);
            if (this._adsbDevice.SerialPort == null)
            {
                this._adsbDevice.SerialPort = serialPort;
                _adsbDevice.Start();
                _adsbDevice.ResetStats();

                //this is only a notifcation; network devices do not have "Disconnects"
                Sound soundPlay = new Sound("AppStartUpSound.wav", 2200); //2.2 seconds
                soundPlay.Play();
            }
            else
                Debug.Assert(false);
        }
        #endregion

        /// <summary>
        /// return the connection status
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string retVal = "ADSB (";
            try
            {
                if (_adsbDevice == null)
                    retVal += "Null)";
                else
                {
                    retVal += Settings.Wifi.GetBrandText(_adsbDevice.ConnectedAdsbType);

                    var connectionStatus = ConnectionStatus;
                    switch (connectionStatus)
                    {
                        case ConnectionStatusENUM.BlueTooth:
                            retVal += " Bluetooth)";
                            break;
                        case ConnectionStatusENUM.UDP:
                            retVal += " UDP)";
                            break;
                        case ConnectionStatusENUM.Serial:
                            retVal += " Serial)";
                            break;
                        default:
                            retVal += ")";
                            break;

                    }
                }
            }
            catch (Exception e)
            {
                Log.WarnLimited("Error within ADSB to string: {0} ", e);
                retVal = "ADSB (System Dependency Error)";
            }
            return retVal;
        }


        /// <summary>
        /// Returns the status
        /// </summary>
        /// <returns></returns>
        public string GetStatusText()
        {
            if (_adsbDevice != null)
                return _adsbDevice.GetStatusText();

            return "ADSB Controller: No Device Info Object";
        }

        /// <summary>
        /// Justs serial port. No extra configuration.
        /// </summary>
        public bool IsDefaultController
        {
            get { return false; }
        }
    }
}
