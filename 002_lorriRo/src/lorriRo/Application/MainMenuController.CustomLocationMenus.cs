/*
 * Turns popup-menu choices into actions. A tag from the map display menu sets one display setting,
 * saves the settings, flags the map as changed and opens a follow-up menu. PDF items close the
 * trip report and any popups, then start an external viewer process. The custom-location menus add
 * locations and groups, load files and set how many points are shown. The static fields
 * editMenuPoint, AutoDisplayMenuPoint and SelectedAction carry a menu's screen point or its chosen
 * tag over to later handlers, so EditCustomLocations must run before SetDisplayQuantity reuses its
 * point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace lorriRo.Application
{
	public partial class MainMenuController
	{
		/// <summary>
		/// Matches the menu item's tag text exactly. Distance-unit and bearing choices go back to
		/// the main menu, and transparency choices go to the display settings menu. Every other tag
		/// reopens the map display menu.
		/// </summary>
		static void ApplyMapDisplayOption(Coordinate coord, Point point, object tag)
		{
			System.Action<Point> showMenu = ShowMapDisplayMenu;
			string command = tag.ToString();
			switch (command)
			{
				case "Miles":
					AppContext.AppSettings.DistanceDisplayMode = Distance.DisplayModeEnum.Miles;
					showMenu = ShowMainMenu;
					break;

				case "Nautical Miles":
					AppContext.AppSettings.DistanceDisplayMode = Distance.DisplayModeEnum.NauticalMiles;
					showMenu = ShowMainMenu;
					break;

				case "Kilometers":
					AppContext.AppSettings.DistanceDisplayMode = Distance.DisplayModeEnum.Kilometers;
					showMenu = ShowMainMenu;
					break;

				case "None":
					AppContext.AppSettings.DistanceRings = Settings.DistanceRingsENUM.None;
					break;

				case "Fixed Rings":
					AppContext.AppSettings.DistanceRings = Settings.DistanceRingsENUM.FixedRings;
					break;

				case "Dynamic Ring":
					AppContext.AppSettings.DistanceRings = Settings.DistanceRingsENUM.DynamicRing;
					break;

				case "Course Line":
					AppContext.AppSettings.CompassSetting = Settings.CompassSettingENUM.CourseLine;
					break;

				case "Compass Rose":
					AppContext.AppSettings.CompassSetting = Settings.CompassSettingENUM.CompassRose;
					break;

				// The trailing space keeps the compass "None " apart from the distance-ring "None"
				// case above; removing it would make the two case labels collide.
				case "None ":
					AppContext.AppSettings.CompassSetting = Settings.CompassSettingENUM.None;
					break;
				case "Show":
					AppContext.AppSettings.BlinkingSUAs = true;
					break;

				case "Hide":
					AppContext.AppSettings.BlinkingSUAs = false;
					break;

				case "True":
					AppContext.AppSettings.MagneticBearings = false;
					showMenu = ShowMainMenu;
					break;

				case "Magnetic":
					AppContext.AppSettings.MagneticBearings = true;
					showMenu = ShowMainMenu;
					break;

				// FadedAlpha falls from 255 (Opaque) through 128 and 64 to 26 (Clear), so a lower
				// value means a more transparent faded layer.
				case "Opaque":
					AppContext.AppSettings.FadedAlpha = 255;
					showMenu = ShowDisplaySettingsMenu;
					break;

				case "Translucent":
					AppContext.AppSettings.FadedAlpha = 128;
					showMenu = ShowDisplaySettingsMenu;
					break;

				case "Visible":
					AppContext.AppSettings.FadedAlpha = 64;
					showMenu = ShowDisplaySettingsMenu;
					break;

				case "Clear":
					AppContext.AppSettings.FadedAlpha = 26;
					showMenu = ShowDisplaySettingsMenu;
					break;

				case "Auto for GND":
					AppContext.AppSettings.AutoDisplayAirportsWhenOnGround = true;
					break;

				case "Manual":
					AppContext.AppSettings.AutoDisplayAirportsWhenOnGround = false;
					break;
			}

			// An unmatched tag changes nothing, but it still reaches this point, so the settings
			// are saved, the map is flagged and a menu is reopened.
			AppContext.AppSettings.Save();
			AppContext.MapEventRouter.SetMapChanged();
			if (showMenu != null)
			{
				// Moves the next menu 100 pixels left of the click, stopping at the screen edge: a
				// click at X=60 gives -40, which is clamped to 0. Point is a struct, so the
				// caller's value is unchanged.
				point.X -= 100;
				if (point.X < 0)
					point.X = 0;
				showMenu(point);
			}
		}

		/// <summary>
		/// Each pair's Key is the item label and its Value is the file name passed as the item tag.
		/// Picking an item opens that file straight away, because OpenPdfFromMenu passes a null
		/// caption.
		/// </summary>
		static void ShowPdfListMenu(Coordinate coord, Point point, List<KeyValuePair<string, string>> pdfList)
		{
			PopupMenu pm = new PopupMenu( "IsForbidden", coord, point, AppContext.MainForm);
			foreach (var pdf in pdfList)
				pm.AddItem<string>(pdf.Key, pm.ForwardImgPath, pdf.Value, OpenPdfFromMenu);

			pm.Show(OpenPopupMenu);
		}
		static void OpenPdfFromMenu(Coordinate coord, Point point, string pdfName)
		{
			LaunchPdf_CE(null, pdfName);
		}
		/// <summary>
		/// Builds a one-item menu at the current mouse position; nothing opens until the user picks
		/// the item.
		/// </summary>
		static void ShowCaptionedPdfMenu(string caption, string fileName)
		{
			PopupMenu pm = new PopupMenu( "PDF_View", Coordinate.Null, Platform.Instance.MousePosition, null);
			pm.AddItem<string>("PDF '" + caption, null, fileName, OpenPdfItem);
			pm.Show();
		}
		static void OpenPdfItem(Coordinate coord, Point point, string fileName)
		{
			OpenPdfFile(fileName);
		}
		/// <summary>
		/// Closes anything that could cover the viewer, then starts lorriRo.exe's PDF companion
		/// process with the file name in quotes, so paths with spaces stay a single argument.
		/// </summary>
		static void OpenPdfFile(string fileName)
		{
			try
			{
				// Keeps asking the trip report to close and waits 70 ms between checks, until
				// TripReportForm reads null.
				while (Globals.AppSettings.TripReportForm != null)
				{
					Log.Warn("Closing trip report to open pdf.", Globals.AppSettings.TripReportForm);
					Globals.AppSettings.CloseTripReport();
					System.Threading.Thread.Sleep(70);
				}
				Globals.AppSettings.ClosePopups();
				// Marks an external app as active before launch, and closes an already open
				// PdfForm so only one PDF view remains.
				Globals.AppSettings.SetExternalAppActive(true);
				if (Globals.AppSettings.PdfForm != null)
					Globals.AppSettings.PdfForm.Close();
				Log.Info("launching pdf {fileName}", fileName);
				Platform.Instance.SetWaitCursor(true);
				Platform.AppLauncher.LaunchApp(Constants.AppDir + @"\lorriRoPdf_CE.exe", "\"" + fileName + "\"");
			}
			finally
			{
				// Restores the cursor even if the launch throws. There is no catch, so an
				// exception still propagates and skips the "pdf launched" log line below.
				Platform.Instance.SetWaitCursor(false);
			}
			Log.Info("pdf launched");
		}

		/// <summary>
		/// A null caption opens the file at once; any other caption first shows a confirm menu
		/// labelled with it.
		/// </summary>
		public static void LaunchPdf_CE(string caption, string filename)
		{
			if (caption == null)
				OpenPdfFile(filename);
			else
				ShowCaptionedPdfMenu(caption, filename);
		}

		static void RunFcmAction(Coordinate coord, Point point, object tag)
		{
			Globals.AppSettings.ShowSettings("Settings");
		}
		static void RunFcaAction(Coordinate coord, Point point, object tag)
		{
			Globals.AppSettings.ShowAdsbSettingsForm(AppContext.MainForm);
		}

		/// <summary>
		/// The download catalog opens only when the subscription is expired; otherwise a "not
		/// implemented" message is shown. Any exception is shown to the user in full rather than
		/// rethrown.
		/// </summary>
		public static void Select_CheckForUpdates(Coordinate coord, Point point, object tag)
		{
			try
			{
				if (!SubscriptionManager.Instance.IsExpired)
				{
					iMessageBox.ShowModal(null,  "ChecK For Updates is not implemented on this platform.", "Not Available", iMessageBox.Buttons.OK);
					return;
				}
				Globals.AppSettings.ShowDownloadCatalog();
			}
			catch (Exception exc)
			{
				iMessageBox.ShowModal(AppContext.MainForm, "Handled exception: " + exc.Message + "\r\n\r\n" + exc.ToString(), "Exception", iMessageBox.Buttons.OK);
			}
		}

		static void SelectSearchResult(Coordinate coord, Point point, object tag)
		{
			// Searches from the current location, and acts only when exactly one result comes
			// back; zero or several results do nothing.
			var results = NavDB.Find.ObjectsByText(null, null, false, false, null, false, false, AppContext.StateStore.CurrentLocation, Coordinate.Null);
			if (results.Count != 1)
				return;
			NavDB.GeoSearchable result = results[0];
			// Airports open their info view; every other result type is shown on the map at its
			// location.
			if (result is Airport.SearchResult ap)
			{
				Globals.AppSettings.OpenAirportInfo(ap.Airport);
			}
			else
			{
				Globals.AppSettings.ShowLocation(result.ObjectLocation, result, false);
			}
		}

		static void ExecuteStkAction(Coordinate coord, Point point, object tag)
		{
			SketchManagerForm.OpenSketchManager();
		}
		static void ExecuteDjbAction(Coordinate coord, Point point, object tag)
		{
			CountdownTimer.OpenEditor(null);
		}
		static void ExecuteCustomLocationAction(Coordinate coord, Point point, object tag)
		{
			lorriRo.Data.CustomLocation.LocationDialog.ShowLocationDialog();
		}
		static void EditCustomLocationsHandler(Coordinate coord, Point point, object tag)
		{
			EditCustomLocations(point);
		}
		/// <summary>
		/// Stores the click point so SetDisplayQuantity can reopen this menu in the same place. The
		/// group item depends on the group count: with one group or fewer it edits
		/// LastEditedGroupName directly, with more it opens the group chooser.
		/// </summary>
		public static void EditCustomLocations(Point clickPoint)
		{
			editMenuPoint = clickPoint;

			PopupMenu main = new PopupMenu( "localconf", Coordinate.Null, clickPoint, AppContext.MainForm);

			main.AddItem("Add Location", Constants.ImagesDir + @"\PopupMenus\LocalAdd.png", OpenNewLocationDialog);

			if (lorriRo.Data.CustomLocation.Controller.Instance.AllCount() > 0)
			{
				if (lorriRo.Data.CustomLocation.Controller.Instance.AllGroups.Count <= 1)
					main.AddItem<string>("Edit Group", Constants.ImagesDir + @"\PopupMenus\LocalLoad2.png", lorriRo.Data.CustomLocation.Group.LastEditedGroupName, OpenLinkAsync);
				else
					main.AddItem("Groups", Constants.ImagesDir + @"\PopupMenus\LocalLoad2.png", ShowGroupMenu);
			}

			main.AddItem("Locations", Constants.ImagesDir + @"\PopupMenus\LocalLoad2.png", ExecuteCustomLocationAction);
			main.AddItem("Load File", null, ImportKmlLocations);
			main.AddItem("Points shown: " + lorriRo.Data.CustomLocation.DisplayQuantity, null, ShowDisplayQuantityMenu);

			// The close callback to SetCustomLocationGroupVisibilities is attached only when
			// several groups exist.
			if (lorriRo.Data.CustomLocation.Controller.Instance.AllGroups.Count > 1)
				main.Show(SetCustomLocationGroupVisibilities);
			else
				main.Show();
		}
		static void ShowDisplayQuantityMenu(Coordinate coords, Point point, object tag)
		{
			PopupMenu main = new PopupMenu( "Item Density", Coordinate.Null, point, AppContext.MainForm);

			AddDisplayQuantityItems(main, lorriRo.Data.CustomLocation.DispQuant.Less, lorriRo.Data.CustomLocation.DispQuant.Moderate, lorriRo.Data.CustomLocation.DispQuant.More, lorriRo.Data.CustomLocation.DispQuant.Most);
			main.Show();
		}
		/// <summary>
		/// Adds one radio-style item per option, marks the one equal to the saved
		/// CustomLocDispQnty, and highlights it.
		/// </summary>
		static void AddDisplayQuantityItems(PopupMenu main, params lorriRo.Data.CustomLocation.DispQuant[] options)
		{
			for (int i = 0; i < options.Length; ++i)
			{
				lorriRo.Data.CustomLocation.DispQuant option = options[i];
				bool selected = option == AppContext.AppSettings.CustomLocDispQnty;
				main.AddItem<lorriRo.Data.CustomLocation.DispQuant>(option.ToString(), main.RadioImage(selected), option, SetDisplayQuantity);
				if (selected)
					main.HighlightLastItem();
			}
		}
		/// <summary>
		/// Saves and redraws only when the value actually changes. It then always reopens the edit
		/// menu at editMenuPoint, not at the point of this click.
		/// </summary>
		static void SetDisplayQuantity(Coordinate coord, Point point, lorriRo.Data.CustomLocation.DispQuant dq)
		{
			if (AppContext.AppSettings.CustomLocDispQnty != dq)
			{
				AppContext.AppSettings.CustomLocDispQnty = dq;
				AppContext.AppSettings.Save();
				AviationMap.Instance.SetMapChanged("Settings_SetCustomLocationDisplayQuantity");
			}

			EditCustomLocations(editMenuPoint);
		}
		static void ImportKmlLocations(Coordinate coords, Point point, object tag)
		{
			lorriRo.Data.CustomLocation.KmlImporter importer = new lorriRo.Data.CustomLocation.KmlImporter();
			importer.SelectImport(point);
		}
		static void OpenNewLocationDialog(Coordinate coord, Point point, object tag)
		{
			Globals.AppSettings.ShowCustomLocationEditor(AppContext.MainForm, AppContext.StateStore.CurrentLocation, null, null, false);
		}

		static void ShowGroupMenu(Coordinate coord, Point point, object tag)
		{
			ShowGroupActionsMenu(point);
		}

		/// <summary>
		/// With a single group there is nothing to choose, so it falls back to the edit menu. The
		/// save items pass a file name as their tag; ShowGroupSelectionMenu shows it in its title
		/// and stores it.
		/// </summary>
		static void ShowGroupActionsMenu(Point point)
		{
			if (lorriRo.Data.CustomLocation.Controller.Instance.AllGroups.Count == 1)
			{
				EditCustomLocations(point);
				return;
			}

			AutoDisplayMenuPoint = point;
			PopupMenu main = new PopupMenu( "Choose a Group", Coordinate.Null, point, null);
			// An empty tag gives the name prompt no default text.
			main.AddItem<string>("Create New", null, "", AddGroupAndOpen);
			main.AddItem<string>("Save as complete file, for Data Backup.", null, @"\Points.kml", ShowGroupSelectionMenu);
			main.AddItem<string>("Save display format OLD as 'Navigraph_MainPoints.kml'.", null, @"\Navigraph_MainPoints2.kml", ShowGroupSelectionMenu);
			main.AddItem<string>("Save display format NEW as 'Navigraph_AllPoints.kml'.", null, @"\Navigraph_AllPoints2.kml", ShowGroupSelectionMenu);
			main.Show(EditCustomLocations);
		}

		/// <summary>
		/// The new-location dialog opens only if a group was actually returned.
		/// </summary>
		static void AddGroupAndOpen(Coordinate coord, Point point, string tag)
		{
			if (CustomLocations_AddGroup(tag) != null)
				OpenNewLocationDialog(coord, point, null);
		}

		/// <summary>
		/// Returns null when the entered name fails IsValidName, after a warning, or when
		/// GetOrCreateGroup returns null. On success it records the group's name as
		/// LastEditedGroupName, which later menus use to preselect it.
		/// </summary>
		public static lorriRo.Data.CustomLocation.Group CustomLocations_AddGroup(string defaultGroupName)
		{
			string name = Globals.AppSettings.GetNameOrInput(null, "Group Name", "Create New Group", defaultGroupName);

			if (!lorriRo.Data.CustomLocation.Group.IsValidName(name))
			{
				lorriRo.Data.CustomLocation.Group.ShowBadGroupNameWarning(name);
				return null;
			}

			lorriRo.Data.CustomLocation.Group group = lorriRo.Data.CustomLocation.Controller.Instance.GetOrCreateGroup(name);
			if (group == null)
				return null;

			lorriRo.Data.CustomLocation.Group.LastEditedGroupName = group.Name;
			return group;
		}
		/// <summary>
		/// Lists every group except Group.Default and highlights the one last edited. The tag is
		/// kept in SelectedAction for HandleGroupAction, and closing the menu returns to the group
		/// actions menu.
		/// </summary>
		static void ShowGroupSelectionMenu(Coordinate coord, Point point, string groupName)
		{
			PopupMenu main = new PopupMenu( "Edit Group " + groupName, coord, point, null);

			foreach (lorriRo.Data.CustomLocation.Group group in lorriRo.Data.CustomLocation.Controller.Instance.AllGroups)
			{
				// Computed before the Default check, but it only matters for groups that get an
				// item; for the skipped Default group it is never used.
				bool selected = group.Name == lorriRo.Data.CustomLocation.Group.LastEditedGroupName;
				if (group == lorriRo.Data.CustomLocation.Group.Default)
					continue;

				main.AddItem<lorriRo.Data.CustomLocation.Group>(group.GetDisplayName(), null, group, HandleGroupAction);

				if (!selected)
					continue;

				main.HighlightLastItem();
			}
			SelectedAction = groupName;
			main.Show(ShowGroupActionsMenu);
		}
	}
}
