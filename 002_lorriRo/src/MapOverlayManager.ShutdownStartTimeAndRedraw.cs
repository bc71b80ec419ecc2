using lorriRo;

/// <summary>
/// The main-screen controller's shutdown flag, its start time, and the map's redraw.
/// </summary>
internal partial class MapOverlayManager
{
	/// <summary>
	/// Set once by the platform's shutdown so a second shutdown request returns at once.
	/// </summary>
	public bool IsShuttingDown { get; set; }

	/// <summary>
	/// Application time when the controller was created.
	/// </summary>
	public Time StartTime { get; } = Time.ApplicationTime;

	public Time TimeSinceStartup()
	{
		return Time.ApplicationTime - StartTime;
	}

	/// <summary>
	/// Redraws the map with its overlays.
	/// </summary>
	public void Refresh()
	{
		if (AppState.Map != null)
			AppState.Map.RefreshPresentation("MapOverlayManager.Refresh");
	}
}
