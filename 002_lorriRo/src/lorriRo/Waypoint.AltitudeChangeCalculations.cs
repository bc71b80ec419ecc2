using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using lorriRo.Data;

namespace lorriRo
{
    public partial class Waypoint
    {
        /// <summary>
        /// Calculations for altitude change within a waypoint.
        /// </summary>
        public partial class AltitudeChangeCalculations
        {
            /// <summary>
            /// Owner waypoint for this set of calculations.
            /// </summary>
            public readonly Waypoint WaypointOwner;

            /// <summary>
            /// The target altitude of the climb or descent
            /// </summary>
            private Altitude targetAltitudeValue;

            /// <summary>
            /// The initial altitude of the climb or descent
            /// </summary>
            private Altitude initialAltitudeValue;

            /// <summary>
            /// Hide the route point marker start text, e.g., "500 5/1" Start climb
            /// </summary>
            private bool hideStartRouteMarkerTextValue;

            /// <summary>
            /// Indicates that the required distance to change altitude does not fit before this waypoint
            /// </summary>
            private bool isDistanceOverflowValue;

            /// <summary>
            /// Indicates that the calculated altitude change has propagated to a previous waypoint
            /// </summary>
            private bool isPropagatedValue;
            
            /// <summary>
            /// Indicates that the calculated altitude change is part of a take off or landing sequence
            /// </summary>
            private bool isPartOfTakeOffValue;

            /// <summary>
            /// Indicates whether the altitude change calculations have been boosted to fulfill constraints
            /// </summary>
            private bool isRateBoostedValue;

            /// <summary>
            /// Force create new object with owner only
            /// </summary>
            /// <param name="owner"></param>
            public AltitudeChangeCalculations(Waypoint owner)
            {
                // Only the owner is set; every altitude, distance and flag starts at its default
                // until Calculate or PropagateAltitudeChange fills it in.
                WaypointOwner = owner;
            }

            /// <summary>
            /// Static factory method to calculate an altitude change object
            /// </summary>
            /// <param name="waypoint"></param>
            /// <param name="route"></param>
            public static AltitudeChangeCalculations Calculate(Waypoint waypoint, WaypointList route)
            {
                // The first waypoint has no leg before it, so it starts the clock at zero and
                // carries no altitude change.
                Waypoint wpPrev = waypoint.PreviousWaypoint;
                if (wpPrev == null)
                {
                    waypoint.TimeOffsetFromStart = Time.Zero;
                    return null;
                }

                AltitudeChangeCalculations acPrev = wpPrev.AltitudeChange;
                Distance distPrev = waypoint.DistanceFromPreviousWaypoint;
                // Called for its effect on the waypoint: it can leave an AltitudeChange already
                // attached, and that case skips the rest of this method.
                route.GetNextChangeInAltitude(waypoint);
                // Index 1 is the first leg, so there is no earlier leg to push the change back
                // into; such a change is kept but never propagated or boosted.
                if (waypoint.AltitudeChange != null && waypoint.Index > 1)
                {
                    PropagateAltitudeChange(route, waypoint, waypoint.AltitudeChange, wpPrev, acPrev, distPrev);
                    return waypoint.AltitudeChange;
                }

                AltitudeChangeCalculations altitude = new AltitudeChangeCalculations(waypoint);
                if (waypoint.IsTakeOffLocation || waypoint.IsTakeOffEndPoint)
                {
                    altitude.IsPartOfTakeOffOrLanding = true;
                }

                // A take-off location targets ground elevation so the segment starts on the runway
                // rather than at a planned altitude.
                Altitude targetAltitude = waypoint.IsTakeOffLocation ? waypoint.GroundElevation : waypoint.TargetAltitude;
                if (!targetAltitude.IsValid)
                {
                    return null;
                }
                altitude.TargetAltitude = targetAltitude;
                // On the final waypoint a climb is never allowed. If the aircraft is already above
                // ground it holds its altitude; if the target is at or below ground it holds the
                // target; otherwise both ends are pinned to ground elevation.
                if (waypoint.NextWaypoint == null)
                {
                    altitude.InitialAltitude = ((acPrev == null) ? wpPrev.ExpectedAltitude : acPrev.TargetAltitude);
                    altitude.TargetAltitude = targetAltitude;
                    if (altitude.InitialAltitude < altitude.TargetAltitude)
                    {
                        if (altitude.InitialAltitude >= waypoint.GroundElevation)
                        {
                            altitude.TargetAltitude = altitude.InitialAltitude;
                        }
                        else if (altitude.TargetAltitude <= waypoint.GroundElevation)
                        {
                            altitude.InitialAltitude = altitude.TargetAltitude;
                        }
                        else
                        {
                            altitude.InitialAltitude = waypoint.GroundElevation;
                            altitude.TargetAltitude = waypoint.GroundElevation;
                        }
                    }
                }
                else
                {
                    Waypoint inheritedWaypoint = route.GetInheritedWaypointAltitude(waypoint, false);
                    if (inheritedWaypoint != null)
                    {
                        Altitude inheritedTarget;
                        // An inherited waypoint at or after this one with a set target means that
                        // target is the starting altitude; otherwise the expected altitude is
                        // used.
                        if (inheritedWaypoint.Index >= waypoint.Index && !(inheritedTarget = inheritedWaypoint.TargetAltitude).IsNull)
                        {
                            altitude.InitialAltitude = inheritedTarget;
                        }
                        else
                        {
                            altitude.InitialAltitude = inheritedWaypoint.ExpectedAltitude;
                        }
                    }
                }
                altitude.Recalculate();
                // With no altitude to change, no object is kept, so callers must treat null as
                // "level leg".
                if (altitude.ChangeInAltitude == Altitude.Zero)
                {
                    return null;
                }
                if (waypoint.Index > 1)
                {
                    PropagateAltitudeChange(route, waypoint, altitude, wpPrev, acPrev, distPrev);
                }
                return altitude;
            }

