/*
 * Holds a point as two floats, Lat (field 1) and Lon (field 2), and converts it to and from the
 * protobuf wire format. WriteTo and CalculateSize both leave out any field equal to 0, so their
 * results always agree. The stream form of MergeFrom reads tagged fields until the input ends. The
 * message form of MergeFrom, the hash and equality all work on the same two fields. Parser builds
 * empty instances through the nested factory and then fills them from the stream.
 */
namespace Solrator
{
	public sealed class PB_Data_GeoPoint : Google.Protobuf.IMessage<PB_Data_GeoPoint>, System.IEquatable<PB_Data_GeoPoint>, Google.Protobuf.IDeepCloneable<PB_Data_GeoPoint>, Google.Protobuf.IMessage
	{
		[System.Diagnostics.DebuggerNonUserCode]
		public static Google.Protobuf.MessageParser<PB_Data_GeoPoint> Parser
		{
			get
			{
				return _parser;
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
		{
			get
			{
				return SolratorReflection.Descriptor.MessageTypes[11];
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor
		{
			get
			{
				return PB_Data_GeoPoint.Descriptor;
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public PB_Data_GeoPoint()
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public PB_Data_GeoPoint(PB_Data_GeoPoint other) : this()
		{
			// Both fields are plain floats, so the copy shares no state with the source, and Clone
			// relies on this.
			lat_ = other.lat_;
			lon_ = other.lon_;
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public PB_Data_GeoPoint Clone()
		{
			return new PB_Data_GeoPoint(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public float Lat
		{
			get
			{
				return lat_;
			}
			set
			{
				lat_ = value;
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public float Lon
		{
			get
			{
				return lon_;
			}
			set
			{
				lon_ = value;
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override bool Equals(object other)
		{
			return Equals(other as PB_Data_GeoPoint);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public bool Equals(PB_Data_GeoPoint other)
		{
			if (other == null)
			{
				return false;
			}
			if (other == this)
			{
				return true;
			}
			if (Lat != other.Lat)
			{
				return false;
			}
			if (Lon != other.Lon)
			{
				return false;
			}
			return true;
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override int GetHashCode()
		{
			// A field at 0 adds nothing to the hash, so for example (0, 0) hashes to 1.
			int num = 1;
			if (Lat != 0f)
			{
				num ^= Lat.GetHashCode();
			}
			if (Lon != 0f)
			{
				num ^= Lon.GetHashCode();
			}
			return num;
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override string ToString()
		{
			return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public void WriteTo(Google.Protobuf.CodedOutputStream output)
		{
			// Tag 13 is (1 << 3) | 5, which is field 1 with the fixed 32-bit wire type; tag 21 is
			// (2 << 3) | 5 for field 2.
			if (Lat != 0f)
			{
				output.WriteRawTag(13);
				output.WriteFloat(Lat);
			}
			if (Lon != 0f)
			{
				output.WriteRawTag(21);
				output.WriteFloat(Lon);
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public int CalculateSize()
		{
			int num = 0;
			if (Lat != 0f)
			{
				// One tag byte plus four bytes for the fixed float, so a point with both fields
				// non-zero measures 10 bytes.
				num += 1 + 4;
			}
			if (Lon != 0f)
			{
				num += 1 + 4;
			}
			return num;
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public void MergeFrom(PB_Data_GeoPoint other)
		{
			if (other != null)
			{
				// A 0 in other never overwrites, so merging cannot reset a field to 0.
				if (other.Lat != 0f)
				{
					Lat = other.Lat;
				}
				if (other.Lon != 0f)
				{
					Lon = other.Lon;
				}
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public void MergeFrom(Google.Protobuf.CodedInputStream input)
		{
			uint num;
			// ReadTag returns 0 at the end of the input, which ends the loop.
			while ((num = input.ReadTag()) != 0)
			{
				uint num3 = num;
				switch (num3)
				{
				default:
					// Unknown tags are skipped and dropped, so they are not written back out.
					input.SkipLastField();
					break;
				case 13u:
					Lat = input.ReadFloat();
					break;
				case 21u:
					Lon = input.ReadFloat();
					break;
				}
			}
		}

		public const int LatFieldNumber = 1;

		private float lat_;

		public const int LonFieldNumber = 2;

		private float lon_;

		/// <summary>
		/// This parser is shared by all callers and creates each message with the parameterless
		/// constructor.
		/// </summary>
		private static readonly Google.Protobuf.MessageParser<PB_Data_GeoPoint> _parser = new Google.Protobuf.MessageParser<PB_Data_GeoPoint>(new System.Func<PB_Data_GeoPoint>(InstanceFactory.Instance.Create));

		[System.Serializable]
		private sealed class InstanceFactory
		{
			public static readonly PB_Data_GeoPoint.InstanceFactory Instance = new PB_Data_GeoPoint.InstanceFactory();

			public InstanceFactory()
			{
			}

			internal PB_Data_GeoPoint Create()
			{
				return new PB_Data_GeoPoint();
			}
		}
	}
}
