/*
 * Decides whether a port is delivering ADS-B traffic. The constructor stores the port number, the
 * Bluetooth flag and an optional extra test. On network-capable builds it also punches a hole for
 * that port number and adopts or creates a UDP-backed serial port. Test first runs TestBlueTooth,
 * which either reports a one-shot Bluetooth listener's result or reads waiting UDP bytes into a
 * parser kept across calls, and only if that passes calls the extra test. ReleasePort closes the
 * ports and drops the parser, after which Test finds no port and returns false.
 */
using lorriRo.Adsb;
using System;
using System.IO.Ports;
using System.Linq;
using lorriRo.Core.IO;

namespace lorriRo.SerialDevices
{
    public class AdsbPortDetector
    {
        public int PortNumber;
        public bool IsBluetooth;

        /// <summary>
        /// Set only in the constructor and only on network-capable builds; it is null otherwise,
        /// and ReleasePort sets it back to null.
        /// </summary>
        public ISmartSerialPort UdpSerialPort;

        private ISmartSerialPortBlueTooth bluetoothPort;
        public ISmartSerialPortBlueTooth BluetoothPort
        {
            get { return bluetoothPort; }
            private set { bluetoothPort = value; }
        }

        /// <summary>
        /// Returns the port number, the Bluetooth flag and the test method.
        /// </summary>
        public override string ToString()
        {
            return "PORT: " + PortNumber + ", " + IsBluetooth.ToString() + ", " + testMethod + "]";
        }


        public AdsbPortDetector(int portNumber, bool isBluetooth) : this(portNumber, isBluetooth, null, null)
        { }


        public AdsbPortDetector(int portNumber, bool isBluetooth, Func<bool> testMethod, ISmartSerialPort port)
        {
            this.PortNumber = portNumber;
            this.IsBluetooth = isBluetooth;
            this.testMethod = testMethod;

            Log.Info("Creating AdsbPortDetector (0x{0}: port={1} isbl={2})", this, portNumber, isBluetooth);

            if (Constants.IsNetworkCapable)
            {
                Data.HolePuncher.PunchHole(portNumber);
                // This class should be responsible for torn down:                
                UdpSerialPort = port != null ? port : new UDPSerialPort(portNumber);
            }
        }
        AdsbMessageParser parser = new AdsbMessageParser(7000);     
        /// <summary>
        /// Despite its name, this is set as soon as the one-shot listener is registered, so the
        /// listener is registered at most once per detector.
        /// </summary>
        private bool successfulReceptionOfAmessageAsBluetooth = false;
        /// <summary>
        /// Set only by the AdsbSuccess callback and never cleared, so once a Bluetooth message
        /// arrives every later Bluetooth test succeeds.
        /// </summary>
        private bool successfulReceptionOfAmessage = false;
        /// <summary>
        /// When set, the UDP path accepts any non-empty read without parsing, and Test lets this
        /// delegate make the final decision.
        /// </summary>
        private Func<bool> testMethod = null;
       
        private void AdsbSuccess(byte[] message)
        {
            successfulReceptionOfAmessage = true;
        }
        /// <summary>
        /// Short-circuits: the delegate runs only after TestBlueTooth succeeds, so an empty read
        /// returns false without calling it.
        /// </summary>
        public bool Test()
        {
            bool result = TestBlueTooth();

            if (result && testMethod != null)
                result = testMethod();

            return result;
        }
        bool TestBlueTooth()
        {
            ISmartSerialPortBlueTooth sp = this.BluetoothPort;
            if (sp != null)
            {
                if (!this.successfulReceptionOfAmessageAsBluetooth)
                {

                    // The result below reflects only what the callback has set so far, so the
                    // first calls can return false before any message arrives.
                    BluetoothPort.ListenOnce(AdsbSuccess);
                    successfulReceptionOfAmessageAsBluetooth = true;
                }

                if (successfulReceptionOfAmessage)
                    Log.Info("This device is not reading for an ADSB port as a bluetooth device.");

                return successfulReceptionOfAmessage;
            }

            // =============================
            // Secondary UDP payload for test
            byte[] bytes = null;

            if (UdpSerialPort != null && UdpSerialPort.IsOpen)
            {
                bytes = UdpSerialPort.ReadExistingBytes();
            }
            else if (BluetoothPort != null && BluetoothPort.IsOpen)
            {
                bytes = BluetoothPort.ReadExistingBytes();
            }

            // Null or empty reads fail without touching the parser.
            if (bytes == null || bytes.Length == 0)
                return false;

            if (testMethod != null)
            {
                return true;
            }

            // Nothing on this path resets the parser; only ReleasePort and blueToothReceiving call
            // Reset.
            parser.Consume(bytes, bytes.Length);
           

            if (parser.Parse().Count <= 0)
            {
                return false;
            }
            else
            {                
                Log.Info("ADSB message received on port {0}", PortNumber);
                return true;
            }
        }
       
        /// <summary>
        /// Errors from Close, Dispose or Reset are logged rather than thrown, so a failure part-way
        /// through leaves the later steps undone.
        /// </summary>
        public void ReleasePort()
        {
            Log.Info("ReleasePort PortNumber={0} isBluetooth={1}", PortNumber, IsBluetooth);
            
            try
            {

                if (UdpSerialPort != null)
                {
                    UdpSerialPort.Close();
                    UdpSerialPort.Dispose();
                    // Nulling the field makes Test skip this port instead of reading a disposed
                    // one.
                    UdpSerialPort = null;
                }               

                if (BluetoothPort != null)
                {
                    BluetoothPort.Close();
                    if (UdpSerialPort != null)
                    {
                        UdpSerialPort.Dispose();
                    }

                    BluetoothPort = null;
                }
                this.parser.Reset("Release port");
                parser = null;
            }
            catch (Exception ex)
            {
                Log.Error("ex during close {0} {1} {2}", this.PortNumber, this.IsBluetooth, ex);
            }
        }

        /// <summary>
        /// Parses one Bluetooth sample on its own: it consumes the sample's bytes, checks for at
        /// least one message, then resets the parser so nothing carries over to the next sample or
        /// to UDP reads.
        /// </summary>
        private bool blueToothReceiving(SerialPortSample sample)
        {
            string argumentName = "AdsbPortDetector.blueToothReceiving";
            
            Utilities.CheckArgumentNotNull(argumentName, sample);
            this.parser.Consume(sample.Bytes, sample.Bytes.Length);

            bool success = parser.Parse().Count > 0;
            this.parser.Reset("BT parse");

            return success;
        }
       
    }
}
