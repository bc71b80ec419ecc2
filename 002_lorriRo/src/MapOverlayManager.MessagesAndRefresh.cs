using lorriRo;
using lorriRo.MapControls;

/// <summary>
/// Members of the main-screen controller that its callers use under other names.
/// </summary>
internal partial class MapOverlayManager
{
	/// <summary>
	/// The on-map message bar (MessageView): every caller adds a timed text with AddMessage.
	/// Messages, MessageBar, MessageBoxEx, StatusMessages, AppStatusControl and Notify are
	/// the callers' names for it.
	/// </summary>
	public MessageControl Messages { get { return MessageView; } }
	public MessageControl MessageBar { get { return MessageView; } }
	public MessageControl MessageBoxEx { get { return MessageView; } }
	public MessageControl StatusMessages { get { return MessageView; } }
	public MessageControl AppStatusControl { get { return MessageView; } }
	public MessageControl Notify { get { return MessageView; } }

	/// <summary>
	/// Set once by the platform's shutdown so a second shutdown request returns at once.
	/// </summary>
	public bool IsShuttingDown { get; set; }

	/// <summary>
	/// The demo flight is on (the main menu's toggle sets it): the demo mode that starts and stops it.
	/// </summary>
	public bool RestartFlight { get { return DemoMode; } set { DemoMode = value; } }

	/// <summary>
	/// Application time when the controller was created.
	/// </summary>
	public Time StartTime { get; } = Time.ApplicationTime;

	public Time TimeSinceStartup()
	{
		return Time.ApplicationTime - StartTime;
	}

	/// <summary>
	/// Redraws the map with its overlays; RequestRender and Invalidate are the callers' other
	/// names for it.
	/// </summary>
	public void Refresh()
	{
		if (AppState.Map != null)
			AppState.Map.RefreshPresentation("MapOverlayManager.Refresh");
	}

	public void RequestRender()
	{
		Refresh();
	}

	public void Invalidate()
	{
		Refresh();
	}

	/// <summary>
	/// Lays the on-map buttons and instruments out again (after a size or mode change).
	/// </summary>
	public void RefreshLayout()
	{
		LayoutControls();
	}
}
