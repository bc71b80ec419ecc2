/*
 * Builds the settings popup menus for units, map display, route overlays, alerts, display, volume,
 * layout and window size. Each menu reads AppState.AppSettings to put current values into its item
 * labels, and wires each item to a handler that opens a submenu or changes a setting. Most Show
 * calls pass the method of a parent menu, such as OpenSetupMenu, ShowDisplaySettingsMenu or
 * ShowRouteMenu. Toggle and apply handlers change a setting, call Save, and then reopen the menu
 * they came from, so its labels show the new value. The route menus share the static fields
 * ReturnMenuPoint and SelectedRouteName, so ShowRouteMenu and OnRouteItemChosen must run before
 * ApplyRouteSelection.
 */
using System;
using lorriRo.Data;
using static lorriRo.GPS;
using lorriRo.MapLayers;
using static lorriRo.NavDB;
using OpenTK;
using Platform = lorriRo.Platform;

namespace lorriRo.Application
{
	public partial class MainMenuController
	{
		static void ShowMainMenu (System.Drawing.Point point)
		{
			PopupMenu popup;
			// Stores the click point in the shared LastMenuPoint before the menu is built.
			LastMenuPoint = point;
			// Indexed by the integer value of settings.DistanceDisplayMode, so that value must be
			// 0, 1 or 2, or the lookup throws IndexOutOfRangeException.
			var items = new string[] {
				StringTable.Lookup(88704),
				StringTable.Lookup(222242),
				StringTable.Lookup(14379),
			};
            
			var settings = AppState.AppSettings;

			// A true MagneticBearings flag shows "Magnetic"; a false one shows "True".
			var magneticLabel = settings.MagneticBearings ? "Magnetic" : "True";
			popup = new PopupMenu("Settings", Coordinate.Null, point, AppState.MainForm);

			popup.AddItem ("Measurement Units: " + items [(int) settings.DistanceDisplayMode] + StringTable.Lookup(36853),
				Constants.ImagesDir + "measurementicon.png", ShowDistanceDisplayMenu);
			popup.AddItem("Octal Headings: " + (magneticLabel) + StringTable.Lookup(36853), 
				Constants.ImagesDir + "octalheadings.png", ShowMagneticBearingsMenu);
			popup.AddItem("Fueling Unit: " + settings.FuelingUnit + StringTable.Lookup(36853), 
				null, ShowFuelingUnitsMenu);
			// The check is inverted against the stored flag: the item shows as checked when
			// SuppressPressureAltitude is false.
			popup.AddItem("Pressure Altitude", popup.CheckImage(!settings.SuppressPressureAltitude), 
				ToggleSuppressPressureAltitude);
            popup.Show(OpenSetupMenu);
		}

		/// <summary>
		/// Adapter with the menu-callback signature; it drops the coordinate and data and reopens
		/// the map display menu at the selected point.
		/// </summary>
		static void OnMapDisplayMenuSelected (Coordinate coor, System.Drawing.Point pSelected, object data)
		{
			ShowMapDisplayMenu (pSelected);
		}

