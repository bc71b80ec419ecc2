using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using lorriRo.Adsb;
#if !WP_80
using System.Device.Location;
#else
using System.Device.Location;
using System.IO.IsolatedStorage;
#endif
using System.Windows;
using System.Threading;
using lorriRo.Data;
using lorriRo.MapLayers;
using lorriRo.Application;
namespace lorriRo
{
	public partial class AviationMap
	{
		#region Map Stuff
		public void RequestSpecificChart(ChartInfoM chart)
		{
			SetMapChanged("Specific chart request");
			AbortInProgressRender("specific chart request");
			chartOverlay = chart;
		}
		void AddRouteLayers()
		{
			bootLog.Add("Initializing Route Direct TO Layer");
			var routeAlternatesLayer = new RouteLayerAlternates();
			AddVectorLayer(VectorLayerType.RouteAlt, routeAlternatesLayer);

			var routeLayerR = new RouteLayer(VectorLayerType.Route);
			AddVectorLayer(VectorLayerType.Route, routeLayerR);

			var routeDirectToLayer = new RouteLayer(VectorLayerType.RouteDirectTo);
			AddVectorLayer(VectorLayerType.RouteDirectTo, routeDirectToLayer);
		}
		void AddVectorLayer(VectorLayerType type, Map.VectorLayer layer)
		{
			AddLayerInternal(type, layer, false, false);
		}
		void AddLayerInternal(VectorLayerType type, Map.VectorLayer layer, bool isAirspace,  bool isSelectable)
		{
			vectorLayers.Add(type, layer);
			if (layer is IClickableLayer)
			{
				var clickable = (IClickableLayer)layer;
				ClickableLayers.Add(clickable);
				if (isAirspace && type != VectorLayerType.METs && type != VectorLayerType.AdsbMETs)
					AirspaceLayers.Add(clickable);
			}
		}
		#endregion

		ChartInfoM ChooseBestChart(TileLayer2 tileLayer, Map map, ChartInfoM currentChart)
		{
			if (tileLayer != null)
				return tileLayer.FindBestChart(AircraftState.Current.Location, AircraftState.Current.LookAhead, TrackingAirplane, map.MapInfo.GeoPoly, currentChart);
			return null;
		}
		public void SetActiveFlightHistory(List<GPS.TrackPoint> points)
		{
			if (vectorLayers.ContainsKey(VectorLayerType.ActiveFlightHistory))
				((LinesLayer)vectorLayers[VectorLayerType.ActiveFlightHistory]).Points = points;
		}
		public void SetAirplaneAltitude(Altitude altitude)
		{
			if (altitude.IsValid)
				airplaneAltitude = altitude;
		}
		public void SetAirplaneLocation(Coordinate location)
		{
			var oldLocation = airplaneLocation.Location;
			if (location != airplaneLocation.Location)
			{
				airplaneLocation = new Coordinate.Reference(location);
				SetMapChanged(@"Airplane location");
			}
			if (!airplaneLocation.Location.IsNull)
				return;
			if (oldLocation.IsNull)
				oldLocation = Coordinate.Reference.DefaultLocation;
			Log.Warn("Airplane at latlong(0,0). Setting to {0}.", oldLocation);
			airplaneLocation.Location = oldLocation;
		}
		
		public void SetMouseStateUp()
		{
			_tapHoldAnimator.StopAnimation();
			IsMapDragging = false;
			IsMapPanning = false;
			SetMapChanged("MouseState");
		}
		public void SetSavedFlightHistory(List<GPS.TrackPoint> points)
		{
			((LinesLayer)vectorLayers[VectorLayerType.SavedFlightHistory]).Points = points;
		}

