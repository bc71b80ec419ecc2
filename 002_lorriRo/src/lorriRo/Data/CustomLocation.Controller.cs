/*
 * Manages groups of custom locations kept as KML files in one folder. A controller is created
 * lazily on first access; it scans the folder, loads each group and marks as visible the groups
 * named in a saved setting. It keeps the AllGroups list and two dictionaries in step: one keyed by
 * exact name, one by case-normalized name. Showing, hiding or removing a group rewrites and saves
 * that setting. A nearest-location search filters locations through a bounding rectangle, then
 * compares exact distances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static lorriRo.Utilities;

namespace lorriRo.Data;
#pragma warning disable 8618, 8602,8600

public partial class CustomLocation : IBinSerializable, IComparable<CustomLocation> {
	public partial class KmlImporter {
		/// <summary>
		/// Reads the trimmed text between &lt;tag&gt; and &lt;/tag&gt; at or after index, then
		/// moves index past the closing tag so repeated calls walk successive elements. For
		/// example, "&lt;name&gt; Foo &lt;/name&gt;" with index 0 yields "Foo" and index 18. It
		/// returns false if index is past the end or either tag is missing.
		/// </summary>
		private bool ExtractTagValue(string lineText, string beforeText, ref int index,
			out string valueBetween) {
			var firstString = $"<{beforeText}>";
			var secondString = $"</{beforeText}>";

			valueBetween = null;

			if (index >= lineText.Length)
				return false;

			var i1 = lineText.IndexOf(firstString, index);

			// IndexOf returns -1 when the tag is absent, and -1 is below any valid start index.
			if (i1 < index) {
				valueBetween = null;
				return false;
			}

			// The closing tag is searched only after the opening tag, so a closing tag earlier in
			// the line is ignored.
			var i2 = lineText.IndexOf(secondString, i1 + 1);

			if (i2 <= i1) {
				valueBetween = null;
				return false;
			}

			i1 += firstString.Length;

			valueBetween = lineText.Substring(i1, i2 - i1);

			index = i2 + secondString.Length;

			valueBetween = valueBetween.Trim();

			return true;
		}
	}
	public partial class Controller {
		#region Singleton

		private static Controller instance;

		/// <summary>
		/// The first read builds the controller and runs Initialize, so callers always receive a
		/// controller that has already loaded its groups.
		/// </summary>
		public static Controller Instance {
			get {
				if (instance == null) {
					instance = new Controller();

					instance.Initialize();
				}
			
			
				return instance;
			}
		
		}

		#endregion

		#region Data

		private Dictionary<string, Group> groupsByName = new Dictionary<string, Group>();

		private Dictionary<string, Group> groupsByKey = new Dictionary<string, Group>();

		public List<Group> AllGroups = new List<Group>();

		public List<Group> VisibleGroups = new List<Group>();

		private StringBuilder visibleGroupsText = new StringBuilder();

		#endregion

		#region Constructors

		/// <summary>
		/// FolderPath is replaced only when it is null. Backslashes are normalized before the
		/// default file and import paths are derived from it.
		/// </summary>
		private Controller() {
			if (FolderPath == null) {
				FolderPath = MapOverlayManager.StatusText5 != null ? MapOverlayManager.StatusText5 : Constants.UserDir + @"Navigraph";
			}

			FolderPath = FolderPath.Replace('\\', '/');

			DefaultFilePath = FolderPath + @"/Default.kml";
			ImportFolder = FolderPath + @"/.Import";

			Settings.Initialize();
		}

		#endregion

		#region Events

		/// <summary>
		/// Subscribes to night-mode and font-size changes, then builds every group list from
		/// scratch. Any exception is logged and not rethrown, so the controller may end up holding
		/// only the groups loaded before the failure.
		/// </summary>
		public void Initialize() {
			AppState.NightModeChanged += OnSettingsChanged;
			FontSizes.SizeChanged += OnMapDataChanged;

			try {
				if (!Directory.Exists(FolderPath)) {
					Log.Warn("The CustomLocation Folder didn't exist. Creating it now.", FolderPath);

					Directory.CreateDirectory(FolderPath);


					var copyFrom = Constants.UserDir + @"Default.kml";

					if (File.Exists(copyFrom)) {
						Log.Warn("Copying over Default.kml from our Ds8 Settings Dir {0} to {1}.", copyFrom, DefaultFilePath);

						File.Copy(copyFrom, DefaultFilePath);
					}
				}

				LocationRecord.Initialize();

				var filePaths = Directory.GetFiles(FolderPath, @"*.kml");
				var names = new List<string>(filePaths.Length + 1);


				for (var i = 0; i < filePaths.Length; i++) {
					var name = Paths.GetFileNameFromPath(filePaths[i]).Replace(".kml", "");

					// "Default" is moved to the front so it is loaded first and listed first.
					if (name == "Default")
						names.Insert(0, name);

					else
						names.Add(name);
				}

				const string defaultName = "Default";

				// With no Default file on disk, an empty Default group is created and saved so one
				// always exists.
				if (!names.Contains(defaultName)) {
					names.Insert(0, defaultName);

					var @default = new Group(defaultName);

					@default.Save();
				}

				var visibleNames = new List<string>();

				// The setting is a show flag character followed by pipe-separated names. For
				// example, "+Default|Trips" yields ["Default","Trips"], while a bare "+" yields no
				// names.
				if (AppState.AppSettings.ShowCustomLocationsOnMap.Length > 1)
					visibleNames.AddRange(AppState.AppSettings.ShowCustomLocationsOnMap.Substring(1).Split('|'));


				AllGroups.Clear();
				groupsByName.Clear();
				groupsByKey.Clear();
				VisibleGroups.Clear();

				foreach (var name in names) {
					var group = new Group(name);

					// Groups that fail to load are dropped, except Default, which is kept even
					// when its load fails.
					if (group.Load() || name == "Default") {
						AllGroups.Add(group);

						groupsByName.Add(name, group);

						groupsByKey.Add(NormalizeCase(name), group);

						if (visibleNames.Contains(name)) {
							group.IsVisible = true;

							VisibleGroups.Add(group);
						}
					}

					if (group.Name == "Default")
						Group.Default = group;
				}
			}
			catch (Exception e) {
				Log.Error(
					"We failed to initialize the Custom Location groups before the map rendering process. Folder {0}. Default {1}. {2}", FolderPath, DefaultFilePath, e);
			}
		}

		private void OnMapDataChanged() {
			SetAllDirty();
		}

		private void OnSettingsChanged() {
			SetAllDirty();
		}

		#endregion

		/// <summary>
		/// Flags every location in every group so its label is rendered again after a display
		/// setting changes.
		/// </summary>
		public void SetAllDirty() {
			using var e = All.GetEnumerator();

			while (e.MoveNext()) {
				var loc = e.Current;

				loc!.IsRenderedLabelDirty = true;
			}
		}

		/// <summary>
		/// Writes the setting in the format Initialize parses. For example, visible groups Default
		/// and Trips with locations shown give "+Default|Trips".
		/// </summary>
		public void SaveVisibleGroups() {
			visibleGroupsText.Length = 0;

			foreach (var group in VisibleGroups) {
				if (visibleGroupsText.Length > 0) {
					visibleGroupsText.Append(@"|");
				}

				visibleGroupsText.Append(group.Name);
			}

			var showFlag = AppState.AppSettings.AreCustomLocationsShown ? '+' : '-';

			AppState.AppSettings.ShowCustomLocationsOnMap = $"{showFlag}{visibleGroupsText}";
			
			AppState.AppSettings.Save();
		}

		/// <summary>
		/// An already visible group is returned without saving again. Otherwise the name is
		/// resolved exactly, then case-normalized, and the group is marked visible and persisted.
		/// An unknown name returns null.
		/// </summary>
		public Group ShowGroup(string name) {
			var group = GetVisibleGroup(name);

			if (group is not null)
				return group;

			group = GetGroupByName(name);

			if (group is not null) {
				group.IsVisible = true;

				VisibleGroups.Add(group);

				SaveVisibleGroups();
			}
			else {
				Log.Warn(@"We tried to show a group that shouldn't be possible. {0}", name);
			}

			return group;
		}

		/// <summary>
		/// The visible lookup matches only exact names, so a name differing only in case is logged
		/// and ignored.
		/// </summary>
		public void HideGroup(string name) {
			var group = GetVisibleGroup(name);

			while (true) {
				if (group is null) {
					Log.Warn("We tried to hide a group that shouldn't be possible. {0}", name);


					return;
				}

				group.IsVisible = false;

				VisibleGroups.Remove(group);

				SaveVisibleGroups();

				return;
			}
		}

		/// <summary>
		/// Registers an existing group object in the list and both indexes. It neither loads nor
		/// saves it.
		/// </summary>
		public void AddGroup(Group group) {
			AllGroups.Add(group);

			groupsByKey[NormalizeCase(group.Name)] = group;

			groupsByName[group.Name] = group;
		}

		/// <summary>
		/// Returns the existing group if the name resolves, even when only case differs. Otherwise
		/// it creates an in-memory group without saving it.
		/// </summary>
		public Group AddGroup(string groupName) {
			var group = GetGroupByName(groupName);

			if (group is null) {
				group = new Group(groupName);

				AllGroups.Add(group);

				groupsByName[group.Name] = group;

				groupsByKey[NormalizeCase(group.Name)] = group;
			}

			return group;
		}

		/// <summary>
		/// Empty names and any casing of "Default" are refused. Otherwise the group leaves every
		/// index and the visible list, its storage is deleted, and an edit target pointing at it
		/// falls back to Default.
		/// </summary>
		public void RemoveGroup(string groupName) {
			var isEmpty = string.IsNullOrEmpty(groupName);

			if (isEmpty)
				return;

			var isDefault = NormalizeCase(groupName) == NormalizeCase("Default");

			if (isDefault)
				return;

			var group = GetGroupByName(groupName);

			if (group is null)
				return;

			groupsByName.Remove(group.Name);

			groupsByKey.Remove(NormalizeCase(groupName));

			AllGroups.Remove(group);

			if (group.IsVisible && VisibleGroups.Contains(group)) {
				VisibleGroups.Remove(group);

				SaveVisibleGroups();
			}

			group.Delete();

			if (Group.LastEditedGroupName == group.Name)
				Group.LastEditedGroupName = "Default";
		}

		/// <summary>
		/// Safely gets a Group, if the group doesn't exist a new one is created.
		/// </summary>
		public Group GetOrCreateGroup(string name) {
			var group = GetGroupByName(name);

			// A null or empty name returns null instead of creating a group.
			if (group is null && !string.IsNullOrEmpty(name))
				group = AddGroup(name);

			return group;
		}

		public Group? GetVisibleGroup(string name) {
			foreach (var group in VisibleGroups) {
				if (group.Name == name)
					return group;
			}

			return null;
		}

		/// <summary>
		/// Exact name first, then the normalized key, so a differently cased name still finds its
		/// group. It returns null when neither matches.
		/// </summary>
		public Group GetGroupByName(string groupName) {
			if (!groupsByName.TryGetValue(groupName, out var result))
				groupsByKey.TryGetValue(NormalizeCase(groupName), out result);

			return result;
		}


		public bool DoesGroupExist(string groupName) {
			return groupsByName.ContainsKey(groupName) || groupsByKey.ContainsKey(NormalizeCase(groupName));
		}

		/// <summary>
		/// Iterates the normalized-key index, yielding one name per normalized key.
		/// </summary>
		public IEnumerable<string> GetGroupDisplayNames() {
			foreach (var group in groupsByKey.Values) {
				yield return group.Name;
			}
		}

		public int AllCount() {
			var count = 0;

			foreach (var group in AllGroups) {
				count += group.Locations.Count;
			}

			return count;
		}

		/// <summary>
		/// Lazily yields locations group by group in AllGroups order.
		/// </summary>
		public IEnumerable<CustomLocation> All {
			get {
				foreach (var group in AllGroups) {
					foreach (var loc in group.Locations) {
						yield return loc;
					}
				}
			}
		}

		public CustomLocation FindClosestLandingInRange(Coordinate searchPoint, Distance radius) {
			// Landing locations only, searched across all groups.
			return FindClosestLocation(searchPoint, radius, false, false, true);
		}

		public CustomLocation FindClosestInRange(Coordinate searchPoint, Distance radius) {
			return FindClosestLocation(searchPoint, radius, false, false, false);
		}

		public CustomLocation FindClosestInRangeSelected(Coordinate searchPoint, Distance radius) {
			return FindClosestLocation(searchPoint, radius, true, false, false);
		}

		public CustomLocation FindClosestInRangeVisible(Coordinate searchPoint, Distance radius) {
			// Returns null outright when custom locations are hidden.
			return FindClosestLocation(searchPoint, radius, true, true, false);
		}

		/// <summary>
		/// The rectangle through the four points at radius due north, east, south and west is a
		/// cheap prefilter. Only locations inside it get an exact distance check against radius.
		/// </summary>
		private CustomLocation FindClosestLocation(Coordinate searchPoint, Distance radius, bool selectedOnly, bool visibleOnly, bool landingOnly) {
			// Initialize variables
			GeoRectangle searchRectangle;
			CustomLocation closestLocation = null;
			// Starting at MaxValue lets the first in-radius location always become the current
			// best.
			Distance closestDistance = Distance.MaxValue;

			// If 'visibleOnly' is true, check if custom locations are shown on the map
			if (visibleOnly) {
				if (!AppState.AppSettings.AreCustomLocationsShown)
					return null;
			}

			// Create a list to hold the coordinates of the search rectangle
			List<Coordinate> searchCoordinates = new List<Coordinate>();
			searchCoordinates.Add(Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(0)));
			searchCoordinates.Add(Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(90)));
			searchCoordinates.Add(Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(180)));
			searchCoordinates.Add(Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(270)));

			// Create the search rectangle
			searchRectangle = new GeoRectangle(searchCoordinates);

			// Determine which locations to search through
			IEnumerable<CustomLocation> locations = selectedOnly ? GetAllVisible(false, null) : All;

			// Search for the closest location within the search rectangle
			using (var locationEnumerator = locations.GetEnumerator()) {
				while (locationEnumerator.MoveNext()) {
					CustomLocation loc = locationEnumerator.Current;

					// Check if the location is within the search rectangle
					if (searchRectangle.ContainsCoord(loc.Location)) {
						// If 'landingOnly' is true and location is not a landing location, skip to next iteration
						if (landingOnly && !loc.IsLanding) {
							continue;
						}

						// If location is the same as searchPoint, return it
						if (loc.Location == searchPoint) {
							// A distance of zero cannot be beaten, so the search stops early.
							return loc;
						}

						// Calculate distance from searchPoint to the location
						Distance distance = Geo.FindDistance(loc.Location, searchPoint, false);

						// Check if the distance is within the radius
						if (distance <= radius) {
							// Update closest if the distance is smaller than closestDistance
							if (distance < closestDistance) {
								// The strict comparison keeps the earliest location found among
								// equal distances.
								closestDistance = distance;
								closestLocation = loc;
							}
						}
					}
				}
			}

			// Null when no location lies within radius.
			return closestLocation;
		}


	}
}
