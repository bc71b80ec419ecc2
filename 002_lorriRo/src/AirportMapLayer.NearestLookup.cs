/*
 * Holds the shared static setup for the map popup and a set of nearest-item queries. The static
 * constructor fixes panel layout, pens and one shared RangeMarker, and hooks the map's final-draw
 * event so the active popup redraws after each frame. Before each redraw, that handler refreshes
 * the shared ScaleDistance, which ResolveNearestWeather later divides by. The queries find the
 * weather station, fuel-price airport, airspace, fix, navaid or traffic nearest a spot. Most
 * report the distance in pixels at the map's current scale, with PixelCount.MaxValue meaning
 * nothing was found.
 */
using lorriRo;
using System;
using System.Collections.Generic;
using System.Drawing;

internal partial class AirportMapLayer : FormBase {
//==============================================================

	static AirportMapLayer() {
		AirportMapLayer.IsAvailable = false;
		AirportMapLayer.IsDrawPending = false;

		// The panel is 320 pixels wide and 240 + 45 = 285 pixels tall.
		AirportMapLayer.PanelSize = new Size(320, 240 + 45);
		AirportMapLayer.RightPanelPosition = GetDefaultPosition();
		AirportMapLayer.LeftPanelPosition = GetOriginPosition();
		AirportMapLayer.ActivePage = new ThemedPen(new iColor(iColors.Black, (Color)iColor.FromGreyscale(200)));

		AirportMapLayer.Accent = new iColor(iColors.White, iColors.Black);

		AirportMapLayer.DayPage	= RangeMarker.LinePen;
		AirportMapLayer.NightPage	= RangeMarker.HaloPen;
		AirportMapLayer.ViewStateHolder = new RangeMarker(false);

		// The subscription is made once, when the type is first used, so OnFinalDraw runs on every
		// final draw even with no popup open; it returns early in that case.
		AppState.Map.ImageManager.FinalDraw += new Action<ImageLayerManager>(AirportMapLayer.OnFinalDraw);
	} //	AirportMapLayer

//==============================================================

	private static void OnFinalDraw(lorriRo.ImageLayerManager manager) {
		AirportMapLayer uPopup = AirportMapLayer.ActiveInstance;
		if (uPopup == null)	return;
		// During a pinch, ScaleDistance and the popup drawing stay as they were until the gesture
		// ends.
		if (AviationMap.Instance.IsPinchInProgress) return;

		// ScaleDistance is shared static state; ResolveNearestWeather converts feet to pixels with
		// it.
		AirportMapLayer.ScaleDistance = AviationMap.Instance.ApproxDistancePerPixelX(AirportMapLayer.ActiveInstance.Position);

		AirportMapLayer.ActiveInstance.DrawActiveMode(manager);
	} //	OnFinalDraw

//==============================================================

	private void ResolveNearestWeather(List<Weather.Metar.Stub> metars, List<Weather.Taf.Stub> tafs, out lorriRo.Coordinate location, out PixelCount pixels) {
		location = lorriRo.Coordinate.Null;

		// These defaults are what the caller gets when there are no nearby results: a Null
		// coordinate and MaxValue pixels.
		pixels = PixelCount.MaxValue;
		if (this.NearbyResults == null || 
			this.NearbyResults.Count == 0)	return;

		try {
			// Only the first entry of each list is used; an empty list yields the Null stub.
			this.MetarStub =		metars.Count > 0?	metars[0] : Weather.Metar.Stub.Null;
			this.TafStub =		tafs.Count > 0?	tafs[0] : Weather.Taf.Stub.Null;

			// The TAF's active-change state is refreshed before the expiry check, and an expired
			// TAF is dropped.
			if (this.TafStub.IsValid) {
				this.TafStub.InvalidateActiveChange();
				if (this.TafStub.IsExpired)	this.TafStub = Weather.Taf.Stub.Null;
			}

			// With a manually chosen forecast time, the current observation is discarded and only
			// the forecast remains.
			if (Weather.IsManualForecastTime)  this.MetarStub = Weather.Metar.Stub.Null;

			if (this.MetarStub.IsNull &&
				this.TafStub.IsNull)	return;

			// When both stubs come from different sites, the METAR is dropped if its site is more
			// than 12000 ft farther away than the TAF site. For example, a METAR at 30000 ft
			// against a TAF at 15000 ft gives 30000 > 27000, so the TAF location wins.
			if (this.TafStub.IsValid &&
				this.MetarStub.IsValid &&
				this.MetarStub.Location != this.TafStub.Location) {
				lorriRo.Coordinate uPosition = this.Position;
				Distance uMetar = uPosition.FindDistance(this.MetarStub.Location);
				Distance uTafDist = uPosition.FindDistance(this.TafStub.Location);

				if (uMetar.Feet > uTafDist.Feet + 12000)	this.MetarStub = Weather.Metar.Stub.Null;
			}

			// The TAF is decoded only when it is the sole remaining source.
			if (this.MetarStub.IsNull &&
				this.TafStub.IsValid) {
				this.DecodedTaf = Weather.Taf.Data.DeserializeItem(this.TafStub);
			}
		} catch (Exception e) {
			// The exception is logged and not rethrown, so the location below is still taken from
			// whatever stubs are set.
			lorriRo.Log.Error("Search.Stub.DeserializeValue", this.MetarStub, this.TafStub, e);
		}

		// The METAR site is preferred; the TAF site is used otherwise.
		location = this.MetarStub.IsValid? this.MetarStub.Location : this.TafStub.Location;

		Distance r = this.Position.FindDistance(location);
		// Pixels are feet divided by feet per pixel: 6000 ft at 200 ft per pixel gives 30. A zero
		// or negative distance gives Zero without dividing.
		pixels = r.Feet <= 0? PixelCount.Zero : new PixelCount(r.Feet / AirportMapLayer.ScaleDistance.Feet);
	} //	ResolveNearestWeather

//==============================================================

