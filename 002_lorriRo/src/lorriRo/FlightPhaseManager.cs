/*
 * Runs the flight phase state machine through one shared Instance. Each Update pushes route
 * targets into Logic, refreshes the current airport, asks DetermineNextPhase for a phase, switches
 * through _stepIntoNewPhase, raises Updated, and keeps flight-time and status logging going.
 * DetermineNextPhase handles GPS loss and a recalibration countdown, then defers to
 * ApplyPhaseHold, which in AirplaneLogic delays each transition until it persists for a few
 * seconds. Phase changes drive the takeoff and landing flags, the flight timer and state saving.
 * PhaseThresholds is null until SetPhaseThresholds assigns it.
 */
using System;
using lorriRo.Data;

namespace lorriRo {
	public partial class FlightPhaseManager {
		public FlightPhaseManager() {
			this.Logic = new AirplaneLogic();
			// Attaching right away gives the logic access to this manager's _durationTimer, which
			// its smoothing needs.
			Logic.AttachManager(this);
		}

		/// <summary>
		/// FallbackToDataFreeLogic writes its error message to this instance rather than to the
		/// caller.
		/// </summary>
		public static readonly FlightPhaseManager Instance = new FlightPhaseManager();

		/// <summary>
		/// Clears the airport search results cached by the logic's AirportGuess.
		/// </summary>
		public void OnAirportDBUpdate() {
			this.Logic.AirportGuess.QueryResult.Clear();
		}

		public bool WasPhaseEverKnown {
			get { return _wasPhaseEverKnown; }
			private set { _wasPhaseEverKnown = value; }
		}
		private bool _wasPhaseEverKnown = false;

		public FlightPhase CurrentPhase {
			get { return _currentPhase; }
			private set { _currentPhase = value; }
		}
		private FlightPhase _currentPhase = FlightPhase.Unknown;

		public FlightPhase PreviousPhase {
			get { return _previousPhase; }
			private set { _previousPhase = value; }
		}
		private FlightPhase _previousPhase = FlightPhase.Unknown;

		public String ErrorMessage {
			get { return _errorMessage; }
			private set { _errorMessage = value; }
		}
		private String _errorMessage;

		public event Action<FlightPhase, FlightPhase> CurrentPhaseChanged;

		public event Action Updated;

		public Waypoint CurrentTargetWaypoint {
			get { return _currentTargetWaypoint; }
			private set { _currentTargetWaypoint = value; }
		}
		private Waypoint _currentTargetWaypoint;

		public Time TimeToLogStatus = Time.Zero;

		public bool IsGpsDataAvailable {
			get { return _isGpsDataAvailable; }
			private set { _isGpsDataAvailable = value; }
		}
		private bool _isGpsDataAvailable = false;

		public bool IsTakeOff {
			get { return _isTakeOff; }
			private set { _isTakeOff = value; }
		}
		private bool _isTakeOff = false;

		public bool IsLanding {
			get { return _isLanding; }
			private set { _isLanding = value; }
		}
		private bool _isLanding = false;

		/// <summary>
		/// Relies on enum order: only phases declared after OnGround count as in flight.
		/// </summary>
		public bool IsInFlight {
			get { return CurrentPhase > FlightPhase.OnGround; }
		}

		public bool IsOnGround {
			get { return CurrentPhase == FlightPhase.OnGround; }
		}

		/// <summary>
		/// Goes through the normal switch path, so events, trip bookkeeping and logging all run;
		/// nothing happens when already on the ground.
		/// </summary>
		public void Reset() {
			_stepIntoNewPhase(FlightPhase.OnGround);
		}

		public Time MaxTimeForNextUpdate {
			get { return _maxTimeForNextUpdate; }
			private set { _maxTimeForNextUpdate = value; }
		}

