/*
 * Pairs a distance with a bearing, given directly or computed from two coordinates by
 * Utilities.Geo.FindDistanceCourse. Null and validity checks look only at the distance.
 */
using OpenTK;
using System.Linq;

namespace lorriRo
{
    public struct DistanceBearing
    {
        private Angle _bearing;
        public Angle Bearing
        {
            get { return _bearing; }
        }

        private Distance _distance;
        public Distance Distance
        {
            get { return _distance; }
        }

        public static bool MagneticBearings = false;

        public bool IsNull { get { return _distance.IsNull; } }
        public bool IsValid { get { return _distance.IsValid; } }
        public static DistanceBearing Null = new DistanceBearing(Distance.Null, Angle.Null);

        public DistanceBearing(Coordinate fromPoint, Coordinate toPoint)
        {
            // Both out parameters assign the struct's two fields, which this constructor must do
            // before it returns.
            Utilities.Geo.FindDistanceCourse(fromPoint, toPoint, out _distance, out _bearing);
        }

        public override string ToString()
        {
            // A string-table entry separates the distance text from the bearing text.
            return Distance + StringTable.Lookup(47853) + Bearing;
        }
        public DistanceBearing(Distance dist, Angle bearing)
        {
            _distance = dist;
            _bearing = bearing;
        }
    }
}
