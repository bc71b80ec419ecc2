using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using scg = global::System.Collections.Generic;
namespace lorriRo {
  public partial class ArincDB {
  public partial class Airway:ILoadedRoutePath{
    /// <summary>
    /// Extends the airway to include the specified waypoint.
    /// </summary>
    public bool ExtendToWaypoint(Waypoint wp, bool duplicateEndPoint)
    {
        // Route indices are one less than Waypoint.Index, so the waypoint is at Route[wp.Index -
        // 1].
        int targetDefIndex;
        bool goingForward;
        int targetRouteIndex = wp.Index - 1;

        // Find the airway definition entry for this waypoint
        targetDefIndex = this.Definition.FindIdIndex(wp.ObjectShortName, wp.Location);

        // A waypoint that is not on this airway cannot extend it; a single-point airway sitting at
        // either end of the route is reloaded with its default path instead, unless a procedure or
        // route load is running.
        if (targetDefIndex < 0)
        {
            if (EntryIndex == ExitIndex && (targetRouteIndex == 0 || targetRouteIndex == FlightPlan.Route.Count - 1))
            {
                if (!FlightPlan.IsLoadingProcedureNow && !FlightPlan.Route.IsLoadingInProgress)
                    this.ReloadWithDefaultPath(false);
            }
            return false;
        }

        goingForward = this.IsForwardPath;
        // With entry equal to exit, IsForwardPath cannot tell which way the airway is flown.
        if (EntryIndex == ExitIndex)
        {   // A single point gives no direction; derive it from the route order
            if (wp.Index < this.FirstWaypoint.Index)
                goingForward = targetDefIndex < EntryIndex;
            else
                goingForward = targetDefIndex > EntryIndex;
        }


        if (goingForward)
        {   // Normal - Travelling Forward
            if (targetDefIndex < EntryIndex)
            {
                // Without a duplicated end point, the loaded range stops one short of the target
                // so the target waypoint itself is not added twice.
                if (!duplicateEndPoint)
                    targetDefIndex++;

                // Insertion goes after the target waypoint, ahead of the current entry.
                targetRouteIndex++;
                // Loads the points from the target up to the entry, inserting forward so they keep
                // airway order.
                wp = LoadToFlightPlan(wp, ref targetRouteIndex, 1, targetDefIndex, (EntryIndex - targetDefIndex), 1, true, "entry");
                return (wp != null);
            }

            if (targetDefIndex > ExitIndex)
            {
                if (!duplicateEndPoint)
                    targetDefIndex--;
                // Insert step 0 keeps every point at the same slot, so stepping the definition
                // backwards from the target still leaves them in airway order ahead of the target.
                wp = LoadToFlightPlan(wp, ref targetRouteIndex, 0, targetDefIndex, (targetDefIndex - ExitIndex), -1, true, "exit");
                return (wp != null);
            }
            return false;
        }

        // Reverse - Travelling Backwards
        if (targetDefIndex > EntryIndex)
        {
            if (!duplicateEndPoint)
                targetDefIndex--;

            // Target index is incremented, so that we overwrite the old entry point, rather than insert above it
            targetRouteIndex++;
            wp = LoadToFlightPlan(wp, ref targetRouteIndex, 1, targetDefIndex, (targetDefIndex - EntryIndex), -1, true, "entry");
            return (wp != null);
        }

        // The target already lies within the loaded range, so there is nothing to extend.
        if (targetDefIndex >= ExitIndex)
            return false;
        if (!duplicateEndPoint)
            targetDefIndex++;
        wp = LoadToFlightPlan(wp, ref targetRouteIndex, 0, targetDefIndex, (ExitIndex - targetDefIndex), +1, true, "exit");
        return (wp != null);
    }
    /// <summary>
    /// Changes the airway's starting location, by unloading the waypoints before the given one.
    /// </summary>
    public void SetLaterEntry(Waypoint wp)
    {
        // Unload the preceding take-off end points and waypoints of this airway
        for (int i = wp.Index - 2; i >= 0; i--)
        {
            // The loop walks back from the slot just before wp and stops at the first waypoint not
            // owned by this airway and not a take-off end point.
            Waypoint prevWP = this.FlightPlan.Route[i];
            if (prevWP == null)
                break;
            if (prevWP.IsTakeOffEndPoint || prevWP.AirwayOwner == this)
                this.FlightPlan.Route.BaseRemoveAt(i);
            else
                break;
        }

        FirstWaypoint = wp;
        this.FlightPlan.Route.UpdateRouteData();
    }
    /// <summary>
    /// Changes the airway's ending location, by unloading the waypoints after the given one.
    /// </summary>
    public void SetEarlierExit(Waypoint wp)
    {
        // Unload the airway's waypoints after wp, leaving wp as last endpoint of airway
        for (int i = wp.Index; ; i++)
        {
            // Ends at the first waypoint after wp not owned by this airway, or at a null entry.
            Waypoint nextWP = this.FlightPlan.Route[i];
            if (nextWP == null || nextWP.AirwayOwner != this)
                break;

            // The index is decremented because removal shifts the next waypoint into this slot.
            FlightPlan.Route.BaseRemoveAt(i--);
        }

        LastWaypoint = wp;
        this.FlightPlan.Route.UpdateRouteData();
    }
    /// <summary>
    /// Finds the starting (entry) and ending (exit) indices in the definition.
    /// </summary>
    /// <param name="startingWP">
    /// If given, the entry is the definition point nearest to this waypoint.
    /// </param>
    /// <param name="targetWP">
    /// If given, the exit is the definition point nearest to this waypoint.
    /// </param>
    /// <param name="entryIndex">If given, the definition will be loaded starting at this index.</param>
    /// <param name="requiredIndex">If given, a definition index that must be part of the path.</param>
    public void FindDefaultPath(Waypoint startingWP, Waypoint targetWP, int entryIndex, int requiredIndex)
    {   // Find the default path through the waypoints
        int shortestDist;
        Coordinate.CoarseCoordinate fpLocation;

        if (startingWP == null && targetWP == null)
            return;
        if (Definition.WaypointDefs.Length == 0)
            return;

        // Start value larger than any distance expected here, so the first definition point always
        // becomes the candidate.
        shortestDist = 1073741823;
        bool testEarliest = (entryIndex >= 0);
        bool testLatest = (requiredIndex >= 0);

        // Find the closest airway point to the starting waypoint
        if (startingWP != null && entryIndex < 0)
        {
            int i = 0;
            fpLocation = new Coordinate.CoarseCoordinate(startingWP.Location);
            foreach (AirwayWaypointDef airwayWaypoint in Definition.WaypointDefs)
            {
                int airwayDist = fpLocation.FindMinutesSquaredTo(airwayWaypoint.Location);
                // A definition point within 2 squared minutes carrying the same ID counts as an
                // exact match; -1 beats any real distance so it always wins.
                if (airwayDist <= 2 && airwayWaypoint.ID.Value == startingWP.ObjectShortName)
                    airwayDist = -1;

                // If this is closer, set it as the starting point
                if (airwayDist <= shortestDist)
                {
                    shortestDist = airwayDist;
                    entryIndex = i;
                } else if (airwayDist > shortestDist * 3 >> 1)
                    // Sorted order is broken, we are too far to have found a better pair
                    break;

                i++;
            }
        }

        if (requiredIndex < 0)
            requiredIndex = entryIndex;
        int exitIndex = requiredIndex;

        // Find the closest airway point to the target waypoint
        if (targetWP != null)
        {
            shortestDist = 1073741823;
            fpLocation = new Coordinate.CoarseCoordinate(targetWP.Location);
            int i = 0;
            foreach (AirwayWaypointDef airwayWaypoint in Definition.WaypointDefs)
            {
                int airwayDist = fpLocation.FindMinutesSquaredTo(airwayWaypoint.Location);
                if (airwayDist <= 2 && airwayWaypoint.ID.Value == targetWP.ObjectShortName)
                    airwayDist = -1;

                // If this is closer, set it as the ending point
                if (airwayDist <= shortestDist)
                {
                    // On a tie the later point is taken only while the exit still lies before the
                    // entry, so equal distances favour an exit at or after the entry.
                    if (airwayDist < shortestDist || exitIndex < entryIndex)
                    {
                        shortestDist = airwayDist;
                        exitIndex = i;
                    }
                } else if (airwayDist > shortestDist * 3 >> 1)
                    // Sorted order is broken, we are too far to have found a better pair
                    break;

                i++;
            }
        }


        if (entryIndex < 0)
            entryIndex = exitIndex;
        if (exitIndex < 0)
            exitIndex = entryIndex;
        EntryIndex = entryIndex;
        ExitIndex = exitIndex;


        if (startingWP != null && targetWP != null && EntryIndex != ExitIndex)
        {   // Determine direction of travel
            int travelDir = this.IsForwardPath ? +1 : -1;

            // Move the entry along the airway while that makes reasonable progress from the start
            Coordinate prevLocation;
            Distance distToPleasant, distToNearest;
            prevLocation = Definition.WaypointDefs[EntryIndex].Location;
            distToNearest = Utilities.Geo.FindDistance(startingWP.Location, prevLocation, false);
            distToPleasant = Distance.FromFeet(distToNearest.Feet * 2);
            if (!testEarliest)
            {
                Distance distAlong = Distance.Zero;
                int testIndex = EntryIndex;
                while (true)
                {   // Continue to the very next airway beacon or two, as long as we are making reasonable progress
                    Distance distStart, distTotal;
                    testIndex += travelDir;
                    if (testIndex < 0 || testIndex >= Definition.WaypointDefs.Length)
                        break;
                    AirwayWaypointDef testWaypoint = Definition.WaypointDefs[testIndex];

                    // Get distances for this point
                    distStart = Utilities.Geo.FindDistance(startingWP.Location, testWaypoint.Location, false);
                    distAlong.Feet += Utilities.Geo.FindDistance(prevLocation, testWaypoint.Location, false).Feet;
                    distTotal = distToNearest + distAlong;

                    // Moves the entry on when going straight to the next point is under 14/16 of
                    // the detour via the current entry and the airway. For example, a 100 ft
                    // detour moves it when the direct distance is below 87 ft.
                    if (distStart.Feet < distTotal.Feet * 14 >> 4)
                    {   // Shorter than going along the airway, so move the entry here
                        distToNearest = distStart;
                        distAlong = Distance.Zero;
                        // The required point follows the entry when they were the same, so the
                        // final check does not pull the entry back.
                        if (requiredIndex == EntryIndex)
                            requiredIndex = testIndex;
                        EntryIndex = testIndex;
                        prevLocation = Definition.WaypointDefs[EntryIndex].Location;
                        if (ExitIndex != EntryIndex)
                        {
                            continue;
                        }
                        else
                            break;
                    }
                    else
                    {
                        // Gives up once the next point is more than twice as far from the start as
                        // the original nearest entry.
                        if (distStart.Feet > distToPleasant.Feet)
                            break;
                        prevLocation = testWaypoint.Location;
                    }
                }
            }


            Coordinate prevExit;
            Distance distToDestination, distToExit, distToNextExit;

            // Trim unneeded waypoints from the end of the route
            prevExit = Definition.WaypointDefs[ExitIndex].Location;
            distToDestination = Utilities.Geo.FindDistance(targetWP.Location, prevExit, false);
            do
            {
                Distance distFromNextExit;
                int nextExitIndex = (ExitIndex - travelDir);
                if (nextExitIndex < 0 || nextExitIndex >= Definition.WaypointDefs.Length)
                    break;
                AirwayWaypointDef nextExitDef = Definition.WaypointDefs[nextExitIndex];

                // Get distances for this point
                distFromNextExit = Utilities.Geo.FindDistance(targetWP.Location, nextExitDef.Location, false);
                distToNextExit = (distToDestination + (distToExit = Utilities.Geo.FindDistance(prevExit, nextExitDef.Location, false)));

                // Keep moving the exit back until it no longer gets us closer to the destination
                if (!(distFromNextExit < distToDestination) && distFromNextExit.Feet >= (distToNextExit.Feet * 3) >> 2)
                    break;
                else
                {
                    distToDestination = distFromNextExit;
                    ExitIndex = nextExitIndex;
                    prevExit = Definition.WaypointDefs[ExitIndex].Location;
                    if (ExitIndex != EntryIndex)
                        continue;
                    else
                        break;
                }
            } while (true);
        }

        // Make sure the required point lies between the entry and the exit
        if (!(EntryIndex > (testLatest && requiredIndex != EntryIndex ? requiredIndex : ExitIndex)))
        {
            if (ExitIndex < requiredIndex)
                ExitIndex = requiredIndex;
            if (EntryIndex > ExitIndex)
                EntryIndex = ExitIndex;
        }
        else
        {
            if (ExitIndex > requiredIndex)
                ExitIndex = requiredIndex;
            if (EntryIndex < ExitIndex)
                EntryIndex = ExitIndex;
        }
    }
    /// <summary>
    /// Same as calling LoadToFlightPlan with -1 for fpTargetIndex, entryIndex and requiredIndex.
    /// </summary>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public void LoadToFlightPlan(ref int fpInsertIndex)
    {
        LoadToFlightPlan(ref fpInsertIndex, -1, -1, -1);
    }
    /// <summary>
    /// Loads the airway into the fp at fpInsertIndex, routing towards fpTargetIndex.
    /// </summary>
    /// <param name="fpInsertIndex"></param>
    /// <param name="fpTargetIndex">The route index of the target waypoint; -1 uses fpInsertIndex.</param>
    /// <param name="entryIndex">The starting index in the definition, if non-negative.</param>
    /// <param name="requiredIndex">An explicit point of the route, if non-negative.</param>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public void LoadToFlightPlan(ref int fpInsertIndex, int fpTargetIndex, int entryIndex, int requiredIndex)
    {
        if (fpTargetIndex == -1)
            fpTargetIndex = fpInsertIndex;

        // Remove take-off end-points; these will be re-added as needed
        FlightPlan.Route._RemoveTakeOffEndPoints(false);

        // Route[fpInsertIndex - 1] is the waypoint the airway starts from; the indexer may throw
        // when fpInsertIndex is 0.
        FindDefaultPath(this.FlightPlan.Route[fpInsertIndex - 1], this.FlightPlan.Route[fpTargetIndex], entryIndex, requiredIndex);
        if (EntryIndex < 0 || ExitIndex < 0)
        {
            Log.WarnLimited("Airway.LoadToFlightPlan: Unable to find an airway path given [from = {0}, to = {1}, requiredIndex {3}, entryIndex {2}], {4}",
                fpInsertIndex, fpTargetIndex, entryIndex, requiredIndex, this);
            return;
        }

        int count, defIndex;
        int defIncr;
        // Entry and exit may be in either order; the step follows the direction of travel and
        // count covers both ends inclusive. For example, entry 5 and exit 2 give step -1 and count
        // 4.
        defIncr = (ExitIndex >= EntryIndex ? +1 : -1);
        count = Math.Abs(ExitIndex - EntryIndex) + 1;
        defIndex = (EntryIndex);
        // Both ends are cleared before loading so the trimming during the load sees no stale ends.
        FirstWaypoint = null;
        LastWaypoint = null;

        lastWaypoint = LoadToFlightPlan(ref fpInsertIndex, 1, defIndex, count, defIncr);
        FlightPlan.EnsureReasonableAltitude(true);
    }
    /// <summary>
    /// Loads count definition entries, starting at defIndex.
    /// </summary>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public Waypoint LoadToFlightPlan(ref int insertIndex, int insertIncr, int defIndex, int count, int defIncr)
    {
        return LoadToFlightPlan(null, ref insertIndex, insertIncr, defIndex, count, defIncr, false, null);
    }