            // Attempts to propagate the change in altitude to the previous waypoint, otherwise boosts the change rate to fit.
            private static void PropagateAltitudeChange(WaypointList route, Waypoint waypoint, AltitudeChangeCalculations altitudeChange,
                Waypoint previous, AltitudeChangeCalculations previousChange, Distance distanceFromPrevious)
            {
                // The change is pushed back only when the previous waypoint has no change of its
                // own, is not the first leg, and has no fixed target (or only an optimized one).
                // Otherwise the rate is steepened to fit.
                if (previousChange == null && previous.Index > 1)
                {
                    Altitude targetAltitude = previous._TargetAltitudeSet;
                    if (!targetAltitude.IsValid || previous.IsOptimizedTargetAltitude)
                    {
                        // If the change already fits within this leg, nothing is split.
                        if (!altitudeChange.IsDistanceRequiredToChangeAltitudeOverflow)
                        {
                            return;
                        }

                        AltitudeChangeCalculations altitudeChangeCalculations = new AltitudeChangeCalculations(previous);
                        // Whatever does not fit in this leg moves to the previous leg. For
                        // example, 30000 ft required over a 20000 ft leg leaves 10000 ft for the
                        // previous one.
                        altitudeChangeCalculations.DistanceRequiredToChangeAltitude = altitudeChange.DistanceRequiredToChangeAltitude - distanceFromPrevious;
                        // If that remainder does not fit either, or the previous altitude is
                        // already mid-ramp, the previous leg is marked as overflowing and the push
                        // continues further back.
                        if (altitudeChangeCalculations.DistanceRequiredToChangeAltitude > previous.DistanceFromPreviousWaypoint || previous.IsExpectedAltitudePartOfAscentOrDescent)
                        {
                            altitudeChangeCalculations.IsDistanceRequiredToChangeAltitudeOverflow = true;
                        }

                        // The altitude split is in proportion to distance. With 10000 of 30000 ft,
                        // a 3000 ft climb from 5000 gives the previous leg a target of 6000. The
                        // product is truncated to whole feet.
                        double fraction = altitudeChangeCalculations.DistanceRequiredToChangeAltitude.FeetDouble / altitudeChange.DistanceRequiredToChangeAltitude.Feet;
                        Altitude initialAltitude = altitudeChange.InitialAltitude;
                        Altitude change = altitudeChange.ChangeInAltitude;
                        altitudeChangeCalculations.TargetAltitude = initialAltitude + Altitude.FromFeet((int)(change.Feet * fraction));
                        altitudeChangeCalculations.InitialAltitude = altitudeChange.InitialAltitude;
                        // This leg now starts where the previous leg ends and covers exactly its
                        // own length.
                        altitudeChange.InitialAltitude = altitudeChangeCalculations.TargetAltitude;
                        altitudeChange.DistanceRequiredToChangeAltitude = waypoint.DistanceFromPreviousWaypoint;
                        altitudeChange.IsDistanceRequiredToChangeAltitudeOverflow = false;
                        altitudeChange.IsPropagatedToPreviousWaypoint = true;
                        if (altitudeChange.IsPartOfTakeOffOrLanding)
                        {
                            altitudeChangeCalculations.IsPartOfTakeOffOrLanding = true;
                        }
                        previous.AltitudeChange = altitudeChangeCalculations;
                        // Recursing lets an overflow on the previous leg carry back through
                        // further waypoints.
                        previous.CalculateAltitudeChangeAndWind(route);
                        return;
                    }
                }

                Distance required = altitudeChange.DistanceRequiredToChangeAltitude;
                // A leg length of zero is skipped to avoid dividing by zero. The boost is the fit
                // ratio: 30000 required over 20000 available scales the distance by 0.667.
                if (required > distanceFromPrevious && distanceFromPrevious.Feet > 0)
                {
                    double boost = 1d * (distanceFromPrevious.FeetDouble / required.Feet);
                    altitudeChange.BoostChangeRate(boost);
                }
            }

