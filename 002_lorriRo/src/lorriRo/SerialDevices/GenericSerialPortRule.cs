using System;
using System.IO.Ports;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// A generic serial port rule that can represent common baud rate settings
    /// </summary>
    public class GenericSerialPortRule : ISerialPortRule
    {
        /// <summary>
        /// Gets or sets the function that determines if this rule can handle a given sample
        /// </summary>
        public Func<SerialPortSample, bool> CanHandle { get; set; }
        
        /// <summary>
        /// Gets or sets the required baud rate for this rule
        /// </summary>
        public int RequiredBaud { get; set; }
        
        /// <summary>
        /// Gets or sets the required parity for this rule
        /// </summary>
        public Parity RequiredParity { get; set; }
        
        /// <summary>
        /// Gets or sets the required data bits for this rule
        /// </summary>
        public int RequiredDataBits { get; set; }
        
        /// <summary>
        /// Gets or sets the required stop bits for this rule
        /// </summary>
        public StopBits RequiredStopBits { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the GenericSerialPortRule class
        /// </summary>
        /// <param name="baud">The baud rate</param>
        /// <param name="dataBits">The number of data bits</param>
        /// <param name="parity">The parity setting</param>
        /// <param name="stopBits">The stop bits setting</param>
        public GenericSerialPortRule(int baud, int dataBits, Parity parity, StopBits stopBits)
        {
            // The check is not set here, so assign CanHandle before the rule is asked to judge any
            // sample.
            RequiredBaud = baud;
            RequiredDataBits = dataBits;
            RequiredParity = parity;
            RequiredStopBits = stopBits;
        }
        
        /// <summary>
        /// Initializes a new instance of the GenericSerialPortRule class with a check that
        /// throws until a real one is assigned
        /// </summary>
        public GenericSerialPortRule()
        {
            // Until a real check is assigned, every sample is refused with an exception rather
            // than silently matched or rejected. The port settings keep their type defaults.
            CanHandle = sample => { throw new InvalidOperationException(StringTable.Lookup(232161)); };
        }

        /// <summary>
        /// Implemented explicitly because the property and the interface method share the name
        /// CanHandle; callers holding ISerialPortRule reach the method.
        /// </summary>
        bool ISerialPortRule.CanHandle(SerialPortSample sample)
        {
            // The delegate is read at call time, so a check assigned after construction takes
            // effect on the next call.
            return CanHandle(sample);
        }
    }
}
