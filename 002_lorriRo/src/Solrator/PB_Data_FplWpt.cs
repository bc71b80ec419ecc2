/*
 * Holds a message of eight fields (two strings, a nested PB_Data_GeoPoint, two enums, two int32
 * values and a float) and converts it to and from protobuf binary form. Each field has a default
 * (empty string, null, PB_XDCT, PB_xcNone or 0). WriteTo, CalculateSize, GetHashCode and
 * MergeFrom(PB_Data_FplWpt) treat a field at its default as absent, so all four must keep the same
 * checks. Geo is the only field that holds a mutable object: copying clones it, and merging folds
 * into it field by field instead of replacing it. During parsing, a repeated field keeps its last
 * value, except Geo, whose occurrences are merged.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  #region Messages
  public sealed class PB_Data_FplWpt : pb::IMessage<PB_Data_FplWpt> {
    /// <summary>
    /// Each parse starts from a fresh empty instance made by this factory.
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_FplWpt> _parser = new pb::MessageParser<PB_Data_FplWpt>(() => new PB_Data_FplWpt());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Data_FplWpt> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Entry 6 of SolratorReflection's message list; the index must follow that list's order.
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[6]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FplWpt() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FplWpt(PB_Data_FplWpt other) : this() {
      ident_ = other.ident_;
      // Geo is cloned so that later edits to either object's Geo do not reach the other; strings
      // are immutable and can be shared.
      Geo = other.geo_ != null ? other.Geo.Clone() : null;
      waypointType_ = other.waypointType_;
      name_ = other.name_;
      elevation_ = other.elevation_;
      xingAlt_ = other.xingAlt_;
      xingConstraint_ = other.xingConstraint_;
      xingAlongTrkoffset_ = other.xingAlongTrkoffset_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FplWpt Clone() {
      return new PB_Data_FplWpt(this);
    }

    /// <summary>Field number for the "ident" field.</summary>
    public const int IdentFieldNumber = 1;
    private string ident_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Ident {
      get { return ident_; }
      set {
        // CheckNotNull throws on null, which keeps Ident non-null for the Length checks in
        // WriteTo, CalculateSize and MergeFrom.
        ident_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "geo" field.</summary>
    public const int GeoFieldNumber = 2;
    /// <summary>
    /// Null here means the field is absent; the setter accepts null, unlike the string setters.
    /// </summary>
    private global::Solrator.PB_Data_GeoPoint geo_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_Data_GeoPoint Geo {
      get { return geo_; }
      set {
        geo_ = value;
      }
    }

    /// <summary>Field number for the "waypointType" field.</summary>
    public const int WaypointTypeFieldNumber = 3;
    /// <summary>
    /// PB_XDCT is the value treated as unset and is never written.
    /// </summary>
    private global::Solrator.PB_WptType waypointType_ = global::Solrator.PB_WptType.PB_XDCT;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_WptType WaypointType {
      get { return waypointType_; }
      set {
        waypointType_ = value;
      }
    }

    /// <summary>Field number for the "name" field.</summary>
    public const int NameFieldNumber = 4;
    private string name_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Name {
      get { return name_; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "elevation" field.</summary>
    public const int ElevationFieldNumber = 5;
    private int elevation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Elevation {
      get { return elevation_; }
      set {
        elevation_ = value;
      }
    }

    /// <summary>Field number for the "xingAlt" field.</summary>
    public const int XingAltFieldNumber = 6;
    private int xingAlt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int XingAlt {
      get { return xingAlt_; }
      set {
        xingAlt_ = value;
      }
    }

    /// <summary>Field number for the "xingConstraint" field.</summary>
    public const int XingConstraintFieldNumber = 7;
    /// <summary>
    /// PB_xcNone plays the unset role for this field in every method below.
    /// </summary>
    private global::Solrator.PB_XingConstraintType xingConstraint_ = global::Solrator.PB_XingConstraintType.PB_xcNone;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Solrator.PB_XingConstraintType XingConstraint {
      get { return xingConstraint_; }
      set {
        xingConstraint_ = value;
      }
    }

    /// <summary>Field number for the "xingAlongTrkoffset" field.</summary>
    public const int XingAlongTrkoffsetFieldNumber = 8;
    private float xingAlongTrkoffset_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float XingAlongTrkoffset {
      get { return xingAlongTrkoffset_; }
      set {
        xingAlongTrkoffset_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_FplWpt);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Data_FplWpt other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Ident != other.Ident) return false;
      // object.Equals returns true when both Geo values are null and false when only one is, then
      // falls back to PB_Data_GeoPoint's own Equals.
      if (!object.Equals(Geo, other.Geo)) return false;
      if (WaypointType != other.WaypointType) return false;
      if (Name != other.Name) return false;
      if (Elevation != other.Elevation) return false;
      if (XingAlt != other.XingAlt) return false;
      if (XingConstraint != other.XingConstraint) return false;
      // Floats are compared exactly, so 0.1F and a value that differs in the last bit are unequal.
      if (XingAlongTrkoffset != other.XingAlongTrkoffset) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Starting at 1 and XOR-ing in only non-default fields gives equal hashes to messages that
      // Equals treats as equal, for example an instance with Elevation set to 0 and a fresh one.
      int hash = 1;
      if (Ident.Length != 0) hash ^= Ident.GetHashCode();
      if (geo_ != null) hash ^= Geo.GetHashCode();
      if (WaypointType != global::Solrator.PB_WptType.PB_XDCT) hash ^= WaypointType.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (Elevation != 0) hash ^= Elevation.GetHashCode();
      if (XingAlt != 0) hash ^= XingAlt.GetHashCode();
      if (XingConstraint != global::Solrator.PB_XingConstraintType.PB_xcNone) hash ^= XingConstraint.GetHashCode();
      if (XingAlongTrkoffset != 0F) hash ^= XingAlongTrkoffset.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (Ident.Length != 0) {
        // Tag 10 = (1 << 3) | 2: field 1, length-delimited UTF-8 string.
        output.WriteRawTag(10);
        output.WriteString(Ident);
      }
      if (geo_ != null) {
        // Tag 18 = (2 << 3) | 2; WriteMessage writes Geo's size and then its body.
        output.WriteRawTag(18);
        output.WriteMessage(Geo);
      }
      if (WaypointType != global::Solrator.PB_WptType.PB_XDCT) {
        // Tag 24 = (3 << 3) | 0: an enum is sent as a varint of its integer value.
        output.WriteRawTag(24);
        output.WriteEnum((int) WaypointType);
      }
      if (Name.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(Name);
      }
      if (Elevation != 0) {
        // Tag 40 = (5 << 3) | 0; a negative int32 is sign-extended and takes ten varint bytes.
        output.WriteRawTag(40);
        output.WriteInt32(Elevation);
      }
      if (XingAlt != 0) {
        output.WriteRawTag(48);
        output.WriteInt32(XingAlt);
      }
      if (XingConstraint != global::Solrator.PB_XingConstraintType.PB_xcNone) {
        output.WriteRawTag(56);
        output.WriteEnum((int) XingConstraint);
      }
      if (XingAlongTrkoffset != 0F) {
        // Tag 69 = (8 << 3) | 5: wire type 5 is fixed 32-bit, so the float always takes four
        // bytes.
        output.WriteRawTag(69);
        output.WriteFloat(XingAlongTrkoffset);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (Ident.Length != 0) {
        // The leading 1 counts the tag, which fits in one byte because every field number here is
        // below 16.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Ident);
      }
      if (geo_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Geo);
      }
      if (WaypointType != global::Solrator.PB_WptType.PB_XDCT) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) WaypointType);
      }
      if (Name.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (Elevation != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Elevation);
      }
      if (XingAlt != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(XingAlt);
      }
      if (XingConstraint != global::Solrator.PB_XingConstraintType.PB_xcNone) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) XingConstraint);
      }
      if (XingAlongTrkoffset != 0F) {
        // One tag byte plus the fixed four bytes of a float.
        size += 1 + 4;
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Data_FplWpt other) {
      if (other == null) {
        return;
      }
      if (other.Ident.Length != 0) {
        Ident = other.Ident;
      }
      if (other.geo_ != null) {
        // An empty GeoPoint is created first so the merge below has an object to fill.
        if (geo_ == null) {
          geo_ = new global::Solrator.PB_Data_GeoPoint();
        }
        // Merging keeps any of this object's Geo fields that the source leaves at their defaults.
        Geo.MergeFrom(other.Geo);
      }
      if (other.WaypointType != global::Solrator.PB_WptType.PB_XDCT) {
        WaypointType = other.WaypointType;
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      if (other.Elevation != 0) {
        Elevation = other.Elevation;
      }
      if (other.XingAlt != 0) {
        XingAlt = other.XingAlt;
      }
      if (other.XingConstraint != global::Solrator.PB_XingConstraintType.PB_xcNone) {
        XingConstraint = other.XingConstraint;
      }
      if (other.XingAlongTrkoffset != 0F) {
        // A source value of 0 can't clear a non-zero XingAlongTrkoffset here, because defaults are
        // never copied.
        XingAlongTrkoffset = other.XingAlongTrkoffset;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Tags not listed below are skipped and not kept, so writing the message out again
            // loses them.
            input.SkipLastField();
            break;
          case 10: {
            Ident = input.ReadString();
            break;
          }
          case 18: {
            // When field 2 occurs more than once, each occurrence is merged into the same
            // GeoPoint.
            if (geo_ == null) {
              geo_ = new global::Solrator.PB_Data_GeoPoint();
            }
            input.ReadMessage(geo_);
            break;
          }
          case 24: {
            // The cast does not check the number, so a value with no named enum member is stored
            // as is.
            waypointType_ = (global::Solrator.PB_WptType) input.ReadEnum();
            break;
          }
          case 34: {
            Name = input.ReadString();
            break;
          }
          case 40: {
            Elevation = input.ReadInt32();
            break;
          }
          case 48: {
            XingAlt = input.ReadInt32();
            break;
          }
          case 56: {
            xingConstraint_ = (global::Solrator.PB_XingConstraintType) input.ReadEnum();
            break;
          }
          case 69: {
            // Reads the four little-endian bytes announced by tag 69.
            XingAlongTrkoffset = input.ReadFloat();
            break;
          }
        }
      }
    }

  }
  #endregion
}

#endregion
