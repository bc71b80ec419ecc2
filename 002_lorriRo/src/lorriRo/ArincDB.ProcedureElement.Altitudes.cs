/*
 * Works out crossing altitudes for procedure legs from an altitude description character and
 * altitudes stored with a 1000 ft offset, and turns legs into linked waypoints. DefaultAltitude
 * builds on _DefaultAltitude and looks at neighbouring legs, while GetInheritedAltitude,
 * GetMinimumAltitude and GetMaximumAltitude recurse back through PreviousElement.
 * SetWaypointTargetAltitude applies the result to a waypoint, and departure legs without their own
 * value fall back on an inherited altitude. CreateWaypoint builds the waypoint, and
 * FindDynamicCoordinate later places waypoints of dynamic legs by dispatching on the
 * PathAndTermination code.
 */
using System;
using lorriRo.Data;

namespace lorriRo
{
    public partial class ArincDB
    {
        public abstract partial class ProcedureElement : IPathElement
        {
            /// <summary>
            /// Returns true only when it wrote a valid, positive altitude into wp.TargetAltitude;
            /// otherwise the waypoint is left unchanged.
            /// </summary>
            public bool SetWaypointTargetAltitude(Waypoint wp, ProcedureElement prevEl)
            {
                // A waypoint whose route's plan ignores all altitudes gets no target altitude, and
                // the method reports false.
                if (wp.Route != null)
                {
                    FlightPlan fp = wp.Route.Plan;
                    if (fp != null && wp.Route.Plan.IsIgnoringAllAltitudes)
                        return false;
                }
                Altitude alt = _DefaultAltitude;
                // The departure fallback applies only when this leg's own altitude is null or not
                // positive, a previous element exists, and the waypoint's expected altitude is not
                // part of an ascent or descent.
                if (PlateType == Charts.Type.Departure && (alt.IsNull || alt.Feet <= 0) && prevEl != null && !wp.IsExpectedAltitudePartOfAscentOrDescent)
                {
                    Altitude inheritedAlt = prevEl.GetInheritedAltitude();
                    if (inheritedAlt.IsValid && inheritedAlt.Feet > 0)
                    {
                        // The floor is terrain at the waypoint plus 700 ft, e.g. 1200 ft ground
                        // gives 1900 ft.
                        Altitude originalAlt = Elevations.ElevationService.Instance.GetElevation(1, true, wp.Location);
                        Altitude minExpectedAlt = Altitude.FromFeet(originalAlt.Feet + 700);
                        alt = inheritedAlt;
                        // With that floor, an inherited 1500 ft is raised to 1900 ft only when
                        // 1500 is above both the waypoint's set target and its expected altitude;
                        // otherwise the inherited value is used as is.
                        if (inheritedAlt.Feet < minExpectedAlt.Feet && alt > wp._TargetAltitudeSet && alt > wp.ExpectedAltitude)
                            alt = minExpectedAlt;
                    }
                }
                if (alt.IsValid && alt.Feet > 0)
                {
                    wp.TargetAltitude = alt;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Uses DefaultAltitude, so interpolated or inherited values count too, not just this
            /// leg's own altitude.
            /// </summary>
            public bool SpecifiesAltitude { get { Altitude alt = DefaultAltitude; return alt.IsPositive; } }

            public Altitude DefaultNextWaypointAltitude
            {
                get
                {
                    // Only '+' yields a suggestion; with integer division, Altitude1 of 3000 gives
                    // 3500 and 3200 gives 4000, the next multiple of 500 at least 499 ft above it.
                    char alt = AltitudeDescription;
                    switch (alt)
                    {
                        case '+':
                            Altitude asc = Altitude1;
                            return Altitude.FromFeet((asc.Feet + 999) / 500 * 500);
                        default:
                            return Altitude.Null;
                    }
                }
            }
            /// <summary>
            /// Resolution order: this leg's own positive altitude; Null at the start or right after
            /// a runway; otherwise the previous leg's DefaultAltitude, recursively. If the next leg
            /// has a positive own altitude, it is blended in, e.g. previous 4000 and next 6000 give
            /// 5000, or just the next value when the previous one is invalid.
            /// </summary>
            public Altitude DefaultAltitude
            {
                get
                {
                    Altitude ret = _DefaultAltitude;
                    if (ret.Feet > 0)
                        return ret;
                    var prev = PreviousElement;
                    if (prev == null || prev.IsRunway)
                        return Altitude.Null;
                    Altitude degAlt = prev.DefaultAltitude;
                    ProcedureElement nextEl = NextElement;
                    if (nextEl == null)
                        return degAlt;
                    Altitude nextAlt = nextEl._DefaultAltitude;
                    if (!nextAlt.IsValid || nextAlt.Feet <= 0)
                        return degAlt;
                    if (degAlt.IsValid)
                        return Altitude.FromFeet((degAlt.Feet + nextAlt.Feet) / 2);
                    return nextAlt;
                }
            }
            /// <summary>
            /// Maps the description character to one altitude. 'C' takes Altitude2, the listed
            /// characters take Altitude1 unchanged, and an unknown character logs a rate-limited
            /// warning before also using Altitude1.
            /// </summary>
            public Altitude _DefaultAltitude
            {
                get
                {
                    switch (AltitudeDescription)
                    {
                        case '+':
                            return Altitude1;
                        case '-':
                            return Altitude.FromFeet(Altitude1.Feet - 500); // "At or below X" -> Suggest X - 500 as safety
                        case 'C':
                            return Altitude.FromFeet(Altitude2.Feet);
                        case 'B':
                        case 'V':
                        case 'H':
                        case 'J':
                        case 'G':
                        case 'I':
                        case '@':
                        case ' ':
                        case '\0':
                            return Altitude1;
                        default:
                            Log.WarnLimited(StringTable.Lookup(20936), AltitudeDescription);
                            return Altitude1;
                    }
                }
            }
            /// <summary>
            /// Requires a positive Altitude1. '@', 'B', ' ' and '\0' count as both maximum and
            /// minimum, '-' only as maximum; all other characters, such as 'G' and 'I', return
            /// false here.
            /// </summary>
            public bool SpecifiesMaxAltitude
            {
                get
                {
                    Altitude alt = Altitude1;
                    if (alt.Feet <= 0)
                        return false;
                    switch (AltitudeDescription)
                    {
                        case '@':
                        case 'B':
                        case '-':
                        case ' ':
                        case '\0':
                            return true;
                        default:
                            return false;
                    }
                }
            }
            /// <summary>
            /// Also requires a positive Altitude1. 'C', 'H', 'J', 'V' and '+' count only as
            /// minimum, beside the characters shared with SpecifiesMaxAltitude.
            /// </summary>
            public bool SpecifiesMinAltitude
            {
                get
                {
                    Altitude alt = Altitude1;
                    if (alt.Feet <= 0)
                        return false;
                    switch (AltitudeDescription)
                    {
                        case '@':
                        case 'B':
                        case 'C':
                        case 'H':
                        case 'J':
                        case 'V':
                        case '+':
                        case '\0':
                        case ' ':
                            return true;
                        default:
                            return false;
                    }
                }
            }
            /// <summary>
            /// Walks back leg by leg until one has a valid, positive DefaultAltitude, stopping with
            /// Null at a runway or at the first element.
            /// </summary>
            public Altitude GetInheritedAltitude()
            {
                Altitude alt = DefaultAltitude;
                if (alt.IsValid && alt.Feet > 0)
                    return alt;
                return PreviousElement != null && !PreviousElement.IsRunway ? PreviousElement.GetInheritedAltitude() : Altitude.Null;
            }
            /// <returns>The minimum crossing altitude, or Null if not defined.</returns>
            public Altitude GetMinimumAltitude()
            {
                // For 'B' the minimum comes from Altitude2, for other minimum-bearing characters
                // from Altitude1. Without one, the search recurses through all previous elements,
                // runways included, and ends with Null.
                if (SpecifiesMinAltitude)
                {
                    Altitude alt = Altitude1;
                    if (alt.Feet > 0)
                    {
                        if (AltitudeDescription == 'B')
                            return Altitude2;
                        return Altitude1;
                    }
                }
                return PreviousElement?.GetMinimumAltitude() ?? Altitude.Null;
            }
            /// <returns>The maximum crossing altitude, or Unlimited if not defined.</returns>
            public Altitude GetMaximumAltitude()
            {
                // Checks run in order: a last leg on this plate type is unlimited, a runway caps
                // at its DefaultAltitude, then an explicit maximum applies.
                if ((byte)PlateType == 3 && NextElement == null)
                    return Altitude.MaximumAltitude;
                if (IsRunway)
                    return DefaultAltitude;
                if (SpecifiesMaxAltitude)
                {
                    if (AltitudeDescription == 'C')
                        return Altitude2;
                    return Altitude1;
                }
                // Approach legs without an explicit maximum use their own positive altitude as the
                // cap.
                if (PlateType == Charts.Type.Approach)
                {
                    Altitude alt = _DefaultAltitude;
                    if (alt.Feet > 0)
                        return alt;
                }
                // Otherwise the cap is inherited backwards, and becomes unlimited at a runway or
                // at the first element.
                return PreviousElement != null && !PreviousElement.IsRunway ? PreviousElement.GetMaximumAltitude() : Altitude.MaximumAltitude;
            }
            /// <summary>
            /// Altitudes are stored as UInt16 feet plus 1000, so the range that fits is -1000 to
            /// 64535 ft, and a stored 0 reads back as -1000 ft.
            /// </summary>
            public Altitude Altitude1 { get { return Altitude.FromFeet(_altitude1Plus1000 - 1000); } set { _altitude1Plus1000 = (UInt16)(value.Feet + 1000); } }
            public Altitude Altitude2 { get { return Altitude.FromFeet(_altitude2Plus1000 - 1000); } }
            public Altitude TransitionAltitude { get { return Altitude.FromFeet(_transitionAltitudePlus1000 - 1000); } }

            /// <summary>
            /// A leg is a runway when the first character of its waypoint description code is 'G'.
            /// </summary>
            public virtual bool IsRunway { get { return WaypointDescriptionCode[0] == 'G'; } }
            public virtual bool IsFirstMissedWaypoint { get { return false; } }
            public virtual bool IsFAF { get { return false; } }
            public virtual bool IsIAF { get { return false; } }
            /// <summary>
            /// Runways wrap the FixID between two looked-up strings, dynamic legs get one fixed
            /// looked-up name, and other legs use the FixID itself.
            /// </summary>
            public virtual string GetName()
            {
                if (IsRunway)
                    return StringTable.Lookup(20529) + FixID.Value + StringTable.Lookup(36853);
                return HasDynamicLocation ? StringTable.Lookup(20538) : (string)FixID;
            }
            public bool HasDynamicLocation { get { return dynamicLocationFlag; } private set { dynamicLocationFlag = value; } }
            /// <returns>A Waypoint instance for the current ProcedureElement, or null if it could not be associated.</returns>
            public Waypoint CreateWaypoint(IProcedurePath path, FlightPlan fp, Waypoint prevWP)
            {
                Waypoint wp = null;
                if (IsRunway)
                {
                    string name = FixID.Value;
                    ArincRunway runway;
                    if (path.GetRunways().TryGetValue(name, out runway))
                    {
                        // A runway waypoint sits on the ground with its target altitude at ground
                        // elevation. Departures name it by TransitionIdentifier, other plates by
                        // FixID.
                        wp = Waypoint.CreateProcedural(fp.Route, runway.Location);
                        wp.IsGrounded = true;
                        wp.TargetAltitude = wp.GroundElevation;
                        wp.ConfigureAsNamedPoint(GetName(), PlateType == Charts.Type.Departure ? TransitionIdentifier.Value : FixID.Value, runway.Location);
                    }
                    else
                        Log.Error(StringTable.Lookup(20482), name);
                }
                else if (HasDynamicLocation)
                {
                    // A dynamic waypoint starts as an interim point on the previous waypoint;
                    // FindDynamicCoordinate moves it later. With no previous waypoint nothing is
                    // created.
                    if (prevWP != null)
                    {
                        wp = Waypoint.CreateProcedural(fp.Route, prevWP.Location);
                        wp.IsProceduralInterimPoint = true;
                    }
                }
                else if (FixID.EncodedValue != 0)
                {
                    NavDB.IReferencePoint refPoint = RefPoint;
                    NavDB.FixInfo fixInfo = refPoint as NavDB.FixInfo;
                    if (fixInfo != null)
                    {
                        wp = Waypoint.CreateProcedural(fp.Route, fixInfo.Location);
                        wp.AssociateToFix(fixInfo);
                    }
                    else
                    {
                        NavDB.NavaidInfo navaidInfo = refPoint as NavDB.NavaidInfo;
                        if (navaidInfo != null)
                        {
                            wp = Waypoint.CreateProcedural(fp.Route, navaidInfo.Location);
                            wp.AssociateToNavaid(navaidInfo);
                        }
                    }
                }
                // Every failed branch, including a missing runway after its own error, ends here
                // with a warning and null, and the previous waypoint's NextWaypoint stays
                // unchanged.
                if (wp == null)
                {
                    Log.WarnLimited(StringTable.Lookup(20591), this);
                    return null;
                }
                // Links both directions; a first waypoint keeps a null PreviousWaypoint.
                if (prevWP != null)
                    prevWP.NextWaypoint = wp;
                wp.PreviousWaypoint = prevWP;
                return wp;
            }
            /// <returns>True if the dynamic location was found and the waypoint was updated; false otherwise.</returns>
            public bool FindDynamicCoordinate(Waypoint wp, AircraftProfile acp, Distance distSinceTakeOff, Altitude takeOffAlt, WaypointList wpList, ref int listIndex)
            {
                if (wp.IsProceduralLocationCustomized)
                {
                    wp.IsDynamicLocationValid = true;
                    return true;
                }
                Distance distFromPrevWP;
                Coordinate ret = _FindDynamicCoordinate(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP, wpList, ref listIndex);
                wp.IsDynamicLocationValid = ret.IsValid;
                // When no coordinate is found, the waypoint collapses onto the previous waypoint
                // with zero distance, so it adds no path length.
                if (ret.IsNull)
                {
                    if (wp.PreviousWaypoint != null)
                    {
                        wp.DistanceFromPreviousWaypoint = Distance.Zero;
                        wp.Location = wp.PreviousWaypoint.Location;
                    }
                    return false; // Reply that we couldn't make it
                }
                else
                    wp.DistanceFromPreviousWaypoint = distFromPrevWP;
                wp.Location = ret;
                return true;
            }
            /// <summary>
            /// Dispatches on the leg's PathAndTermination code to the matching geometry helper,
            /// which also reports the distance from the previous waypoint.
            /// </summary>
            public Coordinate _FindDynamicCoordinate(Waypoint wp, AircraftProfile acp, Distance distSinceTakeOff, Altitude takeOffAlt, out Distance distFromPrevWP, WaypointList wpList, ref int listIndex)
            {
                switch (PathAndTermination)
                {
                    case PathAndTermination.FA: case PathAndTermination.CA: case PathAndTermination.VA: return ComputeLocation(wp, acp, distSinceTakeOff, takeOffAlt, Distance.Null, out distFromPrevWP);
                    // These legs get a fixed run taken from the current profile's cruise speed,
                    // not from acp, e.g. 120 knots × 40 gives 4800 ft.
                    case PathAndTermination.FM: case PathAndTermination.VM: return ComputeLocation(wp, acp, distSinceTakeOff, takeOffAlt, Distance.FromFeet(AircraftProfile.Current.CruiseSpeedKnots * 40), out distFromPrevWP);
                    case PathAndTermination.CI: case PathAndTermination.VI: return CalculateTurnExitFix(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP);
                    case PathAndTermination.VR: return CalculateTurnExitFix(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP);
                    // Only this case uses wpList and listIndex, passing the index by reference to
                    // the helper.
                    case PathAndTermination.PI: return CalculateTurnEndFix(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP, wpList, ref listIndex);
                    case PathAndTermination.FD: case PathAndTermination.CD: case PathAndTermination.VD: return CalculateIntersectionFix(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP);
                    // Any other code yields a zero distance and a Null coordinate, so
                    // FindDynamicCoordinate falls back to the previous waypoint.
                    default: distFromPrevWP = Distance.Zero; break;
                }
                return Coordinate.Null;
            }
        }
    }
}
