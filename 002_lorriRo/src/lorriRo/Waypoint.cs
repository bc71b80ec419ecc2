/*
 * Splits the leg from this waypoint to the next into level, climb and descent route segments, adds
 * each segment's length and fuel to running route totals, and decides whether the ground-elevation
 * analysis for the leg must be redone. UpdateRouteSegments calls _UpdateRouteSegments, which
 * builds the segments through BuildRouteSegments and AppendSegment. RequiresReanalysis then
 * compares those segments with the snapshots that RebuildSegmentSnapshots stored at the last full
 * analysis. When only the altitude of a single-segment leg moved, the existing sub-segments get
 * the new altitude instead of fresh terrain sampling. Speeds, burn rates and vertical rates come
 * from the aircraft profile, and procedure rates can raise the vertical rate near takeoff.
 */
using lorriRo.Data;
using System.Collections.Generic;
namespace lorriRo
{
    public partial class Waypoint
    {
        public static int ElevationSampleCount = 0;
        #region Fields
        /// <summary>
        /// Expected altitude recorded at the previous RequiresReanalysis call. _UpdateRouteSegments
        /// compares against it before it is overwritten, to tell whether the altitude moved since
        /// the last update.
        /// </summary>
        private Altitude LastExpectedAltitude;
        /// <summary>
        /// Start altitude of the first segment at the last full analysis or altitude refresh. A
        /// different current value triggers rewriting the sub-segment altitudes.
        /// </summary>
        private Altitude LastStartAltitude;
        /// <summary>
        /// One entry per route segment from the last full analysis: start longitude in base units,
        /// start altitude in feet and length in quarter feet, the same three values
        /// RequiresReanalysis checks.
        /// </summary>
        private List<IntTriple> RouteSegmentSnapshots = new List<IntTriple> { };
        private Dictionary<string, short[]> ElevationDataByKey = new Dictionary<string, short[]>();
        #endregion
        public Distance DistanceFromStart;

        /// <summary>The amount of fuel that would be used up before reaching this Waypoint.</summary>
        public float FuelBurnedSinceStart;

        /// <summary>The amount of time that has elapsed since the origin waypoint before reaching this Waypoint</summary>
        public Time TimeOffsetFromStart;

        private WaypointList route;
        #region Route Analysis Members
        public RouteSegment[] RouteSegments;
        private RouteSubSegment[] routeSubSegments;
        private ElevationAlertType worstAlertStatus = ElevationAlertType.None;
        private Distance groundElevationSpacing;
        private Altitude AnalysisAltitude;

        public Altitude MinElevationToNextWaypoint;
        public Time TimeSincePreviousTakeoff;
        public Time TimeSinceFuelStop;
        public float FuelBurnedSincePreviousTakeoff;
        public float FuelBurnedSinceFuelStop;
        public Waypoint PreviousTakeOffLocation;
        public Waypoint PreviousFuelStop;
        #endregion
        private static int IdCounter;
public int IdNumber;

        /// <summary>
        /// Set true when this waypoint is inserted into route during altitude optimization.
        /// </summary>
        public bool WasInsertedForAltitudeOptimization = false;
    #region String Stuff
        protected string _longLabel;

        ArincDB.Airway Airway;
        public ArincDB.AirwayWaypointDef AirwayWaypoint;

        ArincDB.ILoadedRoutePath LoadedRoutePath;
        ArincDB.ILoadedProcedure LoadedProcedure;
       
        ArincDB.IPathElement pathElement;

        ArincDB.ProcedureElement CurrentProcedureElement;
        bool IsAnalysisPending;

        public bool IsDirectToInsertion;

        public bool IsProceduralLocationCustomized = false;

        public bool IsFlyOverPoint = false;
        public bool IsProceduralInterimPoint = false;

