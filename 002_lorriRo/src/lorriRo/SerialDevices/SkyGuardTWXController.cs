/*
 * Performs a settings update of a SkyGuard ADS-B transceiver and decodes its status reports.
 * Messages go either through the active device's serial port or over UDP to a configured address
 * on port 2000. An update builds one encoded message from an AdsbTransceiverState and then moves
 * the shared static UpdateState from Step1 to Step4. The standard method sets Step1 and waits,
 * StatusMessageReceived answers a status in Step1 by sending the message (Step3), and
 * SkyGuardTwxACKReceived promotes Step3 to Step4. Success is Step4, or, without ident, a decoded
 * CurrentTransceiverState whose ToString matches the request.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using lorriRo.Adsb;

namespace lorriRo.SerialDevices {
   public class SkyGuardTWXController {
     /// <summary>
     /// Filled by SkyGuardTwxDataReceived from device reports; the update loops compare it with the
     /// requested state, so a match counts as success even without an ACK.
     /// </summary>
     public static AdsbTransceiverState CurrentTransceiverState = new AdsbTransceiverState();
     /// <summary>
     /// Set in UpdateTransceiver when the active device has a SmartSerialPort; it routes
     /// SendUpdateMessage to the serial port and stops OpenNetworkSockets from creating a socket.
     /// </summary>
     private static bool _useSerialPort = false;
     public enum UpdateStateENUM { Step0_NoUpdatePending, Step1_UpdateInitiated, Step2_DeviceIndicatedReadyForUpdate, Step3_UpdatedDataSent, Step4_DeviceAcknowledgedUpdateSuccess };
     public static UpdateStateENUM UpdateState;
     public static Time LastUpdateStatusChange;
     private static IPEndPoint _transceiverEndpoint = null;
     private static Socket _transceiverConnection = null;
     private static Time _ackTimeout;
     /// <summary>
     /// Built by PrepareSkyGuardUpdateMsgVer1, which must run before SendUpdateMessage; every send
     /// transmits these same bytes.
     /// </summary>
     private static byte[] _updateBytes = new byte[23];

     /// <summary>
     /// Map rendering stays stopped for the whole update and restarts in finally, even after an
     /// exception. Standard attempts repeat until one succeeds or numNormalAttempts is reached, and
     /// each can wait about 2.5 s. With 3 attempts that is up to about 7.5 s before the fallback; 0
     /// or less goes straight to the fallback. Any exception returns false.
     /// </summary>
     public static bool UpdateTransceiver(AdsbTransceiverState state, bool sendIdent, int numNormalAttempts, bool useFallBackIfNeeded) {
       bool success = false;
       try {
         AdsbController skyguard = AdsbController.GetActiveDevice();
         if (skyguard != null && skyguard._adsbDevice.SerialPort != null && skyguard._adsbDevice.SerialPort is SmartSerialPort)
           _useSerialPort = true;
         AppContext.Map.StopRendering(state, StringLookup.Lookup(238692));
         int attempts = 0;
         while (attempts < numNormalAttempts && !success) {
           success = UpdateTransceiverStandardMethod(state, sendIdent);
           attempts++;
         }
         CloseNetworkSockets();
         if (!success && useFallBackIfNeeded)
           success = UpdateTransceiverFallbackMethod(state, sendIdent);

         CloseNetworkSockets();
       } catch (Exception ex) {
         Log.Error("SkyGuard transceiver update error!", ex);
         success = false;
       } finally {
         CloseNetworkSockets();
         AppContext.Map.StartRendering(state, StringLookup.Lookup(238692));
       }
       return success;
     }

     /// <summary>
     /// Sends the message every 25 ms for 1.2 s, about 48 sends, without waiting for a status
     /// message. It then closes the socket and waits up to 2 s. Each send sets UpdateState to
     /// Step3, so a Step4 reached before the last send is reset by the next one.
     /// </summary>
     public static bool UpdateTransceiverFallbackMethod(AdsbTransceiverState state, bool sendIdent) {
       PrepareSkyGuardUpdateMsgVer1(state, sendIdent);
       OpenNetworkSockets();
       double failsafeTimeout = Time.ApplicationTime.Milliseconds + 1200L;
       while (Time.ApplicationTime.Milliseconds < failsafeTimeout) {
         Time.UpdateApplicationTime();
         SendUpdateMessage(false);
         System.Threading.Thread.Sleep(25);
       }
       Log.Info("Transceiver update timeout... try chasing it...");
       CloseNetworkSockets();
       failsafeTimeout = Time.ApplicationTime.Milliseconds + 2000L;

       bool updateCompleted = false;
       while (!updateCompleted) {
         Time.UpdateApplicationTime();
         if (Time.ApplicationTime.Milliseconds > failsafeTimeout) {
           updateCompleted = true; break;
         }
         // When sendIdent is true a matching state is not accepted; only an ACK ends the wait
         // early.
         if (CurrentTransceiverState.ToString() == state.ToString() && !sendIdent) {
           updateCompleted = true; break;
         }
         if (UpdateState == UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess) {
           updateCompleted = true; break;
         }
         updateCompleted = false;
         System.Threading.Thread.Sleep(50);
         Platform.Instance.DoEvents("timerCheckForSkyGuardStatus_Tick");
       }

       // Rechecked after the loop because the loop also exits on the 2 s deadline, where neither
       // condition may hold.
       bool isReceived = UpdateState == UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess || (CurrentTransceiverState.ToString() == state.ToString() && !sendIdent);
       if (isReceived)
         Log.Info("Chase the planes, and you shall succeed: ", state);
       else
         Log.Warn("Failed chasing transceiver... please review.", state);

       return isReceived;
     }

     /// <summary>
     /// Sets Step1 and then only waits: the message is sent from StatusMessageReceived once the
     /// device reports status. DoEvents is pumped every 40 ms, and the attempt gives up after 2.5
     /// s.
     /// </summary>
     public static bool UpdateTransceiverStandardMethod(AdsbTransceiverState state, bool sendIdent) {
       OpenNetworkSockets();
       PrepareSkyGuardUpdateMsgVer1(state, sendIdent);
       Log.Info("Sending transceiver update: ", state, sendIdent);
       bool success = false;
       // Step1 is the only state in which StatusMessageReceived sends, so this line arms the send
       // for this attempt.
       ChangeUpdateState(UpdateStateENUM.Step1_UpdateInitiated, true);
       double timeout = Time.ApplicationTime.Milliseconds + 2500L;

       bool updateComplete = false;
       while (!updateComplete) {
         Time.UpdateApplicationTime();
         System.Threading.Thread.Sleep(40);
         Platform.Instance.DoEvents("timerCheckForSkyGuardStatus_Tick");
         if (Time.ApplicationTime.Milliseconds > timeout) {
           updateComplete = true; break;
         }
         if (UpdateState == UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess) {
           updateComplete = true; break;
         }
         if (CurrentTransceiverState.ToString() == state.ToString() && !sendIdent) {
           updateComplete = true; break;
         }
         updateComplete = false;
       }

       // Same test as inside the loop, repeated because a timeout exit leaves success undecided.
       if (UpdateState == UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess || (CurrentTransceiverState.ToString() == state.ToString() && !sendIdent))
         success = true;

       if (success)
         Log.Info("Transceiver update success.");
       else
         Log.WarnLimited("Transceiver hasn't updated to what was requested.");

       return success;
     }

     /// <summary>
     /// Only Step1 triggers a send, so each standard attempt sends at most once; status messages in
     /// later states do nothing. The bytes are not read.
     /// </summary>
     public static void StatusMessageReceived(byte[] bytes) {
       switch (UpdateState) {
         case UpdateStateENUM.Step1_UpdateInitiated:
           ChangeUpdateState(UpdateStateENUM.Step2_DeviceIndicatedReadyForUpdate, true);
           SendUpdateMessage(true);
           break;
       }
     }

     private static void OpenNetworkSockets() {
       // Creates the UDP socket only if none exists and the serial path is off. No connect is
       // made; SendTo addresses each datagram. A malformed configured address makes
       // IPAddress.Parse throw, which UpdateTransceiver catches.
       if (!_useSerialPort && _transceiverEndpoint == null) {
         _transceiverEndpoint = new IPEndPoint(IPAddress.Parse(AppState.AppSettings.SkyGuardTransceiverAddress), 2000);
         _transceiverConnection = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
       }
     }
     /// <summary>
     /// Clearing the endpoint makes the next open rebuild it from the current settings. Errors from
     /// Close are swallowed.
     /// </summary>
     private static void CloseNetworkSockets() {
       if (_transceiverConnection != null) {
         try {
           _transceiverConnection.Close();
           _transceiverConnection = null;
           _transceiverEndpoint = null;
         } catch {  /*we don't care about errors while disposing*/ }
       }
     }

     /// <summary>
     /// The serial path looks up the active device again on each call. The UDP path opens the
     /// socket itself if it is closed.
     /// </summary>
     public static void SendUpdateMessage(bool logIt) {
       if (_useSerialPort) {
         AdsbController skyguard = AdsbController.GetActiveDevice();
         ChangeUpdateState(UpdateStateENUM.Step3_UpdatedDataSent, logIt);
         skyguard._adsbDevice.SerialPort.WriteBytes(_updateBytes);
         return;
       }
       OpenNetworkSockets();
       // Both the serial and the UDP path reach Step3, so an ACK can move the state to Step4.
       ChangeUpdateState(UpdateStateENUM.Step3_UpdatedDataSent, logIt);
       _transceiverConnection.SendTo(_updateBytes, _updateBytes.Length, SocketFlags.None, _transceiverEndpoint);
     }

     public static void SkyGuardTwxACKReceived(byte[] bytes) {
       long rightNow = Time.ApplicationTime.Milliseconds;
       // Throttles logging to one ACK per 100 ms. For example, if the last logged ACK was at 1000
       // ms, an ACK at 1050 is not logged and one at 1120 is. State promotion below runs for every
       // ACK.
       long timeout = _ackTimeout.Milliseconds + 100;
       if (rightNow >= timeout) {
         _ackTimeout = Time.ApplicationTime;
         Log.Info("ACK received on current state: ", UpdateState);
       }
       // Only Step3 promotes, so an ACK before the message was sent, or after success, changes
       // nothing.
       if (UpdateState == UpdateStateENUM.Step3_UpdatedDataSent) ChangeUpdateState(UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess, true);
     }

     private static void ChangeUpdateState(UpdateStateENUM tmpUpdateState, bool logIt) {
       if (logIt) Log.Info("Transceiver update state change: ", tmpUpdateState);
       UpdateState = tmpUpdateState;
     }

     public static void SkyGuardTwxDataReceived(byte[] bytes) {
       // Reports of any other length are ignored and CurrentTransceiverState keeps its old values.
       // Offsets: 5 id, 6 comm fail, 7 tx enable, 8 ident, 9 emergency, 10–17 N-number, 18–21
       // squawk, 22–24 transponder code.
       if (bytes.Length == 25) {
         /* values are all ASCII encoded */
         int msgID = bytes[5];
         int CommFail = bytes[6];
         byte TxEnable = bytes[7];
         // Any non-zero value counts as enabled, but values above 1 are also warned about below.
         CurrentTransceiverState.TransmitterEnabled = TxEnable != 0;
         bool Ident = bytes[8] == 1;
         bool Emergency = bytes[9] == 1;
         CurrentTransceiverState.NNumber = System.Text.Encoding.ASCII.GetString(bytes, 10, 8);
         CurrentTransceiverState.SquawkCode = System.Text.Encoding.ASCII.GetString(bytes, 18, 4);
         // Each byte is rendered with "X2", so every byte gives two hex digits. For example
         // 0x0A,0xBC,0x01 becomes "0ABC01".
         CurrentTransceiverState.TransponderCode = bytes[22].ToString("X2") + bytes[23].ToString("X2") + bytes[24].ToString("X2");
         // A TxEnable of exactly 1 is the only value that logs nothing.
         if (TxEnable > 1) {
           Log.WarnLimited(StringLookup.Lookup(239335), TxEnable, msgID, CommFail,
             Ident, Emergency, CurrentTransceiverState.NNumber, CurrentTransceiverState.SquawkCode, CurrentTransceiverState.TransponderCode);
         } else if (TxEnable == 0) {
           Log.WarnLimited(StringLookup.Lookup(237881), msgID, CommFail,
             Ident, Emergency, CurrentTransceiverState.NNumber, CurrentTransceiverState.SquawkCode, CurrentTransceiverState.TransponderCode);
         }
       }
     }


     /// <summary>
     /// Builds a 20-byte payload: fixed bytes at 0–1, the transponder code at 2–4 (six hex digits
     /// give three bytes), the N-number space-padded to 8 at 5–12 ("N12" becomes "N12     "), the
     /// squawk padded to 4 at 13–16, tx enable at 17, a fixed 0x11 at 18 and ident at 19. Empty
     /// fields stay zero.
     /// </summary>
     public static void PrepareSkyGuardUpdateMsgVer1(AdsbTransceiverState state, bool sendIdent) {
       byte[] bcdts = new byte[20];
       bcdts[0] = 0x99;
       bcdts[1] = 0x31;

       byte[] bytes = GetBytesFromHexString(state.TransponderCode);
       if (bytes.Length > 0)
         bytes.CopyTo(bcdts, 2);
       if (!string.IsNullOrEmpty(state.NNumber))
         Encoding.ASCII.GetBytes(state.NNumber.PadRight(8, Convert.ToChar(" "))).CopyTo(bcdts, 5);
       if (!string.IsNullOrEmpty(state.SquawkCode))
         Encoding.ASCII.GetBytes(state.SquawkCode.PadRight(4, Convert.ToChar(" "))).CopyTo(bcdts, 13);
       if (state.TransmitterEnabled)
         bcdts[17] = 0x01;
       else
         bcdts[17] = 0x00;
       bcdts[18] = 0x11;
       if (sendIdent)
         bcdts[19] = 0x01;
       else
         bcdts[19] = 0x00;
       _updateBytes = MessageEncoder.EncodeButNoInternalEscapesCauseOfSkyguardBug(bcdts);
     }

     /// <summary>
     /// BitConverter separates bytes with dashes, e.g. "0A-BC-01", so this output is not the format
     /// GetBytesFromHexString reads.
     /// </summary>
     public static string GetHexStringFromByteArray(byte[] bytes) {
       return BitConverter.ToString(bytes);
     }

     /// <summary>
     /// Reads two digits per byte: "0ABC01" gives 0x0A, 0xBC, 0x01. An odd length drops the last
     /// digit, and a non-hex character makes Convert.ToByte throw. Null or empty gives an empty
     /// array, which the message builder skips.
     /// </summary>
     public static byte[] GetBytesFromHexString(string hex) {
       if (string.IsNullOrEmpty(hex))
         return new byte[0];
       byte[] bytes = new byte[hex.Length / 2];
       for (int index = 0; index < hex.Length / 2; index++) {
         string cap = hex.Substring(index * 2, 2);
         bytes[index] = Convert.ToByte(cap, 16);
       }
       return bytes;
     }
   }
}