		#region Map Layer Initializers
		void AddRoadsLayer(string dir)
		{
			bootLog.Add(StringTable.Lookup(42217));
			var layer = LineShapeSectorLayer.CreateLayerFromStyles(Map.VectorLayer.Type.Roads, "", MapStyleCatalog.RoadStyles,
			                                                    false, false, false, SectorTreeSettings.FourDetailSet,
			                                                    dir + @"roads",
			                                                    new string[] { "Level9", "Level10", "Level11", "Level12" },
			                                                    new int[] { 200, 1000, 4000 });
			AddVectorLayer(VectorLayerType.Interstates, layer);
			if (UseHiRezforEFIS)
				RoadsData = layer.HiRezData;
			else
				RoadsData = layer.NextHiRezData;
		}
		void AddRiversLayer(string dir)
		{
			if (Constants.UseHighResHydroData)
				return;
			var rivers = LineShapeSectorLayer.CreateLayerFromStyles(Map.VectorLayer.Type.Rivers, "", MapStyleCatalog.WaterStyles,
			                                                false, true, false, SectorTreeSettings.FourDetailSet,
			                                                dir + @"rivers.usr",
			                                                new string[] {"Level9", "Level10", "Level11", "Level12"},
			                                                new int[] {700, 1000, 2000});
			var lakes = LineShapeSectorLayer.CreateLayerFromStyles(Map.VectorLayer.Type.Lakes, "", MapStyleCatalog.WaterStyles,
			                                               false, true, true, SectorTreeSettings.FourDetailSet,
			                                               dir + @"lakes.usr",
			                                               new string[] {"Level9", "Level10", "Level11", "Level12"},
			                                               new int[] {1000, 2000, 4000});
			var layerSet = new Map.VectorLayerSet(
				Map.VectorLayer.Type.RiversAndLakes,
				new Map.VectorLayer[] {rivers, lakes});
			AddVectorLayer(VectorLayerType.Water, layerSet);
			if (RiversData == null)
				RiversData = rivers.HiRezData;
		}
		void AddMarkerLayer()
		{
			var layer = new MarkerLayer(CurrentMap.ImageManager, ImageManager);
			AddVectorLayer(VectorLayerType.Marker, layer);
		}
		
		void AddNavaidLayer(VectorLayerType type)
		{
			var layer = new NavDB.NavaidLayer(type);
			AddVectorLayer(type, layer);
		}
		
		void AddObstructionLayer()
		{
			var layer = new Obstruction.Layer(null, null, Constants.Width, Constants.Height);
			AddVectorLayer(VectorLayerType.Obstructions, layer);
		}
		
		void AddFuelPriceLayer()
		{
			var layer = new FBO.FuelPriceLayer(null, null, Constants.Width, Constants.Height);
			AddVectorLayer(VectorLayerType.FuelPrices, layer);
		}
		
		void AddStatesLayer(string dir)
		{
			string path = dir + @"States";
			var svg = LineShapeSectorLayer.CreateLayer(Map.VectorLayer.Type.States, "", MapStyleCatalog.StateBoundariesStyle,
			                                                      false, false, false, SectorTreeSettings.OneDetailSet,
			                                                      path,
			                                                      new string[] {""}, new int[] {});
			AddVectorLayer(VectorLayerType.States, svg);
		}
		public void ForcedStartRendering(string reason)
		{
			Log.Warn("Attempting forced render start: httpRenderCount:{0}, Reason {1}", statusByKey.Count, reason);
			KeyValuePair<object, string>[] keys = statusByKey.ToArray();
			for (int j = 0; j < keys.Length; j++)
			{
				var key = keys[j];
				Log.Info("Force starting renders due to {0}", key.Value);
				StartRendering(key.Key, key.Value);
			}
			statusByKey.Clear();
		}
		public void StartRendering(object src, string reason)
		{
			StartRendering(src, reason, true);
		}
		
		public void StartRendering(object src, string reason, bool unfadeButtons)
		{
			if (src == null)
				return;
			Lock.Execute(statusByKey, "exitRenders", delegate()
			             {
			             	statusByKey.Remove(src);
			             	if ((!Constants.UnitTest) &&
			             	    !VisualEnvironment.IsUnitTest)
			             	{
			             		if (false == unfadeButtons)
			             			IsMapPanning = true;
			             	}
			             });
		}
		
