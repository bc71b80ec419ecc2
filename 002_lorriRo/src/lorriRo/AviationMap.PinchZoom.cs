/*
 * Handles marker taps, pinch-to-zoom gestures and the startup loading of map layers. A pinch start
 * records the projection, the geographic point under the fingers and the starting scale, then
 * pauses rendering. Each pinch update turns the gesture scale into a target map scale, snaps it to
 * chart-layer scales, smooths large jumps over several frames and rescales around the pinch
 * center. A pinch end waits for smoothing to settle, then turns snapping and rendering back on and
 * redraws at a corrected center. Tap handling keeps time deadlines in fields to tell single taps
 * from double taps and to swallow a tap after context options are disqualified.
 */
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.MapLayers;
using System;
using System.Drawing;

namespace lorriRo
{
	public partial class AviationMap
	{
		/// <summary>
		/// Copies the custom procedure path from the temporary route plan into the active flight
		/// plan. Procedures are reloaded only when that plate is already loaded. The change event
		/// is raised through the plan of the previewed procedure's first waypoint, so it is skipped
		/// when there are no waypoints.
		/// </summary>
		private void ApplyPreviewedProcedure()
		{
			RouteLayer.TempPlan.Route.UpdateRouteData();
			string text = RouteLayer.TempPlan.GetCustomProcPath(PreviewedProcedure.Plate);
			AppState.ActiveFlightPlan.SetCustomProcPath(PreviewedProcedure.Plate, text);
			if (AppState.ActiveFlightPlan.IsProcedureLoaded(PreviewedProcedure.Plate, true))
			{
				AppState.ActiveFlightPlan.ReloadProcedures();
				AppState.ActiveFlightPlan.Route.UpdateRouteData();
			}
			PreviewedProcedure.OnFlightPlanModified();
			if (PreviewedProcedure.Waypoints.Count > 0)
			{
				Waypoint waypoint = PreviewedProcedure.Waypoints[0];
				waypoint.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.ProcedureToggled, null));
			}
			SetMapChanged("ApproachToggled");
		}

		public void DisqualifyNextContextOptions(bool isDisqualified)
		{
			if (isDisqualified)
			{
				// Sets a 500 ms deadline that IsContextOptionsBlocked compares against application
				// time.
				contextOptionsBlockedUntil = Time.ApplicationTime + Time.FromMilliseconds(500L);
			}
			else
			{
				contextOptionsBlockedUntil = Time.Zero;
			}
		}

		private bool IsContextOptionsBlocked()
		{
			return Time.ApplicationTime < contextOptionsBlockedUntil;
		}

		private void HandleMarkerTap(Coordinate location, Waypoint waypoint, bool isOnRouteLine)
		{
			if (AppServices.AppSettings.LockMapInteraction || IsSketchMode)
			{
				return;
			}
			// Only one tap is swallowed: the block is cleared and the tap is dropped.
			if (IsContextOptionsBlocked())
			{
				DisqualifyNextContextOptions(false);
				return;
			}
			if (AppState.AppSettings.SimpleMarkerTap)
			{
				ShowTempMarker(location, waypoint, isOnRouteLine);
				return;
			}
			IsMapChangePending = false;
			// pinchStartTime serves here as a 250 ms double-tap window. A tap outside the window
			// records its point, opens a new window and falls through to ShowTempMarker. For
			// example, a tap at t=0 opens the window until t=250, and a second tap at t=100 within
			// 24 px of the first takes the show-location branch. A second tap in the window but 24
			// px or more away shows a temp marker and does not reopen the window.
			if (Time.ApplicationTime > pinchStartTime)
			{
				lastTapPoint = MouseDownPoint;
				pinchStartTime = Time.ApplicationTime + Time.FromMilliseconds(250L);
			}
			else if (MathUtil.DistanceBetweenPoints(lastTapPoint.X, lastTapPoint.Y, MouseDownPoint.X, MouseDownPoint.Y) < 24.0)
			{
				IsMapChangePending = true;
				Log.Info(StringTable.Lookup(48932), location, waypoint, isOnRouteLine);
				if (AppServices.AppSettings.IsRunning)
				{
					AppServices.AppSettings.EndSession();
				}
				AppServices.AppSettings.ShowLocation(location, waypoint, isOnRouteLine);
				// Holds off drag handling for 200 ms after the tap.
				NextAllowedDragTime = Time.ApplicationTime + Time.FromMilliseconds(200L);
				return;
			}
			ShowTempMarker(location, waypoint, isOnRouteLine);
		}

		/// <summary>
		/// In simple-tap mode this always ends the session and adds a temporary marker. Otherwise
		/// it toggles: a running session is ended, and if none is running the info panel opens.
		/// </summary>
		private void ShowTempMarker(Coordinate location, Waypoint waypoint, bool isOnRouteLine)
		{
			if (AppState.AppSettings.SimpleMarkerTap)
			{
				Log.Info("OnMarkerSecondarySingleTap - {0}, {1}, {2}", location, waypoint, isOnRouteLine);
				AppServices.AppSettings.EndSession();
				MarkerLayer.Instance.AddTempMarker(location, waypoint, isOnRouteLine);
			}
			else
			{
				Log.Info("OnMarkerSecondarySingleTap - {0}, {1}, {2}, {3}", location, waypoint, isOnRouteLine, AppServices.AppSettings.IsRunning);
				if (AppServices.AppSettings.IsRunning)
				{
					AppServices.AppSettings.EndSession();
				}
				else
				{
					AppServices.AppSettings.ShowInfoPanel(location, waypoint, isOnRouteLine, true, true);
				}
			}
			NextAllowedDragTime = Time.ApplicationTime + Time.FromMilliseconds(200L);
		}

		/// <summary>
		/// Backed by the isMapDragEnabled field.
		/// </summary>
		public bool IsPinchInProgress
		{
			get
			{
				return isMapDragEnabled;
			}
			private set
			{
				isMapDragEnabled = value;
			}
		}

		/// <summary>
		/// Backed by isMapZoomEnabled. Setting the same value does nothing. In sketch mode a change
		/// is passed on to sketch panning and the controls are laid out again.
		/// </summary>
		public bool IsMultiTouch
		{
			get
			{
				return isMapZoomEnabled;
			}
			set
			{
				if (isMapZoomEnabled == value)
				{
					return;
				}
				isMapZoomEnabled = value;
				if (IsSketchMode)
				{
					AppState.MapEventRouter.Sketch.IsPanningOn = isMapZoomEnabled;
					AppState.MapEventRouter.LayoutControls();
					AllowFastRenderInSketchMode();
				}
			}
		}

		public bool OnPinchStarted(PinchEventArgs e)
		{
			// The projection is cloned before the touch-disabled check, so even a refused pinch
			// replaces the saved projection.
			_pinchStartedProjection = Projection.Clone(false);
			Log.Info(StringTable.Lookup(49070), e);
			if (IsTouchDisabledUntilNextRender)
			{
				return false;
			}
			isWaypointDragging = false;
			lastPinchEventArgs = e;
			IsPinchInProgress = true;
			if (!AppServices.AppSettings.IsRunning)
			{
				AppServices.AppSettings.SetMapButtonsEnabled(false);
			}
			AppServices.AppSettings.SetUpdatesEnabled(false);
			// The base image offset is removed before the screen point is converted, so
			// cachedCenter is the map coordinate under the fingers.
			cachedCenter = mapProjection.ScreenXYToCoord(e.CenterPosition.X - ImageManager.BaseImageOffsetX, e.CenterPosition.Y - ImageManager.BaseImageOffsetY);
			StopRendering(cacheLock, StringTable.Lookup(49043));
			Instance.AbortInProgressRender("Pinch");
			// cachedZoomLevel is the baseline that each later gesture scale divides.
			cachedZoomLevel = Scale;
			pinchCenter = e.CenterPosition;
			lorriRo.MapLayers.TileLayer2.DisableSnap = true;
			return true;
		}

		public void OnPinchEnded(PinchEventArgs e)
		{
			isWaypointDragging = true;
			// isRouteDragging is true while ApplyPinchZoom still has a smoothing step pending.
			// Setting isWaypointDragging above turns smoothing off, so the extra ApplyPinchZoom
			// call here clears isRouteDragging. The retry 70 ms later then runs the rest of the
			// end handling.
			if (isRouteDragging)
			{
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70L), () => OnPinchEnded(e));
				ApplyPinchZoom();
				return;
			}
			lorriRo.MapLayers.TileLayer2.SnapErrorThreshold = 0.05;
			lorriRo.MapLayers.TileLayer2.DisableSnap = false;
			IsPinchInProgress = false;
			AppServices.AppSettings.SetUpdatesEnabled(true);
			if (!AppServices.AppSettings.IsRunning)
			{
				AppServices.AppSettings.SetMapButtonsEnabled(true);
			}
			if (deferredZoom.HasValue)
			{
				currentZoomLevel = deferredZoom.Value;
				deferredZoom = null;
			}
			// Scales the pinch center's offset from the screen center by the zoom change. Example:
			// Width 800 and center X 600 give an offset of 200. With Scale 2000 and
			// cachedZoomLevel 4000 the ratio is 0.5, so the offset becomes 100 and X becomes 500.
			Point centerPosition = lastPinchEventArgs.CenterPosition;
			int halfWidth = Width / 2;
			int halfHeight = Height / 2;
			int offsetX = centerPosition.X - halfWidth;
			int offsetY = centerPosition.Y - halfHeight;
			double zoomRatio = (double)Scale / (double)cachedZoomLevel;
			offsetX = (int)Math.Round((double)offsetX * zoomRatio);
			offsetY = (int)Math.Round((double)offsetY * zoomRatio);
			centerPosition = new Point(halfWidth + offsetX, halfHeight + offsetY);
			DrawOverlayCore("PinchUpdated", cachedCenter, centerPosition.X, centerPosition.Y, false, _pinchStartedProjection);
			SetMapChanged("Finished Pinching");
			ShowZoomLevel(zoomRatio);
			ClearEarliestTimeForNextRender("Finished Pinching");
			StartRendering(cacheLock, "Finished Pinching");
			isFrameCaptured = true;
		}

		private void ApplyPinchZoom()
		{
			if (!IsPinchInProgress)
			{
				return;
			}
			if (IsSketchModeDrawing && Time.ApplicationTime < ImageManager.EarliestTimeToCombine)
			{
				AllowFastRenderInSketchMode();
			}
			bool isSmoothing = false;
			// Milliseconds since the last call, clamped to 20–50. Smaller gaps pick tighter
			// smoothing thresholds below.
			int frameGapMs = (int)(Time.ApplicationTime.Milliseconds - lastPaintTime.Milliseconds);
			frameGapMs = MathUtil.Clamp(frameGapMs, 20, 50);
			lastPaintTime = Time.ApplicationTime;
			try
			{
				PinchEventArgs pinchEventArgs = lastPinchEventArgs;
				int halfWidth = Constants.Width >> 1;
				int halfHeight = Constants.Height >> 1;
				int offsetX = pinchCenter.X - halfWidth;
				int offsetY = pinchCenter.Y - halfHeight;
				// A larger gesture scale gives a smaller map scale value. For example, cached 4000
				// and gesture 2.0 give 2000 before clamping. The snap direction is -1 when the
				// fingers spread (scale above 1) and 1 otherwise.
				int zoom = (int)((float)cachedZoomLevel / pinchEventArgs.Scale);
				ClampToZoomRange(ref zoom);
				int direction = (pinchEventArgs.Scale > 1f) ? (-1) : 1;
				int nextZoom = AppState.MapEventRouter.SnapScaleToChartLayer(zoom, direction);
				if (nextZoom != 0 && nextZoom != zoom)
				{
					// Hysteresis: a new snap target is adopted only when the gesture scale has
					// moved more than 7% since the last adoption. Example: last scale 2.0 and now
					// 2.1 give a ratio of 0.952, a deviation of 0.048, so the previous target is
					// kept.
					if (nextZoom != lastPinchZoom)
					{
						double scaleRatio = lastPinchScale / (double)pinchEventArgs.Scale;
						if (Math.Abs(1.0 - scaleRatio) > 0.07)
						{
							lastPinchZoom = nextZoom;
							lastPinchScale = pinchEventArgs.Scale;
						}
						else
						{
							nextZoom = lastPinchZoom;
						}
					}
					// Defaults are threshold 0.07 and damping 0.8. Gaps under 25 ms use 0.042 and
					// 0.6, and gaps of 25–33 ms use 0.05 and 0.7.
					double threshold = 0.07;
					double damping = 0.8;
					if (frameGapMs < 34)
					{
						threshold = ((frameGapMs < 25) ? 0.042 : 0.05);
						damping = ((frameGapMs < 25) ? 0.6 : 0.7);
					}
					double inverseScale = 1.0 / (double)Scale;
					double zoomDelta = zoom - Scale;
					double nextDelta = nextZoom - Scale;
					double dampedDelta = damping * Math.Abs(zoomDelta * inverseScale);
					// When the raw and snapped targets lie on the same side of the current scale,
					// the threshold rises to the damped relative change if that is larger.
					if (zoomDelta * nextDelta > 0.0 && Math.Abs(dampedDelta) > Math.Abs(threshold))
					{
						threshold = dampedDelta;
					}
					bool zoomingIn = nextZoom < Scale;
					// The relative step from Scale to the target, measured as a ratio above 1 in
					// both directions.
					double change = Math.Abs((zoomingIn ? ((double)Scale / (double)nextZoom) : ((double)nextZoom * inverseScale)) - 1.0);
					// Large steps move only part way, to a weighted average, and the rest is
					// re-applied after the next paint. Example: Scale 1000 and raw and snapped
					// targets of 500 give a threshold of 0.8×0.5=0.4 and a change of 1.0. The
					// weight is 2.5, so the step becomes (2500+500)/3.5 = 857. Changes of 3.0 or
					// more jump directly.
					if (!isWaypointDragging && change > threshold && change < 3.0)
					{
						double weight = change / threshold;
						nextZoom = (int)((weight * (double)Scale + (double)nextZoom) / (weight + 1.0));
						isSmoothing = true;
					}
					zoom = nextZoom;
					if (isSmoothing)
					{
						ExecuteAfterNextPaint(new Action(ApplyPinchZoom));
					}
				}
				// The pinch offset is multiplied by 1 − cached/zoom, and the movement of the pinch
				// center since the start is added. Example: cached 4000 and zoom 2000 give a
				// factor of −1, so an offset of 200 becomes −200.
				double zoomRatio = (double)cachedZoomLevel / (double)zoom;
				double factor = 1.0 - zoomRatio;
				offsetX = (int)((double)offsetX * factor);
				offsetY = (int)((double)offsetY * factor);
				Point drift = new Point(pinchEventArgs.CenterPosition.X - pinchCenter.X, pinchEventArgs.CenterPosition.Y - pinchCenter.Y);
				Point center = new Point(halfWidth + offsetX + drift.X, halfHeight + offsetY + drift.Y);
				lorriRo.MapLayers.TileLayer2.DisableSnap = true;
				SetScale(zoom, center);
			}
			finally
			{
				// Runs even if scaling throws, so OnPinchEnded always sees whether a smoothing
				// step is pending.
				isRouteDragging = isSmoothing;
			}
		}

		/// <summary>
		/// Each update stores the gesture, reasserts pinch state, keeps buttons and updates off,
		/// and applies the zoom.
		/// </summary>
		public void OnPinchUpdated(PinchEventArgs e)
		{
			lastPinchEventArgs = e;
			IsPinchInProgress = true;
			if (!AppServices.AppSettings.IsRunning)
			{
				AppServices.AppSettings.SetMapButtonsEnabled(false);
			}
			AppServices.AppSettings.SetUpdatesEnabled(false);
			ApplyPinchZoom();
		}

		private void RenderOverlays(Graphics graphics)
		{
			RenderMapControls(graphics);
			RouteLayer.Instance.RenderEditedWaypoint(graphics);
		}

		public void CombineAndDraw()
		{
			// Runs RenderMap while holding the ImageManager lock.
			Lock.Execute(ImageManager, "CombineAndDraw", RenderMap);
		}

		/// <summary>
		/// Builds a rivers layer with four detail levels and four maximum scales, and a hydro layer
		/// with six levels and five maximum scales. The hydro folder takes an "8k" or "4k" suffix
		/// depending on whether high-resolution data exists. Both layers are registered together as
		/// one set under the Hydro type.
		/// </summary>
		private void LoadWaterLayers(string path)
		{
			int[] riverMaxScales = new int[4]
			{
				150,
				350,
				800,
				4000
			};
			int[] hydroMaxScales = new int[5]
			{
				150,
				350,
				800,
				2000,
				8000
			};
			string[] riverResolutions = new string[4]
			{
				"1",
				"2",
				"3",
				"4"
			};
			lorriRo.MapLayers.LineShapeSectorLayer lineShapeSectorLayer = lorriRo.MapLayers.LineShapeSectorLayer.CreateLayer(Map.VectorLayer.Type.Rivers, "", MapStyleCatalog.WaterShallowStyle, false, false, false, lorriRo.Data.SectorTreeSettings.FourDetailSet, path + "\\River-Vector", riverResolutions, riverMaxScales);
			RiversData = (UseHiRezforEFIS ? lineShapeSectorLayer.HiRezData : lineShapeSectorLayer.NextHiRezData);
			string text = (Constants.DoesHiRezHydroDataExist ? "8k" : "4k");
			lorriRo.MapLayers.LineShapeSectorLayer lineShapeSectorLayer3 = lorriRo.MapLayers.LineShapeSectorLayer.CreateLayerWithFactory(Map.VectorLayer.Type.Hydro, "", MapStyleCatalog.WaterShallowStyle, false, false, true, lorriRo.Data.SectorTreeSettings.SixDetailSet, path + StringTable.Lookup(48683) + text, new string[6]
			{
				"1",
				"2",
				"3",
				"4",
				"5",
				"6"
			}, hydroMaxScales, new Func<GeoShape>(GeoShape.Hydro.ConstructorMethod));
			HydroData = (UseHiRezforEFIS ? lineShapeSectorLayer3.HiRezData : lineShapeSectorLayer3.NextHiRezData);
			Map.VectorLayerSet vectorLayerSet = new Map.VectorLayerSet(Map.VectorLayer.Type.RiversAndLakes, new Map.VectorLayer[2]
			{
				lineShapeSectorLayer,
				lineShapeSectorLayer3
			});
			AddVectorLayer(VectorLayerType.Hydro, vectorLayerSet);
		}

		private void LoadRasterMap(string path)
		{
			bootLog.Add("Setting VectorLayerType RasterMap");
			AddVectorLayer(VectorLayerType.RasterMap, new lorriRo.MapLayers.TileLayer2(path));
		}

		private void LoadMapLayers(string path, Weather.Controller controller, string airplaneSetting)
		{
			weatherController = controller;
			if (Constants.UseHighResHydroData)
			{
				// If the water layers fail, the high-resolution flag is cleared so the coastline
				// branch below runs instead. A corrupted-resource warning is scheduled for 30 s
				// later.
				try
				{
					LoadWaterLayers(dataRoot);
				}
				catch (Exception ex)
				{
					Log.Error("Exception initializing Rivers: {0}", ex);
					Constants.UseHighResHydroData = false;
					Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(30), () => ComponentCatalog.CorruptedResourceWarner.Instance.WarnCorruptedResources());
				}
			}
			if (!Constants.UseHighResHydroData)
			{
				bootLog.Add("Adding Coastlines and internal boundaries");
				lorriRo.MapLayers.LineShapeSectorLayer lineShapeSectorLayer = lorriRo.MapLayers.LineShapeSectorLayer.CreateLayerFromStyles(Map.VectorLayer.Type.Coastlines, "", MapStyleCatalog.RoadStyles, false, false, true, lorriRo.Data.SectorTreeSettings.FourDetailSet, dataRoot + "\\Coast-Vector", new string[4]
				{
					"1",
					"2",
					"3",
					"4"
				}, new int[3]
				{
					200,
					350,
					1000
				});
				AddVectorLayer(VectorLayerType.NorthAmerica, lineShapeSectorLayer);
				lineShapeSectorLayer.baseColorBrush = mapPalette.landBrush;
				lineShapeSectorLayer.SynchFillBrushWithPen0 = false;
			}
			// The land outline is added only when high-resolution water data loaded.
			if (Constants.UseHighResHydroData)
			{
				lorriRo.MapLayers.LineShapeSectorLayer lineShapeSectorLayer2 = lorriRo.MapLayers.LineShapeSectorLayer.CreateLayer(Map.VectorLayer.Type.LandOutline, "", MapStyleCatalog.StateBoundariesStyle, false, false, false, lorriRo.Data.SectorTreeSettings.OneDetailSet, dataRoot + "\\Land", new string[1]
				{
					""
				}, new int[0]);
				AddVectorLayer(VectorLayerType.LandOutline, lineShapeSectorLayer2);
			}
			// The remaining layers are added in this fixed sequence. The numbered bootLog entries
			// record how far startup got.
			bootLog.Add("Adding other items");
			AddRiversLayer(dataRoot);
			AddStatesLayer(dataRoot);
			AddRoadsLayer(dataRoot);
			bootLog.Add("8");
			AddMarkerLayer();
			CreateWeatherLayers();
			bootLog.Add("7");
			AddNavaidLayer(VectorLayerType.NavaidsFar);
			AddAirspaceLayers(dataDirectory);
			CreateAirspaceLayers(dataDirectory);
			CreateAirportLayers();
			AddTfrLayers();
			InitializeMetLayer();
			InitializeAdsbMetLayer();
			CreateChartLayers();
			AddExtendedRunwayLayer();
			bootLog.Add("5");
			AddNavaidLayer(VectorLayerType.NavaidsNear);
			bootLog.Add("4");
			AddObstructionLayer();
			bootLog.Add("2");
			AddFlightHistoryLayers();
			AddDebugProjectionLayer();
			AddRouteLayers();
			AddWeatherLayer(controller);
			AddWindsAloftLayer();
			CreateAirplaneLayer(chartPath, airplaneSetting);
			AddTrafficLayer();
			AddCustomLocationsLayer();
			AddFuelPriceLayer();
		}
	}
}