            /// <summary>
            /// Calculate the distance required to do the altitude change given the wind (aloft only, not on the ground)
            /// </summary>
            /// <param name="waypoint"></param>
            /// <param name="startAltitude"></param>
            /// <param name="changeInAltitude"></param>
            /// <param name="windSample"></param>
            /// <param name="airspeed">Airspeed before the wind adjustment</param>
            /// <param name="timeRequired"></param>
            /// <returns></returns>
            public static Distance CalculateDistanceRequiredToChangeAltitude(
                Waypoint waypoint,
                Altitude startAltitude, 
                Altitude changeInAltitude,
                WaypointList.WindSample windSample,
                Speed airspeed,
                Time timeRequired)
            {
                int changeAlt = changeInAltitude.Feet;
                if (changeAlt == 0)
                {
                    // timeRequired is a value parameter here, so this assignment has no effect for
                    // the caller.
                    timeRequired = Time.Zero;
                    return Distance.Zero;
                }

                bool isAscent = changeInAltitude.Feet > 0;
                if (windSample != null && windSample.IsValid)
                {
                    // Average the tail wind over the wind table altitudes spanned by the change
                    Winds.MetaData winds = Winds.Database.Instance.MetaData;
                    // endAltitude holds the lower bound and possEndAltitude the upper one, so that
                    // the loop runs upward through the wind table indices.
                    Altitude endAltitude = (isAscent ? startAltitude : startAltitude + changeInAltitude);
                    Altitude possEndAltitude = (isAscent ? startAltitude + changeInAltitude : startAltitude);
                    int feetStart = winds.FindAltIndex(endAltitude.Feet);
                    int feetEnd = winds.FindAltIndex(possEndAltitude.Feet);
                    int avgWind = 0;
                    int windValue;
                    for (int i = feetStart; i <= feetEnd; i++)
                    {
                        windSample.CalculateTailWind(i, Altitude.Zero, out windValue);
                        avgWind += windValue;
                    }

                    // This is an integer mean over the inclusive index range, truncated. The count
                    // is always at least 1 when feetEnd >= feetStart.
                    int finalWind = avgWind / (1 + (feetEnd - feetStart));
                    airspeed.Knots += finalWind;
                    // Ground speed is floored at 1 knot so that a strong headwind cannot give a
                    // zero or negative distance.
                    if (airspeed.Knots < 1)
                    {
                        airspeed.Knots = 1;
                    }
                }

                // Knots × hours gives nautical miles, and 6076 ft per nautical mile converts that
                // to feet. For example, 120 kt for 0.05 h gives 36456 ft.
                return Distance.FromFeet((int) (airspeed.Knots * timeRequired.ToHours() * 6076d));
            }

