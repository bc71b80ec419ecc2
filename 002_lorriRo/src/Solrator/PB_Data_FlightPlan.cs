#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  #region Messages
  /// <summary>
  /// A flight plan pushed to a SkyView display: its name and its waypoints in order. (The
  /// reflection info lists two more fields, hidden with the descriptor; nothing sets them.)
  /// </summary>
  public sealed class PB_Data_FlightPlan : pb::IMessage<PB_Data_FlightPlan> {
    private static readonly pb::MessageParser<PB_Data_FlightPlan> _parser = new pb::MessageParser<PB_Data_FlightPlan>(() => new PB_Data_FlightPlan());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Data_FlightPlan> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[7]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FlightPlan() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FlightPlan(PB_Data_FlightPlan other) : this() {
      name_ = other.name_;
      waypoint_ = other.waypoint_.Clone();
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FlightPlan Clone() {
      return new PB_Data_FlightPlan(this);
    }

    /// <summary>Field number for the "name" field.</summary>
    public const int NameFieldNumber = 1;
    private string name_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Name {
      get { return name_; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "waypoint" field.</summary>
    public const int WaypointFieldNumber = 2;
    private static readonly pb::FieldCodec<global::Solrator.PB_Data_FplWpt> _repeated_waypoint_codec
        = pb::FieldCodec.ForMessage(18, global::Solrator.PB_Data_FplWpt.Parser);
    private readonly pbc::RepeatedField<global::Solrator.PB_Data_FplWpt> waypoint_ = new pbc::RepeatedField<global::Solrator.PB_Data_FplWpt>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Solrator.PB_Data_FplWpt> Waypoint {
      get { return waypoint_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_FlightPlan);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Data_FlightPlan other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Name != other.Name) return false;
      if(!waypoint_.Equals(other.waypoint_)) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      hash ^= waypoint_.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (Name.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Name);
      }
      waypoint_.WriteTo(output, _repeated_waypoint_codec);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (Name.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      size += waypoint_.CalculateSize(_repeated_waypoint_codec);
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Data_FlightPlan other) {
      if (other == null) {
        return;
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      waypoint_.Add(other.waypoint_);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 10: {
            Name = input.ReadString();
            break;
          }
          case 18: {
            waypoint_.AddEntriesFrom(input, _repeated_waypoint_codec);
            break;
          }
        }
      }
    }

  }
  #endregion
}

#endregion Designer generated code
