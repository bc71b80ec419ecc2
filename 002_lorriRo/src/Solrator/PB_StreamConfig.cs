#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  #region Messages
  /// <summary>
  /// The stream rates a SkyView display is asked for (pushed in a StreamConfigPush transaction).
  /// </summary>
  public sealed class PB_StreamConfig : pb::IMessage<PB_StreamConfig> {
    private static readonly pb::MessageParser<PB_StreamConfig> _parser = new pb::MessageParser<PB_StreamConfig>(() => new PB_StreamConfig());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_StreamConfig> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Solrator.SolratorReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_StreamConfig() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_StreamConfig(PB_StreamConfig other) : this() {
      adahrsFreqHz_ = other.adahrsFreqHz_;
      gpsFreqHz_ = other.gpsFreqHz_;
      adsbOn_ = other.adsbOn_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_StreamConfig Clone() {
      return new PB_StreamConfig(this);
    }

    /// <summary>Field number for the "adahrs_freq_hz" field.</summary>
    public const int AdahrsFreqHzFieldNumber = 1;
    private float adahrsFreqHz_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AdahrsFreqHz {
      get { return adahrsFreqHz_; }
      set {
        adahrsFreqHz_ = value;
      }
    }

    /// <summary>Field number for the "gps_freq_hz" field.</summary>
    public const int GpsFreqHzFieldNumber = 2;
    private float gpsFreqHz_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float GpsFreqHz {
      get { return gpsFreqHz_; }
      set {
        gpsFreqHz_ = value;
      }
    }

    /// <summary>Field number for the "adsb_on" field.</summary>
    public const int AdsbOnFieldNumber = 3;
    private float adsbOn_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AdsbOn {
      get { return adsbOn_; }
      set {
        adsbOn_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_StreamConfig);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_StreamConfig other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (AdahrsFreqHz != other.AdahrsFreqHz) return false;
      if (GpsFreqHz != other.GpsFreqHz) return false;
      if (AdsbOn != other.AdsbOn) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      if (AdahrsFreqHz != 0F) hash ^= AdahrsFreqHz.GetHashCode();
      if (GpsFreqHz != 0F) hash ^= GpsFreqHz.GetHashCode();
      if (AdsbOn != 0F) hash ^= AdsbOn.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (AdahrsFreqHz != 0F) {
        output.WriteRawTag(13);
        output.WriteFloat(AdahrsFreqHz);
      }
      if (GpsFreqHz != 0F) {
        output.WriteRawTag(21);
        output.WriteFloat(GpsFreqHz);
      }
      if (AdsbOn != 0F) {
        output.WriteRawTag(29);
        output.WriteFloat(AdsbOn);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (AdahrsFreqHz != 0F) {
        size += 1 + 4;
      }
      if (GpsFreqHz != 0F) {
        size += 1 + 4;
      }
      if (AdsbOn != 0F) {
        size += 1 + 4;
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_StreamConfig other) {
      if (other == null) {
        return;
      }
      if (other.AdahrsFreqHz != 0F) {
        AdahrsFreqHz = other.AdahrsFreqHz;
      }
      if (other.GpsFreqHz != 0F) {
        GpsFreqHz = other.GpsFreqHz;
      }
      if (other.AdsbOn != 0F) {
        AdsbOn = other.AdsbOn;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 13: {
            AdahrsFreqHz = input.ReadFloat();
            break;
          }
          case 21: {
            GpsFreqHz = input.ReadFloat();
            break;
          }
          case 29: {
            AdsbOn = input.ReadFloat();
            break;
          }
        }
      }
    }

  }
  #endregion
}

#endregion Designer generated code
