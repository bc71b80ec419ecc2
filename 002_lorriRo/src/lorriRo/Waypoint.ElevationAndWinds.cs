/*
 * Computes terrain-clearance and wind-sampling data for the leg from this waypoint to the next,
 * and exposes its route, status and ownership properties. GetElevationProfile samples ground
 * elevation at even spacing along the leg, picking sample count and map level from the leg length
 * and caching long legs in ElevationDataByKey. ComputeSubSegments walks those samples against
 * RouteSegments, cutting the leg into RouteSubSegments where the clearance alert changes and
 * recording the worst alert. FindWindSamples reads and updates its ref parameters (running
 * distance, last sample index, altitude, hours ahead, speed, remaining take-off ramp) and appends
 * WindSample entries to Route.Winds when the wind database cell or speed changes. The ownership
 * setters keep LoadedRoutePath, LoadedProcedure and Airway consistent with each other.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{

    public partial class Waypoint
    {

        /// <summary>
        /// Samples the ground elevation between this waypoint and the next one
        /// </summary>
        /// <remarks>
        /// Long legs are cached by distance and locations
        /// </remarks>
        private short[] GetElevationProfile(bool useMaxElevation, out Distance totalDistance, out Distance stepSpacing)
        {
            ElevationProfile profile;
            Distance dis;
            int count;
            int divider;
            int mapLevel;
            string key;

            // The profile holds the sampling state that SampleElevations or the fallback loop
            // below advances: indices, lerp position, current coordinate, step and map. owner
            // links it to this waypoint.
            profile = new ElevationProfile();
            profile.owner = this;

            // The leg length is the next waypoint's distance from this one, and it is returned
            // through the out parameter on every path.
            totalDistance = NextWaypoint.DistanceFromPreviousWaypoint;
            dis = totalDistance;

            // Only legs over 600000 ft use the cache. The key joins the length in feet with both
            // endpoint locations, so only the identical leg reuses its samples.
            if (dis.Feet > 600000)
            {
                key = dis.Feet + "-" + Location.BaseUnitsLtLg + "-" + NextWaypoint.Location.BaseUnitsLtLg;

                if (ElevationDataByKey.TryGetValue(key, out profile.elevations))
                {
                    // On a cache hit, spacing comes from the stored sample count. For example,
                    // 800000 ft stored as 162 samples gives 800000 / 161, about 4969 ft.
                    stepSpacing = Distance.FromFeet(dis.FeetDouble / (profile.elevations.Length - 1));
                    return profile.elevations;
                }
            }

            // A null distance yields an empty profile with a nominal one-nautical-mile spacing.
            if (dis.IsNull)
            {
                stepSpacing = Distance.FromNauticalMiles(1);
                return new short[0];
            }

            // pow10 is the length in 6000 ft units. For example, 100000 ft gives 16, and the first
            // threshold of 50 covers legs up to 305999 ft.
            int pow10 = dis.Feet / 6000;

            // With useMaxElevation the divider is so large that count is 2 for any realistic leg,
            // and the coarsest map level is used.
            if (useMaxElevation)
            {
                divider = 99999999;
                mapLevel = 3;
            }
            else if (pow10 <= 50)
            {
                divider = 2500;
                mapLevel = 0;
            }
            else if (pow10 <= 500)
            {
                divider = 5000;
                mapLevel = 1;
            }
            else if (pow10 <= 1000)
            {
                divider = 10000;
                mapLevel = 2;
            }
            else
            {
                divider = 20000;
                mapLevel = 3;
            }

            // Two extra samples keep both endpoints present. For example, 100000 ft gives divider
            // 2500, so count is 42, lastIndex 41, lerpStep 1/41 and spacing about 2439 ft.
            count = 2 + (dis.Feet / divider);

            profile.lastIndex = count - 1;
            profile.elevations = new short[count];
            profile.lerpStep = 1.0 / (count - 1);
            stepSpacing = Distance.FromFeet(dis.FeetDouble / profile.lastIndex);
            profile.lerpStart = 0;
            profile.stepCoordinate = Coordinate.Null;
            profile.currentCoordinate = Location;
            profile.sampleIndex = 0;
            // The map is fetched for the chosen level and the filtered-data flag, and the null
            // check below allows for no map.
            profile.elevationMap = lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(mapLevel, UseFilteredElevationData);

            if (!useMaxElevation && profile.elevationMap != null)
            {
                // SampleElevations runs while the map's DataLock is held.
                Lock.Execute(profile.elevationMap.DataLock, "", new Action(profile.SampleElevations));
            }
            else
            {
                // Fallback path: every sample gets MaxElevationToNextWaypoint, giving a flat
                // profile, while the coordinate still advances along the path.
                while (profile.sampleIndex <= profile.lastIndex)
                {
                    // Every 16 samples the step is re-aimed at the path point 16 lerp steps ahead.
                    // The difference is divided by 16 with >>4, so the coordinate follows the path
                    // piecewise.
                    if ((profile.sampleIndex % 16) == 0)
                    {
                        Coordinate nextRef = FindPathPointFromLerp(profile.lerpStart + (16 * profile.lerpStep));

                        profile.stepCoordinate = nextRef - profile.currentCoordinate;
                        profile.stepCoordinate.Latitude.BaseUnits >>= 4;
                        profile.stepCoordinate.Longitude.BaseUnits >>= 4;
                    }

                    profile.elevations[profile.sampleIndex] = MaxElevationToNextWaypoint.FeetShort;
                    profile.currentCoordinate = profile.currentCoordinate + profile.stepCoordinate;
                    profile.lerpStart += profile.lerpStep;
                    profile.sampleIndex++;
                }
            }

            // Once the cache holds more than 12 entries it is cleared wholesale before storing, so
            // it never exceeds 13 entries.
            if (dis.Feet > 600000)
            {
                if (ElevationDataByKey.Count > 12)
                {
                    ElevationDataByKey.Clear();
                }

                ElevationDataByKey[dis.Feet + "-" + Location.BaseUnitsLtLg + "-" + NextWaypoint.Location.BaseUnitsLtLg] = profile.elevations;
            }

            return profile.elevations;
        }


        /// <summary>
        /// Fills RouteSubSegments and WorstAlertStatus from the sampled elevations
        /// </summary>
        private void ComputeSubSegments(short[] elevations, Distance stepSize, Distance totalDistance)
        {
            RouteSegment seg, nextSeg;
            Distance routeAltitude, altPerStep, segLength, dsDone, altRisePrAtIndex;
            int segIndex;
            bool changedFlag;
            List<RouteSubSegment> subsegments;
            ElevationAlertType overallAlert;
            RouteSubSegment lastSub;
            int elevationIndex;
            ElevationAlertType thisAlert, newAlert;
            int windIndexCount;
            int lastChangeIndex;
            int maxRun;
            Altitude startAlt, groundAlt, clearance;

            // With no route segments, RouteSubSegments and WorstAlertStatus keep their previous
            // values.
            if (RouteSegments == null || RouteSegments.Length < 1)
                return;

            seg = null;
            // The first subsegment starts at distance zero, at ExpectedAltitude, against the first
            // ground sample.
            startAlt = ExpectedAltitude;
            routeAltitude = Distance.FromFeet(startAlt.Feet);
            altPerStep = Distance.Zero;
            nextSeg = RouteSegments[0];
            segLength = Distance.MaxValue;
            segIndex = 0;
            changedFlag = true;
            subsegments = new List<RouteSubSegment>(2 + (elevations.Length >> 1));
            overallAlert = ElevationAlertType.None;

            lastSub = new RouteSubSegment(nextSeg, Distance.Zero, Altitude.FromFeet(routeAltitude.Feet), Altitude.FromFeet(elevations[0]), nextSeg.Type, this);
            AddSubSegment(subsegments, lastSub, ref overallAlert);

            dsDone = Distance.Zero;
            // The loop visits every sample but the last. The last sample is used only by the
            // closing subsegment.
            windIndexCount = elevations.Length - 1;
            thisAlert = lastSub.AlertType;
            // maxRun forces a new subsegment after 100 samples without an alert change, so long
            // uniform stretches are still split.
            maxRun = 100;
            lastChangeIndex = -1;

            for (elevationIndex = 0; elevationIndex < windIndexCount; elevationIndex++)
            {
                // On entering a segment, the route altitude resets to the segment's start altitude
                // and the per-sample altitude change is recomputed.
                if (seg == null)
                {
                    seg = nextSeg;

                    startAlt = seg.StartAltitude;
                    routeAltitude = Distance.FromFeet(startAlt.Feet);
                    altRisePrAtIndex = seg.AltitudeRisePerKFeet;

                    if (altRisePrAtIndex.IsValid)
                        altPerStep = Distance.FromQuarterFeet((int)(((long)altRisePrAtIndex.QuarterFeet * (long)stepSize.QuarterFeet) >> 12));
                    else
                        altPerStep = Distance.Zero;
                }

                // Advances the lookahead segment. segLength becomes the next segment's distance
                // from the previous waypoint, or the whole leg when no segment follows.
                if (changedFlag)
                {
                    changedFlag = false;

                    segIndex++;

                    nextSeg = (RouteSegments.Length > segIndex) ? RouteSegments[segIndex] : null;

                    segLength = (nextSeg == null) ? totalDistance : Distance.FromFeet(nextSeg.DistanceFromPrevWaypoint.Feet);
                }

                // At a segment boundary, a subsegment is emitted at the exact boundary distance,
                // using a level-0 elevation lookup at the next segment's start. continue skips the
                // alert check and leaves dsDone and the altitude unadvanced for that index.
                if (dsDone >= segLength)
                {
                    if (nextSeg != null)
                    {
                        groundAlt = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, UseFilteredElevationData, nextSeg.StartLocation);

                        lastSub = new RouteSubSegment(seg, segLength, nextSeg.StartAltitude, groundAlt, nextSeg.Type, this);
                        AddSubSegment(subsegments, lastSub, ref overallAlert);
                        lastChangeIndex = elevationIndex;

                        seg = null;
                    }

                    changedFlag = true;
                    continue;
                }

                groundAlt = Altitude.FromFeet(elevations[elevationIndex]);
                // Clearance is the route altitude minus the sampled ground elevation, and
                // DetermineAlertType classifies it for the current segment.
                clearance = Altitude.FromFeet(routeAltitude.Feet - groundAlt.Feet);

                newAlert = RouteSubSegment.DetermineAlertType(seg, clearance, seg.Type, this);

                // A subsegment is recorded when the alert type changes or when maxRun samples have
                // passed since the last recorded one.
                if (newAlert != thisAlert || elevationIndex - lastChangeIndex >= maxRun)
                {
                    lastSub = new RouteSubSegment(seg, dsDone, Altitude.FromFeet(routeAltitude.Feet), groundAlt, seg.Type, this);
                    AddSubSegment(subsegments, lastSub, ref overallAlert);

                    lastChangeIndex = elevationIndex;
                }

                thisAlert = newAlert;

                dsDone += stepSize;
                routeAltitude += altPerStep;

                // While segments remain unconsumed, the index is pulled back so the final sample
                // repeats. dsDone keeps growing until the remaining boundaries are reached.
                if (elevationIndex == windIndexCount - 1 && segIndex < RouteSegments.Length)
                {
                    elevationIndex--;
                }
            }

            // Any segments left over are stepped through so seg ends as the last segment, which
            // supplies the end altitude below.
            while (segIndex < RouteSegments.Length)
            {
                seg = RouteSegments[segIndex++];
            }

            // The closing subsegment sits at the full leg distance, using the segment's end
            // altitude and the last ground sample.
            if (seg != null)
            {
                lastSub = new RouteSubSegment(seg, totalDistance, seg.EndAltitude, Altitude.FromFeet(elevations[windIndexCount]), seg.Type, this);
                AddSubSegment(subsegments, lastSub, ref overallAlert);
            }

            RouteSubSegments = subsegments.ToArray();

            WorstAlertStatus = overallAlert;
        }


        /// <remarks>
        /// Updates ref param: overallAlert
        /// </remarks>
        private void AddSubSegment(List<RouteSubSegment> subs, RouteSubSegment add, ref ElevationAlertType overallAlert)
        {
            // overallAlert keeps the largest AlertType value seen across all added subsegments.
            subs.Add(add);
            if (add.AlertType > overallAlert)
                overallAlert = add.AlertType;
        }


        /// <summary>
        /// <para>
        /// Updates: DistanceFromStart
        /// </para>
        /// </summary>
        public void FindWindSamples(ref Distance wpDistanceFromStart, ref bool areWindSamplesChanged, ref int lastSampleIndex, ref Altitude currAltitude, ref double hrsAhead, ref int lastSpeedKt, ref Distance takeOffRampDistanceLeft)
        {
            int hAndVSemplings;
            Distance step;
            double vVelWhenNoTarget, steps, clContent;

            Distance dsToFastCruise;
            Distance dsAltChange;

            bool changingAlt;

            double flightTime, cruiseFlightTime;

            Distance stepSpaceing;

            Distance nextHorinzontalWp;
            Altitude altIncrease;

            Waypoint ref1;

            List<Coordinate> list;

            Winds.Database db;
            Winds.MetaData dbInfo;

            lorriRo.Data.AircraftProfile prof;

            Coordinate progress;

            WaypointList.WindSample lastSample;
            Winds.Database.IndexResult startIndex, prevIndex;

            Distance wpProgress;
            int atIndex;
            int speedClimb;
            int atAltRate;

            // DistanceFromStart takes the running distance before this leg is added. It is set
            // even when there is no next waypoint.
            DistanceFromStart = wpDistanceFromStart;

            if (NextWaypoint == null)
                return;

            nextHorinzontalWp = Location.FindDistance(NextWaypoint.Location);

            // The caller's running distance grows by the horizontal leg length. This happens
            // before the database check, so an early return still advances it.
            wpDistanceFromStart = wpDistanceFromStart + nextHorinzontalWp;

            altIncrease = Altitude.Zero;
            changingAlt = false;

            // An altitude change counts only when both altitudes are valid and differ.
            if (currAltitude.IsValid && NextWaypoint.TargetAltitude.IsValid)
            {
                altIncrease = NextWaypoint.TargetAltitude - currAltitude;
                if (altIncrease.Feet != 0)
                    changingAlt = true;
            }

            // The leg is split into one section per 300000 ft plus one. For example, 700000 ft
            // gives 3 sections of 233333 ft.
            hAndVSemplings = 1 + (nextHorinzontalWp.Feet / 300000);
            step = Distance.FromFeet(nextHorinzontalWp.Feet / hAndVSemplings);

            // This is the fraction of a section between probes: 6000 ft apart when changing
            // altitude, 15000 ft otherwise. For example, 15000 / 233333 is about 0.064. A
            // zero-length step uses 1.0.
            vVelWhenNoTarget = step.Feet > 0 ? (changingAlt ? 6000.0 : 15000.0) / step.Feet : 1.0;
            steps = 0;
            // clContent converts the fraction back to probe spacing in feet: 6000 or 15000, or 0
            // for a zero-length step.
            clContent = step.Feet * vVelWhenNoTarget;
            stepSpaceing = Distance.FromFeet(clContent);

            // Skip following waypoints on the same spot
            ref1 = NextWaypoint;
            while (ref1.Location == Location && ref1.NextWaypoint != null)
                ref1 = ref1.NextWaypoint;

            // Great-circle points run toward ref1, which can be past NextWaypoint, with one more
            // point than there are sections.
            list = new List<Coordinate>(Map.Drawing.FindGreatCircleCoordinates(Location, ref1.Location, hAndVSemplings + 1, true));

            db = Winds.Database.Instance;

            // Without a wind database, Route.Winds is left untouched, although the running
            // distance was already advanced.
            if (db == null)
            {
                Log.WarnLimited("Cannnot load wind - disconnect!");
                return;
            }

            dbInfo = db.MetaData;

            prof = lorriRo.Data.AircraftProfile.Current;
            progress = Location;

            // A caller-supplied sample index lets a sample from an earlier leg continue here and
            // be closed at the next change.
            lastSample = lastSampleIndex < 0 ? null : Route.Winds[lastSampleIndex];
            startIndex = default(Winds.Database.IndexResult);
            prevIndex = null == lastSample ? Winds.Database.IndexResult.Null : lastSample.Indices;

            wpProgress = DistanceFromStart;
            atIndex = dbInfo.AltitudesFeet.Count;
            // Hours per probe at cruise speed is feet divided by (knots × 6076 ft per nautical
            // mile). For example, 15000 / (120 × 6076) is about 0.0206 h.
            flightTime = clContent / (prof.CruiseSpeedKnots * 6076);
            cruiseFlightTime = flightTime;
            dsToFastCruise = Distance.MaxValue;
            // Climb speed applies while take-off ramp distance remains.
            speedClimb = takeOffRampDistanceLeft._QuarterFeet > 0 ? prof.ClimbSpeedKnots : prof.CruiseSpeedKnots;

            // The caller's altitude is set to this waypoint's target for use on the following leg.
            if (TargetAltitude.IsValid)
                currAltitude = TargetAltitude;

            if (changingAlt)
            {
                speedClimb = ForwardSpeedKnots(altIncrease.Feet > 0);

                // The altitude-change distance is worked out only when the climb or descent speed
                // is below cruise.
                if (prof.CruiseSpeedKnots - speedClimb > 0)
                {
                    atAltRate = altIncrease.Feet > 0 ? ref1.ClimbRateFPM : ref1.DescentRateFPM;

                    // Hours for the altitude change are feet / (fpm × 60), times knots. For
                    // example, 6000 ft at 500 fpm is 0.2 h, and at 90 kt that is 18 NM.
                    dsAltChange = Distance.FromNauticalMiles((altIncrease.Feet / (atAltRate * 60.0)) * speedClimb);
                    flightTime = clContent / (speedClimb * 6076);
                    // Probes at or past this distance (ref1's arrival distance minus the
                    // altitude-change distance) use speedClimb and the slower-speed flightTime.
                    dsToFastCruise = wpProgress + ref1.DistanceFromPreviousWaypoint - dsAltChange;

                    // An increase of exactly 1 ft disables the speed switch.
                    if (altIncrease.Feet == 1)
                        dsToFastCruise = Distance.MaxValue;
                }
            }

            foreach (Coordinate rit in list)
            {
                // Each great-circle section gets its own course, from the current point to the
                // section end.
                Angle course = Utilities.Geo.FindCourse(progress, rit);

                // steps is the position within the current section. Overshoot past 1.0 is carried
                // into the next section by the decrement below.
                while (steps < 1.0)
                {
                    Coordinate pos = Coordinate.Lerp(progress, rit, steps);
                    Distance dsFromStart = Distance.FromFeet(wpProgress.Feet + (int)(step.Feet * steps));

                    int speedKt = ((dsFromStart >= dsToFastCruise) || (takeOffRampDistanceLeft.Feet > 0)) ? speedClimb : prof.CruiseSpeedKnots;

                    // FindIndexResult writes the database cell for the position into startIndex by
                    // ref.
                    db.FindIndexResult(ref pos, ref startIndex);

                    // A new sample is considered only when the database cell or the speed differs
                    // from the previous probe.
                    if (!startIndex.Equals(prevIndex) || speedKt != lastSpeedKt)
                    {
                        prevIndex = startIndex;

                        lastSpeedKt = speedKt;

                        lastSampleIndex = Route.Winds.Count - 1;
                        if (lastSampleIndex < 0 || !startIndex.Equals(Route.Winds[lastSampleIndex]))
                        {
                            lastSampleIndex++;

                            if (lastSample != null)
                            {
                                // The previous sample ends where the new one begins.
                                lastSample.EndDistanceFromStart = dsFromStart;
                            }
                            // The forecast time index is the one closest to the hours ahead,
                            // rounded to a whole hour.
                            int atTime = dbInfo.FindClosestTimeIndexRelativeToLocalUTC((int)System.Math.Round(hrsAhead));

                            // The sample's number equals its position in Route.Winds, and
                            // lastSampleIndex was already incremented to match it.
                            lastSample = new WaypointList.WindSample(Route.Winds.Count, startIndex, dsFromStart, course, Speed.FromKnots(speedKt), atTime, atIndex);
                            Route.Winds.Add(lastSample);
                        }
                    }

                    steps += vVelWhenNoTarget;

                    // Probes past the switch point add the slower-speed flight time and earlier
                    // probes add cruise time, so hrsAhead accumulates along the route.
                    double hplus = dsFromStart >= dsToFastCruise ? flightTime : cruiseFlightTime;

                    hrsAhead += hplus;

                    // The ramp distance shrinks by the probe spacing and may go negative, which
                    // ends climb-speed use.
                    if (takeOffRampDistanceLeft._QuarterFeet > 0)
                        takeOffRampDistanceLeft = takeOffRampDistanceLeft - stepSpaceing;
                }

                // The fractional overshoot carries into the next section, so probe spacing stays
                // even across section ends.
                steps--;
                progress = rit;

                wpProgress += step;
            }
        }



        /// <summary>
        /// The completely adjusted time from prev waypoint (linear function with positive rate as farther away)
        /// </summary>
        public Time TimeOffsetFromForecast
        {
            // Adds the route's relative take-off time to this waypoint's offset from the start.
            get { return TimeOffsetFromStart + Route.RelativeTakeOffTime; }
        }


        /// <summary>
        /// Current active profile
        /// </summary>
        public static lorriRo.Data.AircraftProfile Profile
        {
            get
            {
                return lorriRo.Data.AircraftProfile.Current;
            }
        }


        /// <summary>
        /// The route this waypoint belong to
        /// </summary>
        public WaypointList Route
        {
            get
            {
                return route;
            }

            private set
            {
                route = value;
            }
        }

        public void SetRoute(WaypointList route)
        {
            Route = route;
        }



        #region Status / Helper


        /// <summary>
        /// Full route separated in segments, each segment has a max vertical distance from ground
        /// </summary>
        public RouteSubSegment[] RouteSubSegments
        {
            get
            {
                return routeSubSegments;
            }

            private set
            {
                routeSubSegments = value;
            }
        }


        public ElevationAlertType WorstAlertStatus
        {
            get
            {
                return worstAlertStatus;
            }
            private set
            {
                worstAlertStatus = value;
            }
        }


        /// <summary>
        /// Points along line elevation will be measured against max elevation from test - to - next spacing (after x Miles, extra measurments will be taken) (this value may change between load)
        /// </summary>
        public Distance GroundElevationSpacing
        {
            get
            {
                return groundElevationSpacing;
            }

            private set
            {
                groundElevationSpacing = value;
            }
        }


        /// <summary>
        /// Elevation on highest location between this and the next waypoint
        /// </summary>
        public Altitude MaxElevationToNextWaypoint
        {
            get
            {
                return AnalysisAltitude;
            }


            set
            {
                // The setter writes only when the value differs.
                if (AnalysisAltitude != value)
                {
                    AnalysisAltitude = value;
                }
            }
        }


        /// <summary>
        /// Distance flown since the previous take off
        /// </summary>
        public Distance DistanceToPreviousTakeoff()
        {
            return DistanceToPreviousTakeoff(false);
        }


        /// <summary>
        /// Distance flown since the previous take off or fuel stop, zero when this is a take off location
        /// </summary>
        /// <param name="mustBeFuelStop">Measure from the previous fuel stop instead of the previous take off</param>
        public Distance DistanceToPreviousTakeoff(bool mustBeFuelStop)
        {
            Waypoint first, loopRef;
            Distance total;

            // A take-off waypoint has zero distance since take-off.
            if (IsTakeOffLocation)
                return Distance.Zero;

            // Select starting waypoint

            loopRef = mustBeFuelStop ? PreviousFuelStop : PreviousTakeOffLocation;
            // When there is no previous take-off or fuel stop, measuring starts from the route's
            // first waypoint.
            first = loopRef != null ? loopRef : Route.FirstWaypoint;


            // Ignore end of runway test
            if (first.NextWaypoint.IsProceduralRunway)
                first = first.NextWaypoint;

            // The walk starts here and steps backward, possibly to a start moved past a procedural
            // runway.
            loopRef = this;
            total = Distance.Zero;
            // Each waypoint's incoming leg is added, but not the leg into first. For example, with
            // legs of 10 and 20 from first, the total is 30. If first is never reached, the walk
            // ends at the route start.
            while (loopRef.PreviousWaypoint != null && loopRef != first)
            {
                // Sum total
                total = total + loopRef.DistanceFromPreviousWaypoint;

                // Step
                loopRef = loopRef.PreviousWaypoint;
            }

            return total;
        }



        #endregion


        #region Instantiate / Load

        /// <summary>
        /// Creates a waypoint with a null location on the given route.
        /// </summary>
        public static Waypoint CreateProcedural(WaypointList route)
        {
            return CreateProcedural(route, Coordinate.Null);
        }


        public static Waypoint CreateProcedural(WaypointList route, Coordinate loc)
        {
            Waypoint wp;

            wp = new Waypoint(route, loc);

            return wp;
        }


        /// <summary>
        /// Default use, forced with default values
        /// </summary>
        public Waypoint(WaypointList route)
            : this(route, Coordinate.Null)
        {
        }


        #endregion


        #region Owner/Display

        public ArincDB.Airway AirwayOwner
        {
            get { return Airway; }
        }

        public ArincDB.ILoadedRoutePath PathOwner
        {
            get { return LoadedRoutePath; }
            // The other two owners are derived by as-casts, so each one is null unless value
            // implements that type.
            set
            {
                LoadedRoutePath = value;
                LoadedProcedure = value as ArincDB.ILoadedProcedure;
                Airway = value as ArincDB.Airway;
            }
        }


        public ArincDB.ILoadedProcedure ProcedureOwner
        {
            get { return LoadedProcedure; }
            set
            {
                // Goes through PathOwner, so Airway is also reset from value.
                PathOwner = value;
            }
        }


        /// <summary>
        /// Sets both procedure fields directly and always clears Airway.
        /// </summary>
        public void SetProcedureOwner(ArincDB.ILoadedProcedure lp)
        {
            LoadedProcedure = lp;
            LoadedRoutePath = lp;
            Airway = null;
        }

        /// <summary>
        /// Which path (named airport, xmands name) employs this waypont in case of Airway and Procedural
        /// </summary>
        public ArincDB.IPathElement PathElement
        {
            // A cached element is returned first. A procedure element is cached, but an airway
            // lookup builds a new, uncached AirwayElement on each call.
            get
            {
                if (pathElement != null)
                    return pathElement;

                if (CurrentProcedureElement != null)
                {
                    pathElement = CurrentProcedureElement;
                    return pathElement;
                }

                if (Airway != null)
                {
                    Waypoint prevWp = this;
                    while (prevWp != null && prevWp.Airway == Airway)
                    {
                        int wpIndex = Airway.Definition.FindIdIndex(ObjectShortName, Location);

                        ArincDB.AirwayElement ade;

                        // On a match in the airway definition, the element carries the definition
                        // waypoint and the airway's direction.
                        if (wpIndex >= 0)
                        {
                            ade = new ArincDB.AirwayElement();
                            ade.Waypoint = Airway.Definition.WaypointDefs[wpIndex];
                            ade.IsForwardPath = Airway.IsForwardPath;

                            return ade;
                        }
                        else
                        {
                            // Steps back through real waypoints. The loop ends when it leaves this
                            // airway or runs out of waypoints, and then null is returned.
                            prevWp = prevWp.PreviousRealWaypoint;
                        }

                    }
                }

                return null;
            }
        }


        /// <summary>
        /// Which path (named airport, xmands name) employs this waypont in case of Airway and Procedural
        /// </summary>
        public ArincDB.ProcedureElement ProcedureElement
        {
            get
            {
                return CurrentProcedureElement;
            }

            set
            {
                // Assigning the same element is a no-op and skips the display-name update.
                if (CurrentProcedureElement == value)
                    return;

                CurrentProcedureElement = value;
                pathElement = value;

                if (CurrentProcedureElement != null)
                {
                    // The element may rewrite displayName through the ref parameter.
                    CurrentProcedureElement.GetWaypointDisplayName(this, ref displayName);
                }

            }

        }

        #endregion

    }

}
