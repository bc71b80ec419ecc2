/*
 * Defines the sample stream that ElevationData walks: a provider yields RouteSample points along a
 * path and reports its counts, spacing and start. RouteSample keeps its safe elevation as a short
 * number of feet.
 */
using System.Collections.Generic;

namespace lorriRo
{
	public partial class RouteData
	{
		public interface IRouteSamplesProvider
		{
			IEnumerable<RouteSample>	GetSamples(Waypoint endWP);

			bool						IsDirty					{ get; }
			Coordinate					StartLocation			{ get; }
			RouteSample					CurrentSample			{ get; }
			int							SampleCount				{ get; }
			int							SubSampleInterval		{ get; }
			int							SubSampleCount			{ get; }
			Altitude					StartingAltitude		{ get; }
			Distance					SubSampleSpacing		{ get; }
		}

		public struct RouteSample
		{
			public Coordinate		Location;
			public Distance			DistanceFromStart;
			private short			safeElevation;
			public bool				MoveToNextWaypoint;

			public Altitude SafeElevation {
				get {
					return Altitude.FromFeet(safeElevation);
				}
				set {
					// The cast truncates to whole feet, and values outside the short range do not
					// survive the cast unchanged.
					safeElevation = (short)value.Feet;
				}
			}

			public override string ToString() {
				return "  SafeElev: " + SafeElevation
					+ "  Dist: " + DistanceFromStart
					+ "  Location: " + Location
					+ "  MoveToNext: " + MoveToNextWaypoint
					+ " }\r\n";
			}
		}

		public enum RouteType
		{
			CurrentProjection,
			FlightPlan,
		}
	}
}
