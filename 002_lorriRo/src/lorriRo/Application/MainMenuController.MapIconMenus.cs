/*
 * Builds the popup menus for map display settings: special-use airspace highlight styles, blinking
 * airspace, distance rings, distance units, fueling units, bearings, position icons, and several
 * map toggles. Each menu reads the current values from AppState.AppSettings to set its radio or
 * check images, and attaches a handler to each item. When an item is picked, its handler changes
 * the setting, usually saves it and redraws the map, and then reopens a parent menu. The airspace
 * menus pack the airspace type key and the chosen style into one '*'-separated string, which the
 * apply handler splits apart again. Static fields such as SuaMenuPoint, LastMenuPoint,
 * AutoDisplayMenuPoint and MapIconBackMethod carry menu positions and back targets from one call
 * to the next.
 */
using System;
using System.Windows.Forms;

namespace lorriRo.Application
{
	public partial class MainMenuController
	{
		private static void ShowSuaHighlightMenu(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			string typeKey = value.ToString();
			Settings.SuaHighlightType current;
			// Maps the airspace type key to the current highlight style so the matching radio item
			// can be marked; an unknown key throws, so a new airspace type needs a case here and
			// in ApplySuaHighlightSelection.
			switch (value.ToString())
			{
				case ("air.airspaceType.moa"):
					current = AppState.AppSettings.SUA_MOA;
					break;
				case ("air.airspaceType.prohibited"):
					current = AppState.AppSettings.SUA_Prohibited;
					break;
				case ("air.airspaceType.restricted"):
					current = AppState.AppSettings.SUA_Restricted;
					break;
				case ("air.airspaceType.warning"):
					current = AppState.AppSettings.SUA_Warning;
					break;
				case ("air.airspaceType.alert"):
					current = AppState.AppSettings.SUA_Alert;
					break;
				case ("air.airspaceType.tfr"):
					current = AppState.AppSettings.SUA_TFR;
					break;
				case ("air.airspaceType.tfrStadium"):
					current = AppState.AppSettings.SUA_TFRStadium;
					break;
				default:
					throw new Exception("SUA_ > case MISSING!");
			}
			PopupMenu menu = new PopupMenu(typeKey + "SUAHighlightsMenu", Coordinate.Null, GetMousePosition(), AppState.MainForm);
			// Each item value has the form "xrn*<key>*<label>", for example
			// "xrn*air.airspaceType.moa*Solid Shading"; the label part must match exactly the
			// strings compared in ApplySuaHighlightSelection, and the key must not contain '*'.
			menu.AddItem<string>("INVISIBLE", RadioImage((current == Settings.SuaHighlightType.Hidden)), ("xrn*" + typeKey + "*INVISIBLE"), ApplySuaHighlightSelection);
			menu.AddItem<string>("Solid Shading", RadioImage((current == Settings.SuaHighlightType.Shaded)), ("xrn*" + typeKey + "*Solid Shading"), ApplySuaHighlightSelection);
			menu.AddItem<string>("Outline with Border", RadioImage((current == Settings.SuaHighlightType.Outlined)), ("xrn*" + typeKey + "*Outline with Border"), ApplySuaHighlightSelection);

			menu.AddItem<string>("Solid Shading with Outline", RadioImage((current == Settings.SuaHighlightType.ShadedOutlined)), ("xrn*" + typeKey + "*Solid Shading with Outline"), ApplySuaHighlightSelection);

			// ReopenAirspaceMenu is passed as the back target, so leaving this submenu returns to
			// the airspace menu.
			menu.Show(ReopenAirspaceMenu);
		}

