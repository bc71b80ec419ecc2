/*
 * Holds seven boolean flags (Status, Gps, Ahrs, Adahrs, FplSend, FplReceive, Adsb) as a
 * Google.Protobuf message and converts them to and from the protobuf binary format. WriteTo and
 * CalculateSize must agree byte for byte, because Google.Protobuf's serialization helpers size the
 * output from CalculateSize before calling WriteTo. Both skip every flag that is false, so an
 * all-false message encodes to zero bytes. Parsing goes through Parser, which creates an empty
 * instance and feeds the stream to MergeFrom(CodedInputStream). The Descriptor index ties the
 * class to the Solrator schema for reflection and JSON output.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  public sealed class PB_Capabilities : pb::IMessage<PB_Capabilities> {
    /// <summary>
    /// One parser is shared by all callers, and its factory returns a fresh empty message for each
    /// parse, so parsed results never share state.
    /// </summary>
    private static readonly pb::MessageParser<PB_Capabilities> _parser = new pb::MessageParser<PB_Capabilities>(() => new PB_Capabilities());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Capabilities> Parser { get { return _parser; } }

    /// <summary>
    /// Index 2 is this message's position in the Solrator descriptor, so reordering the messages there
    /// would break this lookup.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Capabilities() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Capabilities(PB_Capabilities other) : this() {
      // Every field is a bool value type, so copying the seven fields gives a fully independent
      // copy with no nested messages to clone.
      status_ = other.status_;
      gps_ = other.gps_;
      ahrs_ = other.ahrs_;
      adahrs_ = other.adahrs_;
      fplSend_ = other.fplSend_;
      fplReceive_ = other.fplReceive_;
      adsb_ = other.adsb_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Capabilities Clone() {
      return new PB_Capabilities(this);
    }

    /// <summary>Field number for the "status" field.</summary>
    public const int StatusFieldNumber = 1;
    /// <summary>
    /// Each backing field starts as false, which is also the proto3 default, so a false flag cannot
    /// be told apart from one that was never sent.
    /// </summary>
    private bool status_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Status {
      get { return status_; }
      set {
        status_ = value;
      }
    }

    /// <summary>Field number for the "gps" field.</summary>
    public const int GpsFieldNumber = 2;
    private bool gps_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Gps {
      get { return gps_; }
      set {
        gps_ = value;
      }
    }

    /// <summary>Field number for the "ahrs" field.</summary>
    public const int AhrsFieldNumber = 3;
    private bool ahrs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Ahrs {
      get { return ahrs_; }
      set {
        ahrs_ = value;
      }
    }

    /// <summary>Field number for the "adahrs" field.</summary>
    public const int AdahrsFieldNumber = 4;
    private bool adahrs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Adahrs {
      get { return adahrs_; }
      set {
        adahrs_ = value;
      }
    }

    /// <summary>Field number for the "fpl_send" field.</summary>
    public const int FplSendFieldNumber = 5;
    private bool fplSend_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool FplSend {
      get { return fplSend_; }
      set {
        fplSend_ = value;
      }
    }

    /// <summary>Field number for the "fpl_receive" field.</summary>
    public const int FplReceiveFieldNumber = 6;
    private bool fplReceive_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool FplReceive {
      get { return fplReceive_; }
      set {
        fplReceive_ = value;
      }
    }

    /// <summary>Field number for the "adsb" field.</summary>
    public const int AdsbFieldNumber = 7;
    private bool adsb_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Adsb {
      get { return adsb_; }
      set {
        adsb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_Capabilities);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Capabilities other) {
      // A null argument compares unequal rather than throwing. This includes an object of another
      // type passed through Equals(object), because the as cast turns it into null.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // All seven flags are compared; the order only decides how soon a mismatch returns.
      if (Status != other.Status) return false;
      if (Gps != other.Gps) return false;
      if (Ahrs != other.Ahrs) return false;
      if (Adahrs != other.Adahrs) return false;
      if (FplSend != other.FplSend) return false;
      if (FplReceive != other.FplReceive) return false;
      if (Adsb != other.Adsb) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each true flag, and true hashes to 1 in .NET. With
      // Status and Gps both true the result is 1 ^ 1 ^ 1 = 1; with only Status true it is 0. Equal
      // messages therefore always hash alike, as Equals requires.
      int hash = 1;
      if (Status != false) hash ^= Status.GetHashCode();
      if (Gps != false) hash ^= Gps.GetHashCode();
      if (Ahrs != false) hash ^= Ahrs.GetHashCode();
      if (Adahrs != false) hash ^= Adahrs.GetHashCode();
      if (FplSend != false) hash ^= FplSend.GetHashCode();
      if (FplReceive != false) hash ^= FplReceive.GetHashCode();
      if (Adsb != false) hash ^= Adsb.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Renders the message as diagnostic JSON, using the message descriptor for field names.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // Each tag byte is the field number shifted left three bits, combined with wire type 0
      // (varint). Status is 1 << 3 = 8, Gps 16, and so on up to Adsb at 7 << 3 = 56. False flags
      // are left out, matching the checks in CalculateSize.
      if (Status != false) {
        output.WriteRawTag(8);
        output.WriteBool(Status);
      }
      if (Gps != false) {
        output.WriteRawTag(16);
        output.WriteBool(Gps);
      }
      if (Ahrs != false) {
        output.WriteRawTag(24);
        output.WriteBool(Ahrs);
      }
      if (Adahrs != false) {
        output.WriteRawTag(32);
        output.WriteBool(Adahrs);
      }
      if (FplSend != false) {
        output.WriteRawTag(40);
        output.WriteBool(FplSend);
      }
      if (FplReceive != false) {
        output.WriteRawTag(48);
        output.WriteBool(FplReceive);
      }
      if (Adsb != false) {
        output.WriteRawTag(56);
        output.WriteBool(Adsb);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      var size = 0;
      if (Status != false) {
        // Field numbers 1 to 7 all make single-byte tags, so each true flag costs one tag byte
        // plus one byte for the bool. An all-true message is 7 × 2 = 14 bytes.
        size += 1 + 1;
      }
      if (Gps != false) {
        size += 1 + 1;
      }
      if (Ahrs != false) {
        size += 1 + 1;
      }
      if (Adahrs != false) {
        size += 1 + 1;
      }
      if (FplSend != false) {
        size += 1 + 1;
      }
      if (FplReceive != false) {
        size += 1 + 1;
      }
      if (Adsb != false) {
        size += 1 + 1;
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Capabilities other) {
      if (ReferenceEquals(other, null)) {
        return;
      }
      // Only true values are copied, so merging can set a flag but never clear one. Merging a
      // message whose Gps is false leaves this message's Gps as it was.
      if (other.Status != false) {
        Status = other.Status;
      }
      if (other.Gps != false) {
        Gps = other.Gps;
      }
      if (other.Ahrs != false) {
        Ahrs = other.Ahrs;
      }
      if (other.Adahrs != false) {
        Adahrs = other.Adahrs;
      }
      if (other.FplSend != false) {
        FplSend = other.FplSend;
      }
      if (other.FplReceive != false) {
        FplReceive = other.FplReceive;
      }
      if (other.Adsb != false) {
        Adsb = other.Adsb;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop. A tag that appears twice
      // simply overwrites the earlier value, so the last occurrence wins.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Tags not matched below are skipped whole rather than rejected. This covers field
            // numbers this class does not define and known fields sent with another wire type.
            input.SkipLastField();
            break;
          // Tag 8 is field 1 with wire type 0, the same byte WriteTo emits for Status.
          case 8: {
            Status = input.ReadBool();
            break;
          }
          case 16: {
            Gps = input.ReadBool();
            break;
          }
          case 24: {
            Ahrs = input.ReadBool();
            break;
          }
          case 32: {
            Adahrs = input.ReadBool();
            break;
          }
          case 40: {
            FplSend = input.ReadBool();
            break;
          }
          case 48: {
            FplReceive = input.ReadBool();
            break;
          }
          case 56: {
            Adsb = input.ReadBool();
            break;
          }
        }
      }
    }

  }

}

#endregion Designer generated code