	private bool FilterAirportsWithFuelPrices(List<Airport.SearchResult> results) {
		// Returns false and leaves the list untouched when prices are hidden or no price layer
		// exists.
		if (!lorriRo.FBO.FuelPriceLayer.ShowFuelPrices)   return false;

		lorriRo.FBO.FuelPriceLayer uPriceLayer = lorriRo.FBO.FuelPriceLayer.Instance;
		if (uPriceLayer == null)	return false;

		Airport.SearchResult uFBO;
		uint uAirportCode;
		// Airports are checked in list order, and the first whose four-character code, as a uint,
		// matches a displayed price replaces the whole list.
		for (int i=0; i < results.Count; ++i) {
			uFBO = results[i];
			uAirportCode = lorriRo.NavDB.StaticString.ConvertString4ToUint32(uFBO.Airport.AirportCode);
			foreach (var uFuelPriceData in lorriRo.FBO.FuelPriceLayer.Instance.DisplayedPricesInRenderedArea) {
                if (uAirportCode != uFuelPriceData._AirportID) continue;
			
				// The method returns right after clearing, so the loop never reads the shortened
				// list.
				results.Clear();

				results.Add(uFBO);
				return true;
            }
        }

		return false;
    } //  FilterAirportsWithFuelPrices

//==============================================================

	private List<List<lorriRo.Data.MetaDataResult>> GetAirspaceGroups(lorriRo.Coordinate location) {
		// The SUA layer is tried first when it is shown; if it yields no groups, the general
		// airspace layers are searched instead.
		if (lorriRo.MET.Suas.ShowOnMap) {
			List<List<lorriRo.Data.MetaDataResult>> uRawList = GroupMetaDataAt(location, lorriRo.MET.ActiveSuas.ClickableLayer);
			// IsCompactView records whether the SUA layer produced any groups.
			this.IsCompactView = uRawList.Count > 0;
			if (uRawList != null &&
				uRawList.Count != 0) {
				return uRawList;
			}
		}

		return GroupMetaDataAt(location, lorriRo.Map.VectorLayer.AirspaceLayers);
	} //  GetAirspaceGroups

//==============================================================

