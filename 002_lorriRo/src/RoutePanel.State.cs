using lorriRo;

// Layout state of the route panel that its partial files use and no file declares.
internal partial class RoutePanel : FormBase
{
	/// <summary>Top of the next control added down the panel.</summary>
	int pop;

	/// <summary>Index given to the next navaid item; counts up as items are added.</summary>
	int pow;

	/// <summary>Text colour of the route labels.</summary>
	static iColor png;

	public partial class NavaidItem : ControlBase
	{
		/// <summary>The navaid's description line.</summary>
		LabelLayer put;
	}
}

// Deactivation count of the airport map layer.
internal partial class AirportMapLayer : FormBase
{
	/// <summary>How many times the layer was deactivated; the log turns to limited warnings from the third.</summary>
	int max;
}
