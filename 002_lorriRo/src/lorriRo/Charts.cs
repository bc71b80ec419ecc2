/*
 * Keeps the last map view per plate for non‑georeferenced plates and builds the popup menus used
 * to pick charts. The cropping cache is a static dictionary keyed by the plate's UniqueID;
 * CachePlateCropping writes to it from the current map state and ClearPlateCroppingCache drops an
 * entry. SelectFromPlateList and SelectPlateType build menus whose items call handlers such as
 * SelectChart or SelectChartLoad. SelectChart switches the map to the chosen chart and then raises
 * ChartSelected through the shared static selectionHandlers delegate. Three static lists at the
 * end each hold nine entries in matching order.
 */
using System;
using System.Collections.Generic;
using lorriRo.Application;
using lorriRo.Data;

namespace lorriRo
{
	public partial class Charts
	{
		#region PlateCroppings

		/// <summary>
		/// Cache for showing the known scale and position of the last full scale view for that plate
		/// </summary>
		protected static Dictionary<string, Cropping> s_PreviewPlateCroppings = new Dictionary<string, Cropping>();

		/// <summary>
		/// Clears a known last used cropping for a plate
		/// </summary>
		/// <param name="plate"></param>
		public static void ClearPlateCroppingCache(FileSet plate)
		{
			// The plate must be non-null because UniqueID is read unguarded; a plate with no
			// cached entry leaves the cache unchanged.
			if (s_PreviewPlateCroppings.ContainsKey(plate.UniqueID))
				s_PreviewPlateCroppings.Remove(plate.UniqueID);
		}

		/// <summary>
		/// Caches a plate preview cropping info
		/// </summary>
		/// <param name="plate"></param>
		public static void CachePlateCropping(FileSet plate)
		{
			if (plate == null) return;
			AviationMap map = AviationMap.Instance;
			// Croppings are only recorded while the map shows a non‑georeferenced plate; in any
			// other mode the call does nothing.
			if (map.MapModeType != AviationMap.ModeType.NonGeorefPlates)
				return;
			Cropping crop;
			// FullScale is set only when the entry is first created, so it keeps the scale of the
			// first cached view. For example, a first call at scale 2.0 and a later one at 3.5
			// leave FullScale at 2.0 and Scale at 3.5.
			if (!s_PreviewPlateCroppings.TryGetValue(plate.UniqueID, out crop))
			{
				crop = new Cropping();
				crop.FullScale = map.Scale;
				s_PreviewPlateCroppings.Add(plate.UniqueID, crop);
			}
			// Center, rotation and scale are overwritten on every call, so the entry always
			// reflects the most recent view.
			crop.Center = map.CenterLocationAbs;
			crop.Rotation = map.Rotation;
			crop.Scale = map.Scale;
		}

		#endregion

		#region Selection

		/// <summary>
		/// Utility methods for selecting charts from a menu
		/// </summary>
		public partial class Menu
		{
			/// <summary>
			/// Backing field for ChartSelected; SelectChart invokes it after switching the map to
			/// the chosen chart.
			/// </summary>
			private static Action<FileSet> selectionHandlers;
			public static Airport.Header ContextAirport;
			public static Waypoint ContextAirportWP;
			private static CondoFile.TextFileIndex LegendIndex;

			/// <summary>
			/// Called when the user has selected a chart
			/// </summary>
			public static event Action<FileSet> ChartSelected
			{
				add
				{
					// Lock-free add: the combined delegate is stored only if the field still holds
					// the snapshot, otherwise the loop retries with the newer value, so concurrent
					// subscribers are not lost.
					Action<FileSet> snapshot, updated, current = selectionHandlers;
					do
					{
						snapshot = current;
						updated = (Action<FileSet>)Delegate.Combine(snapshot, value);
						current = System.Threading.Interlocked.CompareExchange(ref selectionHandlers, updated, snapshot);
					}
					while ((object)snapshot != (object)current);
				}
				remove
				{
					Action<FileSet> snapshot, updated, current = selectionHandlers;
					do
					{
						snapshot = current;
						// Delegate.Remove returns the snapshot unchanged when the handler is not
						// subscribed, so the exchange then succeeds without effect.
						updated = (Action<FileSet>)Delegate.Remove(snapshot, value);
						current = System.Threading.Interlocked.CompareExchange(ref selectionHandlers, updated, snapshot);
					}
					while ((object)snapshot != (object)current);
				}
			}

