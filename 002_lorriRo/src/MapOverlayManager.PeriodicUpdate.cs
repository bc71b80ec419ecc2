/*
 * Runs the map manager's periodic refresh. RunPeriodicUpdate, driven by a ThreadLoop, checks in
 * turn the radar flag, pending refresh requests, an elapsed-time threshold, open dialogs and the
 * ADS-B link. It then refreshes data files through RefreshDataFiles and radar images through
 * Radar, and finally schedules status messages and a state save. IsBusy and IsFetching are set for
 * the length of that work. IsBackgroundUpdateRunning stops StartBackgroundUpdate from launching a
 * second updater until OnBackgroundUpdateFinished clears it. Most nested classes hold captured
 * values behind parameterless methods, several of which are passed as Action delegates to
 * Platform.Instance or Lock.Execute.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Elevations;
using static lorriRo.IntegerFloats;
using lorriRo.MapLayers;
using static lorriRo.MET;
using lorriRo.SerialDevices;

internal partial class MapOverlayManager
{
    /// <summary>
    /// Returns false only when transmission is active, an active device instance exists and the
    /// controller reports a UDP connection. In every other combination, including no active
    /// transmission or a null ActiveInstance, it returns true. RunPeriodicUpdate uses a false
    /// result to skip a non-pending refresh.
    /// </summary>
    public bool IsAdsbLinkActive
    {
        get
        {
            bool AdsbTransmit;
            if (AdsbDevice.IsTransmissionActive)
            {
                if (AdsbDevice.ActiveInstance == null)
                {
                    return true;
                }
                AdsbTransmit = AdsbController.Instance.ConnectionStatus != AdsbController.ConnectionStatusENUM.UDP;
            }
            else
            {
                AdsbTransmit = true;
            }
            return AdsbTransmit;
        }
    }

    /// <summary>
    /// Set to true for the duration of the try block in RunPeriodicUpdate and cleared in its
    /// finally, so it also drops back to false when that block returns early or throws.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            return this.busyFlag;
        }
        private set
        {
             this.busyFlag = value;
        }
    }

	/// <summary>
	/// Only raises a flag. The next RunPeriodicUpdate pass that gets past the radar and
	/// refresh-request checks consumes it and calls AppCore.SetPortraitSync(true) exactly once.
	/// </summary>
	public void RequestRefresh()
	{
		this.isPortrait = true;
	}

	/// <summary>
	/// Each guard returns silently, so a pass does nothing unless radar is disabled, no map refresh
	/// is requested and the elapsed-time check reaches 12000. A pending auto refresh skips the
	/// dialog and ADS-B checks, but an open PageEditor blocks the pass even then.
	/// </summary>
	private void RunPeriodicUpdate(ThreadLoop loop)
	{
		if (!this.IsRadarEnabled)
		{
			if (!AppState.MapEventRouter.IsRefreshRequested)
			{
				// The flag is cleared before the call, so repeated RequestRefresh calls collapse
				// into a single SetPortraitSync(true).
				if (this.isPortrait)
				{
					this.isPortrait = false;
					AppCore.SetPortraitSync(true);
				}
				if (this.GetElapsedTime().Milliseconds >= 12000L)
				{
					if (!this.IsAutoRefreshPending)
					{
						if (AppServices.AppSettings.OpenDialog != null && AppServices.AppSettings.OpenDialog.Visible)
						{
							return;
						}
						if (!this.IsAdsbLinkActive)
						{
							return;
						}
					}
					if (!PageEditor.IsOpen)
					{
						this.IsAutoRefreshPending = false;
						if (this.isInitialized)
						{
							this.isInitialized = false;
						}
						bool managedWindsLoadWasUpdated = false;
						bool dataFilesUpdated = false;
						try
						{
                            this.IsBusy = true;
							// The pending flag is cleared whether or not the refresh succeeded, so
							// a failed refresh is not retried until something sets the flag again.
							if (this.IsDatabaseUpdatePending)
							{
								dataFilesUpdated = this.RefreshDataFiles(ref managedWindsLoadWasUpdated);
								if (dataFilesUpdated)
								{
									Time.TrySynchOnlineUtcTime(1);
									AppCore.SetPortraitSync(false);
									lorriRo.Winds.Database.Instance.UpdateDataFiles();
									lorriRo.Winds.Database.LastUpdateTime = Time.UtcNow;
									Suas.LoadMets();
									LastUpdateTime2 = Time.UtcNow;
								}
								else
								{
                                    AppState.MapEventRouter.MessageView.AddMessage(5.0, StringTable.Lookup(315968), 1);
								}
								this.IsDatabaseUpdatePending = false;
							}
							// Returning here still runs the finally, but it leaves IsDataRequested
							// unchanged because the assignment after the try is skipped.
							if (this.IsRadarEnabled)
							{
								return;
							}
							bool radarLoadWasUpdated = false;
							bool weatherLoadWasUpdated = false;
							// UpdateImages reports image changes through its return value and
							// weather changes through the ref flag. Only the return value advances
							// displayState and stamps the radar client's sync time.
							if (Radar.UpdateImages(ref weatherLoadWasUpdated))
							{
								this.displayState++;
								radarLoadWasUpdated = true;
								Radar.Client.TimeOfLastSynch = Time.UtcNow;
							}
							if (dataFilesUpdated || radarLoadWasUpdated)
							{
								WeatherLayer.Instance.TimeForNextQuery = Time.Zero;
								// managedWindsLoadWasUpdated carries
								// RenderingRequestState.HasFailed out of RefreshDataFiles. Winds
								// only gives the weather message, weather only gives the radar
								// message, both give the data message, each 2 seconds later, and
								// only if data was requested.
								if (managedWindsLoadWasUpdated || weatherLoadWasUpdated)
								{
									if (this.IsDataRequested)
									{
										if (!weatherLoadWasUpdated)
										{
											Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2.0), new Action(this.ShowWeatherDelayMessage));
										}
										else if (!managedWindsLoadWasUpdated)
										{
											Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2.0), new Action(this.ShowRadarDelayMessage));
										}
										else
										{
											Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2.0), new Action(this.ShowDataDelayMessage));
										}
									}
								}
								else
								{
									// The full-update timestamp is stored only when neither flag
									// is set. SaveIfNeeded(true) then runs for any data or radar
									// change.
									AppState.StateStore.LastFullWeatherUpdateTicks = Time.UtcNow.Ticks;
								}
								AppState.StateStore.SaveIfNeeded(true);
							}
						}
						finally
						{
                            this.IsBusy = false;
						}
						this.IsDataRequested = false;
					}
				}
			}
		}
	}

	/// <summary>
	/// Profiles that are licensed or have a pending subscription must pass CheckLicenseEntries
	/// first. For an inactive profile, the login call happens now and its result is applied on the
	/// next tick. Any exception, including one from the login, is logged through ErrorLimited
	/// instead of propagating.
	/// </summary>
	internal void ScheduleAircraftUpdate()
	{
		try
		{
			if (SubscriptionManager.Instance.IsLicensedProfile || SubscriptionManager.Instance.PendingSubscription != null)
			{
				if (!SubscriptionManager.Instance.CheckLicenseEntries())
				{
					return;
				}
			}
			SessionRecord profile = SubscriptionManager.Instance.CurrentProfile;
			if (!profile.IsActive)
			{
				MapOverlayManager.ViewportRefresher refresher = new MapOverlayManager.ViewportRefresher();
				refresher.Request = AccountApi.Login(profile.Name, profile.Key, profile.Comment);
				Platform.Instance.ExecuteOnNextTick(new Action(refresher.RunAircraftUpdate));
			}
		}
		catch (Exception ex)
		{
			Log.ErrorLimited(StringTable.Lookup(315991), new object[]
			{
				ex
			});
		}
	}

	/// <summary>
	/// The flag is set before Start so that a second call is refused while the first is running. If
	/// Start returns false, the flag is reset, so the result is true only when a new updater
	/// actually started.
	/// </summary>
	public bool StartBackgroundUpdate(List<string> files)
	{
		if (!this.IsBackgroundUpdateRunning)
		{
            this.IsBackgroundUpdateRunning = true;
			if (new BackgroundDataUpdater(new Action<bool, string>(OnBackgroundUpdateFinished), files).Start())
			{
				return true;
			}
            this.IsBackgroundUpdateRunning = false;
		}
		return false;
	}

	/// <summary>
	/// Runs as the updater's callback. It clears the map's mode flags, notifies TileLayer2,
	/// releases the running flag so a new update can start, and posts the message 4 seconds later
	/// through a StatusMessagePoster.
	/// </summary>
	private void OnBackgroundUpdateFinished(bool succeeded, string message)
	{
		MapOverlayManager.StatusMessagePoster poster = new MapOverlayManager.StatusMessagePoster();
		poster.Owner = this;
		poster.Message = message;
		AviationMap.Instance.modeEnabledFlags.Clear();
		TileLayer2.OnMapDataUpdated();
		this.IsBackgroundUpdateRunning = false;
		Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(4.0), new Action(poster.PostMessage));
	}

	/// <summary>
	/// Returns false at once if an update manager instance exists, a fetch is in progress or the
	/// manager is initialized. The finally still runs on that early exit: it calls StartRendering
	/// with a null Aircraft and clears IsFetching. Both results are read from the shared state
	/// object after the locked calls.
	/// </summary>
	private bool RefreshDataFiles(ref bool managedWindsLoadWasUpdated)
	{
		MapOverlayManager.RenderingRequestState state = new MapOverlayManager.RenderingRequestState();
		state.Owner = this;
		state.IsCompleted = false;
		state.HasFailed = false;
		state.Aircraft = null;
		try
		{
			if (DataUpdateManager.Instance != null || this.IsFetching || this.IsInitialized)
			{
				Log.Info(StringTable.Lookup(316324), new object[]
				{
					DataUpdateManager.Instance
				});
				return false;
			}
			this.IsFetching = true;
			Log.Info(StringTable.Lookup(316094), new object[0]);
			// Both flow steps run under DataUpdateManager.SyncRoot, so they are serialized with
			// any other code that locks on it.
			Lock.Execute(DataUpdateManager.SyncRoot, StringTable.Lookup(316128), new Action(state.RunUpdateFlow));
			// Throttles the scheduled refresh to once a minute. At application time 300 s with
			// lastPaintTime 290 s it runs and moves the next slot to 360 s, and calls before then
			// skip it.
			if (Time.ApplicationTime >= this.lastPaintTime)
			{
				this.lastPaintTime = Time.ApplicationTime + Time.FromMinutes(1.0);
				Lock.Execute(DataUpdateManager.SyncRoot, StringTable.Lookup(316151), new Action(state.RunScheduledRefresh));
			}
			Log.Info(StringTable.Lookup(316106), new object[0]);
		}
		finally
		{
			// Rendering is restarted under the same lookup key used by StopAircraftRendering, so
			// stop and start calls pair up. The aircraft instance is released only after rendering
			// has been handed it.
			AppState.Map.StartRendering(state.Aircraft, StringTable.Lookup(214408));
			if (state.Aircraft != null)
			{
				state.Aircraft.ReleaseInstance();
			}
			this.IsFetching = false;
		}
		managedWindsLoadWasUpdated = state.HasFailed;
		return state.IsCompleted;
	}

    public bool IsFetching
    {
        get
        {
            return this.fetchingFlag;
        }
        private set
        {
            this.fetchingFlag = value;
        }
    }
    
    public static bool IsDemoMode = false;
    private static int DefaultTimeoutSeconds = 76;
    
    /// <summary>
    /// Records the tick count and gives the manager a 7-second expiry before stopping rendering
    /// under the shared key.
    /// </summary>
    private void StopAircraftRendering(DataUpdateManager manager)
    {
        this.lastTickCount = Environment.TickCount;
        manager.ExpiryTime = Time.ApplicationTime + Time.FromSeconds(7.0);
        AppState.Map.StopRendering(manager, StringTable.Lookup(214408));
    }
	
	private void StartAircraftRendering(DataUpdateManager manager)
	{
		AppState.Map.StartRendering(manager, StringTable.Lookup(214408));
		// Appends a lookup suffix to the last stored status text.
		this.MessageView.AddMessage(2.0, this.lastStatusMessage + StringTable.Lookup(318762));
	}

	private void ShowMapControl()
	{
		this.MapControl.Visible = true;
	}

	/// <summary>
	/// The two prompts appear only when there is no subscription or the subscription is paid and
	/// active. The second prompt is shown only after Yes to the first. ShowDownloadCatalog runs in every case.
	/// </summary>
	private void ConfirmShutdown()
	{
		SubscriptionManager manager = SubscriptionManager.Instance;
		if (manager.Subscription == null || (manager.HasActiveSubscription && !manager.IsFreeTrial))
		{
			iMessageBox.ShowModal(null, StringTable.Lookup(318771), StringTable.Lookup(149176), iMessageBox.Buttons.OK, StringTable.Lookup(177319), "");
			iDialogResult iDialogResult = iMessageBox.ShowModal(null, StringTable.Lookup(318890), StringTable.Lookup(318861), iMessageBox.Buttons.YesNo, StringTable.Lookup(318874), StringTable.Lookup(318948));
			// Stores whether the first prompt got Yes. The second answer is recorded only after a
			// Yes, so SecondPromptAnswer is left untouched otherwise.
			this.FirstPromptAnswer = new bool?(iDialogResult == iDialogResult.Yes);
			if (iDialogResult == iDialogResult.Yes)
			{
				iDialogResult = iMessageBox.ShowModal(null, StringTable.Lookup(318957), StringTable.Lookup(318921), iMessageBox.Buttons.YesNo, StringTable.Lookup(163923), StringTable.Lookup(2132));
				this.SecondPromptAnswer = new bool?(iDialogResult == iDialogResult.Yes);
			}
		}
		AppServices.AppSettings.ShowDownloadCatalog();
        }

        private void ConfirmExitApplication()
        {
            // Yes exits the application. No continues by scheduling the startup tasks.
            if (iMessageBox.ShowModal(null, StringTable.Lookup(318943), StringTable.Lookup(318686), iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
            {
                Platform.Instance.ExitApplication(null, null);
            }
            else
            {
                this.ScheduleStartupTasks();
            }
            
        }
            
        private void ResetModeToDefault()
	{
		// Same effect as a ModeIndexInvoker with ModeIndex 0.
		this.RunRenderWatchdog(0);
    }

    /// <summary>
    /// The three delay messages are chosen by RunPeriodicUpdate from the winds and weather flags.
    /// </summary>
    private void ShowWeatherDelayMessage()
    {
        this.MessageView.AddMessage(2.0, StringTable.Lookup(319293));
    }

    private void ShowRadarDelayMessage()
    {
        this.MessageView.AddMessage(2.0, StringTable.Lookup(319260));
    }

    private void ShowDataDelayMessage()
    {
        this.MessageView.AddMessage(2.0, StringTable.Lookup(319346));
    }

	public class CenterTargetTracker
	{
		private Coordinate position;

		public Coordinate CurrentPosition
		{
			get
			{
				return this.position;
			}
		}

		/// <summary>
		/// Only the coordinate is stored.
		/// </summary>
		public void SetPosition(Coordinate coordinate, string source)
		{
			this.position = coordinate;
		}

        public Coordinate SourcePosition;

		public Time Timestamp;

		public Point ScreenPosition;

		public int SequenceNumber;

		public Coordinate TargetPosition;

		public Point? HoverPoint;

        public Time ExpiryTime;

		public override string ToString()
		{
			return StringTable.Lookup(55953) + this.position.ToString() + StringTable.Lookup(36248);
		}
	}

	private struct RouteCrossing
	{
		/// <summary>
		/// Matches the Comparison delegate shape, so it can be passed to List.Sort. Units 5 against
		/// 12 gives a negative result, which orders the crossings ascending by Quantity._Units.
		/// </summary>
		public static int CompareByUnits(MapOverlayManager.RouteCrossing first, MapOverlayManager.RouteCrossing second)
		{
			return first.Quantity._Units.CompareTo(second.Quantity._Units);
		}

		public Scalar10 Quantity;

		public MetaDataResult Metadata;
	}

	[Serializable]
	private sealed class ActionCache
	{
		public static Action UpdateElevationAction;

		public static Action RefreshWeatherAction;

		public static Action SyncTimeAction;

		public static Action SetRenderAction;

		public static Action ClockWarningAction;

		public static Action ShutdownAction;

		public static Action SaveActiveAction;

		/// <summary>
		/// Single shared instance whose methods serve as Action targets.
		/// </summary>
		public static readonly MapOverlayManager.ActionCache Instance = new MapOverlayManager.ActionCache();

		/// <summary>
		/// Sets every altitude holder to the terrain elevation at the current GPS location and
		/// zeroes AGL. It then registers a GPS update with zero speed and zero angle, which places
		/// the aircraft at ground level.
		/// </summary>
		internal void UpdateAltitudes()
		{
			Altitude elevation = ElevationService.Instance.GetElevation(0, true, AppState.Gps.Location);
			AppState.Gps.SetAltitude(new Altitude?(elevation), Time.ApplicationTime);
			AppState.AircraftStatus.Altitude = elevation;
			AppState.AircraftStatus.Altitude_Displayed = elevation;
			AviationMap.Instance.SetAirplaneAltitude(elevation);
			AppState.AircraftStatus.AGL_Displayed = Altitude.Zero;
			GPS.Instance.RegisterUpdate(AppState.Gps.Location, elevation, new Speed?(Speed.Zero), new Angle?(Angle.Zero), false, StringTable.Lookup(319312));
		}

		internal void ResetWorkspace()
		{
			AppServices.AppSettings.ShowDownloadCatalog();
		}

		internal void SynchronizeClock()
		{
			Time.SynchOnlineUtcTime();
		}

		internal void MarkStartupComplete()
		{
			AppState.IsReady = true;
		}

		internal void WarnIfClockWrong()
		{
			// The warning is logged with the current UTC time as its argument.
			if (Log.IsClockWrong())
			{
				Log.Warn(StringTable.Lookup(319320), new object[]
				{
					Time.UtcNow
				});
			}
		}

		internal void StopSession()
		{
			SketchManagerForm.OpenSketchManager();
		}

		internal void SaveActiveState()
		{
			AppState.ActiveFlightPlan.SaveActive();
		}
	}

	private sealed class DateCheckState
	{
		public DateTime ExpiryDate;

		internal void ShowExpiryMessage()
		{
			// Once the expiry date has passed, the user sees a modal and the application exits.
			// Before that date, the message shows the date in long format and the application
			// continues.
			if (Time.Now > this.ExpiryDate)
			{
				iMessageBox.ShowModal(null, StringTable.Lookup(319360), StringTable.Lookup(319034), iMessageBox.Buttons.OK);
				Platform.Instance.ExitApplication(null, null);
				return;
			}
			iMessageBox.ShowModal(null, StringTable.Lookup(318987) + this.ExpiryDate.ToLongDateString() + StringTable.Lookup(319097), StringTable.Lookup(319203), iMessageBox.Buttons.OK);
		}
	}
	
	private sealed class DeferredAction
	{
		public string ContextName;

		/// <summary>
		/// Yes clears anyDirectoryDeleted and runs ShowDownloadCatalog; No switches the map to vector mode.
		/// </summary>
		internal void PromptVectorMode()
		{
			// Both the message and the title use a generic lookup when ContextName is null and
			// embed the name otherwise.
			string str = (this.ContextName == null) ? StringTable.Lookup(317733) : (StringTable.Lookup(319219) + this.ContextName + StringTable.Lookup(319186));
			string text = (this.ContextName == null) ? StringTable.Lookup(317843) : (StringTable.Lookup(317826) + this.ContextName + StringTable.Lookup(317835));
			if (iMessageBox.ShowModal(null, str + StringTable.Lookup(317948), text, iMessageBox.Buttons.YesNo, StringTable.Lookup(317578), StringTable.Lookup(136912)) == iDialogResult.Yes)
			{
				this.Owner.anyDirectoryDeleted = false;
				AppServices.AppSettings.ShowDownloadCatalog();
			}
			else
			{
				MapModeController.SetMode(AviationMap.ModeType.Vector);
			}
		}

		public MapOverlayManager Owner;
	}

	private sealed class WaypointAssociation
	{
		public Waypoint TargetWaypoint;

		internal void DisassociateWaypoint()
		{
			this.TargetWaypoint.Disassociate();
		}
	}

	private sealed class AirportAssociation
	{
		public lorriRo.Airport.SearchResult AirportResult;

		public MapOverlayManager.CustomLocationAssociation Context;

		internal void AssociateAirport()
		{
			// Works only if Context and its Association are set, because the target waypoint is
			// reached through that chain. The navaid, fix and custom-location variants follow the
			// same pattern.
			this.Context.Association.TargetWaypoint.AssociateToAirport(this.AirportResult.Airport);
		}
	}

	private sealed class NavaidAssociation
	{
		public lorriRo.NavDB.NavaidInfo.SearchResult NavaidResult;

		public MapOverlayManager.CustomLocationAssociation Context;

		internal void AssociateNavaid()
		{
			this.Context.Association.TargetWaypoint.AssociateToNavaid(this.NavaidResult.Navaid);
		}
	}

	private sealed class FixAssociation
	{
		public lorriRo.NavDB.FixInfo.SearchResult FixResult;

		public MapOverlayManager.CustomLocationAssociation Context;

		internal void AssociateFix()
		{
			this.Context.Association.TargetWaypoint.AssociateToFix(this.FixResult.Fix);
		}
	}

	private sealed class CustomLocationAssociation
	{
		public CustomLocation Location;

		public MapOverlayManager.WaypointAssociation Association;

		internal void AssociateCustomLocation()
		{
			this.Association.TargetWaypoint.AssociateToCustomLocation(this.Location);
		}
	}

	private sealed class FocalLocationSetter
	{
		public Coordinate FocalPoint;

		internal void ApplyFocalLocation()
		{
			AviationMap.Instance.SetFocalLocation(this.FocalPoint);
		}
	}

	private sealed class FlightPlanLoader
	{
		public FlightPlan LoadedPlan;

		public MapOverlayManager Owner;

		internal void LoadActivePlan()
		{
			try
			{
				// On failure the error text is shown over the owner's main form and LoadedPlan
				// keeps its previous value.
				this.LoadedPlan = FlightPlan.LoadActive();
			}
			catch (Exception ex)
			{
				iMessageBox.ShowModal(this.Owner.MainForm, StringTable.Lookup(317594) + ex.Message, StringTable.Lookup(43621), iMessageBox.Buttons.OK);
			}
		}
	}

	private sealed class ModeIndexInvoker
	{
		public int ModeIndex;

		public MapOverlayManager Owner;

		internal void InvokeModeChange()
		{
			// Carries the index so that RunRenderWatchdog can run later through a parameterless
			// Action.
			this.Owner.RunRenderWatchdog(this.ModeIndex);
		}
	}

	private sealed class ViewportRefresher
	{
		public SessionInfo Request;

		internal void RunAircraftUpdate()
		{
			// A request with an owner makes that owner the current profile and switches to it
			// unless the subscription has expired, then saves and rechecks license entries.
			// Without an owner, the profile is cleared only when the request is neither operable
			// nor pending.
			if (this.Request.HasOwner)
			{
				SubscriptionManager.Instance.CurrentProfile = this.Request.Owner;
				if (!SubscriptionManager.Instance.IsExpired)
				{
					SubscriptionManager.Instance.SwitchProfile(null, this.Request.Owner);
				}
				SubscriptionManager.Instance.SaveDefault();
				SubscriptionManager.Instance.CheckLicenseEntries();
				return;
			}
			if (!this.Request.IsOperable && !this.Request.IsPending)
			{
				SubscriptionManager.Instance.CurrentProfile = null;
				SubscriptionManager.Instance.SaveDefault();
			}
		}
	}

	private sealed class StatusMessagePoster
	{
		public string Message;

		public MapOverlayManager Owner;

		internal void PostMessage()
		{
			// Posts the stored text with 7.0 as the first AddMessage argument.
			this.Owner.MessageView.AddMessage(7.0, this.Message);
		}
	}

	private sealed partial class RenderingRequestState
	{
		/// <summary>
		/// Passed to StartRendering and released in RefreshDataFiles' finally.
		/// </summary>
		public DataUpdateManager Aircraft;

		/// <summary>
		/// Returned by RefreshDataFiles as its success result.
		/// </summary>
		public bool IsCompleted;

		/// <summary>
		/// Copied into RunPeriodicUpdate's managedWindsLoadWasUpdated flag.
		/// </summary>
		public bool HasFailed;

		public MapOverlayManager Owner;
	}
}
