/*
 * Tracks this device's subscription state, keeps it in a checksummed settings file, and runs a
 * timed evaluation mode that can shut the app down. CheckTrialStatus is the entry point: it asks
 * the server for a device record when needed and shows trial or renewal reminders. It then starts
 * a chain of after-paint, thread and next-tick callbacks that ends in CheckForcedShutdown and
 * ShowSubscriptionPrompt, which may start the countdown timer. The countdown is kept in static
 * fields and in AppState.DisplayState (NLMsecElapsed, TicksOfLastForcedShutdown), so it carries
 * across restarts. The lazily loaded singleton holds the current SessionRecord and DeviceProfile.
 * SaveToFile, Load and IsLocalDataCurrent agree on one file layout: a checksum line, then the
 * profile body.
 */
using System;
using System.IO;
using System.Text;
using lorriRo;
using Application = lorriRo.Application;
using lorriRo.Data;
using lorriRo.Forms;

internal class SubscriptionManager
{
	/// <summary>
	/// Earliest application time for the next expiry reminder; Time.Zero makes the first check due
	/// at once.
	/// </summary>
	static Time NextReminderTime = Time.Zero;
	/// <summary>
	/// Starts at int.MinValue so the first computed day count always differs and a reminder is
	/// always due.
	/// </summary>
	static int LastDaysRemaining = int.MinValue;

	const String trialSuccessTitle = "Existing Trial Subscription Found";

	const String freeDemoMsg1 = "Welcome to lorriRo GPS!  You have just attached to an existing 30-day trial for this device, which has {0} days remaining.";

	const String freeDemoErrorTitle = "Trial Subscription - Failed";
	const String freeDemoErrorMsg2 = "lorriRo failed to communicate with Server, and so cannot obtain permission for a Trial Subscription for you.";

	const String freeDemoMsgTitle = "Welcome to lorriRo GPS!   (30-Day Free Trial)";
	const String freeDemoMsg2 = "You have just started your lorriRo GPS 30-day trial IFR subscription, during which you will have access to all available features, including IFR data.\n\nUpon completion of this free trial, you will be required to obtain a paid subscription to continue using lorriRo GPS.\n\nIf you have already purchased a subscription, please select \"Register / Subscribe\" from the Main Menu.";

	// Subscription nearing expiration
	const String subExpireWarningTitle = "Subscription Nearing Expiration";
	const String subExpireWarningMsg = "Your {0}subscription expires in {1} {2}.";

	const String subExpiredRenewalTitle = "Subscription Required";
	const String subExpiredRenewalMsg = "Your{0} subscription has expired.  Would you like to obtain a full subscription now?";

	const String tooSoon = "No Subscription - Too Soon to Run";
	const String tooSoonMsg = "Without a subscription, you may only evaluate lorriRo GPS for 10 minutes, every hour.  It is too soon for you to run lorriRo again.\n\nYou must wait for another '{0}' before starting your next 10-minute evaluation session.\n\n";
	const String shutdownErrorTitle = "Server Authorization Failed - Check Connections";
	const String shutdownErrorMsg = "Thanks for trying lorriRo GPS.  Your free evaluation period has ended.  We are unable to reach our servers at this time.  Please make sure you are connected to the Internet and we will enable a 10-Minute Evaluation Mode, or you could purchase a subscription and gain full access to the lorriRo GPS app.";

	const String freeDemoExpiredTitle = "Trial Expired - Subscription Required";
	const String freeDemoExpiredMsg = "Thanks for trying lorriRo GPS.  Your free evaluation period has ended, but we have enabled a 10-Minute Evaluation Mode so you may continue to evaluate lorriRo GPS app.\n\nWould you like to subscribe now and gain full access to the app?  It’s Simple.";

	const String subscriptionExpiredTitle = "Subscription Expired - Renewal Required";
	const String subscriptionExpiredMsg = "Thank you for being a valued lorriRo GPS customer.  Your subscription has expired, but we have enabled a 10-Minute Evaluation Mode so you may continue to use lorriRo GPS app for short intervals.\n\nWould you like to re-subscribe now and regain full access to the app?  It’s Simple.";
	const String NLenforcerTitle = "No Subscription - Shutting Down";
	const String NLenforcerMsg = "{0}  You were granted 10-minutes of free use of lorriRo, and now it will be shut down.\n\nRestarting lorriRo without a subscription requires an active internet connection.";

	/// <summary>
	/// Set by CheckForcedShutdown on a restart within the wait window; when non-empty,
	/// EndEvaluation shows the too-soon message instead of recording a new forced shutdown.
	/// </summary>
	static String TooSoonString = null;

	/// <summary>
	/// Reset to false at the start of CheckTrialStatus; nothing in this class sets it to true.
	/// </summary>
	public static bool isRunning = false;

	/// <summary>
	/// Latched true after the server accepts the device, so VerifyDevice and ShowSubscriptionPrompt
	/// short-circuit afterwards.
	/// </summary>
	static bool DeviceVerified = false;

	/// <summary>
	/// True until the first subscription prompt closes; while true, ApplyEvaluationTimer subtracts
	/// the persisted elapsed time so a restart resumes the countdown instead of granting a full
	/// budget.
	/// </summary>
	static bool EvaluationRestorePending = true;

	/// <summary>
	/// Remaining evaluation budget, counted down by the timer; StartEvaluationTimer resets it to 10
	/// minutes before the timer exists.
	/// </summary>
	static Time TmrIntervalMsecRemaining = Time.FromMinutes(12);

	/// <summary>
	/// Re-entrancy guard so one tick handler runs at a time.
	/// </summary>
	static bool TmrInUse = false;

	public const bool SupportsOffline = true;

	/// <summary>
	/// Written as the first line of the saved body; a file with another version is still read, then
	/// rewritten by ReadProfile.
	/// </summary>
	public const int ProtocolVersion = 1102;

	/// <summary>
	/// Created once by StartEvaluationTimer with a 20000 ms interval; ApplyEvaluationTimer and
	/// StopEvaluationTimer need it to exist.
	/// </summary>
	static ITimer TmrPostChk;

	static SubscriptionManager instance;

	SessionRecord profile;

	DeviceProfile account;

