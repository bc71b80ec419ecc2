/*
 * Builds the fixed map modes the aviation map offers. Each public factory creates an
 * AviationMap.MapMode from a mode type, a display title and a projection, sets one configuration
 * per vector layer type through repeated SetVectorLayerConfig calls, and returns the new mode.
 * Vector uses the Mercator projection, while LowIFR and HighIFR use Mercator2 and also enable
 * RasterMap. Two Constants settings change the result: UseHighResHydroData picks the water layers,
 * and IsCompactLayout moves the split between the near and far navaid layers. ConfigureLayers
 * applies a similar layer set to a mode the caller passes in, and it neither creates nor returns
 * one.
 */
using OpenTK;


using System.Windows.Forms;

using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;


using System.Device.Location;

namespace lorriRo
{
    public partial class AviationMap
    {
        static public partial class HardCodedMapModes
        {
            /// <summary>
            /// Builds the "Airports and Types" mode. Unlike the IFR factories it sets no RasterMap
            /// layer, and it configures Procedures and Interstates, which none of the other methods
            /// touch. Airport is passed true here but false in the other three methods.
            /// </summary>
            static public AviationMap.MapMode Vector()
            {

                AviationMap.MapMode NewMode = new AviationMap.MapMode(ModeType.Vector, "Airports and Types", Map.ProjectionType.Mercator);

                // Holds the config returned for LandOutline so that one extra flag can be set on
                // it. It starts null and stays null if that call returns null.
                AviationMap.LayerConfig hillShadeConfig = null;
                {
                    // With high-res hydro data only Hydro is configured. Otherwise NorthAmerica is
                    // passed false and Water is configured instead, so this method never
                    // configures Hydro and Water together.
                    if (Constants.UseHighResHydroData)
                        NewMode.SetVectorLayerConfig(VectorLayerType.Hydro, 19); 
                    else
                    {
                        NewMode.SetVectorLayerConfig(VectorLayerType.NorthAmerica, false); 
                        NewMode.SetVectorLayerConfig(VectorLayerType.Water, 20,0,99);
                    }
                    // AirportDiagrams and AirportImages both take true, 0, 11 here, while all
                    // three other methods give both of them true, 0, 10.
                    NewMode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams,true, 0, 11);
                    NewMode.SetVectorLayerConfig(VectorLayerType.AirportImages, true,0,11);
                    // PlateOverlay and Procedures both start at 8 in this mode. The other methods
                    // give PlateOverlay 0, 20 and set no Procedures.
                    NewMode.SetVectorLayerConfig(VectorLayerType.PlateOverlay,true,8,20);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Procedures, true, 8, 20);
                    NewMode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
                    NewMode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
                    NewMode.SetVectorLayerConfig(VectorLayerType.States, true, 13, 99);
                    // The null check keeps a missing config from being dereferenced. When a config
                    // comes back, it gets ShowInQuickdrawOnly, a flag no other method in this
                    // class sets.
                    hillShadeConfig = NewMode.SetVectorLayerConfig(VectorLayerType.LandOutline, true,13,99);
                    if (hillShadeConfig != null)
                        hillShadeConfig.ShowInQuickdrawOnly = true;

