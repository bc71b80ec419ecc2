/*
 * Computes navigation figures for the active flight plan and keeps them in public fields of one
 * shared instance that display code reads. Each map render calls EnsureUpdated through the
 * BeforeMapRender subscription, which runs a full forced update if a quick update was left pending
 * or more than five seconds have passed since the last full one. A full update in
 * UpdateFlightPlanStatsCore finds the target, then sums the route distances, landing and takeoff
 * points, cross-track error, ground speed, times and VMG, and calls QuickUpdate for the route line
 * and turn. Non-forced calls that come less than a second after a full update only run QuickUpdate
 * and set the pending flag, so the next render forces a full update. Changing CurrentWaypoint can
 * start an approach hold on a final approach fix, which the end of each full update extends or
 * clears.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;

#endregion

namespace lorriRo.Data
{
    public class FlightData
    {
        #region Flight Information

        /// <summary>
        /// Single shared instance; the constructor is private, so all state below is read and
        /// written through this one object.
        /// </summary>
        public static readonly FlightData Instance = new FlightData();

        /// <summary>
        /// Set true at the end of a full update when the plan has a non-empty route, and false when
        /// there is no plan or the route is empty.
        /// </summary>
        public bool DataValid;

        // Real Navigation Data
        public Angle? CurrentBearing;
        public Angle? BearingFinal;
        public Distance DistanceRemaining;
        public Distance DistanceToNextWaypoint;
        /// <summary>
        /// Signed distance: the sign picks the side of the line, and Distance.Null means no
        /// departure waypoint or turn info is off.
        /// </summary>
        public Distance CrossTrackError = Distance.Null;

        public Waypoint PreviousTakeoffPoint;
        /// <summary>
        /// Straight-line distance from the takeoff point found by walking back from the departure
        /// waypoint, or Distance.Null when none is found.
        /// </summary>
        public Distance DistanceFromPreviousTakeoffPoint;

        public Waypoint NextLandingPoint;
        /// <summary>
        /// Along-route distance less a 3000 ft deceleration allowance, floored at 300 ft;
        /// Distance.Null when no landing point was found.
        /// </summary>
        public Distance DistanceToNextLandingPoint;

        // Route Following Suggestions
        public Waypoint CurrentWaypoint
        {
            get
            {
                return this.currentWaypoint;
            }
            set
            {
                // A reference comparison, so assigning the same waypoint again does not trigger an
                // approach check.
                if (!object.ReferenceEquals(this.currentWaypoint, value))
                {
                    // The approach is updated from the new waypoint before the field changes.
                    this.UpdateActiveApproach(value);
                    this.currentWaypoint = value;
                }
            }
        }

        /// <summary>
        /// True while an approach final approach fix is being held, whether or not the current
        /// target is still in that approach.
        /// </summary>
        public bool ShouldShowMissedOption => this.ActiveApproachFAF != null;

        private Waypoint currentWaypoint;

        public string CurrentWaypointName;
        public Angle Turn;
        public Speed? Vmg;
        public Speed? AvgVmg;
        public Speed? AvgGroundSpeed;

        public WaypointList.RouteLine CurrentRouteLine;
        /// <summary>
        /// Position along CurrentRouteLine taken from the normalized distance that QuickUpdate
        /// found.
        /// </summary>
        public float CurrentRouteLineLerp;
        public Angle CurrentRouteLineCourse;
        /// <summary>
        /// Set when the aircraft has run past the end of the last route line checked, with no line
        /// matching its position.
        /// </summary>
        public bool AreWeBacktracking;
        /// <summary>
        /// Signed by SetCurrentRouteLine according to the side of the line; it is negated again
        /// when backtracking.
        /// </summary>
        public Distance DistanceFromCurrentRouteLine;
        public bool IsOffCourse;

        public TimeSpan? TimeRemaining;
        public TimeSpan? TimeToNextWaypoint;

        public Waypoint ActiveApproachFAF;
        /// <summary>
        /// Application time until which an active FAF is kept; each full update pushes it 60 s
        /// ahead while the aircraft is still in the zone or the procedure.
        /// </summary>
        private Time approachHoldUntil;

        #endregion

        #region Main Code

        private FlightData()
        {
            // Every map render on any Map triggers EnsureUpdated on this instance.
            Map.BeforeMapRender += this.OnBeforeMapRender;
        }

        ~FlightData()
        {
            Map.BeforeMapRender -= this.OnBeforeMapRender;
        }

        private void OnBeforeMapRender(Map map)
        {
            this.EnsureUpdated();
        }

        #endregion

        #region Update Data

        private MathUtil.Averager vmgAverager = new MathUtil.Averager(10);
        private MathUtil.Averager groundSpeedAverager = new MathUtil.Averager(7);
        /// <summary>
        /// Both start at the minimum value, so the first call of either update path does a full
        /// update.
        /// </summary>
        private Time nextFullUpdateTime = Time.MinimumValue;
        private Time forceUpdateTime = Time.MinimumValue;
        /// <summary>
        /// Starts true so the first EnsureUpdated call forces a full update.
        /// </summary>
        private bool quickUpdatePending = true;

        /// <summary>
        /// Target from the previous full update; a change resets the VMG average, so samples from
        /// different legs are never mixed.
        /// </summary>
        private Waypoint lastTargetWaypoint;
        /// <summary>
        /// While valid, VMG sampling is held back until this time passes or the turn falls to 7
        /// degrees or less.
        /// </summary>
        public Time TimeToStartProcessingVMG;

        public void EnsureUpdated()
        {
            // A non-forced update that only ran QuickUpdate leaves quickUpdatePending set, so the
            // next render catches up with a full update.
            if (this.quickUpdatePending || Time.ApplicationTime > this.forceUpdateTime)
            {
                this.UpdateFlightPlanStats(true);
            }
        }

        private void UpdateActiveApproach(Waypoint newWaypoint)
        {
            // While a FAF is held, no new one is searched for; it is only cleared once the
            // aircraft is on the ground or the hold time has passed.
            if (this.ShouldShowMissedOption)
            {
                if (!FlightPhaseManager.Instance.IsInFlight || Time.ApplicationTime > this.approachHoldUntil)
                {
                    this.ActiveApproachFAF = null;
                }

                return;
            }

            if (newWaypoint == null)
            {
                return;
            }

            ArincDB.ILoadedProcedure owner = newWaypoint.ProcedureOwner;
            // Only waypoints that belong to a procedure whose plate type is Approach can start the
            // FAF search.
            if (owner == null || owner.PlateType != Charts.Type.Approach)
            {
                return;
            }

            bool foundFAF = false;
            Waypoint waypoint = newWaypoint;
            // Walks forward from the new waypoint and skips pseudo waypoints. It stops at the
            // first real waypoint of another procedure or at the first one flagged as FAF, so only
            // a FAF in the same approach is taken.
            while (waypoint != null)
            {
                if (!waypoint.IsPseudoWaypoint)
                {
                    if (waypoint.ProcedureOwner != owner)
                    {
                        break;
                    }

                    if (waypoint.ProcedureElement != null && waypoint.ProcedureElement.IsFAF)
                    {
                        foundFAF = true;
                        break;
                    }
                }

                waypoint = waypoint.NextWaypoint;
            }

            if (foundFAF)
            {
                this.ActiveApproachFAF = waypoint;
            }
        }

        public Angle QuickUpdate(FlightPlan flightPlan)
        {
            // Works out the course of the route line the aircraft is on, the turn toward the
            // target and the off-course flag, and returns Turn.
            Waypoint current = flightPlan != null ? flightPlan.CurrentTargetWaypoint : null;
            if (current == null)
            {
                this.CurrentRouteLineCourse = Angle.Null;
                this.Turn = Angle.Null;
            }
            else if (current.RouteLines == null || current.PreviousWaypoint == null)
            {
                this.CurrentRouteLineCourse = Angle.Null;
                this.Turn = Utilities.Geo.CourseDifference(this.CurrentBearing.Value, AppState.StateStore.CurrentCourse);
            }
            else
            {
                bool hitOne = false;
                Coordinate toCoordinate = AppState.AircraftStatus.Location;
                // Scans forward from the last real waypoint before the target up to the waypoint
                // just before the target. The first route line whose normalized position for the
                // aircraft falls between 0 and 1024 units inclusive becomes the current line.
                var waypoint = flightPlan.CurrentTargetWaypoint.PreviousRealWaypoint;
                if (waypoint.RouteLines != null)
                {
                    while (true)
                    {
                        if (waypoint.RouteLines != null)
                        {
                            using (List<WaypointList.RouteLine>.Enumerator enumerator = waypoint.RouteLines.GetEnumerator())
                            {
                                while (enumerator.MoveNext())
                                {
                                    WaypointList.RouteLine candidateLine = enumerator.Current;
                                    IntegerFloats.Scalar10 scalar = candidateLine.DistanceCalculator.FindNormalizedDistanceFromStartLocation(toCoordinate, out Coordinate closestPoint2);
                                    if (scalar._Units >= 0 && scalar._Units <= 1024)
                                    {
                                        this.SetCurrentRouteLine(candidateLine, toCoordinate, closestPoint2, scalar);
                                        hitOne = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // After the loop, waypoint is the last one visited, and the backtracking
                        // check below uses its final route line.
                        if (waypoint.NextWaypoint == null || object.ReferenceEquals(waypoint.NextWaypoint, flightPlan.CurrentTargetWaypoint))
                        {
                            break;
                        }
                        else
                        {
                            waypoint = waypoint.NextWaypoint;
                        }
                    }
                }

                // No line matched. If the position on the last line is beyond 1024 units, the
                // aircraft is past that line's end, so the line is still used, but its course is
                // turned 180 degrees and its offset sign flipped.
                if (hitOne == false)
                {
                    if (waypoint.RouteLines != null && waypoint.RouteLines.Count > 0)
                    {
                        var routeLine = waypoint.RouteLines[waypoint.RouteLines.Count - 1];
                        IntegerFloats.Scalar10 scalarIndex = routeLine.DistanceCalculator.FindNormalizedDistanceFromStartLocation(toCoordinate, out Coordinate closestPoint);
                        this.AreWeBacktracking = scalarIndex._Units > 1024;
                        if (this.AreWeBacktracking)
                        {
                            this.SetCurrentRouteLine(routeLine, toCoordinate, closestPoint, scalarIndex);
                            this.CurrentRouteLineCourse.Degrees += 180;
                            this.DistanceFromCurrentRouteLine.Feet = -this.DistanceFromCurrentRouteLine.Feet;
                        }
                    }
                    else
                    {
                        this.AreWeBacktracking = false;
                    }
                }
                else
                {
                    this.AreWeBacktracking = false;
                }

                if (!flightPlan.DisableTurnInfo)
                {
                    Angle crsDif = Utilities.Geo.CourseDifference(this.CurrentBearing.Value, AppState.StateStore.CurrentCourse);
                    // TimeSpan ticks are 100 ns, so only times under about 10 s pass this check.
                    // Turn softening then applies when the target is close.
                    if (TimeToNextWaypoint.HasValue && TimeToNextWaypoint.Value.Ticks < 99999999)
                    {
                        var mWai = (int)TimeToNextWaypoint.Value.TotalMilliseconds;
                        if (mWai < 20000)
                        {
                            if (mWai < 1500)
                            {
                                // The floor of 1500 ms caps the allowance below: atan(700/1500) is
                                // about 25 degrees.
                                mWai = 1500;
                            }

                            int absDif = Math.Abs((int)crsDif.Degrees);
                            if (absDif > 2)
                            {
                                // The allowance grows as the target nears and is taken off the
                                // turn, leaving at least 2 degrees. For example, at 7000 ms,
                                // atan(0.1) is 5.7 degrees, giving 5 − 2 = 3, so a 10 degree turn
                                // becomes 7. At 1500 ms the allowance is 23, capped at 10 − 2 = 8,
                                // so the turn becomes 2.
                                Angle max = Angle.FromRadians(Math.Atan(700d / mWai));
                                int used = Math.Abs((int)max.Degrees) - 2;
                                if (used > 0)
                                {
                                    int limit = absDif - 2;
                                    if (used > limit)
                                    {
                                        used = limit;
                                    }

                                    crsDif.Degrees = Math.Sign(crsDif.Degrees) * (absDif - used);
                                    // The bearing is rewritten so that it matches the reduced turn
                                    // against the current course.
                                    this.CurrentBearing = new Angle?(Angle.FromBaseUnits(AppState.StateStore.CurrentCourse.BaseUnits - crsDif.BaseUnits));
                                }
                            }
                        }
                    }

                    Turn = crsDif;
                }
                else
                {
                    this.CurrentRouteLineCourse = Angle.Null;
                    this.Turn = Angle.Null;
                }
            }

            if (this.CurrentRouteLineCourse.IsValid && this.CurrentBearing != null)
            {
                Angle angle3 = this.CurrentBearing.Value;
                // Uses a plain integer difference of degrees. For example, a bearing of 92 and a
                // route course of 85 give 7, which counts as off course if more than 1000 ft
                // remain to the target.
                int angle4 = Math.Abs((int)angle3.Degrees - (int)this.CurrentRouteLineCourse.Degrees);
                this.IsOffCourse = angle4 >= 5 && this.DistanceToNextWaypoint.Feet > 1000;
            }
            else
            {
                // With no route-line course or no bearing, the aircraft is never reported off
                // course.
                this.IsOffCourse = false;
            }

            return Turn;
        }

        /// <summary>
        /// Makes routeLine current and gives DistanceFromCurrentRouteLine a sign from the side of
        /// the line the aircraft is on.
        /// </summary>
        void SetCurrentRouteLine(WaypointList.RouteLine routeLine, Coordinate location, Coordinate closestPoint, IntegerFloats.Scalar10 lerp)
        {
            this.CurrentRouteLine = routeLine;
            this.CurrentRouteLineLerp = (float)lerp.Value;
            this.CurrentRouteLineCourse = routeLine.Course;
            this.DistanceFromCurrentRouteLine = Utilities.Geo.FindDistance(location, closestPoint, false);

            bool behind;
            routeLine.DistanceCalculator.FindDistanceToLine(location, out behind);

            Angle rad = routeLine.Course;
            // Whether the behind flag negates depends on the sign of the course's base units. A
            // negative course negates when behind, and any other course negates when not behind.
            bool negate = rad.BaseUnits < 0 ? behind : !behind;
            if (negate)
            {
                this.DistanceFromCurrentRouteLine = Distance.FromFeet(-this.DistanceFromCurrentRouteLine.Feet);
            }
        }

        public void QueueUpdateFlightPlanStats(int msec)
        {
            // Setting the next full update time to zero makes the delayed non-forced call run a
            // full update instead of a quick one.
            this.nextFullUpdateTime = Time.Zero;
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(msec), this.DelayedUpdate);
        }

        private void DelayedUpdate()
        {
            this.UpdateFlightPlanStats(false);
        }

        /// <summary>
        /// Wraps the core update. Any exception is logged and reported as false, so one failed
        /// update does not stop later map renders from calling it.
        /// </summary>
        public bool UpdateFlightPlanStats(bool forced)
        {
            try
            {
                return this.UpdateFlightPlanStatsCore(forced);
            }
            catch (Exception exception)
            {
                Log.Error(StringTable.Lookup(220489), new object[]
                {
                exception
                });
                return false;
            }
        }

        private bool UpdateFlightPlanStatsCore(bool forced)
        {
            FlightPlan fp = AppState.ActiveFlightPlan;
            AircraftState aircraft = AppState.AircraftStatus;

            // Non-forced calls made less than 1000 ms after the last full update only refresh the
            // route line and turn.
            var s = forced || (Time.ApplicationTime >= this.nextFullUpdateTime);
            if (!s)
            {
                this.QuickUpdate(fp);
                this.quickUpdatePending = true;
                return false;
            }

            // A full update schedules the next non-forced full update 1 s ahead and the next
            // forced one from EnsureUpdated 5 s ahead.
            this.nextFullUpdateTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 1000L);
            this.forceUpdateTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 5000L);
            this.quickUpdatePending = false;

            if (fp != null && fp.Route.Count > 0)
            {
                fp.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, false);
                // A new target restarts the VMG average.
                if (fp.CurrentTargetWaypoint != this.lastTargetWaypoint)
                {
                    Lock.Execute(this.vmgAverager, StringTable.Lookup(220606), this.ResetVmgAverage);

                    this.lastTargetWaypoint = fp.CurrentTargetWaypoint;
                }

                if (fp.CurrentTargetWaypoint != null)
                {
                    Distance distanceToNextWaypoint;
                    Angle bearingToNextWaypoint;

                    Utilities.Geo.FindDistanceCourse(AppState.StateStore.CurrentLocation, fp.CurrentTargetWaypoint.Location, out distanceToNextWaypoint, out bearingToNextWaypoint);

                    this.CurrentBearing = bearingToNextWaypoint;
                    this.DistanceToNextWaypoint = distanceToNextWaypoint;

                    // Timing to closest landing point
                    Waypoint measur = fp.CurrentTargetWaypoint;

                    // The target itself counts as the landing point only when CanLandHere is set.
                    var validDestination = measur.CanLandHere ? measur : null;

                    // −1 nm marks that no landing distance has been found yet. The target's own
                    // distance is used only if it is both an airport landing and a takeoff
                    // location.
                    Distance distanceToLandAnywhere = !measur.IsAirportLanding || !measur.IsTakeOffLocation ? Distance.FromNauticalMiles(-1) : distanceToNextWaypoint;
                    // Adds each leg from the target to the end of the route, so
                    // distanceToNextWaypoint becomes the total distance remaining. The first later
                    // waypoint that is both an airport landing and a takeoff location takes its
                    // running total, if no landing distance was set yet.
                    while (measur.NextWaypoint != null)
                    {
                        Angle course;

                        Utilities.Geo.FindDistanceCourse(measur.Location, measur.NextWaypoint.Location, out Distance distanceBetweenCurrentAndNext, out course);

                        distanceToNextWaypoint += distanceBetweenCurrentAndNext;

                        measur = measur.NextWaypoint;

                        if (measur.IsAirportLanding && measur.IsTakeOffLocation && distanceToLandAnywhere.Feet < 0)
                        {
                            validDestination = measur;
                            distanceToLandAnywhere = distanceToNextWaypoint;
                        }
                    }

                    this.NextLandingPoint = validDestination;
                    if (this.NextLandingPoint != null && distanceToLandAnywhere.IsValid && distanceToLandAnywhere.Feet >= 0)
                    {
                        // Compensate for deceleration
                        distanceToLandAnywhere.Feet -= 3000;
                        if (distanceToLandAnywhere.Feet < 300)
                        {
                            distanceToLandAnywhere.Feet = 300;
                        }
                    }

                    // A landing distance left at -1 nm when no point was found is published as
                    // null.
                    this.DistanceToNextLandingPoint = distanceToLandAnywhere.Feet < 0 ? Distance.Null : distanceToLandAnywhere;

                    // Find closest previous takeoff point
                    measur = fp.CurrentDepartureWaypoint;
                    // Walks back from the departure waypoint, including it, to the nearest takeoff
                    // location.
                    while (measur != null)
                    {
                        if (measur.IsTakeOffLocation) break;

                        measur = measur.PreviousWaypoint;
                    }

                    if (measur != null && measur.IsTakeOffLocation)
                    {
                        this.PreviousTakeoffPoint = measur;
                        this.DistanceFromPreviousTakeoffPoint = Distance.BetweenCoords(measur.Location, AppState.StateStore.CurrentLocation);
                    }
                    else
                    {
                        this.PreviousTakeoffPoint = null;
                        this.DistanceFromPreviousTakeoffPoint = Distance.Null;
                    }

                    // Time
                    this.DistanceRemaining = distanceToNextWaypoint;
                    // Setting the property here is what runs the approach check on a target
                    // change.
                    this.CurrentWaypoint = fp.CurrentTargetWaypoint;
                    this.CurrentWaypointName = fp.CurrentTargetWaypoint.DisplayName;

                    // Add crosstrack error calculation
                    if (fp.CurrentDepartureWaypoint != null && !fp.DisableTurnInfo)
                    {
                        // If we have current route line info from QuickUpdate, use it
                        if (this.CurrentRouteLine != null)
                        {
                            Coordinate cur = AppState.StateStore.CurrentLocation;

                            Coordinate closest = this.CurrentRouteLine.DistanceCalculator.FindClosestPoint(cur);
                            // The unsigned distance to the closest point on the current route
                            // line; the sign is added below.
                            Distance xte = Coordinate.FindDistanceTo(AppState.StateStore.CurrentLocation, closest);

                            // If we have valid cross track error, determine closest side
                            if (xte.Feet != 0)
                            {
                                Coordinate p1 = cur - closest;
                                Coordinate lineVector = closest - fp.CurrentDepartureWaypoint.Location;
                                Coordinate p2 = Coordinate.FromBaseUnits(-lineVector.Longitude.BaseUnits, lineVector.Latitude.BaseUnits);
                                // Dot product of the offset from the line with a perpendicular of
                                // the departure-to-closest-point vector. The operands are widened
                                // to long so that the base-unit products do not overflow int.
                                long d = (long)p1.Latitude.BaseUnits * p2.Latitude.BaseUnits + (long)p1.Longitude.BaseUnits * p2.Longitude.BaseUnits;
                                // Do cross product point line test to know on which side of the line it stands.
                                if (d < 0)
                                {
                                    xte.Feet = xte.Feet * -1;
                                }

                                this.CrossTrackError = xte;
                            }
                            else
                            {
                                this.CrossTrackError = xte;
                            }
                        }
                        else
                        {
                            // With no route line, the cross-track error is computed from the
                            // departure-to-target leg.
                            this.CrossTrackError = Utilities.Geo.CrossTrackErrorSlow(fp.CurrentDepartureWaypoint.Location, fp.CurrentTargetWaypoint.Location, AppState.StateStore.CurrentLocation);
                        }
                    }
                    else
                    {
                        this.CrossTrackError = Distance.Null;
                    }

                    // The return value is the turn before this update's timing changes; Turn
                    // itself is read further on.
                    Angle turn = this.QuickUpdate(fp);

                    if (aircraft.Speed.Knots != 0)
                    {
                        this.groundSpeedAverager.AddValue(aircraft.Speed.Knots);
                        this.AvgGroundSpeed = new Speed?(Speed.FromKnots(this.groundSpeedAverager.Average));
                        Speed groundSpeed = this.AvgGroundSpeed.Value;

                        // For turns over 30 degrees, the averaged ground speed is corrected with
                        // wind data at the aircraft's altitude and location.
                        if (this.Turn.IsValid && Math.Abs(this.Turn.Degrees) > 30)
                        {
                            if (Winds.Database.IsReadyForUse && aircraft.Altitude.IsValid && aircraft.Location.IsValid)
                            {
                                var data = Winds.Database.Instance.GetData(0, aircraft.Altitude, aircraft.Location);
                                if (!data.IsNull)
                                {
                                    Angle crs = AppState.StateStore.CurrentCourse;
                                    Angle wda = Angle.FromBaseUnits(crs.BaseUnits - data.Direction.BaseUnits);
                                    double a1 = -wda.CosOf();
                                    // Removes the wind component along the current course, then
                                    // adds the one along the bearing to the target. With 100 kt, a
                                    // 20 kt wind, a course equal to the wind direction and a
                                    // bearing opposite to it, vmg is 120 and the ground speed is
                                    // 140.
                                    int windsMarginOfError = (int)(data.Speed.Knots * a1);
                                    Speed vmg = Speed.FromKnots(groundSpeed.Knots - windsMarginOfError);

                                    Angle bat = this.CurrentBearing.Value;
                                    Angle rda = Angle.FromBaseUnits(bat.BaseUnits - data.Direction.BaseUnits);
                                    double a2 = -rda.CosOf();
                                    int windSpeedComponent = (int)(data.Speed.Knots * a2);
                                    groundSpeed = Speed.FromKnots(vmg.Knots + windSpeedComponent);

                                    if (groundSpeed.Knots <= 0)
                                    {
                                        Log.WarnLimited(StringTable.Lookup(220556), new object[]
                                        {
                                        aircraft.Speed.Knots,
                                        data.Speed.Knots,
                                        this.AvgGroundSpeed.Value,
                                        windsMarginOfError,
                                        vmg,
                                        windSpeedComponent,
                                        groundSpeed.Knots
                                        });
                                    }
                                }
                            }
                        }

                        if (groundSpeed.Knots > 0 && DistanceRemaining.IsValid && DistanceRemaining.Feet > 0)
                        {
                            // Seconds come from nautical miles divided by knots, times 3600. For
                            // example, 30 nm at 120 kt is 900 s. TimeRemaining uses the whole
                            // route, and TimeToNextWaypoint uses only the first leg.
                            TimeRemaining = new TimeSpan(0, 0, Convert.ToInt32(DistanceRemaining.InNauticalMiles / groundSpeed.Knots * 3600d));
                            TimeToNextWaypoint = new TimeSpan(0, 0, Convert.ToInt32(DistanceToNextWaypoint.InNauticalMiles / groundSpeed.Knots * 3600d));
                        }
                        else
                        {
                            // A ground speed of zero or less after wind correction, or no
                            // remaining distance, gives TimeRemaining a MaxValue.
                            TimeRemaining = TimeSpan.MaxValue;
                            TimeToNextWaypoint = null;
                        }
                    }
                    else
                    {
                        // A reported speed of zero clears all timing and the average ground speed;
                        // the ground speed averager is not fed.
                        TimeRemaining = null;
                        TimeToNextWaypoint = null;
                        AvgGroundSpeed = null;
                    }

                    if (Turn.IsValid == true)
                    {
                        if (TimeToStartProcessingVMG.IsValid == true)
                        {
                            if (Time.ApplicationTime > TimeToStartProcessingVMG || System.Math.Abs(turn.Degrees) <= 7)
                            {
                                TimeToStartProcessingVMG = Time.Null;
                            }
                        }

                        if (TimeToStartProcessingVMG.IsNull == true)
                        {
                            // VMG is the speed times the cosine of the turn. For example, 100 kt
                            // with a 60 degree turn gives 50 kt.
                            Vmg = Speed.FromKnots(turn.CosOf() * aircraft.Speed.Knots);
                            // The sample is added to the averager and AvgVmg recomputed inside
                            // Lock.Execute, the same call used when resetting the average on a
                            // target change.
                            Lock.Execute(this.vmgAverager, StringTable.Lookup(220613), this.AddVmgSample);
                        }
                    }
                    else
                    {
                        Vmg = null;
                        AvgVmg = null;
                    }
                }
                else
                {
                    this.CurrentBearing = null;
                }

                Waypoint lastWaypoint = fp.Route.LastWaypoint;
                if (lastWaypoint != null)
                {
                    // Only the bearing to the route's last waypoint is kept; the distance is not
                    // used.
                    Utilities.Geo.FindDistanceCourse(AppState.StateStore.CurrentLocation, lastWaypoint.Location, out Distance distanceToEnd, out Angle bearing);
                    this.BearingFinal = new Angle?(bearing);
                }

                DataValid = true;
            }
            else
            {
                if (fp != null)
                {
                    // With no route, the plan's target is cleared and every bearing and landing
                    // value is reset.
                    fp.SetCurrentTargetWaypoint(null, StringTable.Lookup(220631));
                }

                this.CurrentBearing = null;
                this.BearingFinal = null;
                this.NextLandingPoint = null;
                this.DataValid = false;
            }

            // Keeps an active FAF alive while in flight and either inside the airport zone or
            // still targeting a waypoint of the same procedure. Once neither holds, the 60 s hold
            // runs out and UpdateActiveApproach clears it on the next target change.
            if (this.ActiveApproachFAF != null)
            {
                if (!FlightPhaseManager.Instance.IsInFlight)
                {
                    this.ActiveApproachFAF = null;
                }
                else if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone
                    || (this.currentWaypoint != null && this.currentWaypoint.ProcedureOwner == this.ActiveApproachFAF.ProcedureOwner))
                {
                    this.approachHoldUntil = Time.ApplicationTime + Time.FromSeconds(60);
                }
            }

            return this.DataValid;
        }

        /// <summary>
        /// Called through Lock.Execute when the target changes.
        /// </summary>
        private void ResetVmgAverage()
        {
            this.vmgAverager.Reset();
        }


        /// <summary>
        /// Vmg is set just before this is called, so its Value is present here.
        /// </summary>
        private void AddVmgSample()
        {
            this.vmgAverager.AddValue(Vmg.Value.Knots);
            AvgVmg = new Speed?(Speed.FromKnots(this.vmgAverager.Average));
        }
        #endregion
    }
}