	/// <summary>
	/// Name given to a freshly built default profile; seeded from the loaded profile in Instance.
	/// </summary>
	public static string pendingProfileName;

	/// <summary>
	/// Raw settings text last read from disk, attached to warning logs.
	/// </summary>
	public static string lastRawData;

	/// <summary>
	/// Set true only when a loaded file fails its checksum; it switches on the EncodeForStorage
	/// diagnostic dumps for the rest of the run.
	/// </summary>
	public static bool dataLoaded = false;

	/// <summary>
	/// Text last read or written; SaveToFile skips the disk write when the new text equals it.
	/// </summary>
	static string lastSavedData;

	public static int listenPort = 10001;

	/// <summary>
	/// Filled by ReadProfile from the file's first body line through TryParse.
	/// </summary>
	public int protocolVersion = 1102;

	/// <summary>
	/// Private, so instances come only from Load and ReadProfile.
	/// </summary>
	private SubscriptionManager()
	{
	}

	public static void CheckTrialStatus()
	{
		isRunning = false;
		try
		{
			SubscriptionManager manager = Instance;
			// CanRun(false) reduces to IsExpired, which is the subscription's IsUsable flag, so
			// this branch runs when there is no subscription or it is not usable.
			if (!manager.CanRun(false))
			{
				if (manager.Subscription == null || !manager.Subscription.IsUsable)
				{
					// ResolveSubscription returns Accepted at once when the account already has a
					// Location; it contacts the server only otherwise.
					if (manager.ResolveSubscription() == ServiceResult.CommunicationsFailed)
					{
						iMessageBox.ShowModal(null, StringTable.Lookup(198116), StringTable.Lookup(197646), iMessageBox.Buttons.OK);
					}
					else if (manager.CurrentAccount.Location != null && !manager.CurrentAccount.Location.PrimaryRecord.IsCurrent)
					{
						// Whole days from the location's Age, truncated toward zero: 12.9 days
						// gives 12.
						int daysRemaining = (int)manager.CurrentAccount.Location.Age.TotalDays;
						if (manager.IsFreeTrial)
						{
							// Clearing the profile and saving makes WriteProfile's read of
							// CurrentProfile build and persist a fresh default profile.
							manager.CurrentProfile = null;
							manager.SaveDefault();
						}
						// The dialog with the day count appears for 29 days or fewer, the other
						// dialog otherwise; both are deferred until after the map's next paint.
						if (daysRemaining <= 29)
						{
							AviationMap.Instance.ExecuteAfterNextPaint(delegate ()
							{
								iMessageBox.ShowModal(null, string.Format(StringTable.Lookup(209333), daysRemaining), StringTable.Lookup(208941), iMessageBox.Buttons.OK);
							});
						}
						else
						{
							AviationMap.Instance.ExecuteAfterNextPaint(delegate ()
							{
								iMessageBox.ShowModal(null, StringTable.Lookup(209068), StringTable.Lookup(209885), iMessageBox.Buttons.OK);
							});
						}
					}
				}
			}

			// Runs whether or not the block above ran, so it sees any account adopted by
			// ResolveSubscription.
			if (manager.Subscription != null && manager.Subscription.IsUsable)
			{
				// Inserted into the format strings below; empty when the subscription is not a
				// draft.
				string draftLabel = manager.Subscription.IsDraft ? StringTable.Lookup(197738) : "";
				if (manager.Subscription.IsComplete)
				{
					if (iMessageBox.ShowModal(null, string.Format(StringTable.Lookup(197750), draftLabel), StringTable.Lookup(197771), iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
					{
						AppServices.AppSettings.OpenSubscriptionPage();
					}
				}
				else
				{
					// SubscriptionRemaining is the cycle's Age, truncated to whole days.
					int remainingDays = (int)manager.SubscriptionRemaining.TotalDays;
					// The smaller count wins. When GetMultiplatform returns null, otherDays stays
					// 0, so a positive count such as 20 becomes 0.
					if (manager.Subscription.IsSequenceValid)
					{
						int otherDays = 0;
						DataSubscription other = manager.Subscription.GetMultiplatform();
						if (other != null)
						{
							otherDays = (int)other.TimeLeft.TotalDays;
						}
						if (otherDays < remainingDays)
						{
							remainingDays = otherDays;
						}
					}

					// A reminder is due at 30 days or fewer when the reminder time has passed or
					// the day count changed since the last reminder.
					if (remainingDays <= 30 && (Time.ApplicationTime >= NextReminderTime || remainingDays != LastDaysRemaining))
					{
						LastDaysRemaining = remainingDays;
						string unitText = remainingDays == 1 ? StringTable.Lookup(197745) : StringTable.Lookup(62246);
						// Repeat interval: 8 hours under 5 days, otherwise 24 (3 days gives 8
						// hours). The window advances before the delayed dialog, so a reminder
						// skipped below waits for the next window or a day change.
						int hours = remainingDays < 5 ? 8 : 24;
						NextReminderTime = Time.ApplicationTime + Time.FromHours(hours);

						// Shown 9 seconds later, and dropped if a dialog, menu, catalog or popup
						// is open by then.
						Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(9), delegate ()
						{
							if (FormBase.ActiveForm is DialogBase || AppServices.AppSettings.IsMenuOpen || ComponentCatalog.IsCurrentVisible)
							{
								return;
							}
							if (FormBase.OpenPopup != null)
							{
								return;
							}
							string yesText = manager.Subscription.IsDraft ? StringTable.Lookup(198164) : StringTable.Lookup(208911);
							iMessageBox.HighlightButtonIndex = 2;
							if (iMessageBox.ShowModal(null, string.Format(StringTable.Lookup(208995), draftLabel, remainingDays.ToString(), unitText), StringTable.Lookup(208972), iMessageBox.Buttons.YesNo, yesText, StringTable.Lookup(59037)) == iDialogResult.Yes)
							{
								Platform.Instance.ExecuteOnNextTick(StringTable.Lookup(133630), new Action(AppServices.AppSettings.OpenSubscriptionPage));
								return;
							}
							// If the user declines, a placeholder profile with a draft
							// subscription older than 29 days is sent to the registration page on
							// the next tick.
							if (manager.CurrentProfile.IsPlaceholder && manager.Subscription.IsDraft)
							{
								TimeSpan age = manager.Subscription.Age;
								if (age.Days > 29)
								{
									Platform.Instance.ExecuteOnNextTick(new Action(AppServices.AppSettings.OpenRegistrationPage));
								}
							}
						});
					}
				}
			}
		}
		catch (Exception exception1)
		{
			// Any failure above is only logged, so the evaluation check below is scheduled in
			// every case.
			Log.Error(StringTable.Lookup(197857), new object[] { exception1 });
		}
		ScheduleEvaluationCheck();
	}

	/// <summary>
	/// First link of the chain: after the next paint a named thread refreshes the map event router,
	/// then hands CheckForcedShutdown to the platform's next tick.
	/// </summary>
	private static void ScheduleEvaluationCheck()
	{
		AppState.Map.ExecuteAfterNextPaint(new Action(StartEvaluationCheckThread));
	}

	private static void StartEvaluationCheckThread()
	{
		Application.ThreadHandler.CreateThread(StringTable.Lookup(197839), new Action(RunEvaluationCheck)).Start();
	}

	private static void RunEvaluationCheck()
	{
		AppState.MapEventRouter.Refresh();
		Platform.Instance.ExecuteOnNextTick(new Action(CheckForcedShutdown));
	}

	/// <summary>
	/// When IsExpired is true, any recorded forced-shutdown time is cleared (saved only if it was
	/// set) and no timer is started.
	/// </summary>
	private static void CheckForcedShutdown()
	{
		if (Instance.IsExpired)
		{
			if (AppState.DisplayState.TicksOfLastForcedShutdown != 0L)
			{
				AppState.DisplayState.TicksOfLastForcedShutdown = 0L;
				AppState.DisplayState.Save();
			}
			return;
		}

		DateTime lastShutdown = Time.CreateDateTime(AppState.DisplayState.TicksOfLastForcedShutdown, StringTable.Lookup(198435));
		DateTime now = Time.UtcNow;
		TimeSpan elapsed = new TimeSpan(now.Ticks - lastShutdown.Ticks);
		// Four hours or more since the last forced shutdown leads to the normal prompt path. A
		// sooner restart gets a 45-second budget and a subscribe offer.
		if (!(elapsed.TotalHours < 4d))
		{
			AppState.Map.ExecuteAfterNextPaint(new Action(ScheduleSubscriptionPrompt));
			return;
		}

		iMessageBox.HighlightButtonIndex = 2;
		iDialogResult result = iMessageBox.ShowModal(null, StringTable.Lookup(198457), StringTable.Lookup(198190), iMessageBox.Buttons.YesNo, StringTable.Lookup(198164), StringTable.Lookup(59037));
		// Passing 45 overwrites the remaining budget, so this restart runs 45 seconds whatever was
		// left before.
		ApplyEvaluationTimer(false, 45);
		if (result == iDialogResult.Yes)
		{
			AppServices.AppSettings.OpenSubscriptionPage();
			return;
		}

		// Minutes still to wait, rounded up by adding one and truncating: 20.5 minutes elapsed
		// gives 39.5 to wait, shown as 40.
		TimeSpan wait = TimeSpan.FromHours(1d) - elapsed;
		int minutes = (int)(wait.TotalMinutes + 1d);
		// Stored so that EndEvaluation, when the 45 seconds run out, repeats this message and
		// exits without recording a new shutdown time.
		TooSoonString = minutes.ToString() + StringTable.Lookup(62216);
		iMessageBox.ShowModal(null, string.Format(StringTable.Lookup(198245), TooSoonString) + StringTable.Lookup(196927), StringTable.Lookup(196978), iMessageBox.Buttons.OK);
	}

	private static void ScheduleSubscriptionPrompt()
	{
		AppState.Map.ExecuteAfterNextPaint(new Action(ShowSubscriptionPrompt));
	}

	private static void ShowSubscriptionPrompt()
	{
		if (DeviceVerified)
		{
			return;
		}
		// Starts or resumes the countdown before verification; seconds 0 keeps the current budget,
		// and elapsed time is restored only before the first prompt closes.
		ApplyEvaluationTimer(EvaluationRestorePending, 0);
		// A device that cannot be verified gets a message and the application exits.
		if (!VerifyDevice())
		{
			iMessageBox.ShowModal(null, StringTable.Lookup(196948), StringTable.Lookup(196798), iMessageBox.Buttons.OK);
			Platform.Instance.ExitApplication(null, null);
			return;
		}

		string title = StringTable.Lookup(198190);
		string message = StringTable.Lookup(198457);
		// For a non-draft subscription another title and message are used, and no prompt appears
		// when the account's location record is not current.
		if (!Instance.Subscription.IsDraft)
		{
			title = StringTable.Lookup(196846);
			message = StringTable.Lookup(197381);
			Log.Warn(StringTable.Lookup(196822), new object[] { Instance.Subscription, lastRawData });
			if (Instance.CurrentAccount.Location != null && !Instance.CurrentAccount.Location.PrimaryRecord.IsCurrent)
			{
				return;
			}
		}

		// The timer started above keeps running even when the prompt is skipped because a dialog,
		// menu or catalog is showing.
		if (FormBase.ActiveForm is DialogBase || AppServices.AppSettings.IsMenuOpen)
		{
			return;
		}
		if (ComponentCatalog.IsCurrentVisible)
		{
			return;
		}

		iMessageBox.HighlightButtonIndex = 2;
		iDialogResult result = iMessageBox.ShowModal(null, message, title, iMessageBox.Buttons.YesNo, StringTable.Lookup(198164), StringTable.Lookup(59037));
		// Queued for either answer, so EvaluationRestorePending is cleared after every shown
		// prompt.
		AppState.Map.ExecuteAfterNextPaint(new Action(OnSubscriptionPromptClosed));
		if (result == iDialogResult.Yes)
		{
			AppServices.AppSettings.OpenSubscriptionPage();
		}
	}

	/// <summary>
	/// Loops until the device is accepted, rejected or the user gives up; the result tested is from
	/// the last server call made.
	/// </summary>
	private static bool VerifyDevice()
	{
		if (DeviceVerified)
		{
			return true;
		}
		while (true)
		{
			// On rejection the device is looked up by id, and if the server has none a new device
			// is registered and adopted.
			ServiceResult result = AccountApi.UpdateDevice(Instance.CurrentAccount);
			if (result == ServiceResult.Rejected)
			{
				DeviceProfile existing;
				result = AccountApi.GetDevice(Instance.DeviceId, out existing);
				if (existing == null)
				{
					DeviceProfile created;
					result = AccountApi.RegisterDevice(out created);
					if (created != null)
					{
						Instance.CurrentAccount = created;
					}
				}
			}

			// Only acceptance saves the settings and latches DeviceVerified.
			if (result == ServiceResult.Accepted)
			{
				Instance.SaveDefault();
				DeviceVerified = true;
				return true;
			}

			// On a communications failure while IsExpired is false the user is asked; No returns
			// false, anything else tries again.
			if (result == ServiceResult.CommunicationsFailed && !Instance.IsExpired)
			{
				if (iMessageBox.ShowModal(null, StringTable.Lookup(197146), StringTable.Lookup(197318), iMessageBox.Buttons.YesNo) == iDialogResult.No)
				{
					return false;
				}
				continue;
			}

			// Any other result, including a communications failure while IsExpired is true, falls
			// through and the loop calls the server again without asking.
			if (result == ServiceResult.Rejected)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Posts an information message for 7 units when a draft subscription exists or IsExpired is
	/// false, then stops later calls from subtracting persisted elapsed time.
	/// </summary>
	private static void OnSubscriptionPromptClosed()
	{
		if (Instance.HasActiveSubscription || !Instance.IsExpired)
		{
			AppState.MapEventRouter.MessageView.AddMessage(StringTable.Lookup(199971), iMessageBoxIcon.Information, 7d);
		}
		EvaluationRestorePending = false;
	}

	/// <summary>
	/// The two steps run in this order, so a positive seconds value replaces any restored value:
	/// 600000 ms left with 240000 elapsed gives 360000, but seconds 45 sets 45000. The timer is
	/// enabled only when IsExpired is false.
	/// </summary>
	public static void ApplyEvaluationTimer(bool restoreElapsed, int seconds)
	{
		if (restoreElapsed && AppState.DisplayState.NLMsecElapsed > 0)
		{
			TmrIntervalMsecRemaining.Milliseconds -= AppState.DisplayState.NLMsecElapsed;
		}
		if (seconds > 0)
		{
			TmrIntervalMsecRemaining.Milliseconds = seconds * 1000;
		}
		if (!Instance.IsExpired)
		{
			TmrPostChk.Enabled = true;
		}
	}

	public static void StopEvaluationTimer()
	{
		TmrPostChk.Enabled = false;
	}

	private static void ResetEvaluationTime()
	{
		TmrIntervalMsecRemaining = Time.FromMinutes(10);
	}

	/// <summary>
	/// Each tick charges the timer interval against the budget and persists the total, so a restart
	/// can resume the countdown.
	/// </summary>
	private static void OnEvaluationTimerTick(object sender, EventArgs args)
	{
		if (TmrInUse)
		{
			return;
		}
		TmrInUse = true;
		try
		{
			// Once IsExpired is true the budget is reset and the timer stopped, without shutting
			// down.
			if (Instance.IsExpired)
			{
				ResetEvaluationTime();
				StopEvaluationTimer();
				return;
			}

			int interval = TmrPostChk.Interval;
			if (DataUpdateManager.Instance != null && !DataUpdateManager.Instance.IsSilent)
			{
				Log.Warn(StringTable.Lookup(199947), new object[0]);
				// While DataUpdateManager exists and is not silent, a tick counts half: 10000 ms
				// of a 20000 ms interval.
				interval /= 2;
			}
			TmrIntervalMsecRemaining.Milliseconds -= interval;

			// Ends only below zero: 600000 ms at 20000 ms per tick reaches exactly 0 after 30
			// ticks, and the 31st tick ends the evaluation.
			if (TmrIntervalMsecRemaining.Milliseconds < 0L)
			{
				AppState.Map.ExecuteAfterNextPaint(new Action(EndEvaluation));
				StopEvaluationTimer();
				ResetEvaluationTime();
				return;
			}

			// The final interval is not added here; EndEvaluation zeroes the total on its normal
			// path.
			AppState.DisplayState.NLMsecElapsed += interval;
			AppState.DisplayState.Save();
		}
		finally
		{
			TmrInUse = false;
		}
	}

	/// <summary>
	/// Shows the shutdown message and exits, unless IsExpired has become true, in which case the
	/// app keeps running.
	/// </summary>
	private static void EndEvaluation()
	{
		if (Instance.IsExpired)
		{
			return;
		}

		if (!string.IsNullOrEmpty(TooSoonString))
		{
			iMessageBox.ShowModal(null, string.Format(StringTable.Lookup(198245), TooSoonString) + StringTable.Lookup(200031), StringTable.Lookup(196978), iMessageBox.Buttons.OK);
		}
		else
		{
			// The word inserted depends on a non-draft subscription; with no subscription at all,
			// a separate message replaces the whole text.
			string kind;
			if (Instance.Subscription != null && !Instance.Subscription.IsDraft)
			{
				kind = StringTable.Lookup(200124);
			}
			else
			{
				kind = StringTable.Lookup(200073);
			}
			string message = StringTable.Lookup(155377) + kind + StringTable.Lookup(200092);
			if (Instance.Subscription == null)
			{
				message = StringTable.Lookup(200170);
			}

			// Records the shutdown moment and zeroes elapsed time; CheckForcedShutdown reads this
			// on the next launch to apply its 4-hour window.
			DateTime now = Time.UtcNow;
			AppState.DisplayState.TicksOfLastForcedShutdown = now.Ticks;
			AppState.DisplayState.NLMsecElapsed = 0;
			AppState.DisplayState.Save();
			iMessageBox.ShowModal(null, string.Format(StringTable.Lookup(199718), message), StringTable.Lookup(199819), iMessageBox.Buttons.OK);
		}
		Platform.Instance.ExitApplication(null, null);
	}

	/// <summary>
	/// Does nothing after the first call; the timer is not created when Platform.Instance is null,
	/// and TmrPostChk then stays null.
	/// </summary>
	public static void StartEvaluationTimer()
	{
		if (TmrPostChk != null)
		{
			return;
		}
		ResetEvaluationTime();
		if (Platform.Instance != null)
		{
			TmrPostChk = AppServices.AppSettings.CreateTimer(StringTable.Lookup(199915), 20000, new EventHandler(OnEvaluationTimerTick));
		}
	}

	/// <summary>
	/// Null while AppSettings is null. Otherwise loads on first use; Load builds a default manager
	/// on every failing path.
	/// </summary>
	public static SubscriptionManager Instance
	{
		get
		{
			if (AppServices.AppSettings == null)
			{
				return null;
			}
			if (instance == null)
			{
				Log.Info(StringTable.Lookup(199933), new object[0]);
				instance = Load();
				if (instance != null)
				{
					Log.Info(StringTable.Lookup(199888), new object[] { instance.IsFreeTrial, instance.IsExpired, instance.ProfileName, instance.DeviceId, instance.Subscription });
				}
				else
				{
					Log.Warn(StringTable.Lookup(200504), new object[0]);
				}
				// Reading ProfileName here builds a default profile when none was loaded; its name
				// is kept so later default profiles reuse it.
				if (string.IsNullOrEmpty(pendingProfileName) && !string.IsNullOrEmpty(instance.ProfileName))
				{
					pendingProfileName = instance.ProfileName;
				}
			}
			return instance;
		}
	}

	/// <summary>
	/// The getter builds a default profile when none is set, so it does not return null; assigning
	/// null makes the next read rebuild one.
	/// </summary>
	public SessionRecord CurrentProfile
	{
		get
		{
			if (profile == null)
			{
				CreateDefaultProfile();
			}
			return profile;
		}
		set
		{
			profile = value;
		}
	}

	public DeviceProfile CurrentAccount
	{
		get
		{
			return account;
		}
		// Clearing a previously set account is logged with the old value.
		set
		{
			if (account != null && value == null)
			{
				Log.Info(StringTable.Lookup(200464), new object[] { account });
			}
			account = value;
		}
	}

	public string ProfileName
	{
		get
		{
			if (CurrentProfile == null)
			{
				return "";
			}
			return CurrentProfile.Name;
		}
	}

	public string ProfileLabel
	{
		get
		{
			if (CurrentProfile == null)
			{
				return "";
			}
			return CurrentProfile.DisplayName;
		}
	}

	public bool HasActiveProfile
	{
		get
		{
			return CurrentProfile != null && CurrentProfile.IsActive;
		}
	}

	/// <summary>
	/// True only for an active profile that is not a placeholder.
	/// </summary>
	public bool IsLicensedProfile
	{
		get
		{
			if (CurrentProfile != null && !CurrentProfile.IsPlaceholder)
			{
				return CurrentProfile.IsActive;
			}
			return false;
		}
	}

	public override String ToString()
	{
		if (IsFreeTrial)
		{
			return String.Concat(new object[] { StringTable.Lookup(200549), CurrentProfile, StringTable.Lookup(200558), Subscription, StringTable.Lookup(200565), CurrentAccount, StringTable.Lookup(36248) });
		}
		// The non-trial form adds the remaining whole days, -1 when there is no subscription.
		int totalDays = (int)SubscriptionRemaining.TotalDays;
		return String.Concat(new object[] { StringTable.Lookup(200572), CurrentProfile, StringTable.Lookup(200558), Subscription, StringTable.Lookup(200565), CurrentAccount, StringTable.Lookup(200517), totalDays, StringTable.Lookup(200520) });
	}

	/// <summary>
	/// Replaces the current profile with a new default one, dropping any unsaved profile changes.
	/// </summary>
	public void RefreshProfile()
	{
		CreateDefaultProfile();
	}

	/// <summary>
	/// Without force, an active profile passes without contacting the server; retried reports
	/// whether the user was asked to retry a login.
	/// </summary>
	public bool TryValidate(bool force, out bool retried)
	{
		retried = false;
		if (!force && HasActiveProfile)
		{
			return true;
		}

		// A rejected device is replaced by a newly registered one when registration returns a
		// device.
		if (AccountApi.UpdateDevice(CurrentAccount) == ServiceResult.Rejected)
		{
			DeviceProfile created;
			AccountApi.RegisterDevice(out created);
			if (created != null)
			{
				CurrentAccount = created;
			}
		}

		if (CurrentProfile == null)
		{
			return false;
		}

		SessionInfo session;
		while (true)
		{
			// A placeholder profile without a key uses its own name as key, as
			// CreateDefaultProfile does.
			if (CurrentProfile.IsPlaceholder && string.IsNullOrEmpty(CurrentProfile.Key))
			{
				CurrentProfile.SetKey(CurrentProfile.Name);
			}
			session = AccountApi.Login(ProfileName, CurrentProfile.Key, CurrentProfile.Comment);
			if (session.HasOwner)
			{
				// The owner profile is set first, so SwitchProfile runs with no previous profile
				// and skips the detach and transfer steps.
				Instance.CurrentProfile = session.Owner;
				SwitchProfile(null, session.Owner);
				return true;
			}
			// Any answer other than No logs in again with the same profile.
			if (session.IsOperable)
			{
				retried = true;
				if (iMessageBox.ShowModal(null, StringTable.Lookup(200527), StringTable.Lookup(200641), iMessageBox.Buttons.YesNo) != iDialogResult.No)
				{
					continue;
				}
				return false;
			}
			break;
		}

		// A pending session never validates; a placeholder profile only logs, and an enabled
		// session gets a message.
		if (session.IsPending)
		{
			if (CurrentProfile.IsPlaceholder)
			{
				Log.Warn(StringTable.Lookup(200659), new object[] { DeviceId });
				return false;
			}
			if (session.IsEnabled)
			{
				iMessageBox.ShowModal(null, StringTable.Lookup(200271) + ProfileLabel + StringTable.Lookup(200369), StringTable.Lookup(200429), iMessageBox.Buttons.OK);
			}
			return false;
		}

		if (CurrentProfile == null)
		{
			return false;
		}
		// Any other outcome disables the profile and saves that state.
		CurrentProfile.IsEnabled = false;
		SaveDefault();
		if (!string.IsNullOrEmpty(pendingProfileName) && session.IsOperable)
		{
			iMessageBox.ShowModal(null, StringTable.Lookup(200403), StringTable.Lookup(198999), iMessageBox.Buttons.OK);
		}
		return false;
	}

	/// <summary>
	/// Same-named profiles need no server work and return true at once.
	/// </summary>
	public bool SwitchProfile(SessionRecord previous, SessionRecord next)
	{
		if (previous != null && previous.Name == next.Name)
		{
			return true;
		}

		// When next's server cycle does not list this device and IsUnderRequired holds, the device
		// is detached from the previous cycle, its Vendor updated to next's name, and attached to
		// next; local name lists change only on Accepted.
		if (next.Server != null && !next.Server.HasName(CurrentAccount.MacAddress) && next.Server.IsUnderRequired)
		{
			if (previous != null && previous.Server != null && AccountApi.RemoveDeviceSubscription(previous, CurrentAccount) == ServiceResult.Accepted)
			{
				previous.Server.RemoveName(CurrentAccount.MacAddress);
			}
			if (CurrentAccount.Vendor != next.Name)
			{
				CurrentAccount.Vendor = next.Name;
				AccountApi.UpdateDevice(CurrentAccount);
			}
			if (AccountApi.AttachDeviceSubscription(next, CurrentAccount) == ServiceResult.Accepted)
			{
				next.Server.AddName(CurrentAccount.MacAddress);
				iMessageBox.ShowModal(null, StringTable.Lookup(199101) + next.DisplayName + StringTable.Lookup(43156), StringTable.Lookup(199107), iMessageBox.Buttons.OK);
			}
		}

		// A failed transfer shows a message and returns false without saving.
		if ((next.Server == null || next.Server.PrimaryRecord.IsCurrent) && previous != null && previous.Server != null)
		{
			if (AccountApi.TransferSubscription(previous, next, CurrentAccount) != ServiceResult.Accepted)
			{
				iMessageBox.ShowModal(null, StringTable.Lookup(198776), StringTable.Lookup(199461), iMessageBox.Buttons.OK);
				return false;
			}
			iMessageBox.ShowModal(null, StringTable.Lookup(198694) + next.Name + StringTable.Lookup(43156), StringTable.Lookup(198687), iMessageBox.Buttons.OK);
		}

		AccountApi.ValidateLogin(next);
		SaveDefault();
		return true;
	}

	/// <summary>
	/// The account's MAC address, or a fixed looked-up string when no account exists.
	/// </summary>
	public string DeviceId
	{
		get
		{
			if (CurrentAccount == null)
			{
				return StringTable.Lookup(199428);
			}
			return CurrentAccount.MacAddress;
		}
	}

	public bool CanUseFeatures
	{
		get
		{
			// IsExpired being true implies a non-null Subscription, so IsDraft is read only when a
			// cycle exists.
			return !IsExpired || Subscription.IsDraft;
		}
	}

	/// <summary>
	/// True when there are no entries or ProcessEntries succeeds (which also saves); otherwise any
	/// leftover entries are reported by the first product name.
	/// </summary>
	public bool CheckLicenseEntries()
	{
		if (CurrentProfile.Entries.Count > 0)
		{
			AppLog.LogWarning(StringTable.Lookup(199438), new object[] { CurrentProfile.Entries.Count });
			if (CurrentProfile.ProcessEntries())
			{
				Instance.SaveDefault();
				return true;
			}
			if (CurrentProfile.Entries.Count > 0)
			{
				AppLog.LogError(StringTable.Lookup(199535), new object[] { CurrentProfile.Entries.Count, CurrentProfile.Entries[0].Product.Name });
				iMessageBox.ShowModal(null, StringTable.Lookup(199508) + CurrentProfile.Entries[0].Product.Name + StringTable.Lookup(199595), StringTable.Lookup(199343), iMessageBox.Buttons.OK);
			}
			return false;
		}
		return true;
	}

	public bool HasNoSubscription
	{
		get
		{
			// True when there is no subscription or it is a draft.
			return Subscription == null || HasActiveSubscription;
		}
	}

	public DataCycle Subscription
	{
		get
		{
			// The profile's server cycle counts only if it lists this device id; otherwise the
			// account's Location is used, or null.
			if (CurrentProfile != null && CurrentProfile.Server != null && CurrentProfile.Server.HasName(Instance.DeviceId))
			{
				return CurrentProfile.Server;
			}
			if (CurrentAccount != null && CurrentAccount.Location != null)
			{
				return CurrentAccount.Location;
			}
			return null;
		}
	}

	public DataCycle PendingSubscription
	{
		get
		{
			// Unlike Subscription, returns the profile's server cycle without checking that it
			// lists this device.
			if (CurrentProfile != null && CurrentProfile.Server != null)
			{
				return CurrentProfile.Server;
			}
			return null;
		}
	}

	public DateTime? SubscriptionStart
	{
		get
		{
			DataCycle current = Subscription;
			if (current != null)
			{
				// Returns the current cycle's EndDate, or null with no cycle.
				return new DateTime?(current.EndDate);
			}
			return null;
		}
	}

	public TimeSpan SubscriptionRemaining
	{
		get
		{
			DataCycle current = Subscription;
			if (current != null)
			{
				return current.Age;
			}
			// With no subscription callers get -1 days, so day counts come out as -1.
			return TimeSpan.FromDays(-1d);
		}
	}

	public bool IsExpired
	{
		get
		{
			DataCycle current = Subscription;
			if (current == null)
			{
				// No subscription counts as false; otherwise the cycle's IsUsable flag is
				// returned.
				return false;
			}
			return current.IsUsable;
		}
	}

	public bool IsFreeTrial
	{
		get
		{
			DataCycle current = Subscription;
			if (current == null)
			{
				// No subscription counts as a free trial; otherwise the cycle's IsComplete flag.
				return true;
			}
			return current.IsComplete;
		}
	}

	public bool CanAccessData
	{
		get
		{
			return HasDataAccess;
		}
	}

	public bool HasDataAccess
	{
		get
		{
			// Access needs a cycle that is a draft or has IFR pending.
			DataCycle current = Subscription;
			if (current == null)
			{
				return false;
			}
			if (current.IsDraft)
			{
				return true;
			}
			if (current.IsIfrPending)
			{
				return true;
			}
			return false;
		}
	}

	public static bool LocalDataExists()
	{
		return Utilities.Paths.FileExists(Constants.userSettingsDir);
	}

	/// <summary>
	/// A missing file counts as current. Otherwise the body after the first line, plus the encoded
	/// MAC on its own line, is checksummed and compared with that first line; a mismatch or any
	/// exception gives false.
	/// </summary>
	public static bool IsLocalDataCurrent(string macAddress)
	{
		try
		{
			if (!LocalDataExists())
			{
				return true;
			}
			string text = Utilities.Streams.ReadAllText(Constants.userSettingsDir);
			// Reading here also replaces lastRawData and lastSavedData.
			lastRawData = text;
			lastSavedData = text;
			StringReader reader = new StringReader(text);
			string storedChecksum = reader.ReadLine();
			StringBuilder builder = new StringBuilder();
			StringWriter writer = new StringWriter(builder);
			writer.Write(reader.ReadToEnd());
			reader.Close();
			writer.Close();
			string encodedAddress = SessionRecord.Encode(macAddress);
			builder.AppendLine(encodedAddress);
			string checksum = JsonObject.NormalizeChecksum(builder.ToString(), StringTable.Lookup(199315));
			if (storedChecksum == checksum)
			{
				return true;
			}
		}
		catch (Exception exception1)
		{
			Log.Error(StringTable.Lookup(199398), new object[] { macAddress, exception1 });
		}
		return false;
	}

	/// <summary>
	/// Any path that does not return a parsed manager (missing file, mismatch, exception) ends by
	/// building a default manager and saving it over the settings file.
	/// </summary>
	private static SubscriptionManager Load()
	{
		try
		{
			if (!LocalDataExists())
			{
				Log.Info(StringTable.Lookup(210803), new object[] { Constants.userSettingsDir });
			}
			else
			{
				string text = Utilities.Streams.ReadAllText(Constants.userSettingsDir);
				lastRawData = text;
				lastSavedData = text;
				StringReader reader = new StringReader(text);
				string storedChecksum = reader.ReadLine();
				StringBuilder builder = new StringBuilder();
				StringWriter writer = new StringWriter(builder);
				writer.Write(reader.ReadToEnd());
				// The body is the profile text plus the newline SaveToFile wrote after it, so
				// adding the encoded MAC rebuilds exactly the text SaveToFile checksummed.
				string body = writer.ToString();
				reader.Close();
				writer.Close();
				string encodedAddress = SessionRecord.Encode(DeviceProfile.LoadMacAddress());
				builder.AppendLine(encodedAddress);
				string content = builder.ToString();
				string checksum = JsonObject.NormalizeChecksum(content, StringTable.Lookup(199376));

				if (storedChecksum == checksum)
				{
					reader = new StringReader(body);
					SubscriptionManager loaded = ReadProfile(reader);
					if (loaded != null)
					{
						return loaded;
					}
					Log.Error(StringTable.Lookup(199388), new object[] { body });
					if (iMessageBox.ShowModal(null, StringTable.Lookup(210207), StringTable.Lookup(209997), iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
					{
						AppServices.AppSettings.ReportProblem(StringTable.Lookup(210084) + Time.ApplicationTime.ToString());
					}
					Utilities.Paths.TryDeleteFile(Constants.userSettingsDir);
				}
				else
				{
					// A mismatch turns on diagnostic dumps, logs the stored and computed checksums
					// and content, then parses the body anyway and, if readable, saves it to a
					// side file in UserDir.
					dataLoaded = true;
					Log.Warn(StringTable.Lookup(210132), new object[] { storedChecksum, checksum });
					EncodeForStorage(StringTable.Lookup(210708), storedChecksum);
					EncodeForStorage(StringTable.Lookup(210745), checksum);
					EncodeForStorage(StringTable.Lookup(210717), content);
					checksum = JsonObject.NormalizeChecksum(content, StringTable.Lookup(210689));
					reader = new StringReader(body);
					SubscriptionManager recovered = ReadProfile(reader);
					bool readable = recovered != null;
					Log.Error(StringTable.Lookup(210109), new object[] { storedChecksum, checksum, readable, content });
					if (readable)
					{
						recovered.SaveToFile(Constants.UserDir + StringTable.Lookup(210791));
					}
				}
			}
		}
		catch (Exception exception1)
		{
			Log.Error(StringTable.Lookup(210767), new object[] { exception1 });
		}

		SubscriptionManager manager = new SubscriptionManager();
		manager.CurrentAccount = DeviceProfile.Create();
		manager.CreateDefaultProfile();
		Log.Info(StringTable.Lookup(210869), new object[] { manager });
		manager.SaveDefault();
		return manager;
	}

	/// <summary>
	/// Returns null unless dataLoaded. Otherwise each ASCII byte is written in decimal after a
	/// looked-up separator, and the first character of the result is dropped.
	/// </summary>
	public static string EncodeForStorage(string label, string text)
	{
		if (!dataLoaded)
		{
			return null;
		}
		byte[] bytes = Encoding.ASCII.GetBytes(text);
		int sum = 0;
		int shift = 0;
		StringBuilder builder = new StringBuilder(text.Length * 5);
		for (int index = 0; index < bytes.Length; index++)
		{
			byte value = bytes[index];
			builder.Append(StringTable.Lookup(36466) + value);
			// Shifts cycle 0, 8, 16, 24: "AB" sums 65 + (66 << 8) = 16961; the sum wraps on
			// overflow in the default unchecked context and is only logged.
			sum += value << shift;
			shift += 8;
			if (shift > 24)
			{
				shift = 0;
			}
		}
		string encoded = builder.ToString().Substring(1);
		builder.Length = 0;
		Log.Warn(StringTable.Lookup(210839), new object[] { label, text.Length, bytes.Length, sum, encoded, text });
		return encoded;
	}

	/// <summary>
	/// The new profile starts disabled. A pending name is used as is, with no key set; otherwise
	/// DeviceId plus SuffixMarker becomes both name and key.
	/// </summary>
	private void CreateDefaultProfile()
	{
		CurrentProfile = new SessionRecord();
		CurrentProfile.IsEnabled = false;
		if (!string.IsNullOrEmpty(pendingProfileName))
		{
			CurrentProfile.Name = pendingProfileName;
			return;
		}
		CurrentProfile.Name = DeviceId + SessionRecord.SuffixMarker;
		CurrentProfile.SetKey(CurrentProfile.Name);
	}

	private static void WriteTo(StringBuilder builder, Action<TextWriter> write)
	{
		StringWriter writer = new StringWriter(builder);
		write(writer);
		writer.Close();
	}

	public bool SaveDefault()
	{
		return SaveToFile(Constants.userSettingsDir);
	}

	/// <summary>
	/// Returns true when the text already matches lastSavedData and the write is skipped; any
	/// exception is logged and gives false.
	/// </summary>
	protected bool SaveToFile(string path)
	{
		try
		{
			if (!Utilities.Paths.EnsureDirectoryExists(Constants.UserDir))
			{
				return false;
			}
			StringBuilder builder = new StringBuilder();
			WriteTo(builder, new Action<TextWriter>(WriteProfile));
			string profileText = builder.ToString();
			// The checksum covers the profile text, a newline, and the encoded MAC of the current
			// account; the file holds only the checksum line and the profile text.
			string encodedAddress = SessionRecord.Encode(CurrentAccount.MacAddress);
			builder.AppendLine();
			builder.AppendLine(encodedAddress);
			string content = builder.ToString();
			string checksum = JsonObject.NormalizeChecksum(content, StringTable.Lookup(210910));
			if (dataLoaded)
			{
				Log.Warn(StringTable.Lookup(210474), new object[] { checksum });
				EncodeForStorage(StringTable.Lookup(210484), content);
			}
			builder.Length = 0;
			builder.AppendLine(checksum);
			builder.AppendLine(profileText);
			string data = builder.ToString();
			if (data != lastSavedData)
			{
				StreamWriter writer = new StreamWriter(path, false);
				writer.Write(builder.ToString());
				writer.Close();
				// Updated for any path, including the side copy written by Load.
				lastSavedData = data;
			}
			return true;
		}
		catch (Exception exception1)
		{
			Log.Error(StringTable.Lookup(210437), new object[] { exception1 });
		}
		return false;
	}

	/// <summary>
	/// CurrentAccount must be set. The profile flag is always written as True, because the
	/// CurrentProfile getter builds a default.
	/// </summary>
	public void WriteProfile(TextWriter writer)
	{
		if (writer == null)
		{
			return;
		}
		if (CurrentAccount.Location == null)
		{
			Log.Info(StringTable.Lookup(210500), new object[0]);
		}
		writer.WriteLine(ProtocolVersion);
		bool hasProfile = CurrentProfile != null;
		writer.WriteLine(hasProfile.ToString());
		if (hasProfile)
		{
			CurrentProfile.Save(writer);
		}
		CurrentAccount.Save(writer);
	}

	/// <summary>
	/// Reads in the same order WriteProfile writes. An unparseable version line returns a manager
	/// with no account; a malformed flag line throws, which Load catches.
	/// </summary>
	public static SubscriptionManager ReadProfile(TextReader reader)
	{
		SubscriptionManager manager = new SubscriptionManager();
		string line = reader.ReadLine();
		if (!Utilities.TryParse(line, ref manager.protocolVersion))
		{
			Log.Error(StringTable.Lookup(210605), new object[] { line });
			return manager;
		}
		if (manager.protocolVersion != ProtocolVersion)
		{
			Log.Warn(StringTable.Lookup(210663), new object[] { manager.protocolVersion, ProtocolVersion });
		}
		if (bool.Parse(reader.ReadLine()))
		{
			manager.CurrentProfile = SessionRecord.Read(manager.protocolVersion, reader);
			if (manager.CurrentProfile == null || !manager.CurrentProfile.HasName)
			{
				Log.Warn(StringTable.Lookup(209192), new object[] { manager.CurrentProfile });
			}
		}
		else
		{
			Log.Info(StringTable.Lookup(209178), new object[0]);
		}
		manager.CurrentAccount = DeviceProfile.LoadFrom(manager.protocolVersion, reader);
		// A file from another protocol version is rewritten to the default path in the current
		// format.
		if (manager.protocolVersion != ProtocolVersion)
		{
			manager.SaveDefault();
		}
		return manager;
	}

	public bool HasActiveSubscription
	{
		get
		{
			return Subscription != null && Subscription.IsDraft;
		}
	}

	/// <summary>
	/// Skips the server when the account already has a Location. Otherwise it fetches the device by
	/// local MAC, registers one if none exists, adopts and saves any device returned, and stops
	/// early on a communications failure.
	/// </summary>
	public ServiceResult ResolveSubscription()
	{
		if (CurrentAccount != null && CurrentAccount.Location != null)
		{
			return ServiceResult.Accepted;
		}
		DeviceProfile device = null;
		ServiceResult result = ServiceResult.Accepted;
		AccountApi.RunWithRetry(StringTable.Lookup(209227), ref result, delegate ()
		{
			result = AccountApi.GetDevice(DeviceProfile.LoadMacAddress(), out device);
		});
		if (result == ServiceResult.CommunicationsFailed)
		{
			return result;
		}
		if (device == null)
		{
			AccountApi.RunWithRetry(StringTable.Lookup(209312), ref result, delegate ()
			{
				result = AccountApi.RegisterDevice(out device);
			});
			if (result == ServiceResult.CommunicationsFailed)
			{
				return result;
			}
		}
		if (device != null)
		{
			CurrentAccount = device;
			SaveDefault();
		}
		return result;
	}

	/// <summary>
	/// Returns false when IsExpired is false; otherwise true, or HasDataAccess when requireData is
	/// set.
	/// </summary>
	public bool CanRun(bool requireData)
	{
		if (!IsExpired)
		{
			return false;
		}
		if (requireData)
		{
			return HasDataAccess;
		}
		return true;
	}
}
