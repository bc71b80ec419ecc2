using lorriRo;
using Xunit;

namespace Esectional.Scene.Tests
{
	/// <summary>
	/// Directions as the code builds them from its own units (1/16 degree): the gridded winds
	/// aloft and the recorded track. A direction also reaches the coordinate code (Coordinate1,
	/// 1/32768 minute) unchanged.
	/// </summary>
	public class HeadingTests
	{
		static HeadingTests() { StartOrder.Ensure(); }

		[Fact]
		public void GriddedWindKeepsTheDirectionItBlowsFromThroughItsStoredCode()
		{
			// A wind blowing toward the east (u > 0, v = 0) comes from 270 degrees.
			var wind = new Winds.Wind(10f, 0f);
			Assert.Equal(270, wind.Direction.Degrees360);
			Assert.Equal(19, wind.Speed.Knots);
			// The grid stores speed and direction in one code; read back, the barb points the same way.
			var stored = new Winds.Wind(wind.ToEncodedValue());
			Assert.Equal(270, stored.Direction.Degrees360);
			// Toward the north: from 180 degrees; directions are kept in 2-degree steps.
			Assert.Equal(180, new Winds.Wind(0f, 10f).Direction.Degrees360);
			Assert.Equal(136, new Winds.Wind(-5f, 5f).Direction.Degrees360);
		}

		[Fact]
		public void RecordedTrackKeepsTheCourseFlown()
		{
			var track = new GPS.Track();
			Coordinate here = Coordinate.FromDegrees(47.45, -122.3);
			Assert.True(track.AddPoint(here, Speed.FromKnots(110), Angle.FromDegrees(270), Altitude.FromFeet(3500), true));
			Assert.Equal(270, track.OptimizedPoints[0].Course.Degrees360);
			Assert.Equal(110, track.OptimizedPoints[0].Speed.Knots);
		}

		[Fact]
		public void ABearingReachesTheCoordinateCodeAsItIs()
		{
			// 60 NM along 270 degrees from a point on the equator is one degree west.
			Coordinate start = Coordinate.FromDegrees(0, 10);
			Coordinate west = Utilities.Geo.FindCoordinateAtDistanceAndBearing(start, Distance.FromNauticalMiles(60), Angle.FromDegrees(270));
			Assert.Equal(9.0, west.Longitude.Degrees, 1);
			Assert.Equal(0.0, west.Latitude.Degrees, 2);
			Assert.Equal(270, Utilities.Geo.FindCourse(start, west).Degrees360);
		}
	}
}
