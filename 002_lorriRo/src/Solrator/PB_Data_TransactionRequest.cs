/*
 * These classes map request messages to and from the protobuf wire format: a
 * PB_TransactionRequestType, a payload length, a filename and a fetch index. WriteTo emits a field
 * only when it differs from its default (Oanpb, 0 or the empty string), so a reader that sees no
 * tag for a field keeps its default. CalculateSize has to produce the same byte count WriteTo
 * writes, since the protobuf runtime relies on it to size the output. MergeFrom(CodedInputStream)
 * fills an existing instance, so parsing into a non-empty message keeps any field the input does
 * not mention.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Solrator {
  public sealed class PB_Data_TransactionRequest : pb::IMessage<PB_Data_TransactionRequest> {
    /// <summary>
    /// Each parse starts from a new message with all four fields at their defaults, so nothing
    /// carries over from an earlier parse.
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_TransactionRequest> _parser = new pb::MessageParser<PB_Data_TransactionRequest>(() => new PB_Data_TransactionRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<PB_Data_TransactionRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Position 9 in the SolratorReflection file descriptor's message list must stay in step with
      // this type, or reflection-based formatting will use another message's layout.
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[9]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public PB_Data_TransactionRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public PB_Data_TransactionRequest(PB_Data_TransactionRequest other) : this() {
      // The enum and the two ints are value types and the filename is an immutable string, so the
      // copy is independent of the source.
      transactionRequestType_ = other.transactionRequestType_;
      payloadLength_ = other.payloadLength_;
      filename_ = other.filename_;
      fetchIndex_ = other.fetchIndex_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public PB_Data_TransactionRequest Clone() {
      return new PB_Data_TransactionRequest(this);
    }

    /// <summary>Field number for the "transactionRequestType" field.</summary>
    public const int TransactionRequestTypeFieldNumber = 1;
    private global::Solrator.PB_TransactionRequestType transactionRequestType_ = global::Solrator.PB_TransactionRequestType.Oanpb;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::Solrator.PB_TransactionRequestType TransactionRequestType {
      get { return transactionRequestType_; }
      set {
        transactionRequestType_ = value;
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
        // Throws on null so later Length checks and serialization never meet a null filename.
        filename_ = pb::ProtoPreconditions.CheckNotNull(value, StringTable.Lookup(38087));
      }
    }

    /// <summary>Field number for the "fetchIndex" field.</summary>
    public const int FetchIndexFieldNumber = 4;
    private int fetchIndex_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int FetchIndex {
      get { return fetchIndex_; }
      set {
        fetchIndex_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_TransactionRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(PB_Data_TransactionRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // All four fields must match; the unset check does not apply here, so a default value
      // compares equal only to the same default.
      if (TransactionRequestType != other.TransactionRequestType) return false;
      if (PayloadLength != other.PayloadLength) return false;
      if (Filename != other.Filename) return false;
      if (FetchIndex != other.FetchIndex) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      // Only fields that differ from their defaults are mixed in, which matches the fields WriteTo
      // emits; two equal messages therefore always produce the same hash.
      if (TransactionRequestType != global::Solrator.PB_TransactionRequestType.Oanpb) hash ^= TransactionRequestType.GetHashCode();
      if (PayloadLength != 0) hash ^= PayloadLength.GetHashCode();
      if (Filename.Length != 0) hash ^= Filename.GetHashCode();
      if (FetchIndex != 0) hash ^= FetchIndex.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      if (TransactionRequestType != global::Solrator.PB_TransactionRequestType.Oanpb) {
        // Field 1, varint wire type: tag byte (1 << 3) | 0 = 8.
        output.WriteRawTag(8);
        output.WriteEnum((int) TransactionRequestType);
      }
      if (PayloadLength != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(PayloadLength);
      }
      if (Filename.Length != 0) {
        // Field 3, length-delimited: (3 << 3) | 2 = 26, then the length prefix and the UTF-8
        // bytes.
        output.WriteRawTag(26);
        output.WriteString(Filename);
      }
      if (FetchIndex != 0) {
        // Field 4, varint wire type: (4 << 3) | 0 = 32; a negative FetchIndex is written as a
        // 10-byte varint.
        output.WriteRawTag(32);
        output.WriteInt32(FetchIndex);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (TransactionRequestType != global::Solrator.PB_TransactionRequestType.Oanpb) {
        // Every tag here costs one byte because the field numbers 1 to 4 are all below 16; for
        // example FetchIndex = 5 adds 1 + 1 = 2 bytes.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) TransactionRequestType);
      }
      if (PayloadLength != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(PayloadLength);
      }
      if (Filename.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Filename);
      }
      if (FetchIndex != 0) {
        // For example FetchIndex = 200 adds 1 + 2 = 3 bytes, since values from 128 up need a
        // second varint byte.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(FetchIndex);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(PB_Data_TransactionRequest other) {
      // Merging from null is a no-op.
      if (other == null) {
        return;
      }
      // A source field still at its default (Oanpb, 0 or the empty string) leaves this message's
      // field unchanged, so a merge cannot clear a value.
      if (other.TransactionRequestType != global::Solrator.PB_TransactionRequestType.Oanpb) {
        TransactionRequestType = other.TransactionRequestType;
      }
      if (other.PayloadLength != 0) {
        PayloadLength = other.PayloadLength;
      }
      if (other.Filename.Length != 0) {
        Filename = other.Filename;
      }
      if (other.FetchIndex != 0) {
        FetchIndex = other.FetchIndex;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // Reading stops when ReadTag returns 0 at the end of the input; a field that appears more
      // than once keeps the last value read.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Unknown tags are skipped and discarded, so extra fields from a newer sender are lost
            // on re-serialization.
            input.SkipLastField();
            break;
          case 8: {
            // The raw integer is cast to PB_TransactionRequestType unchecked, so a number with no
            // matching member is kept as-is.
            transactionRequestType_ = (global::Solrator.PB_TransactionRequestType) input.ReadEnum();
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
          case 32: {
            // A tag-32 field overwrites any FetchIndex already on the instance, including a value
            // set before the merge.
            FetchIndex = input.ReadInt32();
            break;
          }
        }
      }
    }
  }
}
