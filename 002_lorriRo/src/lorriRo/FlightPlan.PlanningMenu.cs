using System;
using System.Drawing;

using lorriRo.Application;
using lorriRo.Data;
using lorriRo.MapLayers;
using static lorriRo.NavDB;

namespace lorriRo
{
    public partial class FlightPlan
    {
        /// <summary>
        /// The flight planning menu for a tapped route point, found object, airport or bare
        /// coordinate. A route point gets its own edits (direct to, landing, altitude, airway,
        /// removal); anything else can be flown to or put into the route. isCoordOnly offers the
        /// bare coordinate as a leg point, and a valid markerCoord (the position of the session
        /// that was open) is offered as a direct-to target.
        /// </summary>
        public static void ShowFlightPlanningOptions(Point mouseLoc, object item, bool isOnRouteLine, Coordinate coord, Airport.Header airport, Marker marker, bool isCoordOnly, bool isQuickMenu, Coordinate markerCoord)
        {
            Waypoint waypoint = item as Waypoint;
            string title = waypoint != null ? waypoint.ObjectShortName : (airport.IsValid ? (string)airport.AirportCode : coord.ToSmallString());
            PopupMenu menu = new PopupMenu(title, coord, mouseLoc, AppState.MainForm);

            if (waypoint != null)
            {
                menu.AddItem<object>("Direct to " + waypoint.ObjectShortName, null, waypoint, Select_SetTargetWaypoint);
                // A direct-to point can be kept as an ordinary waypoint.
                if (waypoint.IsDirectToInsertion)
                    menu.AddItem<object>("Keep as waypoint", null, waypoint, Select_AddDirect2Waypoint);
                if (waypoint.CanLandHere && waypoint != waypoint.Route.FirstWaypoint)
                    menu.AddItem<object>(waypoint.IsTakeOffLocation ? "Fly over" : "Land here", null, waypoint, Select_ToggleLanding);
                menu.AddItem<Waypoint>("Altitude", null, waypoint, Options_SetAltitudes);
                if (waypoint.AirwayOwner != null)
                    menu.AddItem<Waypoint>("Airway " + (string)waypoint.AirwayOwner.ID, null, waypoint, BuildAirwayMenu);
                menu.AddItem<object>("Remove " + waypoint.ObjectShortName, null, waypoint, Select_RemoveWaypoint);
            }
            else
            {
                GeoSearchable found = item as GeoSearchable;
                if (item != null)
                    menu.AddItem<object>("Direct to " + (found != null ? found.ObjectName : coord.ToSmallString()), null, item, Menu_FlyDirectTo);
                else if (airport.IsValid)
                    menu.AddItem<Airport.Header>("Direct to " + (string)airport.AirportCode, null, airport, Menu_FlyDirectToAirport);
                if (item != null || airport.IsValid)
                {
                    menu.AddItem<bool>("Insert into route", null, false, Select_AddWaypoint);
                    menu.AddItem<bool>("Append to route", null, true, Select_AddWaypoint);
                }
            }

            if (isCoordOnly)
            {
                menu.AddItem<Coordinate>("Direct to " + coord.ToSmallString(), null, coord, Menu_FlyDirectToCoordinate);
                menu.AddItem<Coordinate>("Insert geo-point", null, coord, Menu_InsertWaypointGeoPoint);
                menu.AddItem<Coordinate>("Append geo-point", null, coord, Menu_AppendWaypointGeoPoint);
            }

            if (markerCoord.IsValid)
                menu.AddItem<Coordinate>("Direct to " + markerCoord.ToSmallString(), null, markerCoord, Menu_FlyDirectToCoordinate);

            if (airport.IsValid)
            {
                menu.AddItem<Airport.Header>("Charts", null, airport, ShowChartOptions);
                menu.AddItem<Airport.Header>("Airport diagram", null, airport, ZoomToDiagram);
                menu.AddItem<Airport.Header>("Extend runways", null, airport, SelectExtendRunwayAirport);
            }

            if (isOnRouteLine)
                menu.AddItem<bool>("Quick view", null, true, _ShowQuickView);

            if (marker != null)
                menu.AddItem<Marker>("Remove marker", null, marker, RemoveMarkerAtPoint);
            else
                menu.AddItem<object>("Add marker", null, null, Menu_AddMarker);

            menu.AddItem<object>("Search nearby", null, null, _SearchNearby);

            if (isQuickMenu)
                menu.menuView.QuickMenuContextString = "Map_QuickMenu";
            menu.Show();
        }
    }
}
