/*
 * Offers the map's fly-direct choices, removes waypoints, adds and removes markers, and stores
 * flight plans as line-based text files. FlyDirectToOptions searches around a clicked point and
 * builds a popup menu; each item's handler sends one instruction string to ExecuteDirectTo and
 * then fits the map to the aircraft and the clicked point. Save and SaveActive write through
 * WriteToFile, whose line order ReadFromFile reads back, and LoadActive and LoadByName use
 * ReadFromFile before ApplyDataString rebuilds Route from the stored data string. Static state
 * shared across calls includes cachedActiveSavePath, the initialized flag and the reusable
 * logBuilder.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using lorriRo.Data;
using lorriRo.MapLayers;
using lorriRo.Application;
using static lorriRo.NavDB;
using System.Web;
using static lorriRo.Charts;

using Airspace = lorriRo.Airspace;
using System.Linq;

#endregion

namespace lorriRo
{
    public partial class FlightPlan
    {
        public static void FlyDirectToOptions(Coordinate coord, Point point, object tag)
        {
            // A null result skips the menu entirely and flies straight to the clicked coordinate
            // in the else branch.
            GeoSearchable.ResultsList geoSearchableList = Find.ObjectsByLocation(coord, PixelCount.Standard, 6, true, true, false, false);

            if (geoSearchableList != null)
            {
                Airport.SearchResult airportInfo = null;
                NavaidInfo.SearchResult navaidInfo = null;

                PopupMenu popImport = new PopupMenu(StringTable.Lookup(50027), coord, point, AppState.MainForm);

                // Each airport, navaid or fix result adds one item whose tag is the object its
                // handler expects; results of any other type add nothing.
                foreach (GeoSearchable geoResult in geoSearchableList)
                {
                    switch (geoResult)
                    {
                        case Airport.SearchResult airport:
                            airportInfo = airport;
                            popImport.AddItem(StringTable.Lookup(50285) + airportInfo.Airport.AirportCode + StringTable.Lookup(36245) + airportInfo.Airport.AirportName, StringTable.Lookup(49985), airportInfo.Airport, Menu_FlyDirectToAirport );
                            break;
                        case NavaidInfo.SearchResult navaid:
                            navaidInfo = navaid;
                            popImport.AddItem(StringTable.Lookup(49993) + navaidInfo.Navaid.FacilityId + StringTable.Lookup(36245) + navaidInfo.Navaid.Name + StringTable.Lookup(47022) + navaidInfo.Navaid.TypeCode, StringTable.Lookup(49985), navaidInfo, Menu_FlyDirectToNavaid );
                            break;
                        case FixInfo.SearchResult fix:
                            popImport.AddItem(StringTable.Lookup(50299) + fix.Fix.FixName, StringTable.Lookup(50241), fix, Menu_FlyDirectToFix );
                            break;
                    }
                }

                // A custom location item is added only when one is found near the click.
                CustomLocation customLocation = CustomLocation.FindClosestSelected(coord);
                if (customLocation != null)
                {
                    popImport.AddItem(StringTable.Lookup(43839) + customLocation.Name + StringTable.Lookup(43839), Constants.ImagesDir + StringTable.Lookup(50245), customLocation, Menu_FlyDirectToCustomLocation );
                }

                // The raw coordinate item is always added last, so the menu never opens without at
                // least one choice.
                popImport.AddItem( StringTable.Lookup(50264) + coord.ToSmallString(), Constants.ImagesDir + StringTable.Lookup(50966), coord, Menu_FlyDirectToCoordinate );

                popImport.Show();
            }
            else
            {
                Menu_FlyDirectToCoordinate( coord, point, coord );
            }
        }

        private static void Menu_FlyDirectToCoordinate( Coordinate coord, Point point, Coordinate target )
        {
            // The instruction uses target, while the map fit uses coord; from the else branch of
            // FlyDirectToOptions both are the same coordinate.
            ExecuteDirectTo( StringTable.Lookup(49999) + target.ToDecimalString() );
            FitMapToCoordinates( coord );
        }

        public static void Menu_FlyDirectToAirport( Coordinate coord, Point point, Airport.Header airport )
        {
            ExecuteDirectTo( StringTable.Lookup(50003) + airport.AirportCode );
            FitMapToCoordinates( coord );
        }

        internal static void FitMapToCoordinates( Coordinate p )
        {
            // The new extent spans the aircraft's current location and p, so both stay on screen
            // after the fit.
            GeoRectangle newExtent = GeoRectangle.FromPoints( new Coordinate[]
                        {
                            AppState.AircraftStatus.Location,
                            p
                        } );

            AviationMap.Instance.FitAreaToScreen( newExtent, 2.5, true );
        }

        public static void Menu_FlyDirectToNavaid(Coordinate coord, Point point, object tag)
        {
            // The tag must be a NavaidInfo.SearchResult, or the cast throws InvalidCastException
            // before any direct-to runs.
            ExecuteDirectTo( StringTable.Lookup(50007) + ((NavaidInfo.SearchResult)tag).Navaid.LocationID );
            FitMapToCoordinates( coord );
        }

        public static void Menu_FlyDirectToCustomLocation(Coordinate coord, Point point, object tag)
        {
            // A tag that is not a CustomLocation does nothing, not even the map fit.
            CustomLocation customLocation = tag as CustomLocation;
            if (customLocation != null)
            {
                // Landing and non-landing locations use different instruction prefixes, both
                // followed by the location's decimal coordinate text.
                if (customLocation.IsLanding)
                {
                    ExecuteDirectTo(StringTable.Lookup(50011) + customLocation.Location.ToDecimalString());
                }
                else
                {
                    ExecuteDirectTo(StringTable.Lookup(50015) + customLocation.Location.ToDecimalString());
                }
                FitMapToCoordinates( coord );
            }
        }

        public static void Menu_FlyDirectToFix(Coordinate coord, Point point, object tag)
        {
            ExecuteDirectTo(StringTable.Lookup(50083) + ((FixInfo.SearchResult)tag).Fix.FixName);
            FitMapToCoordinates( coord );
        }

        /// <summary>
        /// Goes direct to a found object by its kind; anything else goes direct to the coordinate.
        /// </summary>
        public static void Menu_FlyDirectTo(Coordinate coord, Point point, object tag)
        {
            switch (tag)
            {
                // Only the airport case unwraps its tag, because Menu_FlyDirectToAirport takes an
                // Airport.Header; the other handlers receive the tag unchanged and cast it
                // themselves.
                case Airport.SearchResult airport:
                    Menu_FlyDirectToAirport(coord, point, airport.Airport);
                    break;
                case NavaidInfo.SearchResult _:
                    Menu_FlyDirectToNavaid(coord, point, tag);
                    break;
                case FixInfo.SearchResult _:
                    Menu_FlyDirectToFix(coord, point, tag);
                    break;
                case CustomLocation _:
                    Menu_FlyDirectToCustomLocation(coord, point, tag);
                    break;
                default:
                    Menu_FlyDirectToCoordinate(coord, point, coord);
                    break;
            }
        }

        public static void Select_SetTargetWaypoint(Coordinate coord, Point point, object tag)
        {
            Waypoint waypoint = tag as Waypoint;
            // With no active plan, or a tag that is not a Waypoint, nothing happens.
            if (AppState.ActiveFlightPlan == null || waypoint == null)
            {
                return;
            }
            ExecuteDirectToWaypoint(coord, point, waypoint);
        }

        private static void ExecuteDirectToWaypoint(Coordinate coord, Point point, Waypoint waypoint)
        {
            // A null target skips the fit and zoom, but the map is still marked changed below.
            Waypoint targetWp = AppState.ActiveFlightPlan.ExecuteDirectTo(waypoint);
            if (targetWp != null)
            {
                GeoRectangle newExtent = GeoRectangle.FromPoints(new Coordinate[] { AppState.AircraftStatus.Location, waypoint.Location });
                AviationMap.Instance.FitAreaToScreen(newExtent, 2.5, true);
                // After fitting, the zoom level is raised to at least 10 but never lowered.
                if (AviationMap.Instance.ZoomLevel < 10)
                {
                    AviationMap.Instance.ZoomLevel = 10;
                }
            }
            AppState.Map.SetMapChanged(StringTable.Lookup(50087));
        }

        public static void Select_AddDirect2Waypoint(Coordinate coord, Point point, object tag)
        {
            Waypoint waypoint = tag as Waypoint;
            if (waypoint != null)
            {
                // Clearing the flag keeps this waypoint from being swept up by the loop in
                // RemoveWaypointFromRoute, which deletes preceding waypoints still marked as
                // direct-to insertions; the save goes through the waypoint's own plan.
                waypoint.IsDirectToInsertion = false;
                waypoint.Route.Plan.SaveActive();
                AviationMap.Instance.SetMapChanged(StringTable.Lookup(50096));
            }
        }

        public static void Select_RemoveWaypoint(Coordinate coord, Point point, object tag)
        {
            Waypoint waypoint = tag as Waypoint;

            if (waypoint != null)
            {
                RemoveWaypointFromRoute(coord, point, waypoint);
            }
        }

        /// <summary>
        /// Expects AppState.ActiveFlightPlan to be set and to hold the waypoint, since plan is used
        /// without a check.
        /// </summary>
        private static void RemoveWaypointFromRoute(Coordinate coord, Point point, object tag)
        {
            Waypoint wpNext = null;
            Waypoint wpPrev = null;

            Waypoint waypoint = tag as Waypoint;
            FlightPlan plan = AppState.ActiveFlightPlan;

            Log.Info( StringTable.Lookup(50110), plan.Route.Count, waypoint.Index, waypoint );
            if (AppServices.AppSettings.SyncTempPlan)
            {
                // Index is treated as one-based against the temp plan: a waypoint with Index 3
                // removes the temp plan's element at position 2.
                MapLayers.RouteLayer.TempPlan.Route.RemoveAt( waypoint.Index - 1 );
            }
            // For an airway waypoint, the neighbouring real waypoints are captured first; each is
            // also removed when it belongs to an airway and shares this waypoint's
            // ObjectShortName.
            if (waypoint.AirwayOwner != null)
            {
                wpNext = waypoint.NextRealWaypoint;
                wpPrev = waypoint.PreviousRealWaypoint;
                if ((wpNext != null) && (wpNext.AirwayOwner != null) && (wpNext.ObjectShortName == waypoint.ObjectShortName))
                {
                    plan.Route.Remove(wpNext);
                }
                if ((wpPrev != null) && (wpPrev.AirwayOwner != null) && (wpPrev.ObjectShortName == waypoint.ObjectShortName))
                {
                    plan.Route.Remove(wpPrev);
                }
            }
            // Each pass removes one direct-to insertion just before the waypoint; the loop ends
            // only because PreviousWaypoint moves back after each Remove.
            while ((waypoint.PreviousWaypoint != null) && (waypoint.PreviousWaypoint.IsDirectToInsertion))
            {
                plan.Route.Remove(waypoint.PreviousWaypoint);
            }

            plan.Route.Remove(waypoint);

            // The plan is saved and the map marked changed before the Removed event is raised, so
            // listeners see the saved state.
            plan.SaveActive();
            AppState.Map.SetMapChanged(StringTable.Lookup(50077));
            plan.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Removed, waypoint));
        }

        public static void Menu_RemoveMarker( Coordinate coord, Point point, Marker marker )
        {
            AppState.Map.MarkerLayer.RemoveMarker( marker );
            AppState.Map.SetMapChanged( StringTable.Lookup(50150) );
        }

        public static void Menu_AddMarker(Coordinate coord, Point point, object tag)
        {
            // The marker is named by its decimal coordinate text.
            AppState.Map.MarkerLayer.AddMarker( coord.ToDecimalString(), "", coord, DateTime.MaxValue );
            AppState.Map.SetMapChanged( StringTable.Lookup(50164) );
        }

        #region Public members

        public static string ActiveSavePath
        {
            get
            {
                // The path is built once from Constants.UserDir and reused, so a later change to
                // UserDir is not picked up.
                if (cachedActiveSavePath == null)
                {
                    cachedActiveSavePath = Constants.UserDir + StringTable.Lookup(50112);
                }
                return cachedActiveSavePath;
            }
        }

        public static string SaveFolder
        {
            get
            {
                // GetSavePath appends the name to this value with no separator, so it has to end
                // with one for files to land inside the folder.
                return MapOverlayManager.StatusText3;
            }
        }

        #region Delete

        public static bool DeletePlanByName(string name)
        {
            // Returns whatever TryDeleteFile reports for the path GetSavePath builds.
            return Utilities.Paths.TryDeleteFile( GetSavePath( name ), true );
        }
        #endregion  // Delete

        private static string GetSavePath(string name)
        {
            // Save and FindByName use this same folder, name and suffix form, so all three refer
            // to one file.
            return SaveFolder + name + StringTable.Lookup(50133);
        }

        #region Find

        /// <summary>
        /// Returns true if the saved flight plan(s) with supplied name were found, or false if no matching plan exists.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool FindByName(string name)
        {
            return Utilities.Paths.FileExists(GetSavePath(name));
        }

        #endregion  // Find


        #region Save

        public void SaveAs(string newName)
        {
            // Name changes before Save so the file is written under the new name.
            string oldName = Name;
            Name = newName;
            Save();
            // The old file is deleted only once the new one exists on disk, so a deferred or failed
            // save does not lose the old plan. Saving under the same name keeps the file.
            if (newName != oldName && FindByName(newName))
            {
                DeletePlanByName(oldName);
            }
        }

        public void Save()
        {
            // While the app is busy, a list plan retries every second until the app is free;
            // SaveActive does not run on the deferred pass.
            if (IsSavedToList && AppCore.IsBusy)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), delegate
                {
                    Save();
                });
                return;
            }

            // SaveActive always runs, but the list file is written only for list plans with at
            // least one waypoint, so an empty route leaves any older list file as it was.
            SaveActive();
            if (IsSavedToList && Route.Count > 0)
            {
                string path = SaveFolder + Name + StringTable.Lookup(50133);
                WriteToFile(path);
                AppState.MapEventRouter.RequestRefresh();
            }
        }

        public void SaveActive()
        {
            // Saving is skipped while IsProcessingInstructions is true.
            if (IsProcessingInstructions)
            {
                return;
            }
            // Off the background thread the call re-queues itself for the next tick; the write
            // proceeds only when AppState.IsBackgroundThread is true.
            if (!AppState.IsBackgroundThread)
            {
                Platform.Instance.ExecuteOnNextTick(SaveActive);
                return;
            }

            // The discarded read of DataString comes after ClearDataCache and before WriteToFile,
            // which reads DataString again.
            ClearDataCache();
            _ = DataString;
            WriteToFile(ActiveSavePath);
        }

        private void WriteToFile(string filePath)
        {
            StreamWriter df = null;
            try
            {
                // The file is overwritten, and the seven lines are written in the exact order
                // ReadFromFile expects: version, name, list flag, IFR flag, winds flag, data
                // string and plates data.
                df = new StreamWriter(filePath, false);
                // Saving also stamps this plan with CurrentFormatVersion.
                FormatVersion = CurrentFormatVersion;
                df.WriteLine(FormatVersion.ToString());
                df.WriteLine(Name);
                df.WriteLine(IsSavedToList);
                df.WriteLine(IsIFR.ToString());
                df.WriteLine(ExcludeWinds.ToString());
                df.WriteLine(DataString);
                df.WriteLine(PlatesData);
                df.Close();
            }
            catch (System.Exception e)
            {
                // Failures are logged, not rethrown, so Save goes on to request a refresh even
                // when the write failed.
                Log.Error(StringTable.Lookup(50138), filePath, e);
            }
            finally
            {
                // The finally block closes the writer on the exception path, where the Close
                // inside try was never reached.
                if (df != null)
                {
                    df.Close();
                    df.Dispose();
                }
            }
        }

        #endregion  // Save

        /// <summary>
        /// Loads the saved active flight plan.
        /// </summary>
        /// <returns></returns>
        public static FlightPlan LoadActive()
        {
            // On a call where the flag is set, the save folder is created and old-format plans are
            // migrated; the flag is cleared before migrating, so a migration that throws is not
            // retried on later calls.
            if (initialized)
            {
                Utilities.Paths.EnsureDirectoryExists(MapOverlayManager.StatusText3);
                initialized = false;
                FlightPlanList.MigrateFromOldFormat();
            }

            // ReadFromFile returns null only when the file is missing; a file that fails to parse,
            // or has a newer format version, still yields a non-null plan.
            FlightPlan fp = ReadFromFile(ActiveSavePath);
            if (fp == null)
            {
                Log.Error(StringTable.Lookup(49664), ActiveSavePath);
                Utilities.Paths.TryDeleteFile(ActiveSavePath);
                return fp;
            }

            // The static route reference is set before ApplyDataString, which clears and refills
            // that same Route list.
            WaypointList.CurrentFlightPlanRoute = fp.Route;
            fp.ApplyDataString(true, false);
            return fp;
        }

        public static FlightPlan LoadByName(string fpName, bool allowCache)
        {
            FlightPlan fp = null;
            if (allowCache)
            {
                // A cache hit returns the cached instance without reading the disk.
                bool b = FlightPlan.Cache.TryGetValue( fpName, out fp );
                if (b)
                {
                    return fp;
                }
            }
            // The save-folder path is tried first; the fallback below runs only when nothing was
            // read from it.
            fp = ReadFromFile(GetSavePath(fpName));
            try
            {
                if (fp == null)
                {
                    if (fpName != null)
                    {
                        // The fallback treats fpName as a file path: a name such as "trip.x" that
                        // is not found and does not start with SaveFolder becomes SaveFolder +
                        // "trip.x".
                        string fn = fpName;
                        if (!Utilities.Paths.FileExists(fn))
                        {
                            if (!fn.StartsWith(SaveFolder))
                            {
                                fn = SaveFolder + fn;
                            }
                        }
                        if (Utilities.Paths.FileExists(fn))
                        {
                            FileInfo fi = new FileInfo(fn);
                            // The lower-cased extension picks the GPX or KML loader; any other
                            // extension leaves fp null.
                            if (fi.Extension.ToLower() == StringTable.Lookup(49777))
                            {
                                fp = FlightPlan.LoadFromGpxFile(fi.FullName);
                            }
                            else if (fi.Extension.ToLower() == StringTable.Lookup(49782))
                            {
                                fp = FlightPlan.LoadFromKmlFile(fi.FullName);
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Fallback errors are logged with their message and null may be returned; plans
                // loaded this way are not added to the cache.
                Log.Error(StringTable.Lookup(49787), fpName, e.Message);
            }
            return fp;
        }

        private static FlightPlan ReadFromFile(string filePath)
        {
            if (!Utilities.Paths.FileExists(filePath))
            {
                return null;
            }
            StreamReader df = null;
            // outVal exists before the try, so every path after the file check returns a plan
            // object, even when reading throws part-way.
            FlightPlan outVal = new FlightPlan();

            try
            {
                df = new StreamReader(filePath);
                int formatVersion = -1;
                // formatVersion starts at -1 and is passed by ref to TryParse; a version newer
                // than CurrentFormatVersion shows a modal message and returns the still-empty
                // plan.
                Utilities.TryParse(df.ReadLine(), ref formatVersion);
                if (formatVersion > CurrentFormatVersion)
                {
                    Log.Error(StringTable.Lookup(49830), formatVersion, filePath);
                    iMessageBox.ShowModal(null, StringTable.Lookup(52529), StringTable.Lookup(52670), iMessageBox.Buttons.OK);
                    return outVal;
                }
                outVal.FormatVersion = formatVersion;
                outVal.Name = df.ReadLine();
                Utilities.TryParse(df.ReadLine(), ref outVal.IsSavedToList);
                Utilities.TryParse(df.ReadLine(), ref outVal.IsIFR);
                // A local is used because a property cannot be passed by ref; it defaults to true
                // before parsing.
                bool excludeWinds = true;
                Utilities.TryParse(df.ReadLine(), ref excludeWinds);
                outVal.ExcludeWinds = excludeWinds;
                outVal.DataString = df.ReadLine();

                // The shared builder is emptied before and after use; the lines that follow are
                // joined into PlatesData, each ending in a newline, until the first empty line or
                // the end of the file.
                logBuilder.Length = 0;
                string inputLine = df.ReadLine();
                while (!String.IsNullOrEmpty(inputLine))
                {
                    logBuilder.AppendLine(inputLine);
                    inputLine = df.ReadLine();
                }
                outVal.PlatesData = logBuilder.ToString();
                logBuilder.Length = 0;
                df.Close();
            }
            catch (System.Exception e)
            {
                Log.Error(StringTable.Lookup(52639), filePath, e);
            }
            finally
            {
                if (df != null)
                {
                    df.Close();
                    df.Dispose();
                }
            }
            return outVal;
        }

        public void ApplyDataString(bool loadProcedures, bool ensureAltitude)
        {
            // The data string comes from dataCache when it is set, otherwise from DataString, and
            // becomes "" when both are null.
            anchorCoordinate = Coordinate.Null;

            if (dataCache == null)
            {
                dataCache = DataString;
                if (dataCache == null) { dataCache = ""; }
            }
            string cs = dataCache;

            IsInitialized = true;
            Route.Clear();
            // Route is emptied first so the instruction string rebuilds it from scratch.
            ProcessInstructionString(null, cs, null, loadProcedures, ensureAltitude);

            // Route data is updated here only when ensureAltitude is false; LoadActive passes
            // false, so it is updated on load.
            if (!ensureAltitude)
                Route.UpdateRouteData();

            // The loop runs backwards so RemoveAt does not shift plates that have not been checked
            // yet; pinned plates whose procedure is not loaded are dropped.
            for (int index = PinnedPlates.Count - 1; index >= 0; index--)
            {
                if (!IsProcedureLoaded(PinnedPlates[index], false))
                {
                    PinnedPlates.RemoveAt( index );
                }
            }
        }

        /// <summary>
        /// The value is stored in isDirty, and only this class can set it.
        /// </summary>
        [XmlIgnore]
        public bool IsProcessingInstructions
        {
            get
            {
                return isDirty;
            }
            private set
            {
                isDirty = value;
            }
        }

        public void ProcessInstructionString(string name, string flightPlanInstruction, string platesData, bool loadProcedures)
        {
            // Forwards with ensureAltitude set to true.
            ProcessInstructionString(name, flightPlanInstruction, platesData, loadProcedures, true);
        }

        #endregion  // Public members
    }
}