                    NewMode.SetVectorLayerConfig(VectorLayerType.Interstates, 19,0,20);
                    // Every airspace layer here, from Warning through TFRStadium, has 0 as its
                    // second number, while the IFR methods raise it. For example, ClassB is 0, 99
                    // here, 17, 21 in ConfigureLayers, 19, 22 in LowIFR and 20, 22 in HighIFR.
                    NewMode.SetVectorLayerConfig(VectorLayerType.Warning, 21,0,22);
                    NewMode.SetVectorLayerConfig(VectorLayerType.MOA,true,0,23);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Alert, 20,0,22);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Restricted, 20,0,22);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Prohibited,20,0,22);
                    NewMode.SetVectorLayerConfig(VectorLayerType.ClassB,true,0,99);
                    NewMode.SetVectorLayerConfig(VectorLayerType.ClassC,true,0,99);
                    NewMode.SetVectorLayerConfig(VectorLayerType.ClassD, true, 0, 20);
                    NewMode.SetVectorLayerConfig(VectorLayerType.TFR,21,0,22);
                    NewMode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 21, 0, 21);
                    // METs and AdsbMETs get the same true, 14, 99 arguments in all four methods.
                    NewMode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
                    NewMode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Airport, true, 0, 19);
                    // Custom, DynamicLabels, RouteAlt, Route, RouteDirectTo and both
                    // flight-history layers are passed identical arguments in all four methods.
                    // Changing one of them in a single method makes that mode diverge from the
                    // rest.
                    NewMode.SetVectorLayerConfig(VectorLayerType.Custom, true,0,21);
                    NewMode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
                    NewMode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Route, true,0,99);
                    NewMode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
                    NewMode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
                    NewMode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);
                    NewMode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway,19,4,22);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Traffic,19,0,22);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
                    // Weather is 20, 6, 24 here and in ConfigureLayers but 20, 9, 24 in both IFR
                    // factories. WindsAloft is 17, 8, 24 everywhere.
                    NewMode.SetVectorLayerConfig(VectorLayerType.Weather,20, 6, 24);
                    NewMode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Radar, true);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Nexrad, true);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Marker, false);

                    // One value serves as the start of NavaidsFar and, minus one, the end of
                    // NavaidsNear, so the two ranges meet without overlapping. In the compact
                    // layout it is 14, giving Near 0..13 and Far 14..19; otherwise it is 12,
                    // giving Near 0..11 and Far 12..19. Both calls must keep using this variable
                    // or the split breaks.
                    var MaxNavAidLevel = Constants.IsCompactLayout ? 14 : 12;

                    NewMode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, MaxNavAidLevel, 19);
                    NewMode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, MaxNavAidLevel-1);
                    NewMode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
                    NewMode.SetVectorLayerConfig(VectorLayerType.FuelPrices,99,12,23);
                    // ElevationHighlights uses the integer-first overload with 18 here, whereas
                    // the other three methods pass true, 0, 21.
                    NewMode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, 18, 0, 21);

                }
                // Each call returns a freshly constructed mode, so callers never share one
                // instance through this method.
                return NewMode;
            }
            /// <summary>
            /// Applies a layer set to a mode supplied by the caller and changes it in place, so its
            /// title and projection stay whatever the caller built. Most values resemble LowIFR but
            /// with lower starts. For example, Warning starts at 17 here against 18, ClassB covers
            /// 17..21 against 19..22, TFR uses 8, 11, 21 against 20, 15, 21, and Airport ends at 10
            /// against 11.
            /// </summary>
            static void ConfigureLayers(AviationMap.MapMode NewMode)
            {

                NewMode.SetVectorLayerConfig(VectorLayerType.RasterMap, true);
                // Hydro is configured only with high-res data, and unlike Vector there is no Water
                // or NorthAmerica fallback here. LowIFR and HighIFR follow the same rule.
                if (Constants.UseHighResHydroData)
                    NewMode.SetVectorLayerConfig(VectorLayerType.Hydro, 7, 22, 99);
                
                NewMode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 10);
                NewMode.SetVectorLayerConfig(VectorLayerType.AirportImages, true, 0, 10);
                NewMode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 20);
                NewMode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
                // States takes 22, 20, 23 here, 22, 21, 23 in LowIFR and 22, 22, 23 in HighIFR, so
                // only the middle number changes between these modes.
                NewMode.SetVectorLayerConfig(VectorLayerType.States, 22, 20, 23);
                NewMode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 20,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Warning, 21, 17, 21);
                NewMode.SetVectorLayerConfig(VectorLayerType.MOA,true,18,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Alert, 20,18,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 14, 21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20,16,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassB,true, 17, 21);
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassC,true,17,20);
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassD,true,17,20);
                NewMode.SetVectorLayerConfig(VectorLayerType.TFR,8,11,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 8, 13, 20);
                NewMode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.Airport,false,0,10);
                NewMode.SetVectorLayerConfig(VectorLayerType.Custom, true,0,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
                NewMode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.Route, true,0,99);
                NewMode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
                NewMode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);
                NewMode.SetVectorLayerConfig(VectorLayerType.Weather, 20,6,24);
                NewMode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);
                NewMode.SetVectorLayerConfig(VectorLayerType.Radar, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.Nexrad, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway,19,4,22);
                NewMode.SetVectorLayerConfig(VectorLayerType.Traffic,19,0,22);
                NewMode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.Marker, false);

                
                var MaxNavAidLevel = Constants.IsCompactLayout ? 14 : 12;
                
                NewMode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, MaxNavAidLevel, 19);
                NewMode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, MaxNavAidLevel-1);
                NewMode.SetVectorLayerConfig(VectorLayerType.Obstructions,17,0,18);
                NewMode.SetVectorLayerConfig(VectorLayerType.FuelPrices,99,12,23);
                NewMode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, true, 0, 21);
            }
            
            /// <summary>
            /// Builds the "Low Enroute Charts IFR" mode on Mercator2 with RasterMap enabled. It
            /// differs from HighIFR mainly in airspace starts, the Airport end (11 against 12),
            /// ranged Radar and Nexrad, and a Traffic start of 5.
            /// </summary>
            static public AviationMap.MapMode LowIFR()
            {

                AviationMap.MapMode NewMode = new AviationMap.MapMode(ModeType.LowIFR, "Low Enroute Charts IFR", Map.ProjectionType.Mercator2);

                NewMode.SetVectorLayerConfig(VectorLayerType.RasterMap, true);
                if (Constants.UseHighResHydroData)
                    NewMode.SetVectorLayerConfig(VectorLayerType.Hydro, 7, 22, 99);

                NewMode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 10);
                NewMode.SetVectorLayerConfig(VectorLayerType.AirportImages, true, 0, 10);
                NewMode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 20);
                NewMode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.States, 22, 21, 23);
                NewMode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 20,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Warning,21,18,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.MOA,true,19,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Alert, 20, 19, 21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 16, 21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 17, 21);
                // Airspace starts in this mode are Warning 18, MOA 19, Alert 19, Restricted 16,
                // Prohibited 17 and ClassB/C/D 19. HighIFR raises each of these by one or two.
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassB,true, 19, 22);
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassC,true,19,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassD,true,19,20);
                // TFR and TFRStadium go the other way: they start at 15 and 17 here but at 14 and
                // 16 in HighIFR.
                NewMode.SetVectorLayerConfig(VectorLayerType.TFR,20,15,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 20, 17, 20);
                NewMode.SetVectorLayerConfig(VectorLayerType.METs,true, 14,99);
                NewMode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.Airport,false, 0, 11);
                NewMode.SetVectorLayerConfig(VectorLayerType.Custom, true,0,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
                NewMode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
                NewMode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);
                NewMode.SetVectorLayerConfig(VectorLayerType.Weather, 20, 9, 24);
                NewMode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);
                // Radar and Nexrad get the numbers 12, 99 only in this method. Every other method
                // configures them with the bool-only overload.
                NewMode.SetVectorLayerConfig(VectorLayerType.Radar,true, 12,99);
                NewMode.SetVectorLayerConfig(VectorLayerType.Nexrad,true, 12,99);
                NewMode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway,19,4,22);
                // Traffic starts at 5 here, while the other three methods use 19, 0, 22.
                NewMode.SetVectorLayerConfig(VectorLayerType.Traffic,19,5,22);
                NewMode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.Marker, false);

                var MaxNavAidLevel = Constants.IsCompactLayout ? 14 : 12;

                NewMode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, MaxNavAidLevel, 19);
                NewMode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, MaxNavAidLevel-1);
                NewMode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
                NewMode.SetVectorLayerConfig(VectorLayerType.FuelPrices, 99, 12, 23);
                NewMode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, true, 0, 21);

                return NewMode;
            }
            /// <summary>
            /// Builds the "High Altitude Charts IFR" mode on Mercator2. Its layer list matches
            /// LowIFR's in order and members, and it differs only in the numbers passed for
            /// airspace, Weather, Airport, Radar, Nexrad and Traffic.
            /// </summary>
            static public AviationMap.MapMode HighIFR()
            {
                AviationMap.MapMode NewMode = new AviationMap.MapMode(ModeType.HighIFR, "High Altitude Charts IFR", Map.ProjectionType.Mercator2);

                NewMode.SetVectorLayerConfig(VectorLayerType.RasterMap, true);
                if (Constants.UseHighResHydroData)
                    NewMode.SetVectorLayerConfig(VectorLayerType.Hydro, 7, 22, 99);

                NewMode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 10);
                NewMode.SetVectorLayerConfig(VectorLayerType.AirportImages, true, 0, 10);

                NewMode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 20);
                NewMode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.States, 22, 22, 23);
                NewMode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 20,21);
                // In this mode Warning, MOA, Alert, Restricted and Prohibited start at 20, 21, 21,
                // 18 and 19. MOA and Alert therefore begin and end at 21.
                NewMode.SetVectorLayerConfig(VectorLayerType.Warning,21,20,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.MOA,true,21,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Alert,20,21,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Restricted,20,18,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.Prohibited,20,19,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassB,true,20,22);
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassC,true,20,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.ClassD,true,20,20);
                NewMode.SetVectorLayerConfig(VectorLayerType.TFR,20,14,21);
                NewMode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 20, 16, 20);
                NewMode.SetVectorLayerConfig(VectorLayerType.METs,true,14,99);
                NewMode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
                // The Airport end grows across the IFR variants: 10 in ConfigureLayers, 11 in
                // LowIFR and 12 here, all with false. Vector instead passes true with 0, 19.
                NewMode.SetVectorLayerConfig(VectorLayerType.Airport,false, 0, 12);
                NewMode.SetVectorLayerConfig(VectorLayerType.Custom, true, 0, 21);
                NewMode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
                NewMode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
                NewMode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
                NewMode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);
                NewMode.SetVectorLayerConfig(VectorLayerType.Weather,20,9,24);
                NewMode.SetVectorLayerConfig(VectorLayerType.WindsAloft,17,8,24);
                NewMode.SetVectorLayerConfig(VectorLayerType.Radar,true);
                NewMode.SetVectorLayerConfig(VectorLayerType.Nexrad,true);
                NewMode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway,19,4,22);
                NewMode.SetVectorLayerConfig(VectorLayerType.Traffic,19,0,22);
                NewMode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
                NewMode.SetVectorLayerConfig(VectorLayerType.Marker, false);

                var MaxNavAidLevel = Constants.IsCompactLayout ? 14 : 12;

                NewMode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, MaxNavAidLevel, 19);
                NewMode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, MaxNavAidLevel-1);
                NewMode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
                NewMode.SetVectorLayerConfig(VectorLayerType.FuelPrices, 99, 12, 23);
                NewMode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, true, 0, 21);

                // Returns the new mode with every layer above applied. The caller receives it with
                // no further setup done here.
                return NewMode;
            }
        }
    }
}
