using lorriRo.Application;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace lorriRo.Data
{
   public partial class CustomLocation
   {
      public partial class KmlImporter
      {
         string importFilePath;
         public KmlImporter()
         {
         }

         /// <summary>
         /// Creates the import folder when missing, then lists its .kml files in a menu. Errors are
         /// logged, not shown.
         /// </summary>
         public void SelectImport(Point mouseLoc)
         {
            try
            {
               Utilities.Paths.EnsureDirectoryExists(ImportFolder);
               var fs = Directory.GetFiles(ImportFolder, "*.kml");
               if (fs.Length == 0)
               {
                  iMessageBox.ShowModal(null, "No .kml files found in folder:" + ImportFolder, "No Kml Files", iMessageBox.Buttons.OK);
                  return;
               }

               var menu = new PopupMenu("Select KML for New or Existing Group", Coordinate.Null, mouseLoc, null);
               foreach (var f in fs)
               {
                  // The file path is the item's tag and comes back as the file argument of
                  // OnSelectImportFile.
                  menu.AddItem(GroupNameFromFile(f), null, f, OnSelectImportFile);
               }

               menu.Show();
            }
            catch (System.Exception ex)
            {
               Log.Error("KmlImporter.OnMenuSelectImport({0})", ImportFolder, ex);
            }
         }

         void OnSelectImportFile(Coordinate location, Point mouseLoc, string file)
         {
            // Kept in a field because the group-selection callbacks receive only the group, not
            // the file.
            importFilePath = file;
            iMessageBox.HighlightButtonIndex = 2;
            if (iMessageBox.ShowModal(null, StringTable.Lookup(205627), StringTable.Lookup(205644), iMessageBox.Buttons.YesNo, StringTable.Lookup(205740), StringTable.Lookup(205750)) == iDialogResult.Yes)
            {
               ImportIntoNewGroup();
               return;
            }

            var menu = new PopupMenu(StringTable.Lookup(205701), location, mouseLoc, null);
            foreach (var group in Controller.Instance.AllGroups)
            {
               menu.AddItem(group.GetDisplayName(), null, group, OnSelectExistingGroup);
               if (group.Name == Group.LastEditedGroupName)
                  menu.HighlightLastItem();
            }
            menu.AddItem(StringTable.Lookup(184333), null, new PopupMenu.MenuItemSelectedDelegate(OnSelectNewGroup));
            menu.HighlightLastItem();
            menu.Show(SelectImport);
         }

         void OnSelectNewGroup(Coordinate location, Point mouseLoc, object tag)
         {
            ImportIntoNewGroup();
         }

         void ImportIntoNewGroup()
         {
            var group = MainMenuController.CustomLocations_AddGroup(GroupNameFromFile(importFilePath));
            if (group != null)
               Parse(group, importFilePath);
         }

         void OnSelectExistingGroup(Coordinate location, Point mouseLoc, CustomLocation.Group group)
         {
            // The question is asked only when the group already has locations. Answering No
            // appends, and Parse's duplicate check then skips placemarks already present.
            if (group.Locations.Count > 0)
            {
               iMessageBox.HighlightButtonIndex = 2;
               if (iMessageBox.ShowModal(null, StringTable.Lookup(205725) + group.GetDisplayName() + StringTable.Lookup(3846), StringTable.Lookup(205319), iMessageBox.Buttons.YesNo, StringTable.Lookup(205412), StringTable.Lookup(205420)) == iDialogResult.Yes)
                  group.Locations.Clear();
            }

            Parse(group, importFilePath);
         }

         /// <summary>
         /// Strips only the last extension: "Airfields.kml" gives "Airfields" and "a.b.kml" gives
         /// "a.b". The i &gt; 0 test keeps a leading-dot name such as ".kml" whole.
         /// </summary>
         string GroupNameFromFile(string importFilePath)
         {
            var name = Utilities.Paths.GetFileNameFromPath(importFilePath);
            var i = name.LastIndexOf('.');
            if (i > 0)
               name = name.Substring(0, i);
            return name;
         }

         string sanitize(string str)
         {
            if (str == null)
               return null;

            // Every '|' becomes ':', but only when the text contains "&amp;".
            if (str.Contains("&amp;")) str = str.Replace('|', ':');

            if (!str.Contains(StringTable.Lookup(58867)))
               return str;

            // The scan stops at the first '&' lacking a ';' within seven characters, and
            // everything after it is left unchanged.
            var ampIndex = 0;
            while (true)
            {
               ampIndex = str.IndexOf('&', ampIndex);

               if (ampIndex < 0) break;

               // A code needs '&' plus at least two more characters.
               if (ampIndex > (str.Length - 3))
                  break;

               // The search starts two past '&', so codes are one to six characters long.
               var semiColonIndex = str.IndexOf(';', ampIndex + 2);
               if (semiColonIndex < 0 || semiColonIndex > ampIndex + 7)
                  break;

               substituteAmpString(ref str, ampIndex, ref semiColonIndex);

               // For "A &amp; B", '&' is at 2 and ';' at 6. The text becomes "A & B",
               // semiColonIndex drops by 4 to 2, and the scan resumes at 3, so the produced '&' is
               // not read again.
               ampIndex = semiColonIndex + 1;

               if (ampIndex >= str.Length)
                  break;
            }
            return str;
         }

         /// <summary>
         /// Unknown codes leave the text and semiIndex alone, so the scan simply moves past them.
         /// </summary>
         void substituteAmpString(ref string result, int ampIndex, ref int semiIndex)
         {
            var ampCode = result.Substring(ampIndex + 1, semiIndex - ampIndex - 1);

            var subChar = parseKnownAmpCode(ampCode);

            if (subChar != '\0')
            {
               var len = result.Length;
               // "|" means remove the code entirely.
               if (subChar == '|')
                  result = result.Substring(0, ampIndex) + result.Substring(semiIndex + 1);
               else
                  result = result.Substring(0, ampIndex) + subChar + result.Substring(semiIndex + 1);

               var charsRemoved = len - result.Length;
               // Keeps semiIndex on the replacement character. For a removal it becomes ampIndex -
               // 1, so the scan resumes at ampIndex, where the following text now starts.
               semiIndex -= charsRemoved;
            }
         }

         /// <summary>
         /// '\0' means an unknown code, and '|' means the code is dropped with no replacement.
         /// </summary>
         char parseKnownAmpCode(string ampCode)
         {
            if (ampCode == StringTable.Lookup(205427))
               return '|';
            if (ampCode == "amp")
               return '&';
            if (ampCode == "apos")
               return '\'';
            if (ampCode == "lt")
               return '<';
            if (ampCode == "gt")
               return '>';
            return '\0';
         }

         public void Parse(CustomLocation.Group group, string xmlPath)
         {
            Log.Info("KmlImporter.Parse({0}, {1})", group, xmlPath);

            try
            {
               var reader = new StreamReader(new FileStream(xmlPath, FileMode.Open, FileAccess.Read));
               var xml = reader.ReadToEnd();
               reader.Close();

               int start = 0;
               int count = 0;
               int errCount = 0;
               int placemarkErrCount = 0;
               string pxml;
               // start is passed by reference across iterations, and the loop ends when
               // ExtractTagValue returns false.
               while (ExtractTagValue(xml, "Placemark", ref start, out pxml))
               {
                  var result = true;
                  string name;
                  string description;
                  string iconName;
                  string runwayLengthText;
                  string settingName;
                  string coordinates;

                  {
                     // Every lookup below shares pstart by reference. If a lookup moves it, later
                     // tags are searched from there, so the call order matters.
                     int pstart = 0;
                     // Only name and coordinates are required. The other fields stay optional.
                     result &= ExtractTagValue(pxml, "name", ref pstart, out name);

                     getXmlContents(pxml, "description", ref pstart, out description);
                     // A "Region:" description becomes null, whereas "Click for more info" below
                     // becomes an empty string.
                     if (description != null)
                        if (description.StartsWith("Region:"))
                           description = null;

                     getXmlContents(pxml, StringTable.Lookup(205452), ref pstart, out iconName, StringTable.Lookup(205457));
                     ExtractTagValue(pxml, StringTable.Lookup(205468), ref pstart, out runwayLengthText);
                     ExtractTagValue(pxml, StringTable.Lookup(205462), ref pstart, out settingName);
                     result &= ExtractTagValue(pxml, StringTable.Lookup(51206), ref pstart, out coordinates);
                  }

                  if (result == true)
                  {
                     try
                     {
                        // KML lists longitude, latitude and an optional altitude, so
                        // "-122.08,37.42,0" gives longitude -122.08 and latitude 37.42. Fewer than
                        // two parts throws and the placemark counts as failed. Invariant culture
                        // keeps '.' as the decimal separator in any locale.
                        var coordParts = coordinates.Split(new char[] { ',' });
                        var longitude = double.Parse(coordParts[0], CultureInfo.InvariantCulture);
                        var pos = Coordinate.FromDegrees(double.Parse(coordParts[1], CultureInfo.InvariantCulture), longitude);
                        Settings.ColorScheme color = null;
                        if (string.IsNullOrEmpty(settingName) == false)
                           Settings.ColorSchemesByKey.TryGetValue(settingName, out color);
                        Settings.LayoutPreset size = null;
                        var runwayLengthNormalized = 1.0;
                        if (string.IsNullOrEmpty(runwayLengthText) == false)
                        {
                           // Size stays null when the runway text is missing or unparsable.
                           if (Utilities.TryParse(runwayLengthText, ref runwayLengthNormalized))
                           {
                              // Values below 0.85 or above 1.2 pick the outer presets, and 0.85
                              // through 1.2 inclusive picks the middle one.
                              if (runwayLengthNormalized < 0.85)
                                 size = Settings.LayoutPresetsByKey[StringTable.Lookup(3404)];
                              else if (runwayLengthNormalized > 1.2)
                                 size = Settings.LayoutPresetsByKey[StringTable.Lookup(235316)];
                              else
                                 size = Settings.LayoutPresetsByKey[StringTable.Lookup(164020)];
                           }
                        }
                        // Icon paths are reduced to their base file name before the lookup.
                        iconName = Utilities.Paths.GetBaseFileNameFromPath(iconName);
                        LocationRecord icon = null;
                        if (string.IsNullOrEmpty(iconName) == false)
                           LocationRecord.IconsByKey.TryGetValue(iconName, out icon);

                        if (description != null)
                        {
                           if (description.StartsWith("Click for more info"))
                              description = "";
                        }

                        name        = sanitize(name);
                        description = sanitize(description);

                        // have we already added this item to the group
                        bool foundMatch = false;
                        // A duplicate needs equal name, position and description, compared after
                        // sanitizing. Locations added earlier from this same file are checked too.
                        foreach (var loc in group.Locations)
                        {
                           if (loc.Name == name)
                              if (loc.Location == pos)
                              {
                                 if (loc.Description == description)
                                    foundMatch = true;

                                 if (foundMatch)
                                    break;
                              }
                        }

                        if (!foundMatch)
                        {
                           var location = new CustomLocation()
                           {
                              Location = pos,
                              Name = name,
                              Description = description,
                              GroupName = group.Name,
                              Color = color,
                              Size = size,
                              IconType = icon,
                           };
                           group.Locations.Add(location);
                           ++count;
                        }
                        else
                        {
                           // Duplicates are counted apart from parse failures.
                           ++placemarkErrCount;
                        }
                     }
                     catch (System.Exception ex)
                     {
                        result = false;
                        Log.WarnLimited("CustomLocation.KmlImporter.Parse() failed to parse placemark xml section \"{0}\"", pxml, ex);
                     }
                  }
                  if (result == false)
                  {
                     ++errCount;
                     // Only the first failure writes this warning. Later ones just add to
                     // errCount.
                     if (errCount == 1)
                        Log.WarnLimited("CustomLocation.KmlImporter.Parse() failed to get placemark components from xml section \"{0}\"", pxml);
                  }
               }

               // A group left empty, for example after clearing and importing nothing, is not
               // saved.
               if (group.Locations.Count > 0)
                  group.Save();

               var errMsg = errCount == 0 ? "" : "\n" + errCount + " placemarks failed to parse";
               // The duplicate count is appended as a bare number.
               if (placemarkErrCount > 0)
                  errMsg += "\n" + placemarkErrCount;
               iMessageBox.ShowModal(null, "Imported " + count + " locations into group:" + group.GetDisplayName() + "\n" + errMsg, "Import", iMessageBox.Buttons.OK);

               AppServices.AppSettings.ShowCustomLocationsDialog(AppState.MainForm, null, group.Name);
            }
            catch (System.Exception ex)
            {
               // Covers failures opening or reading the file, in which case no message box is
               // shown.
               Log.Error("KmlImporter.Parse() Exception ", ex);
            }
         }

         /// <summary>
         /// Each nested tag is searched from the start of the previous level's contents, narrowing
         /// step by step.
         /// </summary>
         bool getXmlContents(string xml, string tagName, ref int start, out string contents, params string[] nestedTagNames)
         {
            var result = ExtractTagValue(xml, tagName, ref start, out contents);
            if (result == false)
               return false;

            foreach (var nestedTagName in nestedTagNames)
            {
               var nestedStart = 0;
               if (ExtractTagValue(contents, nestedTagName, ref nestedStart, out contents) == false)
                  return false;
            }

            return true;
         }
      }

   }
}