		static void ShowMapDisplayMenu (System.Drawing.Point point)
		{
			var settings = AppState.AppSettings;
			// Indexed by the integer value of settings.AutoTrackMode; index 0 gives empty text, so
			// the label reads "Moving Map Orientation is " followed directly by the suffix.
			var AutoOrientationStatus = new string[] {
				String.Empty,
				"Track Up/North Up",
				"Orientation Lock"
			};

            // Zero or negative AutoTaxiExitZoom gives "Disabled" with no suffix; otherwise the
            // value is shown one higher, e.g. 2 becomes "+3" plus the suffix lookup.
            var autoTaxiLabel = settings.AutoTaxiExitZoom <= 0 ? "Disabled" : "+" + (settings.AutoTaxiExitZoom + 1) + StringTable.Lookup(36853);
			// Extra text appears only for ShowWhenOffCourse; every other mode appends nothing.
			var flashLabel = settings.IntendedTrackLineMode == IntendedTrackLineMode.ShowWhenOffCourse ? "Flash When Off Course" : "";

			var popup = new PopupMenu("Settings Menu", Coordinate.Null, point, AppState.MainForm);

			popup.AddItem(StringTable.Lookup(222341), StringTable.Lookup(136103), ShowAirspaceMenuFromMain);
			popup.AddItem(StringTable.Lookup(222363) + GetDistanceRingsNiceName(settings.DistanceRings) + StringTable.Lookup(36853), Constants.ImagesDir + "distring.png", OpenDistanceRingsMenu);
			popup.AddItem(StringTable.Lookup(222400) + GetCompassSettingNiceName() + StringTable.Lookup(36853), Constants.ImagesDir + "dot.png", ShowCompassMenu);
			// These items use the AddItem overload that also takes the menu point, which is passed
			// on to the handler.
			popup.AddItem("Show Flight Trails", CheckImage(settings.ShowFlightTrails), point, HandleMapSettingChange);
			popup.AddItem(StringTable.Lookup(223012), Constants.ImagesDir + StringTable.Lookup(223039), ShowLayoutInfo);
			// The check shows for any IntendedTrackLineMode whose integer value is above zero.
			popup.AddItem(StringTable.Lookup(223075) + flashLabel, CheckImage(((int)settings.IntendedTrackLineMode > 0)), point, ShowIntendedTrackLineMenu);
			popup.AddItem("Moving Map Orientation is " + AutoOrientationStatus[(int) settings.AutoTrackMode] + StringTable.Lookup(36853), Constants.ImagesDir + "orientation.png", ShowAutoTrackMenuAt);
			popup.AddItem("Position Icon is " + GetPositionIconNiceName(settings.PositionIcon) + StringTable.Lookup(36853), "custom", ShowMapIconMenu);
			popup.AddItem(StringTable.Lookup(223154) + autoTaxiLabel, CheckImage(settings.AutoDisplayAirportsWhenOnGround), point, ToggleAutoDisplayAirports);
			popup.AddItem("Restore Labeled Markers with a Tap", CheckImage(settings.SimpleMarkerTap), point, ToggleSimpleMarkerTap);
			popup.AddItem("Open Airport Diagrams by Default", CheckImage(settings.DefaultToShowAptDiagrams), point, ToggleAptDiagramDefault);
			popup.AddItem("Route Line on Scrolling Map", null, OnRouteMenuSelected);
			popup.Show(OpenSetupMenu);
		}

		static void OnRouteMenuSelected (Coordinate coordinate, System.Drawing.Point point, object data)
		{
			ShowRouteMenu (point);
		}

		static void ShowRouteMenu (System.Drawing.Point point)
		{
			// Saved so that ApplyRouteSelection can reopen this slot menu at the same spot after
			// the user picks a route from the nested list.
			ReturnMenuPoint = point;
			var menu = new PopupMenu("Set Route Overlay", Coordinate.Null, point, null);
			// Three slot items, one per lookup string; each string serves as both label prefix and
			// slot id.
			AddRouteMenuItem(menu, StringTable.Lookup(223171));
			AddRouteMenuItem(menu, StringTable.Lookup(237934));
			AddRouteMenuItem(menu, StringTable.Lookup(237947));
			menu.Show();
		}

		static void AddRouteMenuItem(PopupMenu menu, string id)
		{
			// The label is the slot id, a separator, the route currently held in that slot, and
			// the closing suffix; the id is also passed as data, so OnRouteItemChosen receives it
			// as option.
			menu.AddItem(id + StringTable.Lookup(223176) + RouteLayer.GetRoute(id) + StringTable.Lookup(36853), null, id, OnRouteItemChosen);
		}

