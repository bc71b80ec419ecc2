/*
 * Holds one message with a single bytes field, raw_data, and converts it to and from the protobuf
 * binary wire format through Google.Protobuf's CodedOutputStream and CodedInputStream. Under
 * proto3 rules an empty byte string counts as unset, so WriteTo, CalculateSize, GetHashCode and
 * MergeFrom(PB_Data_ADSB) all skip it. CalculateSize must match what WriteTo emits byte for byte,
 * because that size becomes the length prefix when the message is written inside another.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  #region Messages
  public sealed class PB_Data_ADSB : pb::IMessage<PB_Data_ADSB> {
    /// <summary>
    /// The factory lambda gives the parser a fresh empty instance to fill for each parse.
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_ADSB> _parser = new pb::MessageParser<PB_Data_ADSB>(() => new PB_Data_ADSB());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Data_ADSB> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // The descriptor is entry 5 in the message list held by SolratorReflection, so this index
      // must follow that list's order.
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[5]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADSB() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADSB(PB_Data_ADSB other) : this() {
      // ByteString is immutable, so sharing the reference gives the copy independent state.
      rawData_ = other.rawData_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADSB Clone() {
      return new PB_Data_ADSB(this);
    }

    /// <summary>Field number for the "raw_data" field.</summary>
    public const int RawDataFieldNumber = 1;
    private pb::ByteString rawData_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pb::ByteString RawData {
      get { return rawData_; }
      set {
        // CheckNotNull throws on null, so RawData is never null and the Length checks below need
        // no null test.
        rawData_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_ADSB);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Data_ADSB other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // ByteString overloads != to compare contents, not references.
      if (RawData != other.RawData) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      // Only a non-empty value enters the hash, so an empty field hashes like a fresh instance,
      // which matches Equals.
      if (RawData.Length != 0) hash ^= RawData.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (RawData.Length != 0) {
        // Tag 10 is field 1 shifted left three bits, with wire type 2 (length-delimited) in the
        // low bits.
        output.WriteRawTag(10);
        output.WriteBytes(RawData);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (RawData.Length != 0) {
        // The 1 counts the single tag byte; ComputeBytesSize adds the length prefix plus the data.
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(RawData);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Data_ADSB other) {
      if (other == null) {
        return;
      }
      // An empty source leaves the current value in place rather than clearing it.
      if (other.RawData.Length != 0) {
        RawData = other.RawData;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at end of input, which ends the loop; unknown tags are skipped and
      // dropped.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 10: {
            RawData = input.ReadBytes();
            break;
          }
        }
      }
    }

  }
  #endregion
}

#endregion