			/// <summary>
			/// Shows a menu to offer all the charts in the chartList
			/// </summary>
			/// <param name="headerText"></param>
			/// <param name="apt"></param>
			/// <param name="chartType"></param>
			/// <param name="currentChart">if not null, will show this chart as "selected" in the list</param>
			/// <param name="plateList"></param>
			public static void SelectFromPlateList(string headerText, Airport.Header apt, Charts.Type chartType, Charts.FileSet currentChart, bool isPinnedList, Charts.ChartList plateList, 
				bool includePlateHistory, bool showPlateBrowser, bool autoLoad)
			{
				PopupMenu menu = new PopupMenu(headerText, Coordinate.Null, Platform.Instance.MousePosition, null);
				// SelectChart is the default handler; with the plate browser, autoLoad picks
				// SelectChartLoad (deferred open) and otherwise SelectChartBrowse, which forwards
				// to SelectChart.
				Action<Coordinate, System.Drawing.Point, ChartSelection> handler = SelectChart;
				if (showPlateBrowser) {
					if (autoLoad)
						handler = SelectChartLoad;
					else
						handler = SelectChartBrowse;
				}
				if (currentChart == null)
				{
					// Falls back to the active layer's current chart so that chart can be
					// highlighted in the list.
					var chart = Charts.Controller.ActiveLayer?.CurrentChart;
					if (chart != null) currentChart = chart;
				}
				// Item count at or below which the handler is called directly instead of showing
				// the menu; it rises to 2 when the Browse item is added.
				int minChartsFound = 1;
				if (plateList.Count > 0)
				{
					foreach (var x in plateList)
					{
						if (isPinnedList)
						{
							bool isPinned = x.IsPinned;
							bool isLoadedProc = isPinned && AppState.ActiveFlightPlan.GetLoadedPlateProcedure(x) != null;
							string match = x.AirportCode + " " + x.ChartClassName;
							// A pinned chart with a loaded procedure gets " (Current)", a pinned
							// one without gets " (Pinned)", and an unpinned one gets no tag.
							match += (isPinned ? (isLoadedProc ? " (Current)" : " (Pinned)") : "") + ": ";
							string geoAdjustedType = (x.IsApproach && !x.HasGeorefInfo) ? " (no geo data)" : "";

							var charts = new ChartSelection
							{
								Airport = apt,
								ChartType = chartType,
								Chart = x
							};
							menu.AddItem<ChartSelection>(match + x.NiceName + geoAdjustedType, GetChartMenuIcon(x), charts, handler);
						}
						else
						{
							if (showPlateBrowser && autoLoad)
							{
								// The Browse entry is added only before the first chart; its
								// selection has no Chart set.
								if (menu.MenuItemsCount == 0)
								{
									minChartsFound++;
									var background = new ChartSelection
									{
										Airport = apt,
										ChartType = chartType
									};
									menu.AddItem<ChartSelection>("New chart (Browse...)", GetChartMenuIcon(x), background, handler);
									menu.HighlightLastItem();
								}
							}


							var charts = new ChartSelection
							{
								Airport = apt,
								ChartType = chartType,
								Chart = x
							};
							menu.AddItem<ChartSelection>(x.NiceName, GetChartMenuIcon(x), charts, handler);

							// Highlights the current chart, or any pinned chart whose procedure is
							// loaded, when a current chart is known.
							if (x == currentChart || (currentChart != null && x.IsPinned && AppState.ActiveFlightPlan.GetLoadedPlateProcedure(x) != null))
								menu.HighlightLastItem();
						}
					}
				}
				if (menu.MenuItemsCount == 0)
					return;
				// With one chart and no Browse item, the count is 1 ≤ 1, so the handler gets
				// plateList[0] directly and no menu appears; with Browse plus one chart, 2 ≤ 2
				// does the same.
				if (menu.MenuItemsCount <= minChartsFound && plateList.Count > 0)
				{	//auto-load first instance if it's the only one
					var autoLoadChart = plateList[0];
					var chartSelection = new ChartSelection
					{
						Airport = autoLoadChart.Airport,
						ChartType = autoLoadChart.ChartType,
						Chart = autoLoadChart
					};
					// Uses the chart's own Airport rather than apt, so the chart must have an
					// airport with a location.
					handler(autoLoadChart.Airport.Location, Platform.Instance.MousePosition, chartSelection);
				}
				else
					menu.Show();
			}

