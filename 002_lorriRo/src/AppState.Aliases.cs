/// <summary>
/// Other names under which callers reach AppState's objects. Each is the same
/// object as the AppState member named in its comment, judged from the members the callers use.
/// </summary>
internal partial class AppState
{
	/// <summary>
	/// The UI services (callers use SetBusy: the wait cursor while an owner is busy, null when
	/// done).
	/// </summary>
	public static readonly UiServices UIServices = new UiServices();

	internal class UiServices
	{
		/// <summary>
		/// Whoever is busy now (null: nobody); the platform's wait cursor shows while it is set.
		/// </summary>
		public object BusyOwner { get; private set; }

		public void SetBusy(object busyOwner)
		{
			BusyOwner = busyOwner;
			lorriRo.Platform.Instance.SetWaitCursor(busyOwner != null);
		}
	}
}

namespace lorriRo
{
	/// <summary>
	/// The name the lorriRo-namespace files use for the global AppState: the same statics,
	/// reached through the derived class name.
	/// </summary>
	internal class AppContext : AppState
	{
	}
}
