/*
 * Builds the popup menus that let the user pick a nearby airport, a chart from a list or a map
 * legend page, and turns each pick into a displayed chart. SelectNearbyAirport filters and trims
 * airport search results, then builds a menu whose items call OnAirportClicked. ShowChartList
 * builds menus whose items call ShowPlate, which hands the chart to Controller.SetMapModeToChart.
 * The GetChartMenuIcon overloads all end in the (Type, bool) version. Legend browsing passes state
 * through the static LegendIndex, so SelectBrowseLegends must run before ShowLegendMenu, and
 * ShowLegendMenu before SelectLegendItem; pages are numbered with the selected legend's pages
 * first and the shared legend's pages after them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using static lorriRo.CondoFile;
using lorriRo.Application;

namespace lorriRo
{

    public partial class Charts
    {

        public partial class Menu
        {
            /// <summary>
            /// Icon returned by GetChartMenuIcon(ILoadedRoutePath) for any route path that is not a
            /// loaded procedure.
            /// </summary>
            private static string DefaultChartIcon = Constants.ImagesDir + "arrow.png";


            /// <summary>
            /// Groups the airport, chart type and current chart so SelectChartForAirport can hand
            /// them together to a call that runs later on the main thread.
            /// </summary>
            public class ChartSelection {

                public Airport.Header Airport;

                public Type ChartType;

                public Charts.FileSet Chart;
            }


            /// <summary>
            /// Select a nearby airport for the selected point.
            /// </summary>
            /// <param name="excludeAirport"></param>
            /// <param name="results"></param>
            /// <param name="onlyWithPlates"> only allow the user to select an airport that has plates in your database!!! </param>
            public static void SelectNearbyAirport(Airport.Header excludeAirport, List<Airport.SearchResult> results, bool onlyWithPlates)
            {
                // Remove the main airport if it's in here.
                if (excludeAirport.IsValid && results != null)
                {
                    // Removes at most one entry, the first one whose code matches the excluded
                    // airport.
                    foreach (Airport.SearchResult result in results)
                    {
                        if ((string)result.Airport.AirportCode == (string)excludeAirport.AirportCode)
                        {
                            // Removing an item while enumerating with foreach would make the next
                            // MoveNext throw, so the break directly after the removal is required.
                            results.Remove(result);
                            break;
                        }
                    }
                }

                // With onlyWithPlates set, the method returns from inside this block whenever no
                // airport is left. So a null results list can only reach the checks further down
                // when onlyWithPlates is false.
                if (onlyWithPlates)
                {
                    // Remove all airports that don't have plates.
                    // If we have 0 records after this, we can go ahead and notify the user.

                    bool infoNotDownloaded = results == null;

                    // Read once before the loop. Without data access, only the folder searched
                    // first is checked for each airport.
                    bool hasDataAccess = SubscriptionManager.Instance.HasDataAccess;

                    if (results != null)
                    {
                        // Iterates backwards so RemoveAt(i) does not shift entries that have not
                        // yet been checked.
                        for (int i = results.Count - 1; i >= 0; i--)
                        {
                            Airport.SearchResult result = results[i];
                            // Both calls can set infoNotDownloaded through the ref argument. It
                            // starts true only when results is null, and its final value picks
                            // which message is shown below.
                            bool exists = AirportCharts.DoChartsExistForAirport((string)result.Airport.AirportCode, result.Airport.State, Constants.AptDiagramsDir, StringTable.Lookup(43891), ref infoNotDownloaded);
                            if (!exists && hasDataAccess)
                                exists = AirportCharts.DoChartsExistForAirport((string)result.Airport.AirportCode, result.Airport.State, Constants.PlatesDir, string.Empty, ref infoNotDownloaded);

                            // An airport stays in the list if either folder has charts for it.
                            if (!exists)
                                results.RemoveAt(i);
                        }
                    }

                    if (results == null || results.Count == 0)
                    {
                        // The download-required message is built from three looked-up strings. The
                        // middle one depends on whether the subscription currently has data
                        // access.
                        if (infoNotDownloaded)
                        {
                            string dataSource = SubscriptionManager.Instance.HasDataAccess ? StringTable.Lookup(43894) : StringTable.Lookup(44669);
                            iMessageBox.ShowModal(null, StringTable.Lookup(43488) + dataSource + StringTable.Lookup(43861), "Full database download required", iMessageBox.Buttons.OK);
                        }
                        else
                        {
                            iMessageBox.ShowModal(AppState.MainForm, "Charts are not loaded for this airport. Terminal Charts are not available for this airport ", "No Terminal Charts Available", iMessageBox.Buttons.OK);
                        }
                        // Returning here means the 40-item cap and the later empty-list messages
                        // run only when at least one airport remains or onlyWithPlates is false.
                        return;
                    }
                }

                // We don't want to display too many results because the menu will be otherwise way too long.

                if (results != null && results.Count > 40)
                {
                    // Keeps the first 40 entries. With 55 results, RemoveRange(40, 15) drops
                    // indices 40 to 54.
                    results.RemoveRange(40, results.Count - 40);
                }

                if (results == null)
                {
                    // Only reachable when onlyWithPlates is false and no result list was passed
                    // in.
                    iMessageBox.ShowModal(null, "\n\nAll airports with terminal charts in your database are more than 7 NM from the current location. \n\n", "No airports in range", iMessageBox.Buttons.OK);
                    return;
                }

                if (results.Count == 0)
                {
                    iMessageBox.ShowModal(null, "No airport is within 7 NM of the current location, meaning there isn't a close airport with terminal charts available.", "No airport in range", iMessageBox.Buttons.OK);
                    return;
                }

                // Since we definitely got some results, we can now create our PopupMenu
                // and add our items to it.

                PopupMenu menu = new PopupMenu("Select an airport within 7 NM", Coordinate.Null, Platform.Instance.MousePosition, null);

                // Each menu item carries its Airport.Header, which the menu passes back to
                // OnAirportClicked when the user picks that item.
                foreach (Airport.SearchResult result in results)
                {
                    string name = (string)result.Airport.AirportName;
                    // Names longer than 24 characters are cut to 22 characters plus "...". A
                    // 30-character name becomes 25 characters; a 24-character name is kept whole.
                    if (name.Length > 24)
                        name = name.Substring(0, 22) + "...";
                    // The distance is rounded with the "F0" format, so 3.6 NM shows as "4 NM to ".
                    menu.AddItem<Airport.Header>(result.DistanceDirectionTo.Distance.InNauticalMiles.ToString("F0") + " NM to " + result.Airport.AirportCode + ": " + name, Constants.ImagesDir + "Plates.png", result.Airport, OnAirportClicked);
                }

                menu.Show();
            }

            /// <summary>
            /// Signature matches the PopupMenu callback. If the setting to keep the chart type is
            /// on and a chart is currently shown, the new airport opens straight to a chart of that
            /// type. Otherwise the chart choice for that airport is offered at the clicked point.
            /// </summary>
            private static void OnAirportClicked(Coordinate coord, Point point, Airport.Header airport)
            {
                if (AppServices.AppSettings.KeepChartTypeForNewAirport && GeorefPlateLayer.ActiveLayer != null && GeorefPlateLayer.ActiveLayer.CurrentChart != null)
                    AppServices.AppSettings.ShowChart(airport, GeorefPlateLayer.ActiveLayer.CurrentChart.ChartType, null, false, false);
                else
                    SelectPlatesForAirport_View(airport.Location, point, airport);
            }

            #region Dependency injection methods used by SelectPlatesForAirport_View


            /// <summary> handles the case when no plates exist for this airport (but still could be diagrams) </summary>
            public static void AirportSelected_PlatesNotDownloaded(Coordinate clickCoord, System.Drawing.Point clickPoint, AirportCharts charts)
            {
                // Both the no-plates and no-diagrams cases end in the same notification.
                NotifyUserOfMissingCharts(charts);
            }

            /// <summary> handles the case when no diagrams exist for this airport </summary>
            public static void AirportSelected_DiagramsNotDownloaded(Coordinate clickCoord, System.Drawing.Point clickPoint, AirportCharts charts)
            {
                NotifyUserOfMissingCharts(charts);
            }

            
            /// <summary> 
            /// VFR Only functionality:  If we have diagrams, then figure out which one to show...
            ///   -- if we have 1, just use it;
            ///   -- but if we have > 1, then let the user choose which they want.
            /// Returns false when no diagrams are available.
            /// </summary>
            public static bool AirportSelected_VFR_Only(AirportCharts charts, System.Drawing.Point clickPoint, Airport.Header airport)
            {
                // With exactly one diagram it opens at once; with several, a chart-list menu opens
                // at the click point. The method returns true in both cases.
                if (charts.AirportDiagrams.Count > 0)
                {
                    if (charts.AirportDiagrams.Count == 1)
                    {
                        ShowPlate(Coordinate.Null, clickPoint, charts.AirportDiagrams[0]);
                    }
                    else
                    {   // Let the user choose
                        ShowChartListAt(Coordinate.Null, clickPoint, charts.AirportDiagrams);
                    }
                    return true;
                }
                else
                {
                    iMessageBox.ShowModal(null, "There are no" + (string)airport.AirportCode + " VFR charts available.", "No Charts Available", iMessageBox.Buttons.OK);
                    return false;
                }
            }


            #endregion
            #region Popupmenu builder utilities for create chart list, chart menu, etc

            /// <summary>
            /// Adds a single entry that opens the whole list, labelled prefix + pluralText + the
            /// count. For example, three charts with pluralText "Approaches" give "Approaches (3)".
            /// An empty list adds nothing.
            /// </summary>
            public static void AddSubMenuItem(string prefix, PopupMenu menu, ChartList charts, string singularText, string pluralText, string imageFile, bool allowHighlighting)
            {
                if (charts.Count > 0)
                {
                    string displayValue = pluralText + " (" + charts.Count + ")";
                    menu.AddItem<ChartList>(prefix + displayValue, imageFile, charts, ShowChartListAt);

                    if (allowHighlighting)
                    {
                        GeorefPlateLayer activeChart = Controller.ActiveLayer;
                        if (activeChart != null && activeChart.CurrentChart != null)
                        {
                            // Only the first chart's type is compared with the type of the chart
                            // on screen, so the whole entry is highlighted when that first chart
                            // matches.
                            if (charts[0].ChartType == activeChart.CurrentChart.ChartType)
                            {
                                menu.HighlightLastItem();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Adapts ShowChartList to the three-argument menu callback signature, always using the
            /// main form as the menu's parent.
            /// </summary>
            private static void ShowChartListAt(Coordinate coord, System.Drawing.Point point, ChartList chartList)
            {
                ShowChartList(coord, point, chartList, AppState.MainForm);
            }

            /// <summary>
            /// Shows a menu with the given charts, marking the chart currently viewed and
            /// highlighting pinned or recently viewed ones.
            /// </summary>
            public static void ShowChartList(Coordinate clickCoord, System.Drawing.Point clickPoint, ChartList charts, IForm parentForm)
            {
                // A null or empty list shows no menu. The checks below read charts[0], so an empty
                // list would fail there.
                if (charts == null || charts.Count == 0)
                    return;

                // The title, the airport and the approach flag all come from the first chart, so
                // each list is treated as belonging to one airport and one chart class.
                bool isApproach = charts[0].IsApproach;
                Airport.Header airport = charts[0].Airport;
                PopupMenu menu = new PopupMenu((string)airport.AirportCode + StringTable.Lookup(43275) + charts[0].ChartClassName, clickCoord, clickPoint, parentForm);

                GeorefPlateLayer activeLayer = Controller.ActiveLayer;
                string currentId = activeLayer != null && activeLayer.CurrentChart != null ? activeLayer.CurrentChart.UniqueID : "";

                // TryGetValue leaves lastViewed null when this airport has no record, which is why
                // the highlight test checks for null.
                Controller.PlateSetData lastViewed;
                Controller.LastChartViewedPerAirport.TryGetValue(airport.AirportCode, out lastViewed);

                foreach (FileSet chart in charts)
                {
                    // The radio image marks the chart whose UniqueID equals that of the chart
                    // currently shown on the active layer.
                    bool isCurrent = chart.UniqueID == currentId;
                    // The looked-up suffix is added only to approach charts that have no
                    // georeference information.
                    string suffix = isApproach && !chart.HasGeorefInfo ? StringTable.Lookup(38036) : "";
                    menu.AddItem<FileSet>(chart.NiceName + suffix, menu.RadioImage(isCurrent), chart, ShowPlate);

                    // An item is highlighted if the chart is pinned or is part of the last chart
                    // set viewed at this airport.
                    if (chart.IsPinned || (lastViewed != null && lastViewed.ContainsPlate(chart)))
                        menu.HighlightLastItem();
                }

                menu.Show();
            }

            public static string GetChartMenuIcon(ArincDB.ILoadedRoutePath routePath)
            {
                // A route path that is a loaded procedure uses the icon of its plate's chart type
                // and georef state.
                if (routePath is ArincDB.ILoadedProcedure lp && lp != null)
                {
                    return GetChartMenuIcon(lp.Plate.ChartType, lp.Plate.HasGeorefInfo);
                }
                else
                {
                    return DefaultChartIcon;
                }
            }

            /// <summary> 
            /// Gets the icon path for use with any instance of ChartList.</summary>
            public static string GetChartMenuIcon(ChartList chartFilesList)
            {
                if (chartFilesList != null && chartFilesList.Count > 0)
                {
                    // The first georeferenced chart in the list decides the icon. If none is
                    // georeferenced, the first chart decides it. A null or empty list gets the
                    // airport default icon.
                    foreach (FileSet chart in chartFilesList) 
                    {
                        if (chart.HasGeorefInfo)     // Georef rules everything
                            return GetChartMenuIcon(chart);
                    }

                    return GetChartMenuIcon(chartFilesList[0]);  // First one
                }
                return Constants.ImagesDir + "AirportDefault.png";
            }

            /// <summary> 
            /// Gets the icon path for a single chart.</summary>
            public static string GetChartMenuIcon(FileSet chart)
            {
                return GetChartMenuIcon(chart.ChartType, chart.HasGeorefInfo);
            }

            public static string GetChartMenuIcon(Type chartType, bool hasGeoRef)
            {
                // ChartTypeImageNames is indexed by the numeric value of the chart type, so each
                // enum value needs a matching entry in that table.
                string ret = ChartTypeImageNames[(byte)chartType];

                // For a table entry N the path is ImagesDir + "PlatesN.png". A georeferenced chart
                // switches to "PlatesN Georef.png" only if that file exists on disk, so a missing
                // variant falls back to the plain icon.
                string icon = Constants.ImagesDir + "Plates" + ret + ".png";
                if (hasGeoRef)
                {
                    string georefIcon = icon.Replace(".png", " Georef.png");
                    if (Utilities.Paths.FileExists(georefIcon))
                        icon = georefIcon;
                }
                return icon;
            }

            #endregion

            #region  Popup Menu callback implementations


            /// <summary>
            /// Actually show selected plate.  This is shared by plates, diagrams, special charts and enroute charts.
            /// </summary>
            public static void ShowPlate(Coordinate clickCoord, System.Drawing.Point clickPoint, FileSet chart)
            {
                // The click coordinate and point are unused here. They exist so the method fits
                // the menu callback signature used by every chart list.
                Controller.SetMapModeToChart(chart);
            }

            #endregion

            /// <summary>
            /// Select plates of the given chart type for the given airport.
            /// </summary>
            public static void SelectChartForAirport(Airport.Header airport, Type chartType)
            {
                // The values are fixed now, before the deferred lambda runs, so the selection uses
                // the chart that was current at the time of this call.
                ChartSelection selParams = new ChartSelection();
                {
                    selParams.Airport = airport;
                    selParams.ChartType = chartType;
                    selParams.Chart = Controller.ActiveLayer.CurrentChart;  // Can be null
                }

                // ShowChart is queued to run later on the main thread rather than being called
                // directly on the current thread.
                Platform.Instance.OnMainThreadAsync(() => AppServices.AppSettings.ShowChart(selParams.Airport, selParams.ChartType, selParams.Chart, true, true));
            }

            #region Charts Legends

            /// <summary>
            /// Static, so the list of built-in chart files is logged at most once per process, even
            /// though the missing-data message appears on every attempt.
            /// </summary>
            public static bool ReportedMissingLegends = false;

            public static void SelectBrowseLegends(Coordinate coord, System.Drawing.Point mouseLoc, object args)
            {
                // Refreshes the shared LegendIndex on every call. ShowLegendMenu and
                // SelectLegendItem read this same field later, so they depend on this step having
                // run.
                LegendIndex = MapLayers.TileLayer2.Instance.GetLegendsInScope(false);

                TextFileIndex.MapLegend toShow = LegendIndex.LegendsCurrentlyInScope.Count > 0 ? LegendIndex.LegendsCurrentlyInScope[0] : null;

                // This branch runs when no legend is in scope and there is no shared legend
                // either.
                if (toShow == null && LegendIndex.SharedLegend == null)
                {
                    int currentMode = lorriRo.MapLayers.TileLayer2.Instance.CurrentMode;
                    int maxMode = MapLayers.TileLayer2.Instance._maxMode;
                    // When the current map mode is above the maximum mode, only the looked-up
                    // message is shown. No diagnostics are logged in that case.
                    if (currentMode > maxMode)
                    {
                        iMessageBox.ShowModal(null, StringTable.Lookup(43653), StringTable.Lookup(54539), iMessageBox.Buttons.OK);
                        return;
                    }

                    if (!ReportedMissingLegends)
                    {
                        ReportedMissingLegends = true;
                        string dir = Constants.DataDir + @"\BuiltInCharts";
                        // Any exception raised while listing the folder is logged, and the
                        // missing-data message is still shown afterwards.
                        try
                        {
                            if (System.IO.Directory.Exists(dir))
                            {
                                System.Text.StringBuilder sb = new System.Text.StringBuilder(1000);
                                string[] files = System.IO.Directory.GetFiles(dir);
                                sb.AppendLine(StringTable.Lookup(54605) + files.Length + StringTable.Lookup(54693));
                                for (int i = 0; i < files.Length; i++)
                                {
                                    string file = files[i];
                                    sb.AppendLine("* " + Utilities.Paths.GetFileNameFromPath(file));
                                }
                                Log.WarnLimited(sb.ToString());
                            }
                            else
                                Log.WarnLimited("Built in charts folder {0} does not exist", dir);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Couldn't get the files in that dir {0}, error {1}", dir, ex);
                        }
                    }

                    // This warning is written on every failed attempt, unlike the file listing
                    // above.
                    Log.Warn("For this country, {0} charts were loaded, current mode = {1} max mode = {2}", MapLayers.TileLayer2.Instance.ChartsRendered.Count, currentMode, maxMode);
                    iMessageBox.ShowModal(null, StringTable.Lookup(54778), "Data Files Missing", iMessageBox.Buttons.OK);
                    return;
                }

                // With more than one legend in scope the user picks one first, and each item opens
                // ShowLegendMenu. Otherwise toShow is the only in-scope legend, or null when only
                // the shared legend exists.
                if (LegendIndex.LegendsCurrentlyInScope.Count > 1)
                {
                    PopupMenu menu = new PopupMenu("What do you want to browse?", coord, mouseLoc, null);
                    foreach (TextFileIndex.MapLegend legend in LegendIndex.LegendsCurrentlyInScope)
                        menu.AddItem<TextFileIndex.MapLegend>(legend.MapKey, null, legend, ShowLegendMenu);
                    menu.Show();
                    return;
                }

                ShowLegendMenu(coord, mouseLoc, toShow);
            }

            /// <summary>
            /// Stores the chosen legend on the index, because SelectLegendItem reads it from there
            /// instead of receiving it as an argument.
            /// </summary>
            static void ShowLegendMenu(Coordinate coord, System.Drawing.Point point, TextFileIndex.MapLegend shared)
            {
                TextFileIndex l = LegendIndex;
                l.LegendCurrentlySelected = shared;

                // The title uses the legend's readable name, or the current map mode's name when
                // only the shared legend is shown.
                string sourceExternalChartsMenuTitle = shared != null ? MapLayers.ChartInfoM.NiceNameFromFilename(shared.MapKey) : AviationMap.Instance.Mode.ModeName;
                PopupMenu menu = new PopupMenu("Legends for " + sourceExternalChartsMenuTitle + "...", coord, point, null);

                AddLegendItems(menu, shared, 0);

                // Shared pages are numbered after the selected legend's pages. With 3 local names
                // and 2 shared names, the pages are 0 to 2 for local and 3 to 4 for shared.
                int indexShared = shared != null ? shared.LegendNames.Count : 0;

                AddLegendItems(menu, LegendIndex.SharedLegend, indexShared);

                menu.Show();
            }

            /// <summary>
            /// Adds one item per legend name with page index i + prefixPages. A null legend adds
            /// nothing.
            /// </summary>
            static void AddLegendItems(PopupMenu menu, TextFileIndex.MapLegend shared, int prefixPages)
            {
                if (shared == null)
                    return;

                for (int i = 0; i < shared.LegendNames.Count; i++)
                {
                    string legendName = shared.LegendNames[i];
                    menu.AddItem<int>(legendName, null, i + prefixPages, SelectLegendItem);
                }
            }

            /// <summary>
            /// Rebuilds the full page set with the same numbering as ShowLegendMenu, so the picked
            /// page index lines up with the file of the same page.
            /// </summary>
            static void SelectLegendItem(Coordinate coord, System.Drawing.Point point, int page)
            {
                TextFileIndex l = LegendIndex;
                l.ImageIndexCurrentlySelected = page;

                TextFileIndex.MapLegend current = LegendIndex.LegendCurrentlySelected;

                FileSet set = new FileSet();

                set.CondoFile = LegendIndex;

                int countForFirst = current != null ? current.LegendNames.Count : 0;

                AddLegendFiles(current, set, 0);
                AddLegendFiles(LegendIndex.SharedLegend, set, countForFirst);

                string nameA;
                // With countForFirst 3, page 4 maps to SharedLegend.LegendNames[1]. When no legend
                // is selected, countForFirst is 0 and every page is treated as shared.
                if (page < countForFirst)
                    nameA = current.LegendNames[page];  // legend is local
                else
                    nameA = LegendIndex.SharedLegend.LegendNames[page - countForFirst];  // legend is shared

                // The prefix is the selected legend's MapKey whenever one is selected, even when
                // the picked page comes from the shared legend.
                string nameToDisplay = (current != null ? current.MapKey : LegendIndex.SharedLegend.MapKey) + "/" + nameA + ".png";
                set.NiceName = nameToDisplay;
                set.Page = page;
                set.SetChartType("Legends");

                // The set holds every page, local and shared, and Page tells the overlay which one
                // to show.
                Controller.PlateOverlay.ShowChart(set, true);
            }

            static void AddLegendFiles(TextFileIndex.MapLegend shared, FileSet set, int prefixPages)
            {
                if (shared == null)
                    return;

                for (int i = 0; i < shared.LegendNames.Count; i++)
                {
                    string legendName = shared.LegendNames[i];
                    // Each file is named MapKey/name.png and numbered i + prefixPages, matching
                    // the page numbers given to the menu items.
                    File f = new File(shared.MapKey + "/" + legendName + ".png", i + prefixPages, set);
                    set.Filenames.Add(f);
                }

                return;
            }

            #endregion
        }

    }
}
