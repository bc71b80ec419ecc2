using System.Collections.Generic;
using lorriRo;

internal partial class PageEditor
{
	/// <summary>
	/// The sync worker started by StartSync: syncs the checked paths of the device through
	/// AppCore.Sync. For this device (not read-only) server files with no local copy are collected
	/// in pathEntries, so the report can offer to remove them.
	/// </summary>
	private void RunSync()
	{
		syncedPaths.Clear();
		foreach (ToggleImageButton check in checkBoxes)
		{
			if (check.IsChecked)
			{
				syncedPaths.Add(check.SyncPath);
			}
		}
		// Subscribed first so the pending flag is set before OnSyncFinished posts the report.
		AppCore.SyncFinished += SetSyncPending;
		AppCore.SyncFinished += OnSyncFinished;
		AppCore.Sync(deviceId, readOnly, new List<AppCore.ServerPath>(syncedPaths), UpdateProgress, readOnly ? null : new System.Action<AppCore.ServerPath, List<AppCore.UserManifestRequest.Entry>>(AddPathEntries));
	}

	/// <summary>
	/// A read-only sync is pending (the app must restart) when it received files; a sync of this
	/// device is pending when it ran over at least one path.
	/// </summary>
	private void SetSyncPending()
	{
		AppCore.SyncFinished -= SetSyncPending;
		syncPending = readOnly ? AppCore.ChangedFileCount > 0 : syncedPaths.Count > 0;
	}
}
