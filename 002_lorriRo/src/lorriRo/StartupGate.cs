using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Startup authorization session waited on by SessionGuard.WaitForAuthorization. Create starts a
/// check on a worker thread that holds the current profile's purchased packages and asks the
/// subscription whether the app may run; the gate is ready only when it may.
/// </summary>
internal class StartupGate
{
	private static StartupGate instance;

	/// <summary>
	/// Counts released gates: WaitForAuthorization treats a change during its wait as a retry.
	/// </summary>
	public static int MaxAttempts;

	private readonly List<PackageEntry> packages = new List<PackageEntry>();

	private volatile bool isReady;

	private volatile bool isRunning;

	public static StartupGate Instance
	{
		get { return instance; }
	}

	public bool IsReady
	{
		get { return isReady; }
	}

	public bool IsRunning
	{
		get { return isRunning; }
	}

	public static StartupGate Create()
	{
		StartupGate gate = new StartupGate();
		gate.isRunning = true;
		instance = gate;
		Thread worker = new Thread(gate.Check);
		worker.IsBackground = true;
		worker.Start();
		return gate;
	}

	private void Check()
	{
		try
		{
			SubscriptionManager manager = SubscriptionManager.Instance;
			SessionRecord profile = manager != null ? manager.CurrentProfile : null;
			lock (packages)
			{
				packages.Clear();
				if (profile != null)
				{
					foreach (PackageEntry.Marker2 entry in profile.Entries)
					{
						if (!packages.Contains(entry.Owner))
						{
							packages.Add(entry.Owner);
						}
					}
				}
			}
			isReady = manager != null && manager.CanRun(false);
		}
		catch (System.Exception ex)
		{
			lorriRo.Log.Error("StartupGate check failed", new object[] { ex });
			isReady = false;
		}
		finally
		{
			isRunning = false;
		}
	}

	/// <summary>
	/// Drops this gate: it is no longer ready and a new one has to be created.
	/// </summary>
	public void Release()
	{
		isReady = false;
		isRunning = false;
		if (instance == this)
		{
			instance = null;
		}
		MaxAttempts++;
	}

	/// <summary>
	/// Forgets a package the gate holds, so the next check reads it again from the profile.
	/// </summary>
	public void Unregister(PackageEntry package)
	{
		lock (packages)
		{
			packages.Remove(package);
		}
	}
}
