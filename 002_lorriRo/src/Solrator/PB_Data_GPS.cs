/*
 * Carries a GPS reading as a Google.Protobuf message and converts it to and from the binary
 * format. The fields are an int Timestamp, a nested PB_Data_GeoPoint Geo, the floats AltM,
 * GndSpdKts, GndTrkDegt and MagVarDeg, and a bool Valid. WriteTo and CalculateSize must stay in
 * step field for field, and both leave out any field at its default (0, 0F, false, or a null Geo).
 * Geo is the only reference-typed field, so the copy constructor deep-clones it, Equals compares
 * it by value, and both MergeFrom overloads merge into it rather than replace it. Decoding goes
 * through Parser into MergeFrom(CodedInputStream).
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  public sealed class PB_Data_GPS : pb::IMessage<PB_Data_GPS> {
    private static readonly pb::MessageParser<PB_Data_GPS> _parser = new pb::MessageParser<PB_Data_GPS>(() => new PB_Data_GPS());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Data_GPS> Parser { get { return _parser; } }

    /// <summary>
    /// Index 3 is this message's position in the Solrator descriptor, so reordering the messages there
    /// would break this lookup.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_GPS() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_GPS(PB_Data_GPS other) : this() {
      timestamp_ = other.timestamp_;
      // Geo is cloned rather than shared, so later edits to the copy's position cannot reach the
      // original; a null Geo stays null.
      geo_ = other.geo_ != null ? other.geo_.Clone() : null;
      altM_ = other.altM_;
      gndSpdKts_ = other.gndSpdKts_;
      gndTrkDegt_ = other.gndTrkDegt_;
      magVarDeg_ = other.magVarDeg_;
      valid_ = other.valid_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_GPS Clone() {
      return new PB_Data_GPS(this);
    }

    /// <summary>Field number for the "timestamp" field.</summary>
    public const int TimestampFieldNumber = 1;
    private int timestamp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Timestamp {
      get { return timestamp_; }
      set {
        timestamp_ = value;
      }
    }

    /// <summary>Field number for the "geo" field.</summary>
    public const int GeoFieldNumber = 2;
    /// <summary>
    /// Null means no position. WriteTo, CalculateSize, GetHashCode and MergeFrom all test the field
    /// for null before using it.
    /// </summary>
    private global::Solrator.PB_Data_GeoPoint geo_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_Data_GeoPoint Geo {
      get { return geo_; }
      set {
        geo_ = value;
      }
    }

    /// <summary>Field number for the "altM" field.</summary>
    public const int AltMFieldNumber = 3;
    /// <summary>
    /// The float fields are written as fixed 4-byte values. A value of -0F compares equal to 0F, so
    /// it is not written and decodes as +0.
    /// </summary>
    private float altM_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AltM {
      get { return altM_; }
      set {
        altM_ = value;
      }
    }

    /// <summary>Field number for the "gndSpdKts" field.</summary>
    public const int GndSpdKtsFieldNumber = 4;
    private float gndSpdKts_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float GndSpdKts {
      get { return gndSpdKts_; }
      set {
        gndSpdKts_ = value;
      }
    }

    /// <summary>Field number for the "gndTrkDegt" field.</summary>
    public const int GndTrkDegtFieldNumber = 5;
    private float gndTrkDegt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float GndTrkDegt {
      get { return gndTrkDegt_; }
      set {
        gndTrkDegt_ = value;
      }
    }

    /// <summary>Field number for the "magVarDeg" field.</summary>
    public const int MagVarDegFieldNumber = 6;
    private float magVarDeg_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float MagVarDeg {
      get { return magVarDeg_; }
      set {
        magVarDeg_ = value;
      }
    }

    /// <summary>Field number for the "valid" field.</summary>
    public const int ValidFieldNumber = 7;
    private bool valid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Valid {
      get { return valid_; }
      set {
        valid_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_GPS);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Data_GPS other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Timestamp != other.Timestamp) return false;
      // object.Equals handles a null on either side and otherwise calls PB_Data_GeoPoint's own
      // Equals. Two separately built but identical positions therefore compare equal.
      if (!object.Equals(Geo, other.Geo)) return false;
      if (AltM != other.AltM) return false;
      if (GndSpdKts != other.GndSpdKts) return false;
      if (GndTrkDegt != other.GndTrkDegt) return false;
      if (MagVarDeg != other.MagVarDeg) return false;
      if (Valid != other.Valid) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      // XORs the hash of each non-default field into a seed of 1. Geo adds its value-based hash,
      // keeping this consistent with the value comparison in Equals.
      if (Timestamp != 0) hash ^= Timestamp.GetHashCode();
      if (geo_ != null) hash ^= Geo.GetHashCode();
      if (AltM != 0F) hash ^= AltM.GetHashCode();
      if (GndSpdKts != 0F) hash ^= GndSpdKts.GetHashCode();
      if (GndTrkDegt != 0F) hash ^= GndTrkDegt.GetHashCode();
      if (MagVarDeg != 0F) hash ^= MagVarDeg.GetHashCode();
      if (Valid != false) hash ^= Valid.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // Tags are (number << 3) | wire type. Timestamp is 1 << 3 | 0 = 8, and Geo is 2 << 3 | 2 =
      // 18 for length-delimited data. The floats run from 3 << 3 | 5 = 29 to 6 << 3 | 5 = 53 for
      // fixed 32-bit values, and Valid is 7 << 3 | 0 = 56.
      if (Timestamp != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(Timestamp);
      }
      if (geo_ != null) {
        output.WriteRawTag(18);
        // WriteMessage writes Geo's length prefix and then its bytes, so Geo's own CalculateSize
        // must also be accurate.
        output.WriteMessage(Geo);
      }
      if (AltM != 0F) {
        output.WriteRawTag(29);
        output.WriteFloat(AltM);
      }
      if (GndSpdKts != 0F) {
        output.WriteRawTag(37);
        output.WriteFloat(GndSpdKts);
      }
      if (GndTrkDegt != 0F) {
        output.WriteRawTag(45);
        output.WriteFloat(GndTrkDegt);
      }
      if (MagVarDeg != 0F) {
        output.WriteRawTag(53);
        output.WriteFloat(MagVarDeg);
      }
      if (Valid != false) {
        output.WriteRawTag(56);
        output.WriteBool(Valid);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      var size = 0;
      if (Timestamp != 0) {
        // One tag byte plus the varint length of Timestamp. For example, 1 takes one byte, 300
        // takes two, and any negative value takes ten because it is sign-extended to 64 bits.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Timestamp);
      }
      if (geo_ != null) {
        // ComputeMessageSize counts Geo's length prefix as well as its body, matching what
        // WriteMessage emits.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Geo);
      }
      if (AltM != 0F) {
        // One tag byte plus four fixed bytes. A message with all four floats non-zero and
        // everything else at its default is 4 × 5 = 20 bytes.
        size += 1 + 4;
      }
      if (GndSpdKts != 0F) {
        size += 1 + 4;
      }
      if (GndTrkDegt != 0F) {
        size += 1 + 4;
      }
      if (MagVarDeg != 0F) {
        size += 1 + 4;
      }
      if (Valid != false) {
        size += 1 + 1;
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Data_GPS other) {
      if (ReferenceEquals(other, null)) {
        return;
      }
      if (other.Timestamp != 0) {
        Timestamp = other.Timestamp;
      }
      // Geo is merged field by field into any existing position, and an empty one is created first
      // when this message has none. Non-default fields of the incoming position overwrite; the
      // rest are kept.
      if (other.geo_ != null) {
        if (geo_ == null) {
          Geo = new global::Solrator.PB_Data_GeoPoint();
        }
        Geo.MergeFrom(other.Geo);
      }
      // A zero in other never overwrites a value here, so merging cannot reset a float back to 0.
      if (other.AltM != 0F) {
        AltM = other.AltM;
      }
      if (other.GndSpdKts != 0F) {
        GndSpdKts = other.GndSpdKts;
      }
      if (other.GndTrkDegt != 0F) {
        GndTrkDegt = other.GndTrkDegt;
      }
      if (other.MagVarDeg != 0F) {
        MagVarDeg = other.MagVarDeg;
      }
      if (other.Valid != false) {
        Valid = other.Valid;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // Loops until ReadTag returns 0 at end of input; a scalar tag seen twice keeps its last
      // value.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Unknown tags, and known fields with an unexpected wire type, are skipped whole
            // instead of stopping the parse.
            input.SkipLastField();
            break;
          case 8: {
            Timestamp = input.ReadInt32();
            break;
          }
          case 18: {
            // A Geo that appears more than once in the stream is merged into the same instance, so
            // later occurrences add to the earlier fields rather than discard them.
            if (geo_ == null) {
              Geo = new global::Solrator.PB_Data_GeoPoint();
            }
            // ReadMessage reads the length prefix and limits the nested parse to that many bytes
            // before control returns to this loop.
            input.ReadMessage(Geo);
            break;
          }
          case 29: {
            AltM = input.ReadFloat();
            break;
          }
          case 37: {
            GndSpdKts = input.ReadFloat();
            break;
          }
          case 45: {
            GndTrkDegt = input.ReadFloat();
            break;
          }
          case 53: {
            MagVarDeg = input.ReadFloat();
            break;
          }
          case 56: {
            Valid = input.ReadBool();
            break;
          }
        }
      }
    }

  }

}

#endregion Designer generated code