		public void Update(Waypoint currentTargetWaypoint, Waypoint nextLandingPoint, Distance distanceToNextLandingPoint, Waypoint previousTakeOffPoint, Distance distFromPreviousTakeoffPoint) {
			// The deadline moves 3 s ahead on every call. The phase is evaluated after the landing
			// targets are refreshed, so it works from this update's route data.
			MaxTimeForNextUpdate = Time.ApplicationTime + Time.FromSeconds(3);

			this.CurrentTargetWaypoint = currentTargetWaypoint;

			Logic.UpdateLandingTargets(nextLandingPoint, distanceToNextLandingPoint, previousTakeOffPoint, distFromPreviousTakeoffPoint);

			Logic.UpdateCurrentAirport();

			FlightPhase newPhase = DetermineNextPhase(CurrentPhase, true);
			if (newPhase != CurrentPhase)
				_stepIntoNewPhase(newPhase);

			// updated event triggered after current phase has been established.
			if (Updated != null)
				Updated();

			// Status is logged at most every 3 minutes, and only in flight. A phase change zeroes
			// TimeToLogStatus, so the next update logs at once.
			if (Time.ApplicationTime > this.TimeToLogStatus) {
				this.TimeToLogStatus = Time.ApplicationTime + Time.FromMinutes(3);
				if (this.CurrentPhase > FlightPhase.OnGround) {
					AircraftState aState = AircraftState.Current;
					Log.Info("PHASE {0}, POS {1}, ALT {2}, SPEED {3}, COURSE {4}", this.CurrentPhase,
						aState.Location, aState.Altitude,
						aState.Speed, aState.Course);
				}
			}

			if (IsInFlight) {
				// Stamped on every in-flight update; CurrentFlightDuration subtracts the start
				// time from it, so the timer grows only while flying.
				_lastTimeInFlight = Time.ApplicationTime;
				AppState.StateStore.SaveIfNeeded(false);
			}
		}

		private void _stepIntoNewPhase(FlightPhase newPhase) {
			if (newPhase == this.CurrentPhase)
				return; // no change

			if (newPhase == FlightPhase.OnGround && AppState.ActiveFlightPlan.Route.Count > 0) {
				// indicate that the plan should no longer be preserved across sessions
				// since the user must have made a choice very recently
				AppState.ActiveFlightPlan.PreserveRestoredPlan = false;
				AppState.ActiveFlightPlan.RestorePlanData = null;
			}

			// If a step below throws, the error is logged, but the phase fields may already hold
			// the new values.
			try {
				this.PreviousPhase = this.CurrentPhase;
				this.CurrentPhase = newPhase;
				if (this.CurrentPhase >= FlightPhase.OnGround) {
					this.WasPhaseEverKnown = true;
				}
				// Each switch restarts the takeoff/landing timer that DetermineNextPhase
				// accumulates.
				this._maxTimeForTakeOffOrLanding = Time.Zero;
				if (this.CurrentPhase != FlightPhase.Unknown)
					this.ErrorMessage = null;

				UpdateTripInfoAfterPhaseChange();

				if (CurrentPhaseChanged != null)
					CurrentPhaseChanged(this.PreviousPhase, this.CurrentPhase);

				if (AppState.AircraftStatus != null)
					Log.Info("PHASE {0}->{1}, Spd {2}kt, MSL {3}, AGL {4}", this.PreviousPhase, this.CurrentPhase, this.CurrentTargetWaypoint, AppState.AircraftStatus.Speed.Knots, AppState.AircraftStatus.Altitude, AppState.AircraftStatus.AGL);

				this.TimeToLogStatus = Time.Zero;
				this._deviceSleepingRequestMade = false;
			}
			catch (Exception ex) {
				Log.Error("Failed to switch from phase {0} to {1}, msg: {2}", this.PreviousPhase, newPhase, ex);
			}
		}

		public static void OnResumeApplication() {
			// Holds the phase for five successful GPS updates; the update after them continues
			// from the phase computed during the hold.
			_gpsRecalibrationRequired = 5;
		}

