/*
 * Tracks whether an ADS-B receiver is present and how long ago it delivered a tower message. It
 * raises one informational alert while that signal is idle or lost. The nested updater owns the
 * single alert instance and asks it for a severity on each pass. That check reads the device's
 * last message time under a lock on the device and sorts the gap against two thresholds. State,
 * thresholds and timing are static, so the header and detail text show whatever the last check
 * stored.
 */
namespace lorriRo.Alerting
{
using System;
using System.Text;
using System.Collections.Generic;

using Pair = System.Collections.Generic.KeyValuePair<string, string>;
using lorriRo.Adsb;
using lorriRo.Application;
using static lorriRo.Application.Settings;

public class AdsbAlert : Alert
{
	/// <summary>
	/// Manages only the alert instance it creates; the base hooks for creating or updating alerts
	/// from items throw, because this alert has no items.
	/// </summary>
	public class Updater : AlertUpdater
	{
		public readonly AdsbAlert AlertInstance;

		public static Updater Instance { get; private set; }
		
		public Updater()
			: base(AlertType.Adsb)
		{
			// Instance ends up pointing at the most recently constructed updater.
			Instance = this;
			AlertInstance = new AdsbAlert();
		}

		protected override Alert CreateNewAlert(object activeAlertItem, object context)
		{
			throw new Exception(String.Format("Attempted to create an adsb alert with (unexpectedly) non-null active alert item: {0} ; and context of {1}; not-permitted for adsb alerts", activeAlertItem, context));
		}

		protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
		{
			throw new Exception(String.Format("Attempted to update an adsb alert - this is not permitted! baseAlert: {0} alert: {1}", baseAlert, alertItem));
		}

		protected override void UpdateActiveAlerts()
		{
			var result = AlertInstance.UpdateSeverity();

			// Idle or lost gives Inform, which is above Ignore. The alert is added only when none
			// is active, but the activation delay is passed on every pass.
			if (AlertInstance.Severity > AlertSeverity.Ignore)
			{
				if (!this.HasActiveAlerts)
				{
					AddActiveAlert(AlertInstance);
				}
				AlertInstance.OnActive(ActivationDelay);
				return;
			}

			// Removing index 0 until nothing is left clears every active alert once the signal is
			// live again, absent or has no device.
			while (HasActiveAlerts)
			{
				RemoveActiveAlert(0);
			}
		}


	}

	public enum AdsbSignalState
	{
		NoDevice,
		NoSignal,
		Live,
		Idle,
		Lost
	}

	private static AdsbSignalState _SignalState;
	public static AdsbSignalState SignalState
	{
		get { return _SignalState; }
		set
		{
			// Assigning the current state again does nothing, so the log records only transitions.
			if (_SignalState == value)
			{
				return;
			}
			
			Log.Info("Adsb Alert Status " +_SignalState+" -> "+value);
			_SignalState = value;
		}
	}

	public static Time IdleTimeThreshold = Time.FromMinutes(1);
	public static Time SignalLostTimeThreshold = Time.FromMinutes(5);

	public static Time LastMessageTime = Time.Null;
	public static Time TimeSinceLastSignalReceived = Time.Null;

	private static AdsbDevice _AdsbDevice;

	public static AdsbDevice AdsbDevice
	{
		get
		{
			// The hardware reference is kept once found; while it is null, each access asks the
			// system initializer again.
			if (_AdsbDevice == null)
			{
				_AdsbDevice = SystemInitializer.Instance.AdsbHardware;
			}
			return _AdsbDevice;
		}
	}

	public AdsbAlert()
		: base(null, AlertType.Adsb)
	{
	}

	protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
	{
		var adsb = UpdateSignalState();

		// Example: a last message 90 seconds ago is Idle and gives Inform; at 30 seconds it is
		// Live and ends as Ignore.
		switch (adsb)
		{
		case AdsbSignalState.Idle:
		case AdsbSignalState.Lost:
			return AlertSeverity.Inform;
		}

		if (this.IsActive == false)
		{
			OnStale();
		}

		//
		// Reset acknowledgment while the signal is neither idle nor lost
		//
	
		if (this.IsAcknowledged)
		{
			this.IsAcknowledged = false; // reset it immediately
		}

		return AlertSeverity.Ignore;
	}

