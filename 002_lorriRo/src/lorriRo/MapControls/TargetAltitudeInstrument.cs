/*
 * Shows the target altitude for the active flight plan's current leg. _GetTargetAltitude derives
 * it from waypoint and route data. It is cached at two levels: each instance rebuilds its text at
 * most every 2 s, and the static altitude is recomputed at most every 2000 ms. The computation
 * writes three shared statics: the display string read by GetInstrumentText, the field-elevation
 * flag read by LabelText, and the waypoint whose value is shown, which is read by OnClick and the
 * menu handler. In flight, with a valid altitude, a click opens a popup to set the target to the
 * current altitude or zoom to the path.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using static lorriRo.ArincDB;
using lorriRo.Alerting;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Application;

namespace lorriRo.MapControls
{
    public class TargetAltitudeInstrument : InstrumentControl
    {
        //--------------------------------------------------------------------------------------------
        //
        private Time sMostRecentRefreshTime;
        private string sPrevText;

        /// <summary>
        /// Last computed altitude, shared by every instance and by external callers of
        /// GetTargetAltitude.
        /// </summary>
        private static Altitude? sTargetAltitude;
        private static Time sMostRecentRefreshTime_TargetAltitude;
        /// <summary>
        /// When true, LabelText reads "FIELD" instead of "TGT".
        /// </summary>
        private static bool _TargetAltitudeIsTheDestinationAirportFieldElevation;

        //--------------------------------------------------------------------------------------------
        //
        public override void GetInstrumentText(ref string text, ref string subText) // OVERRIDE
        {
            // Between refreshes the cached text is returned unchanged and subText is left
            // untouched.
            if (Time.ApplicationTime < sMostRecentRefreshTime)
            {
                text = sPrevText;  // reuse previous result
                return;
            }
            sMostRecentRefreshTime = Time.ApplicationTime + Time.FromSeconds(2);

            _Do_update_text_DISPLAYED_at_right_time(ref text, ref subText);

            sPrevText = text;
        } // meth


        //--------------------------------------------------------------------------------------------
        //
        public static Altitude? GetTargetAltitude()
        {
            // ONLY REFRESH EVERY NOW AND THEN, NOT EVERY TICK:
            if (Time.ApplicationTime > sMostRecentRefreshTime_TargetAltitude)
            {
                // Callers within the 2000 ms window get the cached value even if the plan has
                // changed since.
                sMostRecentRefreshTime_TargetAltitude = Time.ApplicationTime + Time.FromMilliseconds(2000);

                sTargetAltitude = _GetTargetAltitude();
            }

            return sTargetAltitude;
        }


        //--------------------------------------------------------------------------------------------
        //
        private static Altitude? _GetTargetAltitude()
        {
            try
            {
                var plan = AppState.ActiveFlightPlan;

                if (plan != null)
                {
                    bool anyAssignedAltitudesInRoute = (!plan.Route.AreAllAltitudesNull());   // if ALL waypoints have a null target altitude, there is no target altitude to show.

                    if (anyAssignedAltitudesInRoute)
                    {
                        Waypoint thisWaypoint = plan.CurrentTargetWaypoint;

                        // Stays default unless the current target waypoint has a previous
                        // waypoint. Without one, control drops to the no-target path below.
                        Distance distanceToWaypoint = default(Distance);

                        if (thisWaypoint != null  &&  thisWaypoint.PreviousWaypoint != null)
                        {
                            Altitude targetAltitude = Altitude.Null;

                            // Straight distance from the aircraft to the current target waypoint.
                            distanceToWaypoint = Utilities.Geo.FindDistance(thisWaypoint.Location, AppState.AircraftStatus.Location, false);    // dist to waypoint currently

                            var shouldUseTargetWaypointAltitude = false;

                            if (thisWaypoint.PreviousWaypoint.RouteSegments != null)
                            {
                                // The leg into this waypoint is taken as the last of the previous
                                // waypoint's segments, padded by 1500 ft. For example, a 12152 ft
                                // segment gives 13652 ft, so at 13000 ft out the waypoint's own
                                // altitude is used. An empty array makes the index invalid, and
                                // the exception is handled by the catch below.
                                Distance lastSegmentLength = thisWaypoint.PreviousWaypoint.RouteSegments[thisWaypoint.PreviousWaypoint.RouteSegments.Length - 1].Length;
                                lastSegmentLength.Feet += 1500;

                                shouldUseTargetWaypointAltitude = (distanceToWaypoint < lastSegmentLength);   // we are near the end of the LAST SEGMENT leading up to waypoint

                                if (!shouldUseTargetWaypointAltitude)
                                {
                                    // Inside an approach, a waypoint whose altitude comes from its
                                    // path element also uses its own altitude when the previous
                                    // waypoint belongs to the same approach.
                                    var approach = thisWaypoint.ProcedureOwner;

                                    if (approach != null && approach.PlateType == Charts.Type.Approach)
                                        if (thisWaypoint.ProcedureElement != null)
                                            if (thisWaypoint.IsTargetAltitudeSpecifiedByPathElement)
                                                if (thisWaypoint.PreviousWaypoint.ProcedureOwner == approach)
                                                    shouldUseTargetWaypointAltitude = true;
                                }
                            }

                            // The previous waypoint's altitude is used only when all of these
                            // hold: the proximity and approach rules did not apply, no descent
                            // alert has begun for this waypoint, the previous waypoint is not the
                            // in-flight origin, and this waypoint's index is not 2.
                            if (!shouldUseTargetWaypointAltitude
                                && (!VSTAlert.IsTimeToBeginDescent || VSTAlert.TargetWaypoint != thisWaypoint)
                                && !thisWaypoint.PreviousWaypoint.IsInFlightOrigin && thisWaypoint.Index != 2)
                            {
                                // The recorded waypoint is the previous real waypoint, while the
                                // altitude itself comes from the previous waypoint's
                                // GetTargetAltitude.
                                sTargetAltitude_WaypointThatHasValueWeAreDisplaying = thisWaypoint.PreviousRealWaypoint;
                                targetAltitude = thisWaypoint.PreviousWaypoint.GetTargetAltitude();
                            }
                            else
                            {
                                sTargetAltitude_WaypointThatHasValueWeAreDisplaying = thisWaypoint;
                                targetAltitude = thisWaypoint.ExpectedAltitude;
                            }

                            if (targetAltitude.IsValid)
                            {
                                // Height of the target above the waypoint's ground elevation.
                                Altitude diff = targetAltitude - thisWaypoint.GroundElevation;
                                // The field label applies to a landing airport that is not a
                                // procedural runway, and is cleared when the target is more than
                                // 250 ft above that ground.
                                _TargetAltitudeIsTheDestinationAirportFieldElevation = (thisWaypoint.IsAirportLanding && !thisWaypoint.IsProceduralRunway);

                                if (_TargetAltitudeIsTheDestinationAirportFieldElevation && diff.Feet > 250)
                                    _TargetAltitudeIsTheDestinationAirportFieldElevation = false;

                                // Don't show a target altitude if we've already passed the point where the altitude restriction is in effect.
                                Altitude aglOfOwnShip = AppState.AircraftStatus.AGL;
                                // Suppression only applies below 500 ft AGL. Here agl holds
                                // altitude minus AGL, the ground beneath the aircraft. For
                                // example, at altitude 1400 with AGL 400 the ground is 1000, so
                                // any target below 1600 is suppressed.
                                if (aglOfOwnShip.IsValid && aglOfOwnShip.Feet < 500)
                                {
                                    Altitude curAlt = AppState.AircraftStatus.Altitude;
                                    Altitude agl = curAlt - aglOfOwnShip;

                                    if (targetAltitude.Feet < agl.Feet + 600)
                                    {
                                        // Only a target within 500 ft of the waypoint ground
                                        // changes the text. Otherwise the early return keeps the
                                        // previous _TargetAltitudeInfo, since the "???" reset at
                                        // the end is skipped. Within 50 ft, the field label is
                                        // forced on.
                                        if (thisWaypoint.GroundElevation.IsValid && (diff.Feet < 500))
                                        {
                                            if (thisWaypoint.IsAirportLanding || thisWaypoint.IsProceduralRunway)
                                                _TargetAltitudeInfo = "FIELD";
                                            else
                                                _TargetAltitudeInfo = "???";

                                            if (diff.Feet <= 50)
                                                if (!_TargetAltitudeIsTheDestinationAirportFieldElevation)
                                                    _TargetAltitudeIsTheDestinationAirportFieldElevation = true;
                                        }

                                        sTargetAltitude_WaypointThatHasValueWeAreDisplaying = null;  // don't display a target altitude at all if beyond the segment/path-element where it applies.

                                        return null;
                                    }
                                }

                                // A procedural runway never shows a number, only "FIELD".
                                if (thisWaypoint.IsProceduralRunway)
                                {
                                    sTargetAltitude_WaypointThatHasValueWeAreDisplaying = null;
                                    _TargetAltitudeInfo = "FIELD";
                                    return null;
                                }

                                // Whole feet without grouping, for example 4500, which
                                // GetInstrumentText displays.
                                _TargetAltitudeInfo = targetAltitude.Feet.ToString("###0");
                                return targetAltitude;
                            }
                        }
                    }  // plan, et al not null
                }

                // Reached with no plan, no assigned altitudes, no previous waypoint, or an invalid
                // target altitude.
                sTargetAltitude_WaypointThatHasValueWeAreDisplaying = null;  // don't display a target altitude at all if next waypoint doesn't have one...

                _TargetAltitudeIsTheDestinationAirportFieldElevation = false;
            }
            catch (Exception ex)
            {
                // After an exception, the waypoint field keeps whatever was assigned before the
                // throw, which decides the check below.
                Log.WarnLimited("TgtAlt", _TargetAltitudeInfo, ex);
            }

            // "???" is set only when no waypoint is recorded; otherwise the earlier text remains.
            if(sTargetAltitude_WaypointThatHasValueWeAreDisplaying == null)
                _TargetAltitudeInfo = "???";

            return null;
        }


        //--------------------------------------------------------------------------------------------
        //
        private static Waypoint sTargetAltitude_WaypointThatHasValueWeAreDisplaying = null;
        private static string _TargetAltitudeInfo = "???";

        //--------------------------------------------------------------------------------------------
        //
        private void _Do_update_text_DISPLAYED_at_right_time(ref string text, ref string subText)
        {
            // Called for its side effect on _TargetAltitudeInfo; the returned altitude is not used
            // here.
            GetTargetAltitude();
            text = _TargetAltitudeInfo;
        }


        //--------------------------------------------------------------------------------------------
        //
        public override string InstrumentName
        {
            get { return "TGT"; }
        }

        public override string LabelText
        {
            get 
            { 
                if(_TargetAltitudeIsTheDestinationAirportFieldElevation)
                    return "FIELD";
                else
                    return "TGT"; 
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }

        //--------------------------------------------------------------------------------------------
        //
        public static bool HasTargetAltitude
        {
            get
            {
                var plan = AppState.ActiveFlightPlan;

                if (plan != null)
                    if (plan.Route.Count > 0)
                        if (!plan.Route.AreAllAltitudesNull())
                        {
                            Waypoint thisWaypoint = plan.CurrentTargetWaypoint;
                            if (thisWaypoint != null  &&  thisWaypoint.PreviousWaypoint != null)
                                return true;
                        }

                return false;
            }
        }


        //--------------------------------------------------------------------------------------------
        //
        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);

            // Fallback chain: the displayed waypoint, then the current target, then the first
            // waypoint. The popup opens only in flight with a valid altitude.
            Waypoint waypointForTargetAltitude = sTargetAltitude_WaypointThatHasValueWeAreDisplaying;

            if (waypointForTargetAltitude == null && AppState.ActiveFlightPlan != null)
                waypointForTargetAltitude = AppState.ActiveFlightPlan.CurrentTargetWaypoint;

            if (waypointForTargetAltitude == null && AppState.ActiveFlightPlan != null)
                waypointForTargetAltitude = AppState.ActiveFlightPlan.Route.FirstWaypoint;

            if (waypointForTargetAltitude != null)
            {
                if (AppState.AircraftStatus.Altitude.IsValid)
                {
                    if (FlightPhaseManager.Instance.IsInFlight)
                    {
                        lorriRo.Application.PopupMenu popup = new lorriRo.Application.PopupMenu("Target Altitude Options", Coordinate.Null, new System.Drawing.Point(x, y), null);
                        popup.AddItem("Set to Current Altitude", null, _MenuItemSelected);
                        // Called right after the first item is added, so "Set to Current Altitude"
                        // is the last item at that moment.
                        popup.HighlightLastItem();
                        popup.AddItem("Show Full Path", null, _MenuItemSelected2);

                        popup.Show();
                    }
                }
            }
        }

        //--------------------------------------------------------------------------------------------
        //
        private void _MenuItemSelected(Coordinate c, System.Drawing.Point p, object o)
        {
            // Same fallback chain as OnClick.
            Waypoint waypointForTargetAltitude = sTargetAltitude_WaypointThatHasValueWeAreDisplaying;

            if (waypointForTargetAltitude == null)   // if no target alt to change...
            {  // ..then set target altitude at target waypoint.
                waypointForTargetAltitude = AppState.ActiveFlightPlan.CurrentTargetWaypoint;

                if (waypointForTargetAltitude == null)   // ...or at origin waypoint if no target ahead...
                    waypointForTargetAltitude = AppState.ActiveFlightPlan.Route.FirstWaypoint;
            }

            // If the plan has no altitudes at all, the first waypoint is always chosen, overriding
            // the chain above.
            if (AppState.ActiveFlightPlan.Route.AreAllAltitudesNull())   // a plan that doesn't have any altitude defined: set the first waypoint to current altitude
                waypointForTargetAltitude = AppState.ActiveFlightPlan.Route.FirstWaypoint;

            if (waypointForTargetAltitude != null)
            {
                // Both the waypoint and its previous real waypoint get the displayed altitude. The
                // route then recalculates and an Edited change event is raised.
                waypointForTargetAltitude.TargetAltitude = AppState.AircraftStatus.Altitude_Displayed;

                if (waypointForTargetAltitude.PreviousRealWaypoint != null)
                    waypointForTargetAltitude.PreviousRealWaypoint.TargetAltitude = AppState.AircraftStatus.Altitude_Displayed;

                waypointForTargetAltitude.Route.RecalculateLater(true);
                waypointForTargetAltitude.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypointForTargetAltitude));

                // The next GetInstrumentText call goes through GetTargetAltitude, which recomputes
                // once its own 2000 ms window has passed.
                sMostRecentRefreshTime = Time.Zero; // so the text recalcs soon enough..

                return;
            }
        }

        //--------------------------------------------------------------------------------------------
        //
        private void _MenuItemSelected2(Coordinate c, System.Drawing.Point p, object o)
        {
            // Zooming is deferred to the next tick. It targets the current target waypoint if
            // there is one, otherwise the whole plan.
            Platform.Instance.ExecuteOnNextTick(() =>
                {
                    if(AppState.ActiveFlightPlan.CurrentTargetWaypoint != null)
                        AppServices.AppSettings.ZoomToAppropriateScaleFor(false, AppState.ActiveFlightPlan.CurrentTargetWaypoint);
                    else
                        AppServices.AppSettings.ZoomToFlightPlan(false);
                }
            );
        }
    } // class
} // ns
