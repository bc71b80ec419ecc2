using System;

namespace lorriRo.Elevations
{
	/// <summary>
	/// Terrain elevation grid (implemented by BaseElevationMap and ElevationMap).
	/// </summary>
	public interface IElevationMap
	{
		Altitude GetElevation(Coordinate coord);
		Int32 GetCurrentMemoryUsageInBytes();
	}
}
