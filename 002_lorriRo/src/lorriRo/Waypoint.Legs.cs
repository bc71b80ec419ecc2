using System;
using System.Collections.Generic;
using lorriRo.Elevations;

namespace lorriRo {
    /// <summary>
    ///     Contains information on a waypoint including its location and routing information for given aircraft.
    /// </summary>
    public partial class Waypoint {

        #region Altitude Controlled

        /// <summary>
        /// A procedural runway shows its climb target. Other waypoints round the expected altitude
        /// up to a whole 100 ft, so 3,420 ft is shown as 3,500 ft.
        /// </summary>
        public Altitude RoundExpectedAltitude {
            get {
                Altitude ret;
                if (IsProceduralRunway) {
                    ret = ClimbTargetAltitude;
                }
                else {
                    ret = ExpectedAltitude;
                    ret.RoundUp(Altitude.FromFeet(100));
                }
                return ret;
            }
        }

        public bool IsExpectedAltitudePartOfAscentOrDescent {
            get { return IsClimbPhase; }
            internal set { IsClimbPhase = value; }
        }

        public AltitudeChangeCalculations AltitudeChange {
            get { return altitudeChange; }
            internal set { altitudeChange = value; }
        }

        /// <summary>
        ///     If the altitude was propagated to this waypoint (i.e. if this waypoint's altitude was
        ///     determined by a following waypoint), then this method will find the waypoint
        ///     which has the actual altitude constraint and return it.
        /// </summary>
        public Waypoint FindSourceOfAltitudeChange() {
            // Waypoints that do not inherit their altitude from a later one, and take-off points,
            // are their own source.
            if (AltitudeChange == null || !AltitudeChange.WasPropagatedFromNextWaypoint
                || IsTakeOffEndPoint || IsTakeOffLocation)
                return this;

            var waypoint = NextWaypoint;
            // Follows the chain of propagated altitudes forward. It stops at the last waypoint, or
            // at a take-off point, so the search never crosses into the next departure.
            while (waypoint.AltitudeChange != null && waypoint.AltitudeChange.WasPropagatedFromNextWaypoint
                   && waypoint.NextWaypoint != null) {
                if (waypoint.IsTakeOffLocation || waypoint.IsTakeOffEndPoint)
                    break;
                waypoint = waypoint.NextWaypoint;
            }
            return waypoint;
        }

        #endregion

        #region Leg Length Controlled

        /// <summary>
        ///     Determines the end point of the climb after take-off for this take-off location.
        /// </summary>
        /// <returns>
        ///     <c>true</c> if a take-off end point was added to the route; otherwise, <c>false</c>.
        /// </returns>
        public bool DetermineTakeOffEndPoints(WaypointList route) {
            // Works out the end point only once for each take-off location, and only for a real
            // ground departure that has a leg after it.
            if (IsTakeOffLocation && TakeOffEndPoint == null && NextWaypoint != null &&
                !IsInFlightOrigin) {
                return _DetermineTakeOffEndPoints(route, GetTargetAltitude() );
            }
            return false;
        }

