/*
 * Builds the application's popup menus from the current app state and turns each selected item
 * into an action. OpenPopupMenu assembles the root menu, adding some items only when a
 * subscription, layout, marker, file or ADS-B device condition holds. Each item carries a handler
 * with the (Coordinate, Point, tag) shape, and several handlers open a submenu. Submenus get
 * OpenPopupMenu as their back action, so leaving them rebuilds the root menu from fresh state. The
 * static setupMenuRequested flag passes word from OpenSetupFromMenu to OpenSetupMenu, which resets
 * it on every call. Handlers that exit or minimize save the state store and the active flight plan
 * before they act.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using lorriRo.SerialDevices;
using lorriRo.Data;
using static lorriRo.Weather;
using static lorriRo.NavDB;

namespace lorriRo.Application
{
	public partial class MainMenuController
	{

    /// <summary>
    /// Submenus use the live pointer position as their anchor, while the root menu uses a fixed
    /// point.
    /// </summary>
    private static Point GetMousePosition() => Platform.Instance.MousePosition;
    /// <summary>
    /// Parameterless entry point. It forwards the point (0, Constants.Height) to the overload.
    /// </summary>
    public static void OpenPopupMenu()
			=> OpenPopupMenu(new Point(0, Constants.Height));
		public static void OpenPopupMenu(Point clickPoint)
		{
			// Any open settings view is closed before the root menu is built, and the recent click
			// points are cleared. Item order follows the AddItem call order, so conditional items
			// keep their place among the fixed ones.
			Globals.Settings.CloseIfOpen();
			clickPoint = new Point(0, Constants.Height);
			PopupMenu main_menu = new PopupMenu(StringLookup.Lookup(228202), Coordinate.Null, clickPoint, AppContext.MainForm);
			Globals.RecentClickPoints.Clear();
			if (SubscriptionManager.Instance.CanUseFeatures)
			{
				// HighlightLastItem is called right after this AddItem, so the highlight lands on
				// this item. It is only added when the subscription allows features.
				main_menu.AddItem(StringLookup.Lookup(228212), main_menu.ForwardImgPath, new PopupMenu.MenuItemSelectedDelegate(ReloadOnNextTick));
				main_menu.HighlightLastItem();
			}
			main_menu.AddItem(StringLookup.Lookup(228165), Constants.ImagesDir + StringLookup.Lookup(50966), new PopupMenu.MenuItemSelectedDelegate(DirectToSelected));
			if (Constants.IsPortraitMode)
			{
				// The display-mode toggle needs both portrait mode and the compact layout.
				// Portrait mode alone does not add it.
				bool isCompactLayout = Constants.IsCompactLayout;
				if (isCompactLayout)
				{
					main_menu.AddItem(StringLookup.Lookup(228179), Constants.ImagesDir + StringLookup.Lookup(44726), new PopupMenu.MenuItemSelectedDelegate(ToggleDisplayOption));
				}
			}
			main_menu.AddItem(StringLookup.Lookup(228187), Constants.ImagesDir + StringLookup.Lookup(43882), new PopupMenu.MenuItemSelectedDelegate(SelectSearchResult));
			bool isSketchModeEnabled = Constants.IsSketchModeEnabled;
			if (isSketchModeEnabled)
			{
				main_menu.AddItem(StringLookup.Lookup(228266), StringLookup.Lookup(53510), new PopupMenu.MenuItemSelectedDelegate(ExecuteStkAction));
			}
			main_menu.AddItem(StringLookup.Lookup(170561), Constants.ImagesDir + StringLookup.Lookup(54953), new PopupMenu.MenuItemSelectedDelegate(OpenSetupFromMenu));
			// The clear-markers item only appears while the marker layer holds at least one
			// marker, so it is never offered on an empty map.
			bool hasMarkers = AppContext.Map.MarkerLayer.MarkerCount > 0;
			if (hasMarkers)
			{
				main_menu.AddItem(StringLookup.Lookup(228278), Constants.ImagesDir + StringLookup.Lookup(179138), new PopupMenu.MenuItemSelectedDelegate(ClearMapMarkers));
			}
			// The file submenu needs two things: a marker file in AppDir, and at least one
			// collected entry. The collected list rides along as the item's payload for
			// ShowPdfListMenu, so the files are scanned when the menu opens, not when the item is
			// chosen.
			bool hasMarkerFile = File.Exists(Constants.AppDir + StringLookup.Lookup(228233));
			if (hasMarkerFile)
			{
				List<KeyValuePair<string, string>> list = CollectFileEntries();
				bool hasFiles = list.Count > 0;
				if (hasFiles)
				{
					main_menu.AddItem(StringLookup.Lookup(228247), main_menu.ForwardImgPath, list, new Action<Coordinate, Point, List<KeyValuePair<string, string>>>(ShowPdfListMenu));
				}
			}
			main_menu.AddItem(StringLookup.Lookup(228328), Constants.ImagesDir + StringLookup.Lookup(260888), new PopupMenu.MenuItemSelectedDelegate(Select_CheckForUpdates));
			// The brand test only reads the saved Wi-Fi device setting. It does not look at what
			// is connected. Whenever the brand matches, the active device and its inner device are
			// logged, and either may be null.
			bool isSkyguardBrand = AppContext.AppSettings.SelectedWifiDevice == Settings.Wifi.Brand.SkyGuardTWX_Receiver || AppContext.AppSettings.SelectedWifiDevice == Settings.Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver;
			AdsbController active_device = AdsbController.GetActiveDevice();
			if (isSkyguardBrand)
			{
				Log.Info(StringLookup.Lookup(228346), new object[]
				{
					active_device,
					active_device?._adsbDevice
				});
			}
			if (active_device != null)
			{
				bool hasAdsbDevice = active_device._adsbDevice != null;
				if (hasAdsbDevice)
				{
					bool adsbDeviceSet = active_device._adsbDevice != null;
					if (adsbDeviceSet)
					{
						// The item needs an active device with a non-null _adsbDevice, even when
						// isSkyguardBrand alone would allow it.
						bool showReceiverItem = isSkyguardBrand || active_device._adsbDevice.IsSkyguard;
						if (showReceiverItem)
						{
							main_menu.AddItem(StringLookup.Lookup(228296), Constants.ImagesDir + StringLookup.Lookup(170334), new PopupMenu.MenuItemSelectedDelegate(RunFcmAction));
						}
					}
				}
			}
			main_menu.AddItem(StringLookup.Lookup(227874), Constants.ImagesDir + StringLookup.Lookup(228600), new PopupMenu.MenuItemSelectedDelegate(OpenMapObjectMenu));
			main_menu.AddItem(StringLookup.Lookup(227880), Constants.ImagesDir + StringLookup.Lookup(54857), new PopupMenu.MenuItemSelectedDelegate(OpenAdsbMenu));
			main_menu.Show();
		}

		/// <summary>
		/// Entries are gathered in a fixed order: the SD card subfolder first, then each USB
		/// directory in Constants.UsbDirs order, then AppDir. Each source adds its own display
		/// prefix, and each folder's files are sorted by name.
		/// </summary>
		private static List<KeyValuePair<string, string>> CollectFileEntries()
		{
			List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
			string sd_card = Constants.SDCard + StringLookup.Lookup(227897);
			string sd_cardName = StringLookup.Lookup(227902);
			string searchPattern = StringLookup.Lookup(227843);
			MainMenuController.AddFilesFromFolder(ref result, sd_card, sd_cardName, searchPattern);
			foreach (string sDir in Constants.UsbDirs)
			{
				MainMenuController.AddFilesFromFolder(ref result, sDir, StringLookup.Lookup(227849), StringLookup.Lookup(227843));
			}
			MainMenuController.AddFilesFromFolder(ref result, Constants.AppDir, StringLookup.Lookup(227855), StringLookup.Lookup(227843));
			return result;
		}

		/// <summary>
		/// A missing folder adds nothing. Any exception is swallowed, so a folder that fails
		/// partway leaves the entries added before the failure in the list and the caller carries
		/// on with the next folder.
		/// </summary>
		private static void AddFilesFromFolder(ref List<KeyValuePair<string, string>> entries, string folder, string prefix, string searchPattern)
		{
			try
			{
				bool folderExists = Directory.Exists(folder);
				if (folderExists)
				{
					string[] files = Directory.GetFiles(folder, StringLookup.Lookup(227843));
					// Array.Sort uses the default string comparer, which sets the order of this
					// folder's files within the submenu.
					Array.Sort<string>(files);
					for (int i = 0; i < files.Length; i++)
					{
						FileInfo fileInfo = new FileInfo(files[i]);
						// Key is the prefix plus the bare file name, used as the label. Value is
						// the full path. For example, a file report.pdf in a folder with prefix P
						// gives the label "P" + "report.pdf".
						entries.Add(new KeyValuePair<string, string>(prefix + fileInfo.Name, fileInfo.FullName));
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private static void ClearMapMarkers(Coordinate location, Point point, object tag)
		{
			AppContext.Map.MarkerLayer.RemoveAllMarkers();
		}

		private static void OpenAdsbMenu(Coordinate location, Point point, object tag)
		{
			// The ADS-B submenu opens at the pointer. Its Stratux item needs an active device
			// whose inner device is non-null and reports IsStratux. Any null link hides the item
			// without throwing.
			Point mousePosition = MainMenuController.GetMousePosition();
			PopupMenu expert_menu = new PopupMenu(StringLookup.Lookup(21382), Coordinate.Null, mousePosition, AppContext.MainForm);
			expert_menu.AddItem(StringLookup.Lookup(227861), StringLookup.Lookup(59037), new PopupMenu.MenuItemSelectedDelegate(SaveAndExit));
			AdsbController activeDevice = AdsbController.GetActiveDevice();
			bool isStratux = activeDevice != null && activeDevice._adsbDevice != null && activeDevice._adsbDevice.IsStratux;
			if (isStratux)
			{
				expert_menu.AddItem(StringLookup.Lookup(227946), null, new PopupMenu.MenuItemSelectedDelegate(ShowAdsbDetails));
			}
			expert_menu.AddItem(StringLookup.Lookup(227963), null, new PopupMenu.MenuItemSelectedDelegate(MinimizeMainWindow));
			// Passing OpenPopupMenu as the back action makes leaving this submenu rebuild the root
			// menu.
			expert_menu.Show(new Action<Point>(OpenPopupMenu));
		}

		private static void ShowAdsbDetails(Coordinate location, Point point, object tag)
			=> TryPingUrl(StringLookup.Lookup(227920));

		private static void ExitOrSaveActive(Coordinate location, Point point, object tag)
		{
			AppContext.ReplacedPlan = null;
			AppContext.ActiveFlightPlan.SaveActive();
			Platform.Instance.ExitApplication(Constants.StreetsPath, "");
		}

		private static void RunExternalTool(Coordinate location, Point point, object tag)
			=> Platform.Instance.RunExternalProcess(StringLookup.Lookup(227929), "");

		private static void MinimizeMainWindow(Coordinate location, Point point, object tag)
		{
			// State is saved with the true argument before minimizing, so the stored state is
			// written even if the minimized app is later closed without this handler running
			// again.
			AppContext.StateStore.SaveIfNeeded(true);
			System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
		}

		private static void SaveAndExit(Coordinate location, Point point, object tag)
		{
			// Order matters. The state store is saved, the replaced plan is cleared, and the
			// active plan is saved, all before ExitApplication, so every save finishes before the
			// exit request.
			AppContext.StateStore.SaveIfNeeded(true);
			AppContext.ReplacedPlan = null;
			AppContext.ActiveFlightPlan.SaveActive();
			Platform.Instance.ExitApplication(null, null);
		}

		private static void ToggleDisplayOption(Coordinate location, Point point, object tag)
			=> AppContext.MapEventRouter.ToggleDisplayMode();

		private static void DirectToSelected(Coordinate location, Point point, object tag)
		{
			// Gets the user's choice through a text search from the current location. An empty
			// result returns before any flight plan change, which also keeps list[0] at the end
			// valid.
			GeoSearchable.ResultsList list = Find.ObjectsByText(AppContext.MainForm, "", false, false, null, true, false, AppContext.StateStore.CurrentLocation, Coordinate.Null);
			if (list.Count <= 0)
			{
				return;
			}
			FlightPlan.DirectTo_BeforeApplied();
			// One result builds a two-leg direct-to: a guessed departure point from the current
			// route, GPS speed and position, then the chosen object. With several results, each
			// object that maps to a waypoint is appended in order.
			bool singleResult = list.Count == 1;
			List<Waypoint> airwayPoints;
			if (singleResult)
			{
				Waypoint departure = FlightPlan.GuessDeparturePoint(AppContext.ActiveFlightPlan.Route, AppContext.Gps.Speed, AppContext.StateStore.CurrentLocation);
				AppContext.ActiveFlightPlan.AppendRoutePoint(departure, false);
				AppContext.ActiveFlightPlan.AppendRoutePoint(FlightPlan.SelectedObjectToWaypoint(AppContext.ActiveFlightPlan.Route, list[0]), true);
				// Only the single-result path calls DirectTo_AfterApplied, with Altitude.Null.
				FlightPlan.DirectTo_AfterApplied(Altitude.Null);
			}
			else
			{
				airwayPoints = new List<Waypoint>();
				WaypointList route = AppContext.ActiveFlightPlan.Route;
				for (int i = 0; i < list.Count; i++)
				{
					GeoSearchable _object = list[i];
					Waypoint fromRoute_wp = FlightPlan.SelectedObjectToWaypoint(route, _object);
					if (fromRoute_wp != null)
					{
						bool onAirway = fromRoute_wp.AirwayOwner != null;
						if (onAirway)
						{
							airwayPoints.Add(fromRoute_wp);
						}
						// The same waypoint object is appended, so the one stored in airwayPoints
						// carries its route index.
						AppContext.ActiveFlightPlan.AppendRoutePoint(fromRoute_wp, true);
					}
				}
				// Runs only after all selections are appended. For each airway waypoint, the
				// takeoff end points are stripped, the entry at Index - 1 is removed, and that
				// position is handed by reference to the airway owner's LoadToFlightPlan, which
				// loads the airway at that spot.
				foreach (Waypoint wp in airwayPoints)
				{
					route._RemoveTakeOffEndPoints(false);
					int airway_position = wp.Index - 1;
					route.RemoveAt(airway_position);
					wp.AirwayOwner.LoadToFlightPlan(ref airway_position);
				}
			}
			// The map is moved so that it takes in the aircraft location and the first result's
			// location at the current map scale. The change is then flagged so the map redraws.
			Globals.Settings.MoveMapTo(AppContext.AircraftStatus.Location, list[0].ObjectLocation, AviationMap.Instance.Scale, true);
			AppContext.Map.SetMapChanged(StringLookup.Lookup(228026));
		}

		private static void OpenMapObjectMenu(Coordinate location, Point point, object tag)
		{
			Point mousePosition = MainMenuController.GetMousePosition();
			PopupMenu main_menu = new PopupMenu(StringLookup.Lookup(227974), Coordinate.Null, mousePosition, AppContext.MainForm);
			string restart_text = StringLookup.Lookup(227985);
			// Both the label and the highlight of the first item are fixed. Only its icon depends
			// on whether the subscription allows features.
			string restart_icon = SubscriptionManager.Instance.CanUseFeatures ? main_menu.ForwardImgPath : (Constants.ImagesDir + StringLookup.Lookup(228600));
			main_menu.AddItem(restart_text, restart_icon, new PopupMenu.MenuItemSelectedDelegate(ReloadOnNextTick));
			main_menu.HighlightLastItem();
			main_menu.AddItem(StringLookup.Lookup(227999), Constants.ImagesDir + StringLookup.Lookup(228600), new PopupMenu.MenuItemSelectedDelegate(CloseAllPanels));
			main_menu.AddItem(StringLookup.Lookup(179214), Constants.ImagesDir + StringLookup.Lookup(228600), new PopupMenu.MenuItemSelectedDelegate(ShowSettingsDialog));
			main_menu.AddItem(StringLookup.Lookup(228083), Constants.ImagesDir + StringLookup.Lookup(228600), new PopupMenu.MenuItemSelectedDelegate(SetPanelEnabled));
			main_menu.AddItem(StringLookup.Lookup(114520), main_menu.ForwardImgPath, new PopupMenu.MenuItemSelectedDelegate(OpenNamedPanel));
			main_menu.AddItem(StringLookup.Lookup(172854), main_menu.ForwardImgPath, new PopupMenu.MenuItemSelectedDelegate(OpenServicePanel));
			// The demo-flight item's label and icon are both picked by the current IsDemoMode
			// value, so the item always shows the opposite action to the current mode.
			main_menu.AddItem(StringLookup.Lookup(MapOverlayManager.IsDemoMode ? 228055 : 228033), Constants.ImagesDir + StringLookup.Lookup(MapOverlayManager.IsDemoMode ? 49304 : 229166), new PopupMenu.MenuItemSelectedDelegate(ToggleDemoFlight));
			main_menu.Show(new Action<Point>(OpenPopupMenu));
		}

		private static void OpenSetupFromMenu(Coordinate location, Point point, object tag)
		{
			// Setting the flag before the call makes OpenSetupMenu give this menu a back action to
			// the root menu.
			MainMenuController.setupMenuRequested = true;
			OpenSetupMenu(point);
		}

		public static void OpenSetupMenu(Point clickPoint)
		{
			Globals.Settings.CloseIfOpen();
			// The flag is read and then cleared right away, so only the call that comes straight
			// from OpenSetupFromMenu gets a back action. When ToggleWeatherUpdates reopens the
			// menu, the flag is already false and no back action is set.
			Action<Point> backMethod = MainMenuController.setupMenuRequested ? new Action<Point>(OpenPopupMenu) : null;
			MainMenuController.setupMenuRequested = false;
			Settings settings = AppContext.AppSettings;
			PopupMenu setup_menu = new PopupMenu(StringLookup.Lookup(222518), Coordinate.Null, clickPoint, AppContext.MainForm);
			// The click point is stored as this item's payload, so the toggle handler can rebuild
			// the setup menu in the same place. The check image shows the setting's current value.
			setup_menu.AddItem(StringLookup.Lookup(222465), MainMenuController.CheckImage(settings.EnableInFlightWeatherUpdates), clickPoint, new Action<Coordinate, Point, Point>(ToggleWeatherUpdates));
			setup_menu.AddItem(StringLookup.Lookup(222508), StringLookup.Lookup(3227), new PopupMenu.MenuItemSelectedDelegate(ExecuteDjbAction));
			bool hasSeveralProfiles = AircraftProfile.Profiles.Count > 1;
			string menu_change_profiles_txt;
			if (hasSeveralProfiles)
			{
				menu_change_profiles_txt = StringLookup.Lookup(136071);
			}
			else
			{
				menu_change_profiles_txt = StringLookup.Lookup(136118);
			}
			string menu_change_profiles = menu_change_profiles_txt;
			// The aircraft ID is wrapped in two looked-up strings and appended to the label. When
			// the ID is null or empty, nothing is appended.
			string profile_name = string.IsNullOrEmpty(AircraftProfile.Current.AircraftID) ? "" : (StringLookup.Lookup(48355) + AircraftProfile.Current.AircraftID + StringLookup.Lookup(36853));
			setup_menu.AddItem(menu_change_profiles + profile_name, StringLookup.Lookup(43785), new PopupMenu.MenuItemSelectedDelegate(SelectAircraftProfile));
			setup_menu.AddItem(StringLookup.Lookup(222654), StringLookup.Lookup(50416), new PopupMenu.MenuItemSelectedDelegate(ShowMenuAtClick));
			setup_menu.AddItem(StringLookup.Lookup(222580), StringLookup.Lookup(188447), new PopupMenu.MenuItemSelectedDelegate(OnMapDisplayMenuSelected));
			setup_menu.AddItem(StringLookup.Lookup(222554), StringLookup.Lookup(222638), new PopupMenu.MenuItemSelectedDelegate(OnAlertsMenuSelected));
			setup_menu.AddItem(StringLookup.Lookup(222529), StringLookup.Lookup(84610), new PopupMenu.MenuItemSelectedDelegate(ShowInstrumentPanel));
			setup_menu.AddItem(StringLookup.Lookup(222607), setup_menu.ForwardImgPath, new PopupMenu.MenuItemSelectedDelegate(ShowNmeaOutputMenu));
			// There are three status texts. If the device is not connected and a Wi-Fi device is
			// selected, one text is shown. If it is not connected and no device is selected, a
			// second text is shown. Any other connection status gives the third.
			AdsbController.ConnectionStatusENUM cs = AdsbController.Instance.ConnectionStatus;
			string statusText;
			if (cs == AdsbController.ConnectionStatusENUM.NotConnected)
			{
				bool hasWifiDevice = settings.SelectedWifiDevice != Settings.Wifi.Brand.None;
				if (hasWifiDevice)
				{
					statusText = StringLookup.Lookup(222619);
				}
				else
				{
					statusText = StringLookup.Lookup(163137);
				}
			}
			else
			{
				statusText = StringLookup.Lookup(193660);
			}
			setup_menu.AddItem(StringLookup.Lookup(222691) + statusText + StringLookup.Lookup(36853), Constants.ImagesDir + StringLookup.Lookup(170334), new PopupMenu.MenuItemSelectedDelegate(RunFcaAction));
			string text = StringLookup.Lookup(222700);
			setup_menu.AddItem(text, StringLookup.Lookup(222658), new PopupMenu.MenuItemSelectedDelegate(OnDisplaySettingsMenuSelected));
			// The last item is only added in desktop mode.
			if (AppCore.IsDesktopMode())
			{
				setup_menu.AddItem(StringLookup.Lookup(222674), null, new PopupMenu.MenuItemSelectedDelegate(OnOpenSetupMenu));
			}
			setup_menu.Show(backMethod);
		}

		private static void SelectAircraftProfile(Coordinate location, Point point, object tag)
		{
			// Uses the same more-than-one test as the profile label in OpenSetupMenu. With two or
			// more profiles, the picker opens. With one or none, the general settings open
			// instead.
			bool hasSeveralProfiles = AircraftProfile.Profiles.Count > 1;
			if (hasSeveralProfiles)
			{
				AircraftProfile.UserSelectFromMenu(null, null);
			}
			else
			{
				Globals.Settings.ShowSettings(null, false);
			}
		}

		private static void ToggleWeatherUpdates(Coordinate location, Point point, Point clickPoint)
		{
			// The setting is flipped and saved right away, then the setup menu is rebuilt at the
			// original click point, so the check image shows the new value.
			AppContext.AppSettings.EnableInFlightWeatherUpdates = !AppContext.AppSettings.EnableInFlightWeatherUpdates;
			AppContext.AppSettings.Save();
			OpenSetupMenu(clickPoint);
		}

		private static void ShowMenuAtClick(Coordinate location, Point point, object tag)
			=> ShowMainMenu(point);

		/// <summary>
		/// The explicit static constructor runs before any static member of the class is first
		/// used. SystemInitializer.Instance must therefore be usable before the first menu call.
		/// </summary>
		static MainMenuController()
		{
			MainMenuController.NmeaSettingsRepository = SystemInitializer.Instance.NmeaSettingsRepository;
		}

		public const bool DebugSkyGuardTWX = false;

		private static readonly XmlFileRepository<NmeaOutputPortSettings> NmeaSettingsRepository;

		/// <summary>
		/// Set only by OpenSetupFromMenu and cleared by every OpenSetupMenu call. It lasts for one
		/// call only.
		/// </summary>
		private static bool setupMenuRequested;

		private static Point LastMenuPoint;

		private static Point ReturnMenuPoint;

		private static string SelectedRouteName;

		private static List<Size> RecentWindowSizes = new List<Size>();

		private static Point lastClickPoint;

		private static Action<Point> onPointSelected;

		private static Point dragStartPoint;

		private const char plusMinusSign = '±';

		private static Point obstructionsMenuLocation;

		private static Action<Point> filterBackMethod;

		private static Point airportZoneLocation;

		private static bool menuSuppressed = false;

		private static Action<Point> onMenuClosed;

		private static Point SuaMenuPoint;

		private static Action<Point> MapIconBackMethod;

		private static Point AutoDisplayMenuPoint;

		private static Point editMenuPoint;

		private static string SelectedAction;

		private static string SourceGroupName;
	}
}
