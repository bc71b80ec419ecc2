using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.IO;

internal partial class MapOverlayManager
{
	/// <summary>
	/// Does nothing if a check form already exists or the active route has no waypoints. The wait
	/// cursor is set here, and the finally block always clears it.
	/// </summary>
	public void CheckRouteAirspace()
	{
		lorriRo.Coordinate1 tolerance = default;
		lorriRo.Coordinate startLocation = default;
		lorriRo.Coordinate1 zeroDistance = default;
		RouteCrossing crossing = default, pending = default;
		string suffixLetter = default, suffix = default;
		lorriRo.Forms.IAirspaceCheckForm existingForm = AppServices.AppSettings.AirspaceCheckForm;
		if (existingForm is not null)
			return;
		if (AppState.ActiveFlightPlan.Route.Count == 0)
			return;
		lorriRo.Platform.Instance.SetWaitCursor(true);
		try
		{
			List<lorriRo.Data.MetaDataResult> results = new List<lorriRo.Data.MetaDataResult>();
			zeroDistance = default;
			zeroDistance.BaseUnits = 0;
			// A zero-distance tolerance is passed to every leg's DistanceFromLineCalculator.
			tolerance = zeroDistance;
			startLocation = AppState.ActiveFlightPlan.Route[0].Location;
			// Airspaces that contain the first waypoint go in first, stamped with the start
			// location as their intersection point, so they come before any leg crossing.
			foreach (List<lorriRo.Data.MetaDataResult> group in AirportMapLayer.GroupMetaDataAt(startLocation, lorriRo.Map.VectorLayer.AirspaceLayers))
			{
				foreach (lorriRo.Data.MetaDataResult result in group)
				{
					result.IntersectionPoint = startLocation;
					results.Add(result);
				}
			}
			foreach (lorriRo.WaypointList.RouteLine routeLine in AppState.ActiveFlightPlan.Route.GetRouteLines())
			{
				lorriRo.MathUtil.DistanceFromLineCalculator calculator = new lorriRo.MathUtil.DistanceFromLineCalculator(routeLine.StartLocation, routeLine.EndLocation, tolerance, true);
				lorriRo.Data.MetaDataResult.ListSet lineResults = AppState.Map.GetMetaData(calculator, lorriRo.Map.VectorLayer.AirspaceLayers);
				List<RouteCrossing> crossings = new List<RouteCrossing>(lineResults.GetResultCount());
				foreach (lorriRo.Data.MetaDataResult result in lineResults.ToFlatList())
				{
					pending = default;
					pending.Metadata = result;
					crossing = pending;
					// Quantity holds the normalized distance of the crossing from the leg's start.
					// The crossings are sorted with CompareByUnits and then appended, so results
					// stay grouped by leg in GetRouteLines order.
					crossing.Quantity = calculator.FindNormalizedDistanceFromStartLocation(result.IntersectionPoint);
					crossings.Add(crossing);
				}
				crossings.Sort(RouteCrossing.CompareByUnits);
				foreach (RouteCrossing sorted in crossings)
					results.Add(sorted.Metadata);
			}
			if (results.Count == 0)
			{
				// The cursor is cleared before the modal message so it is not shown during the
				// dialog. The finally block clears it again, which does no harm.
				lorriRo.Platform.Instance.SetWaitCursor(false);
				lorriRo.iMessageBox.ShowModal(MainForm, StringTable.Lookup(317267), StringTable.Lookup(317368), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			try
			{
				Dictionary<string, lorriRo.Forms.AirspaceCheckEntry> entries = new Dictionary<string, lorriRo.Forms.AirspaceCheckEntry>();
				lorriRo.Forms.IAirspaceCheckForm checkForm = AppServices.AppSettings.CreateAirspaceCheckForm(MainForm);
				foreach (lorriRo.Data.MetaDataResult result in results)
				{
					// An exception on one result is swallowed, so only that result is skipped.
					try
					{
						lorriRo.GeoShape.IAirspace airspace = result.Item as lorriRo.GeoShape.IAirspace;
						if (airspace is not null)
						{
							string baseName = airspace.ComparableName;
							string key;
							// Strips one trailing suffix made of the looked-up separator text plus
							// a capital letter; Chr(1+64) to Chr(26+64) gives "A" to "Z". Only the
							// first matching letter is removed. For example, a name ending in that
							// text plus "C" loses it, so its lettered sections merge.
							for (int letterIndex = 1; letterIndex <= 26; letterIndex++)
							{
								char letter = Strings.Chr(letterIndex + 64);
								suffixLetter = letter.ToString();
								suffix = StringTable.Lookup(317314) + suffixLetter;
								if (baseName.EndsWith(suffix))
								{
									baseName = baseName.Substring(0, Strings.Len(baseName) - Strings.Len(suffix));
									break;
								}
							}
							// Example: base name "X" with limits 0 and 1200 feet gives the key
							// "X_0_1200".
							key = baseName + "_" + airspace.LowAltitude.Feet + "_" + airspace.HighAltitude.Feet;
							{
								// The first result for a key creates the entry and places its
								// check point at that result's intersection point. Later results
								// with the same key are merged into the entry, so each key gets
								// one check point, at its earliest location in result order.
								if (!entries.TryGetValue(key, out var entry))
								{
									entry = new lorriRo.Forms.AirspaceCheckEntry(airspace, result);
									entries.Add(key, entry);
									checkForm.AddCheckPoint(result.IntersectionPoint, entry);
								}
								else
								{
									entry.MergeAirspace(airspace, result);
								}
							}
						}
					}
					catch (Exception)
					{
					}
				}
				lorriRo.Platform.Instance.SetWaitCursor(false);
				checkForm.Show();
				return;
			}
			catch (Exception ex)
			{
				// A failure while creating the form or building entries is logged, and no form is
				// shown.
				lorriRo.Log.ErrorLimited("Error getting data for airspace check form", ex);
				return;
			}
		}
		finally
		{
			lorriRo.Platform.Instance.SetWaitCursor(false);
		}
	}
	
	private void ScheduleZoomLevelUpdate()
	{
		// Defers ShowZoomLevel by 120 ms instead of running it now.
		lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromMilliseconds(120L), AppState.Map.ShowZoomLevel);
	}
	
	public void HandleMapSelect(lorriRo.MapControl mapControl)
	{
		// Like the other handlers here, this first resets the pending scroll and redraw counters.
		PendingScrollX = 0;
		PendingRedrawCount = 0;
		AppState.Map.OnTouched();
		lorriRo.MapLayers.TileLayer2 tileLayer = AppState.Map.CurrentTileLayer;
		if (tileLayer is not null)
		{
			tileLayer.UserSelectMap();
		}
	}
	
	public void ShowMainMenuPopup(lorriRo.MapControl mapControl)
	{
		PendingScrollX = 0;
		PendingRedrawCount = 0;
		lorriRo.Application.MainMenuController.OpenPopupMenu();
	}
	
	private void HandleSketchMouseDown(lorriRo.MapControl mapControl)
	{
		// Undo in sketch mode is blocked until 420 ms after the current application time.
		lorriRo.SketchModeManager.Instance.EarliestTimeToUndo = lorriRo.Time.ApplicationTime + lorriRo.Time.FromMilliseconds(420L);
		PendingScrollX = 0;
		PendingRedrawCount = 0;
		// If the mouse is not held and a sketch is current, sketch mode resumes on it. Otherwise
		// the next hold-down is cancelled and the sketch manager opens.
		if (!mapControl.IsMouseDown && SketchManagerForm.CurrentSketchName != null)
		{
			lorriRo.SketchModeManager.Instance.IsSketchNotEdited = true;
			lorriRo.SketchModeManager.Instance.StartSketchMode(SketchManagerForm.CurrentSketchMode, SketchManagerForm.CurrentSketchName);
			return;
		}
		mapControl.CancelNextHoldDown = true;
		lorriRo.SketchModeManager.Instance.IsSketchNotEdited = true;
		SketchManagerForm.OpenSketchManager();
	}
	
	private void ShowInstrumentsSettingsMenu(lorriRo.MapControl mapControl)
	{
		PendingScrollX = 0;
		PendingRedrawCount = 0;
		lorriRo.MapControls.InstrumentSettings.SettingsMenu_Instruments(lorriRo.Coordinate.Null, lorriRo.Platform.Instance.MousePosition, null, null);
	}
	
	public void ApplySettingsToLayers()
	{
		lorriRo.Application.Settings settings = AppState.AppSettings;
		lorriRo.MapLayers.AirplaneLayer airplaneLayer = AppState.Map.AirplaneLayer;
		// Each flag pair comes from one enum value, so the two in a pair are never both on. Any
		// other enum value turns both off.
		airplaneLayer.ShowCourseLine = settings.CompassSetting == lorriRo.Application.Settings.CompassSettingENUM.CourseLine;
		airplaneLayer.ShowCompassRose = settings.CompassSetting == lorriRo.Application.Settings.CompassSettingENUM.CompassRose;
		airplaneLayer.ShowDynamicDistanceRings = settings.DistanceRings == lorriRo.Application.Settings.DistanceRingsENUM.DynamicRing;
		airplaneLayer.ShowTimeOnDynamicDistanceRing = AppState.AppSettings.ShowTimeOnDistanceRings;
		airplaneLayer.ShowFixedDistanceRings = settings.DistanceRings == lorriRo.Application.Settings.DistanceRingsENUM.FixedRings;
		AppState.Map.AllowDragRouteLine = settings.AllowDragRoute;
		AppState.Map.SetUserDisabled(lorriRo.AviationMap.VectorLayerType.ActiveFlightHistory, !settings.ShowFlightTrails);
		AppState.Map.SetUserDisabled(lorriRo.AviationMap.VectorLayerType.SavedFlightHistory, !settings.ShowHistoricFlightTrails);
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.Alert, settings.SUA_Alert);
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.MOA, settings.SUA_MOA);
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.Prohibited, settings.SUA_Prohibited);
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.Restricted, settings.SUA_Restricted);
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.Warning, settings.SUA_Warning);
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.TFR, settings.SUA_TFR);
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.TFRStadium, settings.SUA_TFRStadium);
		// METs and AdsbMETs always use ShadedOutlined, whatever the settings say.
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.METs, lorriRo.Application.Settings.SuaHighlightType.ShadedOutlined);
		ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType.AdsbMETs, lorriRo.Application.Settings.SuaHighlightType.ShadedOutlined);
	}
	
	private void ApplySuaHighlight(lorriRo.AviationMap.VectorLayerType layerType, lorriRo.Application.Settings.SuaHighlightType highlight)
	{
		// A layer that is missing is skipped. A layer of another type makes the cast below throw.
		lorriRo.Map.VectorLayer vectorLayer = AppState.Map.GetVectorLayer(layerType);
		if (vectorLayer == null)
			return;
		lorriRo.MapLayers.LineShapeSectorLayer sectorLayer = (lorriRo.MapLayers.LineShapeSectorLayer) vectorLayer;
		
		// The enum's zero value disables the layer and clears its drawing mode. A value that
		// matches no branch leaves the layer as it was.
		if (highlight == 0)
		{
			AppState.Map.SetUserDisabled(layerType, true);
			sectorLayer.DrawMode = lorriRo.MapLayers.LineShapeSectorLayer.ShadeMode.None;
			return;
		}
		if (highlight == lorriRo.Application.Settings.SuaHighlightType.Outlined)
		{
			AppState.Map.SetUserDisabled(layerType, false);
			sectorLayer.DrawMode = lorriRo.MapLayers.LineShapeSectorLayer.ShadeMode.LinesTransparent;
			return;
		}
		if (highlight == lorriRo.Application.Settings.SuaHighlightType.Shaded)
		{
			AppState.Map.SetUserDisabled(layerType, false);
			sectorLayer.DrawMode = lorriRo.MapLayers.LineShapeSectorLayer.ShadeMode.FillTransparent;
			return;
		}
		if (highlight == lorriRo.Application.Settings.SuaHighlightType.ShadedOutlined)
		{
			AppState.Map.SetUserDisabled(layerType, false);
			sectorLayer.DrawMode = lorriRo.MapLayers.LineShapeSectorLayer.ShadeMode.ShadedOutlined;
		}
	}
	
	public void AddHistoryItem(lorriRo.Data.IHistoryItem item)
	{
		if (item != null)
		{
			if (item.IgnoreAdd)
				return;
			// Scans from the end so RemoveAt never shifts entries not yet checked. Every
			// equivalent item is removed, and the new one is appended last as the most recent.
			int index = historyItems.Count - 1;
			while (index >= 0)
			{
				if (historyItems[index].IsEquivalentTo(item))
				{
					historyItems.RemoveAt(index);
				}
				index--;
			}
			historyItems.Add(item);
			TrimHistory();
		}
	}
	
	/// <summary>
	/// Removes the oldest items from index 0 until the count fits, then saves. For example, 12
	/// popup items per screen allow 9 history items. A limit of zero or less empties the list.
	/// </summary>
	public void TrimHistory()
	{
		int maxItems = MaxHistoryItems;
		while (historyItems.Count > maxItems)
		{
			historyItems.RemoveAt(0);
		}
		SaveHistory();
	}
	
	private void SaveHistory()
	{
		bool isBackgroundThread = AppState.IsBackgroundThread;
		// Off the background thread, the method re-queues itself with ExecuteOnNextTick and
		// returns. The write happens only on a call that finds IsBackgroundThread true.
		if (!isBackgroundThread)
		{
			lorriRo.Platform.Instance.ExecuteOnNextTick(SaveHistory);
			return;
		}
		string path = lorriRo.Constants.UserDir + StringTable.Lookup(317436);
		using StreamWriter streamWriter = new StreamWriter(path, false);
		
		streamWriter.WriteLine(10001);
		streamWriter.WriteLine(historyItems.Count);
		foreach (lorriRo.Data.IHistoryItem item in historyItems)
			item.Serialize(streamWriter);
	}
	
	public void LoadHistory()
	{
		string path = lorriRo.Constants.UserDir + StringTable.Lookup(317436);
		// A missing file leaves the list unchanged.
		if (!File.Exists(path))
		{
			return;
		}
		bool haserror = false;
		StreamReader streamReader = null;
		try
		{
			streamReader = new StreamReader(path);
			string line = streamReader.ReadLine();
			// A version mismatch is logged and returns without deleting the file.
			if (line != 10001.ToString())
			{
				lorriRo.Log.Error("iFlightPlanner.FrmMain.Instance.ReadSaveFile: unknown format {0} != {1}", line, 10001);
				return;
			}
			// Loaded items are appended to the existing list, with no clearing, trimming or
			// equivalence check.
			int count = int.Parse(streamReader.ReadLine());
			for (int index = 0; index < count; index++)
			{
				lorriRo.Data.IHistoryItem item = null;
				string typeName = streamReader.ReadLine();
				// A null line, meaning the file ended early, is skipped. A type name with no
				// matching prefix leaves item null, so nothing is added.
				if (typeName is null)
					continue;
				if (typeName.StartsWith("lorriRo.AviationMap.AirportLayer.AirportHistoryItem"))
				{
					item = lorriRo.Data.AirportHistoryItem.Deserialize(streamReader, typeName);
				}
				else if (typeName.StartsWith("lorriRo.Charts.FileSet"))
				{
					item = lorriRo.Charts.FileSet.Deserialize(streamReader, typeName);
				}
				else if (typeName.StartsWith("lorriRo.Sketching.Sketch"))
				{
					lorriRo.Sketching.Sketch sketch = lorriRo.Sketching.Sketch.Deserialize(streamReader, typeName, lorriRo.SketchMode.SketchMode_None);
					// A sketch is kept only if its file still exists on disk.
					if (lorriRo.Utilities.Paths.FileExists(sketch.Filepath))
					{
						item = sketch;
					}
				}
				if (item is not null)
				{
					historyItems.Add(item);
				}
			}
			return;
		}
		catch (Exception)
		{
			// Any exception, such as a count that fails to parse, sets the flag. The finally block
			// then closes the reader before deleting the file, so the bad file is not read again.
			haserror = true;
			return;
		}
		finally
		{
			streamReader?.Close();
			if (haserror)
			{
				File.Delete(path);
			}
		}
	}

	public static int MaxHistoryItems
	{
		get
		{
			// The history limit is three less than the popup menu's maximum items per screen.
			return lorriRo.Application.PopupMenu.GetMaxItemsPerScreen(0) - 3;
		}
	}
	
	public void HandleMapMenuRequest(lorriRo.MapControl mapControl)
	{
		// A map menu request always opens the history menu.
		ShowHistoryMenu();
	}
}
