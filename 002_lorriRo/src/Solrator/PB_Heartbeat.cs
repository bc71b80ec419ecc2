/*
 * Holds one heartbeat record and converts it to and from the protocol buffers binary wire format.
 * The record has a system id, a timestamp, an address and port, a flag, a nested capabilities
 * message and several product text fields. Strings default to empty and their setters reject null,
 * so every Length check below is safe. WriteTo and CalculateSize must skip the same default-valued
 * fields, because callers that size a buffer and then write depend on the two agreeing. The two
 * MergeFrom overloads read from a stream or from another instance, while Equals, GetHashCode and
 * the copy constructor all cover the same twelve fields.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  #region Messages
  /// <summary>
  /// "Heartbeat" message
  /// </summary>
  public sealed class PB_Heartbeat : pb::IMessage<PB_Heartbeat> {
    /// <summary>
    /// Shared parser whose factory makes an empty instance for each parse; the parsed fields are
    /// then merged into that instance.
    /// </summary>
    private static readonly pb::MessageParser<PB_Heartbeat> _parser = new pb::MessageParser<PB_Heartbeat>(() => new PB_Heartbeat());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Heartbeat> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Takes entry 1 from the shared file descriptor's message list, so this index must match
      // where the message sits in that list.
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Heartbeat() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Heartbeat(PB_Heartbeat other) : this() {
      systemId_ = other.systemId_;
      timestamp_ = other.timestamp_;
      ipAddress_ = other.ipAddress_;
      ipPort_ = other.ipPort_;
      isEfis_ = other.isEfis_;
      // The nested message is cloned so the copy never shares a mutable Capabilities instance with
      // the source, and a null stays null; strings are immutable and are copied by reference.
      Capabilities = other.capabilities_ != null ? other.Capabilities.Clone() : null;
      prodMake_ = other.prodMake_;
      prodName_ = other.prodName_;
      prodModel_ = other.prodModel_;
      prodSerial_ = other.prodSerial_;
      prodFirmware_ = other.prodFirmware_;
      hostname_ = other.hostname_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Heartbeat Clone() {
      return new PB_Heartbeat(this);
    }

    /// <summary>Field number for the "SystemId" field.</summary>
    public const int SystemIdFieldNumber = 1;
    /// <summary>
    /// Starts as an empty string rather than null, which counts as "unset": it is not written, not
    /// merged and not hashed.
    /// </summary>
    private string systemId_ = "";
    /// <summary>
    /// System id of the sending peer
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SystemId {
      get { return systemId_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, so the field can only hold a real
        // string.
        systemId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "Timestamp" field.</summary>
    public const int TimestampFieldNumber = 2;
    /// <summary>
    /// Zero counts as unset, so a timestamp of 0 is never sent and cannot overwrite another value
    /// during a merge.
    /// </summary>
    private int timestamp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Timestamp {
      get { return timestamp_; }
      set {
        timestamp_ = value;
      }
    }

    /// <summary>Field number for the "IpAddress" field.</summary>
    public const int IpAddressFieldNumber = 3;
    private string ipAddress_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string IpAddress {
      get { return ipAddress_; }
      set {
        ipAddress_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "IpPort" field.</summary>
    public const int IpPortFieldNumber = 4;
    /// <summary>
    /// Zero counts as unset in the same way, so port 0 never appears on the wire.
    /// </summary>
    private uint ipPort_;
    /// <summary>
    /// Corresponding port
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint IpPort {
      get { return ipPort_; }
      set {
        ipPort_ = value;
      }
    }

    /// <summary>Field number for the "IsEfis" field.</summary>
    public const int IsEfisFieldNumber = 5;
    private bool isEfis_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool IsEfis {
      get { return isEfis_; }
      set {
        isEfis_ = value;
      }
    }

    /// <summary>Field number for the "Capabilities" field.</summary>
    public const int CapabilitiesFieldNumber = 6;
    /// <summary>
    /// Null means the nested message is absent, which differs from a present but empty one: null is
    /// not written, while an empty one is written as a tag with length 0.
    /// </summary>
    private global::Solrator.PB_Capabilities capabilities_;
    /// <summary>
    /// The capabilities of the sender
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_Capabilities Capabilities {
      get { return capabilities_; }
      set {
        capabilities_ = value;
      }
    }

    /// <summary>Field number for the "ProdMake" field.</summary>
    public const int ProdMakeFieldNumber = 7;
    private string prodMake_ = "";
    /// <summary>
    /// Textual hardware description
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ProdMake {
      get { return prodMake_; }
      set {
        prodMake_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ProdName" field.</summary>
    public const int ProdNameFieldNumber = 8;
    private string prodName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ProdName {
      get { return prodName_; }
      set {
        prodName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ProdModel" field.</summary>
    public const int ProdModelFieldNumber = 9;
    private string prodModel_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ProdModel {
      get { return prodModel_; }
      set {
        prodModel_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ProdSerial" field.</summary>
    public const int ProdSerialFieldNumber = 10;
    private string prodSerial_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ProdSerial {
      get { return prodSerial_; }
      set {
        prodSerial_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ProdFirmware" field.</summary>
    public const int ProdFirmwareFieldNumber = 11;
    private string prodFirmware_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ProdFirmware {
      get { return prodFirmware_; }
      set {
        prodFirmware_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "Hostname" field.</summary>
    public const int HostnameFieldNumber = 12;
    private string hostname_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Hostname {
      get { return hostname_; }
      set {
        hostname_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // The as cast gives null for any other type, so the typed overload returns false for it.
      return Equals(other as PB_Heartbeat);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Heartbeat other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String comparison here is by value and ordinal, not by reference.
      if (SystemId != other.SystemId) return false;
      if (Timestamp != other.Timestamp) return false;
      if (IpAddress != other.IpAddress) return false;
      if (IpPort != other.IpPort) return false;
      if (IsEfis != other.IsEfis) return false;
      // object.Equals treats two nulls as equal and a single null as unequal, then falls back to
      // the nested message's own Equals.
      if (!object.Equals(Capabilities, other.Capabilities)) return false;
      if (ProdMake != other.ProdMake) return false;
      if (ProdName != other.ProdName) return false;
      if (ProdModel != other.ProdModel) return false;
      if (ProdSerial != other.ProdSerial) return false;
      if (ProdFirmware != other.ProdFirmware) return false;
      if (Hostname != other.Hostname) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      // XORs the hashes of non-default fields into a start value of 1, so an instance holding only
      // defaults hashes to 1, and equal instances get equal hashes because defaults add nothing.
      if (SystemId.Length != 0) hash ^= SystemId.GetHashCode();
      if (Timestamp != 0) hash ^= Timestamp.GetHashCode();
      if (IpAddress.Length != 0) hash ^= IpAddress.GetHashCode();
      if (IpPort != 0) hash ^= IpPort.GetHashCode();
      if (IsEfis != false) hash ^= IsEfis.GetHashCode();
      if (capabilities_ != null) hash ^= Capabilities.GetHashCode();
      if (ProdMake.Length != 0) hash ^= ProdMake.GetHashCode();
      if (ProdName.Length != 0) hash ^= ProdName.GetHashCode();
      if (ProdModel.Length != 0) hash ^= ProdModel.GetHashCode();
      if (ProdSerial.Length != 0) hash ^= ProdSerial.GetHashCode();
      if (ProdFirmware.Length != 0) hash ^= ProdFirmware.GetHashCode();
      if (Hostname.Length != 0) hash ^= Hostname.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces JSON meant for diagnostics, not for exchange.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // Each field is written as a tag followed by its value, in field-number order. The tag is
      // (field number << 3) | wire type, so 10 is field 1 with wire type 2 (length-delimited).
      if (SystemId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(SystemId);
      }
      if (Timestamp != 0) {
        // 16 is field 2 with wire type 0 (varint); a negative int32 is sign-extended and takes 10
        // bytes.
        output.WriteRawTag(16);
        output.WriteInt32(Timestamp);
      }
      if (IpAddress.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(IpAddress);
      }
      if (IpPort != 0) {
        output.WriteRawTag(32);
        // Tag 32 is field 4 as a varint; port 8080 encodes as 2 bytes, so this field costs 3
        // bytes.
        output.WriteUInt32(IpPort);
      }
      if (IsEfis != false) {
        output.WriteRawTag(40);
        output.WriteBool(IsEfis);
      }
      if (capabilities_ != null) {
        // 50 is field 6, length-delimited; the nested message is written as a length prefix and
        // then its body.
        output.WriteRawTag(50);
        output.WriteMessage(Capabilities);
      }
      if (ProdMake.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(ProdMake);
      }
      if (ProdName.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(ProdName);
      }
      if (ProdModel.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(ProdModel);
      }
      if (ProdSerial.Length != 0) {
        output.WriteRawTag(82);
        output.WriteString(ProdSerial);
      }
      if (ProdFirmware.Length != 0) {
        output.WriteRawTag(90);
        output.WriteString(ProdFirmware);
      }
      if (Hostname.Length != 0) {
        // 98 is field 12, length-delimited, the last field written.
        output.WriteRawTag(98);
        output.WriteString(Hostname);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // All field numbers are 15 or less, so every tag fits in one byte, which is where each "1 +"
      // comes from.
      int size = 0;
      if (SystemId.Length != 0) {
        // ComputeStringSize counts the UTF-8 bytes plus their length prefix; "abc" gives 1 + 3, so
        // this field adds 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SystemId);
      }
      if (Timestamp != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Timestamp);
      }
      if (IpAddress.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(IpAddress);
      }
      if (IpPort != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(IpPort);
      }
      if (IsEfis != false) {
        // A true bool takes 1 tag byte plus 1 value byte.
        size += 1 + 1;
      }
      if (capabilities_ != null) {
        // ComputeMessageSize already includes the nested message's length prefix.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Capabilities);
      }
      if (ProdMake.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdMake);
      }
      if (ProdName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdName);
      }
      if (ProdModel.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdModel);
      }
      if (ProdSerial.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdSerial);
      }
      if (ProdFirmware.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdFirmware);
      }
      if (Hostname.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Hostname);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Heartbeat other) {
      // Merging from null leaves this instance unchanged.
      if (ReferenceEquals(other, null)) {
        return;
      }
      // Only non-default values from the other instance overwrite this one, so a merge cannot
      // clear a field. If this SystemId is "a" and the other's is "", the result keeps "a".
      if (other.SystemId.Length != 0) {
        SystemId = other.SystemId;
      }
      if (other.Timestamp != 0) {
        Timestamp = other.Timestamp;
      }
      if (other.IpAddress.Length != 0) {
        IpAddress = other.IpAddress;
      }
      if (other.IpPort != 0) {
        IpPort = other.IpPort;
      }
      if (other.IsEfis != false) {
        IsEfis = other.IsEfis;
      }
      if (other.capabilities_ != null) {
        // The nested message is merged field by field rather than replaced, and an empty instance
        // is created first if this one has none.
        if (capabilities_ == null) {
          capabilities_ = new global::Solrator.PB_Capabilities();
        }
        Capabilities.MergeFrom(other.Capabilities);
      }
      if (other.ProdMake.Length != 0) {
        ProdMake = other.ProdMake;
      }
      if (other.ProdName.Length != 0) {
        ProdName = other.ProdName;
      }
      if (other.ProdModel.Length != 0) {
        ProdModel = other.ProdModel;
      }
      if (other.ProdSerial.Length != 0) {
        ProdSerial = other.ProdSerial;
      }
      if (other.ProdFirmware.Length != 0) {
        ProdFirmware = other.ProdFirmware;
      }
      if (other.Hostname.Length != 0) {
        Hostname = other.Hostname;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
          switch(tag) {
            default:
              // Unknown tags are skipped and not kept, so they are lost if the message is written
              // again. A known field number sent with an unexpected wire type (such as tag 8 for
              // field 1) also lands here and is dropped.
              input.SkipLastField();
              break;
            case 10: {
              // If a field appears more than once, each read overwrites the previous one, so the
              // last value wins.
              SystemId = input.ReadString();
              break;
            }
            case 16: {
              // Reads a varint and keeps its low 32 bits as a signed value.
              Timestamp = input.ReadInt32();
              break;
            }
            case 26: {
              IpAddress = input.ReadString();
              break;
            }
            case 32: {
              IpPort = input.ReadUInt32();
              break;
            }
            case 40: {
              IsEfis = input.ReadBool();
              break;
            }
            case 50: {
              // Repeated occurrences of field 6 merge into the same nested instance instead of
              // replacing it, matching the instance merge above.
              if (capabilities_ == null) {
                capabilities_ = new global::Solrator.PB_Capabilities();
              }
              // ReadMessage reads the length prefix and limits the nested read to that many bytes.
              input.ReadMessage(capabilities_);
              break;
            }
            case 58: {
              ProdMake = input.ReadString();
              break;
            }
            case 66: {
              ProdName = input.ReadString();
              break;
            }
            case 74: {
              ProdModel = input.ReadString();
              break;
            }
            case 82: {
              ProdSerial = input.ReadString();
              break;
            }
            case 90: {
              ProdFirmware = input.ReadString();
              break;
            }
            case 98: {
              // Tag 98 carries the hostname; like the other strings, it passes through the
              // non-null setter.
              Hostname = input.ReadString();
              break;
            }
          }
      }
    }

  }

  #endregion

}
