/*
 * Pairs a StateCode with a fill color and a MapDataState. It reads the state's name, screen
 * region, geographic bounds and visibility from shared tables indexed by the state's byte value.
 * The IsVisible setter writes to that shared table, so the change is seen by every entry with the
 * same code.
 */
using lorriRo;
using lorriRo.Forms;
using lorriRo.Updating;

internal class StateMapEntry
{
	public StateCode State;

	public System.Drawing.Color Fill;

	public MapDataState DataState;

	public string Name
	{
		get
		{
			return StateNames.StateNames2[(int)(byte)State];
		}
	}

	public System.Drawing.Rectangle Bounds
	{
		get
		{
			return LayoutPlan.Regions[(int)(byte)State];
		}
	}

	public GeoRectangle GeoBounds
	{
		get
		{
			return StateGeometry.StateBounds[(int)(byte)State];
		}
	}

	public bool IsVisible
	{
		get
		{
			return ComponentCatalog.ComponentTraversal.StateFlags[(int)(byte)State];
		}
		set
		{
			ComponentCatalog.ComponentTraversal.StateFlags[(int)(byte)State] = value;
		}
	}

	public StateMapEntry(StateCode code, System.Drawing.Color color)
	{
		State = code;
		Fill = color;
	}

	public override string ToString()
	{
		return StringTable.Lookup(25015) + State + StringTable.Lookup(36245) + IsVisible.ToString() + StringTable.Lookup(36245) + DataState + StringTable.Lookup(36248);
	}

	/// <summary>
	/// Checks against the state's geographic bounding box with inclusive limits, so a point on an
	/// edge counts as inside.
	/// </summary>
	public bool ContainsCoordinate(Coordinate point)
	{
		GeoRectangle value = StateGeometry.StateBounds[(int)(byte)State];
		bool result = false;
		if (point.Latitude.Degrees >= value.MinCoordinate.Latitude.Degrees
			&& point.Latitude.Degrees <= value.MaxCoordinate.Latitude.Degrees
			&& point.Longitude.Degrees >= value.MinCoordinate.Longitude.Degrees
			&& point.Longitude.Degrees <= value.MaxCoordinate.Longitude.Degrees)
		{
			result = true;
		}
		return result;
	}
}