        /// <summary>
        /// For procedural points that are not CHF and are either after a CHF or after an AF leg with a theta for a turn, we want to calculate the location of the point based on bank angle so it's marked as dynamic.
        /// </summary>
        public bool IsDynamicLocationValid;
        public bool IsTurnEndPoint;
        public bool IsNonDynamicTurnEndPoint;
        public bool IsNextTurnDirectionReversed;
        public bool IsProceduralInsertion;
        /// <summary>
        /// This property holds a reference to a TurnInfo instance for a turn which was calculated because this waypoint 
        /// is a TurnStartPoint of a turn. For TurnEndPoints, this is null.
        /// </summary>
        public TurnInfo TurnConfig;
        #endregion
        #region Variable definitions
         
        /// <summary>
        /// Bit values that represent special properties of the Waypoint.
        /// </summary>
        private ushort FlagBits;
        private bool IsRouteDirty;
        private bool IsSegmentCountStale;

        /// <summary>
        /// For the EndPoint waypoint in a route, if it has no landing runway, 
        /// then the NearestRunway to the waypoint Location is used, and this flag 
        /// is set to true.
        /// </summary>
        public bool WasLandingDefaulted;

        private Waypoint PreviousCheckpoint;
        private WaypointTypeInfo typeInfo;
        private string displayName;
        private string ShortLabel;
        private bool IsLabelOverridden;
        private int SegmentIndexCache;
        private int SubSegmentIndexCache;

        public bool IsNE;
        public bool IsOptimizedTargetAltitude;

        private Altitude ArrivalAltitude;
        internal Altitude DepartureAltitude;
        public bool IsTargetAltitudeForLeg = false;

        private Altitude ClimbTargetAltitude;
        #region Altitude

        public bool IsGrounded;
        public bool IsInFlightOrigin;
        bool IsClimbPhase;
        private AltitudeChangeCalculations altitudeChange;
        #region "Elevation Alert"
        public static Waypoint LastAltitudeAdjustedWaypoint;
        public static bool UseFilteredElevationData = true;

        private Altitude PendingAltitude;
        Waypoint SourceWaypoint;
        Waypoint TargetWaypoint;
        Distance SegmentDistance;
        Angle? OptionalBearing;
        string ProcedureName;
        string TransitionName;
        string FixIdentifier;
        RouteLineFlags RouteLineFlagSet;
        RouteEndPointStyle RouteEndStyle;
        #endregion 

        #endregion

        protected Coordinate _location;

        Map.GreatCirclePath GreatCircle;
        bool IsGreatCircleValid;
        #endregion
        #region "Consts"
        public static readonly Distance MaxRouteSegmentLength = Distance.FromMiles(10);
        public static readonly Distance MaxRouteSegmentLength_QuickDraw = Distance.FromMiles(30);

        public System.Collections.Generic.List<WaypointList.RouteLine> RouteLines;
        #endregion

        /// <summary>
        /// distFromStart and totalFuelBurned are advanced by whatever segments get built, whatever
        /// happens afterwards. Elevation results are kept only when _UpdateRouteSegments returns
        /// true and hasAltitude is set. Otherwise the snapshots, spacing, sub-segments and alert
        /// status are all reset.
        /// </summary>
        public void UpdateRouteSegments(WaypointList route, bool isQuick, ref Distance distFromStart, ref float totalFuelBurned, bool hasAltitude)
        {
            bool isAnalyzed = _UpdateRouteSegments(route, isQuick, ref distFromStart, ref totalFuelBurned);
            if (isAnalyzed && hasAltitude)
                return;
            // An empty snapshot list makes the next RequiresReanalysis see a count mismatch, so a
            // full analysis is forced whenever segments exist.
            RouteSegmentSnapshots.Clear();
            GroundElevationSpacing = Distance.MaxValue;
            RouteSubSegments = null;
            WorstAlertStatus = ElevationAlertType.None;
        }

