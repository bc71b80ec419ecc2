using System;
using lorriRo;

internal partial class ComponentCatalog
{
	/// <summary>
	/// While the catalog is open, a GPS fix that arrives selects the region around it when no
	/// region is selected yet (CheckGpsFix, run on the UI thread); the subscription ends when the
	/// catalog closes.
	/// </summary>
	void Initialize_Events()
	{
		if (lorriRo.GPS.Instance == null)
			return;
		lorriRo.GPS.FixObtainedEventHandler onFix = () => Platform.Instance.ExecuteOnNextTick("ComponentCatalog.CheckGpsFix", CheckGpsFix);
		lorriRo.GPS.Instance.FixObtained += onFix;
		Closed += (sender, e) => lorriRo.GPS.Instance.FixObtained -= onFix;
	}

	/// <summary>
	/// The layout's map image starts untinted (the cache says DefaultColor everywhere), so the
	/// regions already selected get their state colour back once the image exists.
	/// </summary>
	void Initialize_Colors()
	{
		if (Route == null || Route.StateEntries == null || mapView == null || mapView.ImageBitmap == null)
			return;
		foreach (StateMapEntry entry in Route.StateEntries)
		{
			if (entry != null && entry.IsVisible)
				ApplyStateColor(entry, true, false);
		}
	}
}
