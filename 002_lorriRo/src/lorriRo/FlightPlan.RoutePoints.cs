/*
 * Keeps the ordered list of waypoints in a flight plan up to date: it restores a saved plan,
 * reverses the route, and appends, inserts or removes points. Each edit marks the map changed and
 * can raise a change event. When no position is given, an insert goes where it makes the total
 * path shortest. RaiseChangedEvent handles every change the same way: it stops auto-accepting the
 * active plan, refreshes route data and line styles, marks plates dirty, then calls the handler
 * for this plan and the static AnyFlightPlanChanged subscribers. EventsSuppressed lets a bulk edit
 * skip the events for each step and raise one event at the end. Search results can also be turned
 * into waypoints, and the map can be centred on the departure point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Xml.Serialization;
using lorriRo.Data;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using static lorriRo.NavDB;
using static lorriRo.Utilities;
using Log = lorriRo.Log;
using Resources = lorriRo.Res;

namespace lorriRo
{
    public partial class FlightPlan
    {
        /// <summary>
        /// Does nothing unless RestorePlanData is set. Because the data is cleared at the end, a
        /// second call does nothing.
        /// </summary>
        public void RestorePlan()
        {
            if (RestorePlanData != null)
            {
                // Drops the direct-to waypoint of the current route before that route is replaced.
                LastDirectToWaypoint = null;
                // Clears any existing points first, so the restored instructions build a fresh
                // route and do not add to the old one.
                if (Route.Count > 0)
                {
                    _ClearFlightPlan();
                }
                ProcessInstructionString(RestorePlanName, RestorePlanData, RestorePlates, true, false);
                PreserveRestoredPlan = false;
                IsSavedToList = RestorePlanSaved;
                RestorePlanData = null;
            }
        }

        /// <summary>
        /// Reverses the list in place with events suppressed, then raises one Reordered event with
        /// no waypoint. A null waypoint makes RaiseChangedEvent mark plates dirty. The return value
        /// is always null.
        /// </summary>
        public Waypoint Reverse()
        {
            this.EventsSuppressed = true;
            this.Route.Reverse();
            this.DisplayPending = false;
            this.EventsSuppressed = false;
            this.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Reordered, null));
            return null;
        }

        public Waypoint AppendRoutePoint(Waypoint routeItem, bool triggerChangedEvent)
        {
            return this.AppendRoutePoint(routeItem, triggerChangedEvent, false);
        }

        public Waypoint AppendRoutePoint(Waypoint routeItem, bool triggerChangedEvent, bool isFlyOver)
        {
            // The fly-over flag is set on every call, so passing false clears a flag set earlier.
            routeItem.IsFlyOverPoint = isFlyOver;
            this.LastAddedWaypoint = routeItem;
            Route.Add(routeItem);
            
            // While an airway is being built, the first point appended becomes its FirstWaypoint
            // and every point appended gets the airway as its PathOwner.
            ArincDB.Airway useAirway = CurrentAirway;
            if (useAirway != null)
            {
                if (useAirway.FirstWaypoint == null)
                {
                    useAirway.FirstWaypoint = routeItem;
                }
                routeItem.PathOwner = useAirway;
            }
            
            // The map is marked changed even when no event is raised, so a caller that batches
            // edits still gets the point redrawn.
            AppState.Map.SetMapChanged("FPS adding");
            if (triggerChangedEvent)
            {
                this.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Added, routeItem));
            }
            return routeItem;
        }

        /// <summary>
        /// An index out of range returns null and leaves the route and the map unchanged. Otherwise
        /// the removed waypoint is returned.
        /// </summary>
        public Waypoint RemoveRoutePoint(int index, bool triggerChangedEvent)
        {
            if (index >= 0)
            {
                if (index < this.Route.Count)
                {
                    Waypoint waypoint = this.Route[index];
                    this.Route.RemoveAt(index);
                    AppState.Map.SetMapChanged("FPS removing");
                    if (triggerChangedEvent)
                    {
                        this.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Removed, waypoint));
                    }
                    return waypoint;
                }
            }
            return null;
        }

        /// <summary>
        /// insertAfter is the index of the point the new one will follow. In a route of four
        /// points, 1 inserts at index 2, -1 inserts at the front, and 3 or more appends. Unlike
        /// AppendRoutePoint, this overload does not set LastAddedWaypoint or airway ownership.
        /// </summary>
        public Waypoint InsertRoutePoint(Waypoint routeItem, int insertAfter, bool triggerChangedEvent, bool isFlyOver)
        {
            routeItem.IsFlyOverPoint = isFlyOver;
            
            if (insertAfter < this.Route.Count - 1)
            {
                this.Route.Insert(insertAfter + 1, routeItem);
            }
            else
            {
                this.Route.Add(routeItem);
            }

            AppState.Map.SetMapChanged("FPS adding");

            if (triggerChangedEvent)
            {
                this.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Added, routeItem));
            }
            // The map event router is told about the waypoint whether or not a change event was
            // raised.
            AppState.MapEventRouter.OnWaypointChanged(null, routeItem);
            return routeItem;
        }

        /// <summary>
        /// Airway ownership and LastAddedWaypoint are set before the position is chosen. The chosen
        /// index j becomes insertAfter j-1, so j=0 puts the point at the front. A result of -1
        /// appends it.
        /// </summary>
        public Waypoint InsertRoutePoint(Waypoint wp, bool triggerChangedEvent, bool isFlyOver)
        {
            this.LastAddedWaypoint = wp;
            if (CurrentAirway != null)
            {
                wp.PathOwner = CurrentAirway;
                if (CurrentAirway.FirstWaypoint == null)
                {
                    CurrentAirway.FirstWaypoint = wp;
                }
            }
            int insertIndex = this.DetermineWaypointInsertionIndex(wp, wp.Location);
            if (insertIndex < 0)
            {
                return this.AppendRoutePoint(wp, triggerChangedEvent, isFlyOver);
            }
            return this.InsertRoutePoint(wp, insertIndex - 1, triggerChangedEvent, isFlyOver);
        }

        /// <summary>
        /// Tries the location at each of the Count+1 possible positions, adds up the leg distances
        /// of each resulting path, and keeps the shortest. Because the test is strictly less, a tie
        /// keeps the earlier position. Example: A and B are 10 apart on a line and X lies halfway.
        /// Inserting at 0 gives 15, at 1 gives 10 and at 2 gives 15, so the result is 1.
        /// </summary>
        public int DetermineWaypointInsertionIndex(Waypoint waypoint, Coordinate location)
        {
            int routeCount = this.Route.Count;
            // With fewer than two points there is no leg to split, so -1 tells the caller to
            // append.
            if (routeCount < 2) return -1;
            bool found = false;
            int maybeInsert = -1;
            Distance indexDistance = Distance.MaxValue;
            List<Coordinate> coordinates = new List<Coordinate>(routeCount);
            foreach (Waypoint waypoint2 in this.Route)
            {
                coordinates.Add(waypoint2.Location);
                // If a point with an equal location is already in the route, the search is skipped
                // and -1 is returned. A null waypoint skips this check and only location is used.
                if ((waypoint != null) && (waypoint2.Location == waypoint.Location)) { found = true; break; }
            }
            if (found) return -1;
            int count = this.Route.Count + 1;
	        for( int j = 0; j < count; j++ )
	        {
	            // The candidate is put in place and taken out again at the end of each pass, so
	            // the list always goes back to the route's own coordinates.
	            coordinates.Insert(j, location);
	            
	            Distance totalDistance = Distance.Zero;
	            Coordinate prevCoordinate = coordinates[0];
	            for (int c = 1; c < count; c++)
	            {
	                Coordinate coord = coordinates[c];
	                totalDistance += prevCoordinate.FindDistance(coord);
	                prevCoordinate = coord;
	            }
                if (totalDistance < indexDistance)
                {
                	indexDistance = totalDistance;
                    maybeInsert = j;
                }
                    
	            coordinates.RemoveAt(j);
	        }
            
            // A best position at the end is reported as -1, so callers append rather than insert.
            if (maybeInsert == Route.Count) return -1;
            return maybeInsert;
        }

        public void RaiseChangedEvent(ChangeEvent evt)
        {
            // Suppressed events, null events and events of the default type are dropped with no
            // side effects.
            if (!this.EventsSuppressed)
            {
                if (evt == null) return;
                
                ChangeEventType type = evt.Type;
                if (type != default(ChangeEventType))
                {
                    if ((AppState.ActiveFlightPlan == this))
                    {
                        StopAutoAcceptingFlightPlan();
                    }

                    // An Edited event rebuilds route data unless Route.Edited has already handled
                    // this same event object, which avoids doing the same work twice.
                    if (evt.Type == ChangeEventType.Edited && Route.Edited.LastHandledChangeEvent != evt)
                    {
                        this.Route.UpdateRouteData();
                    }

                    this.UpdateLineStyles();
                    
                    // Plates are marked dirty when the change has no waypoint, as after Reverse,
                    // or when the waypoint is tied to an airport.
                    if ( evt.Waypoint == null || evt.Waypoint.HasAssociatedAirport )
                    {
                        SetPlatesDirty("[RaiseChangedEvent-NotHasAssociatedAirport]", this);
                    }
                    
                    if (this.flightPlanChangedHandler != null)
                    {
                        // An exception from this plan's own handler is logged and swallowed. An
                        // exception from the static subscribers below is not caught and reaches
                        // the caller.
                        try
                        {
                            this.flightPlanChangedHandler(this, evt);
                        }
                        catch (Exception exception)
                        {
                            Log.Error($"{nameof(RaiseChangedEvent)} A", new Object[] { evt, exception });
                        }
                    }
                    
                    // Reading the delegate into a local first means a subscriber removed on
                    // another thread cannot leave the field null between the check and the call.
                    var chgAnyEvent = AnyFlightPlanChangedHandler;
                    if (chgAnyEvent != null)
                    {
                        chgAnyEvent(this, evt);
                    }
                }
            }
        }

        /// <summary>
        /// Adding and removing use a compare-exchange loop. If another thread changes the delegate
        /// between the read and the write, the loop rebuilds the combined delegate from the new
        /// value and tries again, so no subscription is lost.
        /// </summary>
        public static event Action<FlightPlan, ChangeEvent> AnyFlightPlanChanged
        {
            add
            {
                Action<FlightPlan, ChangeEvent> current = AnyFlightPlanChangedHandler;
                Action<FlightPlan, ChangeEvent> previous;
                do
                {
                    previous = current;
                    Action<FlightPlan, ChangeEvent> combined = (Action<FlightPlan, ChangeEvent>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref AnyFlightPlanChangedHandler, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                Action<FlightPlan, ChangeEvent> current = AnyFlightPlanChangedHandler;
                Action<FlightPlan, ChangeEvent> previous;
                do
                {
                    previous = current;
                    Action<FlightPlan, ChangeEvent> reduced = (Action<FlightPlan, ChangeEvent>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref AnyFlightPlanChangedHandler, reduced, previous);
                }
                while (current != previous);
            }
        }

        private class RouteRunwayCandidate : IComparable
        {
            public string SortKey;
            public bool IsFlagged;
            public AirportRunway Runway;
            public AirportRunway.RunwayDirection Direction;

            /// <summary>
            /// Orders candidates only by SortKey, using the string comparison of the current
            /// culture. Comparing with an object of another type throws an invalid cast exception.
            /// </summary>
            public int CompareTo(object obj)
            {
                return this.SortKey.CompareTo(((RouteRunwayCandidate) obj).SortKey);
            }
        }

        /// <summary>
        /// Sets the flag only when the given plan is the active plan. With no active plan, nothing
        /// happens.
        /// </summary>
        public static void SetPlatesDirty(string reason, FlightPlan plan)
        {
            FlightPlan wfp = AppState.ActiveFlightPlan;
            if (wfp != null)
            {
                if ((plan == AppState.ActiveFlightPlan))
                {
                    plan.PlatesAreDirty = true;
                }
            }
        }
        
        /// <summary>
        /// Tests the search result against each known type in a fixed order and ties a new waypoint
        /// to the matching airport, navaid, fix, custom location or coordinate. An airway result
        /// also gets a new Airway bound to route.Plan as its PathOwner. Any other type throws.
        /// </summary>
        public static Waypoint SelectedObjectToWaypoint(WaypointList route, NavDB.GeoSearchable o)
        {
            Waypoint waypointInstance = new Waypoint(route);
            Airport.SearchResult airportResult = o as Airport.SearchResult;
            if ( airportResult != null )
            {
                waypointInstance.AssociateToAirport(((Airport.SearchResult) o).Airport);
            }
            else
            {
                NavaidInfo.SearchResult navaidResult = o as NavaidInfo.SearchResult;
                if (navaidResult != null)
                {
                    waypointInstance.AssociateToNavaid(((NavaidInfo.SearchResult) o).Navaid);
                }
                else
                {
                    FixInfo.SearchResult fixResult = o as FixInfo.SearchResult;
                    if (fixResult != null)
                    {
                        waypointInstance.AssociateToFix(((FixInfo.SearchResult) o).Fix);
                    }
                    else
                    {
                        CustomLocation.SearchResult customLocationResult = o as CustomLocation.SearchResult;
                        if (customLocationResult != null)
                        {
                            waypointInstance.AssociateToCustomLocation(customLocationResult.CustomLocation);
                        }
                        else
                        {
                            Find.LatLonSearchResult latLonResult = o as Find.LatLonSearchResult;
                            if (latLonResult != null)
                            {
                                waypointInstance.AssociateToCoordinate(latLonResult.ObjectLocation);
                            }
                            else
                            {
                                GeohashPhraseEncoder.GeohashPhraseInfo geohashResult = o as GeohashPhraseEncoder.GeohashPhraseInfo;
                                if (geohashResult != null)
                                {
                                    waypointInstance.AssociateToCoordinate(geohashResult.ObjectLocation);
                                }
                                else
                                {
                                    ArincDB.AirwayDef.SearchResult airwayResult = o as ArincDB.AirwayDef.SearchResult;
                                    if ( airwayResult != null )
                                    {
                                        waypointInstance.AssociateToCoordinate(airwayResult.ObjectLocation);
                                        waypointInstance.PathOwner = new ArincDB.Airway(route.Plan, airwayResult.Airway);
                                    }
                                    else
                                    {
                                        NavDB.LocationResult locationResult = o as NavDB.LocationResult;
                                        if (locationResult != null)
                                        {
                                            waypointInstance.AssociateToCoordinate(locationResult.ObjectLocation);
                                        }
                                        else
                                            throw new Exception("Unknown location type");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return waypointInstance;
        }

        public void ShowIFRDisclaimer(bool forced)
        {
            // forced always shows the dialog. Otherwise it is shown only once, and only after
            // paths are loaded. The flag is set before the modal opens.
            if (forced || (!IfrDisclaimerShown) && HasPathsLoaded())
            {
                IfrDisclaimerShown = true;
                iMessageBox.ShowModal(null, Resources.IFRDisclaimer, Resources.DefaultDialogTitle, iMessageBox.Buttons.OK,
                                      Resources.IFRDisclaimerShowAgainLabel, null);
            }    
        }

        public void CenterOnTakeoff()
        {
            // Does nothing on an empty route or while in flight.
            if (Route.Count <= 0)
                return;
            if (FlightPhaseManager.Instance.IsInFlight)
                return;
            Waypoint waypoint = Route[0];
            if (waypoint != null)
            {
                // Centres on the first waypoint, passing 15 and 18 as the zoom clamp.
                AppState.Map.SetModifiedCenterLocationAndClampZoom(waypoint.Location, 15, 18);
                // With no GPS fix, the current location is set to a point near the first waypoint
                // so later code has a position to use.
                if (!GPS.Instance.HasFix)
                {
                    Coordinate location = waypoint.Location;
                    if (waypoint.NextWaypoint != null && waypoint.NextWaypoint.BearingFromPreviousWaypoint.HasValue)
                    {
                        Angle angle = waypoint.NextWaypoint.BearingFromPreviousWaypoint.Value;
                        // The bearing of the first leg is offset by 2880 base units and
                        // normalized. The position is then placed 400 feet from the first waypoint
                        // along that angle.
                        angle.BaseUnits += 2880;
                        angle.Normalize();
                        location = Geo.FindCoordinateAtDistanceAndBearing(location, Distance.FromFeet(400), angle);
                    }
                    AppState.StateStore.CurrentLocation = location;
                }
            }
        }
    }
}
