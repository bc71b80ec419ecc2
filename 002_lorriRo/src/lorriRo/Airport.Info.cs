using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;

namespace lorriRo
{
	public partial class Airport
	{
		/// <summary>
		/// Airport symbol record of the map's airport sector trees (Airport_HiRez/MedRez/LowRez):
		/// what the airport layer needs to draw the symbol, label and runway lines.
		/// </summary>
		public class Info : IDisposable, IHasBoundingRegion, IHasByteSize
		{
			public class SectorSerializer : ISerializer<Info>
			{
				public ushort SerializationFormat { get; set; } = 1;
				public BinaryReader Reader { get; set; }

				public Info Deserialize(BinaryReader reader) { return Info.Deserialize(reader); }

				public void Serialize(Info info, BinaryWriter writer) { info.Serialize(writer); }
			}

			public string AirportCode;
			public Coordinate Location;
			public GeoRectangle GeoMBR;
			public bool IsPublic;
			public Bool3 HasAtc;
			public bool HasHardSurface;
			public OwnershipType OwnershipType;
			public Distance MaxRunwayLength;
			public Distance MaxRunwayWidth;
			public List<AirportRunway.Info> Runways = new List<AirportRunway.Info>();

			GeoRectangle IHasBoundingRegion.GetBoundingRegion()
			{
				return GeoMBR.IsNull ? new GeoRectangle(Location, Location) : GeoMBR;
			}

			long IHasByteSize.GetByteSize()
			{
				long size = 48 + 2 * (AirportCode ?? "").Length;
				foreach (IHasByteSize r in Runways)
					size += r.GetByteSize();
				return size;
			}

			public void Dispose()
			{
			}

			/// <summary>
			/// Field order must match Deserialize.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(AirportCode ?? "");
				Location.SerializeBaseUnits(writer);
				GeoMBR.MinCoordinate.SerializeBaseUnits(writer);
				GeoMBR.MaxCoordinate.SerializeBaseUnits(writer);
				writer.Write(IsPublic);
				writer.Write((byte)HasAtc);
				writer.Write(HasHardSurface);
				writer.Write((byte)OwnershipType);
				writer.Write(MaxRunwayLength.Feet);
				writer.Write(MaxRunwayWidth.Feet);
				writer.Write((byte)Runways.Count);
				foreach (AirportRunway.Info r in Runways)
					r.Serialize(writer);
			}

			public static Info Deserialize(BinaryReader reader)
			{
				var info = new Info();
				info.AirportCode = reader.ReadString();
				info.Location = Coordinate.FromDeserialization(reader);
				Coordinate min = Coordinate.FromDeserialization(reader);
				Coordinate max = Coordinate.FromDeserialization(reader);
				info.GeoMBR = new GeoRectangle(min, max);
				info.IsPublic = reader.ReadBoolean();
				info.HasAtc = (Bool3)reader.ReadByte();
				info.HasHardSurface = reader.ReadBoolean();
				info.OwnershipType = (OwnershipType)reader.ReadByte();
				info.MaxRunwayLength = Distance.FromFeet(reader.ReadInt32());
				info.MaxRunwayWidth = Distance.FromFeet(reader.ReadInt32());
				int count = reader.ReadByte();
				for (int i = 0; i < count; i++)
					info.Runways.Add(AirportRunway.Info.Deserialize(reader));
				return info;
			}

			public override string ToString() { return "AirportInfo:[" + AirportCode + "," + Location + "]"; }
		}
	}
}
