/*
 * Represents a polygon of latitude/longitude points together with its bounding rectangle, and
 * answers geometric questions about it. Containment uses a crossing count: a segment from the test
 * point out past the rectangle is checked against every edge, including the closing edge from the
 * last point back to the first. The intersection, distance and serialization methods build on that
 * edge walk. Combine and Subtract wrap both point lists in Vertex objects, and InsertIntersections
 * splices each crossing into both lists as one shared Vertex instance. GetIntersections or
 * Subtractions then walk the lists by reference and switch lists at each shared vertex.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo
{
    /// <summary>
    /// Coords and GeoMbr are public and read independently, so code that replaces Coords must
    /// rebuild GeoMbr itself, as BinDeserialize does.
    /// </summary>
    public class GeoPoly : Utilities.IBinSerializable
    {
        #region Fields
        /// <summary>
        /// Geographical minmum bounding rectangle where the polygon is located
        ///  </summary>
        public GeoRectangle GeoMbr;
        /// <summary>
        /// The points used to construct the polygon
        /// </summary>
        public Coordinate[] Coords;
        #endregion
        #region Constructors
        /// <summary>
        /// Creates an new and empty instance of the GeoPoly class
        /// </summary>
        public GeoPoly()
        {
            // The empty polygon still has four points, so index-based callers such as Clone and
            // IntersectsWith(GeoPoly) find elements 0 to 3.
            Coordinate nullCoordinate = Coordinate.Null;
            Coords = new Coordinate[] { nullCoordinate, nullCoordinate, nullCoordinate, nullCoordinate };
            GeoMbr = new GeoRectangle(Coords);
        }
        /// <summary>
        /// Creates a new instance of the GeoPoly class that defines an actual or imaginary polygonal area
        /// </summary>
        /// <param name="coordinates">The points that will define the polygon</param>
        public GeoPoly(List<Coordinate> coordinates)
        {
            // latNorth collects the smallest latitude, latMin the largest, latSouth the smallest
            // shifted longitude and latMax the largest. Each starts at the opposite extreme so
            // that the first point replaces it.
            Coordinate1 latNorth = Coordinate1.MaxValue;
            Coordinate1 latSouth = Coordinate1.MaxValue;
            Coordinate1 latMax = Coordinate1.MinValue;
            Coordinate1 latMin = Coordinate1.MinValue;

            // Walking backwards makes no difference to the result; only minima and maxima are
            // kept.
            for (int p = coordinates.Count - 1; p >= 0; p--)
            {
                Coordinate coord = coordinates[p];
                if(coord.Latitude.BaseUnits < latNorth.BaseUnits)
                    latNorth = coord.Latitude;
                if (coord.Latitude.BaseUnits > latMin.BaseUnits)
                    latMin = coord.Latitude;

                // Longitudes are compared after ShiftToPositiveAngle, and the two longitude
                // extremes are shifted back afterwards. The rectangle's west and east edges are
                // therefore chosen in the shifted range.
                coord.Longitude.ShiftToPositiveAngle();
                if (coord.Longitude.BaseUnits < latSouth.BaseUnits)
                    latSouth = coord.Longitude;
                if (coord.Longitude.BaseUnits > latMax.BaseUnits)
                    latMax = coord.Longitude;
            }
            
            latSouth.ShiftBackToNormalized();
            latMax.ShiftBackToNormalized();

            // The first corner holds the smallest latitude and longitude, the second the largest.
            GeoMbr = new GeoRectangle(new Coordinate(latNorth, latSouth), new Coordinate(latMin, latMax));
            // The caller's list is copied into a new array, so later changes to the list do not
            // change Coords.
            Coords = coordinates.ToArray();

            GeoMbr.Normalize();

        }
        #endregion

        #region Public methods
        /// <summary>
        /// Creates a new instance of the GeoPoly class with a copy of the current points
        /// </summary>
        /// <returns></returns>
        public GeoPoly Clone()
        {
            // A fresh instance supplies a new array. When this polygon also has four points, that
            // array is reused; otherwise one of matching length is allocated, so the clone never
            // shares this polygon's array.
            GeoPoly clone = new GeoPoly();
            if (clone.Coords.Length != Coords.Length)
                clone.Coords = new Coordinate[Coords.Length];
            for (int j = Coords.Length - 1; j >= 0; j--)
                clone.Coords[j] = Coords[j];
            clone.GeoMbr = GeoMbr;
            return clone;
        }
        public bool ContainsGeoPoint(Coordinate testPoint)
        {
            return ContainsGeoPoint(testPoint, GeoMbr, Coords);
        }
        /// <summary>
        /// Crossing test: an odd number of edge crossings along a segment from testPoint to a point
        /// outside the rectangle means the point is inside. A point outside a non-null rectangle
        /// returns false without walking any edges. An empty geoPoints gives zero crossings and
        /// false.
        /// </summary>
        public static bool ContainsGeoPoint(Coordinate testPoint, GeoRectangle geoMBR, Coordinate[] geoPoints)
        {
            if(geoMBR.IsNull || geoMBR.ContainsCoord(testPoint))
            {
                int numCrossings = 0;
                int numPoints = geoPoints.Length;
                Coordinate extendedTestPoint = testPoint;

                // extend testPoint outside boundaries
                int yDistance = geoMBR.MaxCoordinate.Latitude.BaseUnits - geoMBR.MinCoordinate.Latitude.BaseUnits;
                // Points with a negative latitude are moved north and others south. For example,
                // with a height of 50, a latitude of 30 gives an end of -20, and a latitude of -30
                // gives an end of 20.
                if (testPoint.Latitude.BaseUnits < 0)
                    yDistance = -yDistance;
                extendedTestPoint.Latitude.BaseUnits -= yDistance;

                for (int currPointIndex = 0, lastPointIndex = geoPoints.Count() - 1; currPointIndex <= lastPointIndex; currPointIndex++)
                {
                    Coordinate currCoord = geoPoints[currPointIndex];
                    // The last index pairs with element 0 so that the closing edge is counted.
                    Coordinate nexCoord = currPointIndex == geoPoints.Count() - 1 ? geoPoints[0] : geoPoints[currPointIndex + 1];
                    
                    if (Utilities.Geo.HasIntersection(testPoint, extendedTestPoint, currCoord, nexCoord))
                        numCrossings++;
                }

                // For example, a point inside a square crosses one edge (inside); a point outside
                // that the segment passes through crosses two (outside).
                return numCrossings % 2 == 1;
            }
            return false;
        }
        /// <summary>
        /// Follows the same steps as ContainsGeoPoint: bounding-box gate, segment extended by the
        /// box height, crossings over all edges including the closing one, and an odd count meaning
        /// inside.
        /// </summary>
        public static bool ContainsCoordinate(Coordinate p, GeoRectangle region, Coordinate[] points)
        {
            int cnt = 0;
            Coordinate q2 = Coordinate.Null, q1;
            if (region.IsNull || region.ContainsCoord(p))
            {
                q2 = p;
                int yDistance = region.MaxCoordinate.Latitude.BaseUnits - region.MinCoordinate.Latitude.BaseUnits;
                if (p.Latitude.BaseUnits < 0)
                    yDistance = -yDistance;
                q2.Latitude.BaseUnits -= yDistance;
                for(int i = 0; i < points.Length;)
                {
                    Coordinate q0 = points[i];
                    if (i == points.Count() - 1)
                        q1 = points[0];
                    else
                        q1 = points[i + 1];

                    if (Utilities.Geo.HasIntersection(p, q2, q0, q1))
                        cnt++;
                    i++;
                }

                // Return true if the number of crossings is odd
                return cnt % 2 == 1;
            }
            return false;
        }
        /// <summary>
        /// Returns the first crossing found between the line and the polygon's edges, in edge order
        /// from point 0. Failing that, it returns lineStart, then lineEnd, if either lies inside;
        /// otherwise it returns Coordinate.Null. Callers must test the result with IsValid or
        /// against Null.
        /// </summary>
        public static Coordinate GeoIntersection(Coordinate[] geoPoints, GeoRectangle geoMBR, Coordinate lineStart, Coordinate lineEnd)
        {
            // Check the lines intersections first
            for (int p1 = 0, p2 = geoPoints.Count() - 1; p1 <= p2; p1++)
            {
                Coordinate lineA = geoPoints[p1];

                Coordinate lineB;
                if (p1 == geoPoints.Count() - 1)
                    lineB = geoPoints[0];
                else
                    lineB = geoPoints[p1 + 1];

                Coordinate intersection = Utilities.Geo.FindIntersection(lineA, lineB, lineStart, lineEnd);
                if (intersection.IsValid)
                    return intersection;
            }

            // There are no intersections, so check if the first line bounds are contained within the area
            if (ContainsGeoPoint(lineStart, geoMBR, geoPoints))
                return lineStart;
            if (ContainsGeoPoint(lineEnd, geoMBR, geoPoints))
                return lineEnd;

            // The line(s) seem to be completely outside the area, return a null coordinate
            return Coordinate.Null;
        }
        /// <summary>
        /// The rectangle check rejects far-apart polygons cheaply. Each edge of this polygon is
        /// then tested against the closed loop formed by geoPoly's points 0 to 3, so geoPoly needs
        /// at least four points.
        /// </summary>
        public bool IntersectsWith(GeoPoly geoPoly)
        {
            // Check if the geoMBR of this area intersects the geopoly's
            bool hasIntersection = false;
            if (GeoMbr.Intersects(geoPoly.GeoMbr))
            {
                // A copy of the other polygon's points, indexed directly below.
                Coordinate[] polyMbrRect = geoPoly.Coords.ToArray();

                for (int p = 0, lastPoint = Coords.Count() - 1; p <= lastPoint; p++)
                {
                    Coordinate currCoord = Coords[p], nextCoord;

                    if (p == Coords.Count() - 1)
                        nextCoord = Coords[0];
                    else
                        nextCoord = Coords[p + 1];

                    if (Utilities.Geo.HasIntersection(currCoord, nextCoord, polyMbrRect[0], polyMbrRect[1]))
                        return true;
                    if (Utilities.Geo.HasIntersection(currCoord, nextCoord, polyMbrRect[1], polyMbrRect[2]))
                        return true;
                    if (Utilities.Geo.HasIntersection(currCoord, nextCoord, polyMbrRect[2], polyMbrRect[3]))
                        return true;
                    if (Utilities.Geo.HasIntersection(currCoord, nextCoord, polyMbrRect[3], polyMbrRect[0]))
                        return true;
                }

                // if the polys intersect on their boundaries before doing any checks, then its true
                if (!hasIntersection)
                    // no intersections found, maybe one polygon engulfs another? check at least one point in each polygon
                    hasIntersection = geoPoly.ContainsGeoPoint(Coords[0]);
                if (hasIntersection)
                    return hasIntersection;

                // edge case where this area engulfs the other polygon
                if (!hasIntersection)
                    hasIntersection = this.ContainsGeoPoint(polyMbrRect[0]);
            }
            return hasIntersection;
        }
        /// <summary>
        /// Same approach as the GeoPoly overload, but the four edges come from the rectangle's
        /// corners. The containment fallback first asks the rectangle whether it contains this
        /// polygon's first point.
        /// </summary>
        public bool IntersectsWith(GeoRectangle geoMbr2)
        {
            bool hasIntersection = false;
            if(GeoMbr.Intersects(geoMbr2))
            {
                // GetCorners fills this four-element array, which the edge tests index from 0 to
                // 3.
                Coordinate[] rect2 = new Coordinate[4];
                geoMbr2.GetCorners(ref rect2);

                for (int p = 0, lastPoint = Coords.Count() - 1; p <= lastPoint; p++)
                {
                    Coordinate currCoord = Coords[p], nextCoord;

                    if (p == Coords.Count() - 1)
                        nextCoord = Coords[0];
                    else
                        nextCoord = Coords[p + 1];

                    if (Utilities.Geo.HasIntersection(currCoord, nextCoord, rect2[0], rect2[1]))
                        return true;
                    if (Utilities.Geo.HasIntersection(currCoord, nextCoord, rect2[1], rect2[2]))
                        return true;
                    if (Utilities.Geo.HasIntersection(currCoord, nextCoord, rect2[2], rect2[3]))
                        return true;
                    if (Utilities.Geo.HasIntersection(currCoord, nextCoord, rect2[3], rect2[0]))
                        return true;
                }

                // if the polys intersect on their boundaries before doing any checks, then its true
                if (!hasIntersection)
                    // no intersections found, maybe one polygon engulfs another? check at least one point in each polygon
                    hasIntersection = geoMbr2.ContainsCoord(Coords[0]);
                if (hasIntersection)
                    return hasIntersection;

                // edge case where this area engulfs the other area
                if (!hasIntersection)
                    hasIntersection = this.ContainsGeoPoint(rect2[0]);
            }
            return hasIntersection;
        }
        public bool IntersectsWith(Coordinate lineStart, Coordinate lineEnd)
        {

            // Passes a copy of Coords, so the static method works on its own array.
            return IntersectsWith(Coords.ToArray(), GeoMbr, lineStart, lineEnd);
        }
        /// <summary>
        /// Returns true when either end of the line lies inside the polygon, or when the line
        /// crosses any edge, including the closing edge. The endpoint checks run first, so the edge
        /// loop runs only for lines with both ends outside.
        /// </summary>
        public static bool IntersectsWith(Coordinate[] coords, GeoRectangle geoMBR, Coordinate lineStart, Coordinate lineEnd)
        {
            // Check for intersections between point a/b and any of the lines of poly2
            int i1 = (!ContainsGeoPoint(lineStart, geoMBR, coords)) ? 0 : 1;

            if(i1 == 0)
            {
                int i2 = (!ContainsGeoPoint(lineEnd, geoMBR, coords)) ? 0 : 1;
                if (i2 == 0)
                {
                    int lastPoint = coords.Length - 1;
                    for (int p = 0; p <= lastPoint; p++)
                    {
                        Coordinate currCoord = coords[p];
                        Coordinate nextCoord;

                        if (p == coords.Length - 1)
                            nextCoord = coords[0];
                        else
                            nextCoord = coords[p + 1];

                        if (Utilities.Geo.HasIntersection(currCoord, nextCoord, lineStart, lineEnd))
                            return true;
                    }
                    return false;
                }
                return true;
            }
            return true;
        }


        /// <summary>
        /// Only the vertices are considered, not points along the edges. The nearest vertex is
        /// chosen with FindDistance(..., false), and the distance returned is recomputed for that
        /// vertex with FindDistance(..., true).
        /// </summary>
        public static double NauticalMilesFromLocation(GeoPoly geoPoly, Coordinate loc)
        {
            Coordinate closestPoint = Coordinate.Null;
            Distance closestDist = Distance.MaxValue;
            
            Coordinate[] coords = geoPoly.Coords;
            for (int cI = 0; cI < coords.Length; cI++)
            {
                Coordinate pointOnLine = coords[cI];
                Distance dist = Utilities.Geo.FindDistance(pointOnLine, loc, false);
                if (dist < closestDist)
                {
                    closestPoint = pointOnLine;
                    closestDist = dist;
                }
            }
            closestDist = Utilities.Geo.FindDistance(closestPoint, loc, true);
            return closestDist.InNauticalMiles;
        }
        /// <summary>
        /// Returns the smallest absolute cross-track distance from any point in geoPoints to the
        /// route through pointA and pointB. An empty array returns Distance.MaxValue.
        /// </summary>
        public static Distance DistanceFromRoute(Coordinate[] geoPoints, Coordinate pointA, Coordinate pointB)
        {
            Distance shortestDist = Distance.MaxValue;
            for(int p = 0; p < geoPoints.Length; p++)
            {
                Coordinate point1 = geoPoints[p];
                Distance crossTrackDist = Utilities.Geo.CrossTrackError(pointA, pointB, point1);
                // Cross-track distance is signed by side, so the absolute value is taken before
                // comparing.
                Distance abs = crossTrackDist.Abs();
                if (abs < shortestDist)
                    shortestDist = abs;
            }
            return shortestDist;
        }
        /// <summary>
        /// Layout: an Int32 count followed by each coordinate. A null Coords writes -1 in place of
        /// the count. GeoMbr is not written; BinDeserialize rebuilds it.
        /// </summary>
        public void BinSerialize(System.IO.BinaryWriter writer)
        {
            if (Coords != null)
            {
                writer.Write(Coords.Length);
                Coordinate[] array = Coords;
                for (int p = 0; p < array.Length; p++)
                {
                    Coordinate coord = array[p];
                    Utilities.BinSerializer.AddObject(coord, writer);
                }
                return;
            }
            // Return -1 as a signal to pass
            writer.Write(-1);
        }
        /// <summary>
        /// Reads the Int32 count written by BinSerialize, then that many coordinates. A count of
        /// zero or -1 reads nothing more and leaves Coords and GeoMbr unchanged.
        /// </summary>
        public void BinDeserialize(System.IO.BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length > 0)
            {
                Coords = new Coordinate[length];

                Coordinate later = new Coordinate();
                for (int at = 0; at < length; at++)
                {
                    later.BinDeserialize(reader);
                    Coords[at] = later;
                }

                // The rectangle is rebuilt from the points that were read, because it is not part
                // of the stream.
                GeoMbr = new GeoRectangle(Coords);
            }
        }
        #endregion

        #region Static Combine, Subtract, and related methods
        /// <summary>
        /// Builds fresh Vertex lists for both polygons and traces the union with GetIntersections.
        /// GetIntersections returns null only when no edges cross, and in that case nothing has
        /// been inserted, so GetIntersectionsEx gets the original lists. A null or empty trace
        /// returns null; otherwise the traced points become a new polygon.
        /// </summary>
        public static GeoPoly Combine(GeoPoly target, GeoPoly polyToAdd)
        {
            List<Vertex> targetVertices = new List<Vertex>();
            List<Vertex> intersectingVertices2 = new List<Vertex>();

            Coordinate[] coords = target.Coords;
            for (int c = 0; c < coords.Length; c++)
            {
                Coordinate coord = coords[c];
                targetVertices.Add(new Vertex(coord, false));
            }

            coords = polyToAdd.Coords;
            for (int c = 0; c < coords.Length; c++)
            {
                Coordinate coord = coords[c];
                intersectingVertices2.Add(new Vertex(coord, false));
            }

            List<Vertex> intersections = GetIntersections(targetVertices, intersectingVertices2);
            if (intersections == null)
                intersections = GetIntersectionsEx(targetVertices, intersectingVertices2);

            if (intersections != null)
            {
                if (intersections.Count > 0)
                {
                    List<Coordinate> coordinates = new List<Coordinate>();
                    foreach (Vertex p in intersections)
                        coordinates.Add(p.GPoint);
                    return new GeoPoly(coordinates);
                }
            }
            return null;
        }
        /// <summary>
        /// Writes one "latitude, longitude" line per vertex, each ended with CR LF, and replaces
        /// any existing file.
        /// </summary>
        public static void SavePoly(List<Vertex> poly, string filename)
        {
            string text = "";
            foreach (Vertex p in poly)
                text = text + p.GPoint.Latitude.ToString() + ", " + p.GPoint.Longitude.ToString() + "\r\n";
            System.IO.File.WriteAllText(filename, text);
        }
        /// <summary>
        /// With target points present, the difference is traced by Subtractions, and the unchanged
        /// target points are used when no edges cross. With an empty target, the points of
        /// polyToSubtract are used instead.
        /// </summary>
        public static GeoPoly Subtract(GeoPoly target, GeoPoly polyToSubtract)
        {
            List<Vertex> vertices1 = new List<Vertex>();
            List<Vertex> vertices2 = new List<Vertex>();

            Coordinate[] coords = target.Coords;
            for (int c = 0; c < coords.Length; c++)
            {
                Coordinate coord = coords[c];
                vertices1.Add(new Vertex(coord, false));
            }

            coords = polyToSubtract.Coords;
            for (int c = 0; c < coords.Length; c++)
            {
                Coordinate coord = coords[c];
                vertices2.Add(new Vertex(coord, false));
            }

            List<Vertex> intersections = new List<Vertex>();
            if (vertices1.Count > 0)
            {
                intersections = Subtractions(vertices1, vertices2);
                if (intersections == null)
                    intersections = vertices1;
            }
            else
            {
                intersections = vertices2;
            }

            if (intersections != null)
            {
                List<Coordinate> coordinates = new List<Coordinate>();
                foreach (Vertex p in intersections)
                    coordinates.Add(p.GPoint);
                return new GeoPoly(coordinates);
            }
            return null;
        }

        /// <summary>
        /// Follows the same walk as GetIntersections, except that on the clipping polygon it steps
        /// backwards with GetPreviousPoint. Reversing the clip boundary makes the trace follow the
        /// part of the target outside the clip polygon. It returns null when no edges cross.
        /// </summary>
        private static List<Vertex> Subtractions(List<Vertex> intersectPoly, List<Vertex> clippingPoly)
        {
            List<Vertex> intersections = new List<Vertex>();
            Vertex currentPoint = null;
            bool onClipPolygon = false;
            if (!InsertIntersections(intersectPoly, clippingPoly))
                return null;

            currentPoint = GetFirstPointOutside(intersectPoly, clippingPoly);
            // The walk begins at a vertex outside the clip polygon and ends when it comes back to
            // that same Vertex instance.
            intersections.Add(currentPoint);
            while (true)
            {
                if (onClipPolygon)
                    currentPoint = GetPreviousPoint(clippingPoly, intersections[intersections.Count - 1]);
                else
                    currentPoint = GetNextPoint(intersectPoly, intersections[intersections.Count - 1]);
                if (currentPoint == intersections[0])
                    return intersections;
                intersections.Add(currentPoint);
                // Shared vertices are the crossings inserted into both lists, so the walk switches
                // polygons at each crossing.
                if (currentPoint.IsShared)
                    onClipPolygon = !onClipPolygon;
            }
        }

        /// <summary>
        /// Returns the first vertex of points that is not inside polygon, in list order, or null
        /// when every vertex is inside.
        /// </summary>
        private static Vertex GetFirstPointOutside(List<Vertex> points, List<Vertex> polygon)
        {
            foreach (Vertex point in points)
            {
                if (!IsPointInPolygon(polygon, point))
                    return point;
            }
            return null;
        }
        /// <summary>
        /// Splices the crossings into both lists, then walks forward from a subject vertex outside
        /// the clip polygon. At each shared vertex it switches between the subject list and the
        /// clip list, and it stops on returning to the start vertex.
        /// </summary>
        private static List<Vertex> GetIntersections(List<Vertex> intersectPoly, List<Vertex> clippingPoly)
        {
            Vertex currentPoint = null;
            bool inside = false;
            List<Vertex> intersections = new List<Vertex>();

            if (!InsertIntersections(intersectPoly, clippingPoly))
                return null;

            currentPoint = GetFirstPointOutside(intersectPoly, clippingPoly);
            intersections.Add(currentPoint);
            while (true)
            {
                if (inside)
                    currentPoint = GetNextPoint(clippingPoly, intersections[intersections.Count - 1]);
                else
                    currentPoint = GetNextPoint(intersectPoly, intersections[intersections.Count - 1]);
                if (currentPoint == intersections[0])
                    return intersections;
                intersections.Add(currentPoint);
                if (currentPoint.IsShared)
                    inside = !inside;
            }
        }
        /// <summary>
        /// Used when no edges cross. Every subject vertex is copied. addClip toggles whenever a
        /// clip vertex has the same coordinate as the current subject vertex, and it carries over
        /// between subject vertices. For example, subject [A,B] with clip [X,A,Y] gives
        /// [A,Y,B,X,A]. With no shared coordinates, the result is just the subject's vertices.
        /// </summary>
        static List<Vertex> GetIntersectionsEx(List<Vertex> subjPoly, List<Vertex> clipPoly)
        {
            List<Vertex> resultVertices = new List<Vertex>();
            bool addClip = false;
            foreach (Vertex subjVertex in subjPoly)
            {
                resultVertices.Add(subjVertex);
                foreach (Vertex clipVertex in clipPoly)
                {
                    if (addClip)
                        resultVertices.Add(clipVertex);
                    if (subjVertex.GPoint.Equals((object)clipVertex.GPoint))
                        addClip = !addClip;
                }
            }
            return resultVertices;
        }
        /// <summary>
        /// Counts strict crossings between each edge and the segment from op2 to a fixed end point
        /// built with FromDegrees(1000, 1000). An odd count means inside.
        /// </summary>
        private static bool IsPointInPolygon(List<Vertex> list, Vertex op2)
        {
            Vertex point1 = new Vertex(Coordinate.FromDegrees(1000, 1000), false);
            Vertex p3 = null;
            Vertex p4 = null;
            int cnt = 0;
            for (int i = 0; i < list.Count - 0; i++)
            {
                p3 = list[i];
                if (i >= list.Count - 1)
                    p4 = list[0];
                else
                    p4 = list[i + 1];

                Vertex p = GetIntercept(op2, point1, p3, p4);
                if (p != null)
                    cnt++;
            }
            if ((cnt & 1) == 1)
                return true;
            return false;
        }
        /// <summary>
        /// For each subject edge, every clip edge is tested. Each crossing is marked shared and
        /// inserted into clipPoly right after the clip edge's start. The same instance is then
        /// inserted into subjPoly after p1, in order of distance from p1. Returns whether any
        /// crossing was found; with none, neither list changes.
        /// </summary>
        private static bool InsertIntersections(List<Vertex> subjPoly, List<Vertex> clipPoly)
        {
            Vertex p1 = null;
            Vertex p2 = null;
            Vertex p3 = null;
            Vertex p4 = null;
            double distance = 0.0;
            SortedList<double, Vertex> found = new SortedList<double, Vertex>();
            bool hasIntersections = false;

            for (int n = 0; n != subjPoly.Count; n++)
            {
                p1 = subjPoly[n];
                if (n >= subjPoly.Count - 1)
                    p2 = subjPoly[0];
                else
                    p2 = subjPoly[n + 1];

                found.Clear();
                // Edges that start or end at an inserted crossing are skipped. These are pieces of
                // edges already tested, and the skip also passes over the vertices this loop has
                // just inserted.
                if (p1.IsShared | p2.IsShared)
                    continue;

                for (int o = 0; o != clipPoly.Count; o++)
                {
                    p3 = clipPoly[o];
                    if (o >= clipPoly.Count - 1)
                        p4 = clipPoly[0];
                    else
                        p4 = clipPoly[o + 1];

                    Vertex intercept = GetIntercept(p1, p2, p3, p4);
                    if (intercept != null)
                    {
                        hasIntersections = true;
                        intercept.IsShared = true;
                        clipPoly.Insert(o + 1, intercept);
                        // Skips the new vertex so the next test starts at the following original
                        // clip edge. The piece from the crossing to p4 belongs to the edge just
                        // tested.
                        o++;
                        distance = CalcDistance(p1, intercept);
                        // SortedList keys must be unique, so two crossings at exactly the same
                        // distance from p1 make Add throw ArgumentException.
                        found.Add(distance, intercept);
                    }
                }

                if (found.Count > 0)
                {
                    // Values come out in increasing distance. For example, crossings at 0.3 and
                    // 0.1 are inserted as p1, I(0.1), I(0.3), p2, and n moves past each one.
                    foreach (Vertex vertex in found.Values)
                    {
                        n++;
                        subjPoly.Insert(n, vertex);
                    }
                }
            }
            return hasIntersections;
        }
        /// <summary>
        /// Straight-line distance on raw radian differences, used only to order crossings along one
        /// edge.
        /// </summary>
        static double CalcDistance(Vertex p1, Vertex p2)
        {
            double longitudeSquared = Math.Pow(p1.GPoint.Longitude.Radians - p2.GPoint.Longitude.Radians, 2.0);
            double latitudeSquared = Math.Pow(p1.GPoint.Latitude.Radians - p2.GPoint.Latitude.Radians, 2.0);
            return Math.Sqrt(longitudeSquared + latitudeSquared);
        }

        /// <summary>
        /// Finds point by reference and returns the vertex after it, wrapping from the last back to
        /// the first. The point must be in the list; otherwise indexing runs past the end and
        /// throws.
        /// </summary>
        private static Vertex GetNextPoint(List<Vertex> initialList, Vertex point)
        {
            int index = 0;
            while (initialList[index] != point)
                index++;
            index++;
            if (index < initialList.Count)
                return initialList[index];
            return initialList[0];
        }
        /// <summary>
        /// Mirror of GetNextPoint: returns the vertex before point, wrapping from the first to the
        /// last.
        /// </summary>
        private static Vertex GetPreviousPoint(List<Vertex> initialList, Vertex point)
        {
            int i = 0;
            while (initialList[i] != point)
                i++;
            i--;
            if (i > -1)
                return initialList[i];
            return initialList[initialList.Count - 1];
        }
        /// <summary>
        /// A mutable wrapper that gives each point an identity. The clipping walks compare Vertex
        /// instances by reference, not by coordinate.
        /// </summary>
        public class Vertex
        {
            public Coordinate GPoint;
            /// <summary>
            /// True for a crossing created by GetIntercept; such a vertex is in both polygon lists.
            /// </summary>
            public bool IsShared;

            public Vertex(Coordinate point, bool isShared)
            {
                GPoint = point;
                IsShared = isShared;
            }
        }
        #endregion

        /// <summary>
        /// Treats latitude as x and longitude as y, both in radians, and solves for the parameters
        /// ua along a→b and ub along c→d. Parallel edges (den of 0) and crossings at or beyond
        /// either end give null, so edges touching only at an endpoint do not count. For example,
        /// a=(0,0), b=(2,2), c=(0,2), d=(2,0) gives den 8, ua 0.5 and ub 0.5, and the point is
        /// (1,1).
        /// </summary>
        private static Vertex GetIntercept(Vertex a, Vertex b, Vertex c, Vertex d)
        {
            double u = 0.0;
            double x1 = a.GPoint.Latitude.Radians;
            double y1 = a.GPoint.Longitude.Radians;

            double x2 = b.GPoint.Latitude.Radians;
            double y2 = b.GPoint.Longitude.Radians;

            double x3 = c.GPoint.Latitude.Radians;
            double y3 = c.GPoint.Longitude.Radians;

            double x4 = d.GPoint.Latitude.Radians;
            double y4 = d.GPoint.Longitude.Radians;

            double ua = 0.0;
            double den = (x4 - x3) * (y2 - y1) - (y4 - y3) * (x2 - x1);
            if (den != 0.0)
            {
                ua = ((y4 - y3) * (x1 - x3) - (x4 - x3) * (y1 - y3)) / den;
                double ub = ((y2 - y1) * (x1 - x3) - (x2 - x1) * (y1 - y3)) / den;
                if (ua > 0.0 && ua < 1.0 && (ub > 0.0 && ub < 1.0))
                    u = y1 + ua * (y2 - y1);
                else
                    return null;
            }
            else
            {
                return null;
            }

            // The crossing is interpolated along a→b with ua in both axes and is marked shared.
            return new Vertex(Coordinate.FromRadians(x1 + ua * (x2 - x1), u), true);
        }

    }
}
