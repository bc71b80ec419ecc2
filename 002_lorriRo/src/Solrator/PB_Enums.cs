#pragma warning disable 1591, 0612, 3021
#region Designer generated code

namespace Solrator {

  #region Enums
  // The enums of Solrator.proto, in the order SolratorReflection registers them. The descriptor
  // that names their numbers is a hidden string, so the numbers below are the ones the device
  // stand-in (stubs/) uses; each enum's default (first, 0) value is the one the message classes
  // use as "not set".
  public enum PB_BcastMsgType {
    Heartbeat = 0,
    /// <summary>Same value as Heartbeat: the default, which a heartbeat leaves unwritten.</summary>
    BcastMsgTypeHeartbeat = 0,
    BcastMsgTypeDataGps = 1,
    BcastMsgTypeDataAdahrs = 2,
    BcastMsgTypeDataAdsb = 3,
  }

  public enum PB_WptType {
    PB_XDCT = 0,
    WptTypeAirport = 1,
    WptTypeVor = 2,
    WptTypeFix = 3,
    WptTypeUser = 4,
    WptTypeLatLon = 5,
    WptTypePresentPositionLatLon = 6,
  }

  public enum PB_XingConstraintType {
    PB_xcNone = 0,
  }

  public enum PB_TransactionRequestType {
    Oanpb = 0,
    TransactionRequestTypeStreamConfigPush = 1,
    TransactionRequestTypeFlightPlanPush = 2,
  }

  public enum PB_TransactionReplyType {
    AckWrong = 0,
    TransactionReplyTypeSuccess = 1,
  }

  #endregion

}

#endregion Designer generated code
