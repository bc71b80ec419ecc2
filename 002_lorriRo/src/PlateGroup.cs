using lorriRo;

/// <summary>
/// The route's plates screen under the name its callers use. Nothing else opens
/// PinnedPlatesForm (the plates pinned to the route's waypoints), and the route altitude form
/// (RouteForm) and the map's info panel hand back to this screen when they close, so PlateGroup
/// is that screen: Current is the open one, Open opens a new one.
/// </summary>
internal static class PlateGroup
{
	/// <summary>The plates screen now open, or null.</summary>
	public static PinnedPlatesForm Current
	{
		get { return PinnedPlatesForm.Current; }
	}

	/// <summary>
	/// Opens the plates screen over the owner; the one open before closes as the new one
	/// prepares its route. The plates screen looks the same whether the caller was opened from
	/// the map or not.
	/// </summary>
	public static void Open(IForm owner, bool openedFromMap)
	{
		PinnedPlatesForm.Create(owner).Show();
	}
}
