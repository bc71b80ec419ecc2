#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  #region Messages
  public sealed class PB_BcastMsg : pb::IMessage<PB_BcastMsg>
  {
    /// <summary>
    /// Shared, stateless parser whose factory returns a fresh empty message for each parse.
    /// </summary>
    private static readonly pb::MessageParser<PB_BcastMsg> _parser = new pb::MessageParser<PB_BcastMsg>(() => new PB_BcastMsg());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_BcastMsg> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 is this message's position among the message types in the file descriptor, so that
      // order must stay in step with the descriptor.
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_BcastMsg() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_BcastMsg(PB_BcastMsg other) : this() {
      systemId_ = other.systemId_;
      endpointUuid_ = other.endpointUuid_;
      msgType_ = other.msgType_;
      // Strings and the enum can be shared as they are, but each nested payload gets its own copy
      // through Clone. Edits to the copy's sub-messages therefore never reach the source.
      Heartbeat = other.heartbeat_ != null ? other.Heartbeat.Clone() : null;
      DataGps = other.dataGps_ != null ? other.DataGps.Clone() : null;
      DataAdahrs = other.dataAdahrs_ != null ? other.DataAdahrs.Clone() : null;
      DataAdsb = other.dataAdsb_ != null ? other.DataAdsb.Clone() : null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_BcastMsg Clone() {
      return new PB_BcastMsg(this);
    }

    /// <summary>Field number for the "system_id" field.</summary>
    public const int SystemIdFieldNumber = 1;
    private string systemId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SystemId {
      get { return systemId_; }
      set {
        // Null is rejected with an ArgumentNullException, so this field is never null and Length
        // checks elsewhere are safe. Use "" to mean unset.
        systemId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "endpoint_uuid" field.</summary>
    public const int EndpointUuidFieldNumber = 2;
    private string endpointUuid_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string EndpointUuid {
      get { return endpointUuid_; }
      set {
        endpointUuid_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "msg_type" field.</summary>
    public const int MsgTypeFieldNumber = 3;
    private global::Solrator.PB_BcastMsgType msgType_ = global::Solrator.PB_BcastMsgType.Heartbeat;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_BcastMsgType MsgType {
      get { return msgType_; }
      set {
        msgType_ = value;
      }
    }

    /// <summary>Field number for the "heartbeat" field.</summary>
    public const int HeartbeatFieldNumber = 4;
    /// <summary>
    /// Null means the payload is absent. Unlike the string setters, the nested-message setters
    /// accept null.
    /// </summary>
    private global::Solrator.PB_Heartbeat heartbeat_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_Heartbeat Heartbeat {
      get { return heartbeat_; }
      set {
        heartbeat_ = value;
      }
    }

    /// <summary>Field number for the "data_gps" field.</summary>
    public const int DataGpsFieldNumber = 5;
    private global::Solrator.PB_Data_GPS dataGps_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_Data_GPS DataGps {
      get { return dataGps_; }
      set {
        dataGps_ = value;
      }
    }

    /// <summary>Field number for the "data_adahrs" field.</summary>
    public const int DataAdahrsFieldNumber = 6;
    private global::Solrator.PB_Data_ADAHRS dataAdahrs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_Data_ADAHRS DataAdahrs {
      get { return dataAdahrs_; }
      set {
        dataAdahrs_ = value;
      }
    }

    /// <summary>Field number for the "data_adsb" field.</summary>
    public const int DataAdsbFieldNumber = 7;
    private global::Solrator.PB_Data_ADSB dataAdsb_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_Data_ADSB DataAdsb {
      get { return dataAdsb_; }
      set {
        dataAdsb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_BcastMsg);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_BcastMsg other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Strings compare by value. object.Equals on the nested payloads treats two nulls as equal
      // and calls the payload's own Equals otherwise.
      if (SystemId != other.SystemId) return false;
      if (EndpointUuid != other.EndpointUuid) return false;
      if (MsgType != other.MsgType) return false;
      if (!object.Equals(Heartbeat, other.Heartbeat)) return false;
      if (!object.Equals(DataGps, other.DataGps)) return false;
      if (!object.Equals(DataAdahrs, other.DataAdahrs)) return false;
      if (!object.Equals(DataAdsb, other.DataAdsb)) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Fields at their default value add nothing to the hash. For example, a message with only
      // SystemId "" and MsgType Heartbeat hashes to 1, just like a new empty message, which it
      // also equals.
      int hash = 1;
      if (SystemId.Length != 0) hash ^= SystemId.GetHashCode();
      if (EndpointUuid.Length != 0) hash ^= EndpointUuid.GetHashCode();
      if (MsgType != global::Solrator.PB_BcastMsgType.Heartbeat) hash ^= MsgType.GetHashCode();
      if (heartbeat_ != null) hash ^= Heartbeat.GetHashCode();
      if (dataGps_ != null) hash ^= DataGps.GetHashCode();
      if (dataAdahrs_ != null) hash ^= DataAdahrs.GetHashCode();
      if (dataAdsb_ != null) hash ^= DataAdsb.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // Each tag is the field number shifted left three bits, OR the wire type. For SystemId, (1
      // << 3) | 2 = 10, a length-delimited string. For MsgType, (3 << 3) | 0 = 24, a varint.
      if (SystemId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(SystemId);
      }
      if (EndpointUuid.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(EndpointUuid);
      }
      // Heartbeat is the enum's default value, so it is never written. A reader that sees no field
      // 3 gets Heartbeat back.
      if (MsgType != global::Solrator.PB_BcastMsgType.Heartbeat) {
        output.WriteRawTag(24);
        output.WriteEnum((int) MsgType);
      }
      if (heartbeat_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(Heartbeat);
      }
      if (dataGps_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(DataGps);
      }
      if (dataAdahrs_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(DataAdahrs);
      }
      if (dataAdsb_ != null) {
        output.WriteRawTag(58);
        output.WriteMessage(DataAdsb);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // The leading 1 counts the tag byte, since every field number here is below 16 and its tag
      // fits in one byte. ComputeStringSize includes the length prefix, so SystemId "abc" adds 1 +
      // 1 + 3 = 5 bytes.
      int size = 0;
      if (SystemId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SystemId);
      }
      if (EndpointUuid.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(EndpointUuid);
      }
      if (MsgType != global::Solrator.PB_BcastMsgType.Heartbeat) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) MsgType);
      }
      if (heartbeat_ != null) {
        // ComputeMessageSize adds the nested payload's own size plus its varint length prefix.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Heartbeat);
      }
      if (dataGps_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DataGps);
      }
      if (dataAdahrs_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DataAdahrs);
      }
      if (dataAdsb_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DataAdsb);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_BcastMsg other) {
      if (other == null) {
        return;
      }
      // Only non-default values overwrite this message. An empty string, or Heartbeat as the type,
      // in `other` leaves the current value as it is rather than clearing it.
      if (other.SystemId.Length != 0) {
        SystemId = other.SystemId;
      }
      if (other.EndpointUuid.Length != 0) {
        EndpointUuid = other.EndpointUuid;
      }
      if (other.MsgType != global::Solrator.PB_BcastMsgType.Heartbeat) {
        MsgType = other.MsgType;
      }
      if (other.heartbeat_ != null) {
        // A missing target payload is first created empty, then filled field by field. An existing
        // payload is merged into, not replaced.
        if (heartbeat_ == null) {
          heartbeat_ = new global::Solrator.PB_Heartbeat();
        }
        Heartbeat.MergeFrom(other.Heartbeat);
      }
      if (other.dataGps_ != null) {
        if (dataGps_ == null) {
          dataGps_ = new global::Solrator.PB_Data_GPS();
        }
        DataGps.MergeFrom(other.DataGps);
      }
      if (other.dataAdahrs_ != null) {
        if (dataAdahrs_ == null) {
          dataAdahrs_ = new global::Solrator.PB_Data_ADAHRS();
        }
        DataAdahrs.MergeFrom(other.DataAdahrs);
      }
      if (other.dataAdsb_ != null) {
        if (dataAdsb_ == null) {
          dataAdsb_ = new global::Solrator.PB_Data_ADSB();
        }
        DataAdsb.MergeFrom(other.DataAdsb);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Unknown or unexpected tags are skipped, including a known field number sent with a
            // different wire type. The data is read past and dropped, not kept.
            input.SkipLastField();
            break;
          case 10: {
            SystemId = input.ReadString();
            break;
          }
          case 18: {
            EndpointUuid = input.ReadString();
            break;
          }
          case 24: {
            // The varint is cast straight to the enum, so a number with no named member is stored
            // as that raw value. It is assigned to the backing field, skipping the setter.
            msgType_ = (global::Solrator.PB_BcastMsgType) input.ReadEnum();
            break;
          }
          case 34: {
            // If the same nested field appears more than once in the input, later occurrences
            // merge into the instance already built. They do not replace it.
            if (heartbeat_ == null) {
              heartbeat_ = new global::Solrator.PB_Heartbeat();
            }
            // ReadMessage reads the length prefix and parses only that many bytes into the
            // payload.
            input.ReadMessage(heartbeat_);
            break;
          }
          case 42: {
            if (dataGps_ == null) {
              dataGps_ = new global::Solrator.PB_Data_GPS();
            }
            input.ReadMessage(dataGps_);
            break;
          }
          case 50: {
            if (dataAdahrs_ == null) {
              dataAdahrs_ = new global::Solrator.PB_Data_ADAHRS();
            }
            input.ReadMessage(dataAdahrs_);
            break;
          }
          case 58: {
            if (dataAdsb_ == null) {
              dataAdsb_ = new global::Solrator.PB_Data_ADSB();
            }
            input.ReadMessage(dataAdsb_);
            break;
          }
        }
      }
    }
  }
  #endregion
}
#endregion Designer generated code
