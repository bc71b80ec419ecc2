/*
 * Switches which airport marker is selected and draws a temporary route to it. ResetState drops
 * this marker's highlight and hides its map layer, and clears the shared ActiveMarker only if it
 * points at this marker. UpdateRoute is the reverse. It stores this marker as ActiveMarker, sets
 * the display's refresh flags and CurrentAirport, and centres the map on the airport. It then
 * places a two-waypoint route from the aircraft to the airport in RouteLayer.TempRoute.
 */
using System;

using lorriRo;
using lorriRo.Data;
using lorriRo.MapLayers;

internal partial class AirportDisplay : FormBase, IDisposable, lorriRo.IForm, IAirportView
{
    public partial class AirportMarker : ControlBase
    {
        #region Private Methods

        /// <summary>
        /// Removes the highlight from this marker and hides its layers.
        /// </summary>
        private void ResetState()
        {
            ApplyColor(Text_Color);
            titleBox.Highlighted = false;
            directButton.Visible = false;
            MapLayer.Visible = false;

            // If another marker became active in the meantime, this check leaves its selection in
            // place.
            if (ActiveMarker == this)
            {
                ActiveMarker = null;
            }
        }

        /// <summary>
        /// Makes this marker the active one, shows its airport on the map and
        /// builds a temporary direct route from the aircraft to the airport.
        /// </summary>
        private void UpdateRoute()
        {
            AirportDisplay display = AirportDisplay.Instance;
            if (display == null)
            {
                return;
            }

            ActiveMarker = this;
            titleBox.Highlighted = true;
            directButton.Visible = true;
            MapLayer.Visible = true;

            Distance distance = Target.DistanceDirectionTo.Distance;
            // The int cast truncates, so 59.9 nm counts as 59 and takes the near branch. A near
            // airport with auto refresh on gets a refresh 400 ms later; in every other case the
            // display is marked dirty. Auto refresh is switched off either way.
            if ((int)distance.InNauticalMiles < 60 && AirportDisplay.Instance.autoRefresh)
            {
                NextRefreshTime = Time.ApplicationTime + Time.FromMilliseconds(400L);
            }
            else
            {
                AirportDisplay.Instance.isDirty = true;
            }
            AirportDisplay.Instance.autoRefresh = false;

            AirportDisplay.CurrentAirport = ActiveHeader;

            // The current map scale is kept, but bounded between the scale entries for zoom levels
            // 12 and 19.
            int scale = MathUtil.Clamp(AviationMap.Instance.Scale, AviationMap.ScalesPerZoomLevel[12], AviationMap.ScalesPerZoomLevel[19]);
            AirportDisplay.Instance.RefreshView(Target.ObjectLocation, scale);

            WaypointList route = new WaypointList(null);
            AircraftState aircraft = AircraftState.Current;
            // The aircraft position is added first, so route[0] below is the aircraft origin and
            // route[1] is the airport.
            route.Add(new Waypoint(route, aircraft.Location));
            route.Add(new Waypoint(route, Target.ObjectLocation));

            // Once airborne, the route starts at the aircraft's current altitude.
            if ((byte)aircraft.FlightPhase > 2 && aircraft.Altitude.IsValid)
            {
                route.SetAllUniformAltitude(aircraft.Altitude, false);

                Waypoint origin = route[0];
                origin.IsInFlightOrigin = true;
                origin.TargetAltitude = aircraft.Altitude;
                origin.ExpectedAltitude = aircraft.Altitude;
            }

            // Route data is recomputed only after the altitudes are set, then the route is
            // published as the temporary route.
            route.UpdateRouteData();
            RouteLayer.TempRoute = route;
        }

        private void ApplyColor(iColor color)
        {
            this.ApplyColorToAll(color, this.blankLabel, this.chartsButton, this.bottomLabel);
        }

        /// <summary>
        /// Sets the color of every given label layer.
        /// </summary>
        private void ApplyColorToAll(iColor color, params LabelLayer[] layers)
        {
            foreach (LabelLayer layer in layers)
            {
                // Null entries are skipped, so a missing label does not stop the others from being
                // colored.
                if (layer != null)
                {
                    layer.TextColor = color;
                }
            }
        }

        #endregion
    }
}
