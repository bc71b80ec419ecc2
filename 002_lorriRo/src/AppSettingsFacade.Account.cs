using System.Collections.Generic;
using System.Threading;
using lorriRo;

/// <summary>
/// The account, cloud-sync and sharing entries of the settings facade (AppServices.AppSettings)
/// that the account screens, the sync dialog and the LAN sharing call.
/// </summary>
internal partial class AppSettingsFacade
{
	/// <summary>
	/// Opens the subscription and devices screen (StatusForm), unless it is showing already.
	/// </summary>
	public void OpenSubscriptionPage()
	{
		StatusForm form = StatusForm.CreateHiddenInstance();
		if (form != null)
		{
			form.Show();
		}
	}

	/// <summary>
	/// Opens the sign-in screen (PlanEditorForm), unless it is showing already.
	/// </summary>
	public void OpenRegistrationPage()
	{
		PlanEditorForm form = PlanEditorForm.CreateIfNotVisible();
		if (form != null)
		{
			form.Show();
		}
	}

	/// <summary>
	/// Starts a background sync of this device's user files with the account (the paths the
	/// sync dialog checks for this device), unless syncing is off, nobody is signed in or a sync
	/// runs already.
	/// </summary>
	public void StartSync(string reason)
	{
		if (AppState.AppSettings.IsDeviceSyncingDisabled || !AppCore.IsSignedIn() || AppCore.IsSyncRunning)
		{
			return;
		}
		Log.Info("User file sync: {0}", new object[] { reason });
		List<AppCore.ServerPath> paths = new List<AppCore.ServerPath>
		{
			AppCore.ServerPath.Plans,
			AppCore.ServerPath.CustomWaypoints,
			AppCore.ServerPath.Sketches,
			AppCore.ServerPath.Main,
			AppCore.ServerPath.Instruments,
			AppCore.ServerPath.Settings,
		};
		string device = DeviceProfile.LoadMacAddress();
		Thread worker = new Thread(() => AppCore.Sync(device, false, paths, null, null));
		worker.IsBackground = true;
		worker.Start();
	}

	/// <summary>
	/// Turns device syncing off (and stops a running sync); saved with the settings when asked.
	/// </summary>
	public void StopSync(bool save)
	{
		AppCore.CancelSync = true;
		AppState.AppSettings.IsDeviceSyncingDisabled = true;
		if (save)
		{
			AppState.AppSettings.Save();
		}
	}

	/// <summary>
	/// Sends a problem report (with the signed-in account when there is one) to the account
	/// service.
	/// </summary>
	public void ReportProblem(string report)
	{
		SessionRecord profile = SubscriptionManager.Instance != null ? SubscriptionManager.Instance.CurrentProfile : null;
		if (profile != null)
		{
			AccountApi.ReportError(profile, report);
		}
		else
		{
			AccountApi.SendLog(report, report);
		}
	}

	/// <summary>
	/// Asks whether to take the flight plan another device shares on the LAN
	/// (SharedDeviceDialog); OK takes it.
	/// </summary>
	public iDialogResult AskToTakeSharedPlan(string name, string planText, string sourceDevice)
	{
		SharedDeviceDialog dialog = new SharedDeviceDialog(name, planText, sourceDevice);
		return dialog.ShowDialog();
	}
}
