/*
 * Samples the current flight-plan route. OnUpdate checks that the plan is usable, sets
 * DistanceCovered to its length and derives the sub-sample spacing. It then initializes
 * PointProvider and pads the plan's altitude extents before _Update. Obstructions and airspaces
 * are queried leg by leg, with each leg's start and length given as fractions of the route.
 * PointProvider spreads sub-samples over the segments in proportion to their length along great
 * circles, ramps the safe elevation on climbing or descending segments, and flags waypoint
 * crossings. Both classes listen to WaypointList.RouteUpdated and mark themselves dirty when their
 * route changes.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class RouteData
	{
		public class RouteData_FlightPlan : RouteData
		{
			#region Constructor
			public RouteData_FlightPlan(int sampleCount) : base(RouteType.FlightPlan, sampleCount) {
				SafeElevations = new short[SampleCount];
				WaypointList.RouteUpdated += _onRouteUpdated;
			}
			#endregion

			#region Overrides
			public override IRouteSamplesProvider RoutePoints {
				get {
					return Points;
				}
			}

			protected override void OnDisposed() {
				base.OnDisposed();

				WaypointList.RouteUpdated -= _onRouteUpdated;
				SafeElevations = null;
			}

			private void _onRouteUpdated(WaypointList route) {
				if (object.ReferenceEquals(route, flightPlan)) {
					IsDirty = true;
				}
			}

			/// <summary>
			/// short.MaxValue marks a sample without a limit. Otherwise the warning level is the
			/// safe elevation and the critical level is 500 ft higher; for example, 4000 gives 4000
			/// and 4500.
			/// </summary>
			public override void GetElevationThresholds(int sampleNumber, out Altitude criticalElevation, out Altitude warningElevation) {
				int elev = SafeElevations[sampleNumber];
				if (elev == short.MaxValue) {
					warningElevation = Altitude.MaximumAltitude;
					criticalElevation = Altitude.MaximumAltitude;
					return;
				}
				warningElevation = Altitude.FromFeet(elev);
				criticalElevation = Altitude.FromFeet(elev + 500);
			}
			#endregion

			#region Fields & Accessors
			public short[] SafeElevations;

			private WaypointList flightPlan {
				get {
					return WaypointList.CurrentFlightPlanRoute;
				}
			}

			private PointProvider Points = new PointProvider();
			#endregion

			#region Object Methods
			protected override bool OnUpdate() {
				WaypointList route = flightPlan;
				if (route == null || route.Count < 2 || route.AreAllAltitudesNull()) {
					return false;
				}

				DistanceCovered = route.TotalDistance;

				Distance dist0 = SampleSpacing;

				// A spacing under one foot stops the update; with 200 samples this happens for
				// routes shorter than 199 ft.
				if (dist0.Feet < 1) {
					return false;
				}

				const double One_Over_KNM_Per_Radian = 8595.0;
				// Same sub-sample formula as the projection, rounded up to at least one per
				// sample.
				int subSampleInterval = (int)Math.Ceiling(dist0.InRadians * One_Over_KNM_Per_Radian);

				Distance sampleSpacing = Distance.FromFeet(dist0.Feet / subSampleInterval);
				Points.Initialize(route, SampleCount, subSampleInterval, sampleSpacing);

				route.FindAltitudeExtents(out MinElevation, out MaxElevation);

				// The altitude extents are padded by 250 ft each way; _Update may widen them
				// further with terrain.
				MinElevation.Feet -= 250;
				MaxElevation.Feet += 250;

				return _Update(Points, SafeElevations, route);
			}

			protected override void _QueryForObstructionsAndAirspaces(Coordinate projectionStart, Coordinate projectionEnd) {
				WaypointList route = this.flightPlan;

				Distance totalDistance = route.TotalDistance;
				if (totalDistance.Feet <= 0) {
					return;
				}

				// Converts feet to a fraction of the route. For example, on a 100000 ft route, a
				// 25000 ft leg starting at 50000 ft gets a start of 0.5 and a span of 0.25.
				double angularDistToNormalized = 1.0 / route.TotalDistance.Feet;

				Distance dist = Distance.Zero;
				foreach (WaypointList.RouteLine line in route.GetRouteLines()) {
					IntegerFloats.Scalar10 startDistance = default(IntegerFloats.Scalar10);
					{
						startDistance.Value = dist.Feet * angularDistToNormalized;
					}
					IntegerFloats.Scalar10 offsetAndDistance = default(IntegerFloats.Scalar10);
					{
						offsetAndDistance.Value = line.Length.Feet * angularDistToNormalized;
					}

					// A leg whose span rounds to zero units is skipped and does not advance dist.
					if (offsetAndDistance._Units != 0) {	// If length != 0
						this._QueryLineForObstructionsAndAirspaces(line.StartLocation, line.EndLocation, startDistance, offsetAndDistance);
						dist += line.Length;
					}
				}
			}

			public class PointProvider : IRouteSamplesProvider
			{
				#region Constructor

				public PointProvider() {
					IsDirty = true;
					WaypointList.RouteUpdated += _onRouteUpdated;
				}

				private void _onRouteUpdated(WaypointList list) {
					if (object.ReferenceEquals(list, this.Route)) {
						IsDirty = true;
					}
				}
				#endregion

				#region Object Properties

				public bool IsDirty {
					get {
						return isDirty;
					}
					private set {
						isDirty = value;
					}
				}
				private bool			isDirty;
				public WaypointList	Route {
					get {
						return route;
					}
					private set {
						route = value;
					}
				}
				private WaypointList	route;
				public Coordinate		StartLocation {
					get {
						return startLocation;
					}
					private set {
						startLocation = value;
					}
				}
				private Coordinate		startLocation;
				public RouteData.RouteSample		CurrentSample {
					get {
						return currentSample;
					}
				}
				private RouteData.RouteSample		currentSample;
				private RouteData.RouteSample		startSample;
				public int SampleCount {
					get {
						return sampleCount;
					}
					private set {
						sampleCount = value;
					}
				}
				private int sampleCount;
				private int last_SampleCount = -1;

				public int SubSampleCount {
					get {
						return subSampleCount;
					}
					private set {
						subSampleCount = value;
					}
				}
				private int subSampleCount;
				public int SubSampleInterval {
					get {
						return subSampleInterval;
					}
					private set {
						subSampleInterval = value;
					}
				}
				private int subSampleInterval;
				private int last_SubSampleInterval = -1;

				public Altitude			StartingAltitude {
					get {
						return startingAltitude;
					}
					private set {
						startingAltitude = value;
					}
				}
				private Altitude		startingAltitude;

				public Distance			SubSampleSpacing {
					get {
						return subSampleSpacing;
					}
					private set {
						subSampleSpacing = value;
					}
				}
				private Distance		subSampleSpacing;
				#endregion

				#region Object Methods

				public bool Initialize(WaypointList route, int sampleCount, int subSampleInterval, Distance subSampleSpacing) {
					IsDirty = _init(route, sampleCount, subSampleInterval, subSampleSpacing);
					return IsDirty;
				}

				/// <summary>
				/// An unchanged route reference and unchanged counts return false when not dirty.
				/// An unusable route also returns false, which leaves the provider reading as clean
				/// without touching its previous setup.
				/// </summary>
				private bool _init(WaypointList route, int sampleCount, int subSampleInterval, Distance subSampleSpacing) {
					if (!IsDirty) {
						if (object.ReferenceEquals(route, Route)) {
							if (sampleCount == last_SampleCount) {
								if (subSampleInterval == last_SubSampleInterval) {
									return false;
								}
							}
						}
					}

					if (route == null || route.Count < 2 || route.AreAllAltitudesNull()) {
						return false;
					}

					Route = route;
					last_SampleCount = sampleCount;
					last_SubSampleInterval = subSampleInterval;

					var wp = route.FirstWaypoint;
					// Links the first waypoint to the second when they are not yet linked.
					if (wp.NextWaypoint == null) {
						if (Route.Count > 1) {
							wp.NextWaypoint = Route[1];
						}
					}

					StartLocation = wp.Location;
					SampleCount = sampleCount;
					SubSampleInterval = subSampleInterval;
					SubSampleCount = sampleCount * subSampleInterval;

					StartingAltitude = wp.ExpectedAltitude;
					startSample = new RouteData.RouteSample() {
						Location = this.StartLocation,
						SafeElevation = StartingAltitude - RouteData.AltitudeBufferInform,
						DistanceFromStart = Distance.Zero,
					};

					currentSample = startSample;

					SubSampleSpacing = subSampleSpacing;
					return true;
				}

				/// <summary>
				/// Each segment gets round((1 + remaining sub-samples) * segment NM / NM left)
				/// points. For example, with 100 left and a 30 NM segment out of 100 NM remaining,
				/// round(101 * 0.3) = 30. Enumeration stops at endWP, which RouteData sets to the
				/// route's last waypoint.
				/// </summary>
				public IEnumerable<RouteData.RouteSample> GetSamples(Waypoint endWP) {
					this.IsDirty = false;

					currentSample = startSample;

					WaypointList route = this.Route;
					Distance routeTotalDistance = route.TotalDistance;

					if (route.Count < 2 || routeTotalDistance.Feet <= 0) {
						yield break;
					}

					var segments = route.GetSegments();

					double nmLeft = routeTotalDistance.InNauticalMiles;
					int subSampleNum = this.SubSampleCount;
					bool isLastFull = false;
					Distance distSpacing = this.SubSampleSpacing;
					Waypoint prevFlyover = null;
					bool prevPoi = false;

					foreach (Waypoint.RouteSegment segment in segments) {
						Waypoint currWaypoint = segment.PreviousWaypoint;
						if (currWaypoint == endWP) {
							break;
						}

						Distance d = segment.Length;

						double segmentNM = d.InNauticalMiles;
						double frac = segmentNM / nmLeft;
						int count = (int)Math.Round((1 + subSampleNum) * frac);
						nmLeft -= segmentNM;

						Altitude startAltitude = segment.StartAltitude;
						Altitude deltaAltitude = segment.EndAltitude - startAltitude;
						bool isRising = deltaAltitude.Feet != 0;
						Altitude elevThreshold = startAltitude - RouteData.AltitudeBufferInform;
						int elevRiseThreshold = 0;

						currentSample.SafeElevation = elevThreshold;
						currentSample.MoveToNextWaypoint = false;

						// When a new segment starts at a waypoint that is not a non-procedural
						// pseudo waypoint, the segment's first sample is flagged, so ElevationData
						// closes the previous leg there. The first segment is never flagged this
						// way.
						if (segment.PreviousWaypoint != prevFlyover) {
							if (prevFlyover != null) {
								if (!segment.PreviousWaypoint.IsNonProceduralPseudoWaypoint) {
									prevPoi = true;
								}
							}
							prevFlyover = segment.PreviousWaypoint;
						}

						if (count <= 0) {
							continue;
						}

						if (isRising) {
							// Integer ramp per point: a 2000 ft change over 40 points rises 50 ft
							// per point.
							elevRiseThreshold = deltaAltitude.Feet / count;
						}

						// isLastFull is false only for the first segment.
						IEnumerable<Coordinate> coordinates = Map.Drawing.FindGreatCircleCoordinates(segment.StartLocation, segment.EndLocation, count, isLastFull);

						foreach (Coordinate coordinate in coordinates) {
							currentSample.DistanceFromStart += distSpacing;
							currentSample.Location = coordinate;

							if (isRising) {
								currentSample.SafeElevation = elevThreshold;
								elevThreshold._Feet += elevRiseThreshold;
							}

							--subSampleNum;
							currentSample.MoveToNextWaypoint = prevPoi;
							prevPoi = false;

							if (subSampleNum == 0) {
								currentSample.MoveToNextWaypoint = true;
							}

							yield return currentSample;
						}

						isLastFull = true;
					}

					// Short routes are padded by repeating the last sample until the count is
					// reached, and the final repeat carries the leg-closing flag.
					while (subSampleNum > 0) {
						--subSampleNum;

						if (subSampleNum == 0) {
							currentSample.MoveToNextWaypoint = true;
						}

						yield return currentSample;
					}
				}
				#endregion
			}
			#endregion
		}
	}
}
