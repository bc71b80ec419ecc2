/*
 * Builds and shows the map's right-click popup menu for a clicked point, then carries out the
 * actions picked from it. PopupContextOptions stores the clicked coordinate and screen point. It
 * collects the nearby route waypoint, airports, charts, airspaces, ADS-B traffic, custom
 * locations, obstructions and weather layer state, and adds an item for each action that applies,
 * bound to a handler here or in FlightPlan. The airport search results stay in _airportResults, so
 * the image and runway handlers, which run later when an item is picked, use the same list the
 * menu was built from. The runway submenu remembers its airport in _currentAirportSelection so it
 * can rebuild itself after each toggle, and closing the top menu resumes map tracking mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Data;
using lorriRo.MapLayers;
using static lorriRo.Utilities;

namespace lorriRo.Application
{
    public class ContextMenuController
    {
        /// <summary>
        /// Overwritten on every PopupContextOptions call together with _currentPopupPoint;
        /// ContextMenu reads both to reopen the menu at the last clicked place.
        /// </summary>
        private Coordinate _currentPopupCoordinate;
        private Point _currentPopupPoint;
        /// <summary>
        /// Airport results for the menu that is open or was opened last. PopupContextOptions
        /// replaces and filters this list in place, and also hands the same list object to one item
        /// as its tag. The runway and nearest-image handlers read it after an item is picked, so
        /// they see that build's final filtered list.
        /// </summary>
        private List<Airport.SearchResult> _airportResults = null;
        /// <summary>
        /// Set whenever the runway submenu is built; Select_ToggleRunwayDirection passes it back in
        /// to rebuild that submenu with fresh check marks.
        /// </summary>
        private Airport.SearchResult _currentAirportSelection;

        /// <summary>
        /// Runs once, before the first use of the class, and only writes a log entry.
        /// </summary>
        static ContextMenuController()
        {
            Log.Info(StringTable.Lookup(228855));
        }

        /// <summary>
        /// Reopens the context menu with no marker at the stored coordinate and screen point; the
        /// point argument is not read.
        /// </summary>
        private void ContextMenu(Point point)
        {
            PopupContextOptions(_currentPopupCoordinate, null, _currentPopupPoint.X, _currentPopupPoint.Y);
        }

        /// <summary>
        /// Items are added in the order the blocks below appear, so moving a block reorders the
        /// menu. coord is the geographic click location, marker the clicked map marker or null, and
        /// x, y the screen position. The weather briefing item goes first when weather is on the
        /// map and near the end otherwise, and the more-options item is always last.
        /// </summary>
        public void PopupContextOptions(Coordinate coord, Marker marker, int x, int y)
        {
            // Read once so that the three weather-dependent blocks and the placement of the
            // briefing item all agree within one menu build.
            bool isWeatherShown = WeatherLayer.IsShownOnMap;
            _currentPopupCoordinate = coord;
            _currentPopupPoint = new Point(x, y);

            PopupMenu popup = new PopupMenu(StringTable.Lookup(228827),
                                            _currentPopupCoordinate,
                                            _currentPopupPoint,
                                            AppState.MainForm);

            if(isWeatherShown)
            {
                popup.AddItem(StringTable.Lookup(228396),
                              Constants.ImagesDir + StringTable.Lookup(228352),
                              Menu_WhatsHere);
            }

            // Ground distance spanned by one horizontal pixel at the clicked coordinate, used to
            // turn a pixel tolerance into a search radius.
            Distance maxDist = AppState.Map.ApproxDistancePerPixelX(coord);
            bool isOnRouteLine = false;
            Waypoint waypoint;

            // A clicked marker supplies its own waypoint and route-line flag. Otherwise the
            // nearest route waypoint within the radius is looked up, or waypoint stays null when
            // there is no active plan or route, and isOnRouteLine stays false.
            if(marker != null)
            {
                waypoint = marker.Waypoint;
                isOnRouteLine = marker.IsOnRouteLine;
            }
            else
            {
                // Forty-five pixels' worth of ground distance: if one pixel spans 100 ft here, the
                // waypoint search reaches 4,500 ft from the click.
                Distance searchRadius = Distance.FromFeet(maxDist.Feet * 45);
                waypoint = AppState.ActiveFlightPlan != null && AppState.ActiveFlightPlan.Route != null
                           ? AppState.ActiveFlightPlan.Route.FindClosestWaypoint(coord, searchRadius)
                           : null;
            }

            // The fly-direct item is offered in every menu, whatever is under the click.
            popup.AddItem(StringTable.Lookup(51079),
                          Constants.ImagesDir + StringTable.Lookup(50966),
                          FlightPlan.FlyDirectToOptions);

            // The insertion index is computed before the null checks on ActiveFlightPlan and Route
            // below, so it checks them itself and uses -1 when either is missing.
            int waypointInsertIndex
                = AppState.ActiveFlightPlan != null && AppState.ActiveFlightPlan.Route != null
                  ? AppState.ActiveFlightPlan.DetermineWaypointInsertionIndex(waypoint, coord)
                  : -1;

            if(AppState.ActiveFlightPlan != null)
            {
                if(AppState.ActiveFlightPlan.Route != null)
                {
                    // Flight plan statistics are refreshed every time the menu opens over an
                    // active plan with a route, before any route item is chosen.
                    AppState.FlightInfo.UpdateFlightPlanStats(true);

                    // With at least one route entry, and a click that is on no waypoint or on the
                    // route line, two add-waypoint items can appear. The one tagged false needs a
                    // valid insertion index; the one tagged true is always added in this case.
                    if(AppState.ActiveFlightPlan.Route.Count > 0)
                    {
                        if(waypoint == null || isOnRouteLine)
                        {
                            if(waypointInsertIndex >= 0)
                            {
                                popup.AddItem<bool>(StringTable.Lookup(228364),
                                                    Constants.ImagesDir + StringTable.Lookup(48358),
                                                    false,
                                                    FlightPlan.Select_AddWaypoint);
                            }

                            popup.AddItem<bool>(StringTable.Lookup(228458),
                                                Constants.ImagesDir + StringTable.Lookup(50338),
                                                true,
                                                FlightPlan.Select_AddWaypoint);
                        }
                    }

                    // Items for a specific waypoint need at least two route entries and a click on
                    // the waypoint itself, not on the line between waypoints.
                    if(AppState.ActiveFlightPlan.Route.Count > 1)
                    {
                        if(waypoint != null && !isOnRouteLine)
                        {
                            if(AppState.ActiveFlightPlan.CurrentTargetWaypoint != null)
                            {
                                // The set-target item is offered only for waypoints at or after
                                // the current target's index, so through this item the target
                                // never moves back along the route.
                                if(waypoint.Index >= AppState.ActiveFlightPlan.CurrentTargetWaypoint.Index)
                                {
                                    popup.AddItem<Waypoint>(StringTable.Lookup(228419),
                                                            Constants.ImagesDir + StringTable.Lookup(50966),
                                                            waypoint,
                                                            FlightPlan.Select_SetTargetWaypoint);
                                }
                            }

                            // The landing toggle and the fuel-stop control apply only to
                            // airport-associated waypoints that are neither the first nor the last
                            // on the route.
                            if(waypoint.HasAssociatedAirport &&
                               waypoint != waypoint.Route.FirstWaypoint &&
                               waypoint != waypoint.Route.LastWaypoint)
                            {
                                // Label and icon follow the current IsTakeOffLocation value; both
                                // branches bind the same Select_ToggleLanding handler.
                                if(waypoint.IsTakeOffLocation)
                                {
                                    popup.AddItem<Waypoint>(StringTable.Lookup(138170),
                                                            Constants.ImagesDir + StringTable.Lookup(44682),
                                                            waypoint,
                                                            FlightPlan.Select_ToggleLanding);
                                }
                                else
                                {
                                    popup.AddItem<Waypoint>(StringTable.Lookup(138121),
                                                            Constants.ImagesDir + StringTable.Lookup(50770),
                                                            waypoint,
                                                            FlightPlan.Select_ToggleLanding);
                                }

                                // The fuel-stop toggle is attached to the landing item just added,
                                // and only for waypoints whose Index is above zero.
                                if(waypoint.Index > 0)
                                {
                                    // The control is 140 pixels wide and two pixels taller than a
                                    // menu row, starting one pixel above the row.
                                    ToggleImageButton fuelStopControl
                                        = new ToggleImageButton(StringTable.Lookup(50848),
                                                                new Rectangle(0,
                                                                              -1,
                                                                              140,
                                                                              popup.RowHeight + 2));
                                    // The check state starts from the waypoint; Data carries the
                                    // waypoint so ChangeFuelStopValue can write the new state back
                                    // when the toggle changes.
                                    fuelStopControl.IsChecked = waypoint.IsFuelStop;
                                    fuelStopControl.BorderPen = MapStyleCatalog.BlackPen1;
                                    fuelStopControl.Data = waypoint;
                                    fuelStopControl.StateChanged += ChangeFuelStopValue;

                                    // Gray marks a waypoint that is not yet a landing location;
                                    // checking the box there also makes it one (see
                                    // ChangeFuelStopValue).
                                    if(!waypoint.IsTakeOffLocation)
                                    {
                                        fuelStopControl.BackColor = (iColor)iColors.Gray;
                                    }

                                    popup.AddControlToLastItem(fuelStopControl);
                                }
                            }

                            // When the waypoint's Index equals Route.Count only removal is
                            // offered; any other waypoint gets the two add items followed by
                            // removal.
                            if(waypoint.Index == AppState.ActiveFlightPlan.Route.Count)
                            {
                                popup.AddItem<Waypoint>(StringTable.Lookup(228446),
                                                        Constants.ImagesDir + StringTable.Lookup(49442),
                                                        waypoint,
                                                        FlightPlan.Select_RemoveWaypoint);
                            }
                            else
                            {
                                if(waypointInsertIndex >= 0)
                                {
                                    popup.AddItem<bool>(StringTable.Lookup(51101),
                                                        Constants.ImagesDir + StringTable.Lookup(48358),
                                                        false,
                                                        FlightPlan.Select_AddWaypoint);
                                }

                                popup.AddItem<bool>(StringTable.Lookup(228534),
                                                    Constants.ImagesDir + StringTable.Lookup(50338),
                                                    true,
                                                    FlightPlan.Select_AddWaypoint);

                                popup.AddItem<Waypoint>(StringTable.Lookup(50929),
                                                        Constants.ImagesDir + StringTable.Lookup(49442),
                                                        waypoint,
                                                        FlightPlan.Select_RemoveWaypoint);
                            }
                        }
                    }
                }
            }

            // strictSearch stays true only when the standard-radius search finds something; the
            // visibility pruning further down runs only on results from the relaxed search.
            bool strictSearch = true;
            _airportResults
                = NavDB.Find.AirportsByLocationWithExtension(_currentPopupCoordinate,
                                                             PixelCount.Standard,
                                                             999,
                                                             strictSearch);
            if(_airportResults.Count == 0)
            {
                //Relax search bounds - we want to show at least one closest airport 
                //  upon context menu selection.
                strictSearch = false;
                // The Far-radius search replaces the empty list, so everything below sees the
                // relaxed results.
                _airportResults
                    = NavDB.Find.AirportsByLocationWithExtension(_currentPopupCoordinate,
                                                                 PixelCount.Far,
                                                                 999,
                                                                 strictSearch);
            }

            // The two narrowing steps exclude each other: while fuel prices are shown, the
            // airport-waypoint narrowing is skipped even when an airport waypoint was clicked.
            if(FBO.FuelPriceLayer.ShowFuelPrices)
            {
                FilterAirportsDisplayedForFuelPriceValues(_airportResults);
            }
            //If the user clicked on a waypoint for an airport (not a fix/navaid waypoint), only look for airports at that location.
            else if(waypoint != null && waypoint.Type == Waypoint.WaypointType.Airport && waypoint.HasAssociatedAirport)
            {
                // If TypeInfo is not airport waypoint info, the cast yields null and the result
                // list is left as it is.
                var waypointInfo = waypoint.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;

                if(waypointInfo != null)
                {
                    string targetCode = (String)waypointInfo.Airport.AirportCode;
                    Airport.Header ap = waypointInfo.Airport;
                    string apICAO = ap.MoreInfo.ICAO_Code;

                    // A result matches on the waypoint airport's code or on its ICAO code; the
                    // first match replaces the whole list with that one result, and with no match
                    // the list is kept unchanged.
                    for(int i = 0; i < _airportResults.Count; i++)
                    {
                        Airport.SearchResult res = _airportResults[i];

                        if((String)res.Airport.AirportCode == targetCode ||
                           (String)res.Airport.AirportCode == apICAO)
                        {
                            _airportResults.Clear();
                            _airportResults.Add(res);

                            break;
                        }
                    }
                }
            }

            // Only relaxed results with more than three entries are pruned, walking backwards so
            // RemoveAt never shifts an entry not yet visited. Pruning stops once three remain:
            // with six results whose last three are not visible, those three go and the loop ends.
            // If every airport is visible, the list keeps all its entries.
            if(!strictSearch && _airportResults.Count > 3)
            {
                //run backwards to remove airports from the list
                for(int i = _airportResults.Count - 1; i >= 0; i--)
                {
                    if(!AirportLayer.IsAirportVisible((String)_airportResults[i].Airport.AirportCode))
                    {
                        _airportResults.RemoveAt(i);

                        if(_airportResults.Count <= 3)
                        {
                            break;
                        }
                    }
                }
            }

            // hasRealview is passed by reference to every chart check and is not reset between
            // airports, so whatever one check sets it to carries into the next.
            List<Airport.SearchResult> airportsWithCharts = new List<Airport.SearchResult>();
            bool hasDataAccess = SubscriptionManager.Instance.HasDataAccess;
            bool hasRealview = false;

            foreach(Airport.SearchResult res in _airportResults)
            {
                bool chartsExist = Charts.AirportCharts.DoChartsExistForAirport((String)res.Airport.AirportCode,
                                                                                res.Airport.State,
                                                                                Constants.AptDiagramsDir,
                                                                                StringTable.Lookup(43891),
                                                                                ref hasRealview);

                // The plates directory is tried only when no diagram was found and the
                // subscription grants data access.
                if(!chartsExist && hasDataAccess)
                {
                    chartsExist = Charts.AirportCharts.DoChartsExistForAirport((String)res.Airport.AirportCode,
                                                                               res.Airport.State,
                                                                               Constants.PlatesDir,
                                                                               //Using wildcard, not extension
                                                                               String.Empty,
                                                                               ref hasRealview);
                }

                if(chartsExist)
                {
                    airportsWithCharts.Add(res);
                }
            }

            // The first result stands for the clicked airport in the image item below.
            if(_airportResults.Count > 0)
            {
                Airport.Header clickedAirport = Airport.Header.Null;
                clickedAirport = _airportResults[0].Airport;

                // When the airport-image layer is present, the image index for that airport is
                // fetched through ImageLayer.GetCondoFile before the item is added.
                if((ImageLayer)AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.AirportImages) != null)
                {
                    ImageLayer.GetCondoFile(clickedAirport);
                }

                // A single valid result gets an item labelled with its code and passes the code
                // string. Otherwise the item passes the whole list and
                // PromptUserForNearestAirportImageToShow later works from _airportResults.
                if(_airportResults.Count == 1 && clickedAirport.IsValid)
                {
                    popup.AddItem<string>(StringTable.Lookup(228494) + (String)clickedAirport.AirportCode + StringTable.Lookup(36853),
                                          Constants.ImagesDir + StringTable.Lookup(43437),
                                          clickedAirport.AirportCode.StringValue,
                                          Select_AirportImage_View);
                }
                else
                {
                    popup.AddItem<List<Airport.SearchResult>>(StringTable.Lookup(228580),
                                                              Constants.ImagesDir + StringTable.Lookup(43437),
                                                              _airportResults,
                                                              PromptUserForNearestAirportImageToShow);
                }
            }

            // The airspace query runs here only to decide whether to show the item;
            // ShowAirspaceInformationPopup runs it again when the item is picked.
            if(GetAirspacesPopupShouldShow(_currentPopupCoordinate).Count > 0)
            {
                popup.AddItem(StringTable.Lookup(35766),
                              Constants.ImagesDir + StringTable.Lookup(228600),
                              ShowAirspaceInformationPopup);
            }

            // The chart item appears when any airport has charts or hasRealview was set. The label
            // prefix depends on data access. With exactly one charted airport, its code is in the
            // label and Select_SpecificChart gets a one-entry list.
            if(airportsWithCharts.Count > 0 || hasRealview)
            {
                string chartsText = SubscriptionManager.Instance.HasDataAccess
                                    ? StringTable.Lookup(228552)
                                    : StringTable.Lookup(44669);

                if(airportsWithCharts.Count == 1)
                {
                    popup.AddItem<List<Airport.SearchResult>>(chartsText + StringTable.Lookup(48355)
                                                                  + (String)airportsWithCharts[0].Airport.AirportCode
                                                                  + StringTable.Lookup(36853),
                                                              Constants.ImagesDir + StringTable.Lookup(44726),
                                                              airportsWithCharts,
                                                              Select_SpecificChart);
                }
                else
                {
                    if(airportsWithCharts.Count == 0)
                    {
                        // With no charted airport (only hasRealview set), the tag becomes null, so
                        // Select_SpecificChart takes its nearby-airport path with a null list.
                        airportsWithCharts = null;
                    }

                    popup.AddItem<List<Airport.SearchResult>>(chartsText,
                                                              Constants.ImagesDir + StringTable.Lookup(44726),
                                                              airportsWithCharts,
                                                              Select_SpecificChart);
                }
            }

            if(isWeatherShown)
            {
                // The NEXRAD loop item needs at least one image and no radar occlusion.
                NexradLayer nexrad = (NexradLayer)AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.Nexrad);

                if(nexrad.NumberOfImages >= 1 && !nexrad.IsOccludedByRadar)
                {
                    popup.AddItem(StringTable.Lookup(173931),
                                  Constants.ImagesDir + StringTable.Lookup(228352),
                                  SelectWeatherOnClick);
                }
            }

            // Traffic drawn within the standard pixel distance of the click, nearest first; an
            // empty list means no traffic item.
            List<TrafficReport> trafficReports = GetAdsbPopupShouldShow(_currentPopupPoint);

            if(trafficReports.Count > 0)
            {
                popup.AddItem<List<TrafficReport>>(StringTable.Lookup(228570),
                                                   Constants.ImagesDir + StringTable.Lookup(229166),
                                                   trafficReports,
                                                   ShowTrafficReports);
            }

            // The runway item's label names the airport when there is one result; both labels use
            // PromptUserForAirportRunwaysToShow, which reads _airportResults.
            if(_airportResults.Count > 0)
            {
                if(_airportResults.Count == 1)
                {
                    popup.AddItem(StringTable.Lookup(229183) + (String)_airportResults[0].Airport.AirportCode + StringTable.Lookup(36853),
                                  Constants.ImagesDir + StringTable.Lookup(229137),
                                  PromptUserForAirportRunwaysToShow);
                }
                else
                {
                    popup.AddItem(StringTable.Lookup(229216),
                                  Constants.ImagesDir + StringTable.Lookup(229137),
                                  PromptUserForAirportRunwaysToShow);
                }
            }

            if(marker != null)
            {
                // A marker whose UniqueName differs from this looked-up name gets a remove item; a
                // marker with that name, like a click with no marker, gets the add-marker item
                // instead.
                if(marker.UniqueName != StringTable.Lookup(47566))
                {
                    popup.AddItem<Marker>(StringTable.Lookup(229186),
                                          Constants.ImagesDir + StringTable.Lookup(177818),
                                          marker,
                                          FlightPlan.Menu_RemoveMarker);
                }
                else
                {
                    popup.AddItem(StringTable.Lookup(229233),
                                  Constants.ImagesDir + StringTable.Lookup(177818),
                                  FlightPlan.Menu_AddMarker);
                }
            }
            else
            {
                popup.AddItem(StringTable.Lookup(229233),
                              Constants.ImagesDir + StringTable.Lookup(177818),
                              FlightPlan.Menu_AddMarker);
            }

            CustomLocation loc = null;

            // The custom-location search radius is 12 pixels plus the standard pixel count,
            // converted to feet at this coordinate. If the standard count were 20 and a pixel
            // spanned 50 ft, that gives 32 × 50 = 1,600 ft.
            if(AppState.AppSettings.AreCustomLocationsShown)
            {
                int customLocationMinDisplayRadius = 12 + PixelCount.Standard.Value;

                Distance distancePerPixel = AppState.Map.Projection.Map.ApproxDistancePerPixelX(coord);
                Distance customLocationSearchRadius
                    = Distance.FromFeet(customLocationMinDisplayRadius * distancePerPixel.Feet);
                loc = CustomLocation.Controller.Instance
                                    .FindClosestInRangeVisible(coord, customLocationSearchRadius);
            }

            // A nearby visible location is passed as the tag, so the editor opens on it; otherwise
            // the item carries no tag and the editor opens with a null location.
            if(loc != null)
            {
                popup.AddItem<CustomLocation>(StringTable.Lookup(229205) + loc.Name + StringTable.Lookup(43839),
                                              Constants.ImagesDir + StringTable.Lookup(50245),
                                              loc,
                                              Menu_CreateCustomLocation);
            }
            else
            {
                popup.AddItem(StringTable.Lookup(49212),
                              Constants.ImagesDir + StringTable.Lookup(50245),
                              Menu_CreateCustomLocation);
            }

            if(!isWeatherShown)
            {
                popup.AddItem(StringTable.Lookup(228396),
                              Constants.ImagesDir + StringTable.Lookup(228352),
                              Menu_WhatsHere);
            }

            // The obstruction item shows how many obstructions were found at the click.
            List<Obstruction> obstructions = Obstruction.Layer.FindObstructionsAtMapLocation(_currentPopupCoordinate);

            if(obstructions.Count > 0)
            {
                popup.AddItem(StringTable.Lookup(229212) + obstructions.Count + StringTable.Lookup(36248),
                              Constants.ImagesDir + StringTable.Lookup(229302),
                              Obstruction_List_Details);
            }

            if(isWeatherShown)
            {
                // The radar item switches between stop and animate by the static IsAnimatingNow
                // flag, and appears only when the layer reports it can animate.
                Radar.MapLayer radar = (Radar.MapLayer)AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.Radar);

                if(radar.CanAnimate())
                {
                    if(Radar.MapLayer.IsAnimatingNow)
                    {
                        popup.AddItem(StringTable.Lookup(229258),
                                      Constants.ImagesDir + StringTable.Lookup(228352),
                                      StopRadarAnimation);
                    }
                    else
                    {
                        popup.AddItem(StringTable.Lookup(229279),
                                      Constants.ImagesDir + StringTable.Lookup(228352),
                                      AnimateRadar);
                    }
                }
            }

            popup.AddItem(StringTable.Lookup(229357),
                          popup.ForwardImgPath,
                          Menu_MoreOptions);

            // The Closed handler is attached before Show, so closing this menu resumes map
            // tracking mode.
            popup.Closed += Popup_Closed;
            popup.Show();
        }

        /// <summary>
        /// Writes the check state to the waypoint. If the waypoint was already a landing location
        /// the popup closes. Checking it on a non-landing waypoint first makes it a landing
        /// location, then closes the popup. Unchecking a non-landing waypoint leaves the popup
        /// open. Every path then sets the full-analysis flag, updates the route data and raises an
        /// Edited change event carrying the waypoint.
        /// </summary>
        private void ChangeFuelStopValue(ToggleImageButton control)
        {
            // Data was set to the waypoint when the control was built in PopupContextOptions.
            Waypoint waypoint = control.Data as Waypoint;
            waypoint.IsFuelStop = control.IsChecked;

            if(waypoint.IsTakeOffLocation)
            {
                PopupMenu.CloseActiveInstance();
            }
            else if(control.IsChecked)
            {
                waypoint.IsTakeOffLocation = true;
                PopupMenu.CloseActiveInstance();
            }

            waypoint.Route.DoFullAnalysisNextTime = true;
            waypoint.Route.UpdateRouteData();
            waypoint.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
        }

        /// <summary>
        /// Opens the location view for the clicked coordinate; the point and tag are not used.
        /// </summary>
        private void Menu_MoreOptions(Coordinate coord, Point point, object tag)
        {
            AppServices.AppSettings.ShowLocation(coord, null, false);
        }

        /// <summary>
        /// Static so it holds no instance state; the null check covers a close that happens when
        /// there is no map.
        /// </summary>
        private static void Popup_Closed(object sender, EventArgs e)
        {
            if(AppState.Map != null)
            {
                AppState.Map.OnResumeTrackingMode();
            }
        }

        /// <summary>
        /// Keeps only the first result, in list order, whose code matches a price shown in the
        /// rendered area. The list is cleared and refilled with that result, then the method
        /// returns. For results [A, B, C] with prices shown for B and C, the list becomes [B]. With
        /// no match, no price layer instance, or prices hidden, the list is left unchanged.
        /// </summary>
        private void FilterAirportsDisplayedForFuelPriceValues(List<Airport.SearchResult> resultsToFilter)
        {
            if(FBO.FuelPriceLayer.ShowFuelPrices)
            {
                if(FBO.FuelPriceLayer.Instance != null)
                {
                    for(int i = 0; i < resultsToFilter.Count; i++)
                    {
                        Airport.SearchResult result = resultsToFilter[i];
                        // The airport code is packed into a uint so it can be compared with each
                        // displayed price's _AirportID.
                        uint apID = NavDB.StaticString.ConvertString4ToUint32(result.Airport.AirportCode);

                        foreach(FBO.DisplayedPrice dp in FBO.FuelPriceLayer.Instance.DisplayedPricesInRenderedArea)
                        {
                            if(apID == dp._AirportID)
                            {
                                resultsToFilter.Clear();
                                resultsToFilter.Add(result);

                                return;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Queries a bounding rectangle around the click, first in the clickable SUAS layer when
        /// SUAS is shown, then in the airspace layers if that gave nothing. The nested results are
        /// flattened and any shape with no part containing the click is dropped. A shape is kept as
        /// soon as one of its parts contains the point.
        /// </summary>
        private List<MetaDataResult> GetAirspacesPopupShouldShow(Coordinate mapCoordinateClicked)
        {
            GeoRectangle boundaries = AppState.Map.CurrentMap.FindBoundingRectangle(mapCoordinateClicked);
            MetaDataResult.ListSet resultList = null;

            if(MET.Suas.ShowOnMap)
            {
                resultList = AppState.Map.GetMetaData(boundaries,
                                                      false,
                                                      MET.ActiveSuas.ClickableLayer);
            }

            if(resultList == null ||
               resultList.GetResultCount() == 0)
            {
                resultList = AppState.Map.GetMetaData(boundaries,
                                                      false,
                                                      Map.VectorLayer.AirspaceLayers);
            }

            List<MetaDataResult> flatList = new List<MetaDataResult>(resultList.ToFlatList());

            //Remove any airspaces that didn't actually include the
            //point at which the click was registered.
            for(int i = flatList.Count - 1; i >= 0; i--)
            {
                GeoShape shape = flatList[i].Shape;
                bool isWithin = false;

                foreach(GeoShape.Part s in shape.Parts)
                {
                    // Each part's bounding rectangle is built from that part's own points and
                    // passed with them to the containment test.
                    GeoRectangle partRect = new GeoRectangle(s.Points);

                    if(GeoPoly.ContainsCoordinate(mapCoordinateClicked, partRect, s.Points))
                    {
                        isWithin = true;
                        break;
                    }
                }

                if(!isWithin)
                {
                    flatList.RemoveAt(i);
                }
            }

            return flatList;
        }

        /// <summary>
        /// Collects every tracked target whose last drawn screen position is within the standard
        /// pixel count of the click, records that pixel distance on the report, and sorts ascending
        /// by it. The distance is truncated to an int, so 14.9 pixels counts as 14. The returned
        /// list is never null and is empty when there is no active device or no traffic.
        /// </summary>
        private List<TrafficReport> GetAdsbPopupShouldShow(Point clickedPoint)
        {
            List<TrafficReport> reports = new List<TrafficReport>();
            AdsbDevice trafficSource = AdsbDevice.ActiveInstance;

            if(trafficSource != null && trafficSource.Traffic.Count > 0)
            {
                int maxPixels = PixelCount.Standard.Value;

                // The traffic dictionary is iterated only while the lock is held; sorting happens
                // after the lock is released, on the local list.
                Lock.Execute(trafficSource.Traffic,
                             StringTable.Lookup(93870),
                             delegate()
                             {
                                 foreach(KeyValuePair<uint, TrafficReport> pair in trafficSource.Traffic)
                                 {
                                     int pixelsFromClickPoint = (int) MathUtil.FindPointDistance(clickedPoint,
                                                                                                 pair.Value.LastRenderedScreenPosition);

                                     if(pixelsFromClickPoint <= maxPixels)
                                     {
                                         TrafficReport r = pair.Value;
                                         // The distance is written onto the shared report object
                                         // itself, which TrafficDistanceComparer then sorts by.
                                         r.PixelsFromClickPoint = pixelsFromClickPoint;
                                         reports.Add(r);
                                     }
                                 }
                             });

                reports.Sort(TrafficDistanceComparer.Instance);
            }

            return reports;
        }

        /// <summary>
        /// Recomputes each report's distance from the current position, builds one text block for
        /// all reports, and asks with a Yes/No dialog. Only the No button, labelled track or
        /// untrack for the first report, continues. The first report is the one acted on; from
        /// GetAdsbPopupShouldShow it is the nearest to the click. Untracking needs no confirmation;
        /// starting to track asks again with OK/Cancel, and any answer other than OK leaves it
        /// unchanged.
        /// </summary>
        public static void ShowTrafficReports(Coordinate geoPoint, Point point, List<TrafficReport> trafficReports)
        {
            if(trafficReports.Count <= 0)
            {
                return;
            }

            StringBuilder outputText = new StringBuilder();
            Coordinate here = AppState.StateStore.CurrentLocation;

            foreach(TrafficReport r in trafficReports)
            {
                // Overwrites the report's stored distance with one measured from the current
                // location at display time.
                r.Distance = Utilities.Geo.FindDistance(r.Location, here, false);
                AddTrafficAlertText(r, outputText);
                outputText.AppendLine();
            }

            TrafficReport primaryReport = trafficReports[0];
            string buttonText = primaryReport.IsBeingTracked ? StringTable.Lookup(229328)
                                                             : StringTable.Lookup(229313);

            // Any result other than No, including closing the dialog, returns with tracking
            // unchanged.
            if(iMessageBox.ShowModal(null,
                                     outputText.ToString(),
                                     StringTable.Lookup(229342),
                                     iMessageBox.Buttons.YesNo,
                                     StringTable.Lookup(59037),
                                     buttonText) != iDialogResult.No)
            {
                return;
            }

            bool trackTraffic = true;

            if(!primaryReport.IsBeingTracked)
            {
                string trackTrafficMessage = StringTable.Lookup(169368) + primaryReport.CallSign
                                             + StringTable.Lookup(169456);
                trackTraffic = iMessageBox.ShowModal(null,
                                                     trackTrafficMessage,
                                                     StringTable.Lookup(169006),
                                                     iMessageBox.Buttons.OKCancel) == iDialogResult.OK;
            }

            if(trackTraffic)
            {
                primaryReport.IsBeingTracked = !primaryReport.IsBeingTracked;
            }
        }

        /// <summary>
        /// Appends one target's description: an optional tracked prefix, the call sign or a
        /// fallback when empty, the clock position, distance, altitude or a fallback text, and
        /// heading. Optional speed and vertical speed follow, then emergency and emitter lines only
        /// when those enum values are nonzero. Each target's block ends in a line break from the
        /// vertical-speed branch.
        /// </summary>
        public static void AddTrafficAlertText(TrafficReport report, StringBuilder text)
        {
            string trafficId = String.IsNullOrEmpty(report.CallSign)
                               ? StringTable.Lookup(228909)
                               : report.CallSign;
            Distance distance;
            Angle courseFromHere;
            Utilities.Geo.FindDistanceCourse(AppState.StateStore.CurrentLocation,
                                             report.Location,
                                             out distance,
                                             out courseFromHere);
            Angle nowHeading = AppState.StateStore.CurrentCourse;
            // Subtracting the current course makes the bearing relative to the nose: traffic at
            // 090 while flying 060 gives 30 degrees before conversion to a clock hour.
            courseFromHere -= nowHeading;

            if(report.IsBeingTracked)
            {
                text.Append(StringTable.Lookup(228919));
            }

            text.Append(StringTable.Lookup(228866));
            text.AppendLine(trafficId);
            text.Append(StringTable.Lookup(12640));
            text.Append(courseFromHere.ToClockHour());
            text.Append(StringTable.Lookup(36245));
            text.Append(distance.ToString());
            text.Append(StringTable.Lookup(36245));

            Altitude altitude = report.Altitude;

            if(altitude.IsValid)
            {
                text.AppendLine(report.Altitude.ToString());
            }
            else
            {
                text.AppendLine(StringTable.Lookup(228877));
            }

            text.Append(StringTable.Lookup(228885) + report.Heading.Degrees360.ToString()
                        + StringTable.Lookup(13961));

            if(report.IsHorizontalVelocityAvailable)
            {
                text.Append(StringTable.Lookup(121931)
                            + report.HorizontalVelocityKnots.ToString(StringTable.Lookup(169054))
                            + StringTable.Lookup(228962));
            }

            if(report.IsVerticalVelocityAvailable)
            {
                // Direction is judged from the signed value and magnitude from its absolute value:
                // −320 fpm gives 320 and takes the negative branch, while anything under 50 either
                // way takes the last branch.
                int fpm = Math.Abs(report.VerticalVelocityFeetPerMinute.FPM);

                if(fpm >= 50)
                {
                    if(report.VerticalVelocityFeetPerMinute.FPM < 0)
                    {
                        text.AppendLine(StringTable.Lookup(228984) + fpm.ToString()
                                        + StringTable.Lookup(122551));
                    }
                    else
                    {
                        text.AppendLine(StringTable.Lookup(228934) + fpm.ToString()
                                        + StringTable.Lookup(122551));
                    }
                }
                else
                {
                    text.AppendLine(StringTable.Lookup(228969));
                }
            }
            else
            {
                text.AppendLine();
            }

            if((int) report.EmergencyPriorityCode != 0)
            {
                text.AppendLine(StringTable.Lookup(228946) + report.EmergencyPriorityCode.ToString());
            }

            if((int) report.EmitterCategory != 0)
            {
                text.AppendLine(StringTable.Lookup(229030) + report.EmitterCategory.ToString());
            }
        }

        /// <summary>
        /// Does nothing if foundChart is already set, so when calls are chained the earlier call's
        /// match wins. Otherwise it takes the first pinned plate whose airport code matches; with
        /// requireDiagram it skips plates without georeference info. foundChart stays null if
        /// nothing matches.
        /// </summary>
        private void FindNearbyViewOnlyChart(Airport.Header airport,
                                             bool requireDiagram,
                                             ref Charts.FileSet foundChart)
        {
            if(foundChart != null)
            {   //Don't do a search we don't need to
                return;
            }

            foreach(Charts.FileSet chart in Charts.Controller.PlateOverlay.PinnedPlates)
            {
                if(chart.AirportCode == (String)airport.AirportCode)
                {
                    if(requireDiagram)
                    {   //All we care about is diagrams, not regular approach plates.
                        if(chart.HasGeorefInfo == false)
                        {
                            continue;
                        }
                    }

                    foundChart = chart;

                    break;
                }
            }
        }

        /// <summary>
        /// With exactly one airport, when no plate is showing or the shown plate is for that
        /// airport, it first looks for a pinned georeferenced chart, then any pinned chart. It
        /// jumps to the chart found if its name differs from the current chart's; otherwise it
        /// opens the airport's plate list. A null or multi-entry list opens the nearby-airport
        /// selection with no airport given.
        /// </summary>
        private void Select_SpecificChart(Coordinate coordinate, Point point, object tag)
        {
            List<Airport.SearchResult> results = tag as List<Airport.SearchResult>;

            if(results != null && results.Count == 1)
            {
                Airport.Header newAirport = results[0].Airport;
                Charts.Controller controller = Charts.Controller.PlateOverlay;

                if(controller.Layer.IsShowingPlate == false ||
                   (String)controller.CurrentChart.Airport.AirportCode == (String)newAirport.AirportCode)
                {
                    Charts.FileSet nearbyChart = null;

                    // The diagram-only search runs first; the second call searches any pinned
                    // chart only when the first found none.
                    FindNearbyViewOnlyChart(newAirport, true, ref nearbyChart);
                    FindNearbyViewOnlyChart(newAirport, false, ref nearbyChart);

                    if(nearbyChart != null)
                    {
                        // If the found chart is the one already shown, control falls through to
                        // the plate list instead of jumping.
                        if(controller.CurrentChart.NiceName != nearbyChart.NiceName)
                        {
                            //Jump to the closest viewable chart
                            Charts.Controller.SetMapModeToChart(nearbyChart);

                            return;
                        }
                    }
                }

                Charts.Menu.SelectPlatesForAirport_View(coordinate, point, newAirport);

                return;
            }

            Charts.Menu.SelectNearbyAirport(Airport.Header.Null, results, true);
        }

        /// <summary>
        /// Looks the airport up again by its code string from the menu tag and shows its image.
        /// </summary>
        private void Select_AirportImage_View(Coordinate c, Point p, string airportCode)
        {
            Airport.Header airport = NavDB.Find.AirportByCode(airportCode);
            AppServices.AppSettings.ShowAirportImage(airport);
        }

        /// <summary>
        /// Bound to each entry of the list built in PromptUserForAirportImageToShow, with the
        /// entry's airport code as the tag.
        /// </summary>
        private void Select_RealviewAirport_View(Coordinate c1, Point p1, string airportCode)
        {
            ShowRealviewAirport(airportCode);
        }

        /// <summary>
        /// Runs its own Far-radius search instead of using _airportResults, then drops, walking
        /// backwards, every airport with no image index or no files matching its lowercased code
        /// plus the looked-up suffix. An empty remainder shows a message; otherwise a menu lists
        /// the remaining airports by name, each passing its code on.
        /// </summary>
        private void PromptUserForAirportImageToShow(Coordinate geoCoord, Point point, object tag)
        {
            List<Airport.SearchResult> results = NavDB.Find.AirportsByLocation(geoCoord, PixelCount.Far, 99);
            ImageLayer imgLyr = AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.AirportImages)
                                    as ImageLayer;

            if(results == null || imgLyr == null)
            {
                return;
            }

            for(int i = results.Count - 1; i >= 0; i--)
            {
                Airport.SearchResult r = results[i];
                CondoFile.SearchableIndex condo = ImageLayer.GetCondoFile(r.Airport);

                if(condo == null ||
                   condo.GetFileList(r.Airport.AirportCode.ToLower() + StringTable.Lookup(54255)).Count <= 0)
                {
                    results.RemoveAt(i);
                }
            }

            if(results.Count == 0)
            {
                iMessageBox.ShowModal(null,
                                      StringTable.Lookup(229052),
                                      StringTable.Lookup(229105),
                                      iMessageBox.Buttons.OK);
            }
            else
            {
                PopupMenu popup = new PopupMenu(StringTable.Lookup(229067), geoCoord, point, AppState.MainForm);

                foreach(Airport.SearchResult result in results)
                {
                    popup.AddItem<string>((String)result.Airport.AirportName,
                                          Constants.ImagesDir + StringTable.Lookup(229085),
                                          result.Airport.AirportCode.StringValue,
                                          Select_RealviewAirport_View);
                }

                popup.Show();
            }
        }

        /// <summary>
        /// A valid airport gets its georeferenced diagram set; an unknown code shows a message with
        /// the code appended.
        /// </summary>
        public static void ShowRealviewAirport(string airportCode)
        {
            Airport.Header airport = NavDB.Find.AirportByCode(airportCode);

            if(airport.IsValid)
            {
                Charts.Controller.GeoDiagramOverlay.SetDiagramChart(airport, true);

                return;
            }

            iMessageBox.ShowModal(null,
                                  StringTable.Lookup(227624) + airportCode,
                                  StringTable.Lookup(43621),
                                  iMessageBox.Buttons.OK);
        }

        /// <summary>
        /// Works from the list stored by the last PopupContextOptions call; the tag is not read. An
        /// empty or null list shows a message, a single airport shows its image at once, and
        /// several open a submenu with one entry per airport.
        /// </summary>
        private void PromptUserForNearestAirportImageToShow(Coordinate geoCoord, Point point, object tag)
        {
            if(_airportResults == null ||
               _airportResults.Count == 0)
            {
                iMessageBox.Show(AppState.MainForm,
                                 StringTable.Lookup(227644),
                                 StringTable.Lookup(227644),
                                 iMessageBox.Buttons.OK,
                                 iMessageBox.Location.Center);

                return;
            }

            if(_airportResults.Count == 1)
            {
                AppServices.AppSettings.ShowAirportImage(_airportResults[0].Airport);

                return;
            }

            PopupMenu popup = new PopupMenu(StringTable.Lookup(163459), geoCoord, point, AppState.MainForm);

            foreach(Airport.SearchResult result in _airportResults)
            {
                popup.AddItem<Airport.SearchResult>(StringTable.Lookup(36769) + (String)result.Airport.AirportCode
                                                        + StringTable.Lookup(36771) + (String)result.Airport.AirportName,
                                                    Constants.ImagesDir + StringTable.Lookup(228600),
                                                    result,
                                                    Select_Airport_Selected_View);
            }

            popup.Show();
        }

        /// <summary>
        /// Same pattern as the nearest-image prompt over _airportResults: a message when empty, the
        /// runway submenu directly for one airport, and a chooser when there are several.
        /// </summary>
        private void PromptUserForAirportRunwaysToShow(Coordinate geoCoord, Point point, object tag)
        {
            if(_airportResults == null ||
               _airportResults.Count == 0)
            {
                iMessageBox.Show(AppState.MainForm,
                                 StringTable.Lookup(227644),
                                 StringTable.Lookup(227644),
                                 iMessageBox.Buttons.OK,
                                 iMessageBox.Location.Center);

                return;
            }

            if(_airportResults.Count == 1)
            {
                Select_AirportRunways_View(geoCoord, point, _airportResults[0]);

                return;
            }

            PopupMenu popup = new PopupMenu(StringTable.Lookup(227598), geoCoord, point, AppState.MainForm);

            foreach(Airport.SearchResult result in _airportResults)
            {
                popup.AddItem<Airport.SearchResult>(StringTable.Lookup(36769) + (String)result.Airport.AirportCode
                                                        + StringTable.Lookup(36771) + (String)result.Airport.AirportName,
                                                    Constants.ImagesDir + StringTable.Lookup(228600),
                                                    result,
                                                    Select_AirportRunways_View);
            }

            popup.Show();
        }

        /// <summary>
        /// Remembers the airport, completes its runway data if needed, and builds the runway
        /// submenu. The first item clears this airport's extended runways when the layer holds any
        /// of them, otherwise it shows them all. Then each runway adds two checkable items, one per
        /// direction, labelled with that end's ID; the check image reflects whether the layer holds
        /// that direction.
        /// </summary>
        private void Select_AirportRunways_View(Coordinate coordinate, Point point, Airport.SearchResult r)
        {
            _currentAirportSelection = r;

            PopupMenu popup = new PopupMenu(StringTable.Lookup(49168) + (String) r.Airport.AirportCode + StringTable.Lookup(36853),
                                            coordinate,
                                            point,
                                            AppState.MainForm);
            Airport.Details d = r.Airport.MoreInfo;
            d.CompleteRunwaysIfNecessary();

            if(AppState.Map.ExtendedRunwayLayer.Contains((String) r.Airport.AirportCode))
            {
                popup.AddItem<string>(StringTable.Lookup(49251),
                                      StringTable.Lookup(55080),
                                      r.Airport.AirportCode.StringValue,
                                      Select_ClearRunways);
            }
            else
            {
                popup.AddItem<string, List<AirportRunway>>(StringTable.Lookup(49260),
                                                           StringTable.Lookup(49476),
                                                           d.AirportCode,
                                                           d.Runways,
                                                           Select_ShowAllRunways);
            }

            ExtendedRunwayLayer runwayLayer = AppState.Map.ExtendedRunwayLayer;

            foreach(AirportRunway rw in d.Runways)
            {
                bool isRunwayDisplayed = runwayLayer.Contains(rw, AirportRunway.RunwayDirection.BaseToReciprocal);

                popup.AddItem<AirportRunway, AirportRunway.RunwayDirection>(rw.BaseEnd.ID,
                                                                            popup.CheckImage(isRunwayDisplayed),
                                                                            rw,
                                                                            AirportRunway.RunwayDirection.BaseToReciprocal,
                                                                            Select_ToggleRunwayDirection);

                isRunwayDisplayed = runwayLayer.Contains(rw, AirportRunway.RunwayDirection.ReciprocalToBase);

                popup.AddItem<AirportRunway, AirportRunway.RunwayDirection>(rw.ReciprocalEnd.ID,
                                                                            popup.CheckImage(isRunwayDisplayed),
                                                                            rw,
                                                                            AirportRunway.RunwayDirection.ReciprocalToBase,
                                                                            Select_ToggleRunwayDirection);
            }

            popup.Show();
        }

        /// <summary>
        /// Picks the runway direction that matches d, toggles it on the layer, marks the map
        /// changed, then rebuilds the submenu for _currentAirportSelection at the same place so the
        /// check marks show the new state.
        /// </summary>
        private void Select_ToggleRunwayDirection(Coordinate c,
                                                  Point p,
                                                  AirportRunway rw,
                                                  AirportRunway.RunwayDirection d)
        {
            AirportRunway.DirectionalRunway dr
                = d == AirportRunway.RunwayDirection.BaseToReciprocal ? rw.BaseDirection : rw.ReciprocalDirection;

            AppState.Map.ExtendedRunwayLayer.ToggleRunway(dr);
            AppState.Map.SetMapChanged(StringTable.Lookup(49220));
            Select_AirportRunways_View(c, p, _currentAirportSelection);
        }

        /// <summary>
        /// Clears the airport's runways first, so the additions below do not stack on earlier ones,
        /// then adds both directions of every runway.
        /// </summary>
        private void Select_ShowAllRunways(Coordinate c, Point p, string airport, List<AirportRunway> runways)
        {
            AppState.Map.ExtendedRunwayLayer.ClearRunways(airport);

            foreach(AirportRunway rw in runways)
            {
                AppState.Map.ExtendedRunwayLayer.AddRunway(rw.BaseDirection);
                AppState.Map.ExtendedRunwayLayer.AddRunway(rw.ReciprocalDirection);
            }

            AppState.Map.SetMapChanged(StringTable.Lookup(49241));
        }

        private void Select_ClearRunways(Coordinate c, Point p, string airport)
        {
            AppState.Map.ExtendedRunwayLayer.ClearRunways(airport);
            AppState.Map.SetMapChanged(StringTable.Lookup(49320));
        }

        /// <summary>
        /// Repeats the airspace query for the click and groups named shapes by comparable name plus
        /// layer; shapes with an empty name are left out. The groups go to the details view. If
        /// every result was unnamed, an empty group collection is passed. No results at all shows a
        /// message instead.
        /// </summary>
        private void ShowAirspaceInformationPopup(Coordinate a, Point b, object c)
        {
            List<MetaDataResult> results = GetAirspacesPopupShouldShow(a);

            if(results.Count > 0)
            {
                Dictionary<string, List<MetaDataResult>> airspaceTypeMap = new Dictionary<string, List<MetaDataResult>>();

                foreach(MetaDataResult result in results)
                {
                    GeoShape shape = result.Shape;

                    if(!String.IsNullOrEmpty(shape.Name))
                    {
                        // Because the layer is part of the key, boundaries with the same
                        // comparable name in different layers stay in separate groups.
                        string boundaryName = Airspace.DetermineComparableName(shape.IdName) + StringTable.Lookup(48355)
                                              + result.Layer.ToString() + StringTable.Lookup(36853);
                        List<MetaDataResult> resultsWithCurrentName;

                        if(!airspaceTypeMap.TryGetValue(boundaryName, out resultsWithCurrentName))
                        {
                            resultsWithCurrentName = new List<MetaDataResult>();

                            airspaceTypeMap.Add(boundaryName, resultsWithCurrentName);
                        }

                        resultsWithCurrentName.Add(result);
                    }
                }

                Airspace.ShowAirspaceDetails(a, b, airspaceTypeMap.Values);
            }
            else
            {
                iMessageBox.ShowModal(AppState.MainForm,
                                      StringTable.Lookup(227613),
                                      StringTable.Lookup(43358),
                                      iMessageBox.Buttons.OK);
            }
        }

        /// <summary>
        /// A No answer adds a waypoint with the flag true; any other result, including closing the
        /// dialog, removes using the given tag.
        /// </summary>
        public static void Select_AddRemoveWaypoint(Coordinate coord, Point point, object tag)
        {
            if(iMessageBox.ShowModal(null,
                                     StringTable.Lookup(227676),
                                     StringTable.Lookup(227780),
                                     iMessageBox.Buttons.YesNo,
                                     StringTable.Lookup(48193),
                                     StringTable.Lookup(50354)) == iDialogResult.No)
            {
                FlightPlan.Select_AddWaypoint(coord, point, true);
            }
            else
            {
                FlightPlan.Select_RemoveWaypoint(coord, point, tag);
            }
        }

        /// <summary>
        /// The tag must be a navaid search result; the direct cast throws for anything else. The
        /// marker is placed at the navaid's location with its name and DateTime.MaxValue as the
        /// last argument, then the map is marked changed.
        /// </summary>
        private void SelectMarker(Coordinate geoPoint, Point point, object tag)
        {
            NavDB.NavaidInfo.SearchResult navaid = (NavDB.NavaidInfo.SearchResult) tag;

            AppState.Map.MarkerLayer
                    .AddMarker(navaid.ObjectName,
                               StringTable.Lookup(6749),
                               navaid.ObjectLocation,
                               DateTime.MaxValue);
            AppState.Map.SetMapChanged(StringTable.Lookup(227804));
        }

        /// <summary>
        /// With exactly one NEXRAD image a message is shown and nothing animates; any other count
        /// starts animation.
        /// </summary>
        private void SelectWeatherOnClick(Coordinate coord, Point point, object tag)
        {
            NexradLayer mapLyr = (NexradLayer) AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.Nexrad);

            if(mapLyr.NumberOfImages == 1)
            {
                iMessageBox.ShowModal(null,
                                      StringTable.Lookup(227364),
                                      StringTable.Lookup(227517),
                                      iMessageBox.Buttons.OK);
                return;
            }

            mapLyr.Animate(9999);
        }

        /// <summary>
        /// Stops only when the static animation flag is set; otherwise it does nothing.
        /// </summary>
        private void StopRadarAnimation(Coordinate loc, Point pt, object tag)
        {
            Radar.MapLayer radar = (Radar.MapLayer) AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.Radar);

            if(Radar.MapLayer.IsAnimatingNow)
            {
                radar.StopAnimation();
            }
        }

        /// <summary>
        /// CanAnimate is checked again at pick time because the menu item was added when the menu
        /// was built; a false result shows a message instead of animating.
        /// </summary>
        private void AnimateRadar(Coordinate loc, Point pt, object tag)
        {
            Radar.MapLayer radar = (Radar.MapLayer) AppState.Map.GetVectorLayer(AviationMap.VectorLayerType.Radar);

            if(!radar.CanAnimate())
            {
                iMessageBox.ShowModal(null,
                                      StringTable.Lookup(227475),
                                      StringTable.Lookup(227517),
                                      iMessageBox.Buttons.OK);
                return;
            }

            radar.Animate(9999);
        }

        /// <summary>
        /// Opens the weather briefing for the clicked coordinate, passing the ADS-B hardware from
        /// the system initializer.
        /// </summary>
        private void Menu_WhatsHere(Coordinate c, Point p, object tag)
        {
            AppServices.AppSettings.ShowWeatherBriefing(AppState.MainForm, SystemInitializer.Instance.AdsbHardware, c);
        }

        private void Obstruction_List_Details(Coordinate c, Point p, object tag)
        {
            AppServices.AppSettings.ShowObstructionDetails(AppState.MainForm, c);
        }

        /// <summary>
        /// A tag that is not a CustomLocation, including null, gives a null location and the editor
        /// opens without one; a found location opens in the editor.
        /// </summary>
        public static void Menu_CreateCustomLocation(Coordinate coord, Point point, object tag)
        {
            CustomLocation location = tag as CustomLocation;
            
            AppServices.AppSettings.ShowCustomLocationEditor(AppState.MainForm,
                                                             coord,
                                                             location,
                                                             null,
                                                             false);
        }

        /// <summary>
        /// The tag must be an airport search result; the direct cast throws otherwise.
        /// </summary>
        private void Select_Airport_Selected_View(Coordinate c, Point p, object tag)
        {
            AppServices.AppSettings.ShowAirportImage(((Airport.SearchResult)tag).Airport);
        }

        /// <summary>
        /// Orders reports by ascending pixel distance from the click. List.Sort is not stable, so
        /// reports at equal distance may come out in any order.
        /// </summary>
        private class TrafficDistanceComparer : IComparer<TrafficReport>
        {
            public static TrafficDistanceComparer Instance = new TrafficDistanceComparer();

            public int Compare(TrafficReport x, TrafficReport y)
            {
                return x.PixelsFromClickPoint.CompareTo(y.PixelsFromClickPoint);
            }
        }
    }
}
