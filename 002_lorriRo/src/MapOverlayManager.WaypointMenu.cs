/*
 * Builds the context menu that appears when a flight-plan waypoint is placed or dropped on the
 * map, and carries out the airway insertion chosen from it. ShowWaypointMenu stores the clicked
 * waypoint in activeWaypoint and the built menu in activeMenu. The menu offers to tie the waypoint
 * to a nearby airport, navaid, fix or custom location, or to keep it as a bare coordinate; each of
 * these choices is handed to CommitWaypointInsertion. In IFR mode it also suggests airways, ranked
 * with MergeAirways. An airway pick runs InsertAirwayIntoRoute, which reads activeWaypoint, so
 * ShowWaypointMenu must run first. OnPopupMenuDismissed ends the edit only for the menu held in
 * activeMenu.
 */
using System;
using System.Collections.Generic;

internal partial class MapOverlayManager
{
	private void ShowWaypointMenu(lorriRo.Waypoint waypoint)
	{
		string airportName = null;
		string navaidLabel = null;
		// The association holds the target waypoint, and every nested association reaches it
		// through Context.Association, so all menu items act on the same waypoint.
		WaypointAssociation association = new WaypointAssociation();
		association.TargetWaypoint = waypoint;
		// Stored before any early return, because InsertAirwayIntoRoute reads it later when an
		// airway item is chosen.
		this.activeWaypoint = association.TargetWaypoint;
		lorriRo.FlightPlan flightPlan = AppState.ActiveFlightPlan;
		System.Drawing.Point mousePosition = lorriRo.Platform.Instance.MousePosition;
		lorriRo.Coordinate mouseCoord = AppState.Map.GetCoordFromScreenXY(mousePosition);
		// With a null waypoint these defaults stay, so the title uses the new-waypoint text and
		// the icon uses the not-last variant.
		bool wasWaypointNew = true;
		bool isLastWaypoint = false;

		if (association.TargetWaypoint != null)
		{
			isLastWaypoint = association.TargetWaypoint == association.TargetWaypoint.Route.LastWaypoint;
			wasWaypointNew = flightPlan.Route.Edited.WasWaypointNew;
			// An existing waypoint that was clicked but not dragged gets the general flight
			// planning options instead, and the method returns before activeMenu is replaced.
			if (!wasWaypointNew && !flightPlan.Route.Edited.WasDragged(lorriRo.Platform.Instance.MousePosition))
			{
				lorriRo.FlightPlan.ShowFlightPlanningOptions(mousePosition, association.TargetWaypoint, true, association.TargetWaypoint.Location, association.TargetWaypoint.GetAssociatedAirport(true), null, false, true);
				return;
			}
		}

		string iconPath = lorriRo.Constants.ImagesDir + (isLastWaypoint ? StringTable.Lookup(50338) : StringTable.Lookup(48358));
		// Distance is measured from the measure tool's first point while that tool is visible,
		// otherwise from the aircraft's location, and fromLabel is picked by the same test.
		lorriRo.Coordinate fromCoord = lorriRo.AviationMap.MeasureTool.Instance.IsVisible ? lorriRo.AviationMap.MeasureTool.Instance.Coord1 : AppState.AircraftStatus.Location;
		string fromLabel = lorriRo.AviationMap.MeasureTool.Instance.IsVisible ? StringTable.Lookup(305909) : StringTable.Lookup(50325);
		lorriRo.Distance distance = lorriRo.Utilities.Geo.FindDistance(fromCoord, mouseCoord, true);
		string title = (wasWaypointNew ? StringTable.Lookup(236810) : StringTable.Lookup(305918)) + fromLabel + distance.ToStringNM(0) + StringTable.Lookup(36853);

		lorriRo.NavDB.GeoSearchable.ResultsList resultsList = lorriRo.NavDB.Find.ObjectsByLocation(mouseCoord, lorriRo.PixelCount.Standard, 6, true, true, true, true);
		lorriRo.Application.PopupMenu popupMenu = new lorriRo.Application.PopupMenu(title, mouseCoord, mousePosition, this.MainForm);
		lorriRo.Waypoint matchedWaypoint = null;

		// Association items are offered only when there is a waypoint and the location search
		// found something.
		if (association.TargetWaypoint != null && resultsList != null && resultsList.Count > 0)
		{
			// One CustomLocationAssociation is shared by all items built in this loop, and its
			// Location is filled in after the loop.
			CustomLocationAssociation locationAssociation = new CustomLocationAssociation();
			locationAssociation.Association = association;
			foreach (lorriRo.NavDB.GeoSearchable geoSearchable in resultsList)
			{
				if (geoSearchable is lorriRo.Airport.SearchResult)
				{
					AirportAssociation airportAssociation = new AirportAssociation();
					airportAssociation.Context = locationAssociation;
					airportAssociation.AirportResult = (lorriRo.Airport.SearchResult)geoSearchable;
					airportName = (string)airportAssociation.AirportResult.Airport.AirportName;
					// The continue skips the navaid and fix tests for airport results, and the
					// selected item later calls CommitWaypointInsertion with this airport's bound
					// action.
					popupMenu.AddItem<lorriRo.Waypoint, Action>(StringTable.Lookup(50285) + (string)airportAssociation.AirportResult.Airport.AirportCode + StringTable.Lookup(48355) + airportName + StringTable.Lookup(36853), iconPath, airportAssociation.Context.Association.TargetWaypoint, new Action(airportAssociation.AssociateAirport), new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.Waypoint, Action>(this.CommitWaypointInsertion));
					continue;
				}

				if (geoSearchable is lorriRo.NavDB.NavaidInfo.SearchResult)
				{
					NavaidAssociation navaidAssociation = new NavaidAssociation();
					navaidAssociation.Context = locationAssociation;
					navaidAssociation.NavaidResult = (lorriRo.NavDB.NavaidInfo.SearchResult)geoSearchable;
					navaidLabel = string.Concat(navaidAssociation.NavaidResult.Navaid.Name, StringTable.Lookup(47022), navaidAssociation.NavaidResult.Navaid.TypeCode);
					popupMenu.AddItem<lorriRo.Waypoint, Action>(StringTable.Lookup(49993) + navaidAssociation.NavaidResult.Navaid.FacilityId + StringTable.Lookup(48355) + navaidLabel + StringTable.Lookup(36853), iconPath, navaidAssociation.Context.Association.TargetWaypoint, new Action(navaidAssociation.AssociateNavaid), new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.Waypoint, Action>(this.CommitWaypointInsertion));
					if (matchedWaypoint == null)
					{
						matchedWaypoint = flightPlan.FindWaypointByName(navaidAssociation.NavaidResult.ObjectShortName);
					}
				}
				else if (geoSearchable is lorriRo.NavDB.FixInfo.SearchResult)
				{
					FixAssociation fixAssociation = new FixAssociation();
					fixAssociation.Context = locationAssociation;
					fixAssociation.FixResult = (lorriRo.NavDB.FixInfo.SearchResult)geoSearchable;
					popupMenu.AddItem<lorriRo.Waypoint, Action>(StringTable.Lookup(50299) + (string)fixAssociation.FixResult.Fix.FixName, iconPath, fixAssociation.Context.Association.TargetWaypoint, new Action(fixAssociation.AssociateFix), new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.Waypoint, Action>(this.CommitWaypointInsertion));
					if (matchedWaypoint == null)
					{
						matchedWaypoint = flightPlan.FindWaypointByName(fixAssociation.FixResult.ObjectShortName);
					}
				}
			}

			// The custom-location item is added only if a selected custom location is found near
			// the mouse.
			locationAssociation.Location = lorriRo.Data.CustomLocation.FindClosestSelected(mouseCoord);
			if (locationAssociation.Location != null)
			{
				popupMenu.AddItem<lorriRo.Waypoint, Action>(StringTable.Lookup(43839) + locationAssociation.Location.Name + StringTable.Lookup(43839), lorriRo.Constants.ImagesDir + StringTable.Lookup(50245), locationAssociation.Association.TargetWaypoint, new Action(locationAssociation.AssociateCustomLocation), new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.Waypoint, Action>(this.CommitWaypointInsertion));
			}
		}

		if (association.TargetWaypoint != null)
		{
			// Whenever there is a target waypoint, this item is offered: it keeps the waypoint as
			// a plain coordinate by detaching any association.
			popupMenu.AddItem<lorriRo.Waypoint, Action>(StringTable.Lookup(50264) + mouseCoord.ToSmallString(), iconPath, association.TargetWaypoint, new Action(association.DisassociateWaypoint), new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.Waypoint, Action>(this.CommitWaypointInsertion));

			// Airway suggestions appear only in IFR mode, and only for waypoints not owned by a
			// procedure.
			if (lorriRo.AviationMap.Instance.IsIFRMode && association.TargetWaypoint.ProcedureOwner == null)
			{
				lorriRo.Distance searchDistance = lorriRo.NavDB.Find.ConvertPixelsToDist(mouseCoord, lorriRo.PixelCount.Standard);
				// Integer division sets the result cap; for example, a 12000 ft search radius
				// gives 4 + 2 = 6, and anything under 6000 ft gives 4.
				int maxResults = 4 + searchDistance.Feet / 6000;
				lorriRo.Waypoint nextWaypoint = association.TargetWaypoint.NextRealWaypoint;
				// If the waypoint sits on an airway, the rest of that airway is skipped, so
				// nextLocation is the first waypoint after it.
				if (association.TargetWaypoint.AirwayOwner != null)
				{
					while (nextWaypoint != null && nextWaypoint.AirwayOwner == association.TargetWaypoint.AirwayOwner)
					{
						nextWaypoint = nextWaypoint.NextRealWaypoint;
					}
				}
				lorriRo.Coordinate nextLocation = nextWaypoint == null ? lorriRo.Coordinate.Null : nextWaypoint.Location;
				List<lorriRo.ArincDB.AirwayDef.SearchResult> airways = lorriRo.NavDB.Find.AirwaysByText(null, mouseCoord, nextLocation, maxResults, false);

				lorriRo.Waypoint previousWaypoint = association.TargetWaypoint.PreviousRealWaypoint;
				if (previousWaypoint != null)
				{
					// Airways that link the previous waypoint to the mouse, and then to the next
					// location, have their relevance cut to a sixteenth (3200 becomes 200).
					// Because MergeAirways replaces an entry only when the new relevance is
					// higher, these seldom displace direct matches.
					List<lorriRo.ArincDB.AirwayDef.SearchResult> candidates = lorriRo.NavDB.Find.AirwaysByText(null, previousWaypoint.Location, mouseCoord, maxResults, true);
					foreach (lorriRo.ArincDB.AirwayDef.SearchResult candidate in candidates)
					{
						candidate.Relevance >>= 4;
					}
					bool merged = this.MergeAirways(candidates, airways);
					candidates = lorriRo.NavDB.Find.AirwaysByText(null, previousWaypoint.Location, nextLocation, maxResults, false);
					foreach (lorriRo.ArincDB.AirwayDef.SearchResult candidate in candidates)
					{
						candidate.Relevance >>= 4;
					}
					merged |= this.MergeAirways(candidates, airways);
					// A resort happens only when MergeAirways appended something; replacements
					// stay in their old slots.
					if (merged)
					{
						airways.Sort(lorriRo.ArincDB.AirwayDef.SearchResult.Comparer.Instance);
					}
				}

				// When the previous waypoint and a Geo target lie on the same airway, that airway
				// is dropped from the suggestions; only its first occurrence is removed.
				if (previousWaypoint != null && association.TargetWaypoint != null && previousWaypoint.AirwayOwner != null && previousWaypoint.AirwayOwner == association.TargetWaypoint.AirwayOwner && association.TargetWaypoint.Type == lorriRo.Waypoint.WaypointType.Geo)
				{
					lorriRo.String5 ownerId = previousWaypoint.AirwayOwner.ID;
					for (int index = 0; index < airways.Count; index++)
					{
						if (airways[index].Airway.ID.EncodedValue == ownerId.EncodedValue)
						{
							airways.RemoveAt(index);
							break;
						}
					}
				}

				// With more than 7 suggestions, weak ones are pruned against a quarter of the
				// first entry's relevance, capped at 4000. A first entry of 10000 gives 2500, and
				// 20000 gives 5000, which is capped to 4000.
				if (airways.Count > 7)
				{
					int threshold = airways[0].Relevance >> 2;
					if (threshold > 4000)
					{
						threshold = 4000;
					}
					// The loop walks backwards so RemoveAt does not shift entries not yet checked,
					// and it stops at index 1 so the first entry is always kept.
					for (int index = airways.Count - 1; index >= 1; index--)
					{
						if (airways[index].Relevance < threshold)
						{
							airways.RemoveAt(index);
						}
					}
				}

				if (airways.Count > 0)
				{
					int totalItems = popupMenu.MenuItemsCount + airways.Count;
					// Since && binds tighter than ||, all airways are listed inline if there are
					// fewer than 3, or if the menu has fewer than 3 items and the total stays
					// under 5. For example, 2 items plus 2 airways are listed inline, but 3 plus 3
					// are grouped.
					if (airways.Count < 3 || popupMenu.MenuItemsCount < 3 && totalItems < 5)
					{
						foreach (lorriRo.ArincDB.AirwayDef.SearchResult airway in airways)
						{
							popupMenu.AddItem<lorriRo.ArincDB.AirwayDef.SearchResult>(StringTable.Lookup(305870) + airway.ObjectShortName, StringTable.Lookup(50816), airway, new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.ArincDB.AirwayDef.SearchResult>(this.InsertAirwayIntoRoute));
						}
					}
					else
					{
						// This branch has at least 3 airways, so airways[1] exists. A clear
						// winner, more than double the runner-up's relevance, is shown directly
						// next to a group item; otherwise only the group item is shown.
						lorriRo.ArincDB.AirwayDef.SearchResult bestAirway = airways[0];
						if (bestAirway.Relevance > airways[1].Relevance * 2)
						{
							popupMenu.AddItem<lorriRo.ArincDB.AirwayDef.SearchResult>(StringTable.Lookup(305870) + bestAirway.ObjectShortName, StringTable.Lookup(50816), bestAirway, new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.ArincDB.AirwayDef.SearchResult>(this.InsertAirwayIntoRoute));
							popupMenu.AddItem<List<lorriRo.ArincDB.AirwayDef.SearchResult>>(StringTable.Lookup(305886), StringTable.Lookup(50816), airways, new Action<lorriRo.Coordinate, System.Drawing.Point, List<lorriRo.ArincDB.AirwayDef.SearchResult>>(this.ShowAirwayGroupMenu));
						}
						else
						{
							popupMenu.AddItem<List<lorriRo.ArincDB.AirwayDef.SearchResult>>(StringTable.Lookup(316725), StringTable.Lookup(50816), airways, new Action<lorriRo.Coordinate, System.Drawing.Point, List<lorriRo.ArincDB.AirwayDef.SearchResult>>(this.ShowAirwayGroupMenu));
						}
					}
				}
			}
		}

		// New waypoints that were not dragged also get altitude and nearby-search items.
		if (wasWaypointNew && !flightPlan.Route.Edited.WasDragged(lorriRo.Platform.Instance.MousePosition))
		{
			lorriRo.Waypoint altitudeWaypoint = lorriRo.AviationMap.Instance.MouseDownClosestWaypoint;
			// If the closest waypoint is the route's last, the altitude item targets the real
			// waypoint before it.
			if (altitudeWaypoint != null && altitudeWaypoint.Route.LastWaypoint == altitudeWaypoint)
			{
				altitudeWaypoint = altitudeWaypoint.PreviousRealWaypoint;
			}
			popupMenu.AddItem<lorriRo.Waypoint>(StringTable.Lookup(51142), StringTable.Lookup(51163), altitudeWaypoint, new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.Waypoint>(lorriRo.FlightPlan.Options_SetAltitudes));
			popupMenu.AddItem(StringTable.Lookup(49642), StringTable.Lookup(43882), new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(lorriRo.FlightPlan._SearchNearby));
		}

		popupMenu.menuView.DoneText = StringTable.Lookup(56644);
		// Stored even when the menu ends up empty and is not shown, so OnPopupMenuDismissed
		// compares against this menu.
		this.activeMenu = popupMenu;

		if (popupMenu.MenuItemsCount > 0)
		{
			popupMenu.Show();
		}
	}

