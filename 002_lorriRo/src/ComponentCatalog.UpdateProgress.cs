/*
 * Runs the catalog dialog's data update on background threads. StartUpdateWorker starts a worker
 * that runs CleanCorruptedFiles under the DataUpdateManager lock. PrepareDownloadView asks for
 * confirmation of large downloads, then starts a second thread that runs RefreshNavigationData.
 * The refresh timer polls the shared fields: while IsReady it redraws progress and, once the
 * download thread sets isClosing, finishes through ApplyTerrainState; otherwise it aborts the
 * worker when LastUpdate has passed. isMouseDown and IsReady together decide whether the controls
 * are enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using lorriRo;
using Application = lorriRo.Application;
using lorriRo.Elevations;
using lorriRo.Updating;
using lorriRo.Vision3D;

internal partial class ComponentCatalog : FormBase
{
	private void ShowDownloadPrompt(ControlBase sender, Point location)
	{
		// The prompt appears only while FreeBytes is at most 1000. A Yes answer stops here and
		// leaves the view unchanged.
		if (this.FreeBytes <= 1000L)
		{
			// Byte counts are shifted right by 10 to give KiB before formatting; for example
			// 2,097,152 >> 10 is 2048.
			string startSizeText = this.FormatSize(this.BytesToDownload >> 10);
			string totalSizeText = this.FormatSize((this.FreeBytes + this.BytesToDownload) >> 10);
			string downloadedText = this.FormatSize(this.RemovableBytes >> 10);
			string downloadedNote = "";
			// The note about removable data is added only above 10 MiB (10,485,760 bytes);
			// otherwise an empty string is concatenated in its place.
			if (this.RemovableBytes > 10485760L)
			{
				downloadedNote = StringTable.Lookup(186521) + downloadedText + StringTable.Lookup(186605);
			}
			if (iMessageBox.ShowModal(null, StringTable.Lookup(187181) + totalSizeText + StringTable.Lookup(187145) + startSizeText + StringTable.Lookup(187203) + downloadedNote + StringTable.Lookup(187352), StringTable.Lookup(187056), iMessageBox.Buttons.YesNo, StringTable.Lookup(187014), StringTable.Lookup(187030)) == iDialogResult.Yes)
			{
				return;
			}
			Log.Warn(StringTable.Lookup(187111), new object[0]);
		}
		// When confirmButton is showing, the map visibility is toggled before the download view
		// replaces the content.
		if (this.confirmButton != null && this.confirmButton.Visible)
		{
			this.ToggleMapVisibility();
		}
		this.PrepareDownloadView();
	}

	public void PrepareDownloadView()
	{
		Manifest manifest = this.Session.CurrentManifest;
		// Only selections larger than 2 MiB need confirmation, and a missing manifest skips the
		// prompt entirely. Cancel returns before any view or thread state changes.
		if (manifest != null && this.Session.CurrentManifest.SelectedDownloadSize > 2097152L)
		{
			// Rounds to whole MiB; 3,500,000 bytes / 1,048,576 is about 3.34, which becomes 3.
			int sizeMb = (int)Math.Round(this.Session.CurrentManifest.SelectedDownloadSize / 1048576.0);
			string value = sizeMb.ToString(StringTable.Lookup(181504)) + StringTable.Lookup(179099);
			if (sizeMb >= 1000)
			{
				// Converts MB to GB with one decimal, dividing by 1000 rather than 1024: 1536
				// gives round(15.36) = 15, times 0.1 = 1.5.
				double sizeGb = Math.Round((double)sizeMb * 0.01) * 0.1;
				value = sizeGb.ToString(StringTable.Lookup(181520)) + StringTable.Lookup(181526);
			}
			iMessageBox.HighlightButtonIndex = 2;
			if (iMessageBox.ShowModal(null, StringTable.Lookup(181530) + value + StringTable.Lookup(181598), StringTable.Lookup(181371) + value + StringTable.Lookup(181337), iMessageBox.Buttons.OKCancel, StringTable.Lookup(184926), StringTable.Lookup(56644)) == iDialogResult.Cancel)
			{
				return;
			}
			Log.LargeDownloadAttempted = true;
		}
		this.dialogContent.Visible = true;
		this.detailPanel.Visible = false;
		this.FirstButton.Visible = false;
		this.InfoHeader.Visible = false;
		this.cancelButton.Visible = false;
		this.ContentCanvas.RequestRender(StringTable.Lookup(181428));
		// All three tick stamps start at the same instant, so the first progress sample measures
		// from here. Clearing averageSpeed keeps the speed from a previous run out of the
		// estimate.
		this.updateStartTicks = Environment.TickCount;
		this.lastProgressTicks = this.updateStartTicks;
		this.lastReportTicks = this.updateStartTicks;
		this.averageSpeed = 0.0;
		lorriRo.NavDB.StaticString.EnableMatching(true);
		this.MarkDataUpdated();
		// IsReady is set only after the thread starts; the timer then switches to progress mode
		// and RefreshButtonStates disables the controls.
		Application.ThreadHandler.CreateThread(StringTable.Lookup(181417), new Action(this.RefreshNavigationData)).Start();
		this.IsReady = true;
		this.RefreshButtonStates();
	}

	/// <summary>
	/// Runs on the thread started by PrepareDownloadView. Both the success path and the exception
	/// path fall through to the reset below, and setting isClosing there lets the timer finish the
	/// dialog.
	/// </summary>
	private void RefreshNavigationData()
	{
		try
		{
			bool isActive = EFIS.Instance.IsActive;
			if (isActive)
			{
				EFIS.Instance.Deactivate();
			}
			Log.Info(StringTable.Lookup(181378), new object[0]);
			string overrideFile = AppSettings.OverrideFile;
			SessionRecord profile = SubscriptionManager.Instance.CurrentProfile;
			// A profile with this particular name forces compact mode. IsCompactMode is static and
			// is never cleared here, so it stays on for later runs.
			if (profile != null && profile.Name == StringTable.Lookup(181399))
			{
				ComponentCatalog.IsCompactMode = true;
			}
			if (ComponentCatalog.IsCompactMode)
			{
				// Compact mode reads the config stream to its end. Only when the whole text,
				// lowercased, equals the table string is the override pointed at the tag file.
				Stream stream = WebDownloader.OpenStreamDefault(AppSettings.ConfigName);
				if (stream != null)
				{
					using (StreamReader streamReader = new StreamReader(stream))
					{
						string content = streamReader.ReadToEnd();
						if (!string.IsNullOrEmpty(content) && content.ToLower() == StringTable.Lookup(181489))
						{
							AppSettings.OverrideFile = AppSettings.Tag;
						}
					}
				}
			}
			// The result is kept in cacheResult only for the log line below.
			this.cacheResult = this.Session.Context.PrepareDownload(false, false, 5);
			// Restores the configured override after preparation, because it may have been
			// pointed at the tag file just above.
			AppSettings.OverrideFile = overrideFile;
			// The navigation cache is cleared only when the update context is not silent.
			if (!this.Session.Context.IsSilent)
			{
				lorriRo.NavDB.Cache.Clear();
			}
			Log.Info(StringTable.Lookup(181493), new object[] { this.cacheResult });
		}
		catch (Exception e)
		{
			Log.Error(StringTable.Lookup(181466), new object[] { e });
			// After an exception is logged, the user is offered a Yes/No choice; Yes launches the
			// target named by the same string used as the caption.
			if (iMessageBox.ShowModal(null, StringTable.Lookup(182027), StringTable.Lookup(182149), iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
			{
				AppServices.AppSettings.Launch(StringTable.Lookup(182149));
			}
		}
		// isClosing is the signal that OnRefreshTimerTick polls to run the closing steps.
		StateMembershipMap.ResetTables();
		this.isClosing = true;
		DataUpdateManager.RaiseUpdateCompleted();
		this.dialogContent.Visible = false;
		this.detailPanel.Visible = true;
		this.FirstButton.Visible = true;
		this.InfoHeader.Visible = true;
		this.cancelButton.Visible = true;
		this.SetButtonsEnabled(true);
		this.Reset();
		this.ContentCanvas.RequestRender(StringTable.Lookup(181428));
	}

	private void MarkDataUpdated()
	{
		// Stores the UTC time and the data version together and saves immediately, so both values
		// persist even if the dialog closes abruptly.
		AppState.DisplayState.TicksOfLastDataUpdate = Time.UtcNow.Ticks;
		AppState.DisplayState.VersionOfLastDataUpdate = AppState.MapEventRouter.DataVersion;
		AppState.DisplayState.Save();
	}

	/// <summary>
	/// a is true on the cancel and failure paths and false after a successful download. Only the
	/// false case re-stamps the data update time.
	/// </summary>
	private void ApplyTerrainState(bool a)
	{
		Action reInitializeTerrain = EFIS.Instance.ReInitializeTerrain;
		// Terrain is re-initialised only when the delegate is set, EFIS is enabled and an
		// elevation map is loaded.
		if (reInitializeTerrain != null && EFIS.Instance.IsEnabled && Terrain3D.ElevationMap != null)
		{
			EFIS.Instance.ReInitializeTerrain.Invoke();
		}
		AppState.Map.Presentation.IsRendering = true;
		if (AppState.MapEventRouter.IsPending)
		{
			AppState.MapEventRouter.IsPending = false;
		}
		if (!a)
		{
			this.MarkDataUpdated();
		}
		// On a successful reload the form closes after a 300 ms delay; on failure it only logs a
		// warning and stays open.
		if (!AppState.MapEventRouter.TryReload())
		{
			Log.Warn(StringTable.Lookup(182224), new object[0]);
		}
		else
		{
			Log.Info(StringTable.Lookup(182168), new object[0]);
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(300L), new Action(this.Close));
		}
	}

	private void StartUpdateWorker()
	{
		// Each run builds a fresh session and DataUpdateManager. LastUpdate becomes a 45-second
		// deadline that OnRefreshTimerTick checks while isMouseDown stays true.
		this.Session = new ComponentCatalog.SessionState();
		this.Session.Context = new DataUpdateManager();
		Time.UpdateApplicationTime();
		this.LastUpdate = Time.ApplicationTime + Time.FromSeconds(45);
		this.isMouseDown = true;
		this.workerThread = Application.ThreadHandler.CreateThread(StringTable.Lookup(181871), new Action(this.RunWorkerLocked));
		this.workerThread.Start();
		this.RefreshButtonStates();
	}

	private void RunWorkerLocked()
	{
		// Holding DataUpdateManager.SyncRoot makes CleanCorruptedFiles wait for, and block, any
		// other code that takes the same lock.
		Lock.Execute(DataUpdateManager.SyncRoot, StringTable.Lookup(181885), new Action(this.CleanCorruptedFiles));
	}

	private void RefreshButtonStates()
	{
		bool mouseReleased;
		if (this.isMouseDown)
		{
			mouseReleased = false;
		}
		else
		{
			mouseReleased = true;
		}
		// Controls are enabled only when isMouseDown is false and IsReady is false; either flag
		// being true disables them.
		bool hips_only = mouseReleased && !this.IsReady;
		this.SetButtonsEnabled(hips_only);
	}

	private void SetButtonsEnabled(bool enabled)
	{
		this.mapView.IsEnabled = enabled;
		this.aviationToggle.IsEnabled = enabled;
		this.detailPanel.IsEnabled = enabled;
		this.InfoHeader.IsEnabled = enabled;
		this.FirstButton.IsEnabled = enabled;
		// InfoHeader was just set to enabled, so FirstButton is highlighted exactly when the
		// controls are disabled.
		this.FirstButton.Highlighted = !this.InfoHeader.IsEnabled;
		this.cancelButton.IsEnabled = enabled;
		this.SetGroupItemsVisible();
	}

	private void SetGroupItemsVisible()
	{
		// Every editor control gets the same visibility, shown only when old.Value is positive.
		bool visible = this.old.Value > 0;
		List<ControlBase>.Enumerator enumerator = this.editorControls.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				enumerator.Current.Visible = visible;
			}
		}
		finally
		{
			((IDisposable)enumerator).Dispose();
		}
	}

	private void ApplySelectedGroups()
	{
		// Clearing isMouseDown first stops the timer's 45-second watchdog for this worker.
		this.isMouseDown = false;
		Manifest manifest = this.Session.Context.Manifest;
		// Without a manifest the dialog reports the failure, sets its result to Cancel and calls
		// ApplyTerrainState(true), so the update time is not re-stamped.
		if (manifest == null)
		{
			if (this.ContentPanel != null)
			{
				this.ContentPanel.ShowMessage(StringTable.Lookup(181852));
			}
			MessageBoxForm.Show(this, StringTable.Lookup(181941), StringTable.Lookup(180520), iMessageBox.Buttons.OK);
			this.Result = iDialogResult.Cancel;
			this.ApplyTerrainState(true);
			return;
		}
		// Each code in GroupCodes is deselected when the manifest has that group; codes missing
		// from the manifest are skipped.
		List<GroupCode>.Enumerator enumerator = ComponentCatalog.GroupCodes.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				ComponentGroup groupByCode = this.Session.Context.Manifest.GetGroupByCode(enumerator.Current);
				if (groupByCode != null)
				{
					groupByCode.IsSelected = false;
				}
			}
		}
		finally
		{
			((IDisposable)enumerator).Dispose();
		}
		this.Route.GetOverallState();
		this.SetButtonsEnabled(true);
		this.dialogPanel.Visible = false;
		this.CheckGpsFix();
		bool databaseCorrupted = AppState.DisplayState.IsGeographicDatabaseCorrupted;
		// A corrupted-database flag or missing high-resolution hydro data triggers
		// ResetGeographicData, which forces both databases to always download.
		if (databaseCorrupted || !Constants.DoesHiRezHydroDataExist)
		{
			this.ResetGeographicData();
		}
		this.Route.Refresh();
		this.Reset();
		Log.Info(StringTable.Lookup(180487), new object[] { this.SelectedBytes, this.RemovableBytes, this.FreeBytes });
		this.ContentCanvas.RequestRender(StringTable.Lookup(180548));
	}

	private void ResetGeographicData()
	{
		// Both flags are cleared and saved before the groups are forced, so the same condition
		// does not trigger the reset again on the next run.
		Constants.DoesHiRezHydroDataExist = false;
		AppState.DisplayState.IsGeographicDatabaseCorrupted = false;
		AppState.DisplayState.Save();
		bool isAlwaysRegenerating = true;
		this.SetAlwaysDownload(isAlwaysRegenerating);
	}

	public void SetAlwaysDownload(bool alwaysDownload)
	{
		this.IsDirty = alwaysDownload;
		// GetGroupByCode results are used without a null check, so ComponentManifest must contain
		// both the AviationDB and the GeographicDB group.
		this.Route.ComponentManifest.GetGroupByCode(GroupCode.AviationDB).IsAlwaysDownloaded = alwaysDownload;
		this.Route.ComponentManifest.GetGroupByCode(GroupCode.GeographicDB).IsAlwaysDownloaded = alwaysDownload;
	}

	private long ComputeAvailableSpace()
	{
		long netBytes = this.RemovableBytes + this.SelectedBytes - this.BytesToDownload;
		// Subtracts the net bytes and a further 40 MiB (41,943,040) from 16 GiB (17,179,869,184).
		// For example, net 2.5 GiB leaves about 13.46 GiB.
		return 17179869184L - netBytes - 41943040L;
	}

	private void UpdateProgressDisplay()
	{
		int tickCount = Environment.TickCount;
		int intervalMs = tickCount - this.lastReportTicks;
		this.lastReportTicks = tickCount;
		long bytesDownloaded = this.Session.Context.BytesDownloaded;
		// New bytes are measured from the previous sample and clamped at zero if the counter moved
		// backwards.
		int newBytes = (int)(bytesDownloaded - this.lastSampleBytes);
		if (newBytes < 0)
		{
			newBytes = 0;
		}
		bool stalled = false;
		// No stall is reported before the first byte arrives; after that, a counter unchanged for
		// more than 3000 ms counts as stalled.
		if (bytesDownloaded > 0L)
		{
			if (bytesDownloaded != this.lastSampleBytes)
			{
				this.lastSampleBytes = bytesDownloaded;
				this.lastProgressTicks = tickCount;
			}
			else if (tickCount - this.lastProgressTicks > 3000)
			{
				stalled = true;
			}
		}
		if (intervalMs > 100)
		{
			double sampleSpeed = 1000.0 * newBytes / intervalMs;
			// Exponential average of 0.8 old plus 0.2 new. With old 50,000 B/s and 20,000 bytes in
			// 200 ms, the sample is 100,000 and the result is 60,000.
			this.averageSpeed = 0.2 * (4.0 * this.averageSpeed + sampleSpeed);
		}
		double percentDone;
		if (this.Session.Context.TotalBytes > 0L)
		{
			percentDone = this.Session.Context.BytesDownloaded * 100.0 / this.Session.Context.TotalBytes;
		}
		else
		{
			// An unknown total counts as 100% complete, although the bar below still shows at most
			// 99.
			percentDone = 100.0;
		}
		this.middleProgressBar.Percent = lorriRo.MathUtil.Clamp((int)percentDone, 0, 99);
		this.nameLabel.Text = (string.IsNullOrEmpty(this.Session.Context.CurrentGroupName) ? StringTable.Lookup(180566) : this.Session.Context.CurrentGroupName);
		this.SetSizeLabel(this.downloadedLabel, this.Session.Context.SessionBytes, this.Session.Context.CurrentGroupSize);
		this.SetSizeLabel(this.sizeLabel, this.Session.Context.BytesDownloaded, this.Session.Context.TotalBytes);
		if (this.Session.Context.CurrentGroupSize > 0L)
		{
			int percent = (int)(this.Session.Context.SessionBytes * 100L / this.Session.Context.CurrentGroupSize);
			this.secondaryProgress.Percent = lorriRo.MathUtil.Clamp(percent, 0, 99);
		}
		int elapsedMs = tickCount - this.updateStartTicks;
		int speedK = (int)Math.Round(this.averageSpeed * 0.001);
		if (!this.IsReady && elapsedMs > 0)
		{
			this.etaLabel.Text = StringTable.Lookup(180658) + speedK + StringTable.Lookup(180665);
		}
		else
		{
			this.etaLabel.Text = "";
		}
		if (stalled)
		{
			this.animationFrame = (this.animationFrame + 1) % 11;
			// animationFrame cycles from 0 to 10 and takes that many leading characters, so the
			// table string needs at least 10 of them.
			string dots = StringTable.Lookup(180632).Substring(0, this.animationFrame);
			this.etaLabel.Text = this.etaLabel.Text + StringTable.Lookup(180609) + dots;
			this.averageSpeed = 0.0;
		}
		else if (speedK > 0 && percentDone > 0.0)
		{
			// Time remaining is elapsed time times remaining/done. At 20% after 30,000 ms the
			// ratio is 4, giving 120 s, which is shown as 2 minutes.
			double remainingRatio = (100.0 - percentDone) / percentDone;
			int remainingSeconds = (int)((double)elapsedMs * remainingRatio * 0.001);
			if (remainingSeconds < 100)
			{
				if (remainingSeconds < 1)
				{
					remainingSeconds = 1;
				}
				this.etaLabel.Text = string.Concat(new object[] { this.etaLabel.Text, StringTable.Lookup(180712), remainingSeconds, StringTable.Lookup(109136) });
			}
			else
			{
				double remainingMinutes = Math.Round((double)remainingSeconds / 60.0, 1);
				this.etaLabel.Text = string.Concat(new object[] { this.etaLabel.Text, StringTable.Lookup(180712), remainingMinutes, StringTable.Lookup(62216) });
			}
		}
		this.ContentCanvas.RequestRender(StringTable.Lookup(180727));
	}

	private void SetSizeLabel(LabelLayer label, long current, long total)
	{
		// Screens at least 600 wide show current and total; narrower ones show only current. Units
		// are MiB when the total reaches 20 MiB (20,971,520), otherwise KiB.
		if (Constants.Width >= 600)
		{
			if (total >= 20971520L)
			{
				label.Text = string.Concat(new object[] { current >> 20, StringTable.Lookup(180674), total >> 20, StringTable.Lookup(180682) });
			}
			else
			{
				label.Text = string.Concat(new object[] { current >> 10, StringTable.Lookup(180697), total >> 10, StringTable.Lookup(180257) });
			}
		}
		else if (total >= 20971520L)
		{
			label.Text = (current >> 20).ToString() + StringTable.Lookup(179099);
		}
		else
		{
			label.Text = (current >> 10).ToString() + StringTable.Lookup(32545);
		}
	}

	private void OnRefreshTimerTick(object sender, EventArgs e)
	{
		if (!this.refreshTimer.Enabled)
		{
			return;
		}
		// In download mode the timer refreshes progress and resets the view whenever ChangeCount
		// differs from the value stored in one.
		if (this.IsReady)
		{
			if (this.Session.Context == null)
			{
				return;
			}
			this.UpdateProgressDisplay();
			if (this.Session.Context.ChangeCount != this.one)
			{
				this.one = this.Session.Context.ChangeCount;
				this.Reset();
			}
			if (this.isClosing)
			{
				Log.Info(StringTable.Lookup(180272), new object[0]);
				this.IsReady = false;
				this.RefreshButtonStates();
				this.Result = iDialogResult.OK;
				this.ApplyTerrainState(false);
			}
			return;
		}
		if (!this.isMouseDown)
		{
			return;
		}
		// Past the deadline the worker thread is aborted, with any exception ignored. The context
		// is asked to cancel, the user is told, and the dialog takes the failure path.
		if (Time.ApplicationTime > this.LastUpdate)
		{
			try
			{
				Log.Warn(StringTable.Lookup(180255), new object[0]);
				this.workerThread.Abort();
			}
			catch (Exception)
			{
			}
			this.isMouseDown = false;
			if (this.Session.Context != null)
			{
				this.Session.Context.RequestCancel();
			}
			MessageBoxForm.Show(null, StringTable.Lookup(180305), StringTable.Lookup(180477), iMessageBox.Buttons.OK);
			this.RefreshButtonStates();
			this.ApplyTerrainState(true);
		}
		this.ContentCanvas.RequestRender(StringTable.Lookup(180429));
	}
}