		/// <summary>
		/// Remembers the chosen slot in SelectedRouteName, then lists the routes from
		/// RouteLayer.Routes, with a radio mark on the one whose Name equals the slot's current
		/// route.
		/// </summary>
		static void OnRouteItemChosen(Coordinate coordinate, System.Drawing.Point pSelected, string option)
		{
			PopupMenu menu;
			RouteLayer.RouteEntry activeRoute;
			RouteLayer.RouteEntry[] routes;
			SelectedRouteName = option;
			menu = new PopupMenu(String.Concat("Select Route for ", option, "..."), Coordinate.Null, pSelected, null);
			activeRoute = RouteLayer.GetRoute(option);
			routes = RouteLayer.Routes;
			for (int i = 0; i < routes.Length; i++)
			{
				RouteLayer.RouteEntry route = routes[i];
				// For the slot keyed by lookup 223171, the route named by lookup 237917 is left
				// out of the list; for the other two slots every route is listed.
				if (option != StringTable.Lookup(223171) || route.Name != StringTable.Lookup(237917))
				{
					menu.AddItem(route.Name, menu.RadioImage(route.Name == activeRoute.Name), route.Name, ApplyRouteSelection);
				}
			}
			// Going back from the route list returns to the slot menu.
			menu.Show(ShowRouteMenu);
		}

		/// <summary>
		/// option is the chosen route name, and the slot comes from SelectedRouteName. The menu
		/// reopens at ReturnMenuPoint rather than pSelected, so it appears where the slot menu was
		/// first opened.
		/// </summary>
		static void ApplyRouteSelection (Coordinate coordinate, System.Drawing.Point pSelected, string option)
		{
			RouteLayer.SetRouteAtSlot(SelectedRouteName, option);
			AppState.AppSettings.Save();
			ShowRouteMenu(ReturnMenuPoint);
		}

		/// <summary>
		/// DynamicRing and FixedRings get fixed descriptions; any other enum value is reported as
		/// "Off".
		/// </summary>
		static string GetDistanceRingsNiceName(Settings.DistanceRingsENUM type)
		{
			if (type == Settings.DistanceRingsENUM.DynamicRing)
			{
				return "10 NM, 20 NM, 30 NM,...";
			}
			else
			{
				if (type == Settings.DistanceRingsENUM.FixedRings)
				{
					return "50 NM Steps";
				}
				else
				{
					return "Off";
				}
			}
		}

		/// <summary>
		/// Reads CompassSetting from the live settings rather than taking a parameter; values other
		/// than CourseLine and CompassRose give "Off".
		/// </summary>
		static String GetCompassSettingNiceName()
		{
			if (AppState.AppSettings.CompassSetting == Settings.CompassSettingENUM.CourseLine)
			{
				return StringTable.Lookup(36862);
			}
			else
			{
				if (AppState.AppSettings.CompassSetting == Settings.CompassSettingENUM.CompassRose)
				{
					return "Resume • • •";
				}
				else
				{
					return "Off";
				}
			}
		}

		static void OnAlertsMenuSelected(Coordinate coordinate, System.Drawing.Point pSelected, object data)
		{
			ShowAlertsMenu(pSelected);
		}

		static void ShowAlertsMenu (System.Drawing.Point point)
		{
			// The collision-alert baseline is shown only while collision popups are enabled;
			// otherwise the label reads "N/A".
			bool collisionAlertsEnabled = AppState.AppSettings.CollisionAlertPopupsEnabled;

			string alertLabel;
			if (!collisionAlertsEnabled)
			{
                alertLabel = "N/A";
			}
			else
			{
				alertLabel = AppState.AppSettings.Alerts.Baseline.ToString();
			}

			// The traffic label is one of two lookup strings, chosen by TrafficAlertPopupsEnabled.
			var trafficLabel = AppState.AppSettings.TrafficAlertPopupsEnabled ? StringTable.Lookup(222726) : StringTable.Lookup(222778);

			var popup = new PopupMenu("Collision Alerts", Coordinate.Null, point, AppState.MainForm);
			popup.AddItem(StringTable.Lookup(222737), 
				StringTable.Lookup(136103), OpenAirspaceAlertsMenu);
			popup.AddItem(StringTable.Lookup(222821) + alertLabel + StringTable.Lookup(36853), 
				StringTable.Lookup(222638), ReturnToCollisionAlerts);
			popup.AddItem(StringTable.Lookup(222901) + trafficLabel, 
				"custom", SettingsMenu_TrafficAlerts);
			popup.AddItem(StringTable.Lookup(222838), 
				StringTable.Lookup(222812), ShowVstMenuAt);
			popup.AddItem(StringTable.Lookup(222852), 
				StringTable.Lookup(222868), SettingsMenu_AHRSAlerts);

            popup.Show(OpenSetupMenu);
		}

