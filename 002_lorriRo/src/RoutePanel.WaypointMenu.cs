/*
 * Builds a context popup for a route waypoint and holds the handlers its items call.
 * ShowWaypointMenu picks items by checking whether the waypoint belongs to a path loaded to the
 * flight plan, whether it can land, its index and whether it ends the route. Each item carries the
 * waypoint or path as its passthru value to a handler. Edit handlers change the route or plan,
 * raise an Edited change event and call RefreshAfterPlanChange. Search handlers pass a callback to
 * NavDB.Find.ObjectsByText, and the results reach the plan later through that callback.
 */
using System;
using System.Drawing;
using lorriRo;
using lorriRo.Application;
using static lorriRo.Charts;
using static lorriRo.NavDB;
using static lorriRo.ArincDB;

partial class RoutePanel : FormBase
	{
	/// <summary>
	/// Adds items in stages: items for a loaded path's first waypoint, airway entry and exit items,
	/// landing, chart and fuel items for waypoints outside a loaded path, then altitude and
	/// fly-over items, then the items every waypoint gets. Menu order follows the order of these
	/// blocks.
	/// </summary>
	private void ShowWaypointMenu(
									lorriRo.Waypoint		theNearWaypoint)
		{
		Point clickedPointOnMap = lorriRo.Platform.Instance.MousePosition;
		PopupMenu menu = new PopupMenu(StringTable.Lookup(50317), lorriRo.Coordinate.Null, clickedPointOnMap, (lorriRo.IForm)this);

		// If there is a procedure at this waypoint that is loaded to the flight plan,
		// then put an option for this in the menu.

		ILoadedRoutePath loadedProcedure = theNearWaypoint.PathOwner;
		// A null path owner yields false, so every loaded-path branch below is skipped and the
		// landing and fuel branch runs instead.
		Boolean isMenuContextAndLoaded = (loadedProcedure != null) ? loadedProcedure.IsLoadedToFlightPlan : false;

		// Edit, unassign and reload items appear only on the path's first waypoint, so each loaded
		// path offers them once.
		if (isMenuContextAndLoaded && theNearWaypoint == loadedProcedure.FirstWaypoint)
			{
			// The two companion menu items for the wp, but only if the first wp in the
			// procedure.
			//
			Charts.Menu.ContextAirport = ((theNearWaypoint.ProcedureOwner != null) ? theNearWaypoint.ProcedureOwner.Airport.GetAssociatedAirport(true) : lorriRo.Airport.Header.Null);
			// Airways get no chart edit item; any other loaded path gets one, highlighted.
			if (!(loadedProcedure is Airway))
			  {
			  menu.AddItem(StringTable.Lookup(137404) + loadedProcedure.PathType, Charts.Menu.GetChartMenuIcon(loadedProcedure), loadedProcedure, Charts.Menu.SelectChartEdit);
			  menu.HighlightLastItem();
			  }

			// Unassign is added for airways and procedures alike; the label is the looked-up text
			// followed by the path type.
			menu.AddItem(StringTable.Lookup(137351) + loadedProcedure.PathType, lorriRo.Constants.ImagesDir + StringTable.Lookup(49304), loadedProcedure, UnassignRoutePath);
			if (loadedProcedure is Airway)
				{
				// Custom airways get a highlighted reload item; other airways get a different
				// label that calls the same ReloadAirway handler.
				if (loadedProcedure.IsCustomPath())
					{
                    menu.AddItem(StringTable.Lookup(137359), null, loadedProcedure as Airway, ReloadAirway);
                    menu.HighlightLastItem();
					}
				else
					{
                    menu.AddItem(StringTable.Lookup(137443), null, loadedProcedure as Airway, ReloadAirway);
                    }
				}
			// Not really for the waypoint, but it is convenient to put it here.
			ILoadedProcedure loadedProc = loadedProcedure as ILoadedProcedure;
			// Only paths that also implement ILoadedProcedure and count as customized get the
			// apply item.
			if (loadedProc != null)
				{
				if (IsCustomizedProcedure(loadedProc))
					{
					menu.AddItem(StringTable.Lookup(48377) + loadedProcedure.PathType, StringTable.Lookup(48331), loadedProc, ApplyProcedure);
					}
				}
			}

		// Unlike the block above, this applies to any waypoint of a loaded path, not just its
		// first.
		if (isMenuContextAndLoaded)
			{
			if (theNearWaypoint.AirwayOwner != null)
				{
				// Inside an airway, but not an end-point.
				Airway airway = theNearWaypoint.AirwayOwner;
				// Airway end points are skipped; an interior waypoint gets both a later-entry and
				// an earlier-exit item, each passing the waypoint to its handler.
				if (!(theNearWaypoint == airway.FirstWaypoint || theNearWaypoint == airway.LastWaypoint))
					{
					menu.AddItem(StringTable.Lookup(49354) + airway.ID + StringTable.Lookup(49362) + theNearWaypoint.ObjectShortName + StringTable.Lookup(43839), StringTable.Lookup(50816), theNearWaypoint, SetAirwayLaterEntry);
					menu.AddItem(StringTable.Lookup(49369) + airway.ID + StringTable.Lookup(49362) + theNearWaypoint.ObjectShortName + StringTable.Lookup(43839), StringTable.Lookup(50816), theNearWaypoint, SetAirwayEarlierExit);
					}
				}
			}

		// Landing, chart and fuel items are offered only for waypoints that are not part of a
		// loaded path.
		if (!isMenuContextAndLoaded)
			{
			if (theNearWaypoint.CanLandHere)
				{
				// Can this waypoint use this chart?
				if (SubscriptionManager.Instance.CanAccessData)
					{
					Airport.Header airport = theNearWaypoint.GetAssociatedAirport(true);
					if (airport.IsValid)
						{
						// If Create returns null or the waypoint has no airport info, no chart
						// item is added.
						lorriRo.Charts.AirportCharts availableCharts = lorriRo.Charts.AirportCharts.Create(airport.AirportCode, airport.State);
						Waypoint.WaypointTypeInfo.AirportWaypointInfo airportInfo = theNearWaypoint.AirportTypeInfo;
						if (availableCharts != null && airportInfo != null)
							{
							if (theNearWaypoint.IsAirportLanding)
								{
								Charts.Menu.ContextAirport = airport;
								Charts.Menu.ContextAirportWP = theNearWaypoint;

								// Check if these plates are available.
								int approachPlateCount = availableCharts.Approaches.Count > 0 && airportInfo.LoadedApproach == null && theNearWaypoint.CanProcedureBeLoaded(lorriRo.Charts.Type.Approach) ? 1 : 0;
								int starPlateCount = availableCharts.STARs.Count > 0 && airportInfo.LoadedArrival == null && theNearWaypoint.CanProcedureBeLoaded(lorriRo.Charts.Type.STAR) ? 1 : 0;
								int depPlateCount = availableCharts.Departures.Count > 0 && airportInfo.LoadedDeparture == null && theNearWaypoint.CanProcedureBeLoaded(lorriRo.Charts.Type.Departure) ? 1 : 0;

								// If there is only one plate, the 'specific type' is shown,
								// otherwise the 'more plates' selection.
								int plateCounts = approachPlateCount + starPlateCount + depPlateCount;
								// Example: approaches available and unloaded, a STAR already
								// loaded, no departures gives 1+0+0 = 1, so the approach item is
								// added; 1+1+0 = 2 adds the single item for all the airport's
								// plates; 0 adds nothing.
								if (plateCounts == 1)
									{
									if (approachPlateCount > 0)
										{
										menu.AddItem(StringTable.Lookup(138104), lorriRo.Charts.Menu.GetChartMenuIcon(lorriRo.Charts.Type.Approach, true), lorriRo.Charts.Type.Approach, lorriRo.Charts.Menu.SelectChartType_Load);
										}
									else if (starPlateCount > 0)
										{
										menu.AddItem(StringTable.Lookup(138057), lorriRo.Charts.Menu.GetChartMenuIcon(lorriRo.Charts.Type.STAR, false), lorriRo.Charts.Type.STAR, lorriRo.Charts.Menu.SelectChartType_Load);
										}
									else
										{
										menu.AddItem(StringTable.Lookup(138070), lorriRo.Charts.Menu.GetChartMenuIcon(lorriRo.Charts.Type.Departure, false), lorriRo.Charts.Type.Departure, lorriRo.Charts.Menu.SelectChartType_Load);
										}
									menu.HighlightLastItem();
									}
								else if (plateCounts > 1)
									{
									Charts.Menu.ContextAirportWP = theNearWaypoint;
									menu.AddItem(StringTable.Lookup(138152), StringTable.Lookup(44726), airport, Charts.Menu.SelectPlatesForAirport_Load);
									menu.HighlightLastItem();
									}
								}
							}
						}
					}

				// The waypoint at index 1 gets neither the landing toggle nor the fuel control.
				if (theNearWaypoint.Index != 1)
					{
					// Label and icon reflect the current takeoff state; both choices go to
					// ToggleLandingWaypoint, which flips it.
					if (theNearWaypoint.IsTakeOffLocation)
						{
						menu.AddItem(StringTable.Lookup(138170), lorriRo.Constants.ImagesDir + StringTable.Lookup(44682),
							theNearWaypoint, ToggleLandingWaypoint);
						}
					else
						{
						menu.AddItem(StringTable.Lookup(138121), lorriRo.Constants.ImagesDir + StringTable.Lookup(50770),
							theNearWaypoint, ToggleLandingWaypoint);
						}
					// Control for fuel stops
					// But airport can't receive fuel stops, so not for the first wp.
					//
					if (theNearWaypoint.Index > 0)
						{
						// Sized to one menu row plus a pixel above and below, then attached to the
						// last item added, the landing toggle.
						ToggleImageButton btcFuelStops = new ToggleImageButton(StringTable.Lookup(50848), new System.Drawing.Rectangle(0, -1, 140, menu.RowHeight + 2));

						btcFuelStops.IsChecked = theNearWaypoint.IsFuelStop;
						btcFuelStops.BorderPen = MapStyleCatalog.BlackPen1;
						// ApplyFuelStopChange reads the waypoint back from DataContext when the
						// state changes.
						btcFuelStops.DataContext = theNearWaypoint;
						btcFuelStops.StateChanged += ApplyFuelStopChange;

						if (!theNearWaypoint.IsTakeOffLocation)
							{
							// For a non-takeoff waypoint the off state is drawn gray; checking it
							// there also makes the waypoint a takeoff location.
							btcFuelStops.TurnedOffColor = iColors.Gray;
							}
						menu.AddControlToLastItem(btcFuelStops);
						}
					}
				}
			}

		// The altitude item is left out only when the waypoint is both the route's last waypoint
		// and an airport landing.
		if ((theNearWaypoint != theNearWaypoint.Route.LastWaypoint) || (!theNearWaypoint.IsAirportLanding))
			{
			menu.AddItem(StringTable.Lookup(138131), StringTable.Lookup(51163), theNearWaypoint, MainMenuController.SettingsMenu_SetAltitude);
			}

		// Fly-over is offered only for waypoints that are neither last nor an airport landing; the
		// check image shows the current state.
		if (theNearWaypoint != theNearWaypoint.Route.LastWaypoint)
			{
			if (!theNearWaypoint.IsAirportLanding)
				{
				menu.AddItem(StringTable.Lookup(138208), menu.CheckImage(theNearWaypoint.IsFlyOverPoint),
					theNearWaypoint, MainMenuController.SettingsMenu_ToggleFlyOver);
				}
			}

		// These three items are added for every waypoint, whatever the branches above decided.
		menu.AddItem(StringTable.Lookup(138025), StringTable.Lookup(48358), theNearWaypoint, SearchProcedureWaypoint);
		menu.AddItem(StringTable.Lookup(50929), StringTable.Lookup(49442), theNearWaypoint, RemoveWaypoint);
		menu.AddItem(StringTable.Lookup(138225), menu.ForwardImgPath, theNearWaypoint, SearchWaypointObjects);
		if (!isMenuContextAndLoaded)
			{
			// Pseudo-waypoint removal is offered only past index 1 and outside loaded paths.
			if (theNearWaypoint.Index > 1)
				{
				menu.AddItem(StringTable.Lookup(138182), menu.ForwardImgPath, theNearWaypoint, RemovePseudoWaypoints);
				}
			}

		// Handlers run later, when the user picks an item.
		menu.Show();
		}

	/// <summary>
	/// Runs on each toggle change. The popup closes when the waypoint is already a takeoff
	/// location, or when a fuel stop is set on one that is not, which also makes it a takeoff;
	/// clearing a fuel stop on a non-takeoff waypoint leaves the menu open.
	/// </summary>
	void ApplyFuelStopChange(ToggleImageButton btc)
		{
		Waypoint wp = btc.DataContext as Waypoint;
		Boolean isFuelStop = btc.IsChecked;

		wp.IsFuelStop = isFuelStop;
		if (wp.IsTakeOffLocation)
			{
			PopupMenu.CloseActiveInstance();
			}
		else
			{
			if (isFuelStop)
				{
				// If we're setting a fuel stop, then we really need to be a climb.
				wp.IsTakeOffLocation = true;
				PopupMenu.CloseActiveInstance();
				}
			}
		// Set before UpdateRouteData so the update that follows does a full analysis.
		wp.Route.DoFullAnalysisNextTime = true;
		wp.Route.UpdateRouteData();
		wp.Route.Plan.RaiseChangedEvent(new lorriRo.FlightPlan.ChangeEvent(lorriRo.FlightPlan.ChangeEventType.Edited, wp));
		}

	/// <summary>
	/// Needs the waypoint to have an AirwayOwner; the menu offers this only for interior airway
	/// waypoints.
	/// </summary>
	void SetAirwayLaterEntry(lorriRo.Coordinate pointOfInput, Point pointOfPopup, Waypoint wp)
		{
		wp.AirwayOwner.SetLaterEntry(wp);
		RefreshAfterPlanChange(StringTable.Lookup(138190));
		}

	void SetAirwayEarlierExit(lorriRo.Coordinate pointOfInput, Point pointOfPopup, Waypoint wp)
		{
		wp.AirwayOwner.SetEarlierExit(wp);
		RefreshAfterPlanChange(StringTable.Lookup(138205));
		}

	/// <summary>
	/// Passes a null coordinate and a default point, which ShowAirportInfo does not read.
	/// </summary>
	void ShowWaypointAirportInfo(Waypoint wp)
		{
		ShowAirportInfo(lorriRo.Coordinate.Null, default(Point), wp);
		}

	/// <summary>
	/// Without a valid header for the waypoint's object code, result stays Closed and the form
	/// stays open; ShowOnMap or ViewChart close it.
	/// </summary>
	void ShowAirportInfo(lorriRo.Coordinate pointOfInput, Point pointOfPopup, object passthru)
		{
		Waypoint waypointInfo = passthru as Waypoint;
		lorriRo.Forms.AirportInfoDisplayResult result = lorriRo.Forms.AirportInfoDisplayResult.Closed;

		Airport.Header hdr = NavDB.Find.AirportByCode(waypointInfo.ObjectCode);
		if (hdr.IsValid)
			{
			result = AppServices.AppSettings.ShowAirportInfo(hdr);
			}

		if (result == lorriRo.Forms.AirportInfoDisplayResult.ShowOnMap || result == lorriRo.Forms.AirportInfoDisplayResult.ViewChart)
			{
			CloseForm();
			}
		}

	/// <summary>
	/// Opens the weather briefing for the waypoint's location; the two position arguments are not
	/// used.
	/// </summary>
	void SetWaypointLocation(lorriRo.Coordinate pointOfInput, Point pointOfPopup, Waypoint waypoint)
		{
		AppServices.AppSettings.ShowWeatherBriefing(AppState.MainForm, SystemInitializer.Instance.AdsbHardware, waypoint.Location);
		}

	/// <summary>
	/// The form closes only if ShowLocation returns normally; an exception is logged and the form
	/// stays open.
	/// </summary>
	public void CommitWaypointAndClose(lorriRo.Coordinate pointOfInput, Point pointOfPopup, Waypoint waypointSelected)
		{
		try
			{
			AppServices.AppSettings.ShowLocation(waypointSelected.Location, waypointSelected, false);
			Close();
			}
		catch (Exception e)
			{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(137771), waypointSelected, e);
			}
		}

	/// <summary>
	/// Unassigns with departures allowed; when the path type equals the looked-up string, the
	/// plan's altitude is checked, then Edited is raised with the path's airport.
	/// </summary>
	void UnassignRoutePath(lorriRo.Coordinate pointOfInput, Point pointOfPopup, ILoadedRoutePath proc)
		{
		String caller = StringTable.Lookup(137752);
		Boolean allowDepartures = true;

		proc.UnAssign(caller, allowDepartures);
		if (proc.PathType == StringTable.Lookup(44253))
			{
			AppState.ActiveFlightPlan.EnsureReasonableAltitude(true);
			}
		flightPlan.RaiseChangedEvent(new lorriRo.FlightPlan.ChangeEvent(lorriRo.FlightPlan.ChangeEventType.Edited, proc.Airport));

		RefreshAfterPlanChange(StringTable.Lookup(137830));
		}

	/// <summary>
	/// A null waypoint returns before any change or refresh.
	/// </summary>
	void RemoveWaypoint(lorriRo.Coordinate pointOfInput, Point pointOfPopup, Waypoint wp)
		{
		if (wp == null)
			{
			return;
			}

		lorriRo.FlightPlan.Select_RemoveWaypoint(pointOfInput, pointOfPopup, wp);
		RefreshAfterPlanChange(StringTable.Lookup(137841));
		}

	/// <summary>
	/// Both landing-toggle labels come here; the route data update after the refresh is explained
	/// below.
	/// </summary>
	void ToggleLandingWaypoint(lorriRo.Coordinate pointOfInput, Point pointOfPopup, Waypoint wp)
		{
		lorriRo.FlightPlan.Select_ToggleLanding(pointOfInput, pointOfPopup, wp);
		flightPlan.RaiseChangedEvent(new lorriRo.FlightPlan.ChangeEvent(lorriRo.FlightPlan.ChangeEventType.Edited, wp));
		RefreshAfterPlanChange(StringTable.Lookup(137793));

		// The route is wrong.  Because we made a takeoff, we have to make sure the route
		// is truly correct.
		//
		AppState.ActiveFlightPlan.Route.UpdateRouteData();
		}

	/// <summary>
	/// Reload is true only for the route's first waypoint; then the search uses the nearby airport
	/// code, otherwise an empty string. Results reach searchState.ApplySearchResults.
	/// </summary>
	void SearchWaypointObjects(lorriRo.Coordinate pointOfInput, Point pointOfPopup, object passthru)
		{
		if (passthru == null)
			{
			return;
			}

		AirportSearchState searchState = new AirportSearchState();
		searchState.Owner = this;
		searchState.Waypoint = (lorriRo.Waypoint)passthru;
		searchState.Reload = searchState.Waypoint == searchState.Waypoint.Route.FirstWaypoint;
		Action<lorriRo.NavDB.GeoSearchable.ResultsList> onResults = searchState.ApplySearchResults;

		String searchString = searchState.Reload ? GetNearbyAirportCode() : "";
		lorriRo.NavDB.Find.ObjectsByText(this, searchString, false, false, onResults, true, true,
			searchState.Waypoint.Location, lorriRo.Coordinate.Null);
		}

	/// <summary>
	/// Procedures are unloaded first, then the waypoint is moved back past the pseudo waypoints
	/// directly before it.
	/// </summary>
	void RemovePseudoWaypoints(lorriRo.Coordinate pointOfInput, Point pointOfPopup, object proc)
		{
		if (proc == null)
			{
			return;
			}

		lorriRo.Waypoint theWp = (lorriRo.Waypoint)proc;
		int additionalIndex = 2;
		lorriRo.FlightPlan theFlightPlan = theWp.Route.Plan;

		theFlightPlan.UnloadProcedures(true);

		lorriRo.Waypoint previousWP = theWp.PreviousWaypoint;
		// Starts at 2 and adds one per pseudo predecessor, stopping at the first real one or the
		// route start; two pseudo predecessors give 4, so a waypoint with Index 6 is reinserted at
		// 2.
		while (previousWP != null && previousWP.IsPseudoWaypoint)
			{
			previousWP = previousWP.PreviousWaypoint;
			additionalIndex += 1;
			}

		RouteWaypoints.Remove(theWp);
		RouteWaypoints.Insert(theWp.Index - additionalIndex, theWp);

		// The route is rebuilt after the list change, before the event and refresh.
		theFlightPlan.Route.Rebuild();
		flightPlan.RaiseChangedEvent(new lorriRo.FlightPlan.ChangeEvent(lorriRo.FlightPlan.ChangeEventType.Edited, theWp));
		RefreshAfterPlanChange(StringTable.Lookup(137808));
		}

	/// <summary>
	/// Results go to loader.InsertAirways; departures are disallowed only when the anchor's
	/// procedure owner is a departure plate.
	/// </summary>
	void SearchProcedureWaypoint(lorriRo.Coordinate pointOfInput, Point pointOfPopup, object passthru)
		{
		if (passthru == null)
			{
			return;
			}

		AirwayLoader loader = new AirwayLoader();
		loader.Owner = this;
		loader.Anchor = (lorriRo.Waypoint)passthru;

		// Evaluated before _RemoveTakeOffEndPoints changes the route.
		Boolean isFirstWaypoint = loader.Anchor == loader.Anchor.Route.FirstWaypoint;
		RouteWaypoints._RemoveTakeOffEndPoints(false);
		Action<lorriRo.NavDB.GeoSearchable.ResultsList> onResults = loader.InsertAirways;

		Boolean allowDepartures = loader.Anchor.ProcedureOwner == null || loader.Anchor.ProcedureOwner.PlateType != lorriRo.Charts.Type.Departure;
		lorriRo.Waypoint previousWP = loader.Anchor.PreviousRealWaypoint;
		// Searches from the previous real waypoint, or from a null coordinate when there is none.
		lorriRo.Coordinate searchFrom = (previousWP == null) ? lorriRo.Coordinate.Null : previousWP.Location;
		String searchString = isFirstWaypoint ? GetNearbyAirportCode() : "";

		lorriRo.NavDB.Find.ObjectsByText(this, searchString, false, false, onResults, true, allowDepartures,
			searchFrom, loader.Anchor.Location);

		// On the ground, searching from the first waypoint also recenters the map on route[0] and
		// clamps the zoom between 15 and 18.
		if (isFirstWaypoint && !lorriRo.FlightPhaseManager.Instance.IsInFlight)
			{
			AppState.Map.SetModifiedCenterLocationAndClampZoom(AppState.ActiveFlightPlan.Route[0].Location, 15, 18);
			}
		}

	void DirectToWaypoint(lorriRo.Coordinate pointOfInput, Point pointOfPopup, Waypoint wp)
		{
		ExecuteDirectTo(wp);
		}

	/// <summary>
	/// Returns the new next waypoint, or null when nothing changed.
	/// </summary>
	public Waypoint ExecuteDirectTo(Waypoint theTarget)
		{
		// Read before ExecuteDirectTo changes the current target.
		Boolean check_Scale_Centering = (theTarget == AppState.ActiveFlightPlan.CurrentTargetWaypoint);
		Waypoint nextToBeWaypoint;

		// A one-point route targeting index 1 gets a new point at the aircraft's location inserted
		// instead; within 3000 feet nothing is done, so 2500 ft returns null and 5000 ft inserts.
		if (theTarget.Index == 1 && theTarget.Route.Count == 1)
			{
			lorriRo.Distance distanceToTarget = theTarget.Location.FindDistance(AppState.AircraftStatus.Location);
			if (distanceToTarget.Feet < 3000)
				{
				return null;
				}

			nextToBeWaypoint = new Waypoint(theTarget.Route, AppState.AircraftStatus.Location);
			AppState.ActiveFlightPlan.InsertRoutePoint(nextToBeWaypoint, -1, true, false);
			Instance.Refresh();
			Instance.TitleBar.SetCaption(StringTable.Lookup(137888));
			Instance.ContentCanvas.RequestRender(StringTable.Lookup(137888));
			return nextToBeWaypoint;
			}

		nextToBeWaypoint = AppState.ActiveFlightPlan.ExecuteDirectTo(theTarget);
		if (nextToBeWaypoint == null)
			{
			// failed for some reason, do nothing as you can't use this object
			return null;
			}

		lorriRo.AviationMap.Instance.TrackingAirplane = true;
		AppState.Map.SetMapChanged(StringTable.Lookup(137907));

		// Re-selecting the current target closes the panel instead of refreshing it.
		if (check_Scale_Centering && Instance != null)
			{
			Instance.Close();
			return nextToBeWaypoint;
			}

		Instance.Refresh();
		Instance.TitleBar.SetCaption(StringTable.Lookup(137888));
		Instance.ContentCanvas.RequestRender(StringTable.Lookup(137888));
		return nextToBeWaypoint;
		}

	/// <summary>
	/// Map clicks ignore sender and location and search around the current position.
	/// </summary>
	void SearchFromMap(ControlBase sender, Point location)
		{
		SearchNearestObjects();
		}

	/// <summary>
	/// Results go to AddSearchResultsToPlan; any exception is logged and not rethrown.
	/// </summary>
	void SearchNearestObjects()
		{
		try
			{
			String searchString = GetNearbyAirportCode();
			lorriRo.NavDB.Find.ObjectsByText(this,
				searchString, false, false, AddSearchResultsToPlan, true, false,
                AppState.StateStore.CurrentLocation, lorriRo.Coordinate.Null);
			}
		catch (Exception e)
			{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(137856), e);
			}
		}
	}