	public static List<List<lorriRo.Data.MetaDataResult>> GroupMetaDataAt(lorriRo.Coordinate location, List<AviationMap.IClickableLayer> layers) {
		// Candidates come from the bounding rectangle and are then narrowed to shapes that
		// actually contain the location.
		GeoRectangle rect = AppState.Map.CurrentMap.FindBoundingRectangle(location);
		List<lorriRo.Data.MetaDataResult> uRawList = new List<lorriRo.Data.MetaDataResult>(AppState.Map.GetMetaData(rect, false, layers).ToFlatList());
		if (uRawList.Count > 0) {
			// The loop runs backward so RemoveAt does not shift entries not yet visited.
			for (int y = uRawList.Count - 1; y >= 0; --y) {
				var uShape = uRawList[y].Shape;
				var uSUA = uShape as Airspace.SUA;
				// An SUA whose floor, given in feet, lies above the threshold is removed. A
				// threshold of 0 turns this off. With a threshold of 5000, a floor of 8000 ft is
				// removed.
				if (uSUA != null && AppState.AppSettings.SUA_LowAltThreshold._Feet > 0) {
					if (uSUA.LowAltitude.IsValid && uSUA.LowAltitude.Feet > AppState.AppSettings.SUA_LowAltThreshold.Feet) {
						if ((uSUA.LowAltitudeType & lorriRo.Airspace.AltitudeType.SpecifiedInFeet) != 0) {
							uRawList.RemoveAt(y);
							continue;
						}
					}
				}

				bool uIsOnMap = false;
				// A shape is kept if any part contains the point; each part's bounding rectangle
				// is passed along with its points to the polygon test.
				foreach (GeoShape.Part uPart in uShape.Parts) {
					GeoRectangle uRectangle = new GeoRectangle(uPart.Points);
					if (!lorriRo.GeoPoly.ContainsCoordinate(location, uRectangle, uPart.Points))	continue;
					
					uIsOnMap = true;
					break;
				}

				if (!uIsOnMap) {
					uRawList.RemoveAt(y);
				}
			}
		}

		List<List<lorriRo.Data.MetaDataResult>> uResult = null;

		// This reads layers[0], so an empty layers list throws here. Sectional layers give one
		// group per result.
		if (layers[0].ToString().Contains("Sectional")) {
			uResult = new List<List<lorriRo.Data.MetaDataResult>>();

			foreach (var uData in uRawList) {
				List<lorriRo.Data.MetaDataResult> uSortedList = new List<lorriRo.Data.MetaDataResult>();
				uSortedList.Add(uData);
				uResult.Add(uSortedList);
			}
		} else {
			// Other layers group results by comparable name plus layer, and unnamed shapes are
			// skipped.
			Dictionary<string, List<lorriRo.Data.MetaDataResult>> uResultsByUniqueArea = new Dictionary<string, List<lorriRo.Data.MetaDataResult>>();
			foreach (var uData in uRawList) {
				GeoShape uShape = uData.Shape;
				if (string.IsNullOrEmpty(uShape.Name))	continue;

				if (uShape.ShapeType ==  GeoShape.Type.TFR) {
					if (uShape.Name.Contains("TFR-")) {
						// This edits the shape's own Name in place.
						uShape.Name = uShape.Name.Replace("TFR-", "");
					}
				}

				string uComparableName = Airspace.DetermineComparableName(uShape.IdName) + "-" + uData.Layer.ToString() + "_";
				List<lorriRo.Data.MetaDataResult> uDataList;
				if (!uResultsByUniqueArea.TryGetValue(uComparableName, out uDataList)) {
					uDataList = new List<lorriRo.Data.MetaDataResult>();
					uResultsByUniqueArea.Add(uComparableName, uDataList);
				}

				uDataList.Add(uData);
			}

			// Groups appear in the dictionary's enumeration order.
			uResult = new List<List<lorriRo.Data.MetaDataResult>>(uResultsByUniqueArea.Values);
		}
		return uResult;
	} //	GroupMetaDataAt

//==============================================================

	public static lorriRo.NavDB.FixInfo FindNearestFix(lorriRo.Coordinate location, out lorriRo.NavDB.FixInfo nearest, out PixelCount pixels) {
		Distance uBestDist = Distance.MaxValue;

		nearest = null;

		pixels = PixelCount.MaxValue;

		// The acceptance radius is Far when fixes are drawn, otherwise Standard.
		PixelCount uSearchPixels = (AppState.AppSettings.ShowFixesOnMap)? PixelCount.Far : PixelCount.Standard;

		Distance uDimmestMapWidth = AppState.Map.ApproxDistancePerPixelX(location);

		// Fixes the navaid layer has already found are scanned for the minimum distance. Otherwise
		// the database is searched with the Far radius for a single result.
		if (NavDB.NavaidLayer.Instance != null && NavDB.NavaidLayer.Instance.FixesFound.Count > 0) {
			foreach (var uFixData in NavDB.NavaidLayer.Instance.FixesFound) {
				Distance uDist = lorriRo.Utilities.Geo.FindDistance(uFixData.ObjectLocation, location, false);
				if (uDist >= uBestDist)   continue;

				uBestDist = uDist;
				nearest = uFixData.Fix;
			}
		} else {
			uSearchPixels = PixelCount.Far;
			List<lorriRo.NavDB.FixInfo.SearchResult> uResults = NavDB.Find.FixesByLocation(location, uSearchPixels, 1);
			if (uResults.Count > 0) {
				nearest = uResults[0].Fix;
			}
		}

		if (nearest == null)	return nearest;

		uBestDist = location.FindDistance(nearest.Location);

		// 40 ft is subtracted, clamped at zero.
		uBestDist.Feet = Math.Max(0, uBestDist.Feet - 40);

		// Adding half a pixel's width rounds to the nearest pixel: 1000 ft at 300 ft per pixel
		// gives (1000 + 150) / 300 = 3.
		pixels = new PixelCount((uBestDist.Feet + (uDimmestMapWidth.Feet >> 1)) / uDimmestMapWidth.Feet);

		// A fix beyond the radius is discarded, and the method returns null with MaxValue pixels.
		if (pixels.Value <= uSearchPixels.Value)		return nearest;

		pixels = PixelCount.MaxValue;
		nearest = null;

		return nearest;
	} //	FindNearestFix

//==============================================================