    /// <summary>
    /// Loads the airway definition entries between the given indices
    /// </summary>
    /// <param name="startWP">The waypoint where the airway is extended from, if any.</param>
    /// <param name="insertIndex"></param>
    /// <param name="insertIncr">The increment to the inserting index when a waypoint is added. Generally set to +1.</param>
    /// <param name="defIndex"></param>
    /// <param name="count"></param>
    /// <param name="defIncr">The step through the definition, +1 or -1.</param>
    /// <param name="promptUser">Whether the user confirms the change.</param>
    /// <param name="entryOrExit">"entry" or "exit", the end of the airway being changed.</param>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public Waypoint LoadToFlightPlan(Waypoint startWP, ref int insertIndex, int insertIncr, int defIndex, int count, int defIncr, bool promptUser, string entryOrExit)
    {
        Waypoint latestWP;
        AirwayWaypointDef awDef;
        // The user is asked only when the airway is being extended from an existing waypoint and
        // there is something to add; answering No leaves the route unchanged and returns null.
        if (promptUser && count > 0 && startWP != null)
        {
            if (entryOrExit != null && iMessageBox.ShowModal(null, "Changing " + entryOrExit + " to " + (string)ID + " passing " + startWP.ObjectShortName + ".\n\nIs this OK?", "Changing " + entryOrExit, iMessageBox.Buttons.YesNo, "Change", "No") == iDialogResult.No)
                return null;
        }

        latestWP = startWP;
        for (int i = 0; i < count; )
        {
            awDef = Definition.WaypointDefs[defIndex];

            // 1. Got waypoint object
            latestWP = new Waypoint(this.FlightPlan.Route);
            latestWP.PathOwner = this;
            latestWP.AirwayWaypoint = awDef;

            // Remember the first waypoint loaded
            if (firstLoadedWaypoint == null)
                firstLoadedWaypoint = latestWP;

            // Get a FixInfo or NavaidInfo, whichever is valid
            string awID = awDef.ID.Value;
            NavDB.FixInfo fix = NavDB.Find.FixByName(awID);
            if (fix != null)
                latestWP.AssociateToFix(fix);
            else
            {
                NavDB.NavaidInfo navaid = NavDB.Find.NavaidById(awID);
                if (navaid != null)
                    latestWP.AssociateToNavaid(navaid);
                else
                    Log.WarnLimited("Airway ID '{0}' not assigned to an FD_Fix or ND_Navaid; excluding from '{1}'", awID, this.ShortName);
            }

            // Only insert waypoints with a valid location
            if (latestWP.Location.IsValid)
            {
                this.FlightPlan.Route.Insert(insertIndex, latestWP);
                insertIndex += insertIncr;
            }

            // All done, ready for the next waypoint:
            i++;
            defIndex += defIncr;
        }
        // Route data is refreshed once, after all insertions.
        if (count > 0)
            this.FlightPlan.Route.UpdateRouteData();

        // Set the new end of the airway
        if (startWP != null)
        {
            // A waypoint owned by another airway is not taken over; the neighbouring real waypoint
            // on the side of this airway becomes the new end.
            Waypoint nextRouteWP = (startWP.AirwayOwner == null || startWP.AirwayOwner == this ? startWP : (entryOrExit == "exit" ? startWP.PreviousRealWaypoint : startWP.NextRealWaypoint));
            if (entryOrExit == "exit")
                LastWaypoint = nextRouteWP;
            else
                FirstWaypoint = nextRouteWP;
            nextRouteWP.PathOwner = this;
            latestWP = nextRouteWP;
        }
        // Runs after the ends are set, so duplicates next to the new first and last waypoints are
        // removed.
        TrimRedundantWaypoints(FirstWaypoint, true);
        TrimRedundantWaypoints(LastWaypoint, false);

        return latestWP;
    }
    private void TrimRedundantWaypoints(Waypoint wp, bool backwards)
    {
        Waypoint testWP;
        if (wp == null)
            return;

        testWP = (backwards ? wp.PreviousRealWaypoint : wp.NextRealWaypoint);
        // The first route entry is never removed here.
        if (testWP != null && testWP.Index > 0)
        {
            // Waypoints that belong to any path are kept; only a free-standing duplicate with the
            // same name and location is dropped.
            if (testWP.PathOwner != null)
                return;

            // Remove a neighbouring waypoint with the same ID at the same location
            if (testWP.ObjectShortName != wp.ObjectShortName)
                return;
            if (testWP.Location == wp.Location)
                this.FlightPlan.Route.RemoveAt(testWP.Index - 1);
        }
    }
    public bool IsLoadedToFlightPlan { get { return (this.FirstWaypoint != null); } }
    /// <summary>
    /// Called by FlightPlan prior to -entering- a procedure.
    /// </summary>
    public bool LoadToFlightPlan() { return false; }
    /// <summary>
    /// Called by FlightPlan as a generic procedure, to remove this.
    /// </summary>
    public void UnloadFromFlightPlan(string reason, bool updateRoute)
    {
        UnloadFromFlightPlan(reason, FirstWaypoint, null, updateRoute);
    }
    /// <summary>
    /// Called by FlightPlan when this is an airway, to unload.
    /// </summary>
    public void UnloadFromFlightPlan(string reason, Waypoint firstWaypointToRemove, ArincDB.AirwayDef.Header unloadToIntersection, bool updateRoute)
    {
        if (IsLoadedToFlightPlan)
        {
            if (firstWaypointToRemove != null)
            {
                Waypoint firstRemovedWP;
                Waypoint newLastWP;

                // The waypoint before the removed ones stays as the last one, if it belongs to this airway
                firstRemovedWP = firstWaypointToRemove;
                // When removal starts after the first waypoint, the waypoint before it becomes the
                // last one, but only if this airway owns it.
                newLastWP = (firstRemovedWP == FirstWaypoint ? null : firstRemovedWP.PreviousRealWaypoint);
                if (newLastWP != null && newLastWP.AirwayOwner != this)
                    newLastWP = null;

                // Remove the waypoints
                for (int i = firstRemovedWP.Index - 1; firstRemovedWP != null; )
                {
                    // Only waypoints owned by this airway that are still at the expected slot are
                    // removed; anything else is stepped over.
                    if (firstRemovedWP.AirwayOwner == this && this.FlightPlan.Route[i] == firstRemovedWP)
                        this.FlightPlan.Route.BaseRemoveAt(i);
                    else
                        i++;

                    if (firstRemovedWP == LastWaypoint)
                        break;
                    firstRemovedWP = this.FlightPlan.Route[i];
                }

                // Update route range
                if (firstWaypointToRemove == FirstWaypoint)
                    FirstWaypoint = null;
                LastWaypoint = newLastWP;
                this.FlightPlan.Route.UpdateRouteData();
            }
        }
    }

    public void UnAssign(string reason, bool updateRoute)
    {
        // The reason passed in is replaced by a fixed value.
        UnloadFromFlightPlan(Routes.UnloadOriginatedOnDCT, updateRoute);
    }
    public void OnLoadingComplete(FlightPlan fp) { }
    public void OnFlightPlanModified() { }

  }
  }
}
