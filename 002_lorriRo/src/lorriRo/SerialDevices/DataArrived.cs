using System;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// Raised by a GpsConnectionHolder when its port has delivered a sentence.
    /// </summary>
    public delegate void DataArrived(GpsConnectionHolder sender, EventArgs e);
}
