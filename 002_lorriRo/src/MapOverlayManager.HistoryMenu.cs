/*
 * Builds the recent-history popup menu and opens the item a user picks, which can be an airport, a
 * chart file set or a sketch. It also handles flight plan and waypoint change events, fades map
 * overlay boxes, times map suppression, and stacks those boxes up from the bottom of the screen.
 * ShowHistoryMenu reloads settings and trims history before listing entries. Each entry carries
 * its history object as its tag, and OpenHistoryItem acts on that tag's runtime type.
 */
using System;
using System.Drawing;

using lorriRo;
using lorriRo.Application;
using static lorriRo.Charts;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.Sketching;

internal partial class MapOverlayManager
{
	public void ShowHistoryMenu()
	{
		AppServices.AppSettings.Reload();
		TrimHistory();

		Point l = Platform.Instance.MousePosition;
		lorriRo.Application.PopupMenu menu = new lorriRo.Application.PopupMenu(StringTable.Lookup(228179), Coordinate.Null, l, MainForm);
		if (historyItems.Count > 0)
		{
			// The clear option appears only when there is history to clear, and it asks for
			// confirmation before acting.
			menu.AddItem(StringTable.Lookup(316933), Constants.ImagesDir + StringTable.Lookup(54857), ConfirmClearHistory);
		}
		menu.AddItem(StringTable.Lookup(316949), Constants.ImagesDir + StringTable.Lookup(223039), MainMenuController.SettingsMenu_PastFlights);
		menu.HighlightLastItem();

		bool hasDataAccess = SubscriptionManager.Instance.HasDataAccess;
		foreach (IHistoryItem h in historyItems)
		{
			String name = "", icon = "";
			if (h is AirportHistoryItem)
			{
				AirportHistoryItem n = (AirportHistoryItem)h;
				name = n.AirportCode;
				var airport = NavDB.Find.AirportByCode(n.AirportCode);
				if (airport.IsValid) name = airport.MoreInfo.ICAO_Code;
				name += StringTable.Lookup(317039);

				icon = Constants.ImagesDir + StringTable.Lookup(43437);
			} 
			else if (h is FileSet)
			{
				FileSet fileSet = (FileSet)h;

				// Without data access, only diagram file sets are listed. Legend file sets are
				// never listed.
				if (!hasDataAccess && !fileSet.IsDiagram) continue;
				if (fileSet.IsLegend) continue;

				name = fileSet.AirportCode + StringTable.Lookup(44962) + fileSet.NiceName;
				icon = lorriRo.Charts.Menu.GetChartMenuIcon(fileSet);
			} 
			else if (h is Sketch)
			{
				name = ((Sketch)h).Name;
				icon = StringTable.Lookup(53510);
			}

			// An item of none of the three handled types is still added, with an empty name and
			// icon.
			menu.AddItem<IHistoryItem>(name, icon, h, OpenHistoryItem);
		}
		menu.HighlightLastItem();
		menu.Show();
	}