		private static void ApplySuaHighlightSelection(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			// Splitting "xrn*air.airspaceType.tfr*INVISIBLE" on '*' gives ["xrn",
			// "air.airspaceType.tfr", "INVISIBLE"]; element 0 is ignored and elements 1 and 2 are
			// the key and the style label.
			string[] mIn = value.ToString().Split("*".ToCharArray());
			string kEy = mIn[1];
			string vAl = mIn[2];

			// Hidden is the fallback when the label matches none of the four known strings.
			Settings.SuaHighlightType newValue = Settings.SuaHighlightType.Hidden;
			if (vAl == "INVISIBLE")
			{
				newValue = Settings.SuaHighlightType.Hidden;
			}
			else if (vAl == "Solid Shading")
			{
				newValue = Settings.SuaHighlightType.Shaded;
			}
			else if (vAl == "Outline with Border")
			{
				newValue = Settings.SuaHighlightType.Outlined;
			}
			else if (vAl == "Solid Shading with Outline")
			{
				newValue = Settings.SuaHighlightType.ShadedOutlined;
			}

			// This case list must hold the same keys as ShowSuaHighlightMenu; an unknown key
			// throws before Save, so nothing is stored in that case.
			switch (kEy)
			{
				case ("air.airspaceType.moa"):
					AppState.AppSettings.SUA_MOA = newValue;
					break;
				case ("air.airspaceType.prohibited"):
					AppState.AppSettings.SUA_Prohibited = newValue;
					break;
				case ("air.airspaceType.warning"):
					AppState.AppSettings.SUA_Warning = newValue;
					break;
				case ("air.airspaceType.restricted"):
					AppState.AppSettings.SUA_Restricted = newValue;
					break;
				case ("air.airspaceType.alert"):
					AppState.AppSettings.SUA_Alert = newValue;
					break;
				case ("air.airspaceType.tfr"):
					AppState.AppSettings.SUA_TFR = newValue;
					break;
				case ("air.airspaceType.tfrStadium"):
					AppState.AppSettings.SUA_TFRStadium = newValue;
					break;
				default:
					throw new Exception("SUA_ > case MISSING!");
			}

			// Save persists the new style, and ApplySettingsAndRedraw makes the map show it at
			// once.
			AppState.AppSettings.Save();
			AppState.MapEventRouter.ApplySettingsAndRedraw();
			point.X -= 100;
			if (point.X < 0)
				point.X = 0;
			// The airspace menu reopens at the stored SuaMenuPoint, not at the point of this
			// click.
			ReopenAirspaceMenu(SuaMenuPoint);
		}

		private static void ShowBlinkingSuaMenu(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			PopupMenu menu = new PopupMenu("BlinkingThingsMenu", Coordinate.Null, GetMousePosition(), AppState.MainForm);
			// Both entries share a label and are told apart only by the radio image and the value.
			menu.AddItem<string>("Blinking SUA's", RadioImage((AppState.AppSettings.BlinkingSUAs)), "Show", ApplyMapDisplayOption);
			menu.AddItem<string>("Blinking SUA's", RadioImage((!AppState.AppSettings.BlinkingSUAs)), ("Hide"), ApplyMapDisplayOption);
			// No back method is passed here, unlike most other menus in this class.
			menu.Show();
		}

		/// <summary>
		/// Adapts the three-argument menu handler signature to ShowDistanceRingsMenu, which needs
		/// only the point.
		/// </summary>
		private static void OpenDistanceRingsMenu(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			ShowDistanceRingsMenu(point);
		}

		private static void ShowDistanceRingsMenu(System.Drawing.Point point)
		{
			PopupMenu menu = new PopupMenu("Distance Rings", Coordinate.Null, GetMousePosition(), AppState.MainForm);
			menu.AddItem<string>("None", RadioImage((AppState.AppSettings.DistanceRings == Settings.DistanceRingsENUM.None)), "None", ApplyMapDisplayOption);
			menu.AddItem<string>("Dynamic Rings", RadioImage((AppState.AppSettings.DistanceRings == Settings.DistanceRingsENUM.DynamicRing)), "Dynamic Ring", ApplyMapDisplayOption);
			menu.AddItem<string>("Fixed Rings", RadioImage((AppState.AppSettings.DistanceRings == Settings.DistanceRingsENUM.FixedRings)), "Fixed Rings", ApplyMapDisplayOption);
			// This item carries the menu point as its value, so ToggleDistanceRingTime can reopen
			// the map display menu at the same place.
			menu.AddItem<System.Drawing.Point>("Show Timestamp", CheckImage((AppState.AppSettings.ShowTimeOnDistanceRings)), point, ToggleDistanceRingTime);
			// Highlights the timestamp toggle, which was the last item added.
			menu.HighlightLastItem();
			menu.Show(ShowMapDisplayMenu);
		}

		private static void ToggleDistanceRingTime(Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point menuPoint)
		{
			// Flips the flag, saves it, redraws the map and marks it changed before returning to
			// the map display menu at the point stored in the item.
			AppState.AppSettings.ShowTimeOnDistanceRings = !AppState.AppSettings.ShowTimeOnDistanceRings;
			AppState.AppSettings.Save();
			AppState.MapEventRouter.ApplySettingsAndRedraw();
			AppState.Map.SetMapChanged("Distance Rings");
			ShowMapDisplayMenu(menuPoint);
		}

