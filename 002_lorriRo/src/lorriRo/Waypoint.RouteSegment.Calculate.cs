/*
 * Builds the route segments that join two waypoints: each segment gets its length, expected flight
 * time, climb or descent rate and fuel burn, and terrain samples along it are flagged against
 * ground clearance buffers. Calculate finds the start and end points on the path after the
 * previous waypoint. It decides whether the segment counts as takeoff or landing, then hands off
 * to the RouteSegment constructor. The constructor splits the flight time over the route's wind
 * samples. Because Calculate advances its ref start distance and start altitude, callers can chain
 * calls along one leg. The nested type-info classes fill in a waypoint's derived names.
 */
using System;
using System.Collections.Generic;
using static lorriRo.NavDB;
using static lorriRo.Utilities;

namespace lorriRo
{
    public partial class Waypoint
    {
        public partial class RouteSegment
        {
            /// <summary>
            /// When only one of the two altitudes is given, that one is copied to the other, so the
            /// segment is level. Length is computed first, because the climb gradient, speed,
            /// duration and fuel burn all depend on it.
            /// </summary>
            public RouteSegment(Waypoint nextWaypoint, Coordinate startLocation, Altitude startAltitude, Distance distFromPrevWaypoint,
                   Coordinate endLocation, Altitude endAltitude, bool isTakeOffOrLanding, bool isPartOfTakeOffOrLanding, AltitudeSegmentType type)
            {
                if (endAltitude.IsNull)
                {
                    endAltitude = startAltitude;
                }
                else if (startAltitude.IsNull)
                {
                    startAltitude = endAltitude;
                }

                NextWaypoint = nextWaypoint;
                StartLocation = startLocation;
                EndLocation = endLocation;
                StartAltitude = startAltitude;
                EndAltitude = endAltitude;
                DistanceFromPrevWaypoint = distFromPrevWaypoint;
                IsTakeOffOrLanding = isTakeOffOrLanding;
                IsPartOfTakeOffOrLanding = isPartOfTakeOffOrLanding;

                // A zero start distance means the segment starts at the previous waypoint. An end
                // location equal to the next waypoint's location means the segment ends there.
                bool hasEqualDistWithPrev = (DistanceFromPrevWaypoint.Feet == 0);
                bool hasEqualLocWithNext = (endLocation == nextWaypoint.Location);

                // On a turn path the straight-line distance is not the flown distance, so lengths
                // are measured along the turn by FindDistanceFromStart.
                if (nextWaypoint.TurnConfig != null)
                {
                    if (!hasEqualLocWithNext)
                    {
                        // An end within 500 squared-units distance of the next waypoint still
                        // counts as reaching it.
                        hasEqualLocWithNext = Geo.FindDistance_SquaredUnits(endLocation, nextWaypoint.Location) < 500 * 500;
                    }

                    // A segment covering the whole turn reuses the waypoint's stored leg distance.
                    if (hasEqualDistWithPrev && hasEqualLocWithNext)
                    {
                        Length = nextWaypoint.DistanceFromPreviousWaypoint;
                    }
                    else if (hasEqualDistWithPrev)
                    {
                        // A segment starting at the previous waypoint has the distance along the
                        // turn to its end as its length.
                        Distance startDistToEnd = nextWaypoint.TurnConfig.FindDistanceFromStart(endLocation);
                        Length = startDistToEnd;
                    }
                    else if (hasEqualLocWithNext)
                    {
                        // A segment ending at the next waypoint has as its length whatever remains
                        // of the leg after its start offset.
                        Length = nextWaypoint.DistanceFromPreviousWaypoint - DistanceFromPrevWaypoint;
                    }
                    else
                    {
                        // Both ends lie inside the turn, so the length is the difference of their
                        // positions along it.
                        Distance startDistToStart = nextWaypoint.TurnConfig.FindDistanceFromStart(startLocation);
                        Distance startDistToEnd = nextWaypoint.TurnConfig.FindDistanceFromStart(endLocation);
                        Length = startDistToEnd - startDistToStart;
                    }
                }
                else if (hasEqualDistWithPrev && hasEqualLocWithNext)
                {
                    Length = nextWaypoint.DistanceFromPreviousWaypoint;
                }
                else
                {
                    // Off a turn, a partial segment is measured as the direct distance between its
                    // endpoints.
                    Length = startLocation.FindDistance(endLocation);
                }

                // The gradient is stored in quarter feet per 1024 feet of length. For example, a
                // climb of 1,000 ft over 10,240 ft gives 4096*1000/10240 = 400, which is 100 ft
                // per 1024 ft. A zero length with no height change gives Zero, and a zero length
                // with a height change gives Null.
                var deltaAlt = Distance.FromFeet(EndAltitude.Feet - StartAltitude.Feet);
                if (Length.Feet != 0)
                    AltitudeRisePerKFeet = Distance.FromQuarterFeet(4096 * deltaAlt.Feet / Length.Feet);
                else
                    AltitudeRisePerKFeet = deltaAlt.Feet == 0 ? Distance.Zero : Distance.Null;

                float fuelBurnLbPerHr;
                // Forward speed and fuel flow come from the climb gradient. A speed of zero or
                // less, or a next waypoint with no predecessor, leaves the duration and vertical
                // rate Null.
                int knots = ForwardSpeedKnots(AltitudeRisePerKFeet.Feet, out fuelBurnLbPerHr);
                if (knots > 0 && nextWaypoint.PreviousWaypoint != null)
                {
                    WaypointList route = nextWaypoint.Route;
                    // The segment's start and end are converted to distances from the route start
                    // so that they can be matched against the wind samples.
                    var startDistFromStart = nextWaypoint.PreviousWaypoint.DistanceFromStart + distFromPrevWaypoint;
                    var endDistFromStart = startDistFromStart + Length;

                    // Each wind sample covers the route up to its EndDistanceFromStart. The loop
                    // below visits every sample from firstWindSample to lastWindSample, both
                    // included.
                    int firstWindSample = route.GetWindSampleIndex(startDistFromStart, 0);
                    int lastWindSample = route.GetWindSampleIndex(endDistFromStart, firstWindSample);

                    var totalHr = 0.0;
                    var altitudeFeet = this.StartAltitude;
                    var prevAltitudeFeet = altitudeFeet;
                    var distRem = Length;


                    // With winds available, the time is summed over each wind sample the segment
                    // crosses. Without winds, it is the length divided by the still-air speed.
                    if (Winds.Database.IsEnabled && route.Winds.Count > 0)
                    {
                        Winds.MetaData windsMetaData = Winds.Database.Instance.MetaData;
                        var course = Geo.FindCourse(StartLocation, EndLocation);
                        for (int i = firstWindSample; i <= lastWindSample; i++)
                        {
                            var sample = route.Winds[i];
                            // startDistFromStart now serves as a cursor. For example, a segment
                            // starting at 10,000 ft with a length of 30,000 ft, crossing a sample
                            // that ends at 25,000 ft, spends 15,000 ft in that sample and has
                            // 15,000 ft left.
                            var segmentRem = sample.EndDistanceFromStart - startDistFromStart;
                            startDistFromStart = sample.EndDistanceFromStart;
                            var distOverSegment = distRem <= segmentRem ? distRem : segmentRem;
                            distRem -= distOverSegment;

                            // altitudeDiff is how far the current altitude lies from the wind
                            // level chosen by FindAltIndex. It drives the interpolation further
                            // down.
                            int altitudeIndex = windsMetaData.FindAltIndex(altitudeFeet.Feet);
                            int tailWind = 0;
                            int altitudeDiff = altitudeFeet.Feet - windsMetaData.AltitudesFeet[altitudeIndex];
                            if (distOverSegment.Feet > 0)
                            {
                                bool isInterpolated = false;
                                if (deltaAlt.Feet != 0)
                                {
                                    prevAltitudeFeet = altitudeFeet;
                                    // The altitude rises by the gradient times this portion's
                                    // length, and the shift by 12 divides by 4096. For example,
                                    // (400 * 10240) >> 12 gives 1000 ft.
                                    altitudeFeet.Feet += AltitudeRisePerKFeet._QuarterFeet * distOverSegment.Feet >> 12;
                                    int newAltitudeIndex = windsMetaData.FindAltIndex(altitudeFeet.Feet);
                                    // When the climb or descent crosses into another wind level
                                    // within this portion, the tailwind is averaged over steps of
                                    // 500 ft instead of being interpolated.
                                    if(altitudeIndex != newAltitudeIndex)
                                    {
                                        isInterpolated = true;
                                        var alt = prevAltitudeFeet;
                                        var incr = Altitude.FromFeet(Math.Sign(deltaAlt.Feet) * 500);
                                        int renumerator = 0;
                                        var stepAlt = altitudeFeet - prevAltitudeFeet;
                                        // This is the number of 500 ft steps, with at least one.
                                        // For example, a climb from 4,800 ft to 6,300 ft gives
                                        // 1500/500 = 3. On a descent both values are negative, so
                                        // the count is still positive.
                                        int denumerator = (int)Math.Round((double)stepAlt.Feet / incr.Feet);
                                        if (denumerator < 1)
                                            denumerator = 1;
                                        
                                        int j = 0;

                                        while (j < denumerator)
                                        {
                                            altitudeDiff = altitudeFeet.Feet - windsMetaData.AltitudesFeet[altitudeIndex];
                                            int index = altitudeIndex;
                                            // The inner loop samples the tailwind at each step
                                            // while the stepped altitude stays in the same wind
                                            // level. The outer loop then moves on to the level the
                                            // step reached.
                                            while (index == altitudeIndex && j < denumerator)
                                            {
                                                altitudeDiff = alt.Feet - windsMetaData.AltitudesFeet[altitudeIndex];
                                                sample.CalculateTailWind(index, altitudeDiff, knots, course, out int tw);
                                                tailWind += tw;
                                                renumerator++;
                                                j++;
                                                alt += incr;
                                                index = windsMetaData.FindAltIndex(alt.Feet);
                                            }
                                            
                                            altitudeIndex = index;
                                        }

                                        // This is the integer mean over all the stepped samples.
                                        tailWind /= renumerator;
                                    }
                                }

                                if (!isInterpolated)
                                {
                                    // Level flight, or a climb that stays in one wind level,
                                    // interpolates linearly between the nearest wind level and its
                                    // neighbour. The neighbour is the level above when
                                    // altitudeDiff is zero or more, and the level below otherwise.
                                    sample.CalculateTailWind(altitudeIndex, 0, knots, course, out tailWind);

                                    int altitudeIndex2 = altitudeIndex + (altitudeDiff >= 0 ? 1 : -1);
                                    if (altitudeIndex2 >= 0 && altitudeIndex2 < windsMetaData.AltitudesFeet.Count)
                                    {
                                        int alt2 = windsMetaData.AltitudesFeet[altitudeIndex2];

                                        sample.CalculateTailWind(altitudeIndex2, 0, knots, course, out int tailWind2);
                                        // The weight is the share of the gap between levels. For
                                        // example, with levels at 3,000 and 6,000 ft and an
                                        // altitude of 4,000 ft, the fraction is 1000/3000, giving
                                        // 2/3 of the first tailwind plus 1/3 of the second. With
                                        // no neighbour in range, the nearest level's value is used
                                        // alone.
                                        double interpolateFraction =
                                            Math.Abs(
                                                (double) altitudeDiff/
                                                (alt2 - windsMetaData.AltitudesFeet[altitudeIndex]));
                                        double inverseInterpolateFraction = 1 - interpolateFraction;
                                        tailWind =
                                            (int)
                                                Math.Round((tailWind*inverseInterpolateFraction) +
                                                           (tailWind2*interpolateFraction));
                                    }
                                }

                                // Clamping to 1 knot keeps a headwind stronger than the airspeed
                                // from producing a zero or negative divisor.
                                int effKnots = knots + tailWind;
                                if (effKnots < 1)
                                    effKnots = 1;

                                // For example, 10 NM at an effective 120 kn adds about 0.083
                                // hours.
                                var segmentHr = distOverSegment.InNauticalMiles / effKnots;
                                totalHr += segmentHr;
                            }
                        }

                        ExpectedDuration = Time.FromHours(totalHr);
                    }
                    else
                        ExpectedDuration = Time.FromHours(Length.InNauticalMiles / knots);

                    // The vertical rate is feet per minute. For example, 1,000 ft over 120,000 ms
                    // gives 1000*60000/120000 = 500 fpm. A duration of one second or less leaves
                    // it Null.
                    if (ExpectedDuration.Milliseconds > 1000)
                        AltitudeRiseFPM.Feet = (int)(deltaAlt.Feet * 60000L / ExpectedDuration.Milliseconds);
                    else
                        AltitudeRiseFPM = Altitude.Null;
                }
                else
                {
                    AltitudeRiseFPM = Altitude.Null;
                    ExpectedDuration = Time.Null;
                }

                if (AltitudeRiseFPM.IsValid)
                {
                    // The segment is flagged when its vertical rate exceeds the next waypoint's
                    // climb or descent rate limit, plus a 10 fpm margin.
                    int maxRate = (deltaAlt.Feet >= 0) ? nextWaypoint.ClimbRateFPM : nextWaypoint.DescentRateFPM;
                    maxRate += 10; // to avoid floating point rounding errors
                    if (Math.Abs(AltitudeRiseFPM.Feet) > maxRate)
                        IsRampSteeperThanProfile = true;
                }

                // The fuel burned is the fuel flow in pounds per hour times the duration in hours.
                FuelBurned = (float) (fuelBurnLbPerHr*ExpectedDuration.ToHours());

                SegmentType = type;
            }


