/*
 * Holds the per-aircraft state that phase decisions read: the planned and previous airports, the
 * designated current airport and runway, closure toward the next landing point, and smoothed GPS
 * speed, climb rate and height above ground. The manager calls AttachManager once. After that,
 * UpdateLandingTargets feeds route data in, _tryToDesignateCurrentAirport picks an airport from
 * the route with AirportGuess as the fallback, and TryUpdateGpsData refreshes the GPS fields.
 * Subclasses supply ApplyPhaseHold to turn this state into a phase. The smoothing methods time
 * their keep-alive windows with the manager's _durationTimer, so AttachManager must run before any
 * GPS update.
 */
using System;
using lorriRo.Data;

namespace lorriRo {
	public partial class FlightPhaseManager {
		public abstract partial class BaseFlightPhaseLogic {
			protected FlightPhaseManager _manager;
			protected RouteData.RouteData_CurrentProjection _currentProjection;

			internal void AttachManager(FlightPhaseManager manager) {
				this._manager = manager;
				// The as cast leaves the field null when the stored entry is not a
				// RouteData_CurrentProjection.
				this._currentProjection = RouteData.GetExisting(RouteData.RouteType.CurrentProjection) as RouteData.RouteData_CurrentProjection;
			}

			public BaseFlightPhaseLogic() {
				this.DistanceToNextLandingPoint = Distance.Null;
				// The AircraftState.Current reference is captured once at construction; later
				// reads go through Aircraft.
				this.Aircraft = AircraftState.Current;
			}

			public Waypoint NextLandingPoint {
				get { return _nextLandingPoint; }
				private set { _nextLandingPoint = value; }
			}
			private Waypoint _nextLandingPoint;
			public Waypoint PreviousTakeoffPoint {
				get { return _previousTakeoffPoint; }
				private set { _previousTakeoffPoint = value; }
			}
			private Waypoint _previousTakeoffPoint;

			public Distance DistanceFromPreviousTakeoffPoint {
				get { return _distanceFromPreviousTakeoffPoint; }
				private set { _distanceFromPreviousTakeoffPoint = value; }
			}
			private Distance _distanceFromPreviousTakeoffPoint;

			public Airport.Header PreviousAirport {
				get { return _previousAirport; }
				set {
					// Equal values are ignored, so the log records only real changes.
					if (_previousAirport == value)
						return;

					Log.Info("PREVIOUS AIRPORT => {0} -> {1}", _previousAirport.AirportCode, value.AirportCode);
					this._previousAirport = value;
				}
			}
			private Airport.Header _previousAirport;
			public Airport.Header PlannedAirport {
				get { return _plannedAirport; }
				set {
					// Headers are compared by the raw airport code, so a different header with the
					// same code counts as unchanged and is not stored.
					if (_plannedAirport.AirportCode._value == value.AirportCode._value)
						return;

					Log.Info("NEXT AIRPORT => {0} -> {1}", _plannedAirport.AirportCode, value.AirportCode);
					this._plannedAirport = value;
				}
			}
			private Airport.Header _plannedAirport;

			public Airport.Header CurrentAirport {
				get {
					return this._currentAirport;
				}
				set {
					if (this._currentAirport == value)
						return;

					Log.Info("AIRPORT => {0} -> {1}", this._currentAirport.AirportCode, value.AirportCode);
					this._currentAirport = value;
				}
			}
			private Airport.Header _currentAirport;

			public bool IsInsideCurrentAirportZone {
				get { return this._isInsideCurrentAirportZone; }
			}
			private bool _isInsideCurrentAirportZone = false;
			/// <summary>
			/// Only real changes are logged and stored; the reason appears only in the log.
			/// </summary>
			public void SetIsInsideCurrentAirportZone(bool isInAZ, String reason) {
				if (isInAZ != this._isInsideCurrentAirportZone) {
					Log.Info("ZONE => {0} -> {1} ({2})", this._isInsideCurrentAirportZone, isInAZ, reason);
					this._isInsideCurrentAirportZone = isInAZ;
				}
			}

			public AirportRunway.DirectionalRunway CurrentRunway {
				get { return this._currentRunway; }
				private set { this._currentRunway = value; }
			}
			private AirportRunway.DirectionalRunway _currentRunway;

			public Distance DistanceToNextLandingPoint {
				get { return this._distanceToNextLandingPoint; }
				private set { this._distanceToNextLandingPoint = value; }
			}
			private Distance _distanceToNextLandingPoint;

			public Altitude NextLandingPointElevation {
				get { return this._nextLandingPointElevation; }
				private set { this._nextLandingPointElevation = value; }
			}
			private Altitude _nextLandingPointElevation;