		public FlightPhase DetermineNextPhase(FlightPhase startingPhase, bool updateGPS) {
			Time previousCalcTime = this._durationTimer;
			this._durationTimer = Time.ApplicationTime;
			// Elapsed time goes into the takeoff/landing timer, except on the first call, when
			// there is no earlier timestamp.
			if (previousCalcTime.Milliseconds > 0) {
				Time elapsedSinceLastUpdate = this._durationTimer - previousCalcTime;
				this._maxTimeForTakeOffOrLanding.Milliseconds += elapsedSinceLastUpdate.Milliseconds;
			}

			if (updateGPS) {
				// When a GPS update fails while GPS counts as available, the phase is held and
				// recalibration is rearmed: 2 updates from Cruise, 5 otherwise. After 12
				// consecutive failures GPS is marked unavailable and the result falls back to
				// Unknown. Failures while GPS is already unavailable go straight to the fallback.
				if (!this.Logic.TryUpdateGpsData()) {
					this._gpsConsecutiveFailureCount++;
					if (IsGpsDataAvailable) {
						_gpsRecalibrationRequired = (startingPhase == FlightPhase.Cruise) ? 2 : 5;
						if (this._gpsConsecutiveFailureCount < 12)
							return startingPhase;
						Log.Info("PHASE => No more useful data from GPS, will use data-free logic starting from {0}", startingPhase);
						IsGpsDataAvailable = false;
					}
				}
				else {
					this._gpsConsecutiveFailureCount = 0;
					if (!IsGpsDataAvailable) {
						Log.Info("PHASE => Got useful data from GPS, will switch to GPS-based logic starting from {0}", startingPhase);
						IsGpsDataAvailable = true;
					}

					// Counts down over successful updates. Above zero, the phase is held and
					// ApplyPhaseHold's result is kept in _dataFreeCalcPhase. At zero, the count
					// drops to -1, its idle value, and the kept phase becomes the starting point.
					// Example: from 2, two updates hold and the third continues from the kept
					// phase.
					if (_gpsRecalibrationRequired > 0) {
						_gpsRecalibrationRequired--;
						this._dataFreeCalcPhase = Logic.ApplyPhaseHold(startingPhase);

						return startingPhase;
					}
					else if (_gpsRecalibrationRequired == 0) {
						_gpsRecalibrationRequired--;
						Log.Info("PHASE => Concluded recalibration, will switch to GPS-based logic starting from {0} while data-free said it was {1}", startingPhase, this._dataFreeCalcPhase);
						startingPhase = this._dataFreeCalcPhase;
					}
				}
			}

			if (!IsGpsDataAvailable)
				return FallbackToDataFreeLogic("GPS data unavailable");

			return Logic.ApplyPhaseHold(startingPhase);
		}

		public static bool IsHelicopterIcon {
			get { return AppState.AppSettings.PositionIcon.StartsWith("Helicopter"); }
		}

		public static int MinutesToResetFlightTimerOnGround() {
			// Zero selects the default of 20 minutes for the helicopter icon or 5 otherwise; the
			// value is capped at 1440 minutes, one day.
			int resetMinutes = AppState.AppSettings.MinutesToResetFlightTimer;
			if (resetMinutes == 0)
				resetMinutes = DefaultMinutestoResetFlightTimerOnGround;
			resetMinutes = Math.Min(1440, resetMinutes);
			return resetMinutes;
		}

		public static int DefaultMinutestoResetFlightTimerOnGround {
			get { return IsHelicopterIcon ? 20 : 5; }
		}