            /// <summary>
            /// Returns null when the segment has no length and no altitude change, except for a
            /// procedural interim point that directly follows the takeoff end point. Only on a
            /// non-null return are startDistanceFromPrevWaypoint and startAltitude moved to this
            /// segment's end, ready for the next call.
            /// </summary>
            public static RouteSegment Calculate(Waypoint prevWaypoint, ref Distance startDistanceFromPrevWaypoint, Distance endDistanceFromPrevWaypoint, bool isTakeOffOrLanding,
                                                 ref Altitude startAltitude, Altitude endAltitude,
                                                 out Coordinate endLocation)
            {
                var nextWaypoint = prevWaypoint.NextWaypoint;
                // A previous waypoint that implements IPathLocation starts at its own location
                // instead of at a point on its path.
                var fromRandomLocation = (prevWaypoint as IPathLocation) != null;
                var isStartLocationTakeOffOrLanding = isTakeOffOrLanding;
                var startLocation = fromRandomLocation ? prevWaypoint.Location : prevWaypoint.FindPathPoint(startDistanceFromPrevWaypoint);
                endLocation = prevWaypoint.FindPathPoint(endDistanceFromPrevWaypoint);
                var hasAltChange = startAltitude != endAltitude;

                bool isPartOfTakeOffOrLanding;

                // The flag is inherited as is while the end lies short of the previous waypoint's
                // leg distance, or when the previous waypoint has a turn. Otherwise it is
                // recomputed below.
                if ((endDistanceFromPrevWaypoint < prevWaypoint.DistanceFromPreviousWaypoint) || prevWaypoint.TurnConfig != null)
                    isPartOfTakeOffOrLanding = isTakeOffOrLanding;
                else
                {
                    // A location or distance change only counts when the segment starts in takeoff
                    // or landing. Any altitude change counts on its own.
                    var hasLocChange = (nextWaypoint != null) && (endLocation != nextWaypoint.Location);
                    var hasDistChange = (nextWaypoint.TurnConfig != null) && (endDistanceFromPrevWaypoint < nextWaypoint.DistanceFromPreviousWaypoint);
                    var doesHaveChange = hasAltChange || ((hasLocChange || hasDistChange) && isStartLocationTakeOffOrLanding);

                    Waypoint curWaypoint = nextWaypoint;
                    var checkWp = prevWaypoint.IsTakeOffEndPoint ? prevWaypoint.PreviousWaypoint : prevWaypoint;
                    // Walks forward from the next waypoint. It marks the segment when it finds a
                    // takeoff end point, a procedural runway takeoff location outside an approach
                    // plate, or an altitude change charted at that waypoint rather than propagated
                    // from the next one.
                    while (curWaypoint != null)
                    {
                        // force non-interpolation due to a charted altitude
                        if ((curWaypoint.IsTakeOffEndPoint) || 
                            ((curWaypoint.IsTakeOffLocation) && 
                             ((checkWp.ProcedureOwner == null) || (checkWp.ProcedureOwner.PlateType != Charts.Type.Approach)) && 
                             ((curWaypoint.IsProceduralRunway) || (checkWp.IsProceduralRunway))
                            ) ||
                            (curWaypoint.AltitudeChange != null && (!curWaypoint.AltitudeChange.WasPropagatedFromNextWaypoint)))
                        {
                            doesHaveChange = true;
                            break;
                        }

                        // The first waypoint with an altitude change ends the search, even when
                        // that change was propagated.
                        if (curWaypoint.AltitudeChange != null)
                        {
                            break;
                        }
                        curWaypoint = curWaypoint.NextWaypoint;
                    }

                    // When climbing with no change found yet, a climb that follows the takeoff end
                    // point counts, and so does a climb after any earlier waypoint whose last
                    // segment was part of takeoff or landing.
                    if (!doesHaveChange && endAltitude.Feet > startAltitude.Feet)
                    {
                        if (prevWaypoint.IsTakeOffEndPoint)
                            doesHaveChange = true;
                        else
                        {
                            // Walks backwards through the waypoints, checking only those that
                            // already have route segments.
                            curWaypoint = prevWaypoint.PreviousWaypoint;
                            while (true)
                            {
                                if ((curWaypoint == null) || (doesHaveChange))
                                    break;
                                // force non-interpolation due to a charted altitude
                                if ((curWaypoint.RouteSegments != null) &&
                                    curWaypoint.RouteSegments[curWaypoint.RouteSegments.Length - 1].IsPartOfTakeOffOrLanding)
                                {
                                    doesHaveChange = true;
                                    break;
                                }

                                curWaypoint = curWaypoint.PreviousWaypoint;
                            }
                        }
                    }


                    isPartOfTakeOffOrLanding = doesHaveChange;
                }

                var result = new RouteSegment(nextWaypoint, startLocation, startAltitude, startDistanceFromPrevWaypoint,
                                              endLocation, endAltitude, isStartLocationTakeOffOrLanding, isPartOfTakeOffOrLanding);
                // A zero-length segment with no altitude change is dropped, except in the
                // interim-point case above. The ref values are left unchanged in that case.
                if (!(result.Length.Feet > 0 || hasAltChange) && !((nextWaypoint.PreviousWaypoint != null) && (nextWaypoint.PreviousWaypoint.IsTakeOffEndPoint && nextWaypoint.IsProceduralInterimPoint)))
                {
                    return null;
                }

                // Advancing the refs lets the caller build the next segment from where this one
                // ends.
                startAltitude = endAltitude;
                startDistanceFromPrevWaypoint = endDistanceFromPrevWaypoint;

                return result;
            }
        }

