namespace lorriRo
{
    public partial struct Coordinate
    {
        /// <summary>
        /// The point at the given distance and bearing from this one (Utilities.Geo's fast local
        /// step).
        /// </summary>
        public Coordinate FindCoordinateAtDistanceAndBearing(Distance distance, Angle bearing)
        {
            return Utilities.Geo.FindCoordinateAtDistanceAndBearing(this, distance, bearing);
        }

        /// <summary>
        /// Great-circle distance over the ground to another point.
        /// </summary>
        public Distance GroundDistanceTo(Coordinate other)
        {
            return Utilities.Geo.FindDistance(this, other, true);
        }

        public partial struct CoarseCoordinate
        {
            /// <summary>
            /// One int per whole-minute cell: latitude minutes in the high half, longitude minutes
            /// in the low half, so equal cells hash equal and neighbours differ.
            /// </summary>
            public int Hash
            {
                get { return (LtMinutes << 16) | (ushort)LgMinutes; }
            }
        }
    }
}