            public static Distance CalculateDistanceRequiredToChangeAltitude_NoWind(Waypoint waypoint, Altitude changeInAltitude, out Speed airspeed, out Time timeRequired)
            {
                int changeAlt = changeInAltitude.Feet;
                if (changeAlt == 0)
                {
                    timeRequired = Time.Zero;
                    airspeed = Speed.FromKnots(AircraftProfile.Current.CruiseSpeedKnots);
                    return Distance.Zero;
                }

                bool isAscent = changeInAltitude.Feet > 0;
                // Descent uses a negated rate so that time stays positive for a negative change. A
                // rate of zero gives zero time and so zero distance.
                int changeFPM = isAscent ? waypoint.ClimbRateFPM : -waypoint.DescentRateFPM;
                // For example, 3000 ft at 1500 FPM gives 120000 ms.
                timeRequired = (changeFPM == 0 ? Time.Zero : Time.FromMilliseconds(60000L * changeInAltitude.Feet / changeFPM));
                airspeed = Speed.FromKnots(ForwardSpeedKnots(isAscent));
                return Distance.FromFeet((int) (airspeed.Knots * timeRequired.ToHours() * 6076d));
            }

            /// <summary>
            /// Determines the distance it takes to change the altitude, adjusted for the winds aloft when a wind sample is available
            /// </summary>
            /// <param name="waypoint"></param>
            /// <param name="startAltitude"></param>
            /// <param name="changeInAltitude"></param>
            /// <param name="rampForward"></param>
            /// <returns></returns>
            public static Distance CalculateDistanceRequiredToChangeAltitude(
                Waypoint waypoint, 
                Altitude startAltitude,
                Altitude changeInAltitude, 
                bool rampForward)
            {
                Speed airspeed;
                Time timeRequired;
                Distance ret = CalculateDistanceRequiredToChangeAltitude_NoWind(waypoint, changeInAltitude, out airspeed, out timeRequired);
                // Zero or negative distance means no time or no change, so a wind lookup would add
                // nothing.
                if (ret.Feet <= 0)
                {
                    return ret;
                }

                Distance windAdjustmentStart = waypoint.DistanceFromStart;
                // Negative distances from start are clamped so the wind lookup stays on the route.
                if (windAdjustmentStart.Feet < 0)
                {
                    windAdjustmentStart = Distance.Zero;
                }

                WaypointList.WindSample windSample = waypoint.Route.GetWindSample(windAdjustmentStart);
                if (windSample != null && windSample.IsValid)
                {
                    ret = CalculateDistanceRequiredToChangeAltitude(waypoint, startAltitude, changeInAltitude, windSample, airspeed, timeRequired);
                }

                return ret;
            }

            private Distance GetDistanceWithoutWind()
            {
                Speed airspeed;
                Time timeRequired;
                return CalculateDistanceRequiredToChangeAltitude_NoWind(WaypointOwner, ChangeInAltitude, out airspeed, out timeRequired);
            }

            /// <summary>
            /// Recomputes the distance needed from InitialAltitude to TargetAltitude, and whether it
            /// overflows the leg from the previous waypoint
            /// </summary>
            public void Recalculate()
            {
                DistanceRequiredToChangeAltitude = CalculateDistanceRequiredToChangeAltitude(WaypointOwner, InitialAltitude, ChangeInAltitude, IsAscent);
                IsDistanceRequiredToChangeAltitudeOverflow = DistanceRequiredToChangeAltitude > WaypointOwner.DistanceFromPreviousWaypoint;
            }

