/*
 * Each nested subclass of WaypointTypeInfo holds the source data for one kind of waypoint and
 * passes its owner and its WaypointType to the base constructor. Each also overrides
 * OnSetDerivedValues to turn that data into five strings for the caller: base name, object code,
 * long label, short name and unique ID. The enums that follow describe route segment altitude,
 * elevation alert levels, route line drawing flags, end-point styles and waypoint kinds.
 */
using static lorriRo.NavDB;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Xml.Serialization;
using System.Collections.Generic;
using static lorriRo.ArincDB;
using lorriRo.Data;
using lorriRo.Elevations;

namespace lorriRo
{
    public partial class Waypoint
    {

        public abstract partial class WaypointTypeInfo
        {
            public partial class AirportWaypointInfo : WaypointTypeInfo
            {
            }

            public class NavaidWaypointInfo : WaypointTypeInfo
            {
                private NavDB.NavaidInfo navaid;

                private string NavaidLocationId
                {
                    get { return navaid.LocationID; }
                }

                private string NavaidTypeCode
                {
                    get { return navaid.TypeCodeStr; }
                }

                private string NavaidName
                {
                    get { return navaid.Name; }
                }

                public NavaidWaypointInfo(Waypoint owner, NavaidInfo navaid)
                    : base(owner, WaypointType.Navaid)
                {
                    this.navaid = navaid;
                }

                public override void OnSetDerivedValues(out string baseName,
                        ref string objectCode, ref string longLabel,
                        ref string shortName, ref string uniqueID)
                {
                    baseName = "NAVAID " + navaid.FacilityId + " \"" + NavaidName
                        + "\" (" + NavaidTypeCode;
                    objectCode = NavaidLocationId;
                    // Unlike the fix, custom and named point kinds, the unique ID here is taken
                    // from the navaid record rather than copied from the object code, which is the
                    // location ID.
                    uniqueID = navaid.uniqueId;
                    shortName = navaid.FacilityId;
                    longLabel = NavaidName;
                }
            }

            public class FixWaypointInfo : WaypointTypeInfo
            {
                public NavDB.FixInfo Fix;

                private string FixName
                {
                    get { return (string)Fix.FixName; }
                }

                public FixWaypointInfo(Waypoint owner, NavDB.FixInfo fix)
                    : base(owner, WaypointType.Fix)
                {
                    Fix = fix;
                }

                public override void OnSetDerivedValues(out string baseName,
                        ref string objectCode, ref string longLabel,
                        ref string shortName, ref string uniqueID)
                {
                    // Every string derives from the fix name; for a fix named ABCDE, baseName and
                    // longLabel become "Fix ABCDE" while objectCode, uniqueID and shortName are
                    // all "ABCDE".
                    baseName = "Fix " + FixName;
                    objectCode = FixName;
                    uniqueID = objectCode;
                    shortName = objectCode;
                    longLabel = "Fix " + FixName;
                }
            }

            public class CustomLocationWaypointInfo : WaypointTypeInfo
            {
                public readonly CustomLocation CustomLocation;

                private string serializedLocation;
                private string locationName;
                public readonly string CustomType;
                public bool IsLanding;

                /// <summary>
                /// Chains to the private constructor with the location's name, icon key, group name
                /// and coordinate, then keeps the CustomLocation object itself.
                /// </summary>
                public CustomLocationWaypointInfo(Waypoint owner, CustomLocation cl)
                    : this(owner, cl.Name, cl.IconType.IconKey, cl.GroupName, cl.Location)
                {
                    CustomLocation = cl;
                }

                private CustomLocationWaypointInfo(Waypoint owner,
                        string customLocationName, string customType,
                        string groupName, Coordinate location)
                    : base(owner, WaypointType.Custom)
                {
                    locationName = customLocationName;
                    CustomType = customType;
                    // IsLanding stays false when customType is null; otherwise it is true when the
                    // key ends with "Landing" or "Airport", so "GrassLanding" sets it and
                    // "Landings" does not.
                    if (customType != null)
                    {
                        IsLanding = customType.EndsWith("Landing")
                            || customType.EndsWith("Airport");
                    }
                    // The coordinate is serialized once here and later serves as both object code
                    // and unique ID, so two custom locations whose coordinates serialize to the
                    // same string get the same ID.
                    serializedLocation = location.ToSerializedString();
                    
                }
                public override void OnSetDerivedValues(out string baseName,
                        ref string objectCode, ref string longLabel,
                        ref string shortName, ref string uniqueID)
                {
                    baseName = locationName;
                    objectCode = serializedLocation;
                    shortName = locationName;
                    // Names of 10 or more characters are cut to their first 8 plus "..", keeping
                    // the result at 10; "Lakeside Strip" (14) becomes "Lakeside..", while a
                    // 9-character name is kept whole.
                    if (shortName.Length >= 10)
                        shortName = locationName.Substring(0, 8) + "..";
                    longLabel = "Custom " + locationName;
                    uniqueID = objectCode;
                }
            }

            public class NamedPointWaypointInfo : WaypointTypeInfo
            {
                string pointShortName;
                string pointName;
                public NamedPointWaypointInfo(Waypoint owner,
                        string customLocationName, string shortName)
                    : base(owner, WaypointType.NamedPoint)
                {
                    pointName = customLocationName;
                    pointShortName = shortName;
                }

                public override void OnSetDerivedValues(out string baseName,
                        ref string objectCode, ref string longLabel,
                        ref string shortName, ref string uniqueID)
                {
                    baseName = pointName;
                    objectCode = pointShortName;
                    shortName = pointShortName;
                    // A short name of 17 or more characters keeps its first 15 plus "..", giving
                    // 17 in total; object code and unique ID still hold the full, uncut short
                    // name.
                    if (shortName.Length >= 17)
                        shortName = pointShortName.Substring(0, 15) + "..";
                    longLabel = "Named Point " + pointName;
                    uniqueID = objectCode;
                }
            }

        }

        /// <summary>
        /// Description of the altitude a segment of route.
        /// </summary>
        public enum AltitudeSegmentType : byte
        {
            None = 0,
            Level,
            Descent,
            Ascent
        }

        /// <summary>
        /// Byte-backed levels run from None at 0 to Deadly at 3 in declaration order.
        /// </summary>
        public enum ElevationAlertType : byte
        {
            None = 0,
            Warning,
            Critical,
            Deadly
        }

        /// <summary>
        /// Each member is a single bit so that values can be combined; AnyAltitudeIssue is 4 | 8 |
        /// 16 = 28, so (flags &amp; AnyAltitudeIssue) != 0 tests for any of the three altitude
        /// levels at once.
        /// </summary>
        [Flags]
        public enum RouteLineFlags
        {
            None = 0,
            ActiveRoute = 1,
            Selected = 2,
            AltitudeWarning = 4,
            AltitudeCritical = 8,
            AltitudeDeadly = 16,
            AnyAltitudeIssue
                = AltitudeWarning | AltitudeCritical | AltitudeDeadly,
        }

        public enum RouteEndPointStyle
        {
            None = 0, ThinCircle, FilledCircle
        }

        /// <summary>
        /// The constructors above pass Navaid, Fix, Custom and NamedPoint to the base; Geo and
        /// Airport are passed by none of them.
        /// </summary>
        public enum WaypointType
        {
            None = 0,
            Geo,
            Airport,
            Navaid,
            Fix,
            Custom,
            NamedPoint
        }
    }
}