			private static void ShowRecentChartsMenu(Coordinate coord, System.Drawing.Point mouseLoc, FileSet current)
			{
				var menu = new PopupMenu("Plate History", Coordinate.Null, Platform.Instance.MousePosition, null);
				var picks = new List<IHistoryItem>();
				bool hasDataAccess = SubscriptionManager.Instance.HasDataAccess;
				bool anyItems = false;
				foreach (var x in AppState.MapEventRouter.historyItems)
				{
					FileSet file = x as FileSet;
					if (file == null) continue;
					// Without data access, only diagram plates are listed.
					if (!hasDataAccess && !file.IsDiagram) continue;
					picks.Add(x);
				}
				picks.Reverse();

				const int kMaxItems = 30;
				// The loop bound is inclusive: 5 picks give itemsToShow 4 and list all 5, while 50
				// picks give 30 and list indices 0 to 30. With no picks it is -1, nothing is
				// added, and the message box appears.
				int itemsToShow = Math.Min(kMaxItems, picks.Count - 1);
				for (int i = 0; i <= itemsToShow; ++i)
				{
					var history = picks[i];
					string title;
					var chart = (FileSet)history;
					string match = chart.AirportCode + " " + chart.ChartClassName + ": ";
					string geoAdjustedType = (chart.IsApproach && !chart.HasGeorefInfo) ? " (no geo data)" : "";
					title = match + chart.NiceName + geoAdjustedType;
					menu.AddItem<FileSet>(title, GetChartMenuIcon(chart), chart, ShowPlate);
					anyItems = true;
				}

				if (!anyItems)
				{
					iMessageBox.ShowModal(AppState.MainForm, "No recently loaded plates are available.", "No recently loaded plates", iMessageBox.Buttons.OK);
					return;
				}
				menu.Show();
			}

			public static void SelectChartLoad(Coordinate coord, System.Drawing.Point mouseLoc, ChartSelection selection)
			{
				var opener = new ChartSelectionOpener { Selection = selection };
				// The opening is deferred to the next platform tick instead of running inside the
				// menu callback.
				Platform.Instance.ExecuteOnNextTick(opener.Open);
			}

			public static void SelectChartEdit(Coordinate coord, System.Drawing.Point mouseLoc, ArincDB.ILoadedRoutePath path)
			{
				// Only paths that are loaded procedures have a plate to show; any other path is
				// ignored.
				var proc = path as ArincDB.ILoadedProcedure;
				if (proc == null) return;
				var opener = new ChartOpener { Chart = proc.Plate };
				Platform.Instance.ExecuteOnNextTick(opener.Show);
			}

			public static void SelectChartBrowse(Coordinate coord, System.Drawing.Point mouseLoc, ChartSelection selection)
			{
				SelectChart(coord, mouseLoc, selection);
			}

			public static void SelectChart(Coordinate coord, System.Drawing.Point mouseLoc, FileSet chart)
			{
				if (chart == null) return;
				// Wraps a bare chart in a ChartSelection so both overloads share one code path.
				var selection = new ChartSelection
				{
					Airport = chart.Airport,
					ChartType = chart.ChartType,
					Chart = chart
				};
				SelectChart(coord, mouseLoc, selection);
			}

			public static void SelectChart(Coordinate coord, System.Drawing.Point mouseLoc, ChartSelection selection)
			{
				var chart = selection.Chart;
				// Nothing happens without a plate overlay; with one, a null chart hides the shown
				// plate and the map is marked changed in both cases.
				var layer = Charts.Controller.PlateOverlay;
				if (layer != null)
				{
					if (chart != null)
					{
						// Centering on the airport happens before the mode switch, and subscribers
						// are notified only after the map shows the chart.
						if (AppServices.AppSettings.CenterMapOnChartAirport)
							AviationMap.Instance.ShowOnMap(chart.Airport.Location, true);
						Charts.Controller.SetMapModeToChart(chart);
						if (selectionHandlers != null)
							selectionHandlers(chart);
					}
					else
						layer.ShowChart(null, false);
					AppState.Map.SetMapChanged("Chart selection");
				}
			}