	public NavDB.NavaidInfo FindNearestNavaid(lorriRo.Coordinate location, out NavDB.NavaidInfo nearest, out PixelCount pixels) {
		pixels = PixelCount.MaxValue;

		nearest = null;

		Distance uBestDist = Distance.MaxValue;
		
		// When the route point is a fix, an empty NavaidInfo is returned while the out value stays
		// null and pixels stay MaxValue.
		if (this.RoutePoint != null && this.RoutePoint.Type == Waypoint.WaypointType.Fix) {
			return new NavDB.NavaidInfo();
		}

		if (location.IsValid) {
			Distance uSearchDist = NavDB.Find.ConvertPixelsToDist(location, PixelCount.Far);

			// The search radius is at least 10 nautical miles whenever Far pixels convert to under
			// 60000 ft.
			if (uSearchDist.Feet < 60000) uSearchDist = Distance.FromNauticalMiles(10);

			List<NavDB.NavaidInfo.SearchResult> uResults = NavDB.Find.NavaidsByLocation(location, uSearchDist, 1, false);
			if (uResults.Count > 0) {
				nearest = uResults[0].Navaid;

				Distance uDimmestMapWidth = AppState.Map.ApproxDistancePerPixelX(location);
				uBestDist = location.FindDistance(nearest.Location);

				// The same half-pixel rounding as FindNearestFix, but with no radius cutoff
				// afterwards.
				pixels = new PixelCount((uBestDist.Feet + (uDimmestMapWidth.Feet >> 1)) / uDimmestMapWidth.Feet);
			}
		}

		// The return value is never null; when nothing is found, the caller gets an empty
		// NavaidInfo with MaxValue pixels.
		if (nearest == null) {
			nearest = new NavDB.NavaidInfo();
		}

		return nearest;
	} //	FindNearestNavaid

//==============================================================

	public static List<lorriRo.Adsb.Messages.TrafficReport> FindTrafficAtPoint(Point point, out lorriRo.Adsb.Messages.TrafficReport nearest, out PixelCount pixels) {
		TrafficContext uSelf = new TrafficContext();

		uSelf.ClickPoint = point;

		nearest = null;
		pixels = PixelCount.MaxValue;

		// Ground traffic is included only at zoom level 10 or higher.
		uSelf.IncludeGround = AviationMap.Instance.ZoomLevel >= 10;
		uSelf.Matches = new List<lorriRo.Adsb.Messages.TrafficReport>();
		uSelf.Device = lorriRo.Adsb.AdsbDevice.ActiveInstance;

		if (uSelf.Device != null && uSelf.Device.Traffic.Count > 0) {
			TrafficHitTester uParameters = new TrafficHitTester();

			uParameters.Query = uSelf;
			uParameters.minPixels = lorriRo.PixelCount.Standard.Value;
			uParameters.maxPixels = int.MaxValue;

			// The hit test runs through Lock.Execute keyed on the device's traffic collection and
			// fills Query.Matches.
			lorriRo.Lock.Execute(uParameters.Query.Device.Traffic, "Global:tx-parameters.pdt", uParameters.FindTrafficNearPoint);

			uParameters.Query.Matches.Sort(TrafficReportComparer.Instance);
		}

		if (uSelf.Matches.Count > 0) {
			// The first entry after sorting with TrafficReportComparer becomes nearest, and its
			// pixel distance from the click is reported.
			nearest = uSelf.Matches[0];
			pixels = new PixelCount(nearest.PixelsFromClickPoint);
		}

		// The full match list is returned, empty when there is no device or no traffic.
		return uSelf.Matches;
	} //	FindTrafficAtPoint

#region Properties

	/// <summary>
	/// Every instance returns the same static RangeMarker created in the static constructor.
	/// </summary>
	internal RangeMarker SymbolSet {
		get {
			return AirportMapLayer.ViewStateHolder;
		}
	} //	SymbolSet

#endregion
} //	AirportMapLayer
