/*
 * Wraps a bare coordinate as a search result of type "LatLong", so a typed location can sit in
 * result lists beside real places. Its code is the coordinate's short string form, city and state
 * are empty, and the name and distance/bearing come from the constructor.
 */
namespace lorriRo {
	public partial class NavDB {
        public class LocationResult : GeoSearchable {
            string name;
            Coordinate location;

            public LocationResult( string name, Coordinate loc, DistanceBearing distBearing ) {
                this.name = name;
                location = loc;
                // DistanceDirectionTo is not declared in this class; the constructor only assigns
                // it.
                DistanceDirectionTo = distBearing;
            }

            public override string ObjectCity {
                get {
                    return "";
                }
            }
            public override string ObjectCode {
                get {
                    return location.ToSmallString();
                }
            }
            public override Coordinate ObjectLocation {
                get {
                    return location;
                }
            }
            public override string ObjectName {
                get {
                    return name;
                }
            }
            public override string ObjectState {
                get {
                    return "";
                }
            }
            /// <summary>
            /// NavaidInfo.ParseNavaidTypeCode maps this same "LatLong" string to CustomLocation.
            /// </summary>
            public override string ObjectType {
                get {
                    return "LatLong";
                }
            }

            public override bool ObjectCodeMatches( string name ) {
                return name == ObjectCity;
            }
            public override bool ObjectNameMatches( string name ) {
                return name == this.name;
            }
        }
    }
}
