/*
 * Holds one record of eighteen scalar fields (two int32 values, eight bool flags and eight floats)
 * and converts it to and from the protobuf wire format. Bytes come in through the static Parser,
 * which creates an empty instance and fills it with MergeFrom(CodedInputStream). Bytes go out
 * through WriteTo, whose length CalculateSize predicts, so the two must agree field for field.
 * Both sides skip any field holding its default (0, 0F or false), so such a field is never sent
 * and a reader cannot tell it from one that was absent. Clone, Equals, GetHashCode and
 * MergeFrom(message) cover copying, comparing and combining instances in memory.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {
  #region Messages
  /// <summary>
  /// The class has no static state except the read-only parser and descriptor lookup. Each instance
  /// holds only its own eighteen value-type fields, so instances never share data.
  /// </summary>
  public sealed class PB_Data_ADAHRS : pb::IMessage<PB_Data_ADAHRS> {
    /// <summary>
    /// One parser instance serves all callers. Its factory builds a new empty message for every
    /// parse, so two parsed results never share fields.
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_ADAHRS> _parser = new pb::MessageParser<PB_Data_ADAHRS>(() => new PB_Data_ADAHRS());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Data_ADAHRS> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 4 is this message's position among the message types of the Solrator reflection
      // descriptor.
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[4]; }
    }

    /// <summary>
    /// This explicit interface member returns the same static descriptor, so code that holds the
    /// message only as an IMessage reaches the same metadata.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADAHRS() {
    }

    /// <summary>
    /// All eighteen fields are value types, so plain assignment gives a fully independent copy.
    /// Changing the copy never changes the source. A null argument throws on the first field
    /// access.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADAHRS(PB_Data_ADAHRS other) : this() {
      timestamp_ = other.timestamp_;
      milliseconds_ = other.milliseconds_;
      pitchValid_ = other.pitchValid_;
      pitchDeg_ = other.pitchDeg_;
      rollValid_ = other.rollValid_;
      rollDeg_ = other.rollDeg_;
      headingValid_ = other.headingValid_;
      headingDegm_ = other.headingDegm_;
      lateralAccelValid_ = other.lateralAccelValid_;
      lateralAccelG_ = other.lateralAccelG_;
      altPresValid_ = other.altPresValid_;
      altPresMslM_ = other.altPresMslM_;
      altIndValid_ = other.altIndValid_;
      altIndMslM_ = other.altIndMslM_;
      airspeedTrueValid_ = other.airspeedTrueValid_;
      airspeedTrueKts_ = other.airspeedTrueKts_;
      airspeedIndValid_ = other.airspeedIndValid_;
      airspeedIndKts_ = other.airspeedIndKts_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADAHRS Clone() {
      // This delegates to the copy constructor, so a new field is cloned only if it is also
      // assigned there.
      return new PB_Data_ADAHRS(this);
    }

    /// <summary>Field number for the "timestamp" field.</summary>
    public const int TimestampFieldNumber = 1;
    /// <summary>
    /// Fields 1 and 2 go on the wire as varints. A negative value still costs ten bytes, because
    /// int32 is sign-extended to 64 bits before encoding.
    /// </summary>
    private int timestamp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Timestamp {
      get { return timestamp_; }
      set {
        timestamp_ = value;
      }
    }

    /// <summary>Field number for the "milliseconds" field.</summary>
    public const int MillisecondsFieldNumber = 2;
    private int milliseconds_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Milliseconds {
      get { return milliseconds_; }
      set {
        milliseconds_ = value;
      }
    }

    /// <summary>Field number for the "pitch_valid" field.</summary>
    public const int PitchValidFieldNumber = 3;
    /// <summary>
    /// Each flag is a separate field from the float after it. Nothing in this class links them: a
    /// float is stored, compared, hashed and written whether or not its flag is set.
    /// </summary>
    private bool pitchValid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool PitchValid {
      get { return pitchValid_; }
      set {
        pitchValid_ = value;
      }
    }

    /// <summary>Field number for the "pitch_deg" field.</summary>
    public const int PitchDegFieldNumber = 4;
    /// <summary>
    /// Float fields are written as four fixed bytes. Because -0F == 0F in C#, negative zero counts
    /// as the default, so it is not written and reads back as positive zero.
    /// </summary>
    private float pitchDeg_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float PitchDeg {
      get { return pitchDeg_; }
      set {
        pitchDeg_ = value;
      }
    }

    /// <summary>Field number for the "roll_valid" field.</summary>
    public const int RollValidFieldNumber = 5;
    private bool rollValid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool RollValid {
      get { return rollValid_; }
      set {
        rollValid_ = value;
      }
    }

    /// <summary>Field number for the "roll_deg" field.</summary>
    public const int RollDegFieldNumber = 6;
    private float rollDeg_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float RollDeg {
      get { return rollDeg_; }
      set {
        rollDeg_ = value;
      }
    }

    /// <summary>Field number for the "heading_valid" field.</summary>
    public const int HeadingValidFieldNumber = 7;
    private bool headingValid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HeadingValid {
      get { return headingValid_; }
      set {
        headingValid_ = value;
      }
    }

    /// <summary>Field number for the "heading_degm" field.</summary>
    public const int HeadingDegmFieldNumber = 8;
    private float headingDegm_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float HeadingDegm {
      get { return headingDegm_; }
      set {
        headingDegm_ = value;
      }
    }

    /// <summary>Field number for the "lateral_accel_valid" field.</summary>
    public const int LateralAccelValidFieldNumber = 9;
    private bool lateralAccelValid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool LateralAccelValid {
      get { return lateralAccelValid_; }
      set {
        lateralAccelValid_ = value;
      }
    }

    /// <summary>Field number for the "lateral_accel_g" field.</summary>
    public const int LateralAccelGFieldNumber = 10;
    private float lateralAccelG_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float LateralAccelG {
      get { return lateralAccelG_; }
      set {
        lateralAccelG_ = value;
      }
    }

    /// <summary>Field number for the "alt_pres_valid" field.</summary>
    public const int AltPresValidFieldNumber = 11;
    private bool altPresValid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool AltPresValid {
      get { return altPresValid_; }
      set {
        altPresValid_ = value;
      }
    }

    /// <summary>Field number for the "alt_pres_msl_m" field.</summary>
    public const int AltPresMslMFieldNumber = 12;
    private float altPresMslM_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AltPresMslM {
      get { return altPresMslM_; }
      set {
        altPresMslM_ = value;
      }
    }

    /// <summary>Field number for the "alt_ind_valid" field.</summary>
    public const int AltIndValidFieldNumber = 13;
    private bool altIndValid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool AltIndValid {
      get { return altIndValid_; }
      set {
        altIndValid_ = value;
      }
    }

    /// <summary>Field number for the "alt_ind_msl_m" field.</summary>
    public const int AltIndMslMFieldNumber = 14;
    private float altIndMslM_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AltIndMslM {
      get { return altIndMslM_; }
      set {
        altIndMslM_ = value;
      }
    }

    /// <summary>Field number for the "airspeed_true_valid" field.</summary>
    public const int AirspeedTrueValidFieldNumber = 15;
    private bool airspeedTrueValid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool AirspeedTrueValid {
      get { return airspeedTrueValid_; }
      set {
        airspeedTrueValid_ = value;
      }
    }

    /// <summary>Field number for the "airspeed_true_kts" field.</summary>
    public const int AirspeedTrueKtsFieldNumber = 16;
    private float airspeedTrueKts_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AirspeedTrueKts {
      get { return airspeedTrueKts_; }
      set {
        airspeedTrueKts_ = value;
      }
    }

    /// <summary>Field number for the "airspeed_ind_valid" field.</summary>
    public const int AirspeedIndValidFieldNumber = 17;
    private bool airspeedIndValid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool AirspeedIndValid {
      get { return airspeedIndValid_; }
      set {
        airspeedIndValid_ = value;
      }
    }

    /// <summary>Field number for the "airspeed_ind_kts" field.</summary>
    public const int AirspeedIndKtsFieldNumber = 18;
    private float airspeedIndKts_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AirspeedIndKts {
      get { return airspeedIndKts_; }
      set {
        airspeedIndKts_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // A non-message argument becomes null through the as cast, and the typed overload then
      // returns false.
      return Equals(other as PB_Data_ADAHRS);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Data_ADAHRS other) {
      // A null argument is never equal, so comparing against a missing message returns false
      // instead of throwing.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // A reference to the same instance returns true at once, without comparing fields.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared with != in declaration order, and the first difference returns false.
      // Floats compare by value, so 0F equals -0F, and a NaN field makes two separate instances
      // unequal.
      if (Timestamp != other.Timestamp) return false;
      if (Milliseconds != other.Milliseconds) return false;
      if (PitchValid != other.PitchValid) return false;
      if (PitchDeg != other.PitchDeg) return false;
      if (RollValid != other.RollValid) return false;
      if (RollDeg != other.RollDeg) return false;
      if (HeadingValid != other.HeadingValid) return false;
      if (HeadingDegm != other.HeadingDegm) return false;
      if (LateralAccelValid != other.LateralAccelValid) return false;
      if (LateralAccelG != other.LateralAccelG) return false;
      if (AltPresValid != other.AltPresValid) return false;
      if (AltPresMslM != other.AltPresMslM) return false;
      if (AltIndValid != other.AltIndValid) return false;
      if (AltIndMslM != other.AltIndMslM) return false;
      if (AirspeedTrueValid != other.AirspeedTrueValid) return false;
      if (AirspeedTrueKts != other.AirspeedTrueKts) return false;
      if (AirspeedIndValid != other.AirspeedIndValid) return false;
      if (AirspeedIndKts != other.AirspeedIndKts) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // The hash starts at 1 and XORs in the hash of every non-default field. A fresh message
      // therefore hashes to 1, and fields Equals treats as equal add the same bits. For example,
      // PitchValid and RollValid both true give 1^1^1 = 1, because true hashes to 1.
      int hash = 1;
      // Default fields are skipped here for the same reason WriteTo skips them: an unset field and
      // one holding its default are the same value.
      if (Timestamp != 0) hash ^= Timestamp.GetHashCode();
      if (Milliseconds != 0) hash ^= Milliseconds.GetHashCode();
      if (PitchValid != false) hash ^= PitchValid.GetHashCode();
      if (PitchDeg != 0F) hash ^= PitchDeg.GetHashCode();
      if (RollValid != false) hash ^= RollValid.GetHashCode();
      if (RollDeg != 0F) hash ^= RollDeg.GetHashCode();
      if (HeadingValid != false) hash ^= HeadingValid.GetHashCode();
      if (HeadingDegm != 0F) hash ^= HeadingDegm.GetHashCode();
      if (LateralAccelValid != false) hash ^= LateralAccelValid.GetHashCode();
      if (LateralAccelG != 0F) hash ^= LateralAccelG.GetHashCode();
      if (AltPresValid != false) hash ^= AltPresValid.GetHashCode();
      if (AltPresMslM != 0F) hash ^= AltPresMslM.GetHashCode();
      if (AltIndValid != false) hash ^= AltIndValid.GetHashCode();
      if (AltIndMslM != 0F) hash ^= AltIndMslM.GetHashCode();
      if (AirspeedTrueValid != false) hash ^= AirspeedTrueValid.GetHashCode();
      if (AirspeedTrueKts != 0F) hash ^= AirspeedTrueKts.GetHashCode();
      if (AirspeedIndValid != false) hash ^= AirspeedIndValid.GetHashCode();
      if (AirspeedIndKts != 0F) hash ^= AirspeedIndKts.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // The result is JSON text built by the protobuf JsonFormatter. It is meant for logs and
      // debugging, not for reading back as wire data.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Fields are written in ascending field-number order, and each one is written only when it
    /// differs from its default. An all-default message produces zero bytes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (Timestamp != 0) {
        // Each raw tag is the field number shifted left three bits, ORed with the wire type. Field
        // 1 as a varint (type 0) gives 1<<3|0 = 8.
        output.WriteRawTag(8);
        output.WriteInt32(Timestamp);
      }
      if (Milliseconds != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(Milliseconds);
      }
      if (PitchValid != false) {
        output.WriteRawTag(24);
        output.WriteBool(PitchValid);
      }
      if (PitchDeg != 0F) {
        // Field 4 as a fixed 32-bit float (wire type 5) gives 4<<3|5 = 37. Every float field
        // follows this pattern with its own field number.
        output.WriteRawTag(37);
        output.WriteFloat(PitchDeg);
      }
      if (RollValid != false) {
        output.WriteRawTag(40);
        output.WriteBool(RollValid);
      }
      if (RollDeg != 0F) {
        output.WriteRawTag(53);
        output.WriteFloat(RollDeg);
      }
      if (HeadingValid != false) {
        output.WriteRawTag(56);
        output.WriteBool(HeadingValid);
      }
      if (HeadingDegm != 0F) {
        output.WriteRawTag(69);
        output.WriteFloat(HeadingDegm);
      }
      if (LateralAccelValid != false) {
        output.WriteRawTag(72);
        output.WriteBool(LateralAccelValid);
      }
      if (LateralAccelG != 0F) {
        output.WriteRawTag(85);
        output.WriteFloat(LateralAccelG);
      }
      if (AltPresValid != false) {
        output.WriteRawTag(88);
        output.WriteBool(AltPresValid);
      }
      if (AltPresMslM != 0F) {
        output.WriteRawTag(101);
        output.WriteFloat(AltPresMslM);
      }
      if (AltIndValid != false) {
        output.WriteRawTag(104);
        output.WriteBool(AltIndValid);
      }
      if (AltIndMslM != 0F) {
        output.WriteRawTag(117);
        output.WriteFloat(AltIndMslM);
      }
      if (AirspeedTrueValid != false) {
        output.WriteRawTag(120);
        output.WriteBool(AirspeedTrueValid);
      }
      if (AirspeedTrueKts != 0F) {
        // Field 16 gives 16<<3|5 = 133, which is above 127. Its varint tag therefore takes two
        // bytes: 0x85 (low seven bits plus the continuation bit), then 0x01.
        output.WriteRawTag(133, 1);
        output.WriteFloat(AirspeedTrueKts);
      }
      if (AirspeedIndValid != false) {
        // Field 17 as a bool gives 17<<3|0 = 136, encoded as the two bytes 0x88 and 0x01.
        output.WriteRawTag(136, 1);
        output.WriteBool(AirspeedIndValid);
      }
      if (AirspeedIndKts != 0F) {
        output.WriteRawTag(149, 1);
        output.WriteFloat(AirspeedIndKts);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Each branch must mirror the matching branch in WriteTo, both the default test and the byte
      // count. Otherwise the predicted size and the written bytes differ.
      int size = 0;
      if (Timestamp != 0) {
        // One tag byte plus the varint length of the value. For example, Timestamp = 300 needs two
        // varint bytes, so the total is 1 + 2 = 3. A negative value adds 1 + 10.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Timestamp);
      }
      if (Milliseconds != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Milliseconds);
      }
      if (PitchValid != false) {
        // One tag byte plus one byte for the bool, which is always encoded as 0 or 1.
        size += 1 + 1;
      }
      if (PitchDeg != 0F) {
        // One tag byte plus four bytes, because a float is written fixed-width whatever its value.
        size += 1 + 4;
      }
      if (RollValid != false) {
        size += 1 + 1;
      }
      if (RollDeg != 0F) {
        size += 1 + 4;
      }
      if (HeadingValid != false) {
        size += 1 + 1;
      }
      if (HeadingDegm != 0F) {
        size += 1 + 4;
      }
      if (LateralAccelValid != false) {
        size += 1 + 1;
      }
      if (LateralAccelG != 0F) {
        size += 1 + 4;
      }
      if (AltPresValid != false) {
        size += 1 + 1;
      }
      if (AltPresMslM != 0F) {
        size += 1 + 4;
      }
      if (AltIndValid != false) {
        size += 1 + 1;
      }
      if (AltIndMslM != 0F) {
        size += 1 + 4;
      }
      if (AirspeedTrueValid != false) {
        size += 1 + 1;
      }
      if (AirspeedTrueKts != 0F) {
        // Field numbers 16 and above need a two-byte tag (see WriteTo), so these branches count 2
        // instead of 1.
        size += 2 + 4;
      }
      if (AirspeedIndValid != false) {
        size += 2 + 1;
      }
      if (AirspeedIndKts != 0F) {
        size += 2 + 4;
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Data_ADAHRS other) {
      // Merging from null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Only non-default values overwrite, so a merge cannot reset a field to 0 or false. For
      // example, if this.PitchValid is true and other.PitchValid is false, it stays true.
      if (other.Timestamp != 0) {
        Timestamp = other.Timestamp;
      }
      if (other.Milliseconds != 0) {
        Milliseconds = other.Milliseconds;
      }
      if (other.PitchValid != false) {
        PitchValid = other.PitchValid;
      }
      if (other.PitchDeg != 0F) {
        PitchDeg = other.PitchDeg;
      }
      if (other.RollValid != false) {
        RollValid = other.RollValid;
      }
      if (other.RollDeg != 0F) {
        RollDeg = other.RollDeg;
      }
      if (other.HeadingValid != false) {
        HeadingValid = other.HeadingValid;
      }
      if (other.HeadingDegm != 0F) {
        HeadingDegm = other.HeadingDegm;
      }
      if (other.LateralAccelValid != false) {
        LateralAccelValid = other.LateralAccelValid;
      }
      if (other.LateralAccelG != 0F) {
        LateralAccelG = other.LateralAccelG;
      }
      if (other.AltPresValid != false) {
        AltPresValid = other.AltPresValid;
      }
      if (other.AltPresMslM != 0F) {
        AltPresMslM = other.AltPresMslM;
      }
      if (other.AltIndValid != false) {
        AltIndValid = other.AltIndValid;
      }
      if (other.AltIndMslM != 0F) {
        AltIndMslM = other.AltIndMslM;
      }
      if (other.AirspeedTrueValid != false) {
        AirspeedTrueValid = other.AirspeedTrueValid;
      }
      if (other.AirspeedTrueKts != 0F) {
        AirspeedTrueKts = other.AirspeedTrueKts;
      }
      if (other.AirspeedIndValid != false) {
        AirspeedIndValid = other.AirspeedIndValid;
      }
      if (other.AirspeedIndKts != 0F) {
        AirspeedIndKts = other.AirspeedIndKts;
      }
    }

    /// <summary>
    /// This reads tags until the input ends and assigns each known field as it arrives. Fields that
    /// do not arrive keep their current values, so calling this on a used instance merges into it
    /// rather than replacing it.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 when the stream or its current limit is exhausted, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          // Tags this switch does not list are skipped and discarded, not stored. This covers
          // field numbers it does not know and known numbers sent with another wire type. Writing
          // the message again drops them.
          default:
            input.SkipLastField();
            break;
          // When a field appears more than once in the input, each read overwrites the last, so
          // the final occurrence wins.
          case 8: {
            Timestamp = input.ReadInt32();
            break;
          }
          case 16: {
            Milliseconds = input.ReadInt32();
            break;
          }
          case 24: {
            PitchValid = input.ReadBool();
            break;
          }
          // The case value 37 is the decoded tag, field 4 with wire type 5, and matches what
          // WriteTo emits for PitchDeg.
          case 37: {
            PitchDeg = input.ReadFloat();
            break;
          }
          case 40: {
            RollValid = input.ReadBool();
            break;
          }
          case 53: {
            RollDeg = input.ReadFloat();
            break;
          }
          case 56: {
            HeadingValid = input.ReadBool();
            break;
          }
          case 69: {
            HeadingDegm = input.ReadFloat();
            break;
          }
          case 72: {
            LateralAccelValid = input.ReadBool();
            break;
          }
          case 85: {
            LateralAccelG = input.ReadFloat();
            break;
          }
          case 88: {
            AltPresValid = input.ReadBool();
            break;
          }
          case 101: {
            AltPresMslM = input.ReadFloat();
            break;
          }
          case 104: {
            AltIndValid = input.ReadBool();
            break;
          }
          case 117: {
            AltIndMslM = input.ReadFloat();
            break;
          }
          case 120: {
            AirspeedTrueValid = input.ReadBool();
            break;
          }
          // ReadTag returns the whole decoded tag, so field 16 matches as 133 here, even though
          // WriteTo emitted it as the two bytes 133 and 1.
          case 133: {
            AirspeedTrueKts = input.ReadFloat();
            break;
          }
          case 136: {
            AirspeedIndValid = input.ReadBool();
            break;
          }
          // Field 18 gives 18<<3|5 = 149, the last tag this reader recognises.
          case 149: {
            AirspeedIndKts = input.ReadFloat();
            break;
          }
        }
      }
    }
  }
  #endregion
}
