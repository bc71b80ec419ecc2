using System;

namespace lorriRo {
	public partial class FlightPhaseManager {
		public abstract partial class BaseFlightPhaseLogic {
			private Distance _lastAirportDistance = Distance.Null;
			private Airport.Header _lastDistanceAirport;

			/// <summary>
			/// Picks the current airport (planned, previous or guessed) and works out, from the
			/// last GPS reading, the distance to its edge, whether the airplane is inside its zone,
			/// whether it is approaching it (closing in while descending, kept until it turns away
			/// outside the zone, climbs away or is on the ground) and the runway it lines up with.
			/// </summary>
			internal void UpdateCurrentAirport() {
				this._designateCurrentAirport();

				Airport.Header airport = this.CurrentAirport;
				if (airport.IsNull || this._gpsLocation.IsNull) {
					this.SetIsInsideCurrentAirportZone(false, "no airport");
					this.IsApproachingCurrentAirport = false;
					this.CurrentRunway = null;
					this.CurrentAirportDistance = Distance.Null;
					this.CurrentDistanceToLandingThreshold = Distance.Null;
					this._lastAirportDistance = Distance.Null;
					return;
				}

				DistanceBearing toAirport = new DistanceBearing(this._gpsLocation, airport.Location);
				Distance toEdge = toAirport.Distance - airport.MoreInfo.Radius;
				if (toEdge.Feet < 0)
					toEdge = Distance.FromFeet(0);
				this.CurrentAirportCourse = toAirport.Bearing;
				this.CurrentAirportDistance = toEdge;
				this.SetIsInsideCurrentAirportZone(toEdge < FlightPhaseManager.PhaseThresholds.AirportZoneDistance, "distance to edge " + toEdge);

				if (this._lastDistanceAirport != airport) {
					this._lastDistanceAirport = airport;
					this._lastAirportDistance = Distance.Null;
					this.IsApproachingCurrentAirport = false;
				}

				bool closing = this._lastAirportDistance.IsValid && toAirport.Distance < this._lastAirportDistance;
				bool descending = this._isClimbRateAvailable && this.smoothedClimbRate.Feet < -100;
				bool climbing = this._isClimbRateAvailable && this.smoothedClimbRate.Feet > 100;
				if (closing && descending)
					this.IsApproachingCurrentAirport = true;
				else if (climbing || (!closing && !this.IsInsideCurrentAirportZone) || this._manager.CurrentPhase <= FlightPhase.OnGround)
					this.IsApproachingCurrentAirport = false;
				this._lastAirportDistance = toAirport.Distance;

				// Runway results older than three seconds are started afresh.
				Time expiration = Time.ApplicationTime - Time.FromSeconds(3);
				AirportRunway.DirectionalRunway runway = null;
				foreach (AirportRunway r in airport.MoreInfo.Runways) {
					runway = this._evaluateRunwayForImminentAlignment(r, expiration);
					if (runway != null)
						break;
				}
				this.CurrentRunway = runway;
				this.CurrentDistanceToLandingThreshold = (runway != null && this.IsApproachingCurrentAirport)
					? new DistanceBearing(this._gpsLocation, runway.StartLocation).Distance
					: Distance.Null;
			}
		}

		public partial class AirportGuess {
			/// <summary>
			/// Guesses the queried airport whose edge is nearest to location, if that edge lies
			/// within the maximum landing distance; otherwise no airport.
			/// </summary>
			private void _selectAirport(Coordinate location) {
				Airport.Header best = lorriRo.Airport.Header.Null;
				Distance bestToEdge = Distance.MaxValue;
				Distance bestDistance = Distance.Null;

				foreach (Airport.Header candidate in this.QueryResult) {
					if (candidate.IsNull)
						continue;
					Distance distance = Utilities.Geo.FindDistance(location, candidate.Location, false);
					Distance toEdge = distance - candidate.MoreInfo.Radius;
					if (toEdge < bestToEdge) {
						best = candidate;
						bestToEdge = toEdge;
						bestDistance = distance;
					}
				}

				if (best.IsValid && bestToEdge < FlightPhaseManager.PhaseThresholds.MaxLandingDistance) {
					this.Airport = best;
					this.DistanceToAirport = bestDistance;
				}
				else {
					this.Airport = lorriRo.Airport.Header.Null;
					this.DistanceToAirport = Distance.Null;
				}
			}
		}
	}
}
