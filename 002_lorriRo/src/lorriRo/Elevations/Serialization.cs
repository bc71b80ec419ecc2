using System.IO;

namespace lorriRo.Elevations
{
	/// <summary>
	/// Provides a library for driver-independent serialization of layer elements used by 
	/// <see cref="ElevationMap" /> and its supporting classes.
	/// Current feature list includes coordinates, rectangles, and array sizes.
	/// 
	/// It does not support byte order conversion, nor does it offer a versioned reader/writer.
	/// </summary>
	public static class Serialization
	{
		public static class Coordinate
		{
			/// <summary>
			/// Two doubles of 8 bytes each, latitude first.
			/// </summary>
			public static readonly int ByteCount = 16;

			/// <summary>
			/// Field order must match Read: latitude, then longitude.
			/// </summary>
			public static void Write(GeoCoordinate coord, BinaryWriter writer)
			{
				writer.Write(coord.Latitude);
				writer.Write(coord.Longitude);
			}

			public static GeoCoordinate Read(BinaryReader reader)
			{
				double latitude = reader.ReadDouble();
				double longitude = reader.ReadDouble();
				return new GeoCoordinate(latitude, longitude);
			}
		}

		public static class Rectangle
		{
			/// <summary>
			/// A minimum coordinate followed by a maximum coordinate, 32 bytes in all.
			/// </summary>
			public static readonly int ByteCount = Coordinate.ByteCount * 2;

			public static void Write(GeoRect area, BinaryWriter writer)
			{
				Coordinate.Write(area.MinCoordinate, writer);
				Coordinate.Write(area.MaxCoordinate, writer);
			}

			public static GeoRect Read(BinaryReader reader)
			{
				GeoCoordinate minCoord = Coordinate.Read(reader);
				GeoCoordinate maxCoord = Coordinate.Read(reader);
				return new GeoRect(minCoord, maxCoord);
			}
		}

		public static class ArraySize
		{
			/// <summary>
			/// Two Int32 values, the latitude dimension first, then the longitude dimension.
			/// </summary>
			public static readonly int ByteCount = 8;

			public static void Write(GeoAreaArraySize size, BinaryWriter writer)
			{
				writer.Write(size.LatitudeDimension);
				writer.Write(size.LongitudeDimension);
			}

			/// <summary>
			/// The values are read in the order they are written, with no check on size or range.
			/// </summary>
			public static GeoAreaArraySize Read(BinaryReader reader)
			{
				int latitudeDimension = reader.ReadInt32();
				int longitudeDimension = reader.ReadInt32();
				return new GeoAreaArraySize(latitudeDimension, longitudeDimension);
			}
		}
	}
}