        /// <summary>
        /// One terrain sample along a segment. The alert type and the distance share one packed
        /// field.
        /// </summary>
        public struct RouteSubSegment
        {
            /// <summary>
            /// The low 28 bits hold the distance passed to the constructor as
            /// distanceFromSegmentStart, so at most 268,435,455 ft.
            /// </summary>
            public Distance DistanceFromPreviousWaypoint { get { return Distance.FromFeet((int)(packedData & DistanceMask)); } }
            public Altitude RouteAltitude;
            public Altitude RelativeAltitude { get { return Altitude.FromFeet(RouteAltitude.Feet - GroundElevation.Feet); } }
            public Altitude GroundElevation;
            public static Altitude WarningBuffer = Altitude.FromFeet(1000);
            public static Altitude CriticalBuffer = Altitude.FromFeet(500);
            /// <summary>
            /// The top 4 bits index AlertTypes.
            /// </summary>
            public ElevationAlertType AlertType { get { return AlertTypes[packedData >> 28]; } }
            private static ElevationAlertType[] AlertTypes = { ElevationAlertType.None, ElevationAlertType.Warning, ElevationAlertType.Critical, ElevationAlertType.Deadly };

            uint packedData;
            const uint DistanceMask = ~0xF0000000;

            public override string ToString()
            {
                return  (AlertType != ElevationAlertType.None ? "<Alert=" + AlertType.ToString() + "> " : "") + "Dist=" + DistanceFromPreviousWaypoint + ", Route=" + RouteAltitude + ", Ground=" + GroundElevation + " ";
            }

