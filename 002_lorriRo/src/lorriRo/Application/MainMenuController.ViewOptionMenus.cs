/*
 * Menu handlers for the main menu's display, map and route settings. Each "Show" method builds a
 * PopupMenu of radio items whose checked state comes from the current settings, and hands Show a
 * Point callback. Each "Set" or "Apply" handler writes the chosen value to AppState.AppSettings or
 * the aircraft profile, saves, refreshes the layout or map, and then usually reopens a menu. The
 * waypoint handlers change a waypoint, force a full route analysis and raise an Edited change
 * event so listeners redraw.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using lorriRo.Data;
using static lorriRo.NavDB;

#endregion

namespace lorriRo.Application
{
	/// <summary>
	/// The controller code for the main menu.
	/// </summary>
	public partial class MainMenuController
	{
		#region Menu Items


		private static void ApplyAutoTaxiExitZoom(Coordinate coord, Point mouseLoc, int zoomLevel)
		{
			// The zoom level is stored and saved before the layout and map refresh, so both read
			// the new value; the map is flagged as changed with a tag naming this menu.
			AppState.AppSettings.AutoTaxiExitZoom = zoomLevel;
			AppState.AppSettings.Save();
			AppState.MapEventRouter.LayoutControls();
			AviationMap map = AppState.Map;
			map.SetMapChanged("SettingsMenu_AutoTaxiExitZoom");
			// The warning appears only when markers were turned on (level above zero) in demo
			// mode; the setting is kept anyway and the display menu reopens.
			if (zoomLevel > 0 && GPS.Instance.InDemoMode)
			{
				iMessageBox.ShowModal(null, "Cannot display Auto Taxi Markers in Demo Mode", "", iMessageBox.Buttons.OK);
			}
			ShowMapDisplayMenu(AutoDisplayMenuPoint);
		}

		/// <summary>
		/// Get position icon (user's plane icon) options.  These are the file names of the png icons
		/// in the icons folder that have a matching alternate image.
		/// </summary>
		public static List<string> GetPositionIconOptions()
		{
			List<string> icons = new List<string>();
			// Lists every file in a subfolder of the images directory whose name comes from the
			// string table.
			string[] files = Directory.GetFiles(Constants.ImagesDir + StringTable.Lookup(297038));
			for (int i = 0; i < files.Length; i++)
			{
				string file = files[i];
				string path = file.ToLower();
				// Skips non-PNG files and any file whose lowercased path contains either looked-up
				// marker, so only base images are considered.
				if (!path.EndsWith(".png") || path.Contains(StringTable.Lookup(1402)) || path.Contains(StringTable.Lookup(108005)))
				{
					continue;
				}
				// A base image counts only if a companion file exists, formed by replacing ".png"
				// with the first looked-up marker; the option name is the base file name without
				// its extension.
				if (File.Exists(file.Replace(".png", StringTable.Lookup(1402))))
				{
					icons.Add(Path.GetFileNameWithoutExtension(file));
				}
			}
			return icons;
		}

		private static void ApplyPositionIcon(Coordinate coord, Point mouseLoc, string positionIcon)
		{
			// The icon is stored both on the current aircraft profile and in the app settings, but
			// only the profiles are saved here.
			AircraftProfile.Current.MapIcon = positionIcon;
			Settings instance = AppState.AppSettings;
			instance.PositionIcon = positionIcon;
			AircraftProfile.SaveProfiles();
			// The callback point is moved 100 pixels left and clamped at zero, e.g. X=60 gives 0
			// and X=300 gives 200.
			mouseLoc.X -= 100;
			if (mouseLoc.X < 0)
			{
				mouseLoc.X = 0;
			}
			InvokePointCallback(mouseLoc);
		}

		private static void InvokePointCallback(Point point)
		{
			// Does nothing when no callback is registered.
			if (MapIconBackMethod != null)
			{
				MapIconBackMethod(point);
			}
		}

		/// <summary>
		/// Show the font size menu item
		/// </summary>
		private static void ShowFontSizeMenu(Coordinate coord, Point mouseLoc, object tag)
		{
			PopupMenu popupMenu = new PopupMenu("Settings", Coordinate.Null, GetMousePosition(), AppState.MainForm);
			FontSizeRating rating = FontSizes.Rating;
			// Smallest and Smaller are offered only when the screen is neither small nor compact,
			// and Largest is left out on compact layouts.
			if (!Constants.IsSmallScreen && !Constants.IsCompactLayout)
			{
				popupMenu.AddItem<FontSizeRating>("Smallest", RadioImage(rating == FontSizeRating.Smallest), FontSizeRating.Smallest, new Action<Coordinate, Point, FontSizeRating>(SetFontSize));
				popupMenu.AddItem<FontSizeRating>("Smaller", RadioImage(rating == FontSizeRating.Smaller), FontSizeRating.Smaller, new Action<Coordinate, Point, FontSizeRating>(SetFontSize));
			}
			popupMenu.AddItem<FontSizeRating>("Small (Pre iOS 6 Layout)", RadioImage(rating == FontSizeRating.Small), FontSizeRating.Small, new Action<Coordinate, Point, FontSizeRating>(SetFontSize));
			// Ratings whose numeric value is from 4 through 6 all show as Normal, so Normal stays
			// checked for any of them; choosing it sets exactly FontSizeRating.Normal.
			popupMenu.AddItem<FontSizeRating>("Normal (iOS 6)", RadioImage((int) rating >= 4 && (int) rating <= 6), FontSizeRating.Normal, new Action<Coordinate, Point, FontSizeRating>(SetFontSize));
			popupMenu.AddItem<FontSizeRating>("Large (iOS 7)", RadioImage(rating == FontSizeRating.Large), FontSizeRating.Large, new Action<Coordinate, Point, FontSizeRating>(SetFontSize));
			popupMenu.AddItem<FontSizeRating>("Huge (Large iOS Accessibility)", RadioImage(rating == FontSizeRating.Larger), FontSizeRating.Larger, new Action<Coordinate, Point, FontSizeRating>(SetFontSize));
			if (!Constants.IsCompactLayout)
			{
				popupMenu.AddItem<FontSizeRating>("Largest (Largest iOS Accessibility)", RadioImage(rating == FontSizeRating.Largest), FontSizeRating.Largest, new Action<Coordinate, Point, FontSizeRating>(SetFontSize));
			}
			popupMenu.Show(new Action<Point>(ShowDisplaySettingsMenu));
		}

		private static void SetFontSize(Coordinate coord, Point mouseLoc, FontSizeRating rating)
		{
			FontSizes.Rating = rating;
			// Passes the chosen rating on by routing through the display settings menu handler.
			OnDisplaySettingsMenuSelected(coord, mouseLoc, null);
		}

		/// <summary>
		/// Toggle the WPT's _IsFlyOverPoint status.
		/// </summary>
		public static void SettingsMenu_ToggleFlyOver(Coordinate coord, Point mouseLoc, Waypoint waypoint)
		{
			waypoint.IsFlyOverPoint = !waypoint.IsFlyOverPoint;
			// Flagging a full analysis before UpdateRouteData makes the route recompute with the
			// new fly-over state before the change event fires.
			waypoint.Route.DoFullAnalysisNextTime = true;
			waypoint.Route.UpdateRouteData();
			waypoint.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
		}

		/// <summary>
		/// User wants to set the waypoint's target altitude
		/// </summary>
		public static void SettingsMenu_SetAltitude(Coordinate coord, Point mouseLoc, Waypoint waypoint)
		{
			Altitude tgtAltSet = waypoint._TargetAltitudeSet;
			bool hadValueBefore = tgtAltSet.IsValid;
			// If no altitude was set explicitly, the prompt is prefilled with the computed target
			// altitude; a null altitude leaves the field empty.
			Altitude tgtAltToEdit = hadValueBefore ? waypoint._TargetAltitudeSet : waypoint.GetTargetAltitude();
			string s = tgtAltToEdit.IsNull ? null : tgtAltToEdit.Feet.ToString();
			string text = AppServices.AppSettings.PromptForText(null, waypoint.ObjectShortName + " Target Altitude", null, s, false, false, 0, 5, false);
			try
			{
				// An empty answer clears the waypoint's target altitude and still runs the route
				// update below.
				if (string.IsNullOrEmpty(text))
				{
					waypoint.TargetAltitude = Altitude.Null;
				}
				else
				{
					// Accepting the prefilled computed value unchanged returns without storing it,
					// so the waypoint keeps following the computed altitude.
					if (!hadValueBefore && text == s)
					{
						return;
					}
					waypoint.Route.Plan.IgnoreAllAltitudes = new bool?(false);
					// Non-numeric text makes int.Parse throw; the catch below logs it and the
					// route is left without the update steps. Values are clamped, e.g. 60000
					// becomes 55000 and -100 becomes 0.
					int feet = int.Parse(text);
					feet = MathUtil.Clamp(feet, 0, 55000);
					tgtAltSet = waypoint._TargetAltitudeSet;
					// Re-entering the value already set explicitly returns early, so no update or
					// event is raised.
					if (tgtAltSet.IsValid && tgtAltSet.Feet == feet)
					{
						return;
					}
					Altitude altitude = Altitude.FromFeet(feet);
					waypoint.UserSetTargetAltitude(altitude);
					tgtAltSet = waypoint.Route.FirstWaypoint._TargetAltitudeSet;
					// The first waypoint receives the same altitude when it has none set
					// explicitly.
					if (tgtAltSet.IsNull)
					{
						waypoint.Route.FirstWaypoint.UserSetTargetAltitude(altitude);
					}
					if (waypoint.IsTakeOffLocation && !waypoint.Route.AreAllAltitudesNull())
					{
						Altitude targetAltitude = waypoint.TargetAltitude;
						if (targetAltitude.IsNull && waypoint.Index == 1)
						{
							waypoint.Route.Plan.EnsureReasonableAltitude(true);
						}
					}
				}
				waypoint.Route.DoFullAnalysisNextTime = true;
				waypoint.Route.UpdateRouteData();
				waypoint.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
			}
			catch (Exception message)
			{
				Log.Warn("Failed to set altitude", waypoint, text, message.Message);
			}
		}

		#endregion

		/// <summary>
		/// Toggle the global disable of button clicking by the user.
		/// </summary>
		private static void ToggleButtonClicks(Coordinate coord, Point mouseLoc, object tag)
		{
			// Logs the value before it is flipped.
			Log.Info("ToggleButtonClicksDisabled: {0}", AppState.AppSettings.ButtonClicksDisabled);
			Settings settings = AppState.AppSettings;
			settings.ButtonClicksDisabled = !AppState.AppSettings.ButtonClicksDisabled;
			if (!AppState.AppSettings.ButtonClicksDisabled)
			{
				// The click sound plays only when clicks have just been turned back on.
				Platform.Instance.PlayClick();
			}
			AppState.AppSettings.Save();
			ShowDisplaySettingsMenu(mouseLoc);
		}

		/// <summary>
		/// Show instructions for user about screen orientiation issues. 
		/// </summary>
		public static void SettingsMenu_ScreenOrientationInstructions(Coordinate coord, Point point, object tag)
		{
			SettingsMenu_ScreenOrientationInstructions();
		}

		public static void SettingsMenu_ScreenOrientationInstructions()
		{
			if (Constants.IsiPhone && !Constants.IsiPhone6R && !Constants.IsiPhone6P)
			{
				iMessageBox.ShowModal(null, "To disable the screen orientation correction, start up lorriRo in landscape mode and then rotate your iPhone 180 degrees so that the statusbar associated with the notch is against the left edge of a landscape Airplane.\n\nYour iPhone is now in a reverse-landscape mode that Apple doesn't correctly support.", "Landscape Iphone X Behavior", iMessageBox.Buttons.OK);
				// Adds 99 to the orientation prompt count after this message; the second prompt is
				// not shown on this path.
				AppServices.OrientationPromptCount += 99;
				return;
			}
			iMessageBox.HighlightButtonIndex = 2;
			iMessageBox.NextLocation = iMessageBox.Location.TopLeft;
			// Only an OK result exits. The replaced plan is cleared and the active plan saved
			// first, so the current plan is stored before the application exits.
			if (iMessageBox.ShowModal(null, "iPhone X provides more screen estate by placing the status bar inside the notch, which means you'll need to rotate in the opposite direction.\n\nThese settings require restarting lorriRo.", "Iphone X Landscape Behavior", iMessageBox.Buttons.OKCancel, "Use Portrait", "Use Landscape") == iDialogResult.OK)
			{
				AppState.ReplacedPlan = null;
				AppState.ActiveFlightPlan.SaveActive();
				Platform.Instance.ExitApplication(null, null);
			}
		}

		/// <summary>
		/// Show the interface opacity menu item
		/// </summary>
		private static void ShowFadedAlphaMenu(Coordinate coord, Point mouseLoc, object tag)
		{
			PopupMenu popupMenu = new PopupMenu("Interface Opacity", Coordinate.Null, GetMousePosition(), AppState.MainForm);
			// Converts FadedAlpha (0–255) into a 0–100 percent of how far it lies below 255. For
			// example, alpha 128 gives round(127·100/255) = round(49.8) = 50, which checks the
			// "50%" item.
			int x = (int)Math.Round((255.0 - (double)AppState.AppSettings.FadedAlpha) * 100.0 / 255.0);
			bool isOpaque = x == 0;
			bool isTranslucent = x == 50;
			bool isVisible = x == 75;
			bool isClear = x == 90;
			// Custom is checked whenever the percent matches none of 0, 50, 75 or 90, and its
			// label then shows that percent.
			bool isCustom = !isOpaque && !isTranslucent && !isVisible && !isClear;
			string text = isCustom ? " (" + x + "%)" : "";
			popupMenu.AddItem<string>("On", RadioImage(isOpaque), "Opaque", new Action<Coordinate, Point, string>(ApplyMapDisplayOption));
			popupMenu.AddItem<string>("50%", RadioImage(isTranslucent), "Translucent", new Action<Coordinate, Point, string>(ApplyMapDisplayOption));
			popupMenu.AddItem<string>("25%", RadioImage(isVisible), "Visible", new Action<Coordinate, Point, string>(ApplyMapDisplayOption));
			popupMenu.AddItem<string>("10%", RadioImage(isClear), "Clear", new Action<Coordinate, Point, string>(ApplyMapDisplayOption));
			popupMenu.AddItem<int>("Custom" + text, RadioImage(isCustom), x, new Action<Coordinate, Point, int>(SetFadedAlpha));
			popupMenu.Show(new Action<Point>(ShowDisplaySettingsMenu));
		}

		/// <summary>
		/// Return path to image of a radio button in checked or unchecked state.
		/// </summary>
		public static string RadioImage(bool value)
		{
			// Picks one of two string-table image names under the images directory by the flag.
			return Constants.ImagesDir + (value ? StringTable.Lookup(116132) : StringTable.Lookup(116151));
		}

		/// <summary>
		/// Return path to image of a checked in checked or unchecked state.
		/// </summary>
		public static string CheckImage(bool value)
		{
			return PopupMenu.GetCheckImage(value);
		}

		/// <summary>
		/// User wants to set a custom faded alpha value 
		/// </summary>
		private static void SetFadedAlpha(Coordinate coord, Point mouseLoc, int percent)
		{
			try
			{
				// The prompt is prefilled with the current percent, and that percent is also kept
				// when the text fails to parse.
				string s = AppServices.AppSettings.PromptForValue(null, "Interface Opacity", "Percent: visible", percent.ToString());
				int newPercent = percent;
				bool parsed = Utilities.TryParse(s, ref newPercent);
				if (parsed)
				{
					// Entries are clamped to 0–95, and unchanged values skip the save and layout.
					newPercent = MathUtil.Clamp(newPercent, 0, 95);
					if (newPercent != percent)
					{
						// Inverse of the menu's conversion: 50 gives 255 − round(127.5) = 127,
						// which reads back as 50 in the menu.
						AppState.AppSettings.FadedAlpha = 255 - (int)Math.Round(2.55 * (double)newPercent);
						AppState.AppSettings.Save();
						AppState.MapEventRouter.LayoutControls();
					}
				}
			}
			catch
			{
				AppState.MapEventRouter.MessageView.AddMessage(3.0, "Invalid entry for Opacity of Faded Interfaces on Main Screen - shoud be 0 - 95");
			}
			// The opacity menu reopens whether or not the entry succeeded.
			ShowFadedAlphaMenu(coord, mouseLoc, null);
		}

		/// <summary>
		/// Show the course lines menu item
		/// </summary>
		private static void ShowCourseLineMenu(Coordinate coord, Point mouseLoc, object tag)
		{
			PopupMenu popupMenu = new PopupMenu("Course Lines", coord, mouseLoc, null);
			// Values of 1000 and above are encoded differently from plain mile lengths;
			// AddCourseLineItems decodes them.
			AddCourseLineItems(popupMenu, new int[]
			{
				0,
				3,
				5,
				10,
				15,
				20,
				1010,
				1020,
				1030,
				1050
			});
			popupMenu.Show(new Action<Point>(ShowCompassMenuAtPoint));
		}

		/// <summary>
		/// Build sub menu for options about course lines.
		/// </summary>
		private static void AddCourseLineItems(PopupMenu menu, params int[] lengths)
		{
			for (int i = 0; i < lengths.Length; i++)
			{
				int length = lengths[i];
				string description;
				if (length >= 1000)
				{
					// For codes of 1000 and above, the shown count is the code minus 1000, e.g.
					// 1030 shows "30" followed by a looked-up suffix.
					int count = length - 1000;
					description = count.ToString() + StringTable.Lookup(103545);
				}
				else if (length == 0)
				{
					description = "None";
				}
				else
				{
					description = length.ToString() + " Nautical Mile Lines";
				}
				// A length shows as checked only when it matches the saved length and the compass
				// is in course-line mode.
				bool value = length == AppState.AppSettings.CourseLineEteLength && AppState.AppSettings.CompassSetting == Settings.CompassSettingENUM.CourseLine;
				menu.AddItem<int>(description, menu.RadioImage(value), length, new Action<Coordinate, Point, int>(SetCourseLineLength));
			}
		}

		/// <summary>
		/// User selected a setting for course lines
		/// </summary>
		private static void SetCourseLineLength(Coordinate coord, Point mouseLoc, int length)
		{
			// Choosing any length, including 0 ("None"), also switches the compass setting to
			// CourseLine before saving.
			AppState.AppSettings.CompassSetting = Settings.CompassSettingENUM.CourseLine;
			AppState.AppSettings.CourseLineEteLength = length;
			Settings instance = AppState.AppSettings;
			instance.Save();
			AppState.MapEventRouter.LayoutControls();
			ShowCompassMenu(coord, mouseLoc, null);
		}
	}
}