			public bool IsMovingTowardsNextLandingPoint {
				get { return this._nextLandingPointClosure == ClosureMode.MovingTowards; }
			}
			public bool IsMovingAwayFromNextLandingPoint {
				get { return this._nextLandingPointClosure == ClosureMode.MovingAway; }
			}

			/// <summary>
			/// Closure resets to Unknown whenever the landing waypoint changes or no earlier
			/// distance exists. For the same waypoint, a smaller distance means MovingTowards and a
			/// larger one MovingAway, while an equal distance keeps the previous closure. Example:
			/// 5.0 nm and then 4.8 nm to the same waypoint gives MovingTowards.
			/// </summary>
			internal void UpdateLandingTargets(Waypoint nextLandingPoint, Distance distanceToNextLandingPoint, Waypoint previousTakeOffPoint, Distance distFromPreviousTakeoffPoint) {
				Airport.Header tempAirport;
				if (nextLandingPoint == null) {
					this.NextLandingPoint = null;
					this.DistanceToNextLandingPoint = Distance.Null;
				}
				else {
					Waypoint oldLandingPoint = this.NextLandingPoint;

					if (oldLandingPoint != nextLandingPoint || oldLandingPoint == null || this.DistanceToNextLandingPoint.IsNull) {
						this._nextLandingPointClosure = ClosureMode.Unknown;
					}
					else {
						if (distanceToNextLandingPoint.IsNull)
							this._nextLandingPointClosure = ClosureMode.Unknown;
						else if (distanceToNextLandingPoint < this.DistanceToNextLandingPoint)
							this._nextLandingPointClosure = ClosureMode.MovingTowards;
						else if (distanceToNextLandingPoint > this.DistanceToNextLandingPoint)
							this._nextLandingPointClosure = ClosureMode.MovingAway;
					}

					this.NextLandingPoint = nextLandingPoint;
					this.DistanceToNextLandingPoint = distanceToNextLandingPoint;
				}

				if (this.NextLandingPoint == null) {
					this.NextLandingPointElevation = Altitude.Null;
					this.PlannedAirport = Airport.Header.Null;
					this._altitudeAboveNextLandingPoint = Altitude.Null;
				}
				else {
					// Altitude above the landing point uses whatever GPS altitude TryUpdateGpsData
					// last stored; if either value is missing, it becomes Null.
					this.NextLandingPointElevation = Elevations.ElevationService.Instance.GetElevation(0, this.UseFilteredElevationData, this.NextLandingPoint.Location);
					if (this.NextLandingPointElevation.IsValid && this._gpsAltitude.IsValid) {
						this._altitudeAboveNextLandingPoint = this._gpsAltitude - this.NextLandingPointElevation;
					}
					else {
						this._altitudeAboveNextLandingPoint = Altitude.Null;
					}

					// A planned airport is kept only while the distance is valid and under
					// MaxLandingDistance, 4 nm by default.
					if (this.DistanceToNextLandingPoint.IsValid && this.DistanceToNextLandingPoint < FlightPhaseManager.PhaseThresholds.MaxLandingDistance) {
						tempAirport = this.NextLandingPoint.GetAssociatedAirport(false);
						if (tempAirport != this.PlannedAirport)
							this.PlannedAirport = tempAirport;
					}
					else {
						this.PlannedAirport = Airport.Header.Null;
					}
				}

				if (previousTakeOffPoint == null) {
					this.PreviousTakeoffPoint = null;
					this.PreviousAirport = Airport.Header.Null;
					this.DistanceFromPreviousTakeoffPoint = Distance.Null;
				}
				else {
					this.PreviousTakeoffPoint = previousTakeOffPoint;
					tempAirport = this.PreviousTakeoffPoint.GetAssociatedAirport(false);

					// A custom landing's fake header stands in when the takeoff waypoint has no
					// airport, so departures from custom sites still yield a previous airport.
					if (tempAirport.IsNull) {
						// Possibly a fake airport?
						if (this.PreviousTakeoffPoint.IsCustomLanding) {
							Data.CustomLocation cl = this.PreviousTakeoffPoint.GetAssociatedCustomLocation();
							if (cl != null) {
								tempAirport = cl.GetFakeAirport();
							}
						}
					}

					this.DistanceFromPreviousTakeoffPoint = distFromPreviousTakeoffPoint;
					if (tempAirport != this.PreviousAirport)
						this.PreviousAirport = tempAirport;
				}
			}