            public RouteSubSegment(RouteSegment segment, Distance distanceFromSegmentStart, Altitude routeAltitude, Altitude groundElevation, AltitudeSegmentType segmentType, Waypoint previousWaypoint)
            {
                RouteAltitude = routeAltitude;

                var relAltitude = routeAltitude - groundElevation;
                var alertType = DetermineAlertType(segment, relAltitude, segmentType, previousWaypoint);
                // Alert in bits 28 to 31, distance masked into bits 0 to 27. Larger distances lose
                // their high bits.
                packedData = ((uint)alertType << 28) + ((uint)(distanceFromSegmentStart.Feet) & ~0xF0000000);
                GroundElevation = groundElevation;
            }

            /// <summary>
            /// Order matters: takeoff and landing get a 120 ft allowance below ground before any
            /// buffer check. Above the warning buffer the result is None, and between the two
            /// buffers it is Warning.
            /// </summary>
            internal static ElevationAlertType DetermineAlertType(RouteSegment seg, Altitude relAlt, AltitudeSegmentType segType, Waypoint wpt)
            {
                bool isTakeOffOrLanding = seg.IsPartOfTakeOffOrLanding;
                // A segment that is not flagged but is not level may still count as takeoff or
                // landing. A descent counts when the waypoint after wpt is a takeoff location, and
                // an ascent counts when wpt itself is.
                if (!isTakeOffOrLanding && segType != AltitudeSegmentType.Level)
                {
                    switch (segType)
                    {
                        case AltitudeSegmentType.Descent:
                            if (wpt.NextWaypoint != null)
                                isTakeOffOrLanding = wpt.NextWaypoint.IsTakeOffLocation;
                            break;

                        case AltitudeSegmentType.Ascent:
                            isTakeOffOrLanding = wpt.IsTakeOffLocation;
                            break;
                    }
                }

                // For example, a takeoff 50 ft below ground returns None. At 200 ft below ground
                // it falls through to Critical, not Deadly.
                if (isTakeOffOrLanding && relAlt.Feet > -120)
                    return ElevationAlertType.None;

                if (relAlt > WarningBuffer)
                    return ElevationAlertType.None;

                // The comparisons are strict. Exactly 1,000 ft of clearance is a Warning, exactly
                // 500 ft is Critical, and exactly 0 ft outside takeoff and landing is Deadly.
                if (relAlt > CriticalBuffer)
                    return ElevationAlertType.Warning;

                // allow negative altitude between -120 to 0 feet for takeoff and landing
                if (relAlt > Altitude.Zero || isTakeOffOrLanding)
                    return ElevationAlertType.Critical;

                return ElevationAlertType.Deadly;
            }
        }

