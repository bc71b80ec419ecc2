/*
 * Holds one NMEA output port's name, baud rate, mode and custom sentence list in a form
 * XmlSerializer can read and write. It also gives a one-line description for display and a factory
 * for default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// Settings of an NMEA output port.
    /// </summary>
    [Serializable]
    [XmlRoot("NmeaOutputPortSettings")]
	public class NmeaOutputPortSettings
	{
        #region Constructors

        /// <summary>
        /// Starting with an empty list keeps CustomSentenceTypes non-null for new and deserialized
        /// objects, unless a caller assigns null.
        /// </summary>
        public NmeaOutputPortSettings()
        {
            CustomSentenceTypes = new List<NmeaSentenceType>();
        }

        #endregion

        #region Properties

        [XmlElement(ElementName="PortName")]
        public string PortName { get; set; }

        [XmlElement(ElementName="BaudRate")]
        public int BaudRate { get; set; }

        [XmlElement(ElementName="Mode")]
        public NmeaOutputMode Mode { get; set; }

        [XmlElement(ElementName="CustomSentenceTypes")]
        public List<NmeaSentenceType> CustomSentenceTypes { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Off hides the baud rate, and any other mode shows both; e.g. 4800 with Extended gives
        /// "4800, Extended".
        /// </summary>
        public string Description()
        {
            switch (Mode)
            {
                case NmeaOutputMode.Off:
                    return "Off";

                default:
                    return BaudRate.ToString() + ", " + Mode.ToString();
            }
        }

        public override string ToString()
        {
            return "[PortName=" + PortName + ", " + BaudRate + ", Mode=" + Mode + "]";
        }

        /// <summary>
        /// Return default settings for an output port: 4800 baud with the extended sentence types.
        /// </summary>
        public static NmeaOutputPortSettings GetDefaultSettings(string portName)
        {
            // ToList copies the shared extended list, so edits to one port's list leave the source
            // and other ports' defaults unchanged.
            return new NmeaOutputPortSettings
                {
                    BaudRate = 4800,
                    CustomSentenceTypes = NmeaOutputController.ExtendedSentenceTypes.ToList(),
                    Mode = NmeaOutputMode.Extended,
                    PortName = portName
                };
        }

        #endregion
    }
}
