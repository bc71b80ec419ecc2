using System.Collections;
using System.Collections.Generic;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class Controller
        {
            /// <summary>
            /// One chart load for ResolveChart, run under LockTarget: finds the airport's own copy
            /// of the chart, loads its peers and the current page's image into the layer.
            /// targetChart ends as the chart shown, or null when its image could not be loaded.
            /// </summary>
            private sealed class ChartRequestState
            {
                public Controller owner;
                public FileSet sourceChart;
                public FileSet targetChart;
                public Airport.Header airport;
                public bool nightMode;
                public bool resetLayer;

                internal void ApplyLoad()
                {
                    targetChart = owner.FindMatchingPlate(targetChart, airport);
                    if (targetChart.CondoFile == null || targetChart.Filenames.Count == 0)
                    {
                        targetChart = null;
                        return;
                    }
                    owner.LoadPeers(targetChart);

                    // Page is the zero-based index of the page shown.
                    int page = (targetChart.Page >= 0 && targetChart.Page < targetChart.Filenames.Count) ? targetChart.Page : 0;
                    bool colorsInverted = owner.Layer.AreColorsInverted;
                    Bitmaps.Bitbank bitbank = owner.LoadChartBitbank(targetChart.CondoFile.CondoFilename.Filename,
                        targetChart.Filenames[page].Filename, nightMode, !targetChart.HasGeorefInfoAndNotFullscreen, colorsInverted);
                    if (bitbank.IsNull)
                    {
                        targetChart = null;
                        return;
                    }
                    owner.Layer.PlateBitbank = bitbank;

                    // The layer reloads the chart when the map's night mode or its own colour
                    // inversion no longer match what the image was made with.
                    targetChart.IsNightMode = nightMode;
                    targetChart.AreColorsInverted = colorsInverted;
                }
            }

            /// <summary>
            /// The airport whose diagrams are missing; the notice is shown on the next tick, and
            /// only when not in flight. AppState.IsRunning (set by the caller) is cleared after.
            /// </summary>
            private sealed class DiagramRequestState
            {
                public Airport.Header airportHeader;

                internal void ShowNotInFlightDialog()
                {
                    try
                    {
                        if (FlightPhaseManager.Instance.IsInFlight)
                        {
                            return;
                        }
                        Charts.Menu.NotifyUserOfMissingCharts(AirportCharts.CreateDiagramsOnly((string)airportHeader.AirportCode, airportHeader.State));
                    }
                    finally
                    {
                        AppState.IsRunning = false;
                    }
                }
            }

            /// <summary>The plate to fit to the screen after the next map render.</summary>
            private sealed class FitPlateClosure
            {
                public FileSet plate;

                internal void FitPlate()
                {
                    FitFullScreenPlateToScreen(plate);
                }
            }

            /// <summary>
            /// The plates pinned to the active flight plan, read afresh on each enumeration.
            /// </summary>
            private sealed class PinnedPlatesEnumerator : IEnumerable<FileSet>
            {
                /// <summary>The argument is the start state of the callers' iterator form (-2: not yet
                /// enumerated); every enumeration starts afresh.</summary>
                public PinnedPlatesEnumerator(int state)
                {
                }

                public IEnumerator<FileSet> GetEnumerator()
                {
                    FlightPlan plan = AppState.ActiveFlightPlan;
                    if (plan == null)
                    {
                        yield break;
                    }
                    foreach (FileSet plate in plan.PinnedPlates)
                    {
                        yield return plate;
                    }
                }

                IEnumerator IEnumerable.GetEnumerator()
                {
                    return GetEnumerator();
                }
            }

            public partial class PlateSetData
            {
                /// <summary>
                /// The plates of the given pairs, in order; unset pairs and pairs whose plate
                /// cannot be built are left out.
                /// </summary>
                private sealed class PlateFileEnumerator : IEnumerable<FileSet>
                {
                    public PlateDataPair[] pairs;
                    /// <summary>The argument is the start state of the callers' iterator form (-2: not yet
                    /// enumerated); every enumeration starts afresh.</summary>
                    public PlateFileEnumerator(int state)
                    {
                    }

                    public IEnumerator<FileSet> GetEnumerator()
                    {
                        foreach (PlateDataPair pair in pairs)
                        {
                            if (pair == null)
                            {
                                continue;
                            }
                            FileSet plate = pair.Plate;
                            if (plate != null)
                            {
                                yield return plate;
                            }
                        }
                    }

                    IEnumerator IEnumerable.GetEnumerator()
                    {
                        return GetEnumerator();
                    }
                }
            }
        }
    }
}