		/// <summary>
		/// Turning traffic popups on also forces ShowTrafficOnMap to true; turning them off leaves
		/// the map setting unchanged. The menu is reopened at pSelected, the third parameter, not
		/// at point.
		/// </summary>
		static void ToggleTrafficAlertPopups(Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point pSelected)
		{
			var settings = AppState.AppSettings;
			settings.TrafficAlertPopupsEnabled = !AppState.AppSettings.TrafficAlertPopupsEnabled;
			if (AppState.AppSettings.TrafficAlertPopupsEnabled)
			{
				AppState.AppSettings.ShowTrafficOnMap = true;
			}
			AppState.AppSettings.Save();
			SettingsMenu_TrafficAlerts(pSelected);
		}

		/// <summary>
		/// Flips collision popups, saves, and reopens the collision alerts menu.
		/// </summary>
		static void ToggleCollisionAlertPopups (Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point pSelected)
		{
			AppState.AppSettings.CollisionAlertPopupsEnabled = !AppState.AppSettings.CollisionAlertPopupsEnabled;
			AppState.AppSettings.Save();
			SettingsMenu_CollisionAlerts(pSelected);
		}

		/// <summary>
		/// Obstruction popups are toggled from the collision alerts menu, so that menu is the one
		/// reopened.
		/// </summary>
		static void ToggleObstructionAlertPopups(Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point pSelected)
		{
			AppState.AppSettings.ObstructionAlertPopupsEnabled = !AppState.AppSettings.ObstructionAlertPopupsEnabled;
			AppState.AppSettings.Save();
			SettingsMenu_CollisionAlerts(pSelected);
		}

		/// <summary>
		/// Flips TrafficRelativeAltitudesShown, then asks in a modal dialog. Button 2 is
		/// highlighted when indicated altitudes are currently on, and button 1 otherwise. A Yes
		/// answer ("Indicated Altitude") sets ShowTrafficIndicatedAltitudes to true; any other
		/// result sets it to false. The setting is saved before the traffic menu reopens.
		/// </summary>
		static void ToggleTrafficIndicatedAltitudes(Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point pSelected)
		{
			var settings = AppState.AppSettings;
			settings.TrafficRelativeAltitudesShown = !AppState.AppSettings.TrafficRelativeAltitudesShown;
			iMessageBox.HighlightButtonIndex = AppState.AppSettings.ShowTrafficIndicatedAltitudes ? 2 : 1;
            var dialogResult = iMessageBox.ShowModal(null, "Do you want to show the indicated altitudes or the relative altitudes of the traffic?", StringTable.Lookup(221251), iMessageBox.Buttons.YesNo, "Indicated Altitude", "Relative Altitude");
			AppState.AppSettings.ShowTrafficIndicatedAltitudes = dialogResult == iDialogResult.Yes;
			AppState.AppSettings.Save();
			SettingsMenu_TrafficAlerts(pSelected);
		}

		static void ToggleGhostTrafficDetection(Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point pSelected)
		{
			AppState.AppSettings.DetectGhostTraffic = !AppState.AppSettings.DetectGhostTraffic;
			AppState.AppSettings.Save();
			SettingsMenu_TrafficAlerts(pSelected);
		}

		static void OnOpenSetupMenu (Coordinate coordinate, System.Drawing.Point point, object data)
		{
			// Hands the tap point to PageEditor's popup rather than building a menu here.
			PageEditor.ShowPopupMenu(null, point, true);
		}

		static void OnDisplaySettingsMenuSelected (Coordinate coordinate, System.Drawing.Point point, object data)
		{
			ShowDisplaySettingsMenu(point);
		}