	public static AdsbSignalState UpdateSignalState()
	{
		SignalState = DetermineSignalState();
		return SignalState;
	}

	private static AdsbSignalState DetermineSignalState()
	{
		// Reports no device when no wifi brand is selected, when the hardware or its serial port
		// is missing, or when the GPS says ADS-B NMEA is active.
		if (AppState.AppSettings.SelectedWifiDevice == default(Wifi.Brand))
		{
			return AdsbSignalState.NoDevice;
		}

		var device = AdsbDevice;
		if (device == null || device.SerialPort == null)
		{
			return AdsbSignalState.NoDevice;
		}

		if (GPS.Instance.IsAdsbNmeaActive)
		{
			return AdsbSignalState.NoDevice;
		}

		// Reads the last tower message time and classifies it while holding a lock on the device
		// object.
		Lock.Execute(device, "AdsbAlert.UpdateSignalState", () =>
		{
			LastMessageTime = device.GetLastTowerMessageDateTime();
			SignalState = GetSignalState_Adsb();
		});
		return SignalState;
	}

	private static AdsbSignalState GetSignalState_Adsb()
	{
		var lastMsgTimeMillis = LastMessageTime.Milliseconds;

		//
		// no message received yet
		//
		if (lastMsgTimeMillis < 0)
		{
			// A negative millisecond value means no message yet, and the elapsed time is cleared.
			TimeSinceLastSignalReceived = Time.Null;
			return AdsbSignalState.NoSignal;
		}


		//
		// get current signal status
		//
		TimeSinceLastSignalReceived = Time.ApplicationTime - LastMessageTime;
		// Under 1 minute is Live, under 5 minutes is Idle, and anything longer is Lost; 4 minutes
		// 59 seconds is still Idle.
		if (TimeSinceLastSignalReceived < IdleTimeThreshold)
		{
			return AdsbSignalState.Live;
		}

		if (TimeSinceLastSignalReceived < SignalLostTimeThreshold)
		{
			return AdsbSignalState.Idle;
		}

		return AdsbSignalState.Lost;
	}

	public override string GetHeaderText()
	{
		switch (SignalState)
		{
			case AdsbSignalState.NoSignal: return "WARNING: No ADS-B signal received";
			case AdsbSignalState.Live: return "ADS-B signal received as expected";
			case AdsbSignalState.Idle: return "ADS-B signal has been idle part of the day";
			case AdsbSignalState.Lost: return "WARNING: Lost ADS-B signal (no messages received)";
		}

		return "No device recognized";
	}

	/// <summary>
	/// One builder is shared by all instances and emptied by setting Length to zero before each
	/// use.
	/// </summary>
	private static StringBuilder _Builder = new StringBuilder(400);

	protected override string _GetDetailedText()
	{
		var type = SignalState;
		switch (type)
		{
			case AdsbSignalState.NoSignal: return "No ADS-B signal received yet";
			case AdsbSignalState.NoDevice: return "No ADS-B device found";
		}

		_Builder.Length = 0;
		_Builder.AppendLine(GetHeaderText());
		_Builder.AppendLine();
		// Example: 90000 ms prints "90 seconds ago", while 420000 ms is past five minutes and
		// prints "7 minutes ago"; integer division drops the remainder.
		if (TimeSinceLastSignalReceived.Milliseconds < 5*60*1000)
		{
			_Builder.AppendLine("Last message received " + TimeSinceLastSignalReceived.Milliseconds/1000 + " seconds ago");
		}
		else
		{
			_Builder.AppendLine("Last message received " + TimeSinceLastSignalReceived.Milliseconds/60000 + " minutes ago");
		}


		return _Builder.ToString();
	}

}

}
