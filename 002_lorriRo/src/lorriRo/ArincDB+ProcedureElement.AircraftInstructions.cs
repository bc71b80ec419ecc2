/*
 * Computes leg end points for procedure elements while a route is activated for simulation,
 * editing the route's waypoints in place. One method moves the current waypoint to a point before
 * the next fix and inserts three generated turn waypoints at a caller-supplied index that advances
 * with each insertion. Another finds where a course meets a line from the navaid, then slides
 * along the course to a per-airport leg length. A third finds where to leave the course so a turn
 * of the profile's radius joins the next fix's course. Each returns a coordinate plus an out
 * distance.
 */
using System;
using static lorriRo.NavDB;
using static lorriRo.Utilities;

namespace lorriRo
{
    public partial class ArincDB
    {
        #region ProcedureElement
        public abstract partial class ProcedureElement : IPathElement
        {

            #region Simulation activation

            #region Constraints

            /// <summary>
            /// Needs a next element with a valid fix location and true course, skipping one IF
            /// element. It moves currWaypoint back from that fix along the reciprocal course and
            /// inserts, in route order, a point one minute back along this leg, a flagged turn end
            /// point and an entry point. Otherwise it logs a warning and leaves the waypoint
            /// unchanged.
            /// </summary>
            private Coordinate CalculateTurnEndFix(Waypoint currWaypoint,
                lorriRo.Data.AircraftProfile profile, Distance distToEnd, Altitude altToEnd, out Distance distance,
                WaypointList route, ref int routeIndex)
            {
                ProcedureElement element = this.NextElement;

                if (element != null)
                {
                    // Fix offset in nautical miles: 3 normally, 2 when the next element is an IF
                    // and the element after it is used instead.
                    int legMiles = 3;
                    if (element.PathAndTermination == ArincDB.PathAndTermination.IF)
                    {
                        legMiles = 2;
                        element = element.NextElement;
                    }

                    var fixLoc = element.FixLocation;
                    var course = element.TrueCourse;

                    if (fixLoc.IsValid && course.IsValid)
                    {
                        Angle turnDir = Angle.FromBaseUnits(course.BaseUnits + 2880); // opposite

                        // pt sits legMiles before the next fix, measured back against that fix's
                        // inbound course.
                        Coordinate pt = Geo.FindCoordinateAtDistanceAndBearing_Precise(fixLoc, Distance.FromNauticalMiles(legMiles), turnDir);

                        // The distance is measured from the waypoint's old location, before it is
                        // overwritten, so the out value is how far the waypoint moved.
                        distance = Geo.FindDistance(pt, currWaypoint.Location, false);
                        currWaypoint.Location = pt;
                        currWaypoint.DistanceFromPreviousWaypoint = distance;

                        // Speed is capped at 200 knots, so backDist is one minute of flight: 200
                        // kt gives 200 / 60 ≈ 3.33 NM behind pt along this leg's course.
                        int speed = profile.CruiseSpeedKnots;
                        if (speed > 200) speed = 200;

                        Distance backDist = Distance.FromNauticalMiles(speed * (1.0 / 60));
                        Coordinate backPoint = Geo.FindCoordinateAtDistanceAndBearing(pt, backDist, this.TrueCourse);
                        AddProceduralWaypoint(backPoint, currWaypoint.ProcedureOwner, route, ref routeIndex);
                        bool isLeft = this.TurnDirection == ArincDB.TurnDirection.Right;
                        int turnOffset = (isLeft ? 90 : -90) * 16;

                        // The turn end is a full diameter abeam backPoint, while the TurnInfo
                        // radius is half of it.
                        Distance turnDiameter = profile.FindTurnDiameter();
                        Distance diameter50PercentSim = Distance.FromFeet((turnDiameter.Feet / 2));
                        Angle angle1 = Angle.FromBaseUnits(this.TrueCourse.BaseUnits + turnOffset);
                        var angle2 = Angle.FromBaseUnits(angle1.BaseUnits + turnOffset);

                        // Each insertion advances routeIndex, so the turn end point lands right
                        // after backPoint.
                        Coordinate intersection = Geo.FindCoordinateAtDistanceAndBearing(backPoint, turnDiameter, angle1);

                        Waypoint endPt = AddProceduralWaypoint(intersection, currWaypoint.ProcedureOwner, route, ref routeIndex);
                        // The turn center is the plain average of the two points' latitude and
                        // longitude base units, the midpoint of the diameter.
                        var turnCenter = Coordinate.FromBaseUnits((backPoint.Latitude.BaseUnits + intersection.Latitude.BaseUnits) / 2, (backPoint.Longitude.BaseUnits + intersection.Longitude.BaseUnits) / 2);
                        endPt.IsTurnEndPoint = true;
                        endPt.TurnConfig = new Waypoint.TurnInfo(turnCenter, diameter50PercentSim, isLeft, this.TrueCourse, angle2, backPoint);

                        // Diameter times √2, computed in quarter feet and truncated: a 6000 ft
                        // diameter (24000 qf) gives 33941 qf, about 8485 ft.
                        Distance distenterpoint = Distance.FromQuarterFeet(
                            (int) (turnDiameter._QuarterFeet * Math.Sqrt(2.0)));
                        Coordinate enterpoint = Geo.FindCoordinateAtDistanceAndBearing(pt, distenterpoint, turnDir);
                        AddProceduralWaypoint(enterpoint, currWaypoint.ProcedureOwner, route, ref routeIndex);

                        return pt;
                    }
                }

                // Fallback when there is no next element or its fix or course is invalid: the
                // waypoint keeps its current location and distance.
                Log.WarnLimited(StringTable.Lookup(20571), currWaypoint, distToEnd, altToEnd);

                distance = currWaypoint.DistanceFromPreviousWaypoint;
                return currWaypoint.Location;
            }

