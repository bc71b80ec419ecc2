/*
 * Holds the static setup, events and altitude helpers of the FlightPlan partial class. The static
 * constructor fills the shared static state and subscribes to flight phase changes. Two events use
 * lock-free compare-and-swap accessors. ExcludeWinds is mapped onto the winds database's
 * look-ahead horizon. DetermineIfWaypointIsNE picks a waypoint's direction from the magnetic
 * course of a nearby leg and caches it in wp.IsNE. The GetLowestFRAltitudeFt overloads then step
 * an altitude upward until it reaches a minimum. EnsureReasonableAltitude wraps
 * ApplyFlightRouteAltitudes in a flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace lorriRo
{
    public partial class FlightPlan
    {
        /// <summary>
        /// Runs once, before the type is first used. The subscription is made last, after the
        /// static fields are set, so touching FlightPlan also reaches FlightPhaseManager.Instance.
        /// </summary>
        static FlightPlan()
        {
            initialized = true;
            Cache = new Dictionary<string, FlightPlan>();
            logBuilder = new StringBuilder(500);
            IsOnlineFilingSupported = true;
            CurrentFormatVersion = 1003;
            IsAcceptingSharedPlansPaused = false;
            IsSharingToOtherDevicesNow = false;
            IsAutoUpdatingToSharedFlightPlanInProgress = false;
            SharedPlanRejectionList = new List<string>();
            instanceCounter = 1;
            FlightPhaseManager.Instance.CurrentPhaseChanged += FiledPlan.OnFlightPhaseChanged;
        }

        public event TargetIndexChangedEventHandler TargetIndexChanged
        {
            add
            {
                // Reads the current delegate and combines the new handler into it. It stores the
                // result only if the field still holds what was read; if another thread changed it
                // in between, it retries with the newer value, so no concurrent subscription is
                // lost.
                TargetIndexChangedEventHandler current = targetIndexChangedHandler, previous;
                do
                {
                    previous = current;
                    var combined = (TargetIndexChangedEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref targetIndexChangedHandler, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                // Same retry loop for removal; removing a handler that is not subscribed leaves
                // the list as it was, so the swap succeeds on the first pass.
                TargetIndexChangedEventHandler current = targetIndexChangedHandler, previous;
                do
                {
                    previous = current;
                    var reduced = (TargetIndexChangedEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref targetIndexChangedHandler, reduced, previous);
                }
                while (current != previous);
            }
        }

        public event FlightPlanChangedEventHandler FlightPlanChanged
        {
            add
            {
                // Same lock-free pattern as TargetIndexChanged, applied to the FlightPlanChanged
                // handler field.
                FlightPlanChangedEventHandler current = flightPlanChangedHandler, previous;
                do
                {
                    previous = current;
                    var combined = (FlightPlanChangedEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref flightPlanChangedHandler, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                FlightPlanChangedEventHandler current = flightPlanChangedHandler, previous;
                do
                {
                    previous = current;
                    var reduced = (FlightPlanChangedEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref flightPlanChangedHandler, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Reads true only when the winds database is ready and its look-ahead equals
        /// MaxMinutesAhead. Setting false resets it to 0 only from that maximum, so any other
        /// horizon is kept. When the database is not ready, the setter does nothing and the getter
        /// returns false.
        /// </summary>
        public bool ExcludeWinds
        {
            get => Winds.Database.IsReadyForUse && Winds.Database.Instance.QueryMinutesAhead == Winds.Database.MaxMinutesAhead;
            set
            {
                if (Winds.Database.IsReadyForUse)
                {
                    if (value)
                    {
                        Winds.Database.Instance.QueryMinutesAhead = Winds.Database.MaxMinutesAhead;
                    }
                    else if (Winds.Database.Instance.QueryMinutesAhead == Winds.Database.MaxMinutesAhead)
                    {
                        Winds.Database.Instance.QueryMinutesAhead = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Needs more than two route entries and a target other than the last entry, so a two-entry
        /// route always gives false.
        /// </summary>
        public bool IsNextWaypointNonFinal()
        {
            var count = Route.Count;
            return count > 2 && CurrentTargetWaypoint != null && CurrentTargetWaypoint != Route[Route.Count - 1];
        }

        public void ClearCompetingProceduresForAirport(Charts.FileSet plate)
        {
            // Walks from the end so the loop stays valid if RemoveProcedure removes entries from
            // chartList.
            for (var index = this.chartList.Count - 1; index >= 0; index--)
            {
                var fileSet = this.chartList[index];

                if (fileSet == plate)
                {
                    continue;
                }
                if (fileSet.ChartType != plate.ChartType)
                {
                    continue;
                }
                if (fileSet.AirportCode != plate.AirportCode)
                {
                    continue;
                }
                if (!fileSet.IsProcedureLoaded(this))
                {
                    continue;
                }

                // Only loaded procedures of the same chart type and airport, other than plate
                // itself, reach this point; each one is removed and unpinned.
                this.RemoveProcedure(fileSet);
                this.SetPlatePinning(false, fileSet, false, false);
            }
        }

        public static bool DetermineIfWaypointIsNE(Waypoint wp, out bool isApproach, out bool isNE)
        {
            var planRoute = wp.Route.Plan.Route;
            var otherWaypoint = wp.NextRealWaypoint;
            isNE = true;
            isApproach = false;
            // At the final waypoint, or with no real waypoint after it, the outputs stay at isNE
            // true and isApproach false.
            if (wp == planRoute.LastWaypoint || otherWaypoint == null)
            {
                return true;
            }

            isApproach = otherWaypoint.ProcedureOwner != null && otherWaypoint.ProcedureOwner.PlateType == Charts.Type.Approach;
            var isDepartureOrTakeoff = wp.IsTakeOffLocation || (wp.AltitudeChange != null && wp.AltitudeChange.ChangeInAltitude.Feet != 0 && wp.AltitudeChange.IsPartOfTakeOffOrLanding) || otherWaypoint.IsTakeOffLocation;
            var isForward = true;
            // On a takeoff or landing leg that does not lead into an approach, the course is taken
            // from the far end of the climb or descent rather than from the next leg.
            if (!isApproach && isDepartureOrTakeoff)
            {
                if (wp.IsTakeOffLocation || (!otherWaypoint.IsTakeOffLocation && wp.AltitudeChange != null && wp.AltitudeChange.IsAscent))
                {
                    // Moves forward while each leg climbs as part of takeoff or landing, stopping
                    // at a take-off location, a route end or the first leg that does not climb.
                    while (!otherWaypoint.IsTakeOffLocation && otherWaypoint.NextWaypoint != null && otherWaypoint.AltitudeChange != null)
                    {
                        var changeInAltitude = otherWaypoint.AltitudeChange.ChangeInAltitude;
                        if (changeInAltitude.Feet > 0 && otherWaypoint.AltitudeChange.IsPartOfTakeOffOrLanding)
                        {
                            otherWaypoint = otherWaypoint.NextWaypoint;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Otherwise the waypoint is treated as part of a descent, and the walk starts
                    // at wp itself and goes backward over descending takeoff or landing legs.
                    isForward = false;
                    otherWaypoint = wp;
                    while (!otherWaypoint.IsTakeOffLocation && otherWaypoint.PreviousWaypoint != null && otherWaypoint.AltitudeChange != null)
                    {
                        var changeInAltitude2 = otherWaypoint.AltitudeChange.ChangeInAltitude;
                        if (changeInAltitude2.Feet < 0 && otherWaypoint.AltitudeChange.IsPartOfTakeOffOrLanding)
                        {
                            otherWaypoint = otherWaypoint.PreviousWaypoint;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            var previousWaypoint = otherWaypoint.PreviousWaypoint;
            // When the chosen waypoint has the same short name as its predecessor, it moves one
            // real waypoint further in the walk direction so the bearing comes from a different
            // leg.
            if (previousWaypoint != null && otherWaypoint != null && otherWaypoint.ObjectShortName == previousWaypoint.ObjectShortName)
            {
                otherWaypoint = isForward ? otherWaypoint.NextRealWaypoint : otherWaypoint.PreviousRealWaypoint;
            }
            if (wp == planRoute.LastWaypoint || otherWaypoint == null)
            {
                return true;
            }

            var variation = Utilities.Geo.Variation(otherWaypoint.Location);
            var bearing = otherWaypoint.BearingFromPreviousWaypoint.Value;
            // Variation is taken at otherWaypoint's location and subtracted from the bearing so the
            // east/west test uses the magnetic course.
            bearing._BaseUnits -= variation._BaseUnits;
            bearing.Normalize();
            // Magnetic courses from 0 up to, but not including, 180 give true; for example 090
            // gives true and 270 gives false. The result is cached in wp.IsNE, which the
            // two-argument overload reads.
            isNE = bearing.Degrees360 < 180;
            wp.IsNE = isNE;
            return isNE;
        }

        public static int GetLowestFRAltitudeFt(int minAltFt, Waypoint wp, out bool isNE)
        {
            // DetermineIfWaypointIsNE returns isNE (true on its early exits), so its result only
            // gives the direction and westbound legs still get a flight-rule altitude.
            DetermineIfWaypointIsNE(wp, out var isApproach, out isNE);
            return GetLowestFRAltitudeFt(minAltFt, wp, isApproach, isNE);
        }

        /// <summary>
        /// Uses the cached wp.IsNE instead of recomputing, so the result reflects the last
        /// DetermineIfWaypointIsNE call for that waypoint. The last waypoint returns minAltFt
        /// unchanged.
        /// </summary>
        public static int GetLowestFRAltitudeFt(int minAltFt, Waypoint wp)
        {
            var plan = wp.Route.Plan;
            var nextRealWaypoint = wp.NextRealWaypoint;
            if (wp == plan.Route.LastWaypoint || nextRealWaypoint == null)
            {
                return minAltFt;
            }

            var isApproach = nextRealWaypoint.ProcedureOwner != null && nextRealWaypoint.ProcedureOwner.PlateType == Charts.Type.Approach;
            return FlightPlan.GetLowestFRAltitudeFt(minAltFt, wp, isApproach, wp.IsNE);
        }

        public static int GetLowestFRAltitudeFt(int minAltFt, Waypoint wp, bool isApproach, bool isNE)
        {
            // Steps by 1000 ft when the next leg belongs to an approach, and by 2000 ft otherwise;
            // VFR means the plan is not IFR.
            var big = isApproach ? 1000 : 2000;
            return ComputeLowestFRAltitudeFt(minAltFt, isNE, !wp.Route.Plan.IsIFR, big);
        }

        public static int GetLowestFRAltitudeFt(int minAltFt, bool isNE, bool isVFR)
        {
            // With no waypoint there is no approach check, so the 2000 ft step is always used.
            return ComputeLowestFRAltitudeFt(minAltFt, isNE, isVFR, 2000);
        }

        /// <summary>
        /// Starts at 1000 ft for isNE and 2000 ft otherwise, adds 500 ft for VFR, then adds big
        /// until the value reaches minAltFt. For example, isNE and VFR with a minimum of 4200 go
        /// 1500, 3500, 5500. An IFR westbound case with a 1000 ft step and the same minimum goes
        /// 2000, 3000, 4000, 5000.
        /// </summary>
        private static int ComputeLowestFRAltitudeFt(int minAltFt, bool isNE, bool isVFR, int big)
        {
            var altitudeFeet = isNE ? 1000 : 2000;
            if (isVFR)
            {
                altitudeFeet += 500;
            }
            while (altitudeFeet < minAltFt)
            {
                altitudeFeet += big;
            }
            return altitudeFeet;
        }

        /// <summary>
        /// After the user sets an altitude on or just after a departure procedure waypoint, lowers
        /// the preceding take-off location's target to that altitude if it is higher. For example,
        /// a take-off target of 5000 and a new 3000 set here become 3000, while a take-off target
        /// of 2000 is left alone.
        /// </summary>
        public void OnAltitudeUserAdjusted(Waypoint wp)
        {
            if (!wp._TargetAltitudeSet.IsValid)
            {
                return;
            }

            var previousWaypoint = wp.PreviousWaypoint;
            if (previousWaypoint == null)
            {
                return;
            }

            var isDeparture = wp.ProcedureOwner != null && wp.ProcedureOwner.PlateType == Charts.Type.Departure;
            var isPreviousDeparture = previousWaypoint.ProcedureOwner != null && previousWaypoint.ProcedureOwner.PlateType == lorriRo.Charts.Type.Departure;
            if (!isDeparture && !isPreviousDeparture)
            {
                return;
            }

            var waypoint = wp.PreviousTakeOffLocation;
            if (waypoint == null)
            {
                return;
            }

            var _TargetAltitudeSet = waypoint._TargetAltitudeSet;
            if (_TargetAltitudeSet.IsValid && _TargetAltitudeSet > wp._TargetAltitudeSet)
            {
                waypoint.TargetAltitude = wp._TargetAltitudeSet;
            }
        }

        /// <summary>
        /// Kept out of XML serialization, since it only describes a call that is in progress.
        /// </summary>
        [XmlIgnore]
        public bool IsEnsuringReasonableAltitudeNow { get => this.isEnsuringReasonableAltitude; private set => this.isEnsuringReasonableAltitude = value; }

        public bool EnsureReasonableAltitude(bool forced)
        {
            // The flag is true only while ApplyFlightRouteAltitudes runs. The finally block clears
            // it even if that call throws, and its result is returned unchanged.
            try
            {
                this.IsEnsuringReasonableAltitudeNow = true;
                return this.ApplyFlightRouteAltitudes(forced);
            }
            finally
            {
                this.IsEnsuringReasonableAltitudeNow = false;
            }
        }
    }
}