		static void ShowDisplaySettingsMenu(System.Drawing.Point point)
		{
            var settings = AppState.AppSettings;
			String fadeDescription = "";
			// FadedAlpha is bucketed into four descriptions: 250 and up, 90 to 249, 30 to 89, and
			// below 30. For example, 100 falls in the second bucket and 45 in the third.
			if (settings.FadedAlpha >= 250)
			{
				fadeDescription = StringTable.Lookup(163137);
			}
			else if (settings.FadedAlpha >= 90)
			{
				fadeDescription = StringTable.Lookup(221373);
			}
			else
			{
				fadeDescription = settings.FadedAlpha < 30 ? StringTable.Lookup(221368) : StringTable.Lookup(221363);
			}
			var popup = new PopupMenu("Display", Coordinate.Null, point, AppState.MainForm);

			popup.AddItem("UI Sounds", CheckImage(!AppState.AppSettings.ButtonClicksDisabled), ToggleButtonClicks);
			// Volume is shown as a rounded percentage, e.g. a UserVolume of 0.7 appears as 70.
			popup.AddItem(StringTable.Lookup(221314) + (int) System.Math.Round(100 * Platform.Instance.UserVolume) + StringTable.Lookup(54950), null, ShowVolumeMenu);
			popup.AddItem(StringTable.Lookup(221431) + fadeDescription + StringTable.Lookup(36853), Constants.ImagesDir + "lights_on.png", ShowFadedAlphaMenu);
			
			// The enum name from ToString is the default label; only Larger and Largest are
			// replaced with fixed text.
			String systemFont = FontSizes.Rating.ToString();
			if (FontSizes.Rating == FontSizeRating.Larger)
			{
				systemFont = "Larger";
			}
			else if (FontSizes.Rating == FontSizeRating.Largest)
			{
				systemFont = "Largest";
			}
			popup.AddItem(StringTable.Lookup(221988) + systemFont + StringTable.Lookup(36853), StringTable.Lookup(222000), ShowFontSizeMenu);

			bool isiPhone = Constants.IsiPhone;
			// The window-mode and layout items are added only on non-iPhone builds, and the
			// window-size item only while windowed mode is active.
			if (!isiPhone)
			{
				popup.AddItem("Windowed Mode", popup.CheckImage(Constants.IsWindowedMode), ToggleWindowedMode);
				if (Constants.IsWindowedMode)
				{
					String values = StringTable.Lookup(166427) + Constants.ActualScreenWidth + "x" + Constants.ActualScreenHeight + StringTable.Lookup(36853);
					popup.AddItem("Enter window size" + values,
						null, ShowWindowSizeMenu);
				}
				var layoutLabel = Constants.IsCompactLayout ? "ON" : "OFF";
				popup.AddItem(StringTable.Lookup(222053) + layoutLabel + StringTable.Lookup(36853), StringTable.Lookup(222069), ShowLayoutMenu);
			}

			// This image is passed as a bare file name, without the Constants.ImagesDir prefix
			// used by other items.
			popup.AddItem("How to change screen orientation",
				"chkbox_empty.png", SettingsMenu_ScreenOrientationInstructions);
			popup.Show(OpenSetupMenu);
		}

		static void ShowVolumeMenu(Coordinate coordinate, System.Drawing.Point point, object data)
		{
			int volume = 0;
			PopupMenu popup;
			popup = new PopupMenu("Volume Controls", coordinate, point, null);
			// The current volume is rounded to a whole percentage so it can be matched against the
			// divisions.
			volume = (int) System.Math.Round(100 * Platform.Instance.UserVolume);
			var volumeDivisions = new int[] {
				0,
				10,
				20,
				30,
				40,
				50,
				70,
				100,
			};
			// A check appears only when the volume equals a division exactly, e.g. 65 percent
			// leaves every item unchecked.
			for(int i = 0; i < volumeDivisions.Length; i++)
			{
				int division = volumeDivisions[i];

				String message;
				if (division == 0)
				{
					message = "  (mute)";
				} else if (division == 100)
				{
					message = " (maximum)";
				}
				else
				{
					message = "";
				}

				// The division is passed as integer data, so SetUserVolume receives it as volume.
				popup.AddItem(division + message, popup.CheckImage(division == volume), division, SetUserVolume);
			}
            
			popup.Show(ShowDisplaySettingsMenu);
		}