        public abstract partial class WaypointTypeInfo
        {
            /// <summary>
            /// Fills the display and ID strings for the owning waypoint, based on its type.
            /// </summary>
            public abstract void OnSetDerivedValues(out string baseName, ref string objectCode, ref string longLabel, ref string shortName, ref string uniqueID);

            public Waypoint Owner
            {
                get { return owner; }
                private set { owner = value; }
            }
            public WaypointType Type
            {
                get { return waypointType; }
                private set { waypointType = value; }
            }
            public Coordinate Location { get { return Owner.Location; } }
            Waypoint owner;
            WaypointType waypointType;

            /// <summary>
            /// Unless the procedure element has a dynamic location, the owner's procedure link,
            /// sequence number and interim-point flag are cleared when type info is attached.
            /// </summary>
            protected WaypointTypeInfo(Waypoint owner, WaypointType type)
            {
                Owner = owner;
                Type = type;

                if (!(owner.ProcedureElement == null || owner.ProcedureElement.HasDynamicLocation))
                {
                    owner.ProcedureElement = null;
                    owner.ProcedureElementSeqNumber = 0;
                    owner.IsProceduralInterimPoint = false;
                }
            }

            public class GeoWaypointInfo : WaypointTypeInfo
            {
                public GeoWaypointInfo(Waypoint owner)
                    : base(owner, WaypointType.Geo)
                { }