            /// <summary>
            /// Creates an interim procedural waypoint at the given location and inserts it at
            /// routeIndex. The index then advances, so consecutive calls keep the order in which
            /// they are made.
            /// </summary>
            private Waypoint AddProceduralWaypoint(Coordinate backPoint, ILoadedProcedure procedureOwner, WaypointList route,
                ref int routeIndex)
            {
                Waypoint ep = new Waypoint(route, backPoint)
                {
                    IsProceduralInsertion = true,
                    IsProceduralInterimPoint = true,
                };
                ep.IsDynamicLocationValid = true;
                ep.ProcedureOwner = procedureOwner;
                route.InsertWaypointAt(routeIndex, ep);
                routeIndex++;
                return ep;
            }

            /// <summary>
            /// Converts the tenths value to nautical miles, for example 30 becomes 3.0 NM.
            /// </summary>
            private Distance GetLegDistance(Waypoint waypoint)
            {
                distanceTenths = GetLegLengthTenths(waypoint);
                return Distance.FromNauticalMiles(distanceTenths * 0.1);
            }

            /// <summary>
            /// Returns the leg length in tenths of a nautical mile. It is chosen by leg type first,
            /// then by the owning procedure's airport, then by a default of 40 (4.0 NM).
            /// </summary>
            private ushort GetLegLengthTenths(Waypoint waypoint)
            {
                // With no waypoint or procedure owner there is no airport to look up, so the value
                // is 3.0 NM.
                if (waypoint == null || waypoint.ProcedureOwner == null)
                    return 30;
                string airportCode = waypoint.ProcedureOwner.Procedure.AirportId.Value;

                // CD legs take 1.5 NM for one airport and 13.0 NM for all others, before any of
                // the airport rules below are checked.
                if (this.PathAndTermination == ArincDB.PathAndTermination.CD)
                {
                    if (airportCode == StringTable.Lookup(20614))
                        return 15;
                    return 130;
                }

                if (this.PathAndTermination == ArincDB.PathAndTermination.FD)
                {
                    return 40;
                }

                if (airportCode == StringTable.Lookup(20619) ||
                    airportCode == StringTable.Lookup(20624) ||
                    airportCode == StringTable.Lookup(20629))
                    return 30;
                if (airportCode == StringTable.Lookup(20634))
                    return 70;
                if (airportCode == StringTable.Lookup(20639))
                    return 23;
                if (airportCode == StringTable.Lookup(20708))
                    return 80;
                if (airportCode == StringTable.Lookup(20713))
                    return 190;
                if (airportCode == StringTable.Lookup(20718))
                    return 60;
                if (airportCode == StringTable.Lookup(20723))
                    return 18;
                if (airportCode == StringTable.Lookup(20728))
                    return 10;
                if (airportCode == StringTable.Lookup(20733))
                    return 100;
                if (airportCode == StringTable.Lookup(20614))
                    return 22;
                // For this airport, transitions without the prefix get 4.0 NM. Those with it go by
                // magnetic course: below 100° gives 4.0, 100° to 250° gives 13.0, above 250° gives
                // 9.0, so a 180° course gives 13.0 NM.
                if (airportCode == StringTable.Lookup(20674))
                {
                    if (!TransitionIdentifier.Value.StartsWith(StringTable.Lookup(20684)))
                        return 40;
                    if (MagneticCourse.Degrees360 < 100)
                        return 40;
                    if (MagneticCourse.Degrees360 <= 250)
                        return 130;
                    return 90;
                }
                if (airportCode == StringTable.Lookup(20679))
                {
                    if (TransitionIdentifier.Value.StartsWith(StringTable.Lookup(20684)))
                        return 45;
                    else
                        return 23;
                }
                return 40;

            }

