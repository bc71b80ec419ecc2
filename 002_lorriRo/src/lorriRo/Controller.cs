/*
 * Switches the map between chart views and fits plates to the screen. UpdateChartView and
 * ActivateChart pick the current chart, the map mode, the view, the scale and the centre, and
 * report whether anything changed. The static fields defaultChart and cropCacheActive and the
 * cropping cache are shared across calls. QueueFitFullScreenPlateToScreen records the pending
 * plate and hooks a fit onto the next map render. FitFullScreenPlateToScreen then uses a cached
 * cropping, the plate's last rendered area, or queues itself again. The rest builds the opacity
 * mask over native pixels, matches a chart file to its listed plate, and loads peer plates.
 */
namespace lorriRo
{
    using lorriRo.Application;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;

    public partial class Charts
    {
        public partial class Controller
        {
            /// <summary>
            /// Returns true when the map mode, the chart, the centre distance, the scale or the
            /// zoom level changed, and in that case marks the map changed before returning. The
            /// airport argument is only read when zoomToAirport is true.
            /// </summary>
            private bool UpdateChartView(FileSet chart, bool zoomToAirport, Airport.Header airport)
            {
                // A null chart is never fullscreen; otherwise the diagram or plate default
                // decides.
                bool fullscreen = (chart != null) && (chart.IsDiagram ? FileSet.DefaultDiagramsToFullscreen : FileSet.DefaultPlatesToFullscreen);
                if (fullscreen)
                {
                    EFIS.Instance.EnsureNotActive();
                }
                // Counts as a change only outside sketch mode when EnsureNormalMapMode reports
                // one. modeUnchanged is taken before the chart comparison so it reflects only the
                // mode switch and gates the later view change.
                bool changed = !AviationMap.Instance.IsSketchMode && AppState.Map.EnsureNormalMapMode();
                bool modeUnchanged = !changed;
                if (this.CurrentChart != chart)
                {
                    this.CurrentChart = chart;
                    if (chart != null && chart.IsGeorefDiagram)
                    {
                        bool showing;
                        // A stored per-airport choice wins. Otherwise the diagram is hidden only
                        // when the chart is not pinned in the active flight plan and settings do
                        // not default to showing diagrams.
                        if (GetAirportDiagramShowing(chart.AirportCode, out showing))
                        {
                            GeorefPlateLayer.HideAptDiagram = !showing;
                        }
                        else if (!AppState.ActiveFlightPlan.IsPlatePinned(chart) && !AppState.AppSettings.DefaultToShowAptDiagrams)
                        {
                            GeorefPlateLayer.HideAptDiagram = true;
                        }
                        else
                        {
                            GeorefPlateLayer.HideAptDiagram = false;
                        }
                    }
                    // Any chart swap counts as a change, georeferenced or not.
                    changed = true;
                }

                Distance distance;
                if (zoomToAirport)
                {
                    Coordinate location = AppState.Map.ModifiedCenterLocation;
                    // Distance from the current modified centre to the airport; any nonzero
                    // distance makes this a change.
                    distance = location.FindDistance(airport.Location);
                }
                else
                {
                    distance = Distance.Zero;
                }

                changed = changed || (distance.Feet > 0);
                int zoomLevel = AppState.StateStore.ZoomLevel;
                // A null CurrentChart counts as not being a georeferenced diagram.
                bool georefDiagram = (this.CurrentChart != null) && this.CurrentChart.IsDiagram && this.CurrentChart.HasGeorefInfo;
                // Taken for the GeoDiagramOverlay instance or when the current chart is a diagram
                // with georef info; other charts use the clamp branch below.
                if ((this == GeoDiagramOverlay) || georefDiagram)
                {
                    if (zoomToAirport && georefDiagram)
                    {
                        int scale;
                        // On a miss the fit scale is computed and stored in InitialDiagramScales.
                        // Example: a fit scale of 40 becomes (40*3)>>2 = 30 in the compact layout,
                        // or 40>>1 = 20 otherwise.
                        if (!DiagramScales.TryGetValue(airport.AirportCode._value, out scale))
                        {
                            scale = airport.MoreInfo.GetScaleToFitFullScreen();
                            if (Constants.IsCompactLayout)
                            {
                                scale = (scale * 3) >> 2;
                            }
                            else
                            {
                                scale = scale >> 1;
                            }
                            InitialDiagramScales[airport.AirportCode._value] = scale;
                        }
                        // The target scale alone forces a change when it is more than double the
                        // current scale or below it. Example: with current 10, a target of 25 or 8
                        // changes; 15 does not.
                        changed = changed || (scale > (AppState.Map.Scale * 2)) || (scale < AppState.Map.Scale);
                        if (changed)
                        {
                            // A view switch happens only if the mode was not just switched and the
                            // map is over three times the target scale or more than 30 miles away.
                            // Example: current 100, target 30 gives 100 > 90, so it switches.
                            if (modeUnchanged && ((AppState.Map.Scale > (3 * scale)) || (distance > Distance.FromMiles(30.0))))
                            {
                                if (!AviationMap.Instance.IsDiagramOrRealviewShowing)
                                {
                                    AppState.ChangeView(StringTable.Lookup(46687));
                                    AppState.Map.ZoomedAirportInView = new Airport.Header?(this.CurrentChart.Airport);
                                }
                            }
                            AppState.Map.SetScale(scale);
                        }
                    }
                }
                else if (zoomToAirport && !AppServices.AppSettings.IsSplitView)
                {
                    // Non-diagram charts reset the snapshot scale cache and clamp the scale to
                    // 16..19, except in split view.
                    AppState.MapSnapshot.ResetScaleCache();
                    AviationMap.Instance.ClampScale(16, 19);
                }

                // zoomLevel was read before the scale calls above, so any zoom they caused counts
                // as a change.
                changed = changed || (zoomLevel != AppState.StateStore.ZoomLevel);
                // Recentres on chart.Airport, not on the airport argument, so the chart must be
                // non-null on this path. Fullscreen charts keep the current centre.
                if (changed && zoomToAirport && !fullscreen)
                {
                    AppState.Map.TrackingAirplane = false;
                    AviationMap map = AppState.Map;
                    Airport.Header chartAirport = chart.Airport;
                    map.SetModifiedCenterLocation(chartAirport.Location);
                }
                if (changed)
                {
                    AviationMap.Instance.SetMapChanged(StringTable.Lookup(54088));
                }
                return changed;
            }