        /// <summary>
        /// Returns false when there is no next waypoint or no segment was built. It returns true in
        /// every other case, whether terrain was resampled, altitudes were refreshed or nothing
        /// changed.
        /// </summary>
        public bool _UpdateRouteSegments(WaypointList route, bool isQuick, ref Distance distFromStart, ref float totalFuelBurned)
        {
            BuildRouteSegments(route, ref distFromStart, ref totalFuelBurned);
            if (NextWaypoint == null)
                return false;
            if (RouteSegments == null)
                return false;

            // A leg with one segment, no altitude change affecting it and an expected altitude
            // unchanged since the last call can be updated by shifting altitudes alone.
            // LastExpectedAltitude is only overwritten inside RequiresReanalysis, after this
            // comparison.
            bool altitudeOnly = RouteSegments.Length == 1
                && (AltitudeChange == null || (NextWaypoint != null && NextWaypoint.AltitudeChange == null && !IsTakeOffLocation))
                && ExpectedAltitude == LastExpectedAltitude;

            // With altitudeOnly set, start altitudes are left out of the snapshot check, because
            // the refresh below handles an altitude-only move.
            if (RequiresReanalysis(altitudeOnly))
            {
                GroundElevationSpacing = Distance.MaxValue;
                RouteSubSegments = null;
                WorstAlertStatus = ElevationAlertType.None;
                Distance firstDistance, secondDistance;
                // The profile is sampled with the flag set for quick updates or for routes that
                // allow optimization. The two returned distances feed ComputeSubSegments.
                short[] elevations = GetElevationProfile(isQuick || Route.AllowOptimization, out firstDistance, out secondDistance);
                ComputeSubSegments(elevations, secondDistance, firstDistance);
                // Snapshots are stored only after a full analysis, so later calls compare against
                // the geometry the sub-segments were actually built for.
                RebuildSegmentSnapshots();
                return true;
            }

            // Here the geometry and altitudes match the snapshots, so the existing sub-segments
            // stay as they are.
            if (!altitudeOnly)
                return true;
            Altitude startAltitude = RouteSegments[0].StartAltitude;
            if (startAltitude == LastStartAltitude)
                return true;
            // Example: if the start altitude moved from 5,000 ft to 6,500 ft, every sub-segment's
            // RouteAltitude becomes 6,500 ft with no resampling. Each element is copied out,
            // changed and stored back, so the change reaches the array even if RouteSubSegment is
            // a value type.
            if (RouteSubSegments != null)
            {
                for (int i = RouteSubSegments.Length - 1; i >= 0; i--)
                {
                    RouteSubSegment subSegment = RouteSubSegments[i];
                    subSegment.RouteAltitude = startAltitude;
                    RouteSubSegments[i] = subSegment;
                }
            }
            LastStartAltitude = startAltitude;
            return true;
        }

        /// <summary>
        /// Returns false only once when the route marked this waypoint as
        /// FinalWaypointToAnalyzeNextTime, clearing that mark; this check takes precedence over
        /// DoFullAnalysisNextTime. The object casts force a reference comparison.
        /// </summary>
        private bool RequiresReanalysis(bool ignoreStartAltitude)
        {
            LastExpectedAltitude = ExpectedAltitude;
            if ((object)Route.FinalWaypointToAnalyzeNextTime == (object)this)
            {
                Route.FinalWaypointToAnalyzeNextTime = null;
                return false;
            }
            if (Route.DoFullAnalysisNextTime)
                return true;
            // The counts are compared first, so indexing the snapshot list inside the loop stays
            // in range.
            if (RouteSegments.Length != RouteSegmentSnapshots.Count)
                return true;

            int index = 0;
            foreach (RouteSegment segment in RouteSegments)
            {
                IntTriple snapshot = RouteSegmentSnapshots[index];
                // Only start longitude, length and start altitude are compared. Changes to other
                // segment fields do not cause reanalysis.
                if (segment.StartLocation.Longitude.BaseUnits != snapshot.FirstValue)
                    return true;
                if (segment.Length._QuarterFeet != snapshot.ThirdValue)
                    return true;
                if (!ignoreStartAltitude && segment.StartAltitude._Feet != snapshot.SecondValue)
                    return true;
                index++;
            }
            return index != RouteSegmentSnapshots.Count;
        }

        private void RebuildSegmentSnapshots()
        {
            RouteSegmentSnapshots.Clear();
            foreach (RouteSegment segment in RouteSegments)
                RouteSegmentSnapshots.Add(new IntTriple(segment.StartLocation.Longitude.BaseUnits, segment.StartAltitude._Feet, segment.Length._QuarterFeet));
            LastStartAltitude = RouteSegments[0].StartAltitude;
        }

