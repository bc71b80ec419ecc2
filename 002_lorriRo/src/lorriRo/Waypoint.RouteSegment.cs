/*
 * Describes one leg of the route that ends at NextWaypoint, with a fixed start and end location
 * and altitude, a rise, a length, an expected duration and the fuel burned. All of these are set
 * once at construction and cannot change afterwards. The shorter constructor passes the default
 * segment type to a fuller overload. The segment type is the only mutable state, and only code in
 * the same assembly can set it.
 */
namespace lorriRo
{
    public partial class Waypoint
    {
        public partial class RouteSegment
        {
            public readonly Waypoint NextWaypoint;
            public readonly Altitude StartAltitude, EndAltitude;
            public readonly Distance DistanceFromPrevWaypoint;
            public readonly Distance AltitudeRisePerKFeet;   // Use so it's easier to tell if it's lateral, ascent or descent
            public readonly Altitude AltitudeRiseFPM;
            public readonly bool IsRampSteeperThanProfile;   // If the ramp is steeper than the changeRateFPM in the aircraft profile
            public readonly Coordinate StartLocation, EndLocation;
            public readonly Distance Length;
            public readonly Time ExpectedDuration;
            public readonly float FuelBurned;
            public readonly bool IsTakeOffOrLanding;
            public readonly bool IsPartOfTakeOffOrLanding;

            /// <summary>
            /// Segment type
            /// </summary>
            private AltitudeSegmentType SegmentType;

            /// <summary>
            /// The previous waypoint is not stored. It is read from NextWaypoint on every access,
            /// so NextWaypoint must be non-null.
            /// </summary>
            public Waypoint PreviousWaypoint => NextWaypoint.PreviousWaypoint;

            public override string ToString()
            {
                // Joins string-table fragments with the field values. PreviousWaypoint is
                // dereferenced here, so the segment needs a previous waypoint before it can be
                // printed.
                return string.Concat(new object[]
                {
                    StringTable.Lookup(15400), Type, StringTable.Lookup(15405), PreviousWaypoint.UserIndex,
                    StringTable.Lookup(34939), DistanceFromPrevWaypoint, StringTable.Lookup(36245), StartLocation,
                    StringTable.Lookup(12452), StartAltitude, StringTable.Lookup(15409), EndLocation,
                    StringTable.Lookup(12452), EndAltitude, StringTable.Lookup(15409), Length, StringTable.Lookup(36853)
                });
            }

            /// <summary>
            /// Create new route segment
            /// </summary>
            /// <param name="nextWaypoint"></param>
            /// <param name="startLocation"></param>
            /// <param name="startAltitude"></param>
            /// <param name="distFromPrevWaypoint"></param>
            /// <param name="endLocation"></param>
            /// <param name="endAltitude"></param>
            public RouteSegment(Waypoint nextWaypoint, Coordinate startLocation, Altitude startAltitude, Distance distFromPrevWaypoint,
                Coordinate endLocation, Altitude endAltitude, bool isTakeOffOrLanding, bool isPartOfTakeOffOrLanding) : 
                this(nextWaypoint, startLocation, startAltitude, distFromPrevWaypoint, endLocation, endAltitude, isTakeOffOrLanding, isPartOfTakeOffOrLanding, default(AltitudeSegmentType))
            {
            }

            /// <summary>
            /// Level only when _QuarterFeet is exactly zero. Any nonzero rise, however small, makes
            /// the segment a climb or a descent.
            /// </summary>
            public bool IsLevel => AltitudeRisePerKFeet._QuarterFeet == 0;

            /// <summary>
            /// Read by ToString. Unlike the readonly fields, it can be reassigned after
            /// construction by code in the same assembly.
            /// </summary>
            public AltitudeSegmentType Type
            {
                get => SegmentType;
                internal set => SegmentType = value;
            }
        }
    }
}
