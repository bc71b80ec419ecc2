using System;
using lorriRo;

/// <summary>
/// Another set of names the map, alert and demo code uses for the app's shared
/// objects; each member is the AppState object or service named in its comment.
/// </summary>
internal static partial class Globals
{
	/// <summary>
	/// The service facade (AppServices.AppSettings).
	/// </summary>
	public static AppSettingsFacade AppSettings
	{
		get { return AppServices.AppSettings; }
	}

	/// <summary>
	/// The own aircraft's state (AppState.AircraftStatus).
	/// </summary>
	public static lorriRo.Data.AircraftState Aircraft
	{
		get { return AppState.AircraftStatus; }
	}

	public static FlightPlan ActiveFlightPlan
	{
		get { return AppState.ActiveFlightPlan; }
		set { AppState.ActiveFlightPlan = value; }
	}

	/// <summary>
	/// Whether a network connection is up (the online time sync waits for one).
	/// </summary>
	public static bool IsOnline
	{
		get { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
	}

	/// <summary>
	/// Runs a command on the UI thread at the next tick; the name goes to the log.
	/// </summary>
	public static void QueueCommand(string name, Action command)
	{
		Log.Info("QueueCommand: {0}", name);
		Platform.Instance.ExecuteOnNextTick(name, command);
	}

	/// <summary>
	/// Shows the release notes (WhatsNewHandler builds the text of the newest versions).
	/// </summary>
	public static readonly ChangelogPresenter ChangelogHandler = new ChangelogPresenter();

	internal class ChangelogPresenter
	{
		/// <summary>
		/// Unseen changes need the user's Accept, which records the version as accepted
		/// (UpdateNoticeForm); otherwise the notes are only shown.
		/// </summary>
		public void ShowRecentChanges(bool unseenChanges, string version, string text)
		{
			new UpdateNoticeForm(unseenChanges, version, text).ShowDialog();
		}
	}

	/// <summary>
	/// The alternative UI start (UIInitializer.Init): the same as MainProgram.RunProgram.
	/// </summary>
	public static void InitializeUserInterface()
	{
		lorriRo.Forms.MainProgram.RunProgram();
	}
}