		public string GetStopRenderingReasons()
		{
			string reasons = "";
			var entries = statusByKey.ToArray();
			for (var i = entries.Length - 1; i >= 0; i--)
			{
				var entry = entries[i];
				var source = entry.Key as IStopRenderingSource;
				if (source != null)
				{
					if (!source.StillActive())
					{
						bool isActive = false;
						try
						{
							isActive = source.StillActive();
						}
						catch (Exception e)
						{
							Log.Warn("{0}: {1}", entry.Value, e.Message);
							isActive = false;
						}
						if (!isActive)
						{
							Log.Warn("Blocker {0} is not running", entry.Value);
							StartRendering(entry.Key, entry.Value);
						}
					}
				}
				reasons += ", " + entry.Value;
			}
			if (string.IsNullOrEmpty(reasons))
				return "";
			return reasons.Substring(1);
		}
		public void StopRendering(object src, string reason)
		{
			if (src == null)
				return;
			if (statusByKey.ContainsKey(src) == false)
				statusByKey.Add(src, reason);
			Presentation.IsRendering = false;
		}
		public bool IsRendering
		{
			get
			{
				return Presentation.IsRendering;
			}
		}
		#endregion
		
		#region Airspace
		LineShapeSectorLayer CreateSuaLayer(VectorLayerType type, Map.VectorLayer.Type layerType, string path, MapStyleCatalog.StrokeStyle style, int minZoom, int maxZoom)
		{
			var layer = LineShapeSectorLayer.CreateLayerWithFactory(
				layerType, "", style,
				true, true, true, SectorTreeSettings.OneDetailSet,
				path,
				new string[] {""}, new int[] {},
				new Func<GeoShape>(Airspace.SUA.ConstructorMethod));
			layer.IsSuaAirspace = true;
			layer.IsPolygonal = true;
			AddLayerInternal(type, layer, true, true);
			return layer;
		}
		
		void AddAirspaceLayers(string dir)
		{
			bootLog.Add("Adding Airspace");
			#region Regular airspace definitions
			CreateSuaLayer(VectorLayerType.Warning, Map.VectorLayer.Type.Warning, dir + "W", MapStyleCatalog.AirspaceWarningStyle, 2, 9);
			CreateSuaLayer(VectorLayerType.MOA, Map.VectorLayer.Type.MOA, dir + "M", MapStyleCatalog.AirspaceMoaStyle, 2, 9);
			CreateSuaLayer(VectorLayerType.Alert, Map.VectorLayer.Type.Alert, dir + "A", MapStyleCatalog.AirspaceAlertStyle, 2, 9);
			CreateSuaLayer(VectorLayerType.Restricted, Map.VectorLayer.Type.Restricted, dir + "R", MapStyleCatalog.AirspaceRestrictedStyle, 2, 9);
			CreateSuaLayer(VectorLayerType.Prohibited, Map.VectorLayer.Type.Prohibited, dir + "P", MapStyleCatalog.AirspaceProhibitedStyle, 2, 9);
			#endregion
			MapStyleCatalog.AirspaceAlertStyle.Color = (iColor)iColors.Yellow_Dark;
			var layer = new ElevationHighlightsLayer(
				ColorPalette.Yellow, ColorPalette.Red, Constants.Width, Constants.Height);
			AddVectorLayer(VectorLayerType.ElevationHighlights, layer);
		}
		#endregion
		