		private void UpdateTripInfoAfterPhaseChange() {
			// Both ranges rely on enum order, with Landing_High declared before Landing_Low.
			IsTakeOff = CurrentPhase >= FlightPhase.Takeoff_Low && CurrentPhase <= FlightPhase.Takeoff_High;
			IsLanding = CurrentPhase >= FlightPhase.Landing_High && CurrentPhase <= FlightPhase.Landing_Low;

			// Changes between two in-flight phases need no trip bookkeeping. On leaving the
			// ground, a new flight resets the timer and expires alert inhibitions. A resumable
			// flight instead reassigns its own duration, which re-anchors the start to now so
			// ground time is not counted. Example: with 30 min flown, a reassignment at time T
			// sets the start to T minus 30 min.
			if (IsInFlight) {
				if (PreviousPhase > FlightPhase.OnGround)
					return;

				if (!CanResumeFlight) {
					Log.Info("STOP {0}", CurrentFlightDuration);
					Alerting.AlertManager.Instance.ExpireAllInhibitions();
					CurrentFlightDuration = Time.Zero;
					CanResumeFlight = true;
					AppState.StateStore.SaveIfNeeded(true);
				}
				else {
					CurrentFlightDuration = CurrentFlightDuration;
					Log.Info("RESUME {0}, last in flight {1}", CurrentFlightDuration, _lastTimeInFlight);
				}

				int minutesToResetOnGround = MinutesToResetFlightTimerOnGround();
				_magicIdleTimeDuration = Time.FromMinutes(minutesToResetOnGround);
				return;
			}

			// Reaching the ground or Unknown clears the custom landing; the bookkeeping below runs
			// only when coming from flight, and it marks the flight as resumable.
			AppState.MapEventRouter.CurrentCustomLanding = null;
			if (PreviousPhase <= FlightPhase.OnGround)
				return;

			Log.Info("FLIGHT {0}", CurrentFlightDuration);
			_lastTimeInFlight = Time.ApplicationTime;
			CanResumeFlight = true;
			AppState.StateStore.SaveIfNeeded(true);
		}

		public bool CanResumeFlight {
			get { return _canResumeFlight; }
			set { _canResumeFlight = value; }
		}
		private bool _canResumeFlight = false;

		public Time CurrentFlightDuration {
			get { return _lastTimeInFlight - this._timeOfFlightStart; }
			// Negative values become zero, and both ends move so that the stored span equals the
			// value and ends now.
			set {
				if (value.Milliseconds < 0)
					value = Time.Zero;
				this._lastTimeInFlight = Time.ApplicationTime;
				this._timeOfFlightStart = _lastTimeInFlight - value;
			}
		}
		private Time _timeOfFlightStart = Time.ApplicationTime;

		private static FlightPhase FallbackToDataFreeLogic(String reasonToFallback, params object[] msgArgs) {
			// If the reason fails to format with msgArgs, the raw reason is stored with a '!!> '
			// prefix instead; the result is Unknown either way.
			try {
				Instance.ErrorMessage = String.Format(reasonToFallback, msgArgs);
			}
			catch {
				Instance.ErrorMessage = "!!> " + reasonToFallback;
			}
			return FlightPhase.Unknown;
		}

		public static void SetPhaseThresholds(PhaseThresholdSettings thresholds) {
			PhaseThresholds = thresholds;

			// The airport query radius is recomputed from the new AirportGuessingDistance.
			AirportGuess.UpdateQueryRadius(PhaseThresholds.AirportGuessingDistance);
		}

		public static PhaseThresholdSettings PhaseThresholds;

		public BaseFlightPhaseLogic Logic;

		private bool _deviceSleepingRequestMade = true;
		/// <summary>
		/// Static, so the countdown is shared; -1 means no recalibration is pending.
		/// </summary>
		private static int _gpsRecalibrationRequired = -1;
		private Time _lastTimeInFlight = Time.Zero;
		private FlightPhase _dataFreeCalcPhase = FlightPhase.Unknown;

		#region Logic classes

		/// <summary>
		/// DetermineTakeoffLanding proposes a phase from GPS, AGL, speed and the current airport,
		/// and ApplyPhaseHold debounces that proposal.
		/// </summary>
		public class AirplaneLogic : BaseFlightPhaseLogic {
			/// <summary>
			/// A proposed change takes effect only after it persists. The first differing proposal
			/// arms a timer, 3 s for OnGround and 5 s otherwise, and keeps currentMode; any
			/// proposal equal to currentMode clears the timer. A move to OnGround from a phase
			/// before OnGround is immediate. At expiry, whatever is proposed at that moment is
			/// adopted.
			/// </summary>
			internal override FlightPhase ApplyPhaseHold(FlightPhase currentMode) {
				FlightPhase phase = DetermineTakeoffLanding(currentMode);
				if (phase == currentMode) {
					// no change, reset expiration
					this._expirationTime = Time.Zero;
					return phase;
				}

				if (phase == FlightPhase.OnGround && currentMode < FlightPhase.OnGround) {
					// no need to delay
					this._expirationTime = Time.Zero;
					return phase;
				}

				if (this._expirationTime.Milliseconds == 0) {
					int delayInSeconds = phase == FlightPhase.OnGround ? 3 : 5;
					this._expirationTime = Time.ApplicationTime + Time.FromSeconds(delayInSeconds);
					return currentMode;
				}

				if (Time.ApplicationTime < this._expirationTime) {
					// wait patiently
					return currentMode;
				}

				// make sure to reset for next time we need it
				this._expirationTime = Time.Zero;
				// it is time for this change
				return phase;
			}