	/// <summary>
	/// For each candidate, looks up an existing suggestion with the same airway ID. A match is
	/// replaced only by a higher-relevance candidate, and a candidate with no match is appended.
	/// The return value is true only when something was appended.
	/// </summary>
	private bool MergeAirways(List<lorriRo.ArincDB.AirwayDef.SearchResult> candidates, List<lorriRo.ArincDB.AirwayDef.SearchResult> airways)
	{
		bool appended = false;
		foreach (lorriRo.ArincDB.AirwayDef.SearchResult current in candidates)
		{
			lorriRo.String5 airwayId = current.Airway.ID;
			int matchIndex = -1;
			int index = 0;
			foreach (lorriRo.ArincDB.AirwayDef.SearchResult current2 in airways)
			{
				if (current2.Airway.ID.EncodedValue == airwayId.EncodedValue)
				{
					matchIndex = index;
					break;
				}
				index++;
			}

			if (matchIndex >= 0)
			{
				lorriRo.ArincDB.AirwayDef.SearchResult searchResult = airways[matchIndex];
				if (current.Relevance > searchResult.Relevance)
				{
					// If the replaced result entered the same airway definition (same first
					// longitude minutes and bounds) at another index, the candidate keeps that
					// index as RequiredIndex. InsertAirwayIntoRoute later uses it to join an
					// existing waypoint.
					if (searchResult.EntryIndex != current.EntryIndex && searchResult.Airway.FirstLoc.LgMinutes == current.Airway.FirstLoc.LgMinutes && searchResult.Airway.Bounds == current.Airway.Bounds)
					{
						current.RequiredIndex = searchResult.EntryIndex;
					}
					airways[matchIndex] = current;
				}
			}
			else
			{
				appended = true;
				airways.Add(current);
			}
		}
		return appended;
	}