			/// <summary>
			/// Creates a menu and displays it based on an airport waypoint
			/// </summary>
			/// <param name="airport"></param>
			public static void SelectPlateType(FileSet chart, Airport.Header airport, IForm parentForm, bool defaultToCurrent, bool showOtherOptions, bool autoLoad, bool wasPlatesButtonClicked)
			{
				// The airport prefix is only built for a valid airport; otherwise the header ends
				// with an empty code.
				string airportCode = airport.IsValid ? (StringTable.Lookup(48355) + (string) airport.AirportCode + ": ") : "";
				var menu = new PopupMenu("Plate or Approach list for " + airportCode, Coordinate.Null, Platform.Instance.MousePosition, parentForm);
				// The approach item is offered only outside autoLoad, with data access, and for an
				// airport that is a landing waypoint of the active plan beyond index 1 with no
				// approach loaded yet, approaches in the database, and approach loading enabled.
				if (!autoLoad)
				{
					if (SubscriptionManager.Instance.CanAccessData)
					{
						if (airport.IsValid)
						{
							var airportWpt = AppState.ActiveFlightPlan.FindAirportWaypoint((string)airport.AirportCode);
							if (airportWpt != null && airportWpt.IsAirportLanding)
							{
								var info = airportWpt.AirportTypeInfo;
								if (airportWpt.Index > 1 && info != null && info.LoadedApproach == null)
								{
									var proceduresForAirport = ArincDB.Instance.GetProceduresForAirport(airport);
									if (proceduresForAirport != null && proceduresForAirport.Approaches.Count > 0)
									{
										if (!AppServices.AppSettings.DisableApproachLoading)
										{
											menu.AddItem<Waypoint>("Approach for " + (string)airport.AirportCode, GetChartMenuIcon(Type.Approach, true), airportWpt, _SelectLoadApproach);
											menu.HighlightLastItem();
										}
									}
								}
							}
						}
					}
				}
				// If no further options were added, the menu is never shown, even if the approach
				// item was added above.
				bool anyItems = AddMorePlatesOptions(menu, chart, airport, parentForm, defaultToCurrent, showOtherOptions, autoLoad, wasPlatesButtonClicked);
				if (!anyItems)
					return;
				var layer = Charts.Controller.ActiveLayer;
				// The plate sketch option is added only when the menu does not default to the
				// current chart.
				if (layer != null && !defaultToCurrent)
				{
					if (GeorefPlateLayer.AddPlateSketchMenuOption(menu, layer.CurrentChart))
						menu.HighlightLastItem();
				}
				menu.Show();
			}
			public static void _SelectLoadApproach(Coordinate coord, System.Drawing.Point mouseLoc, Waypoint aptWP)
			{
				// Resolves the airport from the waypoint and asks the settings to load an approach
				// plate for it.
				var airport = aptWP.GetAssociatedAirport(false);
				AppServices.AppSettings.LoadAirportPlate(airport, aptWP, Type.Approach, null, false, false);
			}
		}
		#endregion

		/// <summary>
		/// These are the map title names for each type
		/// </summary>
		protected static List<string> s_ChartTypeNames = new List<string> {
			"Airport Arrivals/Departures",
			"Area, Sector and High Altitude",
			"Airport Diagram and Ground",
			"Route Map",
			"Departure",
			"Arrival",
			"Approach",
			"Diagram",
			"Chart"
		};

	/// <summary>
	/// Plural forms in the same order as the singular names above.
	/// </summary>
	protected static List<string> s_ChartTypePluralNames = new List<string>
	{
		"Airport Arrivals/Departure Charts",
		"Area, Sector and High Altitude Charts",
        "Airport Diagrams and Ground Charts",
        "Route Maps",
        "Departures",
        "Arrivals",
        "Approaches",
        "Diagrams",
        "Plates"
    };

	/// <summary>
	/// Icon names for the same nine positions, with some icons reused for several entries.
	/// </summary>
	public static List<string> ChartTypeImageNames = new List<string>
	{
		"iconFlightPlates",
        "mapArrivals",
        "iconAirport",
        "headerRouteMap",
        "mapDepartures",
        "mapArrivals",
        "mapApproaches",
        "iconStar",
        "iconFlightPlates"
    };
	}
}
