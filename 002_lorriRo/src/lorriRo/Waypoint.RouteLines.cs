/*
 * Turns the leg from this waypoint to its successor into a list of route lines, and also holds the
 * waypoint's display text, its equality rules, its association setters and altitude lookup.
 * UpdateRouteLines reads NextWaypoint, its TurnConfig and this waypoint's RouteSegments, then
 * replaces RouteLines. A straight leg is cut into equal pieces, and the altitude changes piece by
 * piece at each segment's rise rate. A turn is handed to AddTurnRouteLines, which walks the points
 * of a TurnInfo arc. TurnInfo's constructor precomputes the increment count and the scaled radii
 * that GetArcPoint depends on, so arc points are valid only on a constructed instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static lorriRo.Utilities;

namespace lorriRo
{
	/// <summary>
	/// Represents a vertex in the flight route.
	/// </summary>
	public partial class Waypoint
	{
		/// <summary>
		/// Rebuilds RouteLines from scratch on every call rather than appending, so stale lines
		/// never survive a change to the next waypoint.
		/// </summary>
		public void UpdateRouteLines()
		{
            if (this.NextWaypoint == null)
            {
                // The last waypoint owns no lines; an empty list rather than null lets callers
                // iterate without a check.
                this.RouteLines = new List<WaypointList.RouteLine>(0);
                return;
            }
            // The turn description lives on the next waypoint, because it describes the turn flown
            // on the way into it.
            if (this.NextWaypoint.TurnConfig != null)
            {
                this.AddTurnRouteLines();
                return;
            }

            Distance distToNext = this.NextWaypoint.DistanceFromPreviousWaypoint;


            Distance length;
            Distance maxLength;
            // The capacity below reserves one extra line per additional route segment, for the
            // piece that is split at a segment boundary.
            int lengthPieces = RouteSegments != null ? RouteSegments.Length : 1;


            maxLength = AviationMap.Instance.QuickDrawMode
                            ? MaxRouteSegmentLength_QuickDraw
                            : MaxRouteSegmentLength;

            // A single straight line is used only when the leg fits within the maximum length and
            // there is at most one route segment. With several segments, even a short leg is
            // sliced so that the altitude change at the boundary is drawn.
            if (distToNext <= maxLength && (RouteSegments == null || RouteSegments.Length <= 1))
            {
                WaypointList.RouteLine myRouteLine = new WaypointList.RouteLine(this.Location, this.NextWaypoint.Location, this.NextWaypoint.DistanceFromPreviousWaypoint, this.ExpectedAltitude, this.NextWaypoint.ExpectedAltitude);

                this.RouteLines = new List<WaypointList.RouteLine>(1);
                this.RouteLines.Add(myRouteLine);
                return;
            }

            // we need to figure out how many slices to make

            length = distToNext;

            // Integer division truncates. For example, a 25,000 ft leg with a 10,000 ft maximum
            // gives 2 + 2 = 4 blocks, and the next line gives 25000 / 3 = 8333 ft per piece, so
            // the pieces can sum to slightly less than the leg.
            int numblocks = 2 + length.Feet / maxLength.Feet;
            this.RouteLines = new List<WaypointList.RouteLine>(numblocks + (lengthPieces - 1));

            Distance len = Distance.FromFeet(length.Feet / (numblocks - 1));

            Coordinate curLoc = Location;
            Altitude curAlt = ExpectedAltitude;

            int curRouteSeg = 0;
            int curFeet;
            Distance curLength;
            RouteSegment seg;

            // curRouteSeg is passed by reference, and the same variable is passed again when the
            // first segment boundary is crossed to fetch the following segment.
            seg = this.FindRouteSegment(ref curRouteSeg);
            Distance segLength = seg.Length;

            // The boundary split is only attempted with more than one segment, and the flag is
            // cleared after the first split, so this handles the first boundary only.
            bool firstIsSpecialOne = this.RouteSegments != null && this.RouteSegments.Length > 1;

            // This is the altitude change per piece. The shift divides by 1024, so with 8333 ft
            // pieces and a rise of 100 the result is 833300 >> 10 = 813 ft.
            curFeet = len.Feet * seg.AltitudeRisePerKFeet.Feet >> 10;
            curLength = Distance.Zero;

            foreach (Coordinate curBlock in this.FindPathPoints(numblocks, true))
            {
                // The running distance along the leg, compared with the first segment's length to
                // detect when the boundary has been passed.
                curLength.Feet += len.Feet;



                // The piece that crosses the boundary is replaced by two lines: one from the
                // current point to the segment's end at its end altitude, then one from the next
                // segment's start to the current path point.
                if (firstIsSpecialOne && curLength > segLength)
                {
                    var wpl = WaypointList.RouteLine.Create(curLoc,
                        seg.EndLocation, 
                        curAlt,
                        seg.EndAltitude);
                    
                    this.RouteLines.Add(wpl);
                    curAlt = seg.EndAltitude;

                    seg = this.FindRouteSegment(ref curRouteSeg);

                    // The fourth argument in this call is the new segment's rise rate rather than
                    // an altitude, and the resulting line's end altitude becomes the running
                    // altitude.
                    wpl = WaypointList.RouteLine.Create(
                        seg.StartLocation,
                        curBlock, 
                        curAlt, 
                        seg.AltitudeRisePerKFeet.Feet);

                    curAlt = wpl.EndAltitude;
                    this.RouteLines.Add(wpl);

                    curLoc = curBlock;
                    // The per-piece altitude change is recomputed because the remaining pieces
                    // follow the new segment's rate.
                    curFeet = len.Feet * seg.AltitudeRisePerKFeet.Feet >> 10;
                    firstIsSpecialOne = false;

                    continue;
                }


                Altitude fromAlt, toAlt;

                fromAlt = curAlt;

                // Level segments keep the altitude unchanged; any other segment adds the fixed
                // per-piece change to the running altitude.
                if (seg.IsLevel)
                {
                    toAlt = fromAlt;
                }
                else
                {
                    toAlt = Altitude.FromFeet(fromAlt.Feet + curFeet);
                }


                WaypointList.RouteLine route = new WaypointList.RouteLine(curLoc, curBlock, len, fromAlt, toAlt);

                curAlt = toAlt;
                this.RouteLines.Add(route);

                // Each piece starts where the previous one ended, so the lines form a connected
                // chain.
                curLoc = curBlock;
            }
		}

		/// <summary>
		/// Builds one line per consecutive pair of arc points. The arc yields NumberOfIncrements +
		/// 1 points, so this produces NumberOfIncrements lines, with the last ending exactly on the
		/// next waypoint.
		/// </summary>
		private void AddTurnRouteLines()
		{
            WaypointList.RouteLine lastRouteLine;

            TurnInfo ti = this.NextWaypoint.TurnConfig;

            int numLines = ti.NumberOfIncrements;
            this.RouteLines = new List<WaypointList.RouteLine>(numLines);

            // An invalid coordinate marks that no previous point exists yet, so the first arc
            // point only seeds the chain.
            Coordinate lastArcPoint = Coordinate.Null;

            Altitude targ = this.ExpectedAltitude;
            Altitude end = this.NextWaypoint.ExpectedAltitude;
            // NumberOfIncrements is at least 1 by construction, so this never divides by zero. The
            // share truncates: 1000 ft over 3 increments gives 333 ft each, ending at 999 ft above
            // the start instead of 1000.
            int altPerArc = (end.Feet - targ.Feet) / numLines;


            Altitude lastAlt = targ;

            foreach (Coordinate c in ti.GetArcCoordinates(this.NextWaypoint.Location))
            {
                if (lastArcPoint.IsValid)
                {
                    lastAlt.Feet += altPerArc;

                    // Every arc line is given the same length, ArcIncrementDistance, including the
                    // last one that ends on the waypoint.
                    lastRouteLine = new WaypointList.RouteLine(lastArcPoint, c, ti.ArcIncrementDistance, targ, lastAlt);
                    this.RouteLines.Add(lastRouteLine);

                    targ = lastAlt;
                }


                lastArcPoint = c;
            }
		}



		/// <summary>
		/// Produces "(#index) name | prefix" followed by the altitude text, target altitude, owner
		/// and turn-end marker. Waypoints that are not take-off points or direct-to insertions get
		/// no prefix.
		/// </summary>
		public override string ToString()
		{
			string leadingString = "";

			if (this.IsTakeOffEndPoint)
			{
				leadingString = "T/O | ";
			}
			else if (this.IsDirectToInsertion)
			{
				leadingString = "DTO: ";
			}
			else
			{
				if (this.IsTakeOffLocation)
				{
					// A take-off location past the first index with no successor is the end of the
					// route, so it is labelled as a landing or destination instead.
					if (this.Index > 1)
					{
						if (null == this.NextWaypoint)
						{
							leadingString = this.IsAirportLanding
								? "Landing: "
								: "Destination: ";
						}
						else
						{
							leadingString = "T/O: ";
						}
					}
					else
					{
						leadingString = "T/O Loc: ";
					}
				}
			}

            string altitudeDescribedBy = this.AltitudeChangeDescription ?? "";

            string targetStr = this.TargetAltitude.IsNull
                ? ""
                : "    [Flight Target Altitude: " + this.TargetAltitude + " feet]";

            string affiliation = "";

            if (this.PathOwner != null)
            {
	            // The procedure owner takes priority; the airway ID is used only when the waypoint
	            // has a path owner but no procedure owner.
	            if (this.ProcedureOwner != null)
		        {
			        affiliation = "Part of " + this.ProcedureOwner.Airport.ObjectShortName +
				        " " + this.ProcedureOwner.Plate.NiceName;
		        }
		        else
		        {
			        affiliation = "Part of " + (string) this.AirwayOwner.ID;
		        }
	        }

            string endDescription = this.IsTurnEndPoint ? "  <==================" : "";

			return "(#" + this.Index + ") " + this.DisplayName + " | " + leadingString +
				altitudeDescribedBy + targetStr + affiliation + endDescription;
		}

        /// <summary>
        /// A looser match than Equals: location, ID and pseudo flag must agree, but the loaded
        /// route paths may be different objects with the same ShortName, and the procedure element
        /// is ignored.
        /// </summary>
        public bool IsEquivalent(Waypoint other)
        {
            if (other == null)
            {
                return false;
            }

            if (_location != other._location
                || (UniqueID != other.UniqueID || IsPseudoWaypoint != other.IsPseudoWaypoint))
            {
                return false;
            }


            // Two waypoints with no loaded path are equivalent, while a path on only one side
            // makes them differ.
            if (this.LoadedRoutePath == null && other.LoadedRoutePath == null)
            {
                return true;
            }

            if (this.LoadedRoutePath == null || other.LoadedRoutePath == null)
            {
                return false;
            }


	        if (this.LoadedRoutePath == other.LoadedRoutePath || this.LoadedRoutePath.ShortName == other.LoadedRoutePath.ShortName)
	        {
		        return true;
	        }

            return false;
        }

        /// <summary>
        /// A stricter match than IsEquivalent: the loaded route path and the procedure element must
        /// be the very same objects.
        /// </summary>
        public override bool Equals(object obj)
        {
            Waypoint wp = obj as Waypoint;



            return wp != null && _location == wp._location &&
            (
              UniqueID == wp.UniqueID &&
              IsPseudoWaypoint == wp.IsPseudoWaypoint &&
              ReferenceEquals(this.LoadedRoutePath, wp.LoadedRoutePath) &&
              ReferenceEquals(this.ProcedureElement, wp.ProcedureElement)
            );
        }


        public override int GetHashCode()
        {
            // Hashing only the location keeps the hash consistent with Equals, since equal
            // waypoints always share _location.
            return _location.GetHashCode();
        }


        /// <summary>
        /// If we want to remove an aviation point, we "disassociate" it.
        /// </summary>
        public void Disassociate()
        {
            // Unlike the Associate methods, this passes no new location; it clears the take-off
            // flag and reverts to a plain geographic type.
            this.IsTakeOffLocation = false;
            this.SetTypeInfoAndDeriveValues(new WaypointTypeInfo.GeoWaypointInfo(this));
        }

        public void AssociateToAirport(Airport.Header airport)
        {
            // Of the association methods here, this is the only one that leaves IsTakeOffLocation
            // unchanged.
            this.SetTypeInfoAndLocation(new WaypointTypeInfo.AirportWaypointInfo(this, airport), airport.Location);
        }

        public void AssociateToNavaid(NavDB.NavaidInfo navaid)
        {
	        this.IsTakeOffLocation = false;
            this.SetTypeInfoAndLocation(new WaypointTypeInfo.NavaidWaypointInfo(this, navaid), navaid.Location);
        }

        public void AssociateToFix(NavDB.FixInfo fix)
        {
            this.IsTakeOffLocation = false;
            this.SetTypeInfoAndLocation(new WaypointTypeInfo.FixWaypointInfo(this, fix), fix.Location);
        }

        public void AssociateToCustomLocation(lorriRo.Data.CustomLocation cl)
        {
            this.IsTakeOffLocation = false;
            this.SetTypeInfoAndLocation(new WaypointTypeInfo.CustomLocationWaypointInfo(this, cl), cl.Location);
        }

        public void ConfigureAsNamedPoint(string name, string shortName, Coordinate location)
        {
            this.IsTakeOffLocation = false;
            this.SetTypeInfoAndLocation(new WaypointTypeInfo.NamedPointWaypointInfo(this, name, shortName), location);
        }

        public void AssociateToCoordinate(Coordinate location)
        {
            this.IsTakeOffLocation = false;
            this.SetTypeInfoAndLocation(new WaypointTypeInfo.GeoWaypointInfo(this), location);
        }

        /// <summary>
        /// Returns null when there is no expected altitude or no route segments. Otherwise it finds
        /// the first segment whose cumulative end reaches distanceFrom; past the end of the leg,
        /// the last segment is used.
        /// </summary>
        public Altitude GetAltitudeAlongRouteFrom(Distance distanceFrom)
        {
            if (this.ExpectedAltitude.IsNull)
            {
                return Altitude.Null;
            }
            else if (this.RouteSegments == null)
            {
                return Altitude.Null;
            }

            RouteSegment rs = null;
            Distance segLength;

            /** Find the right route segment to use **/
            Distance curLength = Distance.Zero;
            int i = 0;
            
            while (i < RouteSegments.Length)
            {
                rs = RouteSegments[i];

                curLength += rs.Length;

                if (distanceFrom <= curLength)
                {
                    break;
                }

                i++;
            }
            
            // A null rise rate marks a segment with no rate: it returns the end altitude for any
            // positive distance and the start altitude otherwise.
            Distance alt = rs.AltitudeRisePerKFeet;

            if (alt.IsNull)
            {
                if (distanceFrom.Feet > 0)
                {
                    return rs.EndAltitude;
                }

                return rs.StartAltitude;
            }

            segLength = distanceFrom - rs.DistanceFromPrevWaypoint;
            
            // For example, with a segment starting 5000 ft from the previous waypoint at 3000 ft,
            // a rise of 512 and distanceFrom 7048, the gap is 2048 and the rise is 2048 * 512 >>
            // 10 = 1024, giving 4024 ft.
            Altitude rise = Altitude.FromFeet(segLength.Feet * alt.Feet >> 10);

            return rs.StartAltitude + rise;
        }


		public partial class TurnInfo
		{
            private const int TargetArcIncrementDegrees = 12;

            public static Angle TargetArcIncrement = Angle.FromDegrees(12);
            public Coordinate Center;
            public Coordinate StartLoc;


            public Distance Radius;
            public bool IsRightTurn;
            public bool IsLeftTurn
            {
                get { return !IsRightTurn; }
            }

            public Angle StartCourse;
            public Angle EndCourse;
            /// <summary>
            /// Signed: positive for right turns, negative for left turns.
            /// </summary>
            public double TurnAmountRadians;
            public int TurnAmountDegrees
            {
                get { return (int)(TurnAmountRadians * (180.0 / Math.PI)); }
            }


            public Angle ArcIncrement;
            public Distance ArcIncrementDistance;


            public int NumberOfIncrements;


            /// <summary>
            /// The radius converted into coordinate base units with the same scaling as
            /// FindProjectedCoord. The longitude value is divided by the cosine of the start
            /// latitude, so east-west offsets widen away from the equator.
            /// </summary>
            private int scaledRadiusLat;
            private int scaledRadiusLon;
            public override string ToString()
            {
                return "TurnInfo: " + this.Radius + " " + this.TurnAmountDegrees + "° " + this.StartCourse + "--" + this.EndCourse + "   ";
            }

            public TurnInfo(Coordinate ctr, Distance radius, bool isRightTurn, Angle startCourse, Angle endCourse, Coordinate startLoc)
            {
                this.Center = ctr;
                this.Radius = radius;
                this.IsRightTurn = isRightTurn;
                this.StartCourse = startCourse;
                this.EndCourse = endCourse;
                this.StartLoc = startLoc;


                // Works in whole degrees. A right turn from 350 to 20 gives -330 + 360 = 30, and a
                // left turn from 20 to 350 gives 330 - 360 = -30, so the sign always follows the
                // turn direction.
                int turnAmount = (int)endCourse.Degrees - (int)startCourse.Degrees;
                if (this.IsRightTurn)
                {
                    if (turnAmount < 0)
                    {
                        turnAmount += 360;
                    }
                }
                else
                {
                    if (turnAmount > 0)
                    {
                        turnAmount -= 360;
                    }
                }
                this.TurnAmountRadians = turnAmount * (Math.PI / 180.0);


                /** This next part divides up the call into 12-degree pieces **/
                int absAmt = Math.Abs(turnAmount);

                // Every increment stays under 12 degrees: 30 degrees gives 1 + 2 = 3 increments of
                // 10 degrees, and 24 degrees gives 3 increments of 8.
                this.NumberOfIncrements = 1 + absAmt / TargetArcIncrementDegrees;

                this.ArcIncrement = Angle.FromDegrees((double)turnAmount / NumberOfIncrements);
                // Arc length is radius times angle in radians, taken as an absolute value so left
                // turns stay positive. A 6000 ft radius with 10 degree increments gives about 1047
                // ft.
                this.ArcIncrementDistance = Distance.FromFeet(Math.Abs((int)(this.Radius.Feet * ArcIncrement.InRadians())));


                double startLat = startLoc.Latitude.CosOf();

                scaledRadiusLat = this.Radius.Feet * 11025 >> 17;

                scaledRadiusLon = (int)Math.Round(scaledRadiusLat / startLat);

            }

            /// <summary>
            /// Offsets loc by dist along bearing on a flat approximation. The cosine of the bearing
            /// drives the latitude change ("right"), and the sine divided by the cosine of the
            /// latitude drives the longitude change ("left"). The shifts rescale the fixed-point
            /// trig values.
            /// </summary>
            public static Coordinate FindProjectedCoord(Coordinate loc, Angle bearing, Distance dist)
            {
                double lat = loc.Latitude.CosOf();


                int latLen = (int)Math.Round((dist.Feet * 11025 >> 17) / lat);
                
                int cosLen = bearing.CosOf_s25() >> 9;

                int right = ((dist.Feet * 11025) >> 17) * cosLen >> 10;

                
                int bearingSineLen = bearing.SinOf_s25() >> 9;

                int left = latLen * bearingSineLen >> 10;


                loc.Latitude.BaseUnits += right;
                loc.Longitude.BaseUnits += left;

                return loc;
            }

            /// <summary>
            /// lerp 0 is the turn's start and 1 its end. The start course minus 90 degrees for a
            /// right turn, or plus 90 for a left one, points from the center to the start point.
            /// Rotating it by the signed share of the turn gives the radial direction. For example,
            /// a 180 degree right turn starting on course 90 points north at first and east at lerp
            /// 0.5.
            /// </summary>
            public Coordinate GetArcPoint(double lerp)
            {
                Angle arcAmt = Angle.FromRadians(lerp * this.TurnAmountRadians);

                Angle incline = Angle.FromDegrees(this.StartCourse.Degrees  + (this.IsRightTurn ? -90 : 90));

				Angle opp;

	            opp = incline;

                opp.BaseUnits = incline.BaseUnits + arcAmt.BaseUnits;
                opp.Normalize();

                int latInc = scaledRadiusLat * (opp.CosOf_s25() >> 9) >> 10;

                int longInc = scaledRadiusLon * (opp.SinOf_s25() >> 9) >> 10;

                var res = this.Center;

                res.Latitude.BaseUnits += latInc;
                res.Longitude.BaseUnits += longInc;

                return res;
            }


		    /// <summary>
		    /// The inverse of GetArcPoint. It takes the course from the center, rotates it back to
		    /// the tangent course, then measures the whole-degree difference from StartCourse in
		    /// the turn's direction and times it by the radius. A 30 degree difference at a 6000 ft
		    /// radius gives about 3141 ft.
		    /// </summary>
		    public Distance FindDistanceFromStart(Coordinate loc)
		    {
		        Angle first = Utilities.Geo.FindCourse(this.Center, loc);



		        int angleDiff;

		        first.Degrees = first.Degrees + (this.IsRightTurn ? 90 : -90);
		        first.Normalize();

		        angleDiff = (int)first.Degrees - (int)this.StartCourse.Degrees;

		        if (this.IsRightTurn)
		        {
		            if (angleDiff < 0)
		            {
		                angleDiff += 360;
		            }
		        }
		        else
		        {
		            if (angleDiff > 0)
		            {
		                angleDiff -= 360;
		            }
		        }


		        double abs = Math.Abs(angleDiff) * (Math.PI / 180) * this.Radius.Feet;


		        return Distance.FromFeet(Math.Abs((int)abs));
		    }


		    /// <summary>
		    /// Lazily yields NumberOfIncrements + 1 points. The final point is replaced by
		    /// finalLoc, so the arc ends exactly on the waypoint rather than on a computed
		    /// approximation.
		    /// </summary>
		    public IEnumerable<Coordinate> GetArcCoordinates(Coordinate finalLoc)
		    {
                int x = NumberOfIncrements;

                for (int i = 0; i <= x; i++)
                {
					yield return i == x ? finalLoc : GetArcPoint((double)i / x);
                }
		    }
        }



        /// <summary>
        /// An approach needs a waypoint above index 1, and a departure cannot start from the
        /// route's last waypoint; any other chart type is refused.
        /// </summary>
        public bool CanProcedureBeLoaded(Charts.Type chartType)
        {
            switch (chartType)
            {
                case Charts.Type.Approach:

                    return Index > 1;

                case Charts.Type.Departure:

                    return !ReferenceEquals(this, Route.LastWaypoint);
            }

            return false;
        }
    }
}
