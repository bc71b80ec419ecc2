/*
 * Projects the aircraft's current course ahead as a straight sampled line. OnUpdate refreshes
 * aircraft state through AirplaneStateUpdater and picks the projection length from the zoom table.
 * It derives thresholds, spacing and a start point PaddingSampleCount samples behind the aircraft,
 * and feeds PointProvider before calling the shared _Update. After a successful update, _advElev
 * estimates the minimum AGL over the next stretch of terrain. The zoom index lives in
 * AppState.StateStore, so it outlives this object.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class RouteData
	{
		public class RouteData_CurrentProjection : RouteData
		{
			#region Constructor
			public RouteData_CurrentProjection(int sampleCount) : base(RouteType.CurrentProjection, sampleCount) {
			}
			#endregion

			#region Object Methods

			/// <summary>
			/// Raises the zoom one level per update while the projection is shorter than
			/// MininumProjectionDistance. With the shown table, index 0 (12.5 NM) moves to 1 (25
			/// NM).
			/// </summary>
			private void _adjustZoomIndex() {
				Distance 	  projDst = ProjectionDistance;

				if (projDst.Feet < MininumProjectionDistance.Feet) {
					if (ZoomIndex < MaxZoomIndex) {
						int adj = ZoomIndex;
						ZoomIndex = adj + 1;
					}
				}
			}
			#endregion

			#region Properties

			public override IRouteSamplesProvider RoutePoints {
				get {
					return Points;
				}
			}

			/// <summary>
			/// Indexed directly by _zoomIndex in ProjectionDistance, so the stored index must stay
			/// within 0..Length-1; the ZoomIndex setter enforces this.
			/// </summary>
			public Distance[] s_ZoomLevels = new Distance[] {
				Distance.FromNauticalMiles(12.5),
				Distance.FromNauticalMiles(25),
				Distance.FromNauticalMiles(50),
				Distance.FromNauticalMiles(125),
			};
			#endregion

			#region Fields & Accessors
			private PointProvider Points = new PointProvider();
			public Time TimeSpanCovered {
				get {
					return timeSpanCovered;
				}
				private set {
					timeSpanCovered = value;
				}
			}
			public int		   PaddingSampleCount = DefaultPaddingSampleCount;
			public Distance	   DistancePerUnit;
			public Time		   TimePerDistanceUnit;
			public Altitude	   ClimbAmountPerSampleCount;
			public Altitude    WarningThreshold;
			public Altitude    InformThreshold;
			private Time timeSpanCovered;
			public static Distance MininumProjectionDistance = Distance.FromNauticalMiles(20);
			private Altitude    fallbackAltitude = Altitude.Null;

			public static Action<lorriRo.Data.AircraftState> AirplaneStateUpdater = null;

			/// <summary>
			/// Reads and writes the app state store unclamped; use ZoomIndex to get range checking.
			/// </summary>
			public int  _zoomIndex {
				get {
					return AppState.StateStore.VPZoom;
				}
				set {
					AppState.StateStore.VPZoom = value;
				}
			}

			/// <summary>
			/// Clamps to MinZoomIndex..MaxZoomIndex. With the shown table the range is 1..3, so 0
			/// becomes 1 and 7 becomes 3.
			/// </summary>
			public int ZoomIndex {
				get {
					return _zoomIndex;
				}
				set {
					int max = MaxZoomIndex;
					if (value > max) {
						value = max;
					}

					if (value < MinZoomIndex) {
						value = MinZoomIndex;
					}

					_zoomIndex = value;
				}
			}

			public Distance ProjectionDistance {
				get {
					return s_ZoomLevels[_zoomIndex];
				}
			}

			public int MaxZoomIndex {
				get {
					return s_ZoomLevels.Length - 1;
				}
			}

			/// <summary>
			/// Returns the first level at least MininumProjectionDistance long, or the last index
			/// when none of the earlier levels qualifies.
			/// </summary>
			public int MinZoomIndex {
				get {
					for (int i = 0; i < MaxZoomIndex; ++i) {
						Distance d = s_ZoomLevels[i];
						if (d.Feet >= MininumProjectionDistance.Feet) {
							return i;
						}
					}

					return MaxZoomIndex;
				}
			}

			private int backwardPaddingSampleCount;
			public int BackwardPaddingSampleCount {
				get {
					return backwardPaddingSampleCount;
				}
				private set {
					backwardPaddingSampleCount = value;
				}
			}
			private Distance backwardPaddingDistance;
			public Distance BackwardPaddingDistance {
				get {
					return backwardPaddingDistance;
				}
				private set {
					backwardPaddingDistance = value;
				}
			}

			private IntegerFloats.Scalar10 backwardPaddingNormalizedOffset;
			public IntegerFloats.Scalar10 BackwardPaddingNormalizedOffset {
				get {
					return backwardPaddingNormalizedOffset;
				}
				private set {
					backwardPaddingNormalizedOffset = value;
				}
			}

			public lorriRo.Data.AircraftState Airplane {
				get {
					return AppState.AircraftStatus;
				}
			}
			#endregion

			#region Virtuals

			/// <summary>
			/// Returns false without touching any data when no updater is installed, because the
			/// aircraft state would not be refreshed.
			/// </summary>
			protected override bool OnUpdate() {
				if (AirplaneStateUpdater == null) {
					return false;
				}

				AirplaneStateUpdater(Airplane);

				_adjustZoomIndex();

				Altitude alt = Airplane.Altitude;
				// Without an altitude, the fallback is the first sample's terrain from the
				// previous update plus 1000 ft, cached until a real altitude returns. If no
				// elevations exist yet, 3000 ft is used; for example, terrain at 2200 gives 3200.
				if (alt.IsNull) {
					if (fallbackAltitude.IsNull) {
						if (this.Elevations.MaxElevations.Length > 0) {
							fallbackAltitude = Altitude.FromFeet(this.Elevations.MaxElevations[0] + 1000);
						}
					}

					alt = fallbackAltitude.IsValid ? fallbackAltitude : Altitude.FromFeet(3000);
				} else {
					fallbackAltitude = Altitude.Null;
				}

				// For an altitude of 5000, the buffers of 500 and 1000 give a warning level of
				// 4500 and an inform level of 4000.
				WarningThreshold = alt - AltitudeBufferWarn;
				InformThreshold = alt - AltitudeBufferInform;

				Coordinate p1 = Airplane.Location;
				// Setting DistanceCovered also sets SampleSpacing to the distance over SampleCount
				// - 1.
				DistanceCovered = ProjectionDistance;

				var speed = Airplane.Speed;
				// The 20-knot floor keeps the time and per-sub-sample figures finite when the
				// aircraft is slow or stopped.
				if (speed.Knots < 20) {
					speed = Speed.FromKnots(20);
				}

				double proKPH = speed.Knots * 0.0016878098583333334;
				// The negated test also catches NaN, not just zero or negative values.
				if (!(proKPH > 0.0)) {
					TimeSpanCovered = Time.Null;
				} else {
					TimeSpanCovered = Time.FromMilliseconds((long)(DistanceCovered.Feet / proKPH));
				}

				// Shifting right by 10 splits the distance and time into 1/1024 steps, the same
				// scale as Scalar10 distances.
				DistancePerUnit = Distance.FromQuarterFeet(DistanceCovered._QuarterFeet >> 10);
				TimePerDistanceUnit = TimeSpanCovered.IsValid ? Time.FromMilliseconds(TimeSpanCovered.Milliseconds >> 10) : Time.Null;

				Distance dist0 = SampleSpacing;
				double spacingRadians = dist0.InRadians;

				const double One_Over_KNM_Per_Radian = 8595.0;

				// Ceiling keeps at least one sub-sample per sample whenever the spacing is
				// positive.
				int interval_raw = (int)Math.Ceiling(spacingRadians * One_Over_KNM_Per_Radian);
				double invInterval = 1d / interval_raw;

				double cosCrs = Airplane.Course.CosOf();
				double sinCrs = Airplane.Course.SinOf();

				// The course splits the step into north and east parts; the east part is then
				// divided by cos(latitude) to turn ground angle into longitude angle.
				double dLat = spacingRadians * cosCrs;
				double dLon = spacingRadians * sinCrs;

				Coordinate prepender = p1;
				{
					dLon /= MathUtil.TrigMath.CosOf(prepender.Latitude);
				}

				{	
					// The start is moved PaddingSampleCount whole samples behind the aircraft,
					// against the course, so the profile includes terrain already passed.
					prepender = Coordinate.FromRadians(
						prepender.Latitude.Radians - dLat * PaddingSampleCount,
						prepender.Longitude.Radians - dLon * PaddingSampleCount
					);
					BackwardPaddingSampleCount = PaddingSampleCount;

					BackwardPaddingDistance = dist0 * PaddingSampleCount;

					// Integer division: 20 padding samples out of 200 give 1024 * 20 / 200 = 102
					// units.
					int _unitsOffsetStartDist = 1024 * PaddingSampleCount / SampleCount;
					BackwardPaddingNormalizedOffset = new IntegerFloats.Scalar10() { _Units = _unitsOffsetStartDist };
				}

				ClimbAmountPerSampleCount = _calcClimbForNextSample();

				// One sub-sample step, used to build each sub-sample location.
				Coordinate increment = Coordinate.FromRadians(dLat * invInterval, dLon * invInterval);
				// The returned change flag is not checked; _Update always enumerates the samples
				// afresh.
				Points.Initialize(prepender, SampleCount, interval_raw, increment, alt, Distance.FromFeet(SampleSpacing.Feet / interval_raw), speed, Airplane.Course);

				// These start ±500 ft around the aircraft, and _Update widens them to cover the
				// terrain found.
				MaxElevation = alt + Altitude.FromFeet(500);
				MinElevation = alt - Altitude.FromFeet(500);

				bool updated = _Update(Points, null, null);
				if (updated) {
					_advElev();
				}

				return updated;
			}

			/// <summary>
			/// Counts the samples covered by MinAGL_ProjectionTime, plus one, from the aircraft's
			/// position (just after the backward padding), and takes the highest terrain among
			/// them. The projected minimum AGL is the starting altitude minus that peak, capped at
			/// the current AGL. Example: 199000 ms over 200 samples is 1000 ms per sample, so 30000
			/// ms scans 31 samples.
			/// </summary>
			private void _advElev() {
				int rt = 1;
				Time sinceLastRoute = TimeSpanCovered;
				if (sinceLastRoute.IsValid) {
					Time timePerSample = Time.FromMilliseconds(TimeSpanCovered.Milliseconds / (SampleCount - 1));
					rt = 1 + (int)(Airplane.MinAGL_ProjectionTime.Milliseconds / timePerSample.Milliseconds);
				}

				short maxElev = -1000;
				int end = BackwardPaddingSampleCount + rt;
				if (end >= this.Elevations.MaxElevations.Length) {
					end = this.Elevations.MaxElevations.Length;
				}

				for (int i = BackwardPaddingSampleCount; i < end; ++i) {
					short elev = this.Elevations.MaxElevations[i];
					if (elev > maxElev) {
						maxElev = elev;
					}
				}

				Airplane.MinAGL_Projected = Altitude.FromFeet(Points.StartingAltitude.Feet - maxElev);

				if (Airplane.AGL < Airplane.MinAGL_Projected) {
					Airplane.MinAGL_Projected = Airplane.AGL;
				}
			}

			/// <summary>
			/// The projection is one leg covering the whole normalized range, 0 to 1024.
			/// </summary>
			protected override void _QueryForObstructionsAndAirspaces(Coordinate projectionStart, Coordinate projectionEnd) {

				IntegerFloats.Scalar10 startDistance = new IntegerFloats.Scalar10() { _Units = 0 * 1024 };
				_QueryLineForObstructionsAndAirspaces(projectionStart, projectionEnd, startDistance, new IntegerFloats.Scalar10() { _Units = 1 * 1024 });
			}

			/// <summary>
			/// Always dirty, so each non-forced Update rebuilds the projection.
			/// </summary>
			protected override void DetermineIsDirty() {
				IsDirty = true;
			}

			/// <summary>
			/// Every sample shares one pair of thresholds; the critical level is the warning
			/// threshold.
			/// </summary>
			public override void GetElevationThresholds(int sampleNumber, out Altitude criticalElevation, out Altitude warningElevation) {
				criticalElevation = WarningThreshold;
				warningElevation = InformThreshold;
			}

			/// <summary>
			/// Minutes needed to fly SampleCount * SampleSpacing feet at the current speed, times
			/// the vertical speed. For example, 10 minutes at 500 fpm gives 5000 ft. Below 1 knot
			/// it returns Altitude.Null.
			/// </summary>
			private Altitude _calcClimbForNextSample() {
				Speed speedKnots = Airplane.Speed;

				if (speedKnots.Knots < 1) {
					return Altitude.Null;
				}

				Distance speedFeetPerMinute = speedKnots.ToDistancePerMinute();
				double sampleTime = SampleCount * SampleSpacing.Feet;
				double climbRate = Airplane.VerticalSpeed.FPM;

				return Altitude.FromFeet((int)((sampleTime / speedFeetPerMinute.Feet) * climbRate));
			}
			#endregion

			#region PointProvider
			/// <summary>
			/// Yields SubSampleCount points: the first at StartLocation, each later one a fixed
			/// increment further along.
			/// </summary>
			public class PointProvider : IRouteSamplesProvider
			{
				#region Constructor
				public PointProvider() {
					IsDirty = true;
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

				public Coordinate StartLocation {
					get {
						return startLocation;
					}
					private set {
						startLocation = value;
					}
				}

				public RouteData.RouteSample CurrentSample {
					get {
						return currentSample;
					}
				}

				public int SampleCount {
					get {
						return sampleCount;
					}
					private set {
						sampleCount = value;
					}
				}

				public int SubSampleCount {
					get {
						return subSampleCount;
					}
					private set {
						subSampleCount = value;
					}
				}

				public int SubSampleInterval {
					get {
						return subSampleInterval;
					}
					private set {
						subSampleInterval = value;
					}
				}

				public Altitude StartingAltitude {
					get {
						return startingAltitude;
					}
					private set {
						startingAltitude = value;
					}
				}

				public Distance SubSampleSpacing {
					get {
						return subSampleSpacing;
					}
					private set {
						subSampleSpacing = value;
					}
				}

				private bool			  isDirty;
				private Coordinate		  lastStartLocation;
				private Coordinate		  lastIncrement;
				private Altitude		  lastStartingAltitude;
				private Coordinate		  startLocation;
				private RouteData.RouteSample currentSample;
				private int				  sampleCount;
				private int				  subSampleCount;
				private int				  subSampleInterval;
				private Coordinate		  increment;
				private Altitude		  startingAltitude;
				private Distance		  subSampleSpacing;
				private Altitude		  startSafeElevation;
				public int				  MinutesPerSubSample_S14;

				private Time			  lastSampleTime = Time.FromMilliseconds(-100000L);
				private int				  last_SampleCount = -1;
				private int				  last_SubSampleInterval = -1;
				public int				  BackwardPaddingSampleCount = 30;

				public static Time MinimumTimeBeforeDirty = Time.FromMilliseconds(1200L);
				#endregion

				#region Object Methods
				public bool Initialize(Coordinate startLocation, int sampleCount, int subSampleInterval, Coordinate increment, Altitude startingAltitude, Distance subSampleSpacing, Speed speed, Angle course) {
					IsDirty = _init(startLocation, sampleCount, subSampleInterval, increment, startingAltitude, subSampleSpacing, speed, course);
					return IsDirty;
				}

				/// <summary>
				/// When not dirty and location, altitude, counts and increment all match the last
				/// call, it returns false and keeps the old setup. Speed and course are not
				/// compared, so MinutesPerSubSample_S14 is only recomputed when one of the compared
				/// inputs changes.
				/// </summary>
				private bool _init(Coordinate startLocation, int sampleCount, int subSampleInterval, Coordinate increment, Altitude startingAltitude, Distance subSampleSpacing, Speed speed, Angle course) {
					if (!IsDirty) {
						if (startLocation.Latitude.BaseUnits == lastStartLocation.Latitude.BaseUnits
							&& startLocation.Longitude.BaseUnits == lastStartLocation.Longitude.BaseUnits
							&& startingAltitude.Feet == lastStartingAltitude.Feet
							&& sampleCount == last_SampleCount
							&& subSampleInterval == last_SubSampleInterval
							&& increment.Latitude.BaseUnits == lastIncrement.Latitude.BaseUnits
							&& increment.Longitude.BaseUnits == lastIncrement.Longitude.BaseUnits) {
							return false;
						}
					}

					lastStartLocation = startLocation;
					lastStartingAltitude = startingAltitude;
					last_SampleCount = sampleCount;
					last_SubSampleInterval = subSampleInterval;
					lastIncrement = increment;

					StartLocation = startLocation;
					currentSample = new RouteData.RouteSample() {
						Location = startLocation,
						SafeElevation = startingAltitude - RouteData.AltitudeBufferInform,
						DistanceFromStart = Distance.Zero,
					};

					SampleCount = sampleCount;
					SubSampleInterval = subSampleInterval;
					SubSampleCount = sampleCount * subSampleInterval;
					this.increment = increment;
					StartingAltitude = startingAltitude;
					startSafeElevation = startingAltitude - RouteData.AltitudeBufferInform;
					SubSampleSpacing = subSampleSpacing;

					// Sub-sample spacing in NM over knots gives hours per sub-sample, which is
					// scaled to fixed point and rounded.
					double hoursPerSubSample = subSampleSpacing.InNauticalMiles / speed.Knots;
					MinutesPerSubSample_S14 = (int)Math.Round(hoursPerSubSample * 983040d);
					return true;
				}

				/// <summary>
				/// This is an iterator, so IsDirty and lastSampleTime change only when enumeration
				/// starts. CurrentSample ends up at the last point the caller pulled, which
				/// ElevationData returns as the projection end.
				/// </summary>
				public IEnumerable<RouteData.RouteSample> GetSamples(Waypoint endWP) {
					lastSampleTime = Time.ApplicationTime;
					IsDirty = false;

					int sampleTotal = SubSampleCount;
					Coordinate step = increment;
					Distance spacing = SubSampleSpacing;

					currentSample = new RouteData.RouteSample() {
						Location = StartLocation,
						SafeElevation = startSafeElevation,
						DistanceFromStart = Distance.Zero,
					};

					// Integer cosine of the start latitude, the reference for the longitude
					// rescale below.
					int cosLatitude = MathUtil.TrigMath.CosOf_s25(StartLocation.Latitude);

					yield return currentSample;

					for (int i = 1; i < sampleTotal; ++i) {
						currentSample.Location += step;
						currentSample.DistanceFromStart += spacing;

						yield return currentSample;

						// Every fourth point, the step's longitude component is rescaled by the
						// change in cos(latitude) since it was last adjusted.
						if ((i & 3) == 0) {
							int cos = MathUtil.TrigMath.CosOf_s25(currentSample.Location.Latitude);

							if (cos != cosLatitude) {
								double scale = (double)cosLatitude / cos;
								// Scaling by the old cosine over the new keeps each step's
								// east-west ground distance steady as the latitude changes.
								step.Longitude.BaseUnits = (int)Math.Round(step.Longitude.BaseUnits * scale);
								cosLatitude = cos;
							}
						}
					}
				}
				#endregion
			}
			#endregion
		}
	}
}
