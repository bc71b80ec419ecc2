/*
 * Positions the map screen's on-screen buttons and text, switches the active instrument group,
 * creates map buttons and reacts to waypoint editing. LayoutControls first flags every bar button
 * as off-screen, then fills numbered slots for one of three states: sketching, non-georeferenced
 * plates, or the normal map. HideButtons then hides whatever still carries the off-screen flag.
 * Instrument group changes reach subscribers through a static event whose handler list is updated
 * without locks. InitializeMap wires the shared waypoint edit manager's events, and the start, end
 * and drag-end handlers all finish by refreshing the map overlays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using lorriRo;
using lorriRo.Application;
using lorriRo.Forms;
using static lorriRo.Map;
using lorriRo.MapControls;
using lorriRo.Sketching;
using static lorriRo.Utilities;
using lorriRo.Data;

internal partial class MapOverlayManager
{
	// The fields of this class are declared once, in MapOverlayManager.cs (and DefaultTimeoutSeconds in
	// MapOverlayManager.PeriodicUpdate.cs); this part repeated them without their initial values.

	public void HandleMapTouch(MapControl map, Point p)
	{
	}

	/// <summary>
	/// Subscribers receive the wrapped group index set by SetActiveInstrumentGroup, not the raw
	/// index that was requested.
	/// </summary>
	public static event Action<int> InstrumentGroupChanged
	{
		add
		{
			// Lock-free add: combine onto the last observed list and publish only if no other
			// thread changed the field in between; otherwise retry with the value CompareExchange
			// returned.
			Action<int> action = countChangedAction;
			while (true)
			{
				Action<int> previous = action;
				Action<int> combined = (Action<int>)Delegate.Combine(previous, value);
				// CompareExchange returns the field's prior value, so reference equality with
				// previous means the swap took effect.
				action = Interlocked.CompareExchange(ref countChangedAction, combined, previous);
				if ((object)action == (object)previous)
				{
					break;
				}
			}
		}
		remove
		{
			// Same retry loop as add, removing the handler instead of combining it.
			Action<int> action = countChangedAction;
			while (true)
			{
				Action<int> previous = action;
				Action<int> reduced = (Action<int>)Delegate.Remove(previous, value);
				action = Interlocked.CompareExchange(ref countChangedAction, reduced, previous);
				if ((object)action == (object)previous)
				{
					break;
				}
			}
		}
	}

	public void SetActiveInstrumentGroup(int index)
	{
		string name = null;
		try
		{
			// The index wraps around. With 3 groups, 3 becomes 0 and -1 becomes 2. Values further
			// out are not reduced further: 5 becomes 0 and -4 becomes 2.
			AppState.StateStore.ActiveInstrumentGroup = index;
			if (AppState.StateStore.ActiveInstrumentGroup > AppState.InstrumentOptions.InstrumentGroups.Count - 1)
			{
				AppState.StateStore.ActiveInstrumentGroup = 0;
			}
			else if (AppState.StateStore.ActiveInstrumentGroup < 0)
			{
				AppState.StateStore.ActiveInstrumentGroup = AppState.InstrumentOptions.InstrumentGroups.Count - 1;
			}
			LoadInstrumentGroup(null, false, StringTable.Lookup(305698));
			AppState.StateStore.SaveIfNeeded(true);
			// With no groups, the index ends up 0 or -1 and this lookup throws. The catch below
			// logs the failure and no event is raised.
			name = AppState.InstrumentOptions.InstrumentGroups[AppState.StateStore.ActiveInstrumentGroup].Name;
			MessageView.AddMessage(StringTable.Lookup(305715) + name, iMessageBoxIcon.Information, 4.0);
			Log.Info(StringTable.Lookup(305670), new object[2]
			{
				index,
				name
			});
			// The handler list is copied to a local so that a concurrent remove cannot null it
			// between the check and the call.
			Action<int> action = countChangedAction;
			if (action != null)
			{
				action.Invoke(AppState.StateStore.ActiveInstrumentGroup);
			}
		}
		catch (Exception ex)
		{
			Log.Error(StringTable.Lookup(305766), new object[2]
			{
				index,
				ex
			});
		}
	}

	/// <summary>
	/// Used as the vertical stacking unit and equal to DefaultTimeoutSeconds, so every spacing
	/// derived from it changes with that constant.
	/// </summary>
	private static int ButtonSize
	{
		get
		{
			return DefaultTimeoutSeconds;
		}
	}

	private void MoveButtonsOffScreen(params MapPictureBox[] buttons)
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			MapPictureBox button = buttons[i];
			// Null entries are skipped, so callers can pass buttons that were never created.
			if (button != null)
			{
				button.IsOffScreen = true;
			}
		}
	}

	private void HideButtons(params MapPictureBox[] buttons)
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			MapPictureBox button = buttons[i];
			// Only buttons still flagged off-screen are hidden; buttons that were placed keep
			// their visibility as set during layout.
			if (button != null && button.IsOffScreen)
			{
				button.Visible = false;
			}
		}
	}

	public static bool IsCompactPortrait
	{
		get
		{
			return Constants.IsCompactLayout && Constants.IsPortraitMode;
		}
	}

	private bool InstrumentPanelActive => AppState.Map.IsInstrumentPanelMode;

	private bool IsNonGeorefPlatesActive => AppState.Map.IsNonGeorefPlatesMode;

	/// <summary>
	/// Returns false only when the main map button does not exist yet. Exceptions during layout are
	/// logged as warnings and it still returns true.
	/// </summary>
	public bool LayoutControls()
	{
		if (MainMapPicture == null)
		{
			return false;
		}
		LastMapMode = AviationMap.Instance.Mode;
		try
		{
			// Two button heights: the band reserved for the bar, used below for the airport layer
			// box and MapControl.
			int rowOffset = DefaultTimeoutSeconds + ButtonSize;
			int gap = 4;
			int bottom = 0;
			if (AppServices.AppSettings.IsButtonBarHidden)
			{
				bottom = bottomMargin;
			}
			// Stacks the right column upward from the bottom edge. With button size B: scale at
			// Height-4B-8, middle at Height-3B-4, lower at Height-2B-4, each also minus bottom.
			// That leaves B+4 between scale and middle but only B between middle and lower.
			ScaleButton.Location = new Point(Constants.Width - DefaultTimeoutSeconds, Constants.Height - ButtonSize * 4 - gap - gap - bottom);
			MiddleRightButton.Location = new Point(Constants.Width - DefaultTimeoutSeconds, Constants.Height - ButtonSize * 3 - gap - bottom);
			LowerRightButton.Location = new Point(Constants.Width - DefaultTimeoutSeconds, Constants.Height - ButtonSize * 2 - gap - bottom);
			int slot = 0;
			// Reset every bar button to off-screen before placement, so anything the chosen mode
			// does not place is hidden later.
			MoveButtonsOffScreen(MainMapPicture, ChartButton, RangeRingButton, NorthUpButton, AltitudeButton, AirportViewButton, SketchToggleButton, InstrumentTrackButton, TrackUpBox, MapModeButton, ZoomInButton, CenterOwnButton, PrevRouteButton, HeadingBox, SketchPanelButton, PenButton, SecondPenButton, ShapeButton, HighlighterButton, EraseButton, EraseModeButton, UndoButton, ClearSketchButton, RedoButton, SketchExtraButton, SketchSaveButton, PanOnButton, PanOffButton);
			SketchModeManager instance = SketchModeManager.Instance;
			bool sketching = instance.Mode != lorriRo.SketchMode.None;
			if (sketching)
			{
				ShowAtSlot(SketchPanelButton, slot++);
				// The pen slot toggles between the two pen buttons, and the next slot shows the
				// highlighter only in highlighter mode, otherwise the shape button.
				ShowAtSlot((instance.PenMode == PenMode.Pen) ? PenButton : SecondPenButton, slot++);
				ShowAtSlot((instance.PenMode == PenMode.Highlighter) ? HighlighterButton : ShapeButton, slot++);
				// Compact portrait shows 6 sketch slots (no erase, redo or extra). Otherwise 8 are
				// shown.
				if (IsCompactPortrait)
				{
					if (instance.IsSketchNotEdited)
					{
						ShowAtSlot(ClearSketchButton, slot++);
					}
					else
					{
						ShowAtSlot(UndoButton, slot++);
						UndoButton.Enabled = instance.CanUndo;
					}
					ShowAtSlot(SketchSaveButton, slot++);
					// Save is enabled once any undo or redo history exists.
					SketchSaveButton.Enabled = instance.CanUndo || instance.CanRedo;
				}
				else
				{
					ShowAtSlot(instance.IsErasing ? EraseModeButton : EraseButton, slot++);
					if (instance.IsSketchNotEdited)
					{
						ShowAtSlot(ClearSketchButton, slot++);
					}
					else
					{
						ShowAtSlot(UndoButton, slot++);
						UndoButton.Enabled = instance.CanUndo;
					}
					ShowAtSlot(RedoButton, slot++);
					RedoButton.Enabled = instance.CanRedo;
					ShowAtSlot(SketchExtraButton, slot++);
				}
				ShowAtSlot(SketchModeManager.Instance.IsPanningOn ? PanOffButton : PanOnButton, slot++);
			}
			else if (IsNonGeorefPlatesActive)
			{
				ShowAtSlot(MapModeButton, slot++);
				if (!IsCompactPortrait)
				{
					ShowAtSlot(ZoomInButton, slot++);
				}
				ShowAtSlot(HeadingBox, slot++);
				if (!IsCompactPortrait)
				{
					ShowAtSlot(NorthUpButton, slot++);
				}
				ShowAtSlot(PrevRouteButton, slot++);
				ShowAtSlot(CenterOwnButton, slot++);
			}
			else
			{
				// In zoomed airport view the map mode button takes slot 0 in place of the main map
				// button. It is faded to match when the main button's overlay is dimmer than
				// currentAlpha.
				if (AppState.Map.IsZoomedAirportView && !InstrumentPanelActive)
				{
					ShowAtSlot(MapModeButton, slot++);
					MapModeButton.Visible = true;
					if (MainMapPicture.Overlays[0].AlphaFactor < currentAlpha)
					{
						MapModeButton.Overlays[0].AlphaFactor = AppState.AppSettings.FadedAlpha;
					}
				}
				else
				{
					ShowAtSlot(MainMapPicture, slot++);
				}
				ShowAtSlot(ChartButton, slot++);
				ShowAtSlot(RangeRingButton, slot++);
				ShowAtSlot(NorthUpButton, slot++);
				if (!IsCompactPortrait)
				{
					ShowAtSlot(AltitudeButton, slot++);
					ShowAtSlot(AirportViewButton, slot++);
				}
			}
			if (!sketching)
			{
				ShowAtSlot(SketchToggleButton, slot++);
				if (InstrumentPanelActive)
				{
					ShowAtSlot(MapModeButton, slot++);
				}
				else
				{
					// TrackUpBox and InstrumentTrackButton share one slot, and exactly one of them
					// is shown: TrackUpBox when the orientation is TrackUp.
					bool notTrackUp = AppState.AppSettings.MapOrientation != OrientationMode.TrackUp;
					PlaceAtSlot(TrackUpBox, slot, !notTrackUp);
					PlaceAtSlot(InstrumentTrackButton, slot++, notTrackUp);
				}
			}
			// A hidden button bar overrides the layout: everything is flagged again, so the next
			// call hides all bar buttons.
			if (AppServices.AppSettings.IsButtonBarHidden)
			{
				MoveButtonsOffScreen(MainMapPicture, ChartButton, RangeRingButton, NorthUpButton, AltitudeButton, AirportViewButton, SketchToggleButton, InstrumentTrackButton, TrackUpBox, MapModeButton, ZoomInButton, CenterOwnButton, PrevRouteButton, HeadingBox, SketchPanelButton, PenButton, SecondPenButton, ShapeButton, HighlighterButton, EraseButton, EraseModeButton, UndoButton, ClearSketchButton, RedoButton, SketchExtraButton, SketchSaveButton, PanOnButton, PanOffButton);
			}
			HideButtons(MainMapPicture, ChartButton, RangeRingButton, NorthUpButton, AltitudeButton, AirportViewButton, SketchToggleButton, InstrumentTrackButton, TrackUpBox, MapModeButton, ZoomInButton, CenterOwnButton, PrevRouteButton, HeadingBox, SketchPanelButton, PenButton, SecondPenButton, ShapeButton, HighlighterButton, EraseButton, EraseModeButton, UndoButton, ClearSketchButton, RedoButton, SketchExtraButton, SketchSaveButton, PanOnButton, PanOffButton);
			AirportLayerBox.Location = new Point(0, Constants.Height - rowOffset - 10);
			SetPlatePictureVisibility(false);
			// Message view shift to the right: 40 in compact portrait, 100 in compact landscape, 0
			// otherwise. For example, width 800 and message width 300 with no shift gives x = 250.
			int messageOffset = Constants.IsCompactLayout ? (Constants.IsPortraitMode ? 40 : 100) : 0;
			if (Constants.IsLandscapeMode && AppServices.AppSettings.IsButtonBarHidden)
			{
				MessageView.Location = new Point(7, Constants.Height - MessageView.Size.Height);
			}
			else
			{
				MessageView.Location = new Point(messageOffset + Constants.Width / 2 - MessageView.Size.Width / 2, Constants.Height - DefaultTimeoutSeconds - MessageView.Size.Height + 6 - bottom);
			}
			RadarNoticeText.Location = new Point(3, Constants.Height - DefaultTimeoutSeconds - RadarNoticeText.Size.Height);
			if (InstrumentPanelActive)
			{
				StatusText.Location = new Point(StatusText.Location.X, 5);
			}
			else
			{
				// StatusText is centered horizontally at y 50 in landscape, otherwise 140. In
				// instrument panel mode it keeps its X and moves to y 5.
				int top = Constants.IsLandscapeMode ? 50 : 140;
				StatusText.Location = new Point((Constants.Width - StatusText.Size.Width) / 2, top);
			}
			AppState.Map.TopMostMapControl = StatusText;
			// Bottom-right corner, lifted above the reserved bar band.
			MapControl.Location = new Point(Constants.Width - MapControl.Size.Width, Constants.Height - MapControl.Size.Height - rowOffset);
			MapImage.Location = new Point(Constants.Width / 2 - MapImage.Size.Width / 2, Constants.Height / 2 - MapImage.Size.Height / 2);
		}
		catch (Exception ex)
		{
			Log.Warn(StringTable.Lookup(305832), new object[1]
			{
				ex
			});
		}
		return true;
	}

	private void InitializeMap(BootLog bootLog)
	{
		// These are static events, so each call adds another set of subscriptions.
		lorriRo.WaypointList.EditManager.Started += new Action<WaypointList>(OnEditManagerStarted);
		lorriRo.WaypointList.EditManager.Ended += new Action<WaypointList, WaypointList.WaypointListEditEvent>(OnWaypointEditEnded);
		lorriRo.WaypointList.EditManager.Dragged += new Action<WaypointList, Point>(OnWaypointDragged);
		lorriRo.WaypointList.EditManager.DragEnded += new Action<WaypointList, Point, bool>(OnWaypointDragEnded);
		AppState.Map.Initialize(Constants.ImagesDir, Constants.SectionalsDir, Constants.LowEnrouteDir, Constants.HighEnrouteDir, Constants.TacDir, Constants.WacDir, Constants.DataDir, Constants.StaticDataDir, bootLog, AppState.WeatherController, AppState.AppSettings.PositionIcon);
		AppState.Map.Configure();
	}

	private void CreateButton(ref MapPictureBox button, string name, Point location, Size size, MapControl.ClickEventHandler clickHandler)
	{
		// Images are loaded and the click handler attached only on first creation. Later calls
		// just reposition, resize and re-register the existing button.
		if (button == null)
		{
			string basePath = Constants.ImagesDir + name;
			button = new MapPictureBox();
			string alphaPath = basePath + StringTable.Lookup(1402);
			// The alpha file is optional; null is passed when it does not exist.
			if (!Paths.FileExists(alphaPath))
			{
				alphaPath = null;
			}
			AlphaBitmap image = ImageUtility.LoadBitmapFromFile(basePath + StringTable.Lookup(45478), alphaPath);
			button.ConfigureImage(image);
			button.Enabled = true;
			// A disabled image is loaded when either of the two sibling files exists.
			if (File.Exists(basePath + StringTable.Lookup(305801)) || File.Exists(basePath + StringTable.Lookup(305819)))
			{
				button.DisabledImage = ImageUtility.LoadBitmapFromFile(basePath + StringTable.Lookup(305819), alphaPath);
			}
			button.Click += clickHandler;
		}
		button.Location = location;
		button.Size = size;
		// The guard keeps repeated calls from adding the same button twice.
		if (!mapBoxes.Contains(button))
		{
			mapBoxes.Add(button);
		}
		AppState.Map.AddMapControl(name, button, true);
	}

	private void OnEditManagerStarted(WaypointList list)
	{
		UpdateMapOverlays();
	}

	public void OnWaypointDragEnded(WaypointList list, Point p, bool dropped)
	{
		AppState.Map.OnTouched();
		// On a drop, the menu opens for the waypoint before the edited one, the navigation target
		// is re-detected from the current location and course, and the map is marked changed.
		if (dropped)
		{
			ShowWaypointMenu(AppState.ActiveFlightPlan.Route.Edited.PreviousWaypoint);
			AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
			AppState.Map.SetMapChanged(StringTable.Lookup(305897));
		}
		else
		{
			// A quick tap is a new waypoint whose edit lasted under 500 ms. It is treated as a
			// click on the route segment leading to that waypoint.
			bool quickTap = list.Edited.IsWaypointNew && list.Edited.EditDuration.Milliseconds < 500;
			// Taken before HandleWaypointEditEnded runs. For example, a new waypoint at position 3
			// raises a click for segment 2. Position 0 or not found gives a negative index and no
			// click.
			int index = quickTap ? (list.IndexOf(list.Edited.Waypoint) - 1) : (-1);
			HandleWaypointEditEnded();
			if (quickTap && index >= 0)
			{
				list.RaiseRouteLineClicked(index);
			}
		}
		UpdateMapOverlays();
	}

	private void OnWaypointDragged(WaypointList list, Point p)
	{
	}

	private void OnWaypointEditEnded(WaypointList list, WaypointList.WaypointListEditEvent type)
	{
		UpdateMapOverlays();
	}
}
