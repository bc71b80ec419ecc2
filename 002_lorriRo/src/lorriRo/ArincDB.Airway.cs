/*
 * Computes where a climb or descent leg of a procedure ends and reads and writes procedure legs in
 * a fixed binary layout. It also ties an airway definition, loaded lazily from a data file, to the
 * span of a flight plan's route between an entry and an exit waypoint. ComputeLocation turns the
 * altitude to gain or lose into a horizontal distance from the aircraft profile's rates. On
 * departures it can raise the speed by the average tailwind along the legs already flown and
 * recompute that distance. Setting an airway's FirstWaypoint or LastWaypoint looks the name up in
 * the definition and moves EntryIndex or ExitIndex to match, and IsCustomPath and IsForwardPath
 * depend on those indices.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    public partial class ArincDB
    {
        public abstract partial class ProcedureElement : IPathElement
        {
            protected ProcedureElement() {}

            /// <summary>
            /// Returns Coordinate.Null, with distance zero, when there is no previous waypoint.
            /// Otherwise it projects the leg end from the previous waypoint's location along
            /// TrueCourse. The distance out parameter receives the length used for that projection.
            /// </summary>
            Coordinate ComputeLocation(Waypoint current, Data.AircraftProfile profile, Distance offset, Altitude startAltitude, Distance fixedDistance, out Distance distance)
            {
                bool hasDistance = fixedDistance.IsValid;
                distance = Distance.Zero;
                Waypoint waypoint = current.PreviousWaypoint;
                if(waypoint == null) return Coordinate.Null;

                #region Climb
                bool isRunway = waypoint.IsProceduralRunway,
                        departure = (PlateType == Charts.Type.Departure);
                Altitude altitude = departure ? startAltitude : waypoint.ExpectedAltitude;
                // index is the vertical change in feet: DefaultAltitude minus the starting
                // altitude, 700 when a fixed distance is given, or 0 when no altitude is valid. A
                // positive or zero value selects the climb rate and speed, a negative one the
                // descent rate and speed, and the sign is then dropped.
                int index = 0;
                if(hasDistance) index = 700;
                else if(altitude.IsValid) index = DefaultAltitude.Feet - altitude.Feet;

                int climbRateFPM = index >= 0 ? profile.ClimbRateFPM : profile.DescentRateFPM;
                Speed climbSpeed = Speed.FromKnots(index >= 0 ? profile.ClimbSpeedKnots : profile.DescendSpeedKnots);
                index = Math.Abs(index);
                int vertSpeedAtLowestSpeed;
                int minVertSpeedFPM = ArincDB.FindMinVertSpeedFPM(climbSpeed, out vertSpeedAtLowestSpeed);
                // The rate is raised to the minimum vertical speed found for this speed, so the
                // time computed below cannot exceed what that minimum allows.
                if (climbRateFPM < minVertSpeedFPM) climbRateFPM = minVertSpeedFPM;
                if(isRunway)
                {
                    if(NextElement != null && MagneticCourse.IsValid && NextElement.MagneticCourse.IsValid)
                    {
                        Angle turn = Angle.FromBaseUnits(MagneticCourse.BaseUnits - NextElement.MagneticCourse.BaseUnits);
                        int turnDegrees = Math.Abs((int)turn.Degrees);
                        // Turns above 20 degrees after a runway shorten the climb. At 60 degrees
                        // the reduction is ((60-20)*3)>>3 = 15, so index keeps 85 percent, but
                        // never drops below 100.
                        if(turnDegrees > 20)
                        {
                            int reduction = ((turnDegrees - 20) * 3) >> 3;
                            index = (index * (100 - reduction)) / 100;
                            if(index < 100) index = 100;
                        }
                    }
                }
                // index over the rate gives minutes. For example, 2000 ft at 500 fpm is 4 minutes,
                // which is then multiplied by the per-minute figure from FindMinVertSpeedFPM. On
                // departures the given offset is subtracted.
                Distance legDistance = Distance.FromFeet((double)index / (double)climbRateFPM * vertSpeedAtLowestSpeed);
                if(departure) legDistance -= offset;
                #endregion

                #region Wind correction
                // Stored before the wind walk so that, when the walk reaches the current waypoint,
                // its own leg is weighted with this uncorrected length.
                current.DistanceFromPreviousWaypoint = legDistance;
                Angle course = TrueCourse;
                Distance totalDistance = offset + legDistance;
                // The wind correction only applies to departures without a fixed distance that
                // follow a take-off location and have a leg longer than 100 ft.
                if(departure && !hasDistance && current.PreviousTakeOffLocation != null && legDistance.Feet > 100)
                {
                    #region Apply waypoint wind to ranges
                    WaypointList route = current.Route;
                    long fullRangeWind = 0;
                    Distance range = Distance.Zero;
                    if(Winds.Database.IsReadyForUse)
                    {
                        Waypoint leg = current.PreviousTakeOffLocation.NextWaypoint;
                        Winds.MetaData metaData = Winds.Database.Instance.MetaData;
                        // Walks from the waypoint after the take-off location up to and including
                        // current. Each non-runway leg is sampled at its midpoint, and the walk
                        // stops early when no wind sample is available.
                        while(leg != null && current.NextWaypoint != null)
                        {
                            if(!leg.IsProceduralRunway)
                            {
                                Distance rangeDistance = leg.DistanceFromPreviousWaypoint;
                                if(rangeDistance.IsValid)
                                {
                                    int halfDistance = rangeDistance.Feet >> 1;
                                    range.Feet += halfDistance;
                                    int sampleIndex = route.GetWindSampleIndex(range, 0);
                                    if(sampleIndex < 0) break;
                                    WaypointList.WindSample sample = route.Winds[sampleIndex];
                                    if(sample == null) break;
                                    double percentAlongLeg = range.Feet / totalDistance.FeetDouble;
                                    // The sample altitude is interpolated linearly: the start
                                    // altitude plus index scaled by how far the midpoint lies
                                    // along offset plus legDistance.
                                    Altitude legAltitude = altitude + Altitude.FromFeet((int)(index * percentAlongLeg));
                                    int altIndex = metaData.FindAltIndex(legAltitude.Feet);
                                    int tailWind;
                                    Angle? legCourse = leg.BearingFromPreviousWaypoint;
                                    if(legCourse.HasValue) sample.CalculateTailWind(altIndex, 0, climbSpeed.Knots, legCourse.Value, out tailWind);
                                    else sample.CalculateTailWind(altIndex, 0, climbSpeed.Knots, sample.RouteCourse, out tailWind);
                                    // Each leg's tailwind is weighted by its length in feet, so
                                    // dividing by the total range later gives a distance-weighted
                                    // average.
                                    fullRangeWind += (long)tailWind * (long)rangeDistance.Feet;
                                    range.Feet += halfDistance;
                                }
                            }
                            if(ReferenceEquals(leg, current)) break;
                            leg = leg.NextWaypoint;
                        }
                    }
                    if(fullRangeWind != 0)
                    {
                        // The climb speed rises by 3 knots plus the average tailwind. The leg is
                        // then recomputed with the distance flown per minute at that speed in
                        // place of the earlier figure.
                        int wind_incrementScaler = 3 + (int)(fullRangeWind / range.Feet);
                        climbSpeed.Knots += wind_incrementScaler;
                        Distance perMinute = climbSpeed.ToDistancePerMinute();
                        vertSpeedAtLowestSpeed = perMinute.Feet;
                        legDistance = Distance.FromFeet((double)index / (double)climbRateFPM * vertSpeedAtLowestSpeed);
                        if(departure) legDistance -= offset;
                    }
                    #endregion
                }
                #endregion

                if(hasDistance) legDistance = fixedDistance;
                // A fixed distance replaces any computed value. Either way the leg is never
                // shorter than 100 ft.
                if(legDistance.Feet < 100) legDistance.Feet = 100;
                distance = legDistance;
                return Utilities.Geo.FindCoordinateAtDistanceAndBearing(waypoint.Location, legDistance, course);
            }

            public override string ToString()
            {
                Altitude altitude = DefaultAltitude;
                // The altitude is only shown when DefaultAltitude is above zero.
                if(altitude.Feet > 0) return "[" + (string)FixID + "," + altitude.Feet + "," + PathAndTermination + ",\"" + WaypointDescription + "\"]";
                return "[" + (string)FixID + "," + PathAndTermination + ",\"" + WaypointDescription + "\"]";
            }

            public virtual string WaypointDescription => WaypointDescriptionCode.Value;

            /// <summary>
            /// The field order and widths must mirror Serialize, because the stream carries no
            /// field markers.
            /// </summary>
            public virtual void Deserialize(BinaryReader reader)
            {
                RouteType = (char)reader.ReadByte();
                TransitionIdentifier.EncodedValue = reader.ReadUInt32();
                SequenceNumber = reader.ReadUInt16();
                FixID.EncodedValue = reader.ReadUInt32();
                WaypointDescriptionCode.EncodedValue = reader.ReadUInt32();
                TurnDirection = (TurnDirection)reader.ReadByte();
                PathAndTermination = (PathAndTermination)reader.ReadByte();
                // Before format 1006 this slot held two bytes, which are skipped, so NavaidID
                // keeps its prior value. Serialize always writes four bytes here, so its output
                // reads back correctly only when CurrentFormatVersion is at least 1006.
                if(ArincDB.CurrentFormatVersion >= 1006) NavaidID.EncodedValue = reader.ReadUInt32();
                else reader.ReadUInt16();
                SpeedLimit = reader.ReadUInt16();
                SpeedLimitAltitude = reader.ReadUInt16();
                AltitudeDescription = (char)reader.ReadByte();
                ATCIndicator = (char)reader.ReadByte();
                _altitude1Plus1000 = reader.ReadUInt16();
                _altitude2Plus1000 = reader.ReadUInt16();
                _transitionAltitudePlus1000 = reader.ReadUInt16();
                VerticalAngle = reader.ReadInt16();
                CenterFixorTAAProcedureTurnIndicator.EncodedValue = reader.ReadUInt32();
            }

            public virtual void Serialize(BinaryWriter writer)
            {
                writer.Write((byte)RouteType);
                writer.Write(TransitionIdentifier.EncodedValue);
                writer.Write(SequenceNumber);
                writer.Write(FixID.EncodedValue);
                writer.Write(WaypointDescriptionCode.EncodedValue);
                writer.Write((byte)TurnDirection);
                writer.Write((byte)PathAndTermination);
                writer.Write(NavaidID.EncodedValue);
                writer.Write(SpeedLimit);
                writer.Write(SpeedLimitAltitude);
                writer.Write((byte)AltitudeDescription);
                writer.Write((byte)ATCIndicator);
                writer.Write(_altitude1Plus1000);
                writer.Write(_altitude2Plus1000);
                writer.Write(_transitionAltitudePlus1000);
                writer.Write(VerticalAngle);
                writer.Write(CenterFixorTAAProcedureTurnIndicator.EncodedValue);
            }

            /// <summary>
            /// Both hold ushort.MaxValue until Deserialize overwrites them.
            /// </summary>
            internal ushort SpeedLimit = ushort.MaxValue, SpeedLimitAltitude = ushort.MaxValue;
        }

        public partial class Airway : ILoadedRoutePath
        {
            /// <summary>
            /// CurrentFormatVersion is taken from the data file when it is opened, while
            /// DataFileFormatVersion is passed in when the file is created.
            /// </summary>
            public static int CurrentFormatVersion, DataFileFormatVersion;
            public static readonly string DatabaseFilepath = Constants.DataDir + "/Airways.db";
            public static Data.DataFile<AirwayDef.Header, AirwayDef> s_DataFile;
            public AirwayDef Definition;
            /// <summary>
            /// Starts at -1 so IsCustomPath treats the airway as custom until an entry waypoint is
            /// found in the definition.
            /// </summary>
            public int EntryIndex = -1;
            public int ExitIndex;
            public Waypoint FirstWaypoint
            {
                get { return firstLoadedWaypoint; }
                set
                {
                    Waypoint wp = firstLoadedWaypoint;
                    if(!ReferenceEquals(wp, value))
                    {
                        firstLoadedWaypoint = value;
                        // Assigning null, or the same waypoint again, leaves EntryIndex as it was.
                        // A name not found in the definition sets it to -1.
                        if(firstLoadedWaypoint != null) EntryIndex = FindWaypointIndex(firstLoadedWaypoint.ObjectShortName);
                    }
                }
            }

            public Waypoint LastWaypoint
            {
                get { return lastWaypoint; }
                set
                {
                    Waypoint wp = lastWaypoint;
                    if(!ReferenceEquals(wp, value))
                    {
                        lastWaypoint = value;
                        // As with FirstWaypoint, ExitIndex only changes when a different, non-null
                        // waypoint is assigned.
                        if(lastWaypoint != null) ExitIndex = FindWaypointIndex(lastWaypoint.ObjectShortName);
                    }
                }
            }

            /// <summary>
            /// Names longer than five characters cannot be matched and give -1. Matching compares
            /// encoded String5 values, and the first matching definition wins if an ID repeats.
            /// </summary>
            private int FindWaypointIndex(string name) {
                if(name == null || name.Length > 5) return -1;
                if(Definition == null)
                {
                    Log.WarnLimited(Res.Modal_Search_NotInAirway, name);
                    return -1;
                }
                String5 encodedObj = new String5(name);
                AirwayWaypointDef[] defs = Definition.WaypointDefs;
                for(int index = 0; index < defs.Length; index++)
                {
                    if(defs[index].ID.EncodedValue == encodedObj.EncodedValue) return index;
                }

                return -1;
            }

            public bool IsEmpty => false;
            /// <summary>
            /// Equal entry and exit indices count as forward.
            /// </summary>
            public bool IsForwardPath => ExitIndex >= EntryIndex;
            public FlightPlan FlightPlan
            {
                get { return flightPlan; }
                set { flightPlan = value; }
            }

            public string PathType => "WAY";
            public Waypoint Airport => null;

            public List<Waypoint> Waypoints
            {
                get { return waypoints; }
                set { waypoints = value; }
            }

            public static Data.DataFile<AirwayDef.Header, AirwayDef> DataFile
            {
                get {
                    // Opened on first access only if the file exists. While it is missing this
                    // returns null, and each later access checks for the file again.
                    if(s_DataFile == null && File.Exists(DatabaseFilepath))
                    {
                        s_DataFile = new Data.DataFile<AirwayDef.Header, AirwayDef>(DatabaseFilepath, new AirwayDef.Header.Serializer(), null, DataFileFormatVersion, true);
                        // Whenever the data file is enabled, the shared header buffer is cleared
                        // through ResetHeaderBuffer.
                        s_DataFile.OnEnable += ResetHeaderBuffer;
                        CurrentFormatVersion = s_DataFile.FormatVersion;
                    }

                    return s_DataFile;
                }
            }

            private static void ResetHeaderBuffer() => AirwayDef.Header.ResetBuffer();
            public string ShortName => ID.Value;
            public String5 ID => Definition.ID;
            /// <summary>
            /// A nonzero DupIndex is appended directly after the quoted ID.
            /// </summary>
            public override string ToString() => Definition.DupIndex == 0 ? 
                "[\"" + (string)ID + "\"," + EntryIndex + "," + ExitIndex + "]" : "[\"" + (string)ID + "\"" + Definition.DupIndex + "," + EntryIndex + "," + ExitIndex + "]";
            Waypoint firstLoadedWaypoint, lastWaypoint;
            FlightPlan flightPlan;
            List<Waypoint> waypoints;

            public Airway(FlightPlan fp, AirwayDef.Header hdr)
            {
                FlightPlan = fp;
                Definition = DataFile.DeserializeItem(hdr);
                // Definition stays null when the header cannot be read. FindWaypointIndex then
                // logs a warning and returns -1.
                if(Definition == null) Log.WarnLimited(Res.AirwayLabel_AddError, hdr);
            }

            /// <summary>
            /// Returns true when the endpoints or their indices are missing, or when the route runs
            /// out before ExitIndex is reached. It also returns true when a real route waypoint
            /// differs from its definition in name or location and lies farther from it than the
            /// squared-distance limit.
            /// </summary>
            public bool IsCustomPath()
            {
                if(FirstWaypoint == null || LastWaypoint == null) return true;
                if(EntryIndex < 0 || ExitIndex < 0) return true;

                // legIndex starts at FirstWaypoint: Index counts from 1, so its route position is
                // one less. defIndex steps by one toward ExitIndex in the direction of flight.
                int legIndex = FirstWaypoint.Index - 1, defIndex = EntryIndex, step = IsForwardPath ? 1 : -1;
                for(;;)
                {
                    Waypoint legWaypoint = this.FlightPlan.Route[legIndex];
                    legIndex++;
                    if(legWaypoint == null) return true;
                    // Pseudo waypoints are skipped without advancing defIndex, so they never count
                    // as a mismatch.
                    if(legWaypoint.IsPseudoWaypoint) continue;
                    AirwayWaypointDef wpDef = Definition.WaypointDefs[defIndex];
                    if((legWaypoint.ObjectShortName != wpDef.ID.Value || legWaypoint.Location != wpDef.Location) && Utilities.Geo.FindDistance_SquaredUnits(wpDef.Location, legWaypoint.Location) > 107374182400L) return true;
                    if(defIndex == ExitIndex) return false;
                    defIndex += step;
                }
            }

            /// <summary>
            /// The waypoint just before FirstWaypoint is kept as the anchor. The airway is then
            /// unloaded and reloaded from that anchor's index.
            /// </summary>
            public void ReloadWithDefaultPath(bool keepExit)
            {
                if(!IsLoadedToFlightPlan) return;
                if(FirstWaypoint == null) return;
                this.FlightPlan.Route._RemoveTakeOffEndPoints(false);
                Waypoint takeOffLocation = FirstWaypoint.PreviousRealWaypoint;
                if(takeOffLocation == null) return;
                UnloadFromFlightPlan(Res.AirwayLabel_RemoveReloadPath, true);
                this.FlightPlan.Route._RemoveTakeOffEndPoints(false);
                // Indices are rebuilt after the unload so that takeOffLocation.Index reflects the
                // shortened route before it is used as the load position.
                this.FlightPlan.Route.SetCorrectIndices();
                int waypointIndex = takeOffLocation.Index;
                LoadToFlightPlan(ref waypointIndex, -1, -1, -1);
            }

            /// <summary>
            /// Returns false without extending while a procedure or the route is still loading.
            /// Otherwise it returns the result of ExtendToWaypoint.
            /// </summary>
            public bool OnInsertAdjacentWaypoint(Waypoint wp, bool duplicateEndPoint)
            {
                if(this.FlightPlan.IsLoadingProcedureNow) return false;
                if(this.FlightPlan.Route.IsLoadingInProgress) return false;
                return ExtendToWaypoint(wp, duplicateEndPoint);
            }
        }
    }
}