            /// <summary>
            /// Without a navaid, the result is 1 NM along the true course from the waypoint, or
            /// Coordinate.Null with zero distance if there is no course. With a navaid, it uses the
            /// course from the previous waypoint.
            /// </summary>
            private Coordinate CalculateIntersectionFix(Waypoint waypoint, lorriRo.Data.AircraftProfile profile,
                Distance distToEnd, Altitude altToEnd, out Distance distance)
            {
                distance = Distance.Zero;

                if (this.Navaid == null)
                {
                    if (this.TrueCourse.IsNull)
                        return Coordinate.Null;

                    distance = Distance.FromNauticalMiles(1);
                    return Geo.FindCoordinateAtDistanceAndBearing(waypoint.Location, distance, this.TrueCourse);
                }

                // 1440 is half the 2880 that gives the reciprocal, so this is the course turned by
                // a quarter turn.
                Angle angleLimit = Angle.FromBaseUnits(this.TrueCourse.BaseUnits + 1440);

                var prev = waypoint.PreviousWaypoint;

                // pt is where the course from the previous waypoint crosses the line from the
                // navaid at that crossing angle. Its distance from the navaid is the offset used
                // below.
                Coordinate pt = Geo.FindRouteIntersect(prev.Location, this.TrueCourse, this.Navaid.Location, angleLimit);
                Distance distNavaidToPt = Geo.FindDistance(this.Navaid.Location, pt, false);
                Distance legDistance = GetLegDistance(waypoint);

                // Shifting right by 5 works in 32 ft units, which keeps the squares within int
                // range. A 19 NM leg is about 115,000 ft, and squaring that overflows, but its
                // 3,600 units do not.
                int legUnits = legDistance.Feet >> 5;
                int offsetUnits = distNavaidToPt.Feet >> 5;

                // If the crossing point is closer to the navaid than the leg length, it slides
                // along the course by √(leg² − offset²). A 3 NM leg (569 units) with a 1 NM offset
                // (189 units) moves 536 units, or 17,152 ft.
                if (offsetUnits < legUnits)
                {
                    Distance distAgainstBearing = Distance.FromFeet((int)Math.Sqrt(legUnits * legUnits - offsetUnits * offsetUnits) << 5);

                    Distance distPrevToNavaid = Geo.FindDistance(prev.Location, this.Navaid.Location, false);
                    Angle trueCourseNormal;
                    // The slide goes forward along the course when the previous waypoint is within
                    // the leg length of the navaid, and backward otherwise.
                    if (distPrevToNavaid.Feet < legDistance.Feet)
                        trueCourseNormal = this.TrueCourse;
                    else
                        trueCourseNormal = Angle.FromBaseUnits(this.TrueCourse.BaseUnits + 2880);

                    pt = Geo.FindCoordinateAtDistanceAndBearing(pt, distAgainstBearing, trueCourseNormal);
                }

                // The out distance is always measured from the previous waypoint to the final
                // point.
                distance = Geo.FindDistance(prev.Location, pt, false);
                return pt;
            }