        /// <summary>
        ///     Generic take off algorithm.
        /// </summary>
        public bool _DetermineTakeOffEndPoints(WaypointList route, Altitude targetAltitude) {
            // if we have a valid departure elevation..
            var departureElevation = GroundElevation;
            if (targetAltitude.IsValid) {
                // A target at or below the ground elevation gives no climb, so no end point is
                // added and the method returns false.
                var distanceUntilReachingElevation = targetAltitude - departureElevation;
                if (distanceUntilReachingElevation.Feet > 0) {
                    Distance ascentDistance =
                        AltitudeChangeCalculations.CalculateDistanceRequiredToChangeAltitude(this,
                            departureElevation,
                            distanceUntilReachingElevation, true);
                    Distance requiredAscentdistance = ascentDistance;

                    // The climb is measured from the first real leg. A procedural runway directly
                    // after the take-off point is stepped over.
                    var firstWaypoint = NextWaypoint;
                    if (firstWaypoint.IsProceduralRunway) {
                        firstWaypoint = firstWaypoint.NextWaypoint;
                    }
                    // Walks forward while the remaining climb is longer than the current leg,
                    // spending whole legs. Procedural runway legs are stepped over without being
                    // subtracted and keep their target altitude. The walk stops at the last
                    // waypoint or at the next take-off location, so the climb can never run into a
                    // following departure.
                    while (requiredAscentdistance > firstWaypoint.DistanceFromPreviousWaypoint &&
                           (firstWaypoint.NextWaypoint != null && firstWaypoint.IsTakeOffLocation == false)) {
                        if (!firstWaypoint.IsProceduralRunway) {
                            firstWaypoint.TargetAltitude = Altitude.Null;
                            requiredAscentdistance -= firstWaypoint.DistanceFromPreviousWaypoint;
                        }
                        firstWaypoint = firstWaypoint.NextWaypoint;
                    }

                    if (firstWaypoint.IsTakeOffLocation == false) {
                        var expectedAltitudeAt = firstWaypoint.TargetAltitude;
                        if (expectedAltitudeAt.IsValid) {
                            var diff = firstWaypoint.TargetAltitude - targetAltitude;
                            var distanceRequiredToChangeAltitude =
                                AltitudeChangeCalculations.CalculateDistanceRequiredToChangeAltitude(
                                    firstWaypoint, targetAltitude, diff, false);

                            if (firstWaypoint.DistanceFromPreviousWaypoint - requiredAscentdistance <
                                distanceRequiredToChangeAltitude) {
                                // Squeezes the climb so the climb and the change to the next
                                // target share the leg in proportion. For example, a 10,000 ft leg
                                // with 8,000 ft of climb left and 4,000 ft needed for the change
                                // gives 10,000 / 12,000, so the climb becomes 6,666 ft.
                                var percentOfLegAvailable =
                                    firstWaypoint.DistanceFromPreviousWaypoint.FeetDouble /
                                    (requiredAscentdistance.Feet + distanceRequiredToChangeAltitude.Feet);
                                requiredAscentdistance.Feet =
                                    (int) (requiredAscentdistance.Feet * percentOfLegAvailable);
                            }
                        }
                    }
                    // Keeps the end point strictly inside the leg. With a 10,000 ft leg an overrun
                    // is cut to 9,500 ft, so the following leg never ends up with zero or negative
                    // length.
                    if (requiredAscentdistance > firstWaypoint.DistanceFromPreviousWaypoint) {
                        requiredAscentdistance.Feet =
                            (int) (0.95d * firstWaypoint.DistanceFromPreviousWaypoint.Feet);
                    }

                    // The point is taken along the path from the waypoint that starts the split
                    // leg. That is the previous waypoint of firstWaypoint, which is still the
                    // start of that leg before the insert below.
                    var pointFurtherTowardsEndOfTakeOff =
                        firstWaypoint.PreviousWaypoint.FindPathPoint(requiredAscentdistance);
                    TakeOffEndPoint = new Waypoint(route, pointFurtherTowardsEndOfTakeOff);
                    TakeOffEndPoint.IsTakeOffEndPoint = true;
                    TakeOffEndPoint.TargetAltitude = targetAltitude;
                    // DistanceFromStart uses the full ascent distance, while the leg length uses
                    // the possibly shortened one. These two can differ after scaling or clamping.
                    TakeOffEndPoint.DistanceFromStart = DistanceFromStart + ascentDistance;
                    TakeOffEndPoint.DistanceFromPreviousWaypoint = requiredAscentdistance;
                    // Splits the leg in two, because the new point now takes up the first
                    // requiredAscentdistance of it.
                    firstWaypoint.DistanceFromPreviousWaypoint -= requiredAscentdistance;
                    TakeOffEndPoint.PreviousTakeOffLocation = this;
                    TakeOffEndPoint.PreviousFuelStop = IsFuelStop ? this : PreviousFuelStop;

                    // The end point goes in directly after the waypoint that starts the leg being
                    // split.
                    route.InsertWaypointAt(firstWaypoint.PreviousWaypoint.Index, TakeOffEndPoint);

                    // Waypoints passed over by the climb lose their own target altitude, so the
                    // climb alone sets their altitude. Procedural runways keep theirs.
                    var waypoint = NextWaypoint;
                    while (waypoint != null && waypoint.Index < firstWaypoint.Index) {
                        if (waypoint.IsProceduralRunway == false) {
                            waypoint.TargetAltitude = Altitude.Null;
                        }
                        waypoint = waypoint.NextWaypoint;
                    }

                    return true;
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        ///     This method is designed to update the Range Computer's results with respect to the waypoint's
        ///     altitude. It also bubbles/computes the waypoint's altitude according to the waypoint's position
        ///     on the route.
        /// </summary>
        public void CalculateAltitudeChangeAndWind(WaypointList route) {

            if (IsGrounded) {
                ExpectedAltitude = GroundElevation;
                AltitudeChange = null;
            }
            else {
                AltitudeChange = AltitudeChangeCalculations.Calculate(this, route);
            }

            if (AltitudeChange != null) {
                Distance distanceRequiredToChangeAltitude = default(Distance);
                // While this waypoint still lies within the take-off climb, the altitude change
                // distance is replaced by the distance gained since the previous waypoint, both
                // measured from the take-off.
                if (PreviousTakeOffLocation != null && PreviousTakeOffLocation.TakeOffEndPoint != null) {
                    if (PreviousTakeOffLocation.TakeOffEndPoint.Index >= Index) {
                        var ourDistanceToPreviousTakeOff =
                            DistanceToPreviousTakeoff();
                        var previousDistanceToTakeOff =
                            PreviousWaypoint.DistanceToPreviousTakeoff();
                        distanceRequiredToChangeAltitude = ourDistanceToPreviousTakeOff -
                                                        (previousDistanceToTakeOff);
                        AltitudeChange.DistanceRequiredToChangeAltitude = distanceRequiredToChangeAltitude;
                    }
                }
                ExpectedAltitude = AltitudeChange.ExpectedAltitudeAtWaypoint;
                // The flag is only ever switched on here. It is set when the calculated altitude
                // is not exactly the target, or when there is no target at all.
                if (!IsExpectedAltitudePartOfAscentOrDescent) {

                    var targetAltitude = TargetAltitude;
                    if (targetAltitude.IsNull || ExpectedAltitude != TargetAltitude) {
                        IsExpectedAltitudePartOfAscentOrDescent = true;
                    }
                }
            }
            else if (IsTakeOffLocation && !IsInFlightOrigin) {
                ExpectedAltitude = GroundElevation;
                IsExpectedAltitudePartOfAscentOrDescent = false;
            }
            else {
                var targetAltitude = TargetAltitude;
                if (targetAltitude.IsValid) {
                    ExpectedAltitude = TargetAltitude;
                    IsExpectedAltitudePartOfAscentOrDescent = false;
                }
                else {
                    // With no target of its own, the waypoint takes the target of the waypoint it
                    // inherits from. Grounded waypoints, or ones with no such waypoint, use the
                    // ground elevation instead.
                    var intergitedTargetWaypoint = route.GetInheritedWaypointAltitude(this, true);
                    ExpectedAltitude = intergitedTargetWaypoint == null || IsGrounded ? GroundElevation : intergitedTargetWaypoint.TargetAltitude;
                    targetAltitude = ExpectedAltitude;
                    // As a last fallback, the expected altitude is 500 ft above the ground
                    // elevation.
                    if (targetAltitude.IsNull) {
                        ExpectedAltitude = GroundElevation + Altitude.FromFeet(500);
                    }
                    IsExpectedAltitudePartOfAscentOrDescent = false;
                }
            }
        }

        public Altitude GroundElevation {
            get {
                // The elevation is looked up once and cached. Setting Location or calling
                // SetDerivedValues clears the cache, so the next read looks it up again.
                if (PendingAltitude.IsNull) {
                    PendingAltitude =
                        ElevationService.Instance.GetElevation(0, UseFilteredElevationData, Location);
                }
                return PendingAltitude;
            }
        }


        /// <summary>
        /// The NEXT waypoint, skipping any non-procedural pseudo waypoints
        /// </summary>
        /// <exclude/>
        public Waypoint NextRealWaypoint {
            get {
                Waypoint wx = NextWaypoint;
                while (wx != null && wx.IsNonProceduralPseudoWaypoint) {
                    wx = wx.NextWaypoint;
                }
                return wx;
            }
        }

        /// <summary>
        /// The PREVIOUS waypoint, skipping any non-procedural pseudo waypoints
        /// </summary>
        /// <exclude/>
        public Waypoint PreviousRealWaypoint {
            get {
                Waypoint wx = PreviousWaypoint;
                while (wx != null && wx.IsNonProceduralPseudoWaypoint) {
                    wx = wx.PreviousWaypoint;
                }
                return wx;
            }
        }

        /// <exclude />
        public Waypoint NextWaypoint {
            get { return SourceWaypoint; }
            internal set {
                if (SourceWaypoint != value) {
                    // Linking a waypoint to itself is logged and treated as no next waypoint. This
                    // keeps the forward walks from looping forever.
                    if (value == this) {
                        value = null;
                        Log.WarnLimited(Waypoint_SelfReferenceException, this);
                    }
                    SourceWaypoint = value;
                    // Flags the great circle for rebuilding before the next path query.
                    IsGreatCircleValid = true;
                }
            }
        }

        /// <exclude />
        public Waypoint PreviousWaypoint {
            get { return TargetWaypoint; }
            set {
                if (TargetWaypoint == value) {
                    return;
                }
                TargetWaypoint = value;
            }
        }

        /// <exclude />
        public Distance DistanceFromPreviousWaypoint {
            get { return SegmentDistance; }
            internal set { SegmentDistance = value; }
        }

        /// <exclude />
        public Angle? BearingFromPreviousWaypoint {
            get { return OptionalBearing; }
            internal set { OptionalBearing = value; }
        }

        #region IRoutePoint Members

        #region Database loaded

        /// <summary>
        ///     Code of the object as derived from its waypoint type information.
        /// </summary>
        public string ObjectCode {
            get { return ProcedureName; }
        }

        #endregion

        #region ShortName

        /// <summary>Shorthand, free format name of object.</summary>
        /// <value>The name of the object short.</value>
        public string ObjectShortName {
            get { return TransitionName; }
        }

        /// <summary>Unique ID representing HOW this point is in the route - the set type in itself is not unique</summary>
        public string UniqueID {
            get { return FixIdentifier; }
        }

        /// <summary>
        ///     Controls how this waypoint relates back to its <see cref="Waypoint.PreviousWaypoint" />
        /// </summary>
        /// <value>The type of the line to this location.</value>
        public RouteLineFlags LineTypeToThisLocation {
            get { return RouteLineFlagSet; }
            set { RouteLineFlagSet = value; }
        }

        /// <summary>
        ///     Controls how the waypoint is drawn on the screen if it's the start or end of a route.
        /// </summary>
        /// <value>The end point style.</value>
        public RouteEndPointStyle EndPointStyle {
            get { return RouteEndStyle; }
            set { RouteEndStyle = value; }
        }

        #endregion

        #region ILatLongPoint Members

        /// <summary>Exact position from the original database </summary>
        public Coordinate Location {
            get { return _location; }
            set {
                _location = value;
                SetDerivedValues();
                PendingAltitude = Altitude.Null;
            }
        }

        #endregion

        #endregion

        /// <summary>
        ///     Determines the short name, long name and other core naming attributes of the waypoint.
        /// </summary>
        protected void SetDerivedValues() {
            // Moving this point changes both the leg out of it and the leg into it, so both great
            // circles are flagged for rebuilding.
            IsGreatCircleValid = true;
            if (PreviousWaypoint != null) {
                PreviousWaypoint.IsGreatCircleValid = true;
            }
            PendingAltitude = Altitude.Null;

            if (typeInfo == null)
            {
                typeInfo = new WaypointTypeInfo.GeoWaypointInfo(this);
            }
            typeInfo.OnSetDerivedValues(out displayName, ref ProcedureName,
                ref _longLabel, ref TransitionName, ref FixIdentifier);

            // A procedure element may override the display name, and the short name then follows
            // that override.
            if (ProcedureElement != null && ProcedureElement.GetWaypointDisplayName(this, ref displayName))
                TransitionName = displayName;
            
            IsLabelOverridden = true;
        }

        /// <summary>
        ///     Manualy sets attributes which are normally derived.
        /// </summary>
        /// <param name="displayName">The display name.</param>
        /// <param name="objectCode">The object code.</param>
        /// <param name="longLabel">The long label.</param>
        /// <param name="shortName">The short name.</param>
        public void ManuallySetDerivedValues(string displayName, string objectCode, string longLabel,
            string shortName) {
            this.displayName = displayName;
            TransitionName = shortName;
            _longLabel = longLabel;
            ProcedureName = objectCode;
        }

        /// <summary>
        ///     Refreshes the great circle path towards the next waypoint when it is flagged as changed.
        /// </summary>
        /// <returns>
        ///     <c>false</c> if the path had to be refreshed but there is no next waypoint; otherwise, <c>true</c>.
        /// </returns>
        bool UpdateGreatCirclePath() {
            // Here true means the path needs rebuilding. The flag is cleared after the path has
            // been rebuilt.
            if (IsGreatCircleValid) {
                if (NextWaypoint == null)
                    return false;

                if (GreatCircle == null) {
                    GreatCircle =
                        new Map.GreatCirclePath(_location, NextWaypoint.Location);
                }
                else {
                    GreatCircle.Initialize(_location, NextWaypoint.Location);
                }
                IsGreatCircleValid = false;
            }
            return true;
        }

        /// <summary>
        ///     Finds any point towards the next waypoint location.  This is not the
        ///     simplest of problems. Waypoints are separated from each other by a
        ///     variable radius and make use of straight lines or arcs (when a turn
        ///     is involved)
        /// </summary>
        /// <param name="distanceTowardsNextWaypoint">
        ///     The after this waypoint for the next one.
        /// </param>
        public Coordinate FindPathPoint(Distance distanceTowardsNextWaypoint) {
            if (UpdateGreatCirclePath() == false) 
                return Location;

            // we do not have a constant radius any more - it varies depending on whether a turn
            // requires the waypoint to be within an arc or circle
            var waypoint = NextWaypoint;
            // When the next waypoint is a take-off end point, the turn settings of the waypoint
            // after it are used for the arc.
            if (waypoint.IsTakeOffEndPoint && waypoint.NextWaypoint.TurnConfig != null) {
                waypoint = waypoint.NextWaypoint;
            }
            var legLength = waypoint.DistanceFromPreviousWaypoint;
            if (waypoint.TurnConfig == null) {
                // Straight leg: the distance is turned into a fraction of the leg length. A zero
                // leg length gives a division by zero.
                return GreatCircle.FindPoint(distanceTowardsNextWaypoint.FeetDouble / legLength.Feet);
            }
            // Arc length is the turn angle times the radius. For example, 1.5 rad at a radius of
            // 4,000 ft gives 6,000 ft.
            legLength = Distance.FromFeet(Math.Abs((int)(waypoint.TurnConfig.TurnAmountRadians * waypoint.TurnConfig.Radius.Feet)));

            // The +1 keeps a zero-length arc from dividing by zero. The fraction is capped at 1 so
            // the point never goes past the end of the arc.
            var fraction =
                distanceTowardsNextWaypoint.FeetDouble /
                (1 + legLength.Feet);

            if (fraction > 1)
                fraction = 1;

            return waypoint.TurnConfig.GetArcPoint(fraction);
        }

        /// <summary>
        ///     Find a point between 0 and 1
        /// </summary>
        public Coordinate FindPathPointFromLerp(double lerpAmount) {
            if (UpdateGreatCirclePath() == false)
                return Location;
            return GreatCircle.FindPoint(lerpAmount);
        }

        /// <summary>
        ///     Finds any point towards the next waypoint location.
        /// </summary>
        /// <param name="angularDistanceTowardsNextWaypoint">After this waypoint for the next one.</param>
        public Coordinate FindPathPoint(Coordinate1 angularDistanceTowardsNextWaypoint) {
            if (UpdateGreatCirclePath() == false)
                return Location;
            return GreatCircle.FindPoint(angularDistanceTowardsNextWaypoint);
        }

        IEnumerable<Coordinate> FindPathPoints(int divisions, bool skipFirst) {
            if (UpdateGreatCirclePath() == false)
                return null;

            return GreatCircle.FindPoints(divisions, skipFirst);
        }

        /// <summary>
        /// Gets the next route segment, clamping to the last one if need be
        /// </summary>
        /// <param name="i">Index of the segment; advanced past the returned one.</param>
        RouteSegment FindRouteSegment(ref int i) {
            if (RouteSegments == null || RouteSegments.Length == 0) {
                // With no segments, one segment is made up straight to the next waypoint. This
                // needs a next waypoint to exist.
                return new RouteSegment(NextWaypoint, Location, ExpectedAltitude, Distance.Zero, NextWaypoint.Location, NextWaypoint.ExpectedAltitude, false, false);
            }
            // An index past the end keeps returning the last segment.
            if (i >= RouteSegments.Length) {
                i = RouteSegments.Length - 1;
            }
            var routeSegment = RouteSegments[i];
            i = i + 1;
            return routeSegment;
        }
    }
}
