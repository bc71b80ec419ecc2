/*
 * Converts pixel-style chart offsets into geographic coordinates, using the first two reference
 * points as anchors for a linear mapping. It also stores and restores the georeferencing data in a
 * binary format. GeoRefData writes rotation, centre and a counted list of points, and delegates
 * each point to GeoRefPoint. Each reader must consume fields in exactly the order its writer
 * produced them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static lorriRo.Utilities;
using System.Windows;

namespace lorriRo
{
    public partial class Charts
    {
        /// <summary>
        /// Rotation, CenterLocation and RefPoints round-trip through the binary methods below;
        /// ScaleFactor starts at -1.
        /// </summary>
        public class GeoRefData : IBinSerializable
        {
            public Angle Rotation;
            public Coordinate CenterLocation;
            public List<GeoRefPoint> RefPoints;
            public double ScaleFactor = -1;

            /// <summary>
            /// Interpolates each axis separately between GeoRefPoint1 and GeoRefPoint2. It needs at
            /// least two points whose offsets and coordinates differ on both axes. The degree
            /// constants appear in both the rate and the offset term, so they cancel. For example,
            /// with point 1 at x 0 and longitude 10, point 2 at x 100 and longitude 20, an offsetX
            /// of 50 gives longitude 15.
            /// </summary>
            public Coordinate CoordinateFromOffset(double offsetX, double offsetY)
            {
                // conversion factors
                const double LATITUDE_DEGREE = 1139.0;
                const double LONGITUDE_DEGREE = 742.0;

                var gp2 = GeoRefPoint2;
                var gp1 = GeoRefPoint1;

                var longRate = (gp2.Xoffset * LONGITUDE_DEGREE - gp1.Xoffset * LONGITUDE_DEGREE) /
                               (gp2.Location.Longitude.Degrees - gp1.Location.Longitude.Degrees);
                var latRate = (gp2.Yoffset * LATITUDE_DEGREE - gp1.Yoffset * LATITUDE_DEGREE) /
                              (gp2.Location.Latitude.Degrees - gp1.Location.Latitude.Degrees);
                var newLong = (((offsetX * LONGITUDE_DEGREE) - (gp1.Xoffset * LONGITUDE_DEGREE)) / longRate) +
                              (gp1.Location.Longitude.Degrees);
                var newLatitude = (((offsetY * LATITUDE_DEGREE) - (gp1.Yoffset * LATITUDE_DEGREE)) / latRate) +
                                  (gp1.Location.Latitude.Degrees);
                return Coordinate.FromDegrees(newLatitude, newLong);
            }

            /// <summary>
            /// Returns null unless the list exists and has at least one element.
            /// </summary>
            public GeoRefPoint GeoRefPoint1
            {
                get
                {
                    if (RefPoints != null && RefPoints.Count > 0)
                        return RefPoints[0];
                    return null;
                }
            }

            /// <summary>
            /// Returns null unless the list holds at least two elements.
            /// </summary>
            public GeoRefPoint GeoRefPoint2
            {
                get
                {
                    if (RefPoints != null && RefPoints.Count > 1)
                        return RefPoints[1];
                    return null;
                }
            }

            #region IBinSerializable members

            public void BinSerialize(BinaryWriter writer)
            {
                // Rotation is stored in degrees and read back with Angle.FromDegrees. The centre
                // is stored as latitude then longitude in radians.
                writer.Write(this.Rotation.Degrees360D);
                writer.Write(this.CenterLocation.Latitude.Radians);
                writer.Write(this.CenterLocation.Longitude.Radians);

                if (this.RefPoints != null)
                {
                    writer.Write(this.RefPoints.Count);
                    foreach (var refPoint in RefPoints)
                        BinSerializer.AddObject(refPoint, writer);
                }
                else
                {
                    // A count of -1 records a null list, as opposed to an empty one.
                    writer.Write(-1);
                }
            }

            public void BinDeserialize(BinaryReader reader)
            {
                double r = reader.ReadDouble();
                double lat   = reader.ReadDouble();
                double lon   = reader.ReadDouble();
                // All four header values are read before any fields are assigned.
                int count = reader.ReadInt32();

                this.Rotation = Angle.FromDegrees(r);
                this.CenterLocation = Coordinate.FromRadians(lat, lon);
                if (count != -1)
                {
                    this.RefPoints = new List<GeoRefPoint>(count);
                    for (int i = 0; i < count; i++)
                    {
                        // Each entry is preceded by a boolean presence flag; false restores a null
                        // slot, so list positions and Count are preserved.
                        if (reader.ReadBoolean())
                        {
                            var gpv = new GeoRefPoint();
                            gpv.BinDeserialize(reader);
                            this.RefPoints.Add(gpv);
                        }
                        else
                            this.RefPoints.Add(null);
                    }
                }
                else
                    this.RefPoints = null;
            }

            #endregion
        }

        /// <summary>
        /// Pairs a chart offset with its known geographic location; GeoRefData treats its first two
        /// entries as the mapping anchors.
        /// </summary>
        public class GeoRefPoint : IBinSerializable
        {
            public Coordinate Location;
            public double Xoffset;
            public double Yoffset;

            public GeoRefPoint()
            {
            }

            public GeoRefPoint(double xOffset, double yOffset, Coordinate location)
            {
                Xoffset = xOffset;
                Yoffset = yOffset;
                Location = location;
            }

            #region IBinSerializable members

            /// <summary>
            /// Writes X offset, Y offset, latitude and longitude, with the coordinates in radians.
            /// </summary>
            public void BinSerialize(BinaryWriter writer)
            {
                writer.Write(Xoffset);
                writer.Write(Yoffset);
                writer.Write(Location.Latitude.Radians);
                writer.Write(Location.Longitude.Radians);
            }

            /// <summary>
            /// Reads the fields in the same order they were written, then rebuilds Location from
            /// radians.
            /// </summary>
            public void BinDeserialize(BinaryReader reader)
            {
                Xoffset = reader.ReadDouble();
                Yoffset = reader.ReadDouble();
                double latitudeRad = reader.ReadDouble();
                double longitudeRad = reader.ReadDouble();
                Location = Coordinate.FromRadians(latitudeRad, longitudeRad);
            }

            #endregion
        }
    }
}