			/// <summary>
			/// Tries route candidates in priority order, and the first match sets
			/// DistanceToCurrentAirport. The order is: the planned airport within
			/// AirportGuessingDistance of its edge; the previous airport the same way; the planned
			/// airport under MaxLandingDistance; the previous airport under MaxTakeoffDistance.
			/// Example: 6000 ft to the landing point minus a 2000 ft radius leaves 4000 ft, which
			/// is under 4500 ft, so the planned airport wins.
			/// </summary>
			private bool _tryToDesignateCurrentAirport() {
				Distance distance = this.DistanceToNextLandingPoint;
				Distance lastTakeoffDistance = this.DistanceFromPreviousTakeoffPoint;

				Airport.Header plannedAirport = this.PlannedAirport;
				Airport.Header previousAirport = this.PreviousAirport;

				if (plannedAirport.IsValid) {
					if (this.NextLandingPoint != null) {
						plannedAirport = this.PlannedAirport;
						if (plannedAirport.IsValid)
							distance -= plannedAirport.MoreInfo.Radius;
						if (distance < FlightPhaseManager.PhaseThresholds.AirportGuessingDistance) {
							this.CurrentAirport = this.PlannedAirport;
							this.DistanceToCurrentAirport = distance;
							return true;
						}
					}
				}
				if (previousAirport.IsValid) {
					if (this.PreviousTakeoffPoint != null) {
						if (previousAirport.IsValid)
							lastTakeoffDistance -= previousAirport.MoreInfo.Radius;
						if (lastTakeoffDistance < FlightPhaseManager.PhaseThresholds.AirportGuessingDistance) {
							this.CurrentAirport = this.PreviousAirport;
							this.DistanceToCurrentAirport = lastTakeoffDistance;
							return true;
						}
					}
				}

				plannedAirport = this.PlannedAirport;
				if (plannedAirport.IsValid) {
					// The distance here is already reduced by the radius when the first check ran.
					// With the default 4 nm, the planned airport is accepted within 4 nm while
					// closing in and within 2 nm regardless of closure.
					if (distance < FlightPhaseManager.PhaseThresholds.MaxLandingDistance) {
						if (this.IsMovingTowardsNextLandingPoint || distance.Feet < FlightPhaseManager.PhaseThresholds.MaxLandingDistance.Feet / 2) {         // some compatibility with non-garmin landing point distance readings
							this.CurrentAirport = this.PlannedAirport;
							this.DistanceToCurrentAirport = distance;
							return true;
						}
					}
				}

				previousAirport = this.PreviousAirport;
				if (previousAirport.IsValid) {
					if (lastTakeoffDistance < FlightPhaseManager.PhaseThresholds.MaxTakeoffDistance) {
						this.CurrentAirport = this.PreviousAirport;
						this.DistanceToCurrentAirport = lastTakeoffDistance;
						return true;
					}
				}

				return false;
			}

			/// <summary>
			/// With no route candidate, cruising with an active route and the any-airport setting
			/// off clears the airport and runway. Otherwise the AirportGuess result is adopted
			/// whenever it differs: the runway is cleared, and the guess's distance is copied when
			/// its airport is valid.
			/// </summary>
			private void _designateCurrentAirport() {
				if (!this._tryToDesignateCurrentAirport()) {
					bool hasRoute = AppState.ActiveFlightPlan.Route != null && AppState.ActiveFlightPlan.Route.Count > 0;
					if (!AppState.AppSettings.ConsiderAnyAirportForAirportZone && hasRoute && this.Aircraft.FlightPhase == FlightPhase.Cruise) {
						this.CurrentAirport = Airport.Header.Null;
						this.CurrentRunway = null;
					}
					else {
						this.AirportGuess.Update(this._manager.CurrentPhase, this.Aircraft);
						if (this.CurrentAirport != this.AirportGuess.Airport) {
							if (this.CurrentRunway != null) {
								this._unseizeRunway(this.CurrentAirport, null);
							}
							if (this.AirportGuess.Airport.IsValid) {
								if (this.AirportGuess.Airport.MoreInfo.HighlightedRunway != null) {
									this._unseizeRunway(this.AirportGuess.Airport, this.AirportGuess.Airport.MoreInfo.HighlightedRunway);
								}
							}
							this.CurrentAirport = this.AirportGuess.Airport;
							this.CurrentRunway = null;
							if (this.CurrentAirport.IsValid)
								this.DistanceToCurrentAirport = this.AirportGuess.DistanceToAirport;
						}
					}
				}
			}

			private void _unseizeRunway(Airport.Header airport, AirportRunway.DirectionalRunway runway) {
			}
			/// <summary>
			/// The base direction is tried first, so it wins when both could qualify, and the
			/// reciprocal's Update runs only when the base one returns false.
			/// </summary>
			private AirportRunway.DirectionalRunway _evaluateRunwayForImminentAlignment(AirportRunway runway, Time expiration) {
				if (runway.BaseDirection.CandidateResult.Update(expiration))
					return runway.BaseDirection;
				else if (runway.ReciprocalDirection.CandidateResult.Update(expiration))
					return runway.ReciprocalDirection;
				return null;
			}

