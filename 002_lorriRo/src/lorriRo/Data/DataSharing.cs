using System;
using lorriRo.Application;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lorriRo.Adsb.Dynon;

namespace lorriRo.Data
{
    /// <summary>
    /// Singleton that broadcasts the active flight plan over UDP on PortNumber and listens on the
    /// same port for plans shared by other devices.
    /// </summary>
    public class DataSharing
    {
        public static DataSharing Instance = new DataSharing();

        bool _isInitialized;
        UdpClient _udpClient;
        IPEndPoint _endPoint;
        IPEndPoint _sendEndPoint;
        Thread _listenForPlanThread;

        const string _instructionSegmentDelimeter = "|!|";
        const string _instructionDelimeter = "|-|";
        string _deviceIdString;

        public static string Last_PlanText;
        const string _idFormatPrefix_1 = "~1|";
        const string _idFormatPrefix_2 = "~2|";
        const string _idFormatPrefix_3 = "~3|";

        Time _earliestTimeToBroadcastAfterUpdateError;
        bool _isBroadcastingAfterError;
        bool _isSharingForDueTime;
        int _consecutiveBroadcastErrorCount;

        string _lastExistingPlanText;
        string _lastExistingPlatesString;
        string _lastPlatesText;
        Time _earliestTimeToAskForUserApprovalOfLastSwappedDevice;
        string _lastAnotherSharingDeviceQuestionSourceDevice;
        string _lastAnotherSharingDeviceQuestionPlanText;
        string _lastAnotherSharingDeviceQuestionPlatesString;

        /// <summary>
        /// Read only when EnsureInitialized binds, so a change takes effect only on the next
        /// successful initialization.
        /// </summary>
        public int PortNumber = 42006;


        /// <summary>
        /// Indicates whether the UDP client has been opened
        /// </summary>
        public bool IsInitialized
        {
            get { return _isInitialized; }
            private set { _isInitialized = value; }
        }

        /// <summary>
        /// Opens up a broadcast and listener socket, in case the system was not able to
        /// at startup.  This allows the program to work if it was started without a network
        /// connection, then the user sets up a network connection later.
        /// </summary>
        public void EnsureInitialized()
        {
            // A failed bind leaves IsInitialized false, so every later call tries again until the
            // socket opens.
            if (!IsInitialized)
            {
                try
                {
                    _endPoint = new IPEndPoint(IPAddress.Any, PortNumber);
                    _sendEndPoint = new IPEndPoint(IPAddress.Broadcast, PortNumber);
                    // Binding to PortNumber means this one socket both sends the broadcasts and
                    // receives them from other devices.
                    _udpClient = new UdpClient(PortNumber);
                    string macAddress = DeviceProfile.LoadMacAddress();
                    // The receiver takes everything from character 7 up to the name delimiter as
                    // this ID, so the ID must not contain that delimiter.
                    _deviceIdString = JsonObject.ComputeMd5Hex(macAddress, StringTable.Lookup(207674));
                    IsInitialized = true;
                }
                catch (Exception ex)
                {
                    Log.Error("When using Data Sharing, the network socket was unable to bind.  This means that Data Sharing is disabled.", ex);
                }
            }
        }

        /// <summary>
        /// Sends the active flight plan to the broadcast address for all other devices visible on the network to
        /// pick up.
        /// </summary>
        public void ShareFlightPlan(FlightPlan fp, bool isUserInitiated)
        {
            // Calls made within 1 second of a scheduled share are dropped; EstablishSharing resets
            // the limit to Zero once it runs.
            if (Time.ApplicationTime < _earliestTimeToBroadcastAfterUpdateError)
                return;

            // Only the active flight plan is shared.
            if (fp != AppState.ActiveFlightPlan)
                return;

            _earliestTimeToBroadcastAfterUpdateError = Time.ApplicationTime + Time.FromSeconds(1);

            // Put code on the main thread
            Platform.Instance.ExecuteOnNextTick(() => EstablishSharing(fp, isUserInitiated, false));
        }


        /// <summary>
        /// Runs 60 seconds after a share. Clearing the flag lets the next EstablishSharing schedule
        /// another callback, so rebroadcasts repeat every minute while IsSharingToOtherDevicesNow
        /// is false.
        /// </summary>
        void ShareFlightPlanWithDueTimeInitialized(FlightPlan fp, bool isUserInitiated)
        {
            _isSharingForDueTime = false;

            if (!FlightPlan.IsSharingToOtherDevicesNow)
                Platform.Instance.ExecuteOnNextTick(() => EstablishSharing(fp, isUserInitiated, true));
        }

