/*
 * Two protobuf message types carry a typed reply (type, payload length, filename) over the wire;
 * the reply's type field is a PB_TransactionReplyType whose default is AckWrong. Writing encodes
 * only the fields that differ from their defaults (AckWrong, 0 and the empty string), and reading
 * sets fields by tag, so a default value is never sent and comes back as the default.
 * CalculateSize must agree byte for byte with WriteTo, because the protobuf runtime sizes buffers
 * from it before writing. Equality and hashing cover the same three fields.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Solrator {
  public sealed class PB_Data_TransactionReply : pb::IMessage<PB_Data_TransactionReply> {
    /// <summary>
    /// One shared parser builds each message by calling the parameterless constructor and then
    /// reading the stream into it.
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_TransactionReply> _parser = new pb::MessageParser<PB_Data_TransactionReply>(() => new PB_Data_TransactionReply());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<PB_Data_TransactionReply> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // The index picks this message out of the SolratorReflection file descriptor's message list,
      // so it must match the message's position there or reflection and JSON output will describe
      // the wrong type.
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[10]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public PB_Data_TransactionReply() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public PB_Data_TransactionReply(PB_Data_TransactionReply other) : this() {
      // Copies all three fields; the filename is an immutable string, so sharing the reference
      // cannot let the clone and the source affect each other.
      transactionReplyType_ = other.transactionReplyType_;
      payloadLength_ = other.payloadLength_;
      filename_ = other.filename_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public PB_Data_TransactionReply Clone() {
      return new PB_Data_TransactionReply(this);
    }

    /// <summary>Field number for the "transactionReplyType" field.</summary>
    public const int TransactionReplyTypeFieldNumber = 1;
    private global::Solrator.PB_TransactionReplyType transactionReplyType_ = global::Solrator.PB_TransactionReplyType.AckWrong;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::Solrator.PB_TransactionReplyType TransactionReplyType {
      get { return transactionReplyType_; }
      set {
        transactionReplyType_ = value;
      }
    }

    /// <summary>Field number for the "payloadLength" field.</summary>
    public const int PayloadLengthFieldNumber = 2;
    private int payloadLength_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int PayloadLength {
      get { return payloadLength_; }
      set {
        payloadLength_ = value;
      }
    }

    /// <summary>Field number for the "filename" field.</summary>
    public const int FilenameFieldNumber = 3;
    private string filename_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string Filename {
      get { return filename_; }
      set {
        // Null is rejected with an exception, which keeps the invariant that the filename is never
        // null and lets the Length checks below run without a null check.
        filename_ = pb::ProtoPreconditions.CheckNotNull(value, StringTable.Lookup(38087));
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_TransactionReply);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(PB_Data_TransactionReply other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (TransactionReplyType != other.TransactionReplyType) return false;
      if (PayloadLength != other.PayloadLength) return false;
      // The string operator compares by value (ordinal), not by reference.
      if (Filename != other.Filename) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      // Starting at 1 and XOR-ing only non-default fields makes a message with every field at its
      // default hash to 1.
      if (TransactionReplyType != global::Solrator.PB_TransactionReplyType.AckWrong) hash ^= TransactionReplyType.GetHashCode();
      if (PayloadLength != 0) hash ^= PayloadLength.GetHashCode();
      if (Filename.Length != 0) hash ^= Filename.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      if (TransactionReplyType != global::Solrator.PB_TransactionReplyType.AckWrong) {
        // Tag 8 is field 1 with the varint wire type (1 << 3 | 0); the enum goes out as its
        // integer value.
        output.WriteRawTag(8);
        output.WriteEnum((int) TransactionReplyType);
      }
      if (PayloadLength != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(PayloadLength);
      }
      if (Filename.Length != 0) {
        // Tag 26 is field 3 with the length-delimited wire type (3 << 3 | 2), followed by the
        // UTF-8 byte count and the bytes.
        output.WriteRawTag(26);
        output.WriteString(Filename);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (TransactionReplyType != global::Solrator.PB_TransactionReplyType.AckWrong) {
        // Each tag takes one byte because every field number is below 16; for example a
        // PayloadLength of 300 adds 1 + 2 = 3 bytes, while any negative int32 costs 1 + 10 bytes.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) TransactionReplyType);
      }
      if (PayloadLength != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(PayloadLength);
      }
      if (Filename.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Filename);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(PB_Data_TransactionReply other) {
      // A null source leaves this message unchanged rather than throwing.
      if (other == null) {
        return;
      }
      // Because default values count as unset, merging can overwrite a field but can never reset
      // it to AckWrong, 0 or the empty string.
      if (other.TransactionReplyType != global::Solrator.PB_TransactionReplyType.AckWrong) {
        TransactionReplyType = other.TransactionReplyType;
      }
      if (other.PayloadLength != 0) {
        PayloadLength = other.PayloadLength;
      }
      if (other.Filename.Length != 0) {
        Filename = other.Filename;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop; when a tag appears more
      // than once, the last value read wins.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Unknown fields are skipped and dropped, so they do not survive a read-then-write
            // round trip.
            input.SkipLastField();
            break;
          case 8: {
            // The enum is stored from its raw integer without checking that the number names a
            // defined PB_TransactionReplyType member.
            transactionReplyType_ = (global::Solrator.PB_TransactionReplyType) input.ReadEnum();
            break;
          }
          case 16: {
            PayloadLength = input.ReadInt32();
            break;
          }
          case 26: {
            Filename = input.ReadString();
            break;
          }
        }
      }
    }
  }
}
