/*
 * Tracks which airport diagram and plates to show on a map, and turns chart images into raw pixel
 * buffers. A static constructor sets up shared state: last plates viewed per airport, diagram
 * scales, visibility, and two themed border pens. UpdateAirportDiagram finds the airport nearest
 * the map centre, decides whether the diagram layer is visible, and may call SetDiagramChart.
 * SetDiagramChart either shows that airport's first georeferenced diagram or clears the current
 * chart. LoadChartBitbank decodes an image through LoadFromCondoFile, frames it, filters and tints
 * it, and copies the pixels into a locked allocation. PlateSetData keeps one departure, approach
 * and STAR plate per airport and matches stored data lines back to plates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class Controller
        {
            /// <summary>
            /// Runs once before first use of Controller; every shared collection starts empty and
            /// the default chart starts null.
            /// </summary>
            static Controller()
            {
                LastChartViewedPerAirport =
                    new Dictionary<NavDB.StaticString, PlateSetData>();
                expiryNoticeKeys =
                    new lorriRo.Data.iHashSet<string>();
                InitialDiagramScales =
                    new Dictionary<uint, int>();
                DiagramScales =
                    new Dictionary<uint, int>();
                airportDiagramVisibility =
                    new Dictionary<string, bool>();
                FullscreenAirportDiagramsShown =
                    new List<NavDB.StaticString>();
                defaultChart =
                    null;
                // 1,048,576 − 16,384 = 1,032,192; RestoreSavedPixels compares width × height
                // against this limit.
                cacheBufferSize =
                    1024 * 1024 - 16384;
                // Pen used for the border of fullscreen maps; each pen pairs two colors through
                // iColor and is 4 units wide.
                greenPen =
                    new ThemedPen(new iColor(iColors.Green_Brighter2, iColors.Green), 4.0f);
                // Despite its name this is the border pen for non-fullscreen diagrams, chosen in
                // LoadChartBitbank.
                diagramRenderCache =
                    new ThemedPen(new iColor(iColors.Red, iColors.Red_Dark), 4.0f);
            }

            /// <summary>
            /// Packs the arguments into a ChartRequestState and runs its ApplyLoad under the lock
            /// on LockTarget. The caller receives whatever targetChart holds after that call.
            /// </summary>
            private FileSet ResolveChart(FileSet chart, Airport.Header airport, bool nightMode, bool resetLayer)
            {
                var state =
                    new ChartRequestState();
                state.owner = this;
                state.sourceChart = chart;
                state.airport = airport;
                state.nightMode = nightMode;
                state.resetLayer = resetLayer;
                EnsureChartFromFlightPlan(state.sourceChart);
                // Seeded with the source chart before the locked call, so the source chart is
                // returned unless ApplyLoad replaces it.
                state.targetChart = state.sourceChart;
                Lock.Execute(LockTarget, StringTable.Lookup(54261), new System.Action(state.ApplyLoad));
                return state.targetChart;
            }

            /// <summary>
            /// Treats width × height as a byte count. For example, 1000 × 1000 = 1,000,000 is
            /// within 1,032,192, so the filter flag is cleared and the copy loop runs. 1100 × 1000
            /// = 1,100,000 exceeds the limit, so the flag is set and nothing is copied.
            /// </summary>
            private unsafe void RestoreSavedPixels(int width, int height)
            {
                var totalBytes =
                    width * height;
                if (totalBytes > cacheBufferSize)
                {
                    // LoadChartBitbank filters only while this flag is false, so setting it here
                    // makes later loads skip ApplyPixelFilter.
                    PixelFilterEnabled = true;
                    return;
                }
                PixelFilterEnabled = false;
                byte* p =
                    OpacityMaskBuffer;
                // Steps in 16,384-byte chunks, and every pass copies a full chunk. 1,000,000 bytes
                // takes 62 passes, since 61 × 16,384 = 999,424 leaves 576 bytes.
                while (totalBytes > 0)
                {
                    Platform.Instance.MemoryCopy((System.IntPtr)p, (System.IntPtr)cachedBufferStart, 16384u);
                    p += 16384;
                    totalBytes -= 16384;
                }
            }

            /// <summary>
            /// Passes the locked pixel pointer and size straight to SetOpacityMaskBuffer.
            /// </summary>
            private unsafe void ApplyPixelFilter(System.IntPtr bits, int width, int height)
            {
                SetOpacityMaskBuffer(bits, width, height);
            }

            /// <summary>
            /// Redraws the decoded chart into a new bitmap and applies the filter and tint. It then
            /// draws a coloured frame and copies the pixels into a platform allocation described by
            /// the returned Bitbank. A default Bitbank is returned when the image is missing or
            /// empty, or when the final copy throws.
            /// </summary>
            private unsafe Bitmaps.Bitbank LoadChartBitbank(string condoFilename, string filename, bool invert, bool fullscreenMap,
                bool awaiting)
            {
                Log.Info(StringTable.Lookup(54223), invert, awaiting, filename, condoFilename);
                ThemedPen paramsValue;
                // Fullscreen maps get the green pen; everything else gets diagramRenderCache.
                if (fullscreenMap)
                    paramsValue = greenPen;
                else
                    paramsValue = diagramRenderCache;
                var bitmap = LoadFromCondoFile(condoFilename, filename);
                // A null bitmap or one with no rows cannot be drawn, so the load is abandoned
                // here.
                if (bitmap == null || bitmap.Height <= 0)
                {
                    Log.Warn(StringTable.Lookup(53861), condoFilename, filename, bitmap);
                    return default(Bitmaps.Bitbank);
                }
                // Created in Bitmaps.PixelFormat so the later LockBits calls, which ask for that
                // same format, match the bitmap.
                Bitmap converted =
                    Bitmaps.Create(filename + StringTable.Lookup(53766), bitmap.Width, bitmap.Height, Bitmaps.PixelFormat);
                // Half the pen width, rounded, insets the frame so a wide line stays inside the
                // image: 4.0 × 0.5 = 2.
                var necessaryWidth =
                    (int) System.Math.Round(paramsValue.Width * 0.5f);

                // Five points trace the frame as one polyline. For a 200 × 100 image with inset 2
                // they are (0,2), (198,2), (198,98), (2,98), (2,0).
                var array =
                    new Point[5];

                var point =
                    new System.Drawing.Point(necessaryWidth, necessaryWidth);

                var newPoint =
                    new System.Drawing.Point(converted.Width - necessaryWidth, converted.Height - necessaryWidth);

                array[0] = point;
                // Moving the first point to x = 0, and the last point to y = 0 below, runs the
                // open ends out to the image edges so the top-left corner is covered.
                array[0].X = 0;
                array[1].X = newPoint.X;
                array[1].Y = point.Y;
                array[2] = newPoint;
                array[3].X = point.X;
                array[3].Y = newPoint.Y;
                point.Y = 0;
                array[4] = point;

                // Scales the source to fill the new bitmap, then draws a thin black outline before
                // any pixel filtering.
                using (var graphics = Graphics.FromImage(converted))
                {
                    graphics.DrawImage(bitmap, 0, 0, converted.Width, converted.Height);
                    graphics.DrawLines((Pen) MapStyleCatalog.BlackPen1, array);
                    graphics.Flush();
                }

                // Locked read-write because the filter and tint routines change the pixels in
                // place; the finally block unlocks even if one of them throws.
                var bitmapData =
                    converted.LockBits(
                        new Rectangle(0, 0, converted.Width, converted.Height),
                        ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                try
                {
                    var ptr =
                        bitmapData.Scan0;
                    var pixels =
                        (System.IntPtr)ptr.ToPointer();
                    if (!PixelFilterEnabled)
                    {
                        ApplyPixelFilter(pixels, bitmapData.Width, bitmapData.Height);
                    }
                    // awaiting takes priority: InvertColors2 gets the invert flag. Otherwise
                    // invert alone darkens the image by half, and with neither flag set the pixels
                    // stay as they are.
                    if (awaiting)
                    {
                        ImageUtility.InvertColors2(bitmapData, invert);
                    }
                    else if (invert)
                    {
                        ImageUtility.DarkenBitmap50(bitmapData);
                    }
                }
                finally
                {
                    converted.UnlockBits(bitmapData);
                }

                // The frame is drawn after the pixel work, so it is not inverted or darkened. The
                // black 1-wide line is drawn over the coloured pen along the same path.
                if (paramsValue.Width > 0f)
                {
                    using (var convertedGraphics = Graphics.FromImage(converted))
                    {
                        convertedGraphics.DrawLines((Pen) paramsValue, array);
                        convertedGraphics.DrawLines((Pen) MapStyleCatalog.BlackPen1, array);
                    }
                }

                // Byte size of the whole image, from width, height and the bytes per pixel of the
                // shared format.
                var length =
                    converted.Width * converted.Height * Bitmaps.PixelFormatByteSize;
                // The returned Bitbank keeps this allocation as pBits.
                var buffer =
                    Platform.MemoryManager.VirtualAllocAndLockWrap(length, StringTable.Lookup(53777));
                BitmapData convertedData =
                    null;
                try
                {
                    convertedData = converted.LockBits(new Rectangle(0, 0, converted.Width, converted.Height),
                        ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                    Platform.Instance.MemoryCopy(buffer, convertedData.Scan0,
                        (uint) length);
                    // Pitch comes from the locked stride, so readers step rows by the stride the
                    // bitmap reports.
                    return new Bitmaps.Bitbank
                    {
                        Height = converted.Height,
                        pBits = buffer,
                        Pitch = convertedData.Stride,
                        BitsPerPixel = Bitmaps.PixelFormatBitSize,
                        Width = converted.Width,
                    };
                }
                catch (Exception exception)
                {
                    // Logged with the same message as a failed decode, and the caller gets an
                    // empty Bitbank.
                    Log.Error(StringTable.Lookup(53861),
                        condoFilename, filename, exception);
                    return default(Bitmaps.Bitbank);
                }
                finally
                {
                    // convertedData stays null if LockBits itself threw, and there is nothing to
                    // unlock then.
                    if (convertedData != null)
                        converted.UnlockBits(convertedData);
                }
            }

            /// <summary>
            /// Opens a searchable index named by the archive path's directory and file name. It
            /// returns null if the index cannot be created, otherwise decodes the named entry into
            /// a bitmap. The index and the entry stream are both disposed before the method
            /// returns.
            /// </summary>
            public Bitmap LoadFromCondoFile(string condoFilename, string filename)
            {
                var fileInfo =
                    new System.IO.FileInfo(condoFilename);
                using (var condoFile = CondoFile.SearchableIndex.Create(fileInfo.DirectoryName, fileInfo.Name))
                {
                    if (condoFile == null)
                    {
                        return null;
                    }
                    byte[] fileData;
                    using (var fileStream = condoFile.GetFile(filename, out fileData))
                    {
                        return Bitmaps.Create(filename, fileStream, false);
                    }
                }
            }

            /// <summary>
            /// Keeps the diagram layer in step with the map by working from the airport closest to
            /// the centre.
            /// </summary>
            internal void UpdateAirportDiagram(Map map, bool centerMap)
            {
                var airportClosestToCenter =
                    map.GetAirportClosestToCenter(airportDetails, Layer.IsShowingGeoAptDiagram);
                // When centring, an airport whose diagram is recorded as not showing stops the
                // update early and leaves visibility as it was.
                if (centerMap)
                {
                    bool isShowing;
                    if (GetAirportDiagramShowing(airportClosestToCenter.AirportCode.StringValue, out isShowing) &&
                        !isShowing)
                    {
                        return;
                    }
                }
                // No airport near the centre means no diagram.
                if (airportClosestToCenter.IsNull)
                {
                    Layer.IsChartVisible = false;
                    return;
                }
                // In non-georeferenced plate mode, a selected plate takes the screen instead of
                // the diagram.
                if (AppState.Map.MapModeType == AviationMap.ModeType.NonGeorefPlates &&
                    PlateOverlay.Layer.IsPlateSelected)
                {
                    Layer.IsChartVisible = false;
                    return;
                }
                // A chart that belongs to a different airport than the one now nearest the centre
                // is dropped.
                if (CurrentChart != null &&
                    (string) CurrentChart.Airport.AirportCode != (string) airportClosestToCenter.AirportCode)
                {
                    CurrentChart = null;
                }
                // Clearing the last code forces the reload branch below when the airport has a
                // diagram but nothing is loaded.
                if (airportDetails != null && airportDetails.HasDiagram && CurrentChart == null)
                {
                    LastAirportCode =
                        NavDB.StaticString.Empty;
                }
                // Reloads on an airport change or a pending map refresh; the flag is reset so a
                // refresh triggers only one reload.
                if ((string) airportClosestToCenter.AirportCode != (string) LastAirportCode ||
                    Charts.GeorefPlateLayer.MapRefreshPending)
                {
                    Charts.GeorefPlateLayer.MapRefreshPending =
                        false;
                    LastAirportCode =
                        airportClosestToCenter.AirportCode;
                    airportDetails =
                        airportClosestToCenter.MoreInfo;
                    if (CurrentChart == null ||
                        (string) CurrentChart.Airport.AirportCode != (string) LastAirportCode)
                    {
                        var airportDiagram =
                            airportClosestToCenter.MoreInfo.GetAirportDiagram();
                        // Only georeferenced diagrams are loaded inline here, and only when
                        // diagrams do not default to fullscreen.
                        if (airportDiagram != null && airportDiagram.HasGeorefInfo &&
                            !Charts.FileSet.DefaultDiagramsToFullscreen)
                        {
                            SetDiagramChart(airportClosestToCenter, false);
                        }
                    }
                }
                // In non-georeferenced mode the layer is shown without the size check.
                if (AppState.Map.MapModeType == AviationMap.ModeType.NonGeorefPlates)
                {
                    Layer.IsChartVisible = true;
                    return;
                }
                // The diagram is shown when its diameter exceeds the map's minimum, or at any zoom
                // level below 8.
                Layer.IsChartVisible =
                    airportDetails.DiagramDiameter.Value.Feet > map.MapInfo.MinimumAirportDiagramDiameterToShow.Feet ||
                    map.MapInfo.ZoomLevel < 8;
                // A loaded chart that lacks georeferencing or is fullscreen cannot be overlaid, so
                // it is hidden and cleared.
                if (CurrentChart != null && !CurrentChart.HasGeorefInfoAndNotFullscreen)
                {
                    Layer.IsChartVisible =
                        false;
                    CurrentChart =
                        null;
                }
            }

            /// <summary>
            /// Only the first diagram in the set is considered. Unless it is georeferenced and
            /// shown, the layer is hidden and the current chart and last airport code are cleared.
            /// </summary>
            public void SetDiagramChart(Airport.Header airport, bool centerMap)
            {
                var state =
                    new DiagramRequestState();
                state.airportHeader = airport;
                if (state.airportHeader.IsNull)
                {
                    CurrentChart = (null);
                    return;
                }
                var charts =
                    AirportCharts.CreateDiagramsOnly((string) state.airportHeader.AirportCode, state.airportHeader.State);
                // The else branch handles airports whose diagrams are missing, and notifies at
                // most once per airport code.
                if (charts.AirportDiagrams.Count > 0)
                {
                    FileSet airportDiagram =
                        charts.AirportDiagrams[0];
                    if (airportDiagram.HasGeorefInfo)
                    {
                        ShowChart(airportDiagram, centerMap);
                        return;
                    }
                }
                else if (charts.AreDiagramsMissing &&
                         !missingDiagramAirports.Contains(state.airportHeader.AirportCode) &&
                         !AppState.IsRunning)
                {
                    // Setting IsRunning before queuing stops a second notice being queued while
                    // this one is pending, and the dialog opens on the next tick.
                    AppState.IsRunning =
                        true;
                    missingDiagramAirports.Add(state.airportHeader.AirportCode);
                    Platform.Instance.ExecuteOnNextTick(new System.Action(state.ShowNotInFlightDialog));
                }
                // Reached when there is no georeferenced diagram, whether or not a notice was
                // queued.
                Layer.IsChartVisible =
                    false;
                LastAirportCode =
                    NavDB.StaticString.Empty;
                CurrentChart =
                    null;
            }

            public partial class PlateSetData
            {
                /// <summary>
                /// Airport these plates belong to; SetPlate compares it with the active flight
                /// plan.
                /// </summary>
                public readonly NavDB.StaticString AirportCode;
                public PlateDataPair Departure;
                public PlateDataPair Approach;
                public PlateDataPair STAR;
                private FileSet mostRecentCache;
                /// <summary>
                /// Lazily caches the first plate yielded by Plates. It stays null and is retried on
                /// the next read while no plate is set, and SetPlate replaces it directly.
                /// </summary>
                public FileSet MostRecent
                {
                    get
                    {
                        if (mostRecentCache == null)
                        {
                            var list =
                                new List<FileSet>(Plates);
                            if (list.Count > 0)
                            {
                                mostRecentCache = list[0];
                            }
                        }
                        return mostRecentCache;
                    }
                }
                public PlateSetData(NavDB.StaticString airportCode)
                {
                    AirportCode = airportCode;
                }
                /// <summary>
                /// True when at least one of the approach, departure or STAR pairs is set.
                /// </summary>
                public bool HasContent()
                {
                    switch (Approach != null ? 1 : 0)
                    {
                        case 0:
                            {
                                if (Departure == null)
                                {
                                    return STAR != null;
                                }
                                return true;
                            }
                        default:
                            {
                                return true;
                            }
                    }
                }
                /// <summary>
                /// Builds a prefix from the plate's airport code and display name and checks it
                /// only against the stored pair for the plate's chart type. It returns false for
                /// other chart types or when that pair or its data is null.
                /// </summary>
                public bool ContainsPlate(FileSet plate)
                {
                    var text =
                        StringTable.Lookup(53855) + plate.AirportCode + StringTable.Lookup(43006) + plate.NiceName +
                        StringTable.Lookup(43006);
                    var plateDataPair = GetPairForType(plate.ChartType);
                    switch (plateDataPair == null ? 1 : 0)
                    {
                        case 0:
                            {
                                switch (plateDataPair.Data != null ? 1 : 0)
                                {
                                    case 0:
                                        break;
                                    case 1:
                                        return plateDataPair.Data.StartsWith(text);
                                }
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                    return false;
                }
                /// <summary>
                /// Chart types other than STAR, approach and departure have no slot and give null.
                /// </summary>
                private PlateDataPair GetPairForType(Charts.Type type)
                {
                    if (type == Charts.Type.STAR)
                    {
                        return STAR;
                    }
                    if (type == Charts.Type.Approach)
                    {
                        return Approach;
                    }
                    if (type == Charts.Type.Departure)
                    {
                        return Departure;
                    }
                    return null;
                }
                /// <summary>
                /// A null plate is ignored; otherwise its own chart type chooses the slot.
                /// </summary>
                public void SetPlate(FileSet plate)
                {
                    switch (plate != null ? 1 : 0)
                    {
                        case 0:
                            break;
                        case 1:
                            SetPlate(plate.ChartType, plate);
                            break;
                    }
                }
                /// <summary>
                /// Stores the new pair by type and always makes the plate the most recent, even for
                /// a type with no slot. If the active flight plan includes this airport, its plates
                /// are marked dirty and a save is queued for the next tick.
                /// </summary>
                public void SetPlate(Charts.Type chartType, FileSet plate)
                {
                    var value =
                        PlateDataPair.Create(plate);
                    mostRecentCache = plate;
                    switch (chartType)
                    {
                        case Charts.Type.STAR:
                            STAR = value;
                            break;
                        default:
                            switch (chartType)
                            {
                                case Charts.Type.Approach:
                                    Approach = value;
                                    break;
                                default:
                                    switch (chartType)
                                    {
                                        case Charts.Type.Departure:
                                            Departure = value;
                                            break;
                                    }
                                    break;
                            }
                            break;
                    }
                    if (AppState.ActiveFlightPlan != null &&
                        AppState.ActiveFlightPlan.ContainsAirport(AirportCode))
                    {
                        FlightPlan.SetPlatesDirty(StringTable.Lookup(53924), AppState.ActiveFlightPlan);
                        Platform.Instance.ExecuteOnNextTick(new System.Action(AppState.ActiveFlightPlan.SaveActive));
                    }
                }
                /// <summary>
                /// Leaves plate untouched when nothing matches. Pairs are searched as approach,
                /// departure, then STAR, and the first match wins.
                /// </summary>
                public void FindMatch(string dataLine, ref FileSet plate)
                {
                    var fileSet =
                        FindPlateInPairs(dataLine, new PlateDataPair[]
                        {
                            Approach,
                            Departure,
                            STAR
                        });
                    switch (fileSet != null ? 1 : 0)
                    {
                        case 0:
                            break;
                        case 1:
                            plate = fileSet;
                            break;
                    }
                }
                /// <summary>
                /// Lines under 10 characters are rejected. A marker found beyond index 1 cuts the
                /// line there, and the rest is matched as a prefix of each pair's data.
                /// </summary>
                private FileSet FindPlateInPairs(string dataLine, params PlateDataPair[] pairs)
                {
                    if (dataLine.Length < 10)
                    {
                        return null;
                    }
                    var markerIndex =
                        dataLine.IndexOf(StringTable.Lookup(53938));
                    if (markerIndex > 1)
                    {
                        dataLine =
                            dataLine.Substring(0, markerIndex);
                    }
                    for (var index = 0; index < pairs.Length; index++)
                    {
                        var plateDataPair =
                            pairs[index];
                        if (plateDataPair == null)
                        {
                            continue;
                        }
                        if (plateDataPair.Data.StartsWith(dataLine))
                        {
                            return plateDataPair.Plate;
                        }
                    }
                    return null;
                }
                /// <summary>
                /// Pairs are handed to the enumerator in departure, STAR, approach order.
                /// </summary>
                public IEnumerable<FileSet> Plates
                {
                    get
                    {
                        return EnumeratePlates(Departure, STAR, Approach);
                    }
                }
                private IEnumerable<FileSet> EnumeratePlates(params PlateDataPair[] pairs)
                {
                    return new PlateFileEnumerator(-2) { pairs = pairs };
                }
                public partial class PlateDataPair
                {
                    /// <summary>
                    /// Text that ContainsPlate and FindPlateInPairs match against by prefix.
                    /// </summary>
                    public readonly string Data;
                    private FileSet fileSet;
                }
            }
        }
    }
}