		private static void ShowDistanceDisplayMenu(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			PopupMenu menu = new PopupMenu("DistanceUnitsMenu", Coordinate.Null, GetMousePosition(), AppState.MainForm);
			// The strings passed as values are the keys that ApplyMapDisplayOption receives; the
			// Back action leads to the main menu.
			menu.AddItem<string>("Nautical Miles", RadioImage((AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.NauticalMiles)), "Nautical Miles", ApplyMapDisplayOption);
			menu.AddItem<string>("Miles", RadioImage((AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)), ("Miles"), ApplyMapDisplayOption);
			menu.AddItem<string>("Kilometers", RadioImage((AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.Kilometers)), ("Kilometers"), ApplyMapDisplayOption);
			menu.Show(ShowMainMenu);
		}

		private static void ToggleSuppressPressureAltitude(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			// result starts as Yes, so turning the feature off flips it without a prompt; only
			// turning it on asks for confirmation, and No leaves it unchanged.
			iDialogResult result = iDialogResult.Yes;
			if (!AppState.AppSettings.SuppressPressureAltitude)
			{
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, "This feature will impact pressure altitude visibility such as on wind and ADSB targets. Do you wish to enable show/hide pressure altitude?", "Warning", iMessageBox.Buttons.YesNo, "Yes", "No");
			}
			if (result == iDialogResult.Yes)
			{
				AppState.AppSettings.SuppressPressureAltitude = !AppState.AppSettings.SuppressPressureAltitude;
				AppState.AppSettings.Save();
			}
			// The main menu reopens at LastMenuPoint whether or not anything changed.
			ShowMainMenu(LastMenuPoint);
		}

		private static void ShowFuelingUnitsMenu(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			Settings settings = AppState.AppSettings;
			PopupMenu menu = new PopupMenu("DefaultFuelingUnitsMenu", Coordinate.Null, GetMousePosition(), AppState.MainForm);
			menu.AddItem<Settings.FuelingUnits>("Gallons", RadioImage((settings.FuelingUnit == Settings.FuelingUnits.Gallons)), Settings.FuelingUnits.Gallons, SetFuelingUnits);
			menu.AddItem<Settings.FuelingUnits>("Liters", RadioImage((settings.FuelingUnit == Settings.FuelingUnits.Liters)), Settings.FuelingUnits.Liters, SetFuelingUnits);
			menu.AddItem<Settings.FuelingUnits>("Pounds", RadioImage((settings.FuelingUnit == Settings.FuelingUnits.Pounds)), Settings.FuelingUnits.Pounds, SetFuelingUnits);
			menu.Show(ShowMainMenu);
		}

		private static void SetFuelingUnits(Coordinate coordinate, System.Drawing.Point point, Settings.FuelingUnits units)
		{
			Settings.FuelingUnits selected = units;

			var fuelingUnit = AppState.AppSettings.FuelingUnit;
			// Choosing the unit that is already set skips the prompt and only reopens the main
			// menu.
			if (selected != fuelingUnit)
			{
				iMessageBox.HighlightButtonIndex = 2;
				if (iMessageBox.ShowModal(null, "Changing your default fueling units will change your default fueling units in your profile to " + AppState.AppSettings.FuelingUnit + ". Do you really wish to change your profile and set your default fueling units to " + units + "?", "Warning", iMessageBox.Buttons.YesNo, "Yes", "No") ==
				iDialogResult.Yes)
				{
					AppState.AppSettings.FuelingUnit = units;
					Settings settings = AppState.AppSettings;
					settings.Save();
					// After a confirmed change the method returns here, so the main menu is not
					// reopened; declining falls through to ShowMainMenu.
					AppServices.AppSettings.OnFuelUnitChanged(null, false);
					return;
				}
			}
			ShowMainMenu(LastMenuPoint);
		}

		private static void ShowMagneticBearingsMenu(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			PopupMenu menu = new PopupMenu("MagneticBearingsMenu", Coordinate.Null, GetMousePosition(), AppState.MainForm);
			// Both items write through ApplyMapDisplayOption with the value "True" or "Magnetic";
			// the radio image marks whichever one matches MagneticBearings.
			menu.AddItem<string>("True Bearings", RadioImage((!AppState.AppSettings.MagneticBearings)), "True", ApplyMapDisplayOption);
			menu.AddItem<string>("Magnetic Bearings", RadioImage((AppState.AppSettings.MagneticBearings)), ("Magnetic"), ApplyMapDisplayOption);
			menu.Show(ShowMainMenu);
		}