		#region TFRs
		void AddTfrLayers()
		{

			bootLog.Add("Adding TFRs");
			string dir = Constants.WxDataDir;

			TFRLayer = LineShapeSectorLayer.CreateLayerWithFactory(
				Map.VectorLayer.Type.TFRs, "", MapStyleCatalog.AirspaceTfrStyle,
				true, true, true, SectorTreeSettings.OneDetailSet,
				dir + @"TFRAreaData.TFR",
				new string[] {""}, new int[] {},
				new Func<GeoShape>(Airspace.TFR.ConstructorMethod));
			TFRLayer.DarkenAlternateOutlines = true;
			TFRLayer.IsSuaAirspace = true;
			TFRLayer.IsPolygonal = true;
			TFRLayer.OutlineColor = iColors.Map.AirspaceTFR_OutlineEdge;
			TFRStadiumLayer = LineShapeSectorLayer.CreateLayerWithFactory(
				Map.VectorLayer.Type.TFRStadium, "", MapStyleCatalog.AirspaceTfrStadiumStyle,
				true, true, true, SectorTreeSettings.OneDetailSet,
				Constants.DataDir + @"TFRStadiumData.TFR",
				new string[] {""}, new int[] {},
				new Func<GeoShape>(Airspace.ConstructorMethod));
			TFRStadiumLayer.IsSuaAirspace = true;
			TFRStadiumLayer.IsPolygonal = true;
			TFRStadiumLayer.OutlineColor = iColors.Map.AirspaceTFRStadium_OutlineEdge;

			TFRLayer.SetFilter(new Action<List<GeoShape>>(Airspace.TFR.FilterTFRDates));
			TFRLayer.UseAlternateFillColor
				= new Func<GeoShape, bool>(IsTfrInactive);
			TFRLayer.GetAlternateFillColor = new Func<GeoShape, ImageUtility.Color565>(GetFallbackColor);
			
			AddLayerInternal(VectorLayerType.TFR, TFRLayer, true, true);
			AddLayerInternal(VectorLayerType.TFRStadium, TFRStadiumLayer, true, true);
		}
		#endregion


		#region METs
		void InitializeMetLayer()
		{
			MET.Suas.METLayer = CreateMetLayer(MET.Suas.Instance, Map.VectorLayer.Type.MET, VectorLayerType.METs, Map.VectorLayer.METLayer);
			MET.Suas.Initialize();
		}
		#endregion
		
		void InitializeAdsbMetLayer()
		{
			lorriRo.Adsb.NOTAM.Suas.AdsbMETLayer = CreateMetLayer(lorriRo.Adsb.NOTAM.Suas.Instance, Map.VectorLayer.Type.AdsbMET, VectorLayerType.AdsbMETs, Map.VectorLayer.AdsbMETLayer);
		}
		
		#region Common SUAs
		LineShapeSectorLayer CreateMetLayer(
			ISpatialDatabase<GeoShape> source,
			Map.VectorLayer.Type layerType, VectorLayerType type,
			List<IClickableLayer> clickableLayers)
		{
			bootLog.Add("Adding " + layerType);
			var database = new GeoShape.Database("SUADB", source);
			var layer = LineShapeSectorLayer.CreateLayerCore(
				layerType, "", new MapStyleCatalog.StrokeStyle[] {MapStyleCatalog.AirspaceTfrWideStyle, MapStyleCatalog.AirspaceTfrWideStyle}, true, false, false,
				SectorTreeSettings.OneDetailSet,
				Constants.DataDir + layerType,
				new string[] {""}, new int[] { },
				new Func<GeoShape>(Airspace.ConstructorMethod), database);
			layer.OutlineColor = iColors.Map.AirspaceTFR_OutlineEdge;
			layer.IsPolygonal = true;
			layer.Enabled = false;
			layer.UseAlternateFillColor = new Func<GeoShape, bool>(FilterCache.Instance.AcceptShape);
			layer.GetAlternateFillColor = new Func<GeoShape, ImageUtility.Color565>(GetMetShapeColor);
			layer.ZoomLevelForThinOutline = 24;
			AddLayerInternal(type, layer, true, false);
			clickableLayers.Add((IClickableLayer)layer);
			return layer;
		}
		#endregion
	}
}