	/// <summary>
	/// Submenu that lists every suggested airway. It is not stored in activeMenu, so dismissing it
	/// does not end the waypoint edit.
	/// </summary>
	private void ShowAirwayGroupMenu(lorriRo.Coordinate coordinate, System.Drawing.Point screenPoint, List<lorriRo.ArincDB.AirwayDef.SearchResult> airways)
	{
		lorriRo.Application.PopupMenu popupMenu = new lorriRo.Application.PopupMenu(StringTable.Lookup(316678), coordinate, screenPoint, this.MainForm);
		foreach (lorriRo.ArincDB.AirwayDef.SearchResult airway in airways)
		{
			popupMenu.AddItem<lorriRo.ArincDB.AirwayDef.SearchResult>(StringTable.Lookup(132141) + airway.ObjectShortName, StringTable.Lookup(50816), airway, new Action<lorriRo.Coordinate, System.Drawing.Point, lorriRo.ArincDB.AirwayDef.SearchResult>(this.InsertAirwayIntoRoute));
		}
		popupMenu.Show();
	}

	private void InsertAirwayIntoRoute(lorriRo.Coordinate coordinate, System.Drawing.Point screenPoint, lorriRo.ArincDB.AirwayDef.SearchResult airwayResult)
	{
		lorriRo.WaypointList route = AppState.ActiveFlightPlan.Route;
		// This runs before any route index is read below.
		route._RemoveTakeOffEndPoints(false);

		lorriRo.Waypoint previous = this.activeWaypoint.PreviousWaypoint;
		// Walks back past pseudo waypoints, stopping at a real one or at a direct-to insertion.
		// With none found, the method returns without inserting.
		while (previous != null && previous.IsPseudoWaypoint && !previous.IsDirectToInsertion)
		{
			previous = previous.PreviousWaypoint;
		}
		if (previous == null)
		{
			return;
		}
		int insertIndex = previous.Index;

		// The active waypoint is taken out of the route and indices are renumbered, so the Index
		// values used below match list positions.
		AppState.ActiveFlightPlan.Route.BaseRemove(this.activeWaypoint);
		AppState.ActiveFlightPlan.Route.SetCorrectIndices();

		// If the removed waypoint was on an airway, that airway is unloaded from endWaypoint
		// onward, and the insert position moves to just before endWaypoint. When the start would
		// be the airway's first waypoint, the cut begins there instead.
		if (this.activeWaypoint.AirwayOwner != null)
		{
			lorriRo.Waypoint endWaypoint = this.activeWaypoint;
			if (this.activeWaypoint.Type == lorriRo.Waypoint.WaypointType.Geo)
			{
				endWaypoint = endWaypoint.NextRealWaypoint;
			}
			lorriRo.Waypoint startWaypoint = endWaypoint.PreviousRealWaypoint;
			if (startWaypoint == this.activeWaypoint)
			{
				startWaypoint = startWaypoint.PreviousRealWaypoint;
			}
			if (startWaypoint == this.activeWaypoint.AirwayOwner.FirstWaypoint)
			{
				endWaypoint = startWaypoint;
			}
			insertIndex = endWaypoint.Index - 1;
			this.activeWaypoint.AirwayOwner.UnloadFromFlightPlan(StringTable.Lookup(316692), endWaypoint, airwayResult.Airway, true);
			AppState.ActiveFlightPlan.Route._RemoveTakeOffEndPoints(false);
		}

		lorriRo.ArincDB.Airway airway = new lorriRo.ArincDB.Airway(AppState.ActiveFlightPlan, airwayResult.Airway);

		lorriRo.Waypoint requiredWaypoint = null;
		// A RequiredIndex set by MergeAirways is honoured only if a waypoint with that name
		// already lies later in the route than the active one.
		if (airwayResult.RequiredIndex >= 0)
		{
			lorriRo.ArincDB.AirwayWaypointDef requiredDef = airway.Definition.WaypointDefs[airwayResult.RequiredIndex];
			lorriRo.Waypoint existingWaypoint = airway.FlightPlan.FindWaypointByName(requiredDef.ID.Value);
			if (existingWaypoint != null && existingWaypoint.Index > this.activeWaypoint.Index)
			{
				requiredWaypoint = existingWaypoint;
			}
		}

		int originalIndex = insertIndex;
		// The adjacent definition is one step along the direction of travel. If the route entry
		// just before the insert point is that same fix, by name and location, the airway is
		// entered there instead.
		int adjacentIndex = airwayResult.EntryIndex + (airway.IsForwardPath ? 1 : -1);
		if (adjacentIndex >= 0 && adjacentIndex < airway.Definition.WaypointDefs.Length && insertIndex > 0)
		{
			lorriRo.ArincDB.AirwayWaypointDef adjacentDef = airway.Definition.WaypointDefs[adjacentIndex];
			previous = airway.FlightPlan.Route[insertIndex - 1];
			if (previous != null && previous.ObjectShortName == (string)adjacentDef.ID && previous.Location == adjacentDef.Location)
			{
				airwayResult.EntryIndex = adjacentIndex;
			}
		}

		airway.LoadToFlightPlan(ref insertIndex, originalIndex, airwayResult.EntryIndex, airwayResult.RequiredIndex);

		// Entries between the freshly loaded copy and the existing later waypoint are removed.
		// Loaded at 5 and existing at 9 gives 4 removals, or 3 if the loaded waypoint has a
		// PathOwner. The same index is removed each time because the list shifts down.
		if (requiredWaypoint != null)
		{
			lorriRo.Waypoint loadedWaypoint = airway.FlightPlan.FindWaypointByName(requiredWaypoint.ObjectShortName);
			if (loadedWaypoint != null)
			{
				int removeCount = requiredWaypoint.Index - loadedWaypoint.Index;
				if (loadedWaypoint.PathOwner != null)
				{
					removeCount--;
				}
				if (removeCount > 0)
				{
					int removeIndex = loadedWaypoint.Index;
					for (int removed = 0; removed < removeCount; removed++)
					{
						airway.FlightPlan.Route.BaseRemoveAt(removeIndex);
					}
					airway.FlightPlan.Route.UpdateRouteData();
				}
			}
		}

		// Scans the following airway waypoints, up to an airport landing, for a later copy of the
		// new airway's last fix (skipping the very next waypoint); the last such copy found wins.
		// Everything from the airway's last waypoint up to that copy is then removed.
		if (airway.LastWaypoint != null)
		{
			string lastName = airway.LastWaypoint.ObjectShortName;
			lorriRo.Waypoint scanWaypoint = airway.LastWaypoint.NextRealWaypoint;
			lorriRo.Waypoint duplicateWaypoint = null;
			while (scanWaypoint != null && scanWaypoint.AirwayOwner != null)
			{
				if (scanWaypoint.IsAirportLanding)
				{
					break;
				}
				if (scanWaypoint != airway.LastWaypoint.NextRealWaypoint && scanWaypoint.ObjectShortName == lastName && scanWaypoint.Location == airway.LastWaypoint.Location)
				{
					duplicateWaypoint = scanWaypoint;
				}
				scanWaypoint = scanWaypoint.NextRealWaypoint;
			}

			if (duplicateWaypoint != null)
			{
				AppState.ActiveFlightPlan.Route.SetCorrectIndices();
				int removeIndex = airway.LastWaypoint.Index;
				while (true)
				{
					lorriRo.Waypoint current = airway.FlightPlan.Route[removeIndex];
					if (current == null || current == duplicateWaypoint)
					{
						break;
					}
					airway.FlightPlan.Route.BaseRemoveAt(removeIndex);
				}
				airway.FlightPlan.Route.UpdateRouteData();
			}
		}

		// The two insertion notifications can change the route, and any change in count triggers a
		// reload of the airway with its default path.
		int routeCount = airway.FlightPlan.Route.Count;
		airway.FlightPlan.Route.OnWaypointInserted(airway.FirstWaypoint, airway.FirstWaypoint.Index - 1);
		airway.FlightPlan.Route.OnWaypointInserted(airway.LastWaypoint, airway.LastWaypoint.Index - 1);
		if (airway.FlightPlan.Route.Count != routeCount)
		{
			airway.ReloadWithDefaultPath(true);
		}

		// Walks the airways that follow, reloading each one. An airway that collapses to a single
		// waypoint has that waypoint removed; the rest are collected. The walk stops when the next
		// waypoint has no airway owner or the same owner as the last airway visited.
		List<lorriRo.ArincDB.Airway> chainedAirways = new List<lorriRo.ArincDB.Airway>();
		chainedAirways.Add(airway);
		lorriRo.ArincDB.Airway previousAirway = airway;
		while (airway != null && airway.LastWaypoint != null)
		{
			lorriRo.Waypoint followingWaypoint = airway.LastWaypoint.NextRealWaypoint;
			if (followingWaypoint == null || followingWaypoint.AirwayOwner == null || followingWaypoint.AirwayOwner == previousAirway)
			{
				break;
			}
			airway = followingWaypoint.AirwayOwner;
			previousAirway = airway;
			airway.ReloadWithDefaultPath(true);
			if (airway.FirstWaypoint != null)
			{
				airway = airway.FirstWaypoint.AirwayOwner;
			}
			if (airway.FirstWaypoint != null && airway.FirstWaypoint == airway.LastWaypoint)
			{
				airway.FlightPlan.Route.Remove(airway.FirstWaypoint);
			}
			else
			{
				chainedAirways.Add(airway);
			}
		}

		// When more than one airway was chained, all of them are reloaded again, the new airway
		// included.
		if (chainedAirways.Count > 1)
		{
			foreach (lorriRo.ArincDB.Airway chainedAirway in chainedAirways)
			{
				chainedAirway.ReloadWithDefaultPath(true);
			}
		}

		// The plan is saved once, after all route edits.
		airway.FlightPlan.SaveActive();
	}

	public void OnPopupMenuDismissed(lorriRo.Application.PopupMenu menu)
	{
		// Only the menu last built by ShowWaypointMenu ends the waypoint edit; dismissing other
		// menus leaves it open.
		if (menu == this.activeMenu)
		{
			this.HandleWaypointEditEnded();
		}
	}
}