			/// <summary>
			/// Returns false when there is no GPS instance or fix, the location is null, or speed
			/// has been missing past its keep-alive window; location, altitude and height are then
			/// left as they were. Climb-rate availability does not affect the result.
			/// </summary>
			internal bool TryUpdateGpsData() {
				GPS gpsInstance = GPS.Instance;
				if (gpsInstance == null || !gpsInstance.HasFix)
					return false;

				if (gpsInstance.Location.IsNull)
					return false;

				if (!this._updateSmoothedSpeed(gpsInstance.Speed))
					return false;
				this._updateSmoothedClimbRate(gpsInstance.VerticalSpeedFPM);

				this._gpsLocation = gpsInstance.Location;
				this._gpsAltitude = gpsInstance.Altitude.HasValue ? gpsInstance.Altitude.Value : Altitude.Null;
				this._groundElevation = Elevations.ElevationService.Instance.GetElevation(0, this.UseFilteredElevationData, this._gpsLocation);
				// Height above ground is GPS altitude minus the terrain elevation at the fix; it
				// is Null when GPS gives no altitude.
				this.heightAboveGround = this._gpsAltitude.IsValid ? this._gpsAltitude - this._groundElevation : Altitude.Null;

				return true;
			}

			/// <summary>
			/// A missing sample keeps the previous smoothed value and availability for 10 s after
			/// the last good sample, then marks speed unavailable and zero. Each good sample is
			/// averaged with the previous one, rounding half up: 100 kt and 105 kt give (205 + 1)
			/// &gt;&gt; 1 = 103 kt.
			/// </summary>
			private bool _updateSmoothedSpeed(Speed? speedProvider) {
				if (!speedProvider.HasValue) {
					if ((this._manager._durationTimer - this._speedTimestamp).Milliseconds < 10000) {
						// Keep alive for 10 seconds
					} else {
						this._isSpeedAvailable = false;
						this.smoothedSpeed = Speed.Zero;
					}
				} else {
					Speed tempSpeed = speedProvider.Value;
					this.smoothedSpeed = Speed.FromKnots((this._lastKnownSpeed.Knots + tempSpeed.Knots + 1) >> 1);

					this._isSpeedAvailable = true;
					this._lastKnownSpeed = tempSpeed;
					this._speedTimestamp = this._manager._durationTimer;
				}

				return this._isSpeedAvailable;
			}
			/// <summary>
			/// Uses the same scheme as speed. The shift floors toward negative numbers, so -500 fpm
			/// and -300 fpm give (-800 + 1) &gt;&gt; 1 = -400.
			/// </summary>
			private bool _updateSmoothedClimbRate(int? climbRateProvider) {
				if (!climbRateProvider.HasValue) {
					if ((this._manager._durationTimer - this._climbRateTimestamp).Milliseconds < 10000) {
						// Keep alive for 10 seconds
					} else {
						this._isClimbRateAvailable = false;
						this.smoothedClimbRate = Altitude.Zero;
					}
				} else {
					Altitude tempClimbRate = Altitude.FromFeet(climbRateProvider.Value);
					this.smoothedClimbRate = Altitude.FromFeet((this._lastKnownClimbRate.Feet + tempClimbRate.Feet + 1) >> 1);

					this._isClimbRateAvailable = true;
					this._lastKnownClimbRate = tempClimbRate;
					this._climbRateTimestamp = this._manager._durationTimer;
				}

				return this._isClimbRateAvailable;
			}

			/// <summary>
			/// DetermineNextPhase calls this to turn the gathered state into the next phase.
			/// </summary>
			internal abstract FlightPhase ApplyPhaseHold(FlightPhase currentPhase);

			/// <summary>
			/// Fallback source for CurrentAirport when no route candidate applies.
			/// </summary>
			public AirportGuess AirportGuess = new AirportGuess();
			protected Altitude _groundElevation;
			protected Coordinate _gpsLocation;
			protected Altitude _gpsAltitude;
			protected Altitude _altitudeAboveNextLandingPoint;
			protected bool _isSpeedAvailable;
			protected bool _isClimbRateAvailable;
			internal Speed smoothedSpeed;
			private Speed _lastKnownSpeed;
			private Time _speedTimestamp;
			protected double _bearingAtTakeoff;
			internal Altitude heightAboveGround;
			internal Altitude smoothedClimbRate;
			private Altitude _lastKnownClimbRate;
			private Time _climbRateTimestamp;

			public Distance CurrentAirportDistance;
			public Distance CurrentDistanceToLandingThreshold;
			public bool IsApproachingCurrentAirport = false;
			public Distance DistanceToCurrentAirport;
			public Angle CurrentAirportCourse;
			public bool UseFilteredElevationData = false;

			/// <summary>
			/// Starts as Unknown and is changed only by UpdateLandingTargets.
			/// </summary>
			protected ClosureMode _nextLandingPointClosure = ClosureMode.Unknown;

			public AircraftState Aircraft;
		}
	}
}
