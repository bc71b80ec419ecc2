using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    /// <summary>
    /// A latitude/longitude bounding box from MinCoordinate (south-west corner) to MaxCoordinate
    /// (north-east corner), both inclusive, in the base units of Coordinate1. The default value (both
    /// corners zero, as Coordinate.Null) is Null: an empty box that ExtendIfNeeded grows from the
    /// first point.
    /// Not Elevations.GeoRect, the radians box that converts from this one.
    /// </summary>
    [Serializable]
    public struct GeoRectangle
    {
        /// <summary>
        /// Which sides of the box a coordinate lies beyond (see ContainsCoord). Two points that
        /// share a flag lie beyond the same side, so a line between them cannot cross the box.
        /// </summary>
        [Flags]
        public enum OutOfBoundsFlags
        {
            _None = 0,
            West = 1,
            East = 2,
            South = 4,
            North = 8
        }

        public Coordinate MinCoordinate;
        public Coordinate MaxCoordinate;

        /// <summary>
        /// The empty box: the default value, both corners zero like Coordinate.Null. A new
        /// GeoRectangle() is Null, and ExtendIfNeeded takes the first point as it is.
        /// </summary>
        public static readonly GeoRectangle Null = new GeoRectangle();

        /// <summary>
        /// The whole earth, -90..90 latitude and -180..180 longitude.
        /// </summary>
        public static readonly GeoRectangle FullBoundingArea = new GeoRectangle
        {
            MinCoordinate = new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(-Coordinate1.BaseUnitsPer90Degrees), Coordinate1.FromBaseUnits_DontNormalize(-Coordinate1.BaseUnitsPer180Degrees)),
            MaxCoordinate = new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(Coordinate1.BaseUnitsPer90Degrees), Coordinate1.FromBaseUnits_DontNormalize(Coordinate1.BaseUnitsPer180Degrees))
        };

        /// <summary>
        /// The box spanned by two corners, given in any order.
        /// </summary>
        public GeoRectangle(Coordinate corner1, Coordinate corner2)
        {
            MinCoordinate = Point(
                Math.Min(corner1.Latitude.BaseUnits, corner2.Latitude.BaseUnits),
                Math.Min(corner1.Longitude.BaseUnits, corner2.Longitude.BaseUnits));
            MaxCoordinate = Point(
                Math.Max(corner1.Latitude.BaseUnits, corner2.Latitude.BaseUnits),
                Math.Max(corner1.Longitude.BaseUnits, corner2.Longitude.BaseUnits));
        }

        /// <summary>
        /// The box around a center reaching the given distance north, south, east and west.
        /// </summary>
        public GeoRectangle(Coordinate center, Distance radius)
        {
            Coordinate1 latSpan = Coordinate1.FromDistanceLatitude(radius);
            Coordinate1 lonSpan = Coordinate1.FromDistanceLongitude(radius, center.Latitude);
            MinCoordinate = Point(center.Latitude.BaseUnits - latSpan.BaseUnits, center.Longitude.BaseUnits - lonSpan.BaseUnits);
            MaxCoordinate = Point(center.Latitude.BaseUnits + latSpan.BaseUnits, center.Longitude.BaseUnits + lonSpan.BaseUnits);
        }

        /// <summary>
        /// The smallest box holding all points (Null when there are none).
        /// </summary>
        public GeoRectangle(IEnumerable<Coordinate> points)
        {
            this = Null;
            if (points == null)
                return;
            foreach (Coordinate point in points)
                ExtendIfNeeded(point);
        }

        /// <summary>
        /// Corners are kept as given, not wrapped: a box may reach +180 degrees longitude.
        /// </summary>
        private static Coordinate Point(long latitudeBaseUnits, long longitudeBaseUnits)
        {
            return new Coordinate(Coordinate1.FromBaseUnits_DontNormalize((int)latitudeBaseUnits), Coordinate1.FromBaseUnits_DontNormalize((int)longitudeBaseUnits));
        }

        public static GeoRectangle FromPoints(params Coordinate[] points)
        {
            return new GeoRectangle((IEnumerable<Coordinate>)points);
        }

        public static GeoRectangle FromCenterAndSize(Coordinate center, Coordinate size)
        {
            int halfLat = size.Latitude.BaseUnits / 2;
            int halfLon = size.Longitude.BaseUnits / 2;
            return new GeoRectangle
            {
                MinCoordinate = Point(center.Latitude.BaseUnits - halfLat, center.Longitude.BaseUnits - halfLon),
                MaxCoordinate = Point(center.Latitude.BaseUnits - halfLat + size.Latitude.BaseUnits, center.Longitude.BaseUnits - halfLon + size.Longitude.BaseUnits)
            };
        }

        /// <summary>
        /// True for Null (both corners zero) and for any box whose minimum lies above its
        /// maximum.
        /// </summary>
        public bool IsNull
        {
            get
            {
                return (MinCoordinate.IsNull && MaxCoordinate.IsNull)
                    || MinCoordinate.Latitude.BaseUnits > MaxCoordinate.Latitude.BaseUnits
                    || MinCoordinate.Longitude.BaseUnits > MaxCoordinate.Longitude.BaseUnits;
            }
        }

        public bool IsZeroSize()
        {
            return MinCoordinate.Latitude.BaseUnits == MaxCoordinate.Latitude.BaseUnits
                && MinCoordinate.Longitude.BaseUnits == MaxCoordinate.Longitude.BaseUnits;
        }

        public Coordinate TopLeftPoint
        {
            get { return new Coordinate(MaxCoordinate.Latitude, MinCoordinate.Longitude); }
        }

        public Coordinate TopRightPoint
        {
            get { return MaxCoordinate; }
        }

        public Coordinate BottomLeftPoint
        {
            get { return MinCoordinate; }
        }

        public Coordinate BottomRightPoint
        {
            get { return new Coordinate(MinCoordinate.Latitude, MaxCoordinate.Longitude); }
        }

        /// <summary>
        /// Fills the four corners in ring order: bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        public void GetCorners(ref Coordinate[] corners)
        {
            if (corners == null || corners.Length < 4)
                corners = new Coordinate[4];
            corners[0] = BottomLeftPoint;
            corners[1] = TopLeftPoint;
            corners[2] = TopRightPoint;
            corners[3] = BottomRightPoint;
        }

        public Coordinate GetCenter()
        {
            return Point(
                (int)(((long)MinCoordinate.Latitude.BaseUnits + MaxCoordinate.Latitude.BaseUnits) / 2),
                (int)(((long)MinCoordinate.Longitude.BaseUnits + MaxCoordinate.Longitude.BaseUnits) / 2));
        }

        /// <summary>
        /// Height and width as angles, returned as a Coordinate (latitude span, longitude span).
        /// </summary>
        public Coordinate GetSize()
        {
            return new Coordinate(GetHeight(), GetWidth());
        }

        public Coordinate1 GetWidth()
        {
            return Coordinate1.FromBaseUnits_DontNormalize(MaxCoordinate.Longitude.BaseUnits - MinCoordinate.Longitude.BaseUnits);
        }

        public Coordinate1 GetHeight()
        {
            return Coordinate1.FromBaseUnits_DontNormalize(MaxCoordinate.Latitude.BaseUnits - MinCoordinate.Latitude.BaseUnits);
        }

        /// <summary>
        /// Area in squared base units (height times width), 0 for an empty box.
        /// </summary>
        public long AreaBaseUnits()
        {
            if (IsNull)
                return 0;
            return (long)GetHeight().BaseUnits * GetWidth().BaseUnits;
        }

        /// <summary>
        /// Ground distance from the south-west to the north-east corner.
        /// </summary>
        public Distance GetDiagonalLength()
        {
            return Coordinate.FindDistanceTo(MinCoordinate, MaxCoordinate);
        }

        /// <summary>
        /// Ground distances across the box's two diagonals: south-west to north-east and
        /// north-west to south-east (they differ because longitude shrinks toward the poles).
        /// </summary>
        public void GetDiagonalDistances(out Distance swToNe, out Distance nwToSe)
        {
            swToNe = Coordinate.FindDistanceTo(MinCoordinate, MaxCoordinate);
            nwToSe = Coordinate.FindDistanceTo(TopLeftPoint, BottomRightPoint);
        }

        public bool ContainsCoord(Coordinate coord)
        {
            return coord.Latitude.BaseUnits >= MinCoordinate.Latitude.BaseUnits
                && coord.Latitude.BaseUnits <= MaxCoordinate.Latitude.BaseUnits
                && coord.Longitude.BaseUnits >= MinCoordinate.Longitude.BaseUnits
                && coord.Longitude.BaseUnits <= MaxCoordinate.Longitude.BaseUnits;
        }

        /// <summary>
        /// Whether the box holds the coordinate; flags tell which sides it lies beyond.
        /// </summary>
        public bool ContainsCoord(Coordinate coord, out OutOfBoundsFlags flags)
        {
            flags = OutOfBoundsFlags._None;
            if (coord.Longitude.BaseUnits < MinCoordinate.Longitude.BaseUnits)
                flags |= OutOfBoundsFlags.West;
            else if (coord.Longitude.BaseUnits > MaxCoordinate.Longitude.BaseUnits)
                flags |= OutOfBoundsFlags.East;
            if (coord.Latitude.BaseUnits < MinCoordinate.Latitude.BaseUnits)
                flags |= OutOfBoundsFlags.South;
            else if (coord.Latitude.BaseUnits > MaxCoordinate.Latitude.BaseUnits)
                flags |= OutOfBoundsFlags.North;
            return flags == OutOfBoundsFlags._None;
        }

        /// <summary>
        /// Whether the other box lies wholly inside this one (edges may touch).
        /// </summary>
        public bool Encloses(GeoRectangle other)
        {
            return other.MinCoordinate.Latitude.BaseUnits >= MinCoordinate.Latitude.BaseUnits
                && other.MaxCoordinate.Latitude.BaseUnits <= MaxCoordinate.Latitude.BaseUnits
                && other.MinCoordinate.Longitude.BaseUnits >= MinCoordinate.Longitude.BaseUnits
                && other.MaxCoordinate.Longitude.BaseUnits <= MaxCoordinate.Longitude.BaseUnits;
        }

        public bool Contains(GeoRectangle other)
        {
            return Encloses(other);
        }

        public bool Contains(Coordinate coord)
        {
            return ContainsCoord(coord);
        }

        /// <summary>
        /// Whether the boxes share at least one point (touching edges count). Empty boxes
        /// intersect nothing.
        /// </summary>
        public bool Intersects(GeoRectangle other)
        {
            if (IsNull || other.IsNull)
                return false;
            return other.MinCoordinate.Latitude.BaseUnits <= MaxCoordinate.Latitude.BaseUnits
                && other.MaxCoordinate.Latitude.BaseUnits >= MinCoordinate.Latitude.BaseUnits
                && other.MinCoordinate.Longitude.BaseUnits <= MaxCoordinate.Longitude.BaseUnits
                && other.MaxCoordinate.Longitude.BaseUnits >= MinCoordinate.Longitude.BaseUnits;
        }

        /// <summary>
        /// The overlap of two boxes; Null when they do not intersect.
        /// </summary>
        public static GeoRectangle FindIntersection(GeoRectangle a, GeoRectangle b)
        {
            GeoRectangle result;
            FindIntersection(a, b, out result);
            return result;
        }

        public static bool FindIntersection(GeoRectangle a, GeoRectangle b, out GeoRectangle intersection)
        {
            if (!a.Intersects(b))
            {
                intersection = Null;
                return false;
            }
            intersection = new GeoRectangle
            {
                MinCoordinate = Point(
                    Math.Max(a.MinCoordinate.Latitude.BaseUnits, b.MinCoordinate.Latitude.BaseUnits),
                    Math.Max(a.MinCoordinate.Longitude.BaseUnits, b.MinCoordinate.Longitude.BaseUnits)),
                MaxCoordinate = Point(
                    Math.Min(a.MaxCoordinate.Latitude.BaseUnits, b.MaxCoordinate.Latitude.BaseUnits),
                    Math.Min(a.MaxCoordinate.Longitude.BaseUnits, b.MaxCoordinate.Longitude.BaseUnits))
            };
            return true;
        }

        /// <summary>
        /// Shrinks this box to its overlap with the limits. False (and the box unchanged) when they
        /// do not overlap.
        /// </summary>
        public bool CropTo(GeoRectangle limits)
        {
            GeoRectangle cropped;
            if (!FindIntersection(this, limits, out cropped))
                return false;
            this = cropped;
            return true;
        }

        /// <summary>
        /// Grows the box to hold the coordinate; an empty box becomes that single point.
        /// </summary>
        public void ExtendIfNeeded(Coordinate coord)
        {
            if (IsNull)
            {
                MinCoordinate = coord;
                MaxCoordinate = coord;
                return;
            }
            MinCoordinate = Point(
                Math.Min(MinCoordinate.Latitude.BaseUnits, coord.Latitude.BaseUnits),
                Math.Min(MinCoordinate.Longitude.BaseUnits, coord.Longitude.BaseUnits));
            MaxCoordinate = Point(
                Math.Max(MaxCoordinate.Latitude.BaseUnits, coord.Latitude.BaseUnits),
                Math.Max(MaxCoordinate.Longitude.BaseUnits, coord.Longitude.BaseUnits));
        }

        /// <summary>
        /// Grows the box to hold another box; empty boxes add nothing.
        /// </summary>
        public void ExtendIfNeeded(GeoRectangle other)
        {
            if (other.IsNull)
                return;
            ExtendIfNeeded(other.MinCoordinate);
            ExtendIfNeeded(other.MaxCoordinate);
        }

        /// <summary>
        /// Moves an area into a sector tree's local frame, where the tree's minimum coordinate is
        /// the origin: both corners lose that coordinate's base units.
        /// </summary>
        public static void AdjustAreaToLocalizedCoordinates(ref GeoRectangle area, Coordinate origin)
        {
            area.MinCoordinate = Point(area.MinCoordinate.Latitude.BaseUnits - origin.Latitude.BaseUnits, area.MinCoordinate.Longitude.BaseUnits - origin.Longitude.BaseUnits);
            area.MaxCoordinate = Point(area.MaxCoordinate.Latitude.BaseUnits - origin.Latitude.BaseUnits, area.MaxCoordinate.Longitude.BaseUnits - origin.Longitude.BaseUnits);
        }

        /// <summary>
        /// Puts the corners in order (the smaller latitude and longitude in MinCoordinate), for a
        /// box whose corners were given crosswise.
        /// </summary>
        public void Normalize()
        {
            Coordinate a = MinCoordinate, b = MaxCoordinate;
            MinCoordinate = Point(Math.Min(a.Latitude.BaseUnits, b.Latitude.BaseUnits), Math.Min(a.Longitude.BaseUnits, b.Longitude.BaseUnits));
            MaxCoordinate = Point(Math.Max(a.Latitude.BaseUnits, b.Latitude.BaseUnits), Math.Max(a.Longitude.BaseUnits, b.Longitude.BaseUnits));
        }

        public bool IsEqualTo(GeoRectangle other)
        {
            return MinCoordinate.IsEqualTo(other.MinCoordinate) && MaxCoordinate.IsEqualTo(other.MaxCoordinate);
        }

        /// <summary>
        /// Writes the minimum then the maximum corner (4 base-unit ints).
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            MinCoordinate.SerializeBaseUnits(writer);
            MaxCoordinate.SerializeBaseUnits(writer);
        }

        public static GeoRectangle Deserialize(BinaryReader reader)
        {
            GeoRectangle result = new GeoRectangle();
            result.MinCoordinate = Coordinate.FromDeserialization(reader);
            result.MaxCoordinate = Coordinate.FromDeserialization(reader);
            return result;
        }

        public override string ToString()
        {
            return IsNull ? "[Null]" : "[" + MinCoordinate + " - " + MaxCoordinate + "]";
        }

        /// <summary>
        /// Two rectangles are equal when both corners are (an airway's bounds compared with
        /// another's).
        /// </summary>
        public static bool operator ==(GeoRectangle lhs, GeoRectangle rhs)
        {
            return lhs.MinCoordinate == rhs.MinCoordinate && lhs.MaxCoordinate == rhs.MaxCoordinate;
        }

        public static bool operator !=(GeoRectangle lhs, GeoRectangle rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj)
        {
            return obj is GeoRectangle && this == (GeoRectangle)obj;
        }

        public override int GetHashCode()
        {
            return MinCoordinate.GetHashCode() ^ (MaxCoordinate.GetHashCode() * 31);
        }
    }
}