            /// <summary>
            /// Puts the map in non-georeferenced plate mode for the chart and returns true on both
            /// paths. A stored snapshot for the chart short-cuts the scale and mode setup.
            /// </summary>
            private bool ActivateChart(FileSet chart, bool zoomToAirport, Airport.Header airport)
            {
                // Read before SetMode below changes the mode.
                bool isSketchMode = AviationMap.Instance.IsSketchMode;
                if (AviationMap.Instance.IsGeorefMode)
                {
                    if (!AppState.Map.IsZoomedAirportView)
                    {
                        AppState.ChangeView(StringTable.Lookup(46687));
                    }
                }
                else if (AviationMap.Instance.IsNonGeorefPlatesMode && AppState.ActiveChart != null && AppState.ActiveChart != chart)
                {
                    // When moving from one active plate to another, outside fullscreen and not for
                    // sketches, the view is changed using the previous chart's UniqueID.
                    if (!FileSet.ShowInFullScreen && (chart.ChartType != Type.Sketch))
                    {
                        AppState.ChangeView(AppState.ActiveChart.UniqueID);
                    }
                }
                if (this.CurrentChart != chart)
                {
                    this.CurrentChart = chart;
                }
                // Records each airport once; this dereferences the chart, so chart must be
                // non-null.
                if (!FullscreenAirportDiagramsShown.Contains(this.CurrentChart.Airport.AirportCode))
                {
                    FullscreenAirportDiagramsShown.Add(this.CurrentChart.Airport.AirportCode);
                }

                // A restored snapshot keeps the chart's previous view, so only the centre and the
                // scale clamp are set: the last rendered area's centre, or the airport, with
                // diagrams clamped to 5..12 and plates to 14..18.
                if (!isSketchMode && AppState.TryRestoreSnapshot(chart.UniqueID))
                {
                    if (!AppServices.AppSettings.IsSplitView)
                    {
                        Coordinate center;
                        if (chart.LastRenderedGeoArea.HasValue)
                        {
                            GeoRectangle rectangle = chart.LastRenderedGeoArea.Value;
                            center = rectangle.GetCenter();
                        }
                        else
                        {
                            center = airport.Location;
                        }
                        AppState.Map.CenterLocation = center;
                        if (chart.IsDiagram)
                        {
                            AviationMap.Instance.ClampScale(5, 12);
                        }
                        else
                        {
                            AviationMap.Instance.ClampScale(14, 18);
                        }
                    }
                    AppState.Map.TrackingAirplane = false;
                    return true;
                }

                // A fresh activation skips prerendering on the next scale change.
                AppState.Map.ImageManager.DoNotPrerenderNextChangeScale = true;
                // maxScale is 17 only when both screen sides are under 900, else 16. scaleRange
                // reads IsGeorefMode before SetMode, so it reflects the previous mode. Example:
                // 1000x800 outside georef mode clamps to 12..16.
                int maxScale = ((Constants.Height < 900) && (Constants.Width < 900)) ? 17 : 16;
                int scaleRange = AviationMap.Instance.IsGeorefMode ? 1 : 4;
                // Sketch charts change the view to the zoomed airport view when one is shown,
                // otherwise to the default view.
                if (chart.ChartType == Type.Sketch && AviationMap.Instance.MapModeType >= AviationMap.ModeType.NonGeorefPlates)
                {
                    if (AviationMap.Instance.IsZoomedAirportView)
                    {
                        AppState.ChangeView(StringTable.Lookup(46755) + ((string) AviationMap.Instance.ZoomedAirportInView.Value.AirportCode));
                    }
                    else
                    {
                        AppState.ChangeView(StringTable.Lookup(46687));
                    }
                }
                MapModeController.SetMode(AviationMap.ModeType.NonGeorefPlates, Coordinate.Null, new System.Drawing.Point(), false);
                if (!AppServices.AppSettings.IsSplitView)
                {
                    AppState.AppSettings.MapOrientation = Map.OrientationMode.NorthUp;
                }
                if (!AppServices.AppSettings.IsSplitView && !AviationMap.Instance.IsSketchMode)
                {
                    if (chart.IsDiagram && chart.HasGeorefInfo)
                    {
                        // The same fit-scale rule as UpdateChartView: three quarters in the
                        // compact layout, half otherwise.
                        int scaleToFitFullScreen = airport.MoreInfo.GetScaleToFitFullScreen();
                        if (Constants.IsCompactLayout)
                        {
                            scaleToFitFullScreen = (scaleToFitFullScreen * 3) >> 2;
                        }
                        else
                        {
                            scaleToFitFullScreen = scaleToFitFullScreen >> 1;
                        }
                        AviationMap.Instance.SetScale(scaleToFitFullScreen);
                    }
                    else
                    {
                        AviationMap.Instance.ClampScale(maxScale - scaleRange, maxScale);
                    }
                }
                // Set before queueing so the fit after the next render may use a cached cropping.
                cropCacheActive = true;
                if (!AviationMap.Instance.IsSketchMode)
                {
                    QueueFitFullScreenPlateToScreen(chart, true);
                }
                AppState.MapEventRouter.BuildMapControls(null, false, StringTable.Lookup(54101));
                AppState.Map.TrackingAirplane = false;
                return true;
            }