            /// <summary>
            /// Distance required to change altitude
            /// </summary>
            public Distance _distanceRequiredToChangeAltitude = Distance.Null;

            /// <summary>
            /// The target altitude of the climb or descent
            /// </summary>
            public Altitude TargetAltitude
            {
                get => targetAltitudeValue;
                private set => targetAltitudeValue = value;
            }

            /// <summary>
            /// Initial altitude of the climb or descent
            /// </summary>
            public Altitude InitialAltitude
            {
                get => initialAltitudeValue;
                private set => initialAltitudeValue = value;
            }

            /// <summary>
            /// Expected altitude reached when climb or descent is completed
            /// </summary>
            public Altitude ExpectedAltitudeAtWaypoint => TargetAltitude;

            /// <summary>
            /// Distance required to change from initial to target
            /// </summary>
            public Distance DistanceRequiredToChangeAltitude
            {
                get => _distanceRequiredToChangeAltitude;
                internal set => _distanceRequiredToChangeAltitude = value;
            }

            /// <summary>
            /// Scales the distance required to change altitudes by the given factor.
            /// </summary>
            /// <param name="invBoostFactor"></param>
            public void BoostChangeRate(double invBoostFactor)
            {
                // Make the change rate bigger
                DistanceRequiredToChangeAltitude = Distance.FromFeet(DistanceRequiredToChangeAltitude.Feet * invBoostFactor);
                IsAltitudeChangeRateBoosted = true;
            }

            /// <summary>
            /// Hide the route point marker start text, e.g., "500 5/1" Start climb
            /// </summary>
            public bool HideStartRouteMarkerText
            {
                get => hideStartRouteMarkerTextValue;
                private set => hideStartRouteMarkerTextValue = value;
            }

            /// <summary>
            /// Indicates that the required distance to change altitude does not fit before this waypoint
            /// </summary>
            public bool IsDistanceRequiredToChangeAltitudeOverflow
            {
                get => isDistanceOverflowValue;
                private set => isDistanceOverflowValue = value;
            }

            /// <summary>
            /// Indicates that the calculated altitude change has propagated to a previous waypoint
            /// </summary>
            public bool IsPropagatedToPreviousWaypoint
            {
                get => isPropagatedValue;
                private set => isPropagatedValue = value;
            }
            
            /// <summary>
            /// Indicates that the calculated altitude change is part of a take off or landing sequence
            /// </summary>
            public bool IsPartOfTakeOffOrLanding
            {
                get => isPartOfTakeOffValue;
                private set => isPartOfTakeOffValue = value;
            }

            /// <summary>
            /// Indicates that the altitude change was not explicitly set in the flight plan, and instead is part of
            /// a subsequent altitude change propagated to the next waypoint.
            /// </summary>
            public bool WasPropagatedFromNextWaypoint => WaypointOwner._TargetAltitudeSet.IsNull;

            /// <summary>
            /// Indicates whether the altitude change calculations have been boosted to fulfill constraints
            /// </summary>
            public bool IsAltitudeChangeRateBoosted
            {
                get => isRateBoostedValue;
                private set => isRateBoostedValue = value;
            }

            /// <summary>
            /// Displacement of elevation change from initial to target altitude
            /// </summary>
            public Altitude ChangeInAltitude => TargetAltitude - InitialAltitude;

            /// <summary>
            /// Indicates that the change is an ascent
            /// </summary>
            public bool IsAscent => ChangeInAltitude.Feet >= 0;

            /// <summary>
            /// Indicates that the change is a descent
            /// </summary>
            public bool IsDescent => ChangeInAltitude.Feet < 0;

            public override string ToString()
            {
                return string.Concat(new object[]
                {
                    StringTable.Lookup(15839), WaypointOwner.Index.ToString(), StringTable.Lookup(44544), ChangeInAltitude,
                    StringTable.Lookup(36245), InitialAltitude, StringTable.Lookup(15395), TargetAltitude,
                    StringTable.Lookup(36245), DistanceRequiredToChangeAltitude, StringTable.Lookup(36853)
                });
            }
        }
    }
}