        void EstablishSharing(FlightPlan fp, bool isUserInitiated, bool isSharingForDueTime)
        {
            // The Dynon push runs on its own thread so the main thread is not blocked. It gets
            // true for ShareFlightPlan calls and false for the 60-second repeats.
            if (lorriRo.Adsb.AdsbDevice.ActiveInstance != null && lorriRo.Adsb.AdsbDevice.ActiveInstance.ConnectedAdsbType == lorriRo.Application.Settings.Wifi.Brand.Dynon_SkyView)
                new Thread(() => DynonController.PushFlightPlan(!isSharingForDueTime))
                    .Start();

            // Wait 2 seconds before accepting other incoming shared plans.
            FlightPlan.EarliestTimeToAcceptSharedPlan = Time.ApplicationTime + Time.FromSeconds(2);

            // The flag keeps at most one 60-second repeat pending at a time.
            if (!_isSharingForDueTime && !FlightPlan.IsSharingToOtherDevicesNow)
            {
                _isSharingForDueTime = true;

                // After a minute, share the plan once more.
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(60), () => ShareFlightPlanWithDueTimeInitialized(fp, isUserInitiated));
            }

            _earliestTimeToBroadcastAfterUpdateError = Time.Zero;

            // Broadcast that we have this flight plan
            try
            {
                string name = fp.Name;
                if (fp.IsIFR)
                    name += StringTable.Lookup(207732);

                string planText = fp.ToSaveString();

                // This must run before the send, because it sets _deviceIdString and _udpClient.
                // If the bind fails, the Send below throws and the catch warns the user.
                EnsureInitialized();

                string type = isUserInitiated ? StringTable.Lookup(207741) : StringTable.Lookup(207737);
                string platesText = fp.GetPlatesData(false);
                // The parser in GetDetailsForSharedFlightPlan reads characters 3 to 6 as the
                // format version. So type must be exactly 3 characters, FormatVersion must print
                // as 4 digits, and each delimiter must be 3 characters long.
                string instructionString = type + fp.FormatVersion + _deviceIdString + StringTable.Lookup(207681) + name + StringTable.Lookup(207685) + planText + StringTable.Lookup(207689) + platesText;
                // Encoding.ASCII turns characters outside ASCII in the name or plan into '?'.
                byte[] sendBuffer = Encoding.ASCII.GetBytes(instructionString);
                if (isUserInitiated)
                    Log.Info("User-initiated sharing with Iphone or Ipad: ", name, _sendEndPoint, planText, sendBuffer.Length);

                // If this isn't set fairly soon before sending, the packet may fail to broadcast.
                _udpClient.EnableBroadcast = true;

                // Send now
                _udpClient.Send(sendBuffer, sendBuffer.Length, _sendEndPoint);

                // After a brief pause, we send it a 2nd time (increasing the chances of it getting through).
                Thread.Sleep(40);
                // This runs inside a tick callback, so the 40 ms sleep blocks that thread.
                _udpClient.Send(sendBuffer, sendBuffer.Length, _sendEndPoint);
            }
            catch (Exception ex)
            {
                Log.Error("Exception while sharing flight plan via broadcast message", ex);

                // Warn the user only once.
                if (!_isBroadcastingAfterError)
                {
                    // Nothing here clears this flag, so the dialog appears at most once per
                    // instance.
                    _isBroadcastingAfterError = true;
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        iMessageBox.ShowModal(null,
                            "UDP Sharing Disabled",
                            "An error occurred while sending the UDP broadcast for data sharing.  Our sharing regimen is now paused temporarily.",
                            iMessageBox.Buttons.OK);
                    });
                }
            }
        }

        /// <summary>
        /// Opens up a listener once that will process incoming communications from other devices.
        /// </summary>
        public void ListenForFlightPlan()
        {
            // Only one listener thread runs at a time. The restart path clears this field before
            // scheduling a new listener.
            if (_listenForPlanThread != null)
                return;

            EnsureInitialized();

            _listenForPlanThread = ThreadHandler.CreateThread("Listen For Flight Plan", ListenForFlightPlan_ThreadAction);
            _listenForPlanThread.Priority = ThreadPriority.BelowNormal;
            // As a background thread it does not keep the process alive when the app exits.
            _listenForPlanThread.IsBackground = true;
            _listenForPlanThread.Start();
        }

        /// <summary>
        /// Thread to accept remote instructions. This is a long-running loop thread
        /// that exits only when the listener has to be restarted.
        /// </summary>
        void ListenForFlightPlan_ThreadAction()
        {
            int broadcastErrorCount = 0;
            Time lastPacketFailureTime = Time.Zero;

            while (true)
            {
                try
                {
                    Thread.Sleep(100);

                    // No packets are read until the map has rendered at least twice.
                    if (AviationMap.Instance.RenderGisMapCount < 2)
                        continue;

                    // Receive blocks until a packet arrives and overwrites _endPoint with the
                    // sender's address.
                    byte[] receiveBuffer = _udpClient.Receive(ref _endPoint);

                    // Packets are still read while sharing is paused, so they are drained and
                    // dropped instead of queuing.
                    if (FlightPlan.IsAcceptingSharedPlansPaused || FlightPlan.IsSharingToOtherDevicesNow || Time.ApplicationTime < FlightPlan.EarliestTimeToAcceptSharedPlan)
                        continue;

                    lock (this)
                    {
                        // Only the newest packet is kept. Packets arriving within the 2-second
                        // window overwrite earlier ones.
                        _getDataBuffer = receiveBuffer;
                        // Only one processing callback is pending at a time.
                        // GetDetailsForSharedFlightPlan clears this flag under the same lock.
                        if (!_isDetailPlanTimerEnabled)
                        {
                            _isDetailPlanTimerEnabled = true;

                            // The details are not processed on the listener thread.  A brief pause
                            // lets related packets arrive before only the latest one is processed.
                            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), GetDetailsForSharedFlightPlan);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The count restarts if the previous failure was more than 40 seconds ago.
                    // With 12-second pauses, five back-to-back failures take roughly 48 seconds.
                    if (lastPacketFailureTime + Time.FromSeconds(40) < Time.ApplicationTime)
                        broadcastErrorCount = 0;
                    lastPacketFailureTime = Time.ApplicationTime;

                    broadcastErrorCount++;
                    Log.WarnLimited("UDP Listener", broadcastErrorCount, ex);

                    Thread.Sleep(12000); // pause for 12 seconds

                    // A restart needs 5 clustered failures. Nothing here resets
                    // _consecutiveBroadcastErrorCount, so there are at most 3 restarts per
                    // instance.
                    if (broadcastErrorCount < 5 || _consecutiveBroadcastErrorCount >= 3)
                        continue;

                    _consecutiveBroadcastErrorCount++;

                    Log.Warn("Restarting the UDP broadcast listener... ");

                    // The field is cleared and the socket closed before this 1-second delay ends.
                    // ListenForFlightPlan then passes its null check and EnsureInitialized
                    // rebinds.
                    Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), ListenForFlightPlan);

                    _listenForPlanThread = null;
                    IsInitialized = false;
                    _udpClient.Close();
                    break;
                }
            }
        }

        byte[] _getDataBuffer;
        bool _isDetailPlanTimerEnabled;

        /// <summary>
        /// Processes only the most recent packet captured by the listener. Any parse error goes to
        /// the catch below.
        /// </summary>
        void GetDetailsForSharedFlightPlan()
        {
            byte[] receiveBuffer;
            lock (this)
            {
                receiveBuffer = _getDataBuffer;
                _isDetailPlanTimerEnabled = false;
            }

            try
            {
                FlightPlan currentPlan = AppState.ActiveFlightPlan;
                string receiveString = Encoding.ASCII.GetString(receiveBuffer, 0, receiveBuffer.Length);

                int nameIndex = receiveString.IndexOf(StringTable.Lookup(207681));
                int planIndex = receiveString.IndexOf(StringTable.Lookup(207685));
                int platesIndex = receiveString.IndexOf(StringTable.Lookup(207689));

                // Only planIndex is checked. A missing name or plates delimiter makes Substring
                // throw, and the catch logs it.
                if (planIndex > 0)
                {
                    int formatVersion = int.Parse(receiveString.Substring(3, 4));        // characters 3 to 7 are the format version.
                    if (formatVersion != currentPlan.FormatVersion)
                    {
                        Log.Warn("Received a plan that uses an incompatible format version.  Required =  ", currentPlan.FormatVersion, formatVersion);

                        // The 2-second sleep blocks the thread this callback runs on.
                        Thread.Sleep(2000);
                        return;       // Ignore plans with a different format version; otherwise error in parsing.
                    }

                    string dataString = receiveString.Substring(7, nameIndex - 7); // from 7 to the first delimiter is the source device ID

                    string name = receiveString.Substring(nameIndex + 3, planIndex - nameIndex - 3);
                    bool isIFR = false;
                    // Stripping 4 characters relies on the IFR suffix added by EstablishSharing
                    // being 4 characters long.
                    if (name.EndsWith(StringTable.Lookup(207732)) && name.Length > 4)
                    {
                        isIFR = true;
                        name = name.Substring(0, name.Length - 4);
                    }

                    string planText = receiveString.Substring(planIndex + 3, platesIndex - planIndex - 3);
                    // Despite its name, this holds the plates data.
                    string versionString = receiveString.Substring(platesIndex + 3);        // remainder is the plates data

                    if (FlightPlan.IsRejectingSharedPlan(dataString))
                        return;

                    // Check to see if we really need to process this, or if we already have it.
                    string existingPlanString = currentPlan.ToSaveString();
                    string existingPlatesString = currentPlan.GetPlatesData(false);

                    // Skip a packet that matches the current plan, name, plates and IFR flag from
                    // a source whose changes are accepted.
                    if (FlightPlan.IsAcceptingSharedPlanChanges(dataString))
                        if (name == currentPlan.Name)
                            if (planText == existingPlanString)
                                if (versionString == existingPlatesString)
                                    if (isIFR == currentPlan.IsIFR)
                                        return;

                    // Skip a packet identical to the last one processed while the local plan is
                    // also unchanged.
                    if (planText == Last_PlanText)
                        if (existingPlanString == _lastExistingPlanText)
                            if (versionString == _lastPlatesText)
                                if (existingPlatesString == _lastExistingPlatesString)
                                    return;

                    _lastExistingPlanText = existingPlanString;
                    _lastExistingPlatesString = existingPlatesString;
                    Last_PlanText = planText;
                    _lastPlatesText = versionString;

                    // If it's from the same device we had before, re-accept the plan without asking.
                    bool isShareSameDeviceWithoutAsking = dataString == FlightPlan.SharedFlightPlanSourceDevice;
                    bool isSharingDetectedFromAnotherDevice = !isShareSameDeviceWithoutAsking;
                    // Once a source device is set, plans from any other device are logged and
                    // ignored.
                    if (!isShareSameDeviceWithoutAsking && FlightPlan.SharedFlightPlanSourceDevice != null)
                    {
                        Log.Info("Sharing from device that was already accepted: ", dataString, FlightPlan.SharedFlightPlanSourceDevice);
                        return;
                    }

                    // Default is to ask the user whether to accept the plan, unless we have already accepted from this one
                    // in the past.
                    iDialogResult result = isShareSameDeviceWithoutAsking ? iDialogResult.OK : iDialogResult.Cancel;
                    if (isSharingDetectedFromAnotherDevice)
                    {
                        // The same plan from the same device within the window is not asked about
                        // again. Each repeat pushes the window 5 minutes ahead, so the one-minute
                        // rebroadcasts keep it silent.
                        if (planText == _lastAnotherSharingDeviceQuestionPlanText)
                            if (versionString == _lastAnotherSharingDeviceQuestionPlatesString)
                                if (dataString == _lastAnotherSharingDeviceQuestionSourceDevice)
                                    if (Time.ApplicationTime < _earliestTimeToAskForUserApprovalOfLastSwappedDevice)
                                    {
                                        _earliestTimeToAskForUserApprovalOfLastSwappedDevice = Time.ApplicationTime + Time.FromMinutes(5);
                                        return;
                                    }

                        // Ask if the user wants to accept the plan from another device
                        result = AppServices.AppSettings.AskToTakeSharedPlan(name, planText, dataString);
                    }

                    // After any question or acceptance, the same data is suppressed for 3 minutes.
                    _earliestTimeToAskForUserApprovalOfLastSwappedDevice = Time.ApplicationTime + Time.FromMinutes(3);
                    _lastAnotherSharingDeviceQuestionSourceDevice = dataString;
                    _lastAnotherSharingDeviceQuestionPlanText = planText;
                    _lastAnotherSharingDeviceQuestionPlatesString = versionString;

                    if (result == iDialogResult.OK)
                    {
                        // The flag is cleared in finally, so it never stays set when parsing
                        // throws.
                        FlightPlan.IsAutoUpdatingToSharedFlightPlanInProgress = true;
                        try
                        {
                            // The plan is cleared first, so the result comes only from the
                            // received text.
                            currentPlan.ClearFlightPlan();

                            currentPlan.ProcessInstructionString(name, planText, versionString, true, false);
                            currentPlan.IsIFR = isIFR;

                            Log.Info("Auto-updating...   Plan = ", planText.Length, currentPlan.Route.Count, FlightPlan.SharedFlightPlanSourceDevice);
                        }
                        finally
                        {
                            FlightPlan.IsAutoUpdatingToSharedFlightPlanInProgress = false;
                        }

                        if (isSharingDetectedFromAnotherDevice || AppServices.AppSettings.IsDeviceSyncEnabled)
                            AppServices.AppSettings.SyncSharedData();
                        else
                            AppState.MapEventRouter.MessageView.AddMessage(4, "The Google Earth device is receiving a data transfer");
                    }
                    else
                    {
                        // Don't re-ask for this data until the app is closed.
                        FlightPlan.RejectPlansFromDevice(dataString);
                    }
                }
            }
            catch (Exception ex)
            {
                // This logs the shared field, which may already hold a newer packet than the one
                // that failed.
                Log.ErrorLimited("Error processing shared flight plan from ", _getDataBuffer, ex);
            }
        }
    }
}