		/// <summary>
		/// Converts the percentage to a fraction, e.g. 30 becomes 0.3. It then schedules a click at
		/// 200 ms and the new-alert sound at 400 ms, saves, and at 1600 ms reopens the menu through
		/// a handler whose Location is the tapped coordinate.
		/// </summary>
		static void SetUserVolume (Coordinate coordinate, System.Drawing.Point point, int volume)
		{
			var handler = new LastClickMenuHandler();
			handler.Location = coordinate;
			Platform.Instance.UserVolume = volume * 0.01f;
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), Platform.Instance.PlayClick);
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400), CachedDelegates.Instance.PlayNewAlertSound);
			AppState.AppSettings.Save();
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1600), handler.OpenMenuAtLastClick);
		}

		/// <summary>
		/// Each item carries the bool it stands for, and ConfirmCompactLayout receives that value;
		/// the check marks the current Constants.IsCompactLayout state.
		/// </summary>
		static void ShowLayoutMenu(Coordinate coordinate, System.Drawing.Point point, object data)
		{
			PopupMenu popup;
			popup = new PopupMenu("Single Column Layout", coordinate, point, AppState.MainForm);
			popup.AddItem("Disabled",
						  CheckImage(!Constants.IsCompactLayout),
						  false,
						  ConfirmCompactLayout);

			popup.AddItem("Enabled",
						  CheckImage(Constants.IsCompactLayout),
						  true,
						  ConfirmCompactLayout);

			popup.Show(ShowDisplaySettingsMenu);
		}

		/// <summary>
		/// When not windowed, it goes straight to the size menu. When already windowed, it asks in
		/// a modal dialog, and only a Yes answer calls SetIsWindowedMode(false, 0, 0); any other
		/// answer leaves the mode unchanged.
		/// </summary>
		static void ToggleWindowedMode(Coordinate coordinate, System.Drawing.Point point, object data)
		{
			if (!Constants.IsWindowedMode)
			{
				ShowWindowSizeMenu(coordinate, point, data);
			}
			else if (iMessageBox.ShowModal(null, StringTable.Lookup(222159), StringTable.Lookup(221764), iMessageBox.Buttons.YesNo, StringTable.Lookup(221864), StringTable.Lookup(56644)) == iDialogResult.Yes)
			{
				Constants.SetIsWindowedMode(false, 0, 0);
			}
		}

	    static void ShowWindowSizeMenu (Coordinate coordinate, System.Drawing.Point point, object data)
	    {
			bool isWindowedFullScreen = Constants.IsWindowedModeFullScreen;
            PopupMenu menu = new PopupMenu("Set Window Size", Coordinate.Null, point, null);
			// Uses the WPF primary screen height minus 90 for the tall options, e.g. 1080 gives
			// 990.
			int primaryScreenHeight = (int)System.Windows.SystemParameters.PrimaryScreenHeight - 90;
			// RecentWindowSizes is emptied before the BuildWindowSizeMenu calls below.
			RecentWindowSizes.Clear();

			String label = "";
			if (isWindowedFullScreen && Constants.IsWindowedMode)
			{
				label = StringTable.Lookup(166427) + Constants.ActualScreenWidth + "x" + Constants.ActualScreenHeight + StringTable.Lookup(36853);
			}
			menu.AddItem(StringTable.Lookup(221844) + label,
				menu.CheckImage(isWindowedFullScreen), new System.Drawing.Size (0, 0), ConfirmWindowedSize);
			// The full-screen item is highlighted only when full-screen is set and windowed mode
			// is also active.
			if (isWindowedFullScreen)
			{
				if (Constants.IsWindowedMode)
				{
					menu.HighlightLastItem();
				}
			}
			// Every fixed size gets the same flag, the negation of the full-screen state.
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 480, 800);
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 480, primaryScreenHeight);
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 800, 480);
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 800, primaryScreenHeight);
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 1000, 680);
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 1200, 800);
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 1200, 960);
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 1400, 960);
			BuildWindowSizeMenu (menu, !isWindowedFullScreen, 1600, 960);
			menu.Show(ShowDisplaySettingsMenu);
        }
    }
}