            /// <summary>
            /// Finds the point on this leg's course, measured from the previous waypoint, where a
            /// turn of the profile radius should begin to join the course of the next waypoint that
            /// has a procedure element. Any exception is logged and yields Coordinate.Null.
            /// </summary>
            private Coordinate CalculateTurnExitFix(Waypoint waypoint, lorriRo.Data.AircraftProfile profile,
                                Distance distToEnd, Altitude altToEnd, out Distance distance)
            {
                distance = Distance.Zero;
                try
                {

                    if (waypoint.NextWaypoint == null)
                        return Coordinate.Null;

                    Waypoint startPt = waypoint.PreviousWaypoint;
                    int index = waypoint.Index;

                    Waypoint route2 = null;
                    // The scan starts at this waypoint's own index, so the waypoint itself counts
                    // if it has a procedure element.
                    while (waypoint.Index < waypoint.Route.Count)
                    {
                        route2 = waypoint.Route[index];
                        if (route2 == null)
                            break;
                        if (route2.ProcedureElement != null)
                            break;

                        ++index;
                    }

                    if (startPt == null || route2 == null)
                        return Coordinate.Null;

                    ProcedureElement fixWayPt = route2.ProcedureElement;
                    if (fixWayPt == null)
                        return Coordinate.Null;

                    Angle trueCourse = this.TrueCourse;
                    Angle course2 = fixWayPt.TrueCourse;

                    if (course2.IsNull == true)
                        return Coordinate.Null;

                    course2.Normalize();

                    // entryFixDirect is the reciprocal of the target course, pointing from the fix
                    // back along its inbound line.
                    Angle entryFixDirect = course2;
                    entryFixDirect.BaseUnits += 2880;
                    entryFixDirect.Normalize();

                    Coordinate location = Coordinate.Null;

                    // VR legs with a navaid intersect with the navaid line at course2 itself.
                    // Dynamic targets work only for FA legs with a reference point, and any other
                    // dynamic target leaves location null.
                    if (this.PathAndTermination == ArincDB.PathAndTermination.VR && this.Navaid != null)
                    {
                        location = Geo.FindRouteIntersect(startPt.Location, trueCourse, this.Navaid.Location, course2);
                    }
                    else if (route2.HasDynamicLocation)
                    {
                        if (fixWayPt.PathAndTermination == ArincDB.PathAndTermination.FA)
                        {
                            var refpt = fixWayPt.RefPoint;
                            if (refpt != null)
                                location = Geo.FindRouteIntersect(startPt.Location, trueCourse, refpt.Location, entryFixDirect);
                        }
                    }
                    else
                    {
                        location = Geo.FindRouteIntersect(startPt.Location, trueCourse, route2.Location, entryFixDirect);
                    }

                    if (location.IsNull)
                    {
                        return Coordinate.Null;
                    }
                    else if (this.PathAndTermination != ArincDB.PathAndTermination.VR)
                    {
                        // For non-VR legs the intersection is re-projected from the target fix at
                        // the same distance along the reciprocal, so it lies exactly on the
                        // inbound line.
                        Distance distToLoc = Geo.FindDistance(location, route2.Location, false);
                        location = Geo.FindCoordinateAtDistanceAndBearing(route2.Location, distToLoc, entryFixDirect);
                    }

                    // The offset is the radius times the tangent of half the course change. For a
                    // 90° change, half is 45°, tan is 1, and a 3000 ft radius gives a 3000 ft
                    // offset.
                    Angle angle = Angle.FromDegrees(Math.Abs(course2.Degrees - trueCourse.Degrees) / 2);

                    Distance turnRadius = profile.FindTurnRadius();

                    Distance offsetDistance = Distance.FromFeet((int)(Math.Abs(Math.Tan(angle.InRadians()) * turnRadius.Feet)));

                    // The turn starts before the intersection by that offset, so the out distance
                    // is shortened by it before the point is placed along this course.
                    distance = Geo.FindDistance(location, startPt.Location, false);
                    distance.Feet -= offsetDistance.Feet;

                    Coordinate point = Geo.FindCoordinateAtDistanceAndBearing(startPt.Location, distance, trueCourse);

                    return point;
                }
                catch (Exception ex)
                {
                    Log.Error(StringTable.Lookup(20688), this, ex);
                }

                return Coordinate.Null;
            }
            #endregion

            #endregion

        }

        #endregion

    }
}
