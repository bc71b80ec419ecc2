/*
 * Shows the name of the active flight plan's last waypoint and hosts the tap handler shared with
 * other waypoint instruments. A single tap frames ownship and the waypoint on the aviation map. A
 * second tap within 420 ms, or a tap when that framing is already in place, opens the plates for
 * the waypoint's airport.
 */
namespace lorriRo.MapControls
{
    public class FinalNameInstrument : InstrumentControl
    {
        /// <summary>
        /// Set by the constructor, so it points to whichever instance was created last.
        /// </summary>
        public static FinalNameInstrument Instance;
        /// <summary>
        /// Static, so every instrument that calls HandleWaypointInstrumentClick shares one
        /// double-tap window.
        /// </summary>
        static Time _LastClickTime;

        public FinalNameInstrument()
        {
            FinalNameInstrument.Instance = this;
            Clickable = true;
        }

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            FlightPlan FlightPlan = AppState.ActiveFlightPlan;
            
            // With no active plan or an empty route, dashes are shown.
            if (FlightPlan != null && FlightPlan.Route.Count > 0)
            {
                WaypointNameInstrument.SetWaypointText(FlightPlan.Route[FlightPlan.Route.Count - 1], ref text, ref subText);
                return;
            }
            text = Strings.DashDash;
        }

        public override string InstrumentName
        {
            get { return "wpt final name"; }
        }

        public override string LabelText
        {
            get { return "Final Waypoint name"; }
        }

        public override bool IsRelevant
        {
            get
            {
                if (AppState.ActiveFlightPlan != null)
                {
                    return AppState.ActiveFlightPlan.Route.Count > 0;
                }
                return false;
            }
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            HandleWaypointInstrumentClick(AppState.ActiveFlightPlan.Route.LastWaypoint);
        }

        public static void HandleWaypointInstrumentClick(Waypoint waypoint)
        {
            if (waypoint != null)
            {
                // _LastClickTime holds the end of the window, 420 ms after the last single tap. It
                // is not moved on a double tap, so later taps inside the same window also count as
                // double.
                bool doubleClick = Time.ApplicationTime < _LastClickTime;
                if (!doubleClick)
                {
                    _LastClickTime = Time.ApplicationTime + Time.FromMilliseconds(420);
                }

                // Handling is different for regular map and plates map.
                // This check runs before the map mode switch, so it sees the mode the tap came
                // from: from the plates map, or with no info panel open, the waypoint is framed.
                bool zoomedToShowOwnshipAndWaypoint = AppServices.AppSettings.IsAviationMapMode && AirportMapLayer.ActiveInstance?.Target == waypoint;
                Application.MapModeController.SetToLastFullAviationMapMode();
                if (!zoomedToShowOwnshipAndWaypoint)
                {
                    AviationMap.Instance.CropScreenToOwnshipAndPoint(waypoint.Location, true, waypoint);
                }

                // Example: a first tap on the regular map only frames the waypoint, and a second
                // tap within 420 ms asks for plates.
                bool requireShowPlates = doubleClick || zoomedToShowOwnshipAndWaypoint;

                // Nothing further happens for a waypoint without an associated airport, or when
                // the airport lookup is not valid.
                if (requireShowPlates && waypoint.HasAssociatedAirport)
                {
                    Airport.Header airport = NavDB.Find.AirportByCode(waypoint.ObjectCode);

                    if (airport.IsValid)
                    {
                        AppServices.PlatesRequested = true;
                        AppServices.AppSettings.ShowAirportPlates(airport);
                    }
                }
            }
        }
    }
}
