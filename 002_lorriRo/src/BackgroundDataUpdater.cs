using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using lorriRo;

/// <summary>
/// Installs downloaded data archives off the UI thread (MapOverlayManager.StartBackgroundUpdate):
/// each archive is unpacked into its own folder through DataUpdateManager.ImportDataFile, under
/// the download lock, and the result is handed to the callback on the next UI tick.
/// </summary>
internal class BackgroundDataUpdater
{
	private readonly Action<bool, string> finished;
	private readonly List<string> files;

	public BackgroundDataUpdater(Action<bool, string> finished, List<string> files)
	{
		this.finished = finished;
		this.files = files;
	}

	/// <summary>
	/// False when there is nothing to install or the worker thread could not start.
	/// </summary>
	public bool Start()
	{
		if (files == null || files.Count == 0)
			return false;
		try
		{
			Thread thread = lorriRo.Application.ThreadHandler.CreateThread("BackgroundDataUpdater", Run);
			thread.Start();
			return true;
		}
		catch (Exception ex)
		{
			Log.Error("BackgroundDataUpdater could not start", ex);
			return false;
		}
	}

	private void Run()
	{
		int installed = 0;
		lock (DataUpdateManager.SyncRoot)
		{
			foreach (string file in files)
			{
				try
				{
					if (DataUpdateManager.ImportDataFile(file, Path.GetDirectoryName(file)))
						installed++;
				}
				catch (Exception ex)
				{
					Log.Error("BackgroundDataUpdater: " + file, ex);
				}
			}
		}
		bool succeeded = installed == files.Count;
		string message = string.Format("{0} of {1} data files installed", installed, files.Count);
		Platform.Instance.ExecuteOnNextTick("BackgroundDataUpdater", () => finished(succeeded, message));
	}
}
