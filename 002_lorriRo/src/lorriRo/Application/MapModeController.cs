/*
 * Switches the shared aviation map between display modes and starts and ends sketch sessions on
 * top of them. StartSketchMode records the map mode in force in definedMapModeType, and
 * ExitSketchMode returns to that mode when no snapshot is restored. The one-argument SetMode looks
 * up the mode and moves onto the main form's thread. The four-argument overload does the actual
 * switch: it ends sketching, tracks the last non-plates mode, toggles the instruments panel
 * through PrepareNewInstrumentMode, and turns EFIS on or off depending on georef mode.
 */
using System;
using System.Drawing;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.Sketching;

namespace lorriRo.Application
{
	public static class MapModeController
	{
		/// <summary>
		/// Read from the map after the sketch session starts but before any plate-driven mode
		/// switch, so exiting returns to the mode used before sketching.
		/// </summary>
		static AviationMap.ModeType definedMapModeType;

		static AviationMap.ModeType lastAviationMapMode = AviationMap.ModeType.Vector;
		public static AviationMap.ModeType LastAviationMapMode
		{
			get { return lastAviationMapMode; }
			set
			{
				if (lastAviationMapMode != value)
					lastAviationMapMode = value;
			}
		}

		/// <summary>
		/// A plate names the sketch after itself. Diagram plates switch to their chart unless the
		/// map is already in NonGeorefPlates. Other plates force NonGeorefPlates.
		/// </summary>
		public static void StartSketchMode(SketchMode mode, Charts.FileSet plate)
		{
			if (!AviationMap.Instance.IsGeorefMode && mode == SketchMode.StillImage)
				AppState.MapEventRouter.LeaveChartView(Charts.Controller.ActiveLayer, false);

			if (plate != null)
			{
				var sketchName = SketchLayer.GetNameForPlateDiagram(plate);
				AppState.MapEventRouter.SketchMode.StartSketchMode(mode, sketchName);
				definedMapModeType = AviationMap.Instance.MapModeType;

				if (plate.IsDiagram && AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
					Charts.Controller.SetMapModeToChart(plate, true);
				else
					SetMode(AviationMap.ModeType.NonGeorefPlates);
			}
			else
			{
				AppState.MapEventRouter.SketchMode.StartSketchMode(mode, AppState.AppSettings.MapSketchName);
				definedMapModeType = AviationMap.Instance.MapModeType;
			}

			AppState.MapEventRouter.LayoutControls();
		}

		public static void ExitSketchMode(string resumeMode)
		{
			AppState.MapEventRouter.SketchMode.EndSketchMode();

			// Falls back to the recorded mode only when TryRestoreSnapshot returns false.
			if (!AppState.TryRestoreSnapshot(resumeMode))
			{
				SetMode(definedMapModeType);
			}
		}

		public static void SetToLastFullAviationMapMode()
		{
			AviationMap.Instance.EnsureNormalMapMode();
		}

		public static void SetMode(AviationMap.ModeType modeType)
		{
			AviationMap.MapMode mode;
			// Mode types missing from MapModes are ignored.
			if (AppState.Map.MapModes.TryGetValue(modeType, out mode))
			{
				if (!AppState.MainForm.InvokeRequired)
				{
					SetMode(mode, Coordinate.Null, default(Point), recurse: true);
				}
				else
				{
					// Re-enters this same overload on the main form's thread, where InvokeRequired
					// is false and the switch proceeds.
					AppState.MainForm.Invoke(StringTable.Lookup(214062), new Action(delegate
					{
						SetMode(modeType);
					}));
				}
			}
		}

		public static void SetMode(AviationMap.MapMode mode, Coordinate coord, Point point, bool recurse)
		{
			SetMode(mode.ModeType, coord, point, recurse);
		}

		public static void SetMode(AviationMap.ModeType modeType, Coordinate coord, Point point, bool recurse)
		{
			AviationMap.ModeType currentModeType = AppState.StateStore.CurrentMapModeType;
			// Asking for the current mode is a no-op, so none of the side effects below run.
			if (currentModeType == modeType)
				return;

			AviationMap me = AviationMap.Instance;
			AppServices.AppSettings.PrepareRouteChange();
			AviationMap.MeasureTool.Instance.IsVisible = false;

			// During an instrument configuration edit, entering or leaving the panel is refused.
			// The message is deferred to the next tick and the mode stays unchanged.
			if (AppState.IsInstrumentConfigMode)
			{
				if (currentModeType == AviationMap.ModeType.InstrumentsPanel || modeType == AviationMap.ModeType.InstrumentsPanel)
				{
					Platform.Instance.ExecuteOnNextTick(() =>
					{
						iMessageBox.Show(AppState.MainForm, "You can not access the Flight Instruments panel while in the middle of an edit operation.", "", iMessageBox.Buttons.OK);
					});
					return;
				}
			}

			// Leaving the panel while the map is in instruments mode makes
			// PrepareNewInstrumentMode switch that mode off.
			if (currentModeType == AviationMap.ModeType.InstrumentsPanel)
			{
				AppState.StateStore.CurrentMapModeType = modeType;
				LastAviationMapMode = currentModeType;
				PrepareNewInstrumentMode();
			}
			else if (modeType == AviationMap.ModeType.InstrumentsPanel)
			{
				lorriRo.MapControls.AltimeterGauge.SnapToCurrentState = true;
				if (me.IsGeorefMode)
				{
					AppState.ChangeView(StringTable.Lookup(46687));
				}
				else if (me.IsNonGeorefPlatesMode && AppState.ActiveChart != null)
				{
					AppState.ChangeView(AppState.ActiveChart.UniqueID);
				}
			}

			// An active sketch survives only a switch to NonGeorefPlates.
			if (modeType != AviationMap.ModeType.NonGeorefPlates && AppState.MapEventRouter.SketchMode.Mode != SketchMode.None)
				AppState.MapEventRouter.SketchMode.EndSketchMode();

			// Captured before the store changes, so a group change caused by the new mode triggers
			// a reload below.
			int activeInstrumentGroup = AppState.StateStore.ActiveInstrumentGroup;
			if (modeType != AviationMap.ModeType.InstrumentsPanel)
			{
				if (!AviationMap.IsPlatesModeType(modeType))
					LastAviationMapMode = modeType;
			}

			AppState.StateStore.CurrentMapModeType = modeType;
			if (modeType == AviationMap.ModeType.InstrumentsPanel)
			{
				LastAviationMapMode = currentModeType;
				PrepareNewInstrumentMode();
			}
			else if (AppState.StateStore.ActiveInstrumentGroup != activeInstrumentGroup)
			{
				AppState.MapEventRouter.LoadInstrumentGroup(null, false, StringTable.Lookup(214073));
			}

			// Non-georef modes deactivate EFIS and end here.
			if (!me.IsGeorefMode)
			{
				EFIS.Instance.EnsureNotActive();
				return;
			}

			if (AppState.StateStore.IsEfisActive && !EFIS.Instance.IsActive)
			{
				EFIS.Instance.Activate(true);
				// Coordinate.Null, which the one-argument SetMode passes, leaves the map centre
				// where it is.
				if (!coord.Equals(Coordinate.Null))
					me.CenterLocation = coord;
			}
		}

		/// <summary>
		/// Toggles instruments mode. If it is on, it is turned off and controls are rebuilt with
		/// false; otherwise it is turned on and rebuilt with true. Any settings dialog open during
		/// configuration is closed first.
		/// </summary>
		static void PrepareNewInstrumentMode()
		{
			if (AppState.IsInstrumentConfigMode && AppServices.AppSettings.OpenDialog != null)
			{
				iMessageBox.Show(AppState.MainForm, StringTable.Lookup(214017), StringTable.Lookup(214190), iMessageBox.Buttons.OK);
				AppServices.AppSettings.CloseOpenDialog();
			}

			if (AppState.Map.IsInstrumentsMode)
			{
				AppState.Map.IsInstrumentsMode = false;
				AppState.InstrumentOptions = lorriRo.MapControls.InstrumentSettings.Load();
				AppState.MapEventRouter.BuildMapControls(null, false, StringTable.Lookup(214168));
				return;
			}

			AviationMap.Instance.IsInstrumentsMode = true;
			AppState.InstrumentOptions = lorriRo.MapControls.InstrumentSettings.Load();
			AppState.MapEventRouter.BuildMapControls(null, true, StringTable.Lookup(214249));
		}
	}
}