			private FlightPhase DetermineTakeoffLanding(FlightPhase currentPhase) {
				// The fix check is latched: once a fix without signal problems has been seen,
				// losing the fix later no longer returns Unknown here.
				if (!this._gpsFixConfirmed) {
					if (!GPS.Instance.HasFix)
						return FlightPhase.Unknown;
					if (GPS.Instance.SignalProblem)
						return FlightPhase.Unknown;
					this._gpsFixConfirmed = true;
				}

				// We've already got an awesome fix, let's use it
				bool canUseAGL = Aircraft.AGL.IsNull || Aircraft.AGL.Feet < 320;
				const int slowSpeedKnotHeli = 8;
				int slowSpeedKnots = FlightPhaseManager.IsHelicopterIcon ? slowSpeedKnotHeli : 35;

				if (canUseAGL) {
					if (Aircraft.Speed.Knots < slowSpeedKnots)
						return FlightPhase.OnGround;
				}
				else {
					// At or above the cruise threshold the phase is Cruise, except on an
					// approach-plate leg no more than 1000 ft above that threshold, which falls
					// through to the airport checks.
					if (Aircraft.AGL >= FlightPhaseManager.PhaseThresholds.CruiseAGLThreshold) {
						bool planeNextToAirport = true;
						Waypoint targetWaypoint = AppState.ActiveFlightPlan.CurrentTargetWaypoint;
						if (targetWaypoint != null && targetWaypoint.PathElement != null && targetWaypoint.PathElement.PlateType == Charts.Type.Approach) {
							Altitude approachPlateCruiseThreshold = FlightPhaseManager.PhaseThresholds.CruiseAGLThreshold;
							approachPlateCruiseThreshold.Feet += 1000;
							if (Aircraft.AGL <= approachPlateCruiseThreshold) {
								planeNextToAirport = false;
							}
						}
						if (planeNextToAirport) {
							return FlightPhase.Cruise;
						}
					}
				}

				// If we know the current airport zone we are in
				Airport.Header currentAirport = this.CurrentAirport;
				if (currentAirport.IsNull) {
					// take 0 ground speed as a first indication that the plane decided to stop right there
					if (Aircraft.Speed.Knots < 2 && !FlightPhaseManager.IsHelicopterIcon) {
						Log.WarnLimited("CONTRADICTORY AGL ({0}) and GROUND SPEED ({1})", Aircraft.AGL, Aircraft.Speed);
						// since we can't do anything, just assume we landed and taxiing to a stop for now
						return FlightPhase.OnGround;
					}
					return FlightPhase.Cruise;
				}

				// see whether we are in the zone or not
				if (this.IsInsideCurrentAirportZone) {
					if (Aircraft.Speed.Knots < slowSpeedKnots && canUseAGL) {
						return FlightPhase.OnGround;
					}
					if (this.IsApproachingCurrentAirport) {
						return FlightPhase.Landing_Low;
					}
					return FlightPhase.Takeoff_Low;
				}

				if (this.IsApproachingCurrentAirport) {
					// Outside the zone, the aligned phases need a runway, a distance under the
					// aligned threshold (3 nm for landing and 2 nm for takeoff by default) and a
					// valid height above ground.
					if (this.CurrentRunway != null && this.CurrentAirportDistance < FlightPhaseManager.PhaseThresholds.MaxAlignedLandingDistance && this.heightAboveGround.IsValid) {
						return FlightPhase.Landing_Aligned;
					}

					return FlightPhase.Landing_High;
				}

				if (this.CurrentRunway != null && this.CurrentAirportDistance < FlightPhaseManager.PhaseThresholds.MaxAlignedTakeoffDistance && this.heightAboveGround.IsValid) {
					// Maybe we are departing
					return FlightPhase.Takeoff_Aligned;
				}

				// Too high to know about taking off or landing, so we go with high altitude
				return FlightPhase.Takeoff_High;
			}

