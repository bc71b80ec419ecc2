using lorriRo.Data;
using lorriRo.Forms;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo
{
	public partial class AviationMap
	{
		/// <summary>
		/// Called when [mouse up].
		/// </summary>
		/// <param name="reason">The reason.</param>
		/// <param name="e">The <see cref="iMouseEventArgs"/> instance containing the event data.</param>
		public void OnMouseUp(string reason, iMouseEventArgs e)
		{
			List<Waypoint> list;

			IsMapPanning = false;
			IsMouseDown = false;
			this.ClosedPopupOnMouseDown = false;
			EFIS.EarliestTimeForNextLayerCombine = Time.Zero;
			if (!this.IsMultiTouch)
			{
				AppServices.AppSettings.SetTouchEnded(true);
				if (!AppServices.AppSettings.IsTouchDevice)
				{
					AppServices.AppSettings.SetClickEnded(true);
				}
			}
			this.IsBeingTouched = false;
			this.LastDragTime = Time.Zero;
			if (MeasureTool.Instance.DraggedPointIndex > 0)
			{
				MeasureTool.Instance.IsActive = false;
			}
			if (this.IsAirplaneTrackingLocked)
			{
				this.IsTrackUpPending = true;
				this.IsAirplaneTrackingLocked = false;
			}
			if (this.IsTrackUpPending)
			{
				this.FixedTrackUpAngle = Angle.Null;
			}
			if (!this.IsRendering)
			{
				this.holdFrameCount++;
				if (!this.IsSketchModeDrawing)
				{
					this.StartRendering(this.cacheLock, StringLookup.Get(48591));
				}
				// A short hold, at most 7 frames while not rendering, schedules one more
				// HandleMouseUp after 40 ms unless sketch mode is on. HandleMouseUp still runs
				// again further down in this same call.
				if (!this.ZPAnimator.IsAnimating && this.holdFrameCount <= 7)
				{
					if (!this.IsSketchMode)
					{
						Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(40L), delegate
						{
							this.HandleMouseUp(e);
						});
					}
				}
			}
			else
			{
				this.holdFrameCount = 0;
			}
			Time applicationTime = Time.ApplicationTime;
			Point mousePositionInitial = new Point(e.X, e.Y);
			this.MouseDownPoint = mousePositionInitial;
			// This is the time since the last touch, in milliseconds. It is only written to the
			// log.
			int msSinceLastTouch = (int)(applicationTime.Milliseconds - this.LastTouchTime.Milliseconds);
			// A tap-and-hold whose animation has completed counts as a right click.
			if (this._tapHoldAnimator.IsAnimating && this._tapHoldAnimator.IsCompleted)
			{
				Log.Info(StringLookup.Get(48604), new object[]
				{
					mousePositionInitial,
					msSinceLastTouch
				});
				this.RaiseMapRightClicked();
			}
			else
			{
				Log.Info(StringLookup.Get(48135), new object[]
				{
					mousePositionInitial,
					msSinceLastTouch,
					reason,
					this.ActiveMapControl
				});
			}
			// A press that started on the EFIS hands its release to the EFIS and returns early.
			// This skips route dragging, map click handling, OnTouched and the reset of
			// IsMouseDownOverRoute.
			if (this.IsMouseDownOnEFIS)
			{
				this.IsMouseDownOnEFIS = false;
				EFIS.Instance.OnMouseUp(mousePositionInitial, e.IsLeftButton);
				return;
			}
			// Map click handling runs only when HandleMouseUp did not consume the release and the
			// map is in a dragging state.
			if (!this.HandleMouseUp(e) && this.IsMapDragging)
			{
				if (this.MarkerLayer.MarkerCount > 0)
				{
					this.MarkerLayer.RemoveTempMarker();
				}
				bool wasDragged = false;
				if (this.SelectedWaypoint != null)
				{
					// A real drag of the selected route waypoint takes priority over click
					// handling. The drag is still ended even when the pointer did not move.
					wasDragged = this.routeWaypoints.Edited.WasDragged(Platform.Instance.MousePosition);
					if (wasDragged)
					{
						this.SetMouseStateUp();
						this.SetMapChanged(StringLookup.Get(48238));
					}
					this.routeWaypoints.Edited.OnDragEnded(Platform.Instance.MousePosition);
				}
				if (!wasDragged)
				{
					Point mousePosition = Platform.Instance.MousePosition;
					Coordinate coordinate = this.mapProjection.ScreenXYToCoord(mousePosition.X, mousePosition.Y);
					// This is true during the 160 ms window set further down on non-touch devices.
					// A second release inside that window neither opens the click handling nor
					// restarts the window.
					bool isInReleaseWindow = !AppServices.AppSettings.IsTouchDevice && Time.ApplicationTime < this.holdStartTime;
					if (AppServices.AppSettings.IsProcedureEditMode)
					{
						if (!this.HasPanned)
						{
							this.ShowContextPopup();
						}
					}
					else if (!isInReleaseWindow && (this._tapHoldAnimator.IsAnimating || this.IsMouseDownOverRoute) && ContextMenuEnabled)
					{
						if (this.routeWaypoints != null)
						{
							if (this.routeWaypoints.IsSelectedWaypointFocused)
							{
								this.routeWaypoints.IsSelectedWaypointFocused = false;
							}
							if (!this.RouteLayer.IsBeingEdited)
							{
								if (this.routeWaypoints.SelectedWaypoint != null)
								{
									this.routeWaypoints.SelectedWaypoint = null;
								}
							}
						}
						bool wasCancelled = e.WasCancelled;
						// A listener can cancel the default tap behaviour through the ref wasDragged. A
						// cancelled event never reaches the listeners at all.
						if (!e.WasCancelled)
						{
							MapClickedEventHandler mapClickedEventHandler = this.mapClickedHandler;
							if (mapClickedEventHandler != null)
							{
								this.SetMouseStateUp();
								mapClickedEventHandler(coordinate, mousePosition.X, mousePosition.Y, ref wasCancelled);
							}
						}
						if (!e.WasCancelled && !wasCancelled)
						{
							// A click while the measure tool is visible only hides the tool and
							// does not select or tap anything.
							if (MeasureTool.Instance.IsVisible)
							{
								MeasureTool.Instance.IsVisible = false;
							}
							else
							{
								Platform.Instance.PlayClick();
								list = NavDB.Find.WaypointsByLocation(coordinate, PixelCount.Standard);
								if (list.Count > 0)
								{
									if (RouteLayer.IsBeingEdited && CurrentRoute.SelectedWaypoint != list[0])
									{
										Waypoint waypoint = list[0];
										// While the destination is locked, the last waypoint of
										// its route cannot become the selection.
										if (!(AppServices.AppSettings.IsDestinationLocked && waypoint == waypoint.Route.LastWaypoint))
										{
											CurrentRoute.SelectedWaypoint = list[0];
										}
									}
									else if (!this._tapHoldAnimator.IsCompleted || AppServices.AppSettings.IsTouchDevice)
									{
										this.HandleMarkerTap(coordinate, null, false);
									}
								}
								else if (!this._tapHoldAnimator.IsCompleted || AppServices.AppSettings.IsTouchDevice)
								{
									this.HandleMarkerTap(coordinate, null, this.IsMouseDownOverRoute);
								}
							}
						}
					}
					else
					{
						if (!isInReleaseWindow)
						{
							// Starts the 160 ms window used above to ignore a following non-touch
							// release.
							this.holdStartTime = Time.ApplicationTime + Time.FromMilliseconds(160L);
						}
						this.TrackingAirplane = false;
					}
					SetMouseStateUp();
				}
				// The deferred action runs after every dragging release that HandleMouseUp did not
				// consume, whether or not a waypoint drag happened.
				Action action = this.deferredAction;
				if (action != null)
				{
					action();
				}
			}
			this.OnTouched();
			this.IsMouseDownOverRoute = false;
			if (this.IsSketchModeDrawing)
			{
				AppState.MapEventRouter.Sketch.HandleMouseUp(reason, e);
			}
		}

		/// <summary>
		/// Shows the context popup menu with the customization choices for the previewed procedure.
		/// </summary>
		private void ShowContextPopup()
		{
			ArincDB.ILoadedProcedure previewedProcedure = this.PreviewedProcedure;
			if (previewedProcedure != null)
			{
				bool closedPopupOnMouseDown = this.ClosedPopupOnMouseDown;
				if (!closedPopupOnMouseDown)
				{
					bool isPinchInProgress = this.IsPinchInProgress;
					// The context menu is offered only for a single-pointer release that did not
					// close a popup on the press and is not part of a pinch.
					if (!isPinchInProgress)
					{
						if (!this.IsMultiTouch)
						{
							lorriRo.Application.PopupMenu popupMenu = new lorriRo.Application.PopupMenu(((this.MouseDownClosestWaypoint != null) ? this.MouseDownClosestWaypoint.ObjectShortName : this.PreviewedProcedure.PlateType.ToString()) + StringLookup.Get(48246), this.MouseDownCoordinate, Platform.Instance.MousePosition, null);
							Waypoint waypoint = this.MouseDownClosestWaypoint;
							// A waypoint that has no equivalent in the active flight plan's route
							// is treated as if no waypoint were under the press, so none of the
							// removal items below are offered for it.
							if (waypoint != null && AppState.ActiveFlightPlan.Route.IndexOfEquivalent(waypoint) < 0)
							{
								waypoint = null;
							}
							if (waypoint != null && this.PreviewedProcedure.Waypoints.Count > 1)
							{
								//only check for exact equality not equivalence
								int waypointIndex = WaypointList.FindIndexOf(waypoint, this.PreviewedProcedure.Waypoints, true);
								if (waypointIndex < 0)
								{
									if (!waypoint.IsAirportLanding)
									{
										popupMenu.AddItem<Waypoint>(StringLookup.Get(48193), StringLookup.Get(48209), waypoint, new Action<Coordinate, Point, Waypoint>(FlightPlan.Select_RemoveWaypoint));
									}
								}
								else if (!waypoint.IsPseudoWaypoint && waypoint.ProcedureOwner == this.PreviewedProcedure)
								{
									if (waypoint.ProcedureElement != null)
									{
										// Trimming is allowed when the fix is first or last in the
										// procedure, or when the element before it has a fixed
										// location. Without this, a fix whose position comes from
										// the preceding leg would lose its reference.
										bool canTrim = waypoint.ProcedureElement.PreviousElement == null || waypoint.ProcedureElement.NextElement == null || !waypoint.ProcedureElement.PreviousElement.HasDynamicLocation;
										// "Remove after" needs at least one later waypoint to
										// remove and is not offered on approaches. For example,
										// with 5 waypoints it appears for indexes 0 to 3 only.
										if (canTrim && this.PreviewedProcedure.PlateType != Charts.Type.Approach && waypointIndex < this.PreviewedProcedure.Waypoints.Count - 1)
										{
											popupMenu.AddItem<int>(StringLookup.Get(48288), StringLookup.Get(48309), waypointIndex, new Action<Coordinate, Point, int>(this.RemoveWaypointsFromIndex));
										}
										// "Remove before" needs at least one earlier waypoint to
										// remove and is not offered on departures.
										if (canTrim && this.PreviewedProcedure.PlateType != Charts.Type.Departure && waypointIndex > 0 && (waypoint.ProcedureElement.PreviousElement == null || !waypoint.ProcedureElement.PreviousElement.HasDynamicLocation))
										{
											popupMenu.AddItem<int>(StringLookup.Get(48318), StringLookup.Get(48309), waypointIndex, new Action<Coordinate, Point, int>(this.RemoveWaypointsBeforeIndex));
										}
										if (canTrim && (waypoint.ProcedureElement.PreviousElement == null || !waypoint.ProcedureElement.PreviousElement.HasDynamicLocation))
										{
											popupMenu.AddItem<int>(StringLookup.Get(48193), StringLookup.Get(48209), waypointIndex, new Action<Coordinate, Point, int>(this.RemoveSelectedProcedureWaypoint));
										}
									}
									else
									{
										popupMenu.AddItem<int>(StringLookup.Get(48193), StringLookup.Get(48209), waypointIndex, new Action<Coordinate, Point, int>(this.RemoveSelectedProcedureWaypoint));
									}
								}
							}
							else if (this.PreviewedProcedure.PlateType == Charts.Type.Approach)
							{
								// On non-georeferenced plates, an approach with no usable waypoint
								// under the press may gain the nearest navaid, or failing that the
								// nearest fix, as a new approach fix.
								if (this.MapModeType == ModeType.NonGeorefPlates)
								{
									NavDB.GeoSearchable geoSearchable = null;
									List<NavDB.NavaidInfo.SearchResult> navaids = NavDB.Find.NavaidsByLocation(this.MouseDownCoordinate, PixelCount.Standard, 1, false);
									if (navaids.Count > 0)
									{
										geoSearchable = navaids[0];
									}
									else
									{
										List<NavDB.FixInfo.SearchResult> fixes = NavDB.Find.FixesByLocation(this.MouseDownCoordinate, PixelCount.Standard, 1);
										if (fixes.Count > 0)
										{
											geoSearchable = fixes[0];
										}
									}
									if (geoSearchable != null)
									{
										popupMenu.AddItem<NavDB.GeoSearchable>(StringLookup.Get(48273) + geoSearchable.ObjectCode + StringLookup.Get(48355) + geoSearchable.ObjectType + StringLookup.Get(36853), StringLookup.Get(48358), geoSearchable, new Action<Coordinate, Point, NavDB.GeoSearchable>(this.InsertGeoSearchWaypoint));
									}
								}
							}
							if (this.PreviewedProcedure.IsCustomized())
							{
								popupMenu.AddItem<ArincDB.ILoadedProcedure>(StringLookup.Get(48377) + this.PreviewedProcedure.PlateType, StringLookup.Get(48331), this.PreviewedProcedure, new Action<Coordinate, Point, ArincDB.ILoadedProcedure>(this.RemoveProcCustomEdits));
								// The revert item is added last, so HighlightLastItem marks it and
								// not one of the removal items.
								popupMenu.HighlightLastItem();
							}
							// No menu is shown when none of the conditions above added an item.
							if (popupMenu.MenuItemsCount > 0)
							{
								popupMenu.Show();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Remove any custom edits such as customizations for a procedure. Also reload route so that Calculated Route Path Distance
		/// uses official procedures and not the latest customized edits.
		/// </summary>
		/// <param name="coord">The coord.</param>
		/// <param name="mouseLoc">The mouse loc.</param>
		/// <param name="proc">The proc.</param>
		public void RemoveProcCustomEdits(Coordinate coord, Point mouseLoc, ArincDB.ILoadedProcedure proc)
		{
			lorriRo.MapLayers.RouteLayer.TempPlan.SetCustomProcPath(proc.Plate, "");
			lorriRo.MapLayers.RouteLayer.TempPlan.ReloadProcedures();
			// The previewed procedure is fetched again after the reload, so it refers to the
			// official version. The active plan is reset only if it has this plate loaded.
			this.PreviewedProcedure = lorriRo.MapLayers.RouteLayer.TempPlan.GetLoadedPlateProcedure(proc.Plate);
			if (AppState.ActiveFlightPlan.IsProcedureLoaded(this.PreviewedProcedure.Plate, true))
			{
				AppState.ActiveFlightPlan.SetCustomProcPath(proc.Plate, "");
				AppState.ActiveFlightPlan.ReloadProcedures();
			}
			this.ApplyPreviewedProcedure();
		}

		/// <summary>
		/// Inserts the searched fix or navaid into the previewed procedure of the temporary plan.
		/// </summary>
		/// <param name="coord">The coordinate of the mouse position</param>
		/// <param name="mouseLoc">The mouse position on the screen</param>
		/// <param name="waypoint">The fix or navaid to insert</param>
		private void InsertGeoSearchWaypoint(Coordinate coord, Point mouseLoc, NavDB.GeoSearchable waypoint)
		{
			AviationMap.Procedure_InsertWaypoint(this.PreviewedProcedure, waypoint, lorriRo.MapLayers.RouteLayer.TempPlan, true);
			this.ApplyPreviewedProcedure();
		}

		/// <summary>
		/// Insert a waypoint into a procedure and, if requested, into the plan's route.
		/// </summary>
		/// <param name="proc">The procedure to insert the item into.</param>
		/// <param name="item">Either a waypoint or an object which can be converted to a waypoint.</param>
		/// <param name="fp">Route data system. It could be a active route or a temp route or past plans.</param>
		/// <param name="insertPlan">if set to <c>true</c> the waypoint is also inserted into the plan's route.</param>
		/// <returns>Return the route index of the inserted waypoint, or -1.</returns>
		public static int Procedure_InsertWaypoint(ArincDB.ILoadedProcedure proc, object item, FlightPlan fp, bool insertPlan)
		{
			WaypointList route = fp.Route;
			bool removeProceduralPoints = true;
			if (insertPlan)
			{
				// Removing take-off end points first keeps route indexes taken below consistent
				// with the insertion.
				route._RemoveTakeOffEndPoints(removeProceduralPoints);
			}
			int airportIndex = fp.Route.IndexOf(proc.Airport);
			int insertIndex = -1;
			if (proc.Waypoints.Count > 0)
			{
				insertIndex = fp.Route.IndexOf(proc.Waypoints[0]);
			}
			else if (proc.PlateType == Charts.Type.Approach)
			{
				// An approach with no waypoints falls back to inserting at the airport's index in
				// the route.
				insertIndex = airportIndex;
			}
			Waypoint waypoint = item as Waypoint;
			if (waypoint == null)
			{
				waypoint = AviationMap.CreateWaypointFromSearch(item as NavDB.GeoSearchable, fp, proc);
			}
			waypoint.ProcedureOwner = proc;
			if (proc.PlateType == Charts.Type.Approach)
			{
				int computedIndex = fp.DetermineWaypointInsertionIndex(waypoint, waypoint.Location);
				// The computed position is used only if it lies after the procedure's first
				// waypoint and no later than the airport.
				if (computedIndex > insertIndex && computedIndex <= airportIndex)
				{
					insertIndex = computedIndex;
				}
			}
			// The waypoint always goes to the front of the procedure list, whatever its route
			// index. A result of -1 means it was not placed in the route.
			proc.Waypoints.Insert(0, waypoint);
			if (insertPlan && insertIndex >= 0)
			{
				fp.Route.InsertWaypointAt(insertIndex, waypoint);
				fp.Route.UpdateRouteData();
			}
			proc.OnFlightPlanModified();
			fp.SaveActive();
			return insertIndex;
		}

		/// <summary>
		/// Creates a waypoint on the plan's route from a fix or navaid search result.
		/// </summary>
		/// <param name="item">The search result, which could be a fix or navaid.</param>
		/// <param name="plan">The plan whose route owns the waypoint.</param>
		/// <param name="procedure">The procedure owning the waypoint.</param>
		/// <returns>Waypoint.</returns>
		private static Waypoint CreateWaypointFromSearch(NavDB.GeoSearchable item, FlightPlan plan, ArincDB.ILoadedProcedure procedure)
		{
			Waypoint waypoint = new Waypoint(plan.Route, item.ObjectLocation);
			NavDB.FixInfo.SearchResult fixResult = item as NavDB.FixInfo.SearchResult;
			if (fixResult != null)
			{
				waypoint.AssociateToFix(fixResult.Fix);
			}
			else
			{
				NavDB.NavaidInfo.SearchResult navaidResult = item as NavDB.NavaidInfo.SearchResult;
				if (navaidResult != null)
				{
					waypoint.AssociateToNavaid(navaidResult.Navaid);
				}
			}
			waypoint.ProcedureOwner = procedure;
			return waypoint;
		}

		/// <summary>
		/// Removes the procedure waypoint at the given index and applies the previewed procedure.
		/// </summary>
		/// <param name="coord">The coordinate of the mouse position</param>
		/// <param name="mouseLoc">The mouse position on the screen</param>
		/// <param name="startIndex">The index of the waypoint to remove</param>
		private void RemoveSelectedProcedureWaypoint(Coordinate coord, Point mouseLoc, int startIndex)
		{
			AppState.ActiveFlightPlan.Route._RemoveTakeOffEndPoints(true);
			this.RemoveProcedureWaypoint(startIndex);
			this.ApplyPreviewedProcedure();
		}

		/// <summary>
		/// Removes all procedure waypoints before the given index.
		/// </summary>
		/// <param name="coord">The coordinate of the mouse position</param>
		/// <param name="mouseLoc">The mouse position on the screen</param>
		/// <param name="startIndex">The index of the first waypoint to keep</param>
		private void RemoveWaypointsBeforeIndex(Coordinate coord, Point mouseLoc, int startIndex)
		{
			AppState.ActiveFlightPlan.Route._RemoveTakeOffEndPoints(true);
			// Removing index 0 repeatedly shifts the list each time. For example, startIndex 3
			// removes the original items 0, 1 and 2.
			for (int i = 0; i < startIndex; i++)
			{
				this.RemoveProcedureWaypoint(0);
			}
			this.ApplyPreviewedProcedure();
		}

		/// <summary>
		/// Removes all procedure waypoints after the given index.
		/// </summary>
		/// <param name="coord">The coordinate of the mouse position</param>
		/// <param name="mouseLoc">The mouse position on the screen</param>
		/// <param name="startIndex">The index of the last waypoint to keep</param>
		private void RemoveWaypointsFromIndex(Coordinate coord, Point mouseLoc, int startIndex)
		{
			int i = startIndex + 1;
			AppState.ActiveFlightPlan.Route._RemoveTakeOffEndPoints(true);
			// Removing at the same index while the count exceeds it deletes every waypoint after
			// startIndex.
			while (this.PreviewedProcedure.Waypoints.Count > i)
			{
				this.RemoveProcedureWaypoint(i);
			}
			this.ApplyPreviewedProcedure();
		}

		/// <summary>
		/// subroutine to remove a waypoint while doing route customization works on any procedure.
		/// </summary>
		/// <param name="i">The index of the waypoint</param>
		private void RemoveProcedureWaypoint(int i)
		{
			if (i < this.PreviewedProcedure.Waypoints.Count)
			{
				Waypoint waypoint = this.PreviewedProcedure.Waypoints[i];
				this.PreviewedProcedure.Waypoints.RemoveAt(i);
				lorriRo.MapLayers.RouteLayer.TempPlan.Route.BaseRemove(waypoint);
				// Turn end points are removed only from the previewed procedure and the temporary
				// plan, and never from the active plan.
				if (waypoint.IsTurnEndPoint)
				{
					return;
				}
				if (AppState.ActiveFlightPlan.IsProcedureLoaded(this.PreviewedProcedure.Plate, true))
				{
					AppState.ActiveFlightPlan.Route.BaseRemove(waypoint);
				}
			}
		}
	}
}
