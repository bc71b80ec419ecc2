using lorriRo;
using Xunit;

namespace Esectional.Core.Tests
{
	/// <summary>
	/// Angle, geo distance and bearing, rectangle intersection.
	/// </summary>
	public class GeoTests
	{
		[Fact]
		public void AngleNormalizesAndMeasuresDifferences()
		{
			Assert.Equal(270, Angle.FromDegrees(-90.0).Degrees360);
			Assert.Equal(20.0, Angle.AbsDifference(Angle.FromDegrees(350.0), Angle.FromDegrees(10.0)).Degrees, 3);
			Assert.Equal("3 o'clock", Angle.FromDegrees(90.0).ToClockHour());
			Assert.False(Angle.Null.IsValid);
		}

		[Fact]
		public void GeoDistanceAndCourse()
		{
			Coordinate a = Coordinate.FromDegrees(0.0, 0.0);
			Coordinate b = Coordinate.FromDegrees(1.0, 0.0);
			Coordinate c = Coordinate.FromDegrees(0.0, 1.0);
			// One degree of latitude is 60 nautical miles.
			Assert.Equal(60.0, Utilities.Geo.FindDistance(a, b, true).InNauticalMiles, 0);
			Assert.Equal(60.0, Utilities.Geo.FindDistance(a, b, false).InNauticalMiles, 0);
			Assert.Equal(0, Utilities.Geo.FindCourse(a, b).Degrees360);
			Assert.Equal(90, Utilities.Geo.FindCourse(a, c).Degrees360);
			Coordinate there = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(a, Distance.FromNauticalMiles(60), Angle.FromDegrees(90.0));
			Assert.Equal(1.0, there.Longitude.Degrees, 2);
			Assert.True(Utilities.Geo.IsNorthEast(c, a));
		}

		// A leg south from 60N to 40N and 10 degrees east: its east-west distance is 10 degrees of
		// longitude at the leg's middle latitude, 50N.
		[Fact]
		public void ArcDistanceOfALegSouthMeasuresLongitudeAtItsMiddle()
		{
			Distance north, east;
			Coordinate.GetArcDistanceTo(Coordinate.FromDegrees(60.0, 0.0), Coordinate.FromDegrees(40.0, 10.0), out north, out east);
			double expected = Coordinate.RadiusOfEarthInMeters * 10 * System.Math.PI / 180 * System.Math.Cos(50 * System.Math.PI / 180);
			Assert.InRange(east.InMeters, expected * 0.99, expected * 1.01);
		}

		// A map point's coordinates in degrees and minutes, as a waypoint at a map point takes its
		// name from them: the degrees are marked with the degree sign.
		[Fact]
		public void CoordinatesInDegreesAndMinutesMarkTheDegrees()
		{
			Assert.Equal("35\u00B07'N, 96\u00B029'W", Coordinate.FromDegrees(35.11, -96.48).ToMinutesStringNoSpaces(0));
		}

		[Fact]
		public void NmeaPositionReadsBackThroughTheGpsReader()
		{
			// Longitudes of two and three digits, minutes under and over ten. (The hemisphere letters
			// the reader compares with are hidden strings, so only the magnitudes are compared.)
			foreach (Coordinate c in new[] { Coordinate.FromDegrees(42.3656, -71.0096), Coordinate.FromDegrees(5.1, 123.75) })
			{
				string[] f = c.ToNMEAString().Split(',');
				Assert.Equal(System.Math.Abs(c.Latitude.InRadians()), System.Math.Abs(GPS.NMEAHelper.RadiansFromNMEA(f[0], f[1])), 6);
				Assert.Equal(System.Math.Abs(c.Longitude.InRadians()), System.Math.Abs(GPS.NMEAHelper.RadiansFromNMEA(f[2], f[3])), 6);
			}
		}

		[Fact]
		public void RectanglesIntersectAndEnclose()
		{
			GeoRectangle r1 = new GeoRectangle(Coordinate.FromDegrees(40.0, -100.0), Coordinate.FromDegrees(42.0, -98.0));
			GeoRectangle r2 = new GeoRectangle(Coordinate.FromDegrees(41.0, -99.0), Coordinate.FromDegrees(43.0, -97.0));
			GeoRectangle r3 = new GeoRectangle(Coordinate.FromDegrees(50.0, -99.0), Coordinate.FromDegrees(51.0, -97.0));
			Assert.True(r1.Intersects(r2));
			Assert.False(r1.Intersects(r3));
			GeoRectangle overlap;
			Assert.True(GeoRectangle.FindIntersection(r1, r2, out overlap));
			Assert.Equal(41.0, overlap.MinCoordinate.Latitude.Degrees, 4);
			Assert.Equal(-98.0, overlap.MaxCoordinate.Longitude.Degrees, 4);
			Assert.False(GeoRectangle.FindIntersection(r1, r3, out overlap));
			Assert.True(r1.Encloses(new GeoRectangle(Coordinate.FromDegrees(41.0, -99.0), Coordinate.FromDegrees(42.0, -98.0))));
			GeoRectangle.OutOfBoundsFlags flags;
			Assert.False(r1.ContainsCoord(Coordinate.FromDegrees(45.0, -101.0), out flags));
			Assert.Equal(GeoRectangle.OutOfBoundsFlags.North | GeoRectangle.OutOfBoundsFlags.West, flags);
		}
	}
}
