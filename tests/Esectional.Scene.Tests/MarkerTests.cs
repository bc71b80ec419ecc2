using System;
using lorriRo;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class MarkerTests
	{
		static MarkerTests() { StartOrder.Ensure(); }

		// The map's long-press menu "add marker": the marker layer takes it with its pin image
		// (shipped beside esectional.exe; without it the layer adds nothing).
		[Fact]
		public void AMarkerAddedFromTheMapMenuIsOnTheMap()
		{
			var layer = AppState.Map.MarkerLayer;
			int before = layer.MarkerCount;
			FlightPlan.Menu_AddMarker(Coordinate.FromDegrees(47.5, -122.3), new System.Drawing.Point(10, 10), null);
			Assert.Equal(before + 1, layer.MarkerCount);
		}
	}
}
