using System;

namespace lorriRo
{

    public partial class Waypoint
    {

        /// <summary>
        /// State of one elevation sampling pass along the leg to the next waypoint
        /// </summary>
        private sealed class ElevationProfile
        {
            public Waypoint owner;
            public short[] elevations;
            public int lastIndex;
            public int sampleIndex;
            public double lerpStep;
            public double lerpStart;
            public Coordinate stepCoordinate;
            public Coordinate currentCoordinate;
            public lorriRo.Elevations.ElevationMap elevationMap;

            /// <summary>
            /// Walks the path like the fallback loop of GetElevationProfile, reading each sample
            /// from the elevation map. Runs under the map's DataLock.
            /// </summary>
            internal void SampleElevations()
            {
                while (sampleIndex <= lastIndex)
                {
                    if ((sampleIndex % 16) == 0)
                    {
                        Coordinate nextRef = owner.FindPathPointFromLerp(lerpStart + (16 * lerpStep));

                        stepCoordinate = nextRef - currentCoordinate;
                        stepCoordinate.Latitude.BaseUnits >>= 4;
                        stepCoordinate.Longitude.BaseUnits >>= 4;
                    }

                    elevations[sampleIndex] = elevationMap.GetElevation_NoLock_16(currentCoordinate).FeetShort;
                    currentCoordinate = currentCoordinate + stepCoordinate;
                    lerpStart += lerpStep;
                    sampleIndex++;
                }
            }
        }
    }
}