        /// <summary>
        /// Produces one level segment, or an optional level segment followed by a climb or descent
        /// segment. RouteSegments becomes null when the waypoint is at or past the end of the list,
        /// has no next waypoint, or has an invalid expected altitude; in those cases the totals are
        /// left untouched.
        /// </summary>
        private void BuildRouteSegments(WaypointList route, ref Distance distFromStart, ref float totalFuelBurned)
        {
            if (Index >= route.Count || NextWaypoint == null)
            {
                RouteSegments = null;
                return;
            }
            Altitude expected = ExpectedAltitude;
            if (!expected.IsValid)
            {
                RouteSegments = null;
                return;
            }

            Distance legLength = NextWaypoint.DistanceFromPreviousWaypoint;
            List<RouteSegment> segments = new List<RouteSegment>(4);
            AltitudeChangeCalculations change = NextWaypoint.AltitudeChange;
            Coordinate endLocation;
            Altitude startAltitude = ExpectedAltitude;
            Altitude endAltitude = ExpectedAltitude;
            Distance offset = Distance.Zero;
            bool isTakeOffOrLanding = NextWaypoint.IsTakeOffEndPoint || NextWaypoint.IsTakeOffLocation || IsTakeOffLocation;

            // When this waypoint's altitude change was carried back from a later waypoint, the
            // takeoff or landing flag comes from the waypoint where that change originated.
            if (!isTakeOffOrLanding && AltitudeChange != null && AltitudeChange.WasPropagatedFromNextWaypoint)
            {
                Waypoint source = FindSourceOfAltitudeChange();
                isTakeOffOrLanding = source.IsTakeOffLocation || source.IsTakeOffEndPoint;
            }

            RouteSegment segment;
            if (change != null)
            {
                // A pending change at the next waypoint replaces the flag worked out above.
                isTakeOffOrLanding = change.IsPartOfTakeOffOrLanding;
                Distance levelLength = legLength - change.DistanceRequiredToChangeAltitude;
                // The level part is kept only if it is longer than 0.12% of the leg plus 60 ft.
                // Example: a 50,000 ft leg needing 45,000 ft to change altitude leaves 5,000 ft
                // level, above the 120 ft minimum, so a level segment at the change's initial
                // altitude comes first.
                Distance minLevelLength = Distance.FromFeet(0.0012 * legLength.Feet + 60d);
                if (levelLength > minLevelLength)
                {
                    endAltitude = change.InitialAltitude;
                    segment = RouteSegment.Calculate(this, ref offset, levelLength, false, ref startAltitude, endAltitude, out endLocation);
                    AppendSegment(segments, segment, AltitudeSegmentType.Level, ref distFromStart, ref totalFuelBurned);
                }
                endAltitude = change.TargetAltitude;
                AltitudeSegmentType type = AltitudeSegmentType.Ascent;
                if (startAltitude > endAltitude)
                    type = AltitudeSegmentType.Descent;
                // The climb or descent is computed over the full leg length from the offset left
                // by the level segment. startAltitude is passed by ref, so the type test above
                // sees whatever the level calculation left there, and equal altitudes are typed
                // Ascent.
                segment = RouteSegment.Calculate(this, ref offset, legLength, isTakeOffOrLanding, ref startAltitude, endAltitude, out endLocation);
                AppendSegment(segments, segment, type, ref distFromStart, ref totalFuelBurned);
            }
            else
            {
                // With no altitude change, one segment spans the whole leg to the next waypoint's
                // expected altitude. It is typed Level even when the two altitudes differ.
                endAltitude = NextWaypoint.ExpectedAltitude;
                segment = RouteSegment.Calculate(this, ref offset, legLength, isTakeOffOrLanding, ref startAltitude, endAltitude, out endLocation);
                AppendSegment(segments, segment, AltitudeSegmentType.Level, ref distFromStart, ref totalFuelBurned);
            }
            // An empty list becomes null, so callers test RouteSegments for null rather than for
            // zero length.
            RouteSegments = segments.Count > 0 ? segments.ToArray() : null;
        }