                /// <summary>
                /// All names come from the owner's coordinate in different formats, and the short
                /// name and unique ID reuse the small string.
                /// </summary>
                public override void OnSetDerivedValues(out string baseName, ref string objectCode, ref string longLabel, ref string shortName, ref string uniqueID)
                {
                    var loc = Location;
                    baseName = loc.ToMinutesStringNoSpaces(0);

                    objectCode = loc.ToSmallString();

                    longLabel = loc.ToDmsString();
                    shortName = objectCode;
                    uniqueID = objectCode;
                }
            }

            public partial class AirportWaypointInfo : WaypointTypeInfo
            {
                public Airport.Header Airport
                {
                    get { return airportHeader; }
                    private set { airportHeader = value; }
                }
                Airport.Header airportHeader;

                string AirportCodeText { get { return (string)Airport.AirportCode; } }

                public ArincDB.ILoadedProcedure LoadedArrival;
                public ArincDB.ILoadedProcedure LoadedApproach;
                public ArincDB.ILoadedProcedure LoadedDeparture;

                /// <summary>
                /// Yields only the procedures that are loaded, in the order arrival, approach,
                /// departure.
                /// </summary>
                public IEnumerable<ArincDB.ILoadedProcedure> LoadedProcedures
                {
                    get
                    {
                        ArincDB.ILoadedProcedure lp = LoadedArrival;
                        if (lp != null)
                            yield return lp;
                        lp = LoadedApproach;
                        if (lp != null)
                            yield return lp;
                        lp = LoadedDeparture;
                        if (lp != null)
                            yield return lp;
                    }
                }

                public string LandingRunwayID, TakeOffRunwayID;

                public AirportWaypointInfo(Waypoint owner, Airport.Header airport)
                    : base(owner, WaypointType.Airport)
                {
                    Airport = airport;
                }

                /// <summary>
                /// The ICAO code serves as the short name and the unique ID, and the airport code
                /// serves as the object code.
                /// </summary>
                public override void OnSetDerivedValues(out string baseName, ref string objectCode, ref string longLabel, ref string shortName, ref string uniqueID)
                {
                    baseName = "[" + IcaoCode + "]" + AirportNameText;

                    longLabel = AirportNameText;

                    objectCode = AirportIdent;

                    shortName = IcaoCode;
                    uniqueID = IcaoCode;
                }

                public override string ToString()
                {
                    return "<" + (string)Airport.AirportCode + ">";
                }

                public string DBID => AirportCodeText;

                string AirportIdent { get { return (string)Airport.AirportCode; } }

                string IcaoCode { get { return Airport.MoreInfo.ICAO_Code; } }

                string AirportNameText { get { return (string)Airport.AirportName; } }
            }
        }
    }
}
