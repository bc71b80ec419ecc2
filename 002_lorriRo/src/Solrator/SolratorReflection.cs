/*
 * Builds, once per process, the protobuf reflection descriptor for Solrator.proto. It joins a
 * sequence of looked-up string pieces, decodes the result from base64 into a serialized file
 * descriptor, and passes those bytes to Google.Protobuf together with a type map. The map ties
 * five generated enums and twelve generated message classes to the descriptor. The static
 * Descriptor property hands out the finished result. Nothing is built until the first access to
 * the class, and after that every caller shares the same descriptor.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Solrator {

  /// <summary>Holder for reflection information generated from Solrator.proto</summary>
  public static class SolratorReflection {

    #region Descriptor
    /// <summary>File descriptor for Solrator.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property first runs the static constructor. So once initialization has
      // succeeded, the property returns the fully built descriptor and never an unset field.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only once, in the static constructor below. No other code writes it, and no lazy or
    /// locked initialization is needed because the runtime already guarantees that static
    /// constructors run once.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The static constructor runs once, before the first access to Descriptor, so every caller
    /// sees the same fully built descriptor. If building it throws, the runtime wraps the error in
    /// a TypeInitializationException and every later use of SolratorReflection fails the same way.
    /// </summary>
    static SolratorReflection() {
      descriptor = pbr::FileDescriptor.FromGeneratedCode(
          global::System.Convert.FromBase64String(
              StringTable.Lookup(38783) + StringTable.Lookup(38844) + StringTable.Lookup(38905) + StringTable.Lookup(38454) + StringTable.Lookup(38515) + StringTable.Lookup(38576) + StringTable.Lookup(38637) + StringTable.Lookup(37162) +
              StringTable.Lookup(37223) + StringTable.Lookup(37284) + StringTable.Lookup(37345) + StringTable.Lookup(37342) + StringTable.Lookup(36891) + StringTable.Lookup(36952) + StringTable.Lookup(37013) + StringTable.Lookup(37074) +
              StringTable.Lookup(37647) + StringTable.Lookup(37708) + StringTable.Lookup(37769) + StringTable.Lookup(37830) + StringTable.Lookup(37379) + StringTable.Lookup(37440) + StringTable.Lookup(37565) + StringTable.Lookup(37626) +
              StringTable.Lookup(40247) + StringTable.Lookup(40308) + StringTable.Lookup(40369) + StringTable.Lookup(40430) + StringTable.Lookup(39979) + StringTable.Lookup(40040) + StringTable.Lookup(40101) + StringTable.Lookup(40162) +
              StringTable.Lookup(40159) + StringTable.Lookup(40732) + StringTable.Lookup(40793) + StringTable.Lookup(40854) + StringTable.Lookup(40915) + StringTable.Lookup(40464) + StringTable.Lookup(40525) + StringTable.Lookup(40586) +
              StringTable.Lookup(40647) + StringTable.Lookup(39172) + StringTable.Lookup(39233) + StringTable.Lookup(39358) + StringTable.Lookup(39419) + StringTable.Lookup(38968) + StringTable.Lookup(39029) + StringTable.Lookup(39090) +
              StringTable.Lookup(39151) + StringTable.Lookup(39724) + StringTable.Lookup(39785) + StringTable.Lookup(39846) + StringTable.Lookup(39907) + StringTable.Lookup(39456) + StringTable.Lookup(39453) + StringTable.Lookup(39514) +
              StringTable.Lookup(39575) + StringTable.Lookup(39636) + StringTable.Lookup(34065) + StringTable.Lookup(34126) + StringTable.Lookup(34187) + StringTable.Lookup(34248) + StringTable.Lookup(33797) + StringTable.Lookup(33858) +
              StringTable.Lookup(33983) + StringTable.Lookup(34044) + StringTable.Lookup(34617) + StringTable.Lookup(34678) + StringTable.Lookup(34739) + StringTable.Lookup(34800) + StringTable.Lookup(34349) + StringTable.Lookup(34410) +
              StringTable.Lookup(34471) + StringTable.Lookup(34532) + StringTable.Lookup(33057)),
          new pbr::FileDescriptor[] {
          },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Solrator.PB_BcastMsgType), typeof(global::Solrator.PB_WptType), typeof(global::Solrator.PB_XingConstraintType), typeof(global::Solrator.PB_TransactionRequestType), typeof(global::Solrator.PB_TransactionReplyType), }, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_BcastMsg), global::Solrator.PB_BcastMsg.Parser, new[]{ StringTable.Lookup(33042), StringTable.Lookup(33051), StringTable.Lookup(33128), StringTable.Lookup(33136), StringTable.Lookup(33146), StringTable.Lookup(33090), StringTable.Lookup(33101) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Heartbeat), global::Solrator.PB_Heartbeat.Parser, new[]{ StringTable.Lookup(33042), StringTable.Lookup(33110), StringTable.Lookup(33184), StringTable.Lookup(33194), StringTable.Lookup(33201), StringTable.Lookup(33208), StringTable.Lookup(33157), StringTable.Lookup(33166), StringTable.Lookup(33175), StringTable.Lookup(33249), StringTable.Lookup(33260), StringTable.Lookup(33273) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Capabilities), global::Solrator.PB_Capabilities.Parser, new[]{ StringTable.Lookup(33218), StringTable.Lookup(33225), StringTable.Lookup(33229), StringTable.Lookup(33234), StringTable.Lookup(33241), StringTable.Lookup(32801), StringTable.Lookup(32812) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Data_GPS), global::Solrator.PB_Data_GPS.Parser, new[]{ StringTable.Lookup(33110), StringTable.Lookup(32817), StringTable.Lookup(32821), StringTable.Lookup(32826), StringTable.Lookup(32772), StringTable.Lookup(32783), StringTable.Lookup(32793) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Data_ADAHRS), global::Solrator.PB_Data_ADAHRS.Parser, new[]{ StringTable.Lookup(33110), StringTable.Lookup(32799), StringTable.Lookup(32876), StringTable.Lookup(32887), StringTable.Lookup(32832), StringTable.Lookup(32842), StringTable.Lookup(32850), StringTable.Lookup(32863), StringTable.Lookup(32939), StringTable.Lookup(32957), StringTable.Lookup(32907), StringTable.Lookup(32920), StringTable.Lookup(32996), StringTable.Lookup(33008), StringTable.Lookup(33019), StringTable.Lookup(32973), StringTable.Lookup(32989), StringTable.Lookup(33582) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Data_ADSB), global::Solrator.PB_Data_ADSB.Parser, new[]{ StringTable.Lookup(33597) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Data_FplWpt), global::Solrator.PB_Data_FplWpt.Parser, new[]{ StringTable.Lookup(33541), StringTable.Lookup(32817), StringTable.Lookup(33547), StringTable.Lookup(33560), StringTable.Lookup(33565), StringTable.Lookup(33639), StringTable.Lookup(33647), StringTable.Lookup(33662) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Data_FlightPlan), global::Solrator.PB_Data_FlightPlan.Parser, new[]{ StringTable.Lookup(33560), StringTable.Lookup(33617), StringTable.Lookup(33629), StringTable.Lookup(33702) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_StreamConfig), global::Solrator.PB_StreamConfig.Parser, new[]{ StringTable.Lookup(33721), StringTable.Lookup(33667), StringTable.Lookup(33680) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Data_TransactionRequest), global::Solrator.PB_Data_TransactionRequest.Parser, new[]{ StringTable.Lookup(33687), StringTable.Lookup(33774), StringTable.Lookup(33788), StringTable.Lookup(33733) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Data_TransactionReply), global::Solrator.PB_Data_TransactionReply.Parser, new[]{ StringTable.Lookup(33744), StringTable.Lookup(33774), StringTable.Lookup(33788) }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Solrator.PB_Data_GeoPoint), global::Solrator.PB_Data_GeoPoint.Parser, new[]{ StringTable.Lookup(33317), StringTable.Lookup(33321) }, null, null, null)
        }));
    }
    #endregion

  }
}

#endregion Designer generated code