		private static void ShowMapIconMenu(Coordinate coordinate, System.Drawing.Point point, Object value)
		{
			// Opens the shared icon picker with the map display menu as its back target and
			// ApplyPositionIcon as the selection handler.
			SelectMapIcon(AppState.MainForm, ShowMapDisplayMenu, ApplyPositionIcon);
		}

		public static void SelectMapIcon(IForm owner, Action<System.Drawing.Point> backMethod, Action<Coordinate, System.Drawing.Point, string> selectMethod)
		{
			// Public, so other screens can reuse the picker with their own owner, back action and
			// selection handler.
			PopupMenu menu = new PopupMenu("Map Icons", Coordinate.Null, GetMousePosition(), owner, 65, 65);
			foreach (string iconName in GetPositionIconOptions())
			{
				string niceName = GetPositionIconNiceName(iconName);
				// Each option's image path is ImagesDir + "gui/PositionIcons/" + name + ".png",
				// and the raw file name, not the display name, is passed to selectMethod.
				menu.AddItem<string>(niceName, Constants.ImagesDir + "gui/PositionIcons/" + iconName + ".png", iconName, selectMethod);
			}
			// backMethod is stored in the shared MapIconBackMethod field before the menu is shown.
			MapIconBackMethod = backMethod;
			menu.Show(backMethod);
		}

		public static string GetPositionIconNiceName(string baseFilename)
		{
			string result = baseFilename;
			int mIn = result.IndexOf("#");
			// Cuts the name at the first '#', so "Cessna#red" becomes "Cessna"; a name with no '#'
			// or with '#' at index 0 is returned whole, because the test is > 0.
			if (mIn > 0)
			{
				result = result.Substring(0, mIn);
			}
			return result;
		}

		private static void ToggleAptDiagramDefault(Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point menuPoint)
		{
			AppState.AppSettings.DefaultToShowAptDiagrams = !AppState.AppSettings.DefaultToShowAptDiagrams;
			AppState.AppSettings.Save();
			// The notice is shown only when the setting has just been turned on.
			if (AppState.AppSettings.DefaultToShowAptDiagrams)
			{
				iMessageBox.ShowModal(null, "NOTICE:/n, If you wish to see Airport Diagrams, you will want to verify that you have them enabled in your Chart Updater.", "Airport Diagrams Notice", iMessageBox.Buttons.OK);
			}
			ShowMapDisplayMenu(menuPoint);
		}

		private static void ToggleSimpleMarkerTap(Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point menuPoint)
		{
			bool proceed = true;
			// Only turning the setting on asks for confirmation; "OK" maps to Yes, and Cancel
			// leaves the setting as it is.
			if (!AppState.AppSettings.SimpleMarkerTap)
			{
				iDialogResult result = iMessageBox.ShowModal(null, "Tap-to-open ends message displayed when tapped.\n\nSwitch this setting on or off?", "Tap-to-open Message", iMessageBox.Buttons.YesNo, "OK", "Cancel");
				if (result != iDialogResult.Yes)
				{
					proceed = false;
				}
			}
			if (proceed)
			{
				AppState.AppSettings.SimpleMarkerTap = !AppState.AppSettings.SimpleMarkerTap;
				AppState.AppSettings.Save();
			}
			ShowMapDisplayMenu(menuPoint);
		}