            /// <summary>
            /// Subscribes a fit only when the plate differs from the pending one or no render
            /// handler is pending, so the same plate is not hooked twice. A true useCropCache
            /// always turns the cache on; false only clears it when a new fit is queued.
            /// </summary>
            public static void QueueFitFullScreenPlateToScreen(FileSet chart, bool useCropCache)
            {
                FitPlateClosure closure = new FitPlateClosure();
                closure.plate = chart;
                if (defaultChart != closure.plate || AviationMap.Instance.IsOnNextMapRenderNull)
                {
                    defaultChart = closure.plate;
                    cropCacheActive = useCropCache;
                    AviationMap.Instance.OnNextMapRender += new Action(closure.FitPlate);
                }
                if (useCropCache)
                {
                    cropCacheActive = useCropCache;
                }
                AviationMap.Instance.SetMapChanged(StringTable.Lookup(54178));
            }

            /// <summary>
            /// Acts only for the pending plate, so stale callbacks return. Clearing defaultChart
            /// lets the next queue call register again.
            /// </summary>
            public static void FitFullScreenPlateToScreen(FileSet plate)
            {
                EFIS instance = EFIS.Instance;
                instance.EnsureNotActive();
                if (plate != defaultChart)
                {
                    return;
                }
                defaultChart = null;

                AviationMap map = AviationMap.Instance;
                Cropping cropping;
                // A cached cropping restores centre, scale and rotation, uses custom orientation
                // for any nonzero rotation, and checks coverage after the next render.
                if (cropCacheActive && s_PreviewPlateCroppings.TryGetValue(plate.UniqueID, out cropping))
                {
                    map.CenterLocation = cropping.Center;
                    map.SetScale(cropping.Scale);
                    map.Rotation = cropping.Rotation;
                    if (cropping.Rotation.Degrees != 0)
                    {
                        map.Orientation = Map.OrientationMode.Custom;
                    }
                    map.OnNextMapRender += new Action(OnMapRenderCompleted);
                }
                else if ((plate != null) && (map.MapModeType == AviationMap.ModeType.NonGeorefPlates) && plate.LastRenderedGeoArea.HasValue)
                {
                    // Fits the last rendered area with a 1.03 factor, then caches the resulting
                    // cropping for this plate.
                    map.FitAreaToScreen(plate.LastRenderedGeoArea.Value, 1.03, true);
                    CachePlateCropping(plate);
                }
                else
                {
                    // With no usable area, a chart covering none of the screen is recentred on its
                    // airport, and the fit is queued again without the cache so it retries after
                    // the next render.
                    if ((ActiveLayer != null) && (ActiveLayer.CurrentChart != null) && (ActiveLayer.ScreenCoverageRatio == 0f) && !AppServices.AppSettings.IsSplitView)
                    {
                        Airport.Header airport = plate.Airport;
                        map.CenterLocation = airport.Location;
                        map.SetMapChanged(StringTable.Lookup(54202));
                    }
                    QueueFitFullScreenPlateToScreen(plate, false);
                }
                AviationMap.Instance.SetMapChanged(StringTable.Lookup(54155));
            }

