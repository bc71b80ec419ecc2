/*
 * Keeps a cached guess of the nearest airport for the phase logic and refreshes it only when the
 * cached answer goes stale. Update asks _isQueryUpdateNeeded whether a new guess is warranted. If
 * so, _executeAirportQuery refills QueryResult from the nav database, the aircraft snapshot is
 * stored and _selectAirport runs; otherwise only DistanceToAirport is refreshed. Query spacing and
 * radius are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using lorriRo.Data;

namespace lorriRo {
	public partial class FlightPhaseManager {
		public partial class AirportGuess {
			/// <summary>
			/// True once ApplicationTime passes the expiry that Update stamps, ExpirationInterval
			/// after the last query.
			/// </summary>
			public bool IsExpired {
				get { return Time.ApplicationTime > ExpirationTime; }
			}

			public Airport.Header Airport;
			public Distance DistanceToAirport;
			public Coordinate Location;
			public Altitude AGL;
			public Angle Course;
			public bool IsTakeOff;
			/// <summary>
			/// Centre of the last nav database search; it stays null until the first search, and a
			/// null value forces that search.
			/// </summary>
			public Coordinate QueryLocation;
			public Time ExpirationTime;

			public static Coordinate1 QueryRadius = Coordinate1.FromMinutes(15);
			private static Coordinate1 _querySpacing;
			private static int _querySpacingSquared = 0;
			/// <summary>
			/// A new spacing also caches the square of its base units shifted right by 15, the same
			/// scale _executeAirportQuery uses for movement, so the two compare without a square
			/// root. Setting the same value does nothing.
			/// </summary>
			public static Coordinate1 QuerySpacing {
				get { return _querySpacing; }
				private set {
					if (_querySpacing.BaseUnits == value.BaseUnits)
						return;
					_querySpacing = value;
					int scale = _querySpacing.BaseUnits >> 15;
					_querySpacingSquared = scale * scale;
				}
			}

			/// <summary>
			/// The radius in minutes is the spacing in minutes plus the rounded nautical miles plus
			/// 2. Example: 15 minutes of spacing and 2 nm give 19; the 4500 ft guessing distance
			/// rounds to 1 nm, which gives 18.
			/// </summary>
			internal static void UpdateQueryRadius(Distance distance) {
				int dist = (int) Math.Round(distance.InNauticalMiles);
				Coordinate1 q = QuerySpacing;
				int halfDiag = (int) Math.Round(q.Degrees * 60.0);
				QueryRadius = Coordinate1.FromMinutes(halfDiag + dist + 2); // +2 is to let the search radius bleed a bit in case the angle is exactly 45 degrees
			}

			public List<Airport.Header> QueryResult = new List<Airport.Header>();
			public static Time ExpirationInterval = Time.FromSeconds(5);
			public static Angle CourseChangeUpdateThreshold = Angle.FromDegrees(15);
			public static Altitude AGLDropUpdateThreshold = Altitude.FromFeet(100);

			/// <summary>
			/// Returns whether a valid airport is held after the call. Location, AGL and Course are
			/// written only when a query runs, so later change checks compare against the state at
			/// that query.
			/// </summary>
			public bool Update(FlightPhase currentMode, AircraftState airplaneState) {
				Coordinate location = airplaneState.Location;
				if (this._isQueryUpdateNeeded(currentMode, airplaneState)) {
					_executeAirportQuery(location);
					this.ExpirationTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + ExpirationInterval.Milliseconds);
					this.Location = location;
					this.AGL = airplaneState.AGL;
					this.Course = airplaneState.Course;
					_selectAirport(location);
				}
				else {
					_updateDistanceToAirport(location);
				}

				return this.Airport.IsValid;
			}

			private bool _isQueryUpdateNeeded(FlightPhase currentMode, AircraftState airplaneState) {
				if (airplaneState.AGL.IsNull)
					return false;
				// The threshold starts at 1000 ft and rises to the held airport's pattern
				// altitude. With the padding below and 100 ft more, no airport gives a 1350 ft
				// gate and a 1500 ft pattern gives 1850 ft.
				Altitude localCheckAltitudeThreshold = Altitude.FromFeet(1000);
				if (this.Airport.IsValid)
					localCheckAltitudeThreshold.Feet = Math.Max(localCheckAltitudeThreshold.Feet,
						this.Airport.MoreInfo.PatternAltitude);

				// if runway data is unavailable, add a padding of 250ft just to make sure we don't delete all available airports on takeoff
				FlightPhaseManager.PhaseThresholds.AirportGuessingAGL = localCheckAltitudeThreshold + Altitude.FromFeet(250);

				Altitude guessingAltitude = FlightPhaseManager.PhaseThresholds.AirportGuessingAGL;
				guessingAltitude.Feet += 100;
				// Above the gate, an aircraft beyond the cruise threshold drops its guess and runs
				// no query. Below the cruise threshold, an existing airport is still evaluated,
				// while having no airport stays that way.
				if (airplaneState.AGL > guessingAltitude) {
					if (airplaneState.AGL.Feet > FlightPhaseManager.PhaseThresholds.CruiseAGLThreshold.Feet) {
						this.Airport = lorriRo.Airport.Header.Null;
						return false;
					}
					if (this.Airport.IsNull)
						return false;
				}

				bool needsUpdate = this.IsExpired;

				this.IsTakeOff = this.Airport.IsValid && currentMode >= FlightPhase.Takeoff_Low && currentMode <= FlightPhase.Takeoff_High;

				if (this.Airport.IsValid) {
					// While departing, the held airport is kept even after expiry, until
					// DistanceToAirport is positive and at least AirportGuessingDistance.
					if (this.IsTakeOff) {
						if (this.DistanceToAirport.Feet <= 0)
							return false;
						if (this.DistanceToAirport < FlightPhaseManager.PhaseThresholds.AirportGuessingDistance)
							return false;
					}
				}
				if (!needsUpdate) {
					// The course change is the absolute difference of raw angle units from the
					// course stored at the last query. A change above 15 degrees forces a query.
					Angle courseDelta = airplaneState.Course - this.Course;
					if (courseDelta._BaseUnits < 0) {
						courseDelta._BaseUnits *= -1;
					}

					needsUpdate = courseDelta > CourseChangeUpdateThreshold;
				}
				if (!needsUpdate && this.Airport.IsNull) {
					// When AGL goes down beyond difference threshold
					needsUpdate = this.AGL - airplaneState.AGL > AGLDropUpdateThreshold;
				}

				return needsUpdate;
			}

			/// <summary>
			/// Spacing must be set first because UpdateQueryRadius reads it.
			/// </summary>
			static AirportGuess() {
				QuerySpacing = Coordinate1.FromMinutes(15);
				UpdateQueryRadius(Distance.FromNauticalMiles(2));
			}

			private void _executeAirportQuery(Coordinate location) {
				const int searchResults = 40;

				Distance distance = Distance.FromNauticalMiles(20);
				// Subtraction binds tighter than the shift, so each axis is scaled after the
				// difference is taken.
				int xd = location.Latitude.BaseUnits - this.QueryLocation.Latitude.BaseUnits >> 15;
				int yd = location.Longitude.BaseUnits - this.QueryLocation.Longitude.BaseUnits >> 15;
				int distanceSquared = xd * xd + yd * yd;

				// The search runs only when none has run yet or the scaled squared movement
				// reaches the spacing square; otherwise QueryResult is reused.
				if (this.QueryLocation.IsNull || distanceSquared >= _querySpacingSquared) {
					List<Airport.SearchResult> airports = NavDB.Find.AirportsByLocation(location, distance, searchResults, false, false);
					this.QueryResult.Clear();
					foreach (Airport.SearchResult result in airports) {
						Airport.Header airport = result.Airport;
						this.QueryResult.Add(airport);
					}
					this.QueryLocation = location;

					// will also inject a customized landing airport, if applicable
					Data.CustomLocation custom = Data.CustomLocation.Controller.Instance.FindClosestLandingInRange(location, distance);
					if (custom != null) {
						Airport.Header fakeHeader = custom.GetFakeAirport();
						if (fakeHeader.IsValid) {
							// Place the custom landing user contributions to the searchable airport list
							this.QueryResult.Add(fakeHeader);
						}
					}
				}
			}

			/// <summary>
			/// With no airport held, DistanceToAirport keeps its last value.
			/// </summary>
			private void _updateDistanceToAirport(Coordinate location) {
				if (this.Airport.IsValid) {
					this.DistanceToAirport = Utilities.Geo.FindDistance(location, this.Airport.Location, false);
				}
			}
		}
	}
}