			public AirplaneLogic() {
			}

			private bool _gpsFixConfirmed = false;
			private Time _expirationTime; // When transitionary calculation will be done
		}

		/// <summary>
		/// Thresholds are named by XML elements for settings files and stored in binary as eight
		/// 32-bit feet values.
		/// </summary>
		public class PhaseThresholdSettings {
			[System.Xml.Serialization.XmlElement("AlignedLandingDist")]
			public Distance MaxAlignedLandingDistance = Distance.FromNauticalMiles(3);
			[System.Xml.Serialization.XmlElement("AlignedTakeoffDist")]
			public Distance MaxAlignedTakeoffDistance = Distance.FromNauticalMiles(2);
			[System.Xml.Serialization.XmlElement("MaxLandingDist")]
			public Distance MaxLandingDistance = Distance.FromNauticalMiles(4);
			[System.Xml.Serialization.XmlElement("MaxTakeoffDist")]
			public Distance MaxTakeoffDistance = Distance.FromNauticalMiles(3);
			[System.Xml.Serialization.XmlElement("AirportGuessAGL")]
			public Altitude AirportGuessingAGL = Altitude.FromFeet(1250);
			[System.Xml.Serialization.XmlElement("AirportGuessDist")]
			public Distance AirportGuessingDistance { get { return Distance.FromFeet(4500); } set {} }
			[System.Xml.Serialization.XmlElement("CruiseAGL")]
			public Altitude CruiseAGLThreshold = Altitude.FromFeet(1000);
			[System.Xml.Serialization.XmlElement("AirportZoneDist")]
			public Distance AirportZoneDistance { get { return Distance.FromFeet(4200); } set {} }

			/// <summary>
			/// Reads in the same order Serialize writes. The guessing distance, guessing AGL and
			/// zone distance slots are read past and left at their defaults.
			/// </summary>
			public static PhaseThresholdSettings Deserialize(System.IO.BinaryReader reader) {
				PhaseThresholdSettings result = new PhaseThresholdSettings();

				result.MaxAlignedLandingDistance.Feet = reader.ReadInt32();
				result.MaxAlignedTakeoffDistance.Feet = reader.ReadInt32();
				result.MaxLandingDistance.Feet = reader.ReadInt32();
				result.MaxTakeoffDistance.Feet = reader.ReadInt32();

				reader.ReadInt32();
				reader.ReadInt32();
				reader.ReadInt32();
				result.CruiseAGLThreshold.Feet = reader.ReadInt32();

				return result;
			}
			public void Serialize(System.IO.BinaryWriter writer) {
				writer.Write(this.MaxAlignedLandingDistance.Feet);
				writer.Write(this.MaxAlignedTakeoffDistance.Feet);
				writer.Write(this.MaxLandingDistance.Feet);
				writer.Write(this.MaxTakeoffDistance.Feet);

				writer.Write(this.AirportGuessingDistance.Feet);
				writer.Write(this.AirportGuessingAGL.Feet);
				writer.Write(this.AirportZoneDistance.Feet);
				writer.Write(this.CruiseAGLThreshold.Feet);
			}
		}

		#endregion

		private Time _maxTimeForTakeOffOrLanding = Time.Zero;

		/// <summary>
		/// Timestamp of the last DetermineNextPhase call; the logic's keep-alive windows measure
		/// against it.
		/// </summary>
		internal Time _durationTimer;

		/// <summary>
		/// Counts consecutive failed GPS updates, and any success resets it.
		/// </summary>
		private int _gpsConsecutiveFailureCount = 0;

		private Time _maxTimeForNextUpdate;

		/// <summary>
		/// Replaced with the ground-reset minutes on each takeoff.
		/// </summary>
		private Time _magicIdleTimeDuration = Time.FromSeconds(45);
	}
}