		private static void ToggleAutoDisplayAirports(Coordinate coordinate, System.Drawing.Point point, System.Drawing.Point menuPoint)
		{
			// The point is kept in a static field because DisableAutoDisplayAirports and the zoom
			// handlers receive no menu point of their own.
			AutoDisplayMenuPoint = menuPoint;
			Boolean zValue = false;
			// When auto display is already on with a zoom threshold above 0, the flag is not
			// flipped; the code goes straight to the zoom menu, which then also offers an OFF
			// item.
			if (AppState.AppSettings.AutoDisplayAirportsWhenOnGround && AppState.AppSettings.AutoTaxiExitZoom > 0)
			{
				zValue = true;
			}
			else
			{
				AppState.AppSettings.AutoDisplayAirportsWhenOnGround = !AppState.AppSettings.AutoDisplayAirportsWhenOnGround;
				AppState.AppSettings.Save();
				AppState.MapEventRouter.ApplySettingsAndRedraw();
				AppState.Map.SetMapChanged("Toggle Airport Display");
			}

			if (AppState.AppSettings.AutoDisplayAirportsWhenOnGround)
			{
				iMessageBox.HighlightButtonIndex = 2;

				// result starts as No, so in the zValue case the zoom menu opens without the
				// question.
				iDialogResult result = iDialogResult.No;
				if (zValue != true)
				{
					result = iMessageBox.ShowModal(null, "Apron and taxiway diagrams can be switched on or off at any zoom level.\n\nIf you turn off the setting here, CloudAhoy can still automatically display or hide Apron and taxiway diagrams by airplane speed or zoom level.\n\nDo you want to turn off the automatic Taxiway and Apron diagram display by speed and zoom level?", "Auto Show/Hide Taxiway and Apron", iMessageBox.Buttons.YesNo, "Yes", "No");
				}

				// Answering No opens the zoom-level menu and returns early; the map display menu
				// is reopened later by the handler of the item the user picks.
				if (result == iDialogResult.No)
				{
					PopupMenu popupMenu = new PopupMenu("Zoom Level", coordinate, point, null);
					// The stored zoom is one less than the level in the label, so "Zoom 9 and Up"
					// stores 8, and 0 means no zoom threshold.
					AddTaxiExitZoomItem(popupMenu, "On", 0);
					AddTaxiExitZoomItem(popupMenu, "Zoom 9 and Up", 8);
					AddTaxiExitZoomItem(popupMenu, "Zoom 10 and Up", 9);
					AddTaxiExitZoomItem(popupMenu, "Zoom 11 and Up", 10);
					AddTaxiExitZoomItem(popupMenu, "Zoom 12 and Up", 11);
					AddTaxiExitZoomItem(popupMenu, "Zoom 13 and Up", 12);
					AddTaxiExitZoomItem(popupMenu, "Zoom 14 and Up", 13);
					AddTaxiExitZoomItem(popupMenu, "Zoom 15 and Up", 14);
					// The OFF item is added only in the zValue case, giving a way to turn the
					// feature off from this menu.
					if (zValue)
					{
						popupMenu.AddItem("OFF (hide when on ground)", null, DisableAutoDisplayAirports);
						popupMenu.HighlightLastItem();
					}
					popupMenu.Show();
					return;
				}

				// Answering Yes clears the zoom threshold to 0, the same value as the "On" item.
				AppState.AppSettings.AutoTaxiExitZoom = 0;
				AppState.AppSettings.Save();
				AppState.MapEventRouter.ApplySettingsAndRedraw();
				AppState.Map.SetMapChanged("Toggle Airport Display");
			}
			ShowMapDisplayMenu(AutoDisplayMenuPoint);
		}

		private static void DisableAutoDisplayAirports(Coordinate coordinate, System.Drawing.Point point, object value)
		{
			AppState.AppSettings.AutoDisplayAirportsWhenOnGround = false;
			AppState.AppSettings.Save();
			AppState.MapEventRouter.ApplySettingsAndRedraw();
			AppState.Map.SetMapChanged("Toggle Airport Display");
			// Reopens the map display menu at the point saved by ToggleAutoDisplayAirports.
			System.Drawing.Point z = AutoDisplayMenuPoint;
			ShowMapDisplayMenu(z);
		}

		private static void AddTaxiExitZoomItem(PopupMenu menu, string label, int zoom)
		{
			// An item is marked and highlighted only when its zoom equals the stored
			// AutoTaxiExitZoom.
			Boolean selected = AppState.AppSettings.AutoTaxiExitZoom == zoom;
			var specific = label + " from " + (zoom + 1) + " and up";
			// The label is built as label + " from " + (zoom + 1) + " and up", so zoom 8 gives
			// "Zoom 9 and Up from 9 and up", while zoom 0 shows just "On"; the chosen zoom is
			// passed to ApplyAutoTaxiExitZoom.
			menu.AddItem<int>(zoom > 0 ? specific : "On", menu.RadioImage(selected), zoom, ApplyAutoTaxiExitZoom);
			if (selected)
			{
				menu.HighlightLastItem();
			}
		}
	}
}