            /// <summary>
            /// Runs only in plate mode. When the active chart covers under 20% of the screen, the
            /// cache flag and that chart's cached cropping are cleared. The following
            /// FitFullScreenPlateToScreen call acts only if that chart is still the pending
            /// defaultChart.
            /// </summary>
            private static void OnMapRenderCompleted()
            {
                GeorefPlateLayer activeLayer = ActiveLayer;
                if (AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
                {
                    return;
                }
                if ((activeLayer != null) && (activeLayer.CurrentChart != null) && (activeLayer.ScreenCoverageRatio < 0.2))
                {
                    cropCacheActive = false;
                    ClearPlateCroppingCache(activeLayer.CurrentChart);
                    FitFullScreenPlateToScreen(activeLayer.CurrentChart);
                }
            }

            public void NotifyUserOfPlate()
            {
                if (this.CurrentChart != null)
                {
                    // Shows the chart's display name through the message view with a value of 3.0.
                    AppState.MapEventRouter.MessageView.AddMessage(3.0, this.CurrentChart.NiceName);
                }
            }

            public IEnumerable<FileSet> PinnedPlates
            {
                get
                {
                    return new PinnedPlatesEnumerator(-2);
                }
            }

            /// <summary>
            /// Runs once per SetOpacityMaskBuffer call. isEnabled is cleared first, which keeps the
            /// OpacityMaskBuffer getter below from re-entering this method. Saved pixels are
            /// restored before the mask is built, and the mask is skipped when the pixel filter is
            /// on.
            /// </summary>
            internal unsafe void CreateOpacityMask()
            {
                if (!this.isEnabled)
                {
                    return;
                }
                this.isEnabled = false;
                this.RestoreSavedPixels(this.cachedSize.Width, this.cachedSize.Height);
                if (!this.PixelFilterEnabled)
                {
                    ImageUtility.CreateGeoPlateOpacityMask((uint*)(void*)this.nativeHandle, this.OpacityMaskBuffer, this.cachedSize.Width, this.cachedSize.Height);
                }
            }

            /// <summary>
            /// Only stores the native image handle and size and arms the next mask build; no pixels
            /// are touched here.
            /// </summary>
            internal void SetOpacityMaskBuffer(IntPtr image, int width, int height)
            {
                this.isEnabled = true;
                this.cachedSize = new System.Drawing.Size(width, height);
                this.nativeHandle = image;
            }

            /// <summary>
            /// Allocates cacheBufferSize plus 0x4000 bytes on first use. The first instance to
            /// allocate points the static cachedBufferStart at its extra region and zeroes it:
            /// 0x1000 four-byte ints, exactly 0x4000 bytes. The getter then builds the mask if one
            /// is armed.
            /// </summary>
            internal unsafe byte* OpacityMaskBuffer
            {
                get
                {
                    if (this.buffer == null)
                    {
                        this.buffer = (byte*)(void*)Platform.MemoryManager.VirtualAllocAndLockWrap(cacheBufferSize + 0x4000, StringTable.Lookup(54172));
                        if (cachedBufferStart == null)
                        {
                            cachedBufferStart = this.buffer + cacheBufferSize;
                            int* pixel = (int*)cachedBufferStart;
                            for (int i = 0; i < 0x1000; i++)
                            {
                                // Writes only nonzero ints, leaving the whole region zero.
                                if (*pixel != 0)
                                {
                                    *pixel = 0;
                                }
                                pixel++;
                            }
                        }
                    }
                    this.CreateOpacityMask();
                    return this.buffer;
                }
            }

            internal Bitmaps.Bitbank LayerBitbank
            {
                get
                {
                    return this.Layer.PlateBitbank;
                }
            }

            /// <summary>
            /// A null airport returns the chart unchanged; otherwise the airport is assigned onto
            /// the chart itself. Only charts whose first filename ends with a given suffix are read
            /// further.
            /// </summary>
            private FileSet FindMatchingPlate(FileSet chart, Airport.Header airport)
            {
                if (airport.IsNull)
                {
                    return chart;
                }
                FileSet match = chart;
                chart.Airport = airport;
                if ((chart.Filenames == null) || (chart.Filenames.Count <= 0) || !chart.Filenames[0].Filename.ToUpper().EndsWith(StringTable.Lookup(54250)))
                {
                    return match;
                }

                byte[] data;
                MemoryStream file = chart.CondoFile.GetFile(chart.Filenames[0].Filename, out data);
                // Decodes only as many bytes as the stream reports as ASCII, then strips three
                // strings from the text.
                int length = Convert.ToInt32(file.Length);
                string text = Encoding.ASCII.GetString(data, 0, length).Replace(StringTable.Lookup(54257), "").Replace(StringTable.Lookup(35801), "").Replace(StringTable.Lookup(54259), "");
                file.Close();
                file.Dispose();

                // The text before the separator is the code passed to AirportCharts; the separator
                // must be present or Substring throws.
                string code = text.Substring(0, text.IndexOf(StringTable.Lookup(54255)));
                AirportCharts charts;
                if (chart.IsDiagram)
                {
                    charts = AirportCharts.CreateDiagramsOnly(code, chart.State);
                }
                else
                {
                    charts = AirportCharts.Create(code, chart.State);
                }

                // The first candidate whose first filename starts with the full stripped text,
                // ignoring case, wins and its filenames are copied onto the chart. Without a match
                // the chart itself is returned.
                foreach (FileSet candidate in charts.AllCharts)
                {
                    if ((candidate.Filenames != null) && (candidate.Filenames.Count > 0) && candidate.Filenames[0].Filename.ToLower().StartsWith(text.ToLower()))
                    {
                        match = candidate;
                        chart.Filenames = candidate.Filenames;
                        break;
                    }
                }
                return match;
            }

            /// <summary>
            /// Only the plate overlay layer keeps peers. The list is kept when its charts are of
            /// the same plural class and the same airport. Otherwise it is refilled with that
            /// airport's charts of the same ChartType, and stays empty when there are none.
            /// </summary>
            public void LoadPeers(FileSet chart)
            {
                if (this.Layer != GeorefPlateLayer.PlateOverlay)
                {
                    return;
                }
                ChartList list = this.PeerPlates;
                if ((list.Count > 0) && (list[0].ChartClassNamePlural != chart.ChartClassNamePlural))
                {
                    list.Clear();
                }
                if ((list.Count != 0) && ((string)list[0].Airport.AirportCode == (string)chart.Airport.AirportCode))
                {
                    return;
                }
                list.Clear();
                ChartList peers = AirportCharts.Create(chart.AirportCode, chart.State).GetListByType(chart.ChartType);
                if (peers != null)
                {
                    foreach (FileSet peer in peers)
                    {
                        list.Add(peer);
                    }
                }
            }
        }
    }
}
