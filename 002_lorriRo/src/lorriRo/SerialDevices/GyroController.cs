/*
 * Takes pitch and roll from several AHRS sources and turns them into the shared attitude state and
 * the emergency horizon gauge. A sampled serial port, a UDP port, receiver messages and iLevil
 * packets each pick a parser once, parse their bytes and pass the angles to SetPitchAndRoll.
 * SetPitchAndRoll applies the user offsets, folds the angles into range, throttles processing and
 * runs the show/hide hysteresis of the emergency gauge. The static Instance and the static render
 * timer let RenderInstrument work without a reference. IsAttached is derived from how recently a
 * sample was accepted.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using lorriRo.Adsb;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.MapControls;
using static lorriRo.Platform;
using lorriRo.Core.IO;

namespace lorriRo.SerialDevices
{
    public class GyroController : ISerialDeviceController
    {
        /// <summary>
        /// Zero means the render timer is off; otherwise it holds the earliest time
        /// RenderInstrument may draw the gauge again.
        /// </summary>
        private static Time nextRenderTime;

        /// <summary>
        /// Set by the constructor, so the most recently built controller is the one every static
        /// caller reads.
        /// </summary>
        public static GyroController Instance;
        private UDPSerialPort udpSerialPort;
        private ISmartSerialPort serialPort;              // Reference to the serial port it's attached to
        private ThreadLoop readLoop;                   // Loop for grabbing data from the serial port

        private SerialDeviceControllerMediator mediator;
        public int Pitch = 0;
        public int Roll = 0;
        public Time LastAhrsMessage;           // The last time a valid AHRS message was received
        private static int messageDelay = 1600;
        private List<IGyroParser> parsers;        // List of parser that can handle a pitch and roll data
        private IGyroParser activeParser;                // The specific parser that is being used
        private bool attached;                        // Is currently attached to something
        /// <summary>
        /// Kept apart from activeParser, so iLevil packets never choose or replace the parser that
        /// the other sources use.
        /// </summary>
        private GyroParseriLevil iLevilParser;
        public Sound BankAngleAlert;        // Sound to play to alert the user that it's handling off to the backup PFD
        private Time backupPfdUntil;               // Stay in backup PFD mode until this time
        private bool alertActive;               // Parsed data is high, used in the backup PFD hysteresis
        private Time alertEndTime;               // Alert will stop once the current time is past this time
        private Time nextProcessTime;          // Only process data on this interval
        private int skippedSamples = 0;                 // How many data samples were skipped since the last processed one
        private Time lastSampleTime;          // Time last valid data was received, used to calculate time between samples
        /// <summary>
        /// Filled only by 14-byte iLevil AoA packets; AoaExpiration is set 5 seconds past each one
        /// of them.
        /// </summary>
        public int? AngleOfAttack = null;
        public int? OutsideAirTemperature = null;
        public Time AoaExpiration;
        public bool IsMuted = false;
        private bool isReading;                 // Is the SerialPortThread currently running

        /// <summary>
        /// The one gyro controller (Instance, which the instruments and the Dynon link read), with
        /// the AHRS sentence parsers a sampled serial port is tried with.
        /// </summary>
        public GyroController()
        {
            Instance = this;
            // List order matters: CanHandleSample tries the parsers in this order, and the first
            // one that accepts a sample wins.
            this.parsers = new List<IGyroParser> { new GyroParserLevil(), new GyroParserFYAHRS(), new GyroParserAP() };
        }

        /// <summary>
        /// Throttles gauge drawing. When the gauge first becomes visible, the first draw is delayed
        /// 300 ms, and after that it draws every 75 ms. Hiding the gauge resets the timer to zero.
        /// Example: the gauge is shown at 1000 ms, so the timer is set to 1300; a call at 1310
        /// draws and sets the timer to 1385.
        /// </summary>
        public static void RenderInstrument()
        {
            if (GyroController.nextRenderTime.Milliseconds == 0L)
            {
                if (EmergencyHorizonGauge.IsInstanceVisible)
                {
                    GyroController.nextRenderTime = Time.ApplicationTime + Time.FromMilliseconds(300L);
                }
            }
            else if (!EmergencyHorizonGauge.IsInstanceVisible)
            {
                GyroController.nextRenderTime = Time.Zero;
            }
            // On the call that just armed the 300 ms delay, ApplicationTime is still at or below
            // the timer, so that call returns without drawing.
            if (GyroController.nextRenderTime.Milliseconds <= 0L || Time.ApplicationTime <= GyroController.nextRenderTime)
            {
                return;
            }
            // If no sample has been accepted in 5 seconds, the gauge is hidden instead of being
            // drawn; the timer then resets on the next call.
            if (!GyroController.Instance.IsAttached)
            {
                EmergencyHorizonGauge.Instance.Visible = false;
                return;
            }
            EmergencyHorizonGauge.Instance.Render();
            GyroController.nextRenderTime = Time.ApplicationTime + Time.FromMilliseconds(75L);
        }
        #region Properties
        public UDPSerialPort UDPSerialPort
        {
            get { return udpSerialPort; }
            private set { udpSerialPort = value; }
        }

        public DeviceType DeviceType
        {
            get { return DeviceType.Gyro; }
        }
        public SerialDeviceControllerMediator Mediator
        {
            get { return mediator; }
            set { mediator = value; }
        }
        /// <summary>
        /// Feeds synthetic angles through the normal path, so offsets and alerts apply to them too.
        /// Pitch steps 0..31 and roll 0..45, one degree per second; at 50 s this gives pitch
        /// 50%32=18 and roll 50%46=4.
        /// </summary>
        public void UpdateTestIncrement()
        {
            int roll = 0;
            int pitch = (int)((Time.ApplicationTime.Milliseconds / 1000) % 32);
            roll = (int)((Time.ApplicationTime.Milliseconds / 1000) % 46);
            SetPitchAndRoll("TEST", pitch, roll);
        }

        public bool IsAttached
        {
            get
            {
                this.UpdateIsAttached();
                return this.attached;
            }
        }

        /// <summary>
        /// The controller counts as attached while the last accepted sample is less than 5 s old.
        /// Example: last sample at 10,000 ms means attached at 14,999 and detached at 15,000. The
        /// event fires only when the state flips.
        /// </summary>
        public void UpdateIsAttached()
        {
            Time t = this.LastAhrsMessage + Time.FromSeconds(5);
            bool isAttached = Time.ApplicationTime < t;
            if (isAttached != this.attached)
            {
                this.attached = isAttached;
                if (this.IsAttachedChanged != null)
                {
                    this.IsAttachedChanged(this.attached);
                }
            }
        }

        public event Action<bool> IsAttachedChanged;     // Props that need to be told about disconnects
        #endregion

        #region Parse
        /// <summary>
        /// Yields a single rule: the mediator offers 115200 8N1 ports whose samples CanHandleSample
        /// accepts.
        /// </summary>
        public IEnumerable<ISerialPortRule> GetRules()
        {
            var rule = new GenericSerialPortRule
            {
                RequiredBaud = 115200,
                RequiredDataBits = 8,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                CanHandle = this.CanHandleSample
            };

            yield return rule;
        }

        /// <summary>
        /// Tries each parser on the sample text in list order and stops at the first that parses.
        /// That parser becomes activeParser; the parsed angles themselves are thrown away. If none
        /// of them parses, activeParser is left as it was and the sample is rejected.
        /// </summary>
        private bool CanHandleSample(SerialPortSample sample)
        {
            bool result = false;
            int pitch = 0;
            int roll = 0;
            using (List<IGyroParser>.Enumerator enumerator = this.parsers.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    IGyroParser item = enumerator.Current;
                    if (item.Parse(sample.Text, out pitch, out roll))
                    {
                        result = true;
                        this.activeParser = item;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Picks a parser from the first message only. XGPS190 messages get their own parser; a
        /// 12-byte StatusMessage means Stratus, and any other length or type means Clarity. After
        /// that, the parser stays fixed for all later messages, whatever their type.
        /// </summary>
        public void AHRS_Received(MessageType msgType, byte[] bytes)
        {
            if (this.activeParser == null)
            {
                switch (msgType)
                {
                    case MessageType.XGPS190:
                        this.activeParser = new GyroParserXGPS190();
                        break;
                    case MessageType.StatusMessage:
                        if (bytes.Length != 12)
                        {
                            this.activeParser = new GyroParserClarity();
                        }
                        else
                        {
                            this.activeParser = new GyroParserStratus();
                        }
                        break;
                    default:
                        this.activeParser = new GyroParserClarity();
                        break;
                }
                // Starts the serial read loop if a port is held, and plays the gyro-online sound.
                this.GyroController_SetPitchAndRollFormat();
            }
            int pitch;
            int roll;
            if (this.activeParser.ParseBytes(bytes, out pitch, out roll))
            {
                this.SetPitchAndRoll(this.activeParser.Name, pitch, roll);
            }
        }

        /// <summary>
        /// Uses the Pathfinder parser only if no parser was chosen yet; otherwise these bytes go
        /// through whichever parser is already active.
        /// </summary>
        public void PathfinderAhrsReceived(byte[] bytes)
        {
            if (this.activeParser == null)
            {
                this.activeParser = new GyroParserPathfinder();
                this.GyroController_SetPitchAndRollFormat();
            }
            int pitch;
            int roll;
            if (this.activeParser.ParseBytes(bytes, out pitch, out roll))
            {
                this.SetPitchAndRoll("PATHFINDER", pitch, roll);
            }
        }

        /// <summary>
        /// Ignored entirely in demo mode. The first packet creates the iLevil parser, and a 16-byte
        /// first packet fixes the expected length at 16.
        /// </summary>
        public void iLevilDataReceived(byte[] bytes)
        {
            if (!GPS.Instance.IsDemoModeEnabled)
            {
                if (this.iLevilParser == null)
                {
                    this.iLevilParser = new GyroParseriLevil();
                    if (bytes.Length == 16)
                    {
                        this.iLevilParser.ExpectedByteCount = 16;
                    }
                    this.GyroController_SetPitchAndRollFormat();
                }
                // A 14-byte packet with byte 2 equal to 2 carries AoA and outside air temperature,
                // not attitude, so it returns before the attitude parse.
                if (bytes.Length == 14 && bytes[2] == 2)
                {
                    this.iLevilParser.ParseAOA(bytes, out this.AngleOfAttack, out this.OutsideAirTemperature);
                    this.AoaExpiration = Time.ApplicationTime + Time.FromMilliseconds(5000L);
                    return;
                }
                int pitch;
                int roll;
                if (this.iLevilParser.ParseBytes(bytes, out pitch, out roll))
                {
                    this.SetPitchAndRoll("LEVIL", pitch, roll);
                }
            }
        }

        /// <summary>
        /// Same pattern as the Pathfinder entry: the Levil parser is created only when no parser is
        /// active yet.
        /// </summary>
        public void LevilAhrsReceived(byte[] bytes)
        {
            if (this.activeParser == null)
            {
                this.activeParser = new GyroParserLevil();
                this.GyroController_SetPitchAndRollFormat();
            }
            int pitch;
            int roll;
            if (this.activeParser.ParseBytes(bytes, out pitch, out roll))
            {
                this.SetPitchAndRoll("LEVIL AHRS", pitch, roll);
            }
        }

        /// <summary>
        /// Central sink for every source. It folds the adjusted angles into range, skips unchanged
        /// samples within 70 ms of the last processed one, records the accepted sample time, then
        /// shows or hides the emergency gauge with hysteresis.
        /// </summary>
        public void SetPitchAndRoll(string source, int rawPitch, int rawRoll)
        {
            // A gap of more than 10 s between samples, such as after a reconnect, holds off
            // emergency mode for 4 s. On the first call lastSampleTime is zero, so the gap is the
            // whole uptime.
            Time timeBetweenMessages = Time.ApplicationTime - this.lastSampleTime;
            this.lastSampleTime = Time.ApplicationTime;
            if (timeBetweenMessages.Milliseconds > 10000L)
            {
                this.backupPfdUntil = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 4000L);
            }
            // Adds the user calibration offsets before the angles are wrapped.
            int newPitch = rawPitch + AppState.AppSettings.PitchAdjustment;
            int newRoll = rawRoll + AppState.AppSettings.RollAdjustment;
            // Pitch is wrapped into -180..180 and then folded past vertical into -90..90. Example:
            // raw 170 plus offset 20 gives 190, which wraps to -170 and folds to -180-(-170) =
            // -10. A single wrap step covers inputs within -540..540.
            if (newPitch > 180)
            {
                newPitch -= 360;
            }
            if (newPitch < -180)
            {
                newPitch += 360;
            }
            if (newPitch > 90)
            {
                newPitch = 180 - newPitch;
            }
            if (newPitch < -90)
            {
                newPitch = -180 - newPitch;
            }
            // Roll is only wrapped into -180..180, never folded; for example, 200 becomes -160.
            if (newRoll > 180)
            {
                newRoll -= 360;
            }
            if (newRoll < -180)
            {
                newRoll += 360;
            }
            // Only process every 70 ms, just to reduce cpu load, but don't skip a sample if the value has changed
            if (Time.ApplicationTime < this.nextProcessTime && newPitch == this.Pitch && newRoll == this.Roll)
            {
                // Skipped samples do not refresh LastAhrsMessage, but they can only happen within
                // 70 ms of an accepted sample.
                this.skippedSamples++;
                return;
            }
            this.nextProcessTime = Time.ApplicationTime + Time.FromMilliseconds(70L);
            this.Pitch = newPitch;
            this.Roll = newRoll;
            this.skippedSamples = 0;
            this.LastAhrsMessage = Time.ApplicationTime;
            // A threshold of 1000 or more disables that axis. Example: with a roll threshold of
            // 45, a roll of -50 triggers the alert, because the absolute value is compared.
            if ((Math.Abs(this.Roll) >= AppState.AppSettings.AHRSRollAlertThreshold && AppState.AppSettings.AHRSRollAlertThreshold < 1000)
                || (Math.Abs(this.Pitch) >= AppState.AppSettings.AHRSPitchAlertThreshold && AppState.AppSettings.AHRSPitchAlertThreshold < 1000))
            {
                this.alertActive = true;
                if (this.BankAngleAlert == null)
                {
                    this.BankAngleAlert = new Sound("Backup_PFD", 2500);
                }
                // While the alert persists, backupPfdUntil is pushed 8 s ahead each time this
                // branch runs. The log entry, the backlight and the sound therefore repeat at most
                // once per 8 s.
                if (Time.ApplicationTime >= this.backupPfdUntil)
                {
                    if (!EmergencyHorizonGauge.Instance.Visible)
                    {
                        Log.Info("Emergency HorizonGauge +++++++ ENTERING Emergency PFD MODE. Roll: {0}, rollAlertThreshold: {1}, Pitch: {2}, pitchAlertThreshold: {3}", new object[]
                        {
                            this.Roll,
                            AppState.AppSettings.AHRSRollAlertThreshold,
                            this.Pitch,
                            AppState.AppSettings.AHRSPitchAlertThreshold
                        });
                    }
                    else
                    {
                        Log.Info("Emergency HorizonGauge +-+-+- STAYING In Emergency PFD MODE. Roll: {0}, rollAlertThreshold: {1}, Pitch: {2}, pitchAlertThreshold: {3}", new object[]
                        {
                            this.Roll,
                            AppState.AppSettings.AHRSRollAlertThreshold,
                            this.Pitch,
                            AppState.AppSettings.AHRSPitchAlertThreshold
                        });
                    }
                    EmergencyHorizonGauge.Instance.Visible = true;
                    Backlight.TurnLCDOn();
                    if (!this.IsMuted)
                    {
                        this.BankAngleAlert.Play();
                    }
                    this.backupPfdUntil = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 8000L);
                }
            }
            else if (this.alertActive)
            {
                this.alertActive = false;
                this.alertEndTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 4000L);
            }
            // The hide check runs only when a sample is processed, so with no incoming data the
            // gauge's visibility is not changed here.
            if (EmergencyHorizonGauge.IsInstanceVisible && !this.alertActive && Time.ApplicationTime > this.alertEndTime)
            {
                if (EmergencyHorizonGauge.Instance.Visible)
                {
                    Log.Info("Emergency HorizonGauge +-+-+- EXITING Emergency PFD MODE. Roll: {0}, Pitch: {1}", new object[]
                    {
                        this.Roll,
                        this.Pitch
                    });
                }
                EmergencyHorizonGauge.Instance.Visible = false;
            }
        }

        /// <summary>
        /// Acts only when no UDP port exists yet and Levil AHRS is the selected wifi device. It
        /// preselects the Levil parser, opens a hole for and listens on the brand's UDP port, and
        /// waits for one datagram.
        /// </summary>
        public        void OnSystemReadyForData()
        {
            if (this.UDPSerialPort == null)
            {
                int portNumber;
                if (AppState.AppSettings.SelectedWifiDevice == lorriRo.Application.Settings.Wifi.Brand.Levil_AHRS)
                {
                    activeParser = new GyroParserLevil();
                    portNumber = lorriRo.Application.Settings.Wifi.GetUdpPortByBrand(AppState.AppSettings.SelectedWifiDevice);
                    Data.HolePuncher.PunchHole(portNumber);
                    this.UDPSerialPort = new UDPSerialPort(portNumber);
                    this.UDPSerialPort.ListenOnce(this.OnUdpDataReceived);
                }
            }
        }

        /// <summary>
        /// The first datagram makes the mediator hand the UDP port to this controller, which goes
        /// through HandlePort.
        /// </summary>
        private void OnUdpDataReceived(byte[] data)
        {
            SerialDeviceControllerMediator.Instance.OnPortHandled(this.UDPSerialPort, this);
        }

        /// <summary>
        /// Stores the port and starts reading. activeParser must already be set, by CanHandleSample
        /// or OnSystemReadyForData, for the reads to parse.
        /// </summary>
        public void HandlePort(ISmartSerialPort serialPort)
        {
            if (serialPort == null)
            {
                throw new Exception("Can't handle a null serialPort");
            }
            this.serialPort = serialPort;
            this.GyroController_SetPitchAndRollFormat();
        }

        /// <summary>
        /// Marshals itself onto the UI thread first. Any previous loop is disposed, so only one
        /// read loop runs against the port. The sound plays even when no serial port is held, for
        /// example when this is called from a byte handler.
        /// </summary>
        private void GyroController_SetPitchAndRollFormat()
        {
            if (AppState.MainForm.InvokeRequired)
            {
                AppState.MainForm.Invoke("GyroController.SetPitchAndRollFormat", new Action(this.GyroController_SetPitchAndRollFormat));
                return;
            }
            ISmartSerialPort port = this.serialPort;
            if (port != null)
            {
                if (this.readLoop != null)
                {
                    this.readLoop.Dispose();
                }
                this.readLoop = new ThreadLoop("Gyro SerialPort Loop", new Action(this.ReadFromSerialPort));
                this.readLoop.MillisecondDelay = 40;
                this.readLoop.Start();
            }
            Sound sound = new Sound("Garmin_VHF_Nav_or_AP_Gyro_Online", 2200);
            sound.Play();
        }

        /// <summary>
        /// isReading prevents overlapping runs if the loop fires again while a read is still
        /// draining. Each pass reads what is buffered, parses it and sleeps 30 ms, and it repeats
        /// until the port reports no bytes left.
        /// </summary>
        private void ReadFromSerialPort()
        {
            if (!this.isReading)
            {
                if (AppState.MapEventRouter.DelaySerialRead)
                {
                    System.Threading.Thread.Sleep(400);
                }
                try
                {
                    this.isReading = true;
                    do
                    {
                        byte[] bytes = this.serialPort.ReadExistingBytes();
                        int roll;
                        int pitch;
                        // The out arguments come back pitch first, as pitch, then roll, as roll,
                        // which is the order SetPitchAndRoll expects.
                        if (bytes != null && this.activeParser.ParseBytes(bytes, out pitch, out roll))
                        {
                            this.SetPitchAndRoll("SERIALPORT", pitch, roll);
                        }
                        System.Threading.Thread.Sleep(30);
                    }
                    while (this.serialPort.BytesToRead() != 0);
                }
                catch (Exception exception)
                {
                    Log.ErrorLimited("GyroController.ReadFromSerialPort() - {0}", new object[]
                    {
                        exception
                    });
                }
                finally
                {
                    this.isReading = false;
                }
            }
        }
        #endregion

        #region Release the serial port
        /// <summary>
        /// Disposes and forgets the serial port; the reason and port name are not used here.
        /// </summary>
        public void ReleasePort( string reason, string portName)
        {
            if (this.serialPort != null)
            {
                this.serialPort.Dispose();
            }
            this.serialPort = null;
        }
        #endregion

        #region Repetative stuff
        /// <summary>
        /// Two lines, pitch then roll, in degrees after offsets and wrapping.
        /// </summary>
        public string GetStatusText()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("GYRO Pitch: ");
            stringBuilder.AppendLine(this.Pitch.ToString());
            stringBuilder.Append("Gyro Roll: ");
            stringBuilder.AppendLine(this.Roll.ToString());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Clarity and Levil report their parser name. Any other parser except AP, including no
        /// parser at all, reports the serial port text.
        /// </summary>
        public override string ToString()
        {
            if (this.activeParser is GyroParserClarity)
            {
                return "Connected\t-\t" + this.activeParser.Name;
            }
            if (this.activeParser is GyroParserLevil)
            {
                return "Message\t-\t" + this.activeParser.Name;
            }
            if (!(this.activeParser is GyroParserAP))
            {
                return "Connected\t-\tSERIAL Port";
            }
            return "Message\t-\tAP";
        }
        public bool IsDefaultController
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Pulses the DTR line high and then low, and only when the port is open.
        /// </summary>
        public void Calibrate()
        {
            if (this.serialPort != null && this.serialPort.IsOpen)
            {
                this.serialPort.DtrEnable = true;
                this.serialPort.DtrEnable = false;
            }
        }
        #endregion

        #region delegate   
        private delegate void ActionCallback();
        #endregion
    }
}