	private void ConfirmClearHistory(Coordinate c, System.Drawing.Point p, object tag)
	{
		// Only a Yes answer clears anything. It empties both the history list and the set of
		// fullscreen airport diagrams already shown, then saves the now-empty history.
		if (iMessageBox.ShowModal(null, StringTable.Lookup(317055), StringTable.Lookup(317108), iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
		{
			historyItems.Clear();
			lorriRo.Charts.Controller.FullscreenAirportDiagramsShown.Clear();
			SaveHistory();
		}
	}

	public void OpenHistoryItem(Coordinate c, System.Drawing.Point p, object tag)
	{
		var o = tag as AirportHistoryItem;
		if (o != null)
		{
			var i = (AirportHistoryItem)tag;
			var loaded = i.Load() as AirportHistoryItem;
			i = loaded;

			// The map jumps to the freshly loaded item's active airport, not to the menu's tag
			// object.
			AppServices.AppSettings.GoTo(i.ActiveAirport.Location, i.ActiveAirport, false);
		}
		else if (tag is FileSet)
		{
			var f = (FileSet) tag;
			lorriRo.Charts.Controller.SetMapModeToChart(f);
		}
		else if (tag is Sketch)
		{
			SketchModeManager.Instance.StartSketchMode(lorriRo.SketchMode.SketchPad, ((Sketch)tag).Name);
		}
	}

	public void ExecuteLocked()
	{
		Lock.Execute(lockTarget, StringTable.Lookup(317059), ActionCache.Instance.SaveActiveState);
	}

	private FlightPlan GetFlightPlan()
	{
		FlightPlanLoader loader = new FlightPlanLoader();
		loader.Owner = this;
		// LoadedPlan is cleared before the locked load, so a plan left over from an earlier run
		// can't be returned.
		loader.LoadedPlan = null;
		Lock.Execute(lockTarget, StringTable.Lookup(317154), loader.LoadActivePlan);

		if (loader.LoadedPlan == null)
		{
			// Callers always receive a plan. An empty FlightPlan stands in when loading produced
			// none.
			loader.LoadedPlan = new FlightPlan();
		}

		return loader.LoadedPlan;
	}

	public void OnFlightPlanChanged(FlightPlan fp, FlightPlan.ChangeEvent change)
	{
		if (!HasRouteWaypoint)
		{
			ExecuteLocked();
		}

		AppState.Map.SetMapChanged(StringTable.Lookup(317121));
		UpdateMapOverlays();
	}

	public void OnWaypointChanged(Waypoint old, Waypoint added)
	{
		if (!HasRouteWaypoint)
		{
			ExecuteLocked();
		}

		AppState.Map.SetMapChanged(StringTable.Lookup(317133));
	}

	/// <summary>
	/// Returns true only when it changed overlay alpha. It counts as fading out when alpha drops
	/// below currentAlpha, and a repeated fade-out returns false. Entering or leaving a fade resets
	/// fadeStepCount. After that, three more non-fading calls apply alpha (count 0→1→2→3), and then
	/// calls return false until the next fade.
	/// </summary>
	private bool FadeOverlays(int alpha)
	{
		bool wasFadedOut = IsFadedOut;
		IsFadedOut = alpha < currentAlpha;

		if (IsFadedOut && wasFadedOut) return false;

		if (IsFadedOut || wasFadedOut) fadeStepCount = 0;
		else if (fadeStepCount >= 3) return false;
		else fadeStepCount++;

		if (IsFadedOut == false)
		{
			foreach (MapPictureBox c in mapBoxes)
			{
				c.Overlays[0].AlphaFactor = alpha;
				c.Overlays[0].IsDirty = true;
			}
		}
		else
		{
			foreach (MapPictureBox c in mapBoxes)
			{
				// During a fade-out, hidden boxes, mapIcon6 and the compass (while throbbing or
				// set always visible) keep their current alpha.
				bool doAlpha = c.Visible;
				if (c == mapIcon6) doAlpha = false;
				else if (c == CompassBox && (c.IsThrobbing || AppServices.AppSettings.CompassAlwaysVisible)) doAlpha = false;

				if (doAlpha == false) continue;
				c.Overlays[0].FadeTo(alpha);
			}
		}

		return true;
	}

	public bool MapSuppressed
	{
		// The map counts as suppressed until the deadline, which is set 3 seconds after the last
		// time it was set to true.
		get { return Time.ApplicationTime < elapsedTime; }
		set
		{
			// The map is marked changed only when suppression actually ends, not on a redundant
			// false.
			if (value == false && value != MapSuppressed)
			{
				AppState.Map.SetMapChanged(StringTable.Lookup(315680));
			}

			if (value == false) elapsedTime = Time.Zero;
			else elapsedTime = Time.ApplicationTime + Time.FromSeconds(3);
		}
	}

	private void UpdateMapBoxVisibility()
	{
		var compass = (CompassBox.Visible) ? CompassBox : null;
		var icon = (mapIcon6.Visible) ? mapIcon6 : null;
		var airports = (AirportLayerBox.Visible) ? AirportLayerBox : null;

		// The order matters: icon sits lowest, then airports, then compass. Hidden boxes are
		// passed as null and skipped, so they leave no gap.
		LayoutMapBoxes(icon, airports, compass);
		CompassBox.IsOffScreen = false;
	}

	private void LayoutMapBoxes(params MapPictureBox[] items)
	{
		// Boxes stack upward from x = 0. For example, with Height 480 and DefaultTimeoutSeconds 20
		// and no toolbar or notice, the first box lands at y 436 and the next at 412.
		int x = 0;
		int y = Constants.Height - (DefaultTimeoutSeconds * 2) - 4;
		if (AppServices.AppSettings.ShowBottomToolbar)
		{
			if (Constants.Width < 640)
			{
				y -= bottomMargin;
			}
			else
			{
				y -= DefaultTimeoutSeconds;
			}
		}

		if (RadarNoticeText.Visible)
		{
			y = y - RadarNoticeText.Size.Height;
		}

		foreach (MapPictureBox m in items)
		{
			if (m == null) continue;

			m.IsOffScreen = false;
			m.Location = new System.Drawing.Point(x, y);

			y -= DefaultTimeoutSeconds + 4;
		}
	}
}