        public int ClimbRateFPM
        {
            get
            {
                // The aircraft profile's rate, possibly raised by ResolveVerticalRate when a
                // procedure calls for more.
                return ResolveVerticalRate(lorriRo.Data.AircraftProfile.Current.ClimbRateFPM);
            }
        }
        public int DescentRateFPM
        {
            get
            {
                return ResolveVerticalRate(lorriRo.Data.AircraftProfile.Current.DescentRateFPM);
            }
        }

        /// <summary>
        /// Only ever raises the rate, never lowers it. Example: a profile rate of 700 fpm near a
        /// procedure rated 1,000 fpm returns 1,000. The first case needs the next real waypoint to
        /// belong to the same procedure and to lie within 72,000 ft of the previous takeoff.
        /// </summary>
        private int ResolveVerticalRate(int rate)
        {
            if (NextWaypoint == null)
                return rate;
            if (ProcedureOwner != null && ProcedureOwner.VerticalRateFPM > rate
                && (object)NextRealWaypoint.ProcedureOwner == (object)ProcedureOwner)
            {
                Distance dtp = NextRealWaypoint.DistanceToPreviousTakeoff();
                if (dtp.Feet < 72000)//12 NM
                    return ProcedureOwner.VerticalRateFPM;
            }
            // At the takeoff location, the procedure of the following waypoint sets the rate.
            if (IsTakeOffLocation)
            {
                if (NextWaypoint.ProcedureOwner != null && NextWaypoint.ProcedureOwner.VerticalRateFPM > rate)
                    return NextWaypoint.ProcedureOwner.VerticalRateFPM;
            }
            // At the takeoff end point, the procedure of the preceding waypoint sets the rate.
            if (IsTakeOffEndPoint)
            {
                if (PreviousWaypoint.ProcedureOwner != null && PreviousWaypoint.ProcedureOwner.VerticalRateFPM > rate)
                    rate = PreviousWaypoint.ProcedureOwner.VerticalRateFPM;
            }
            return rate;
        }

        /// <summary>
        /// Totals are added before the zero-length filter, so a dropped segment still contributes
        /// its length and fuel.
        /// </summary>
        private void AppendSegment(List<RouteSegment> segments, RouteSegment segment, AltitudeSegmentType type, ref Distance distFromStart, ref float totalFuelBurned)
        {
            if (segment == null)
                return;
            distFromStart = distFromStart + segment.Length;
            totalFuelBurned += segment.FuelBurned;
            Distance length = segment.Length;
            // Segments with no length and no altitude rise are left out of the list.
            if (length.Feet <= 0 && segment.AltitudeRisePerKFeet._QuarterFeet == 0)
                return;
            segment.Type = type;
            segments.Add(segment);
        }

        /// <summary>
        /// A dead band of ±20 fpm counts as cruise. Example: 15 fpm returns cruise speed and burn,
        /// 25 fpm climb values, and -25 fpm descent values.
        /// </summary>
        public static int ForwardSpeedKnots(int ascentFPM, out float fuelBurnRate)
        {
            if (ascentFPM > 20)
            {
                fuelBurnRate = (float)Profile.ClimbBurnRate;
                return Profile.ClimbSpeedKnots;
            }
            if (ascentFPM < -20)
            {
                fuelBurnRate = (float)Profile.DescentBurnRate;
                return Profile.DescendSpeedKnots;
            }
            fuelBurnRate = (float)Profile.FuelBurnRate;
            return Profile.CruiseSpeedKnots;
        }

        /// <summary>
        /// This overload has no cruise case: false always selects descent speed.
        /// </summary>
        public static int ForwardSpeedKnots(bool isAscension)
        {
            return isAscension ? Profile.ClimbSpeedKnots : Profile.DescendSpeedKnots;
        }

        public static int FuelBurnR(bool isAscension)
        {
            // The cast truncates the burn rate, so 12.7 becomes 12.
            return (int)(isAscension ? Profile.ClimbBurnRate : Profile.DescentBurnRate);
        }
    }

}
