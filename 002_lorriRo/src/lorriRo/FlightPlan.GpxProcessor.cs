/*
 * Reads GPX XML into a tree of classes shaped for XmlSerializer and turns its routes and tracks
 * into WaypointList objects for a flight plan. NamespaceIgnorantXmlTextReader makes every element
 * look namespace-free, so the serializer can bind a GPX document to gpxType and its nested types,
 * whose attributes declare no namespace. ParseRoutes hands each route's point array to
 * ParseWaypoints, which matches airports and named points. ParseTracks builds plain coordinate
 * waypoints and caps how many it collects. The parsers are static and share no state, and each
 * returns a new list. DirectToContext is a separate holder of a start waypoint, an end waypoint
 * and a plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using lorriRo;
namespace lorriRo {
public partial class FlightPlan {
    public partial class GpxProcessor {
        /// <summary>
        /// XmlTextReader subclass that reports an empty namespace for every node. The GPX classes
        /// below carry no XmlType or XmlRoot namespace, so XmlSerializer matches elements only by
        /// local name. A file that declares a namespace therefore binds to the same properties as
        /// one that declares none.
        /// </summary>
        public class NamespaceIgnorantXmlTextReader : System.Xml.XmlTextReader {
            public NamespaceIgnorantXmlTextReader(System.IO.TextReader reader) : base(reader) {
                // A DOCTYPE in the input is skipped rather than processed, so DTD entity
                // definitions play no part in what the serializer sees.
                DtdProcessing = System.Xml.DtdProcessing.Ignore;
                // With no resolver, the reader does not fetch any external resource that the
                // document refers to.
                XmlResolver = null;
            }

            /// <summary>
            /// Returns the empty string for every element and attribute, whatever namespace the
            /// text declares. This is what lets the namespace-less class attributes match.
            /// </summary>
            public override string NamespaceURI {
                get { return ""; }
            }
        }

        /// <summary>
        /// Flattens every track point of every segment of every track into one list, in file order.
        /// Only latitude and longitude are used, and names, types and times are dropped. The list
        /// stops growing at 101 points. The caller must pass a gpxType whose trk array is set,
        /// because only the segment and point arrays are null-checked here.
        /// </summary>
        private static WaypointList ParseTracks(gpxType track) {

            // Each Waypoint created below takes this list as its first constructor argument before
            // it is added to the same list.
            WaypointList wpts = new WaypointList(null);

            foreach (var route in track.trk) {
                // XmlSerializer leaves an array property null when the element has no matching
                // children, so a track with no trkseg is skipped rather than iterated.
                if (route.trkseg == null) continue;

                foreach (var trkSeg in route.trkseg) {
                    if (trkSeg.trkpt == null) continue;
                    foreach (var point in trkSeg.trkpt) {
                        // The check runs before each add. The count reaches 101, then the next
                        // check sees 101 > 100 and stops. The break leaves only the innermost
                        // loop, so later segments and tracks are still visited, but each stops on
                        // its first point because the count stays at 101.
                        if (wpts.Count > 100) break;
                        // GPX lat and lon are decimal degrees held as decimal and are converted to
                        // double for Coordinate.FromDegrees. For example, lat 47.5 and lon 8.25
                        // become a coordinate at 47.5°, 8.25°.
                        Waypoint wpt = new Waypoint(wpts,
                            Coordinate.FromDegrees((double)point.lat, (double)point.lon));
                        wpts.Add(wpt);
                    }

                }
            }
            return wpts;
         }

        /// <summary>
        /// Concatenates the points of every route, in file order, into one list, with no cap on the
        /// count. Each route's points go through ParseWaypoints, so airport matching and naming
        /// apply here, unlike in ParseTracks.
        /// </summary>
        private static WaypointList ParseRoutes(gpxType track) {
            WaypointList wpts = new WaypointList(null);

            // rte must be non-null, just as trk must be in ParseTracks. Only each route's rtept
            // array is null-checked.
            foreach (GpxProcessor.rteType route in track.rte) {

                if (route.rtept == null) continue;
                // ParseWaypoints builds its own intermediate WaypointList for each route, and its
                // contents are appended here. Two routes with 3 and 4 points give a 7-entry
                // result.
                wpts.AddRange(ParseWaypoints(route.rtept));
            }
            return wpts;
        }

        /// <summary>
        /// Converts one array of GPX points into waypoints, in order. Points whose type is
        /// "airport" (in any letter case) are looked up by their name as an airport code. Other
        /// points that have a non-empty name become named points. Every point is added, whether or
        /// not it matched anything.
        /// </summary>
        private static WaypointList ParseWaypoints(wptType[] route) {
            WaypointList wpts = new WaypointList(null);
            foreach (wptType point in route) {

                // The waypoint starts as a bare coordinate, and the branches below only add an
                // association or a name to it. It is not replaced.
                Waypoint wpt = new Waypoint(wpts,
                    Coordinate.FromDegrees((double)point.lat, (double)point.lon));
                
                // ToLower makes the comparison case-insensitive, so "Airport" and "AIRPORT" both
                // match. The null check comes first so ToLower is never called on a missing type
                // element.
                if (point.type != null && point.type.ToLower() == "airport") {
                    // The GPX name is used directly as the lookup code. The header that comes back
                    // is checked with IsValid rather than for null.
                    Airport.Header ap = NavDB.Find.AirportByCode(point.name);
                    // If no airport matches the code, the point stays a plain coordinate waypoint.
                    // It does not fall through to the named-point branch below.
                    if (ap.IsValid) wpt.AssociateToAirport(ap);
                }
                else if (!String.IsNullOrEmpty(point.name)) wpt.ConfigureAsNamedPoint(point.name, wpt.ObjectShortName, wpt.Location);
                wpts.Add(wpt);

                // Runs for every point, airport or not, after the waypoint is already in the list.
                // It copies the raw GPX name, which may be null when the point has no name
                // element.
                wpt.DisplayName = point.name;
            }
            return wpts;
        }

        /// <summary>
        /// Root GPX element. Waypoints, routes and tracks each bind as repeated child elements with
        /// no wrapper. The version and creator strings are XML attributes on the root.
        /// </summary>
        public class gpxType {

            private metadataType metadataValue;

            private wptType[] wptValue;

            private rteType[] rteValue;

            private trkType[] trkValue;

            private extensionsType extensionsValue;

            private string versionValue;

            private string creatorValue;

            public gpxType() {
                // The default version text is taken from the string table when the object is
                // constructed. When a document supplies a version attribute, the serializer
                // overwrites this default.
                this.versionValue = StringTable.Lookup(7412);
            }

            public metadataType metadata {
                get {
                    return this.metadataValue;
                }
                set {
                    this.metadataValue = value;
                }
            }

            /// <summary>
            /// XmlElementAttribute with a name binds repeated wpt elements straight into this
            /// array, with no enclosing list element. The same pattern is used by rte, trk, link,
            /// trkseg, trkpt and rtept.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute("wpt")]
            public wptType[] wpt {
                get {
                    return this.wptValue;
                }
                set {
                    this.wptValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("rte")]
            public rteType[] rte {
                get {
                    return this.rteValue;
                }
                set {
                    this.rteValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("trk")]
            public trkType[] trk {
                get {
                    return this.trkValue;
                }
                set {
                    this.trkValue = value;
                }
            }

            public extensionsType extensions {
                get {
                    return this.extensionsValue;
                }
                set {
                    this.extensionsValue = value;
                }
            }

            /// <summary>
            /// Bound as an attribute of the gpx element itself rather than as a child element.
            /// </summary>
            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string version {
                get {
                    return this.versionValue;
                }
                set {
                    this.versionValue = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string creator {
                get {
                    return this.creatorValue;
                }
                set {
                    this.creatorValue = value;
                }
            }
        }

        /// <summary>
        /// Optional document-level metadata. Only the types are mapped; the parsers in this class
        /// read nothing from it.
        /// </summary>
        public class metadataType {

            private string nameValue;

            private string descValue;

            private personType authorValue;

            private copyrightType copyrightValue;

            private linkType[] linkValue;

            /// <summary>
            /// DateTime is a value type, so an absent time element leaves this at
            /// DateTime.MinValue. The matching Specified flag below is the way to tell "absent"
            /// apart from a real value.
            /// </summary>
            private System.DateTime timeValue;

            private bool timeSpecifiedValue;

            private string keywordsValue;

            private boundsType boundsValue;

            private extensionsType extensionsValue;

            public string name {
                get {
                    return this.nameValue;
                }
                set {
                    this.nameValue = value;
                }
            }

            public string desc {
                get {
                    return this.descValue;
                }
                set {
                    this.descValue = value;
                }
            }

            public personType author {
                get {
                    return this.authorValue;
                }
                set {
                    this.authorValue = value;
                }
            }

            public copyrightType copyright {
                get {
                    return this.copyrightValue;
                }
                set {
                    this.copyrightValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("link")]
            public linkType[] link {
                get {
                    return this.linkValue;
                }
                set {
                    this.linkValue = value;
                }
            }

            public System.DateTime time {
                get {
                    return this.timeValue;
                }
                set {
                    this.timeValue = value;
                }
            }

            /// <summary>
            /// XmlSerializer's Specified convention: the serializer sets this to true when a time
            /// element was read. XmlIgnore keeps the flag itself out of the XML.
            /// </summary>
            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool timeSpecified {
                get {
                    return this.timeSpecifiedValue;
                }
                set {
                    this.timeSpecifiedValue = value;
                }
            }

            public string keywords {
                get {
                    return this.keywordsValue;
                }
                set {
                    this.keywordsValue = value;
                }
            }

            public boundsType bounds {
                get {
                    return this.boundsValue;
                }
                set {
                    this.boundsValue = value;
                }
            }

            public extensionsType extensions {
                get {
                    return this.extensionsValue;
                }
                set {
                    this.extensionsValue = value;
                }
            }
        }

        /// <summary>
        /// Person record used for the metadata author. Email is split into id and domain attributes
        /// by emailType.
        /// </summary>
        public class personType {

            private string nameValue;

            private emailType emailValue;

            private linkType linkValue;

            public string name {
                get {
                    return this.nameValue;
                }
                set {
                    this.nameValue = value;
                }
            }

            public emailType email {
                get {
                    return this.emailValue;
                }
                set {
                    this.emailValue = value;
                }
            }

            public linkType link {
                get {
                    return this.linkValue;
                }
                set {
                    this.linkValue = value;
                }
            }
        }

        /// <summary>
        /// Holds an email address as two attributes, the part before the separator and the domain,
        /// rather than as one string.
        /// </summary>
        public class emailType {

            private string idValue;

            private string domainValue;

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string id {
                get {
                    return this.idValue;
                }
                set {
                    this.idValue = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string domain {
                get {
                    return this.domainValue;
                }
                set {
                    this.domainValue = value;
                }
            }
        }

        /// <summary>
        /// One contiguous run of track points. ParseTracks walks these in order and skips a segment
        /// whose trkpt array is null.
        /// </summary>
        public class trksegType {

            private wptType[] trkptValue;

            private extensionsType extensionsValue;

            [System.Xml.Serialization.XmlElementAttribute("trkpt")]
            public wptType[] trkpt {
                get {
                    return this.trkptValue;
                }
                set {
                    this.trkptValue = value;
                }
            }

            public extensionsType extensions {
                get {
                    return this.extensionsValue;
                }
                set {
                    this.extensionsValue = value;
                }
            }
        }

        /// <summary>
        /// A single GPX point, used for standalone waypoints, route points and track points alike.
        /// Each optional numeric or enum element is paired with a Specified flag, because the value
        /// type would otherwise read as 0 or the first enum member when absent. Only lat, lon, name
        /// and type are read by the parsers here.
        /// </summary>
        public class wptType {

            /// <summary>
            /// Elevation, in the same decimal form as the coordinates. eleSpecified distinguishes a
            /// real 0 from a missing element.
            /// </summary>
            private decimal eleValue;

            private bool eleSpecifiedValue;

            private System.DateTime timeValue;

            private bool timeSpecifiedValue;

            private decimal magvarValue;

            private bool magvarSpecifiedValue;

            private decimal geoidheightValue;

            private bool geoidheightSpecifiedValue;

            private string nameValue;

            private string cmtValue;

            private string descValue;

            private string srcValue;

            private linkType[] linkValue;

            private string symValue;

            private string typeValue;

            private fixType fixValue;

            private bool fixSpecifiedValue;

            private string satValue;

            private decimal hdopValue;

            private bool hdopSpecifiedValue;

            private decimal vdopValue;

            private bool vdopSpecifiedValue;

            private decimal pdopValue;

            private bool pdopSpecifiedValue;

            private decimal ageofdgpsdataValue;

            private bool ageofdgpsdataSpecifiedValue;

            private string dgpsidValue;

            private extensionsType extensionsValue;

            /// <summary>
            /// lat and lon are required XML attributes in GPX. If either is missing, the field
            /// stays 0, and the point is placed at 0° on that axis.
            /// </summary>
            private decimal latValue;

            private decimal lonValue;

            public decimal ele {
                get {
                    return this.eleValue;
                }
                set {
                    this.eleValue = value;
                }
            }

            /// <summary>
            /// Set by the serializer only when an ele element was present. Values such as magvar,
            /// geoidheight, hdop, vdop, pdop, ageofdgpsdata and fix follow the same pairing below.
            /// </summary>
            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool eleSpecified {
                get {
                    return this.eleSpecifiedValue;
                }
                set {
                    this.eleSpecifiedValue = value;
                }
            }

            public System.DateTime time {
                get {
                    return this.timeValue;
                }
                set {
                    this.timeValue = value;
                }
            }

            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool timeSpecified {
                get {
                    return this.timeSpecifiedValue;
                }
                set {
                    this.timeSpecifiedValue = value;
                }
            }

            public decimal magvar {
                get {
                    return this.magvarValue;
                }
                set {
                    this.magvarValue = value;
                }
            }

            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool magvarSpecified {
                get {
                    return this.magvarSpecifiedValue;
                }
                set {
                    this.magvarSpecifiedValue = value;
                }
            }

            public decimal geoidheight {
                get {
                    return this.geoidheightValue;
                }
                set {
                    this.geoidheightValue = value;
                }
            }

            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool geoidheightSpecified {
                get {
                    return this.geoidheightSpecifiedValue;
                }
                set {
                    this.geoidheightSpecifiedValue = value;
                }
            }

            public string name {
                get {
                    return this.nameValue;
                }
                set {
                    this.nameValue = value;
                }
            }

            public string cmt {
                get {
                    return this.cmtValue;
                }
                set {
                    this.cmtValue = value;
                }
            }

            public string desc {
                get {
                    return this.descValue;
                }
                set {
                    this.descValue = value;
                }
            }

            public string src {
                get {
                    return this.srcValue;
                }
                set {
                    this.srcValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("link")]
            public linkType[] link {
                get {
                    return this.linkValue;
                }
                set {
                    this.linkValue = value;
                }
            }

            public string sym {
                get {
                    return this.symValue;
                }
                set {
                    this.symValue = value;
                }
            }

            /// <summary>
            /// Free-form type text. ParseWaypoints treats the value "airport", compared
            /// case-insensitively, as a request to match the name against the airport database.
            /// </summary>
            public string type {
                get {
                    return this.typeValue;
                }
                set {
                    this.typeValue = value;
                }
            }

            public fixType fix {
                get {
                    return this.fixValue;
                }
                set {
                    this.fixValue = value;
                }
            }

            /// <summary>
            /// Because fixType's first member is none, an absent fix element would otherwise be
            /// indistinguishable from an explicit "none". This flag resolves that.
            /// </summary>
            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool fixSpecified {
                get {
                    return this.fixSpecifiedValue;
                }
                set {
                    this.fixSpecifiedValue = value;
                }
            }

            /// <summary>
            /// The schema type is nonNegativeInteger, but it is held as a string, so the digits are
            /// kept as text rather than converted to a .NET integer.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute(DataType = "nonNegativeInteger")]
            public string sat {
                get {
                    return this.satValue;
                }
                set {
                    this.satValue = value;
                }
            }

            public decimal hdop {
                get {
                    return this.hdopValue;
                }
                set {
                    this.hdopValue = value;
                }
            }

            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool hdopSpecified {
                get {
                    return this.hdopSpecifiedValue;
                }
                set {
                    this.hdopSpecifiedValue = value;
                }
            }

            public decimal vdop {
                get {
                    return this.vdopValue;
                }
                set {
                    this.vdopValue = value;
                }
            }

            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool vdopSpecified {
                get {
                    return this.vdopSpecifiedValue;
                }
                set {
                    this.vdopSpecifiedValue = value;
                }
            }

            public decimal pdop {
                get {
                    return this.pdopValue;
                }
                set {
                    this.pdopValue = value;
                }
            }

            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool pdopSpecified {
                get {
                    return this.pdopSpecifiedValue;
                }
                set {
                    this.pdopSpecifiedValue = value;
                }
            }

            public decimal ageofdgpsdata {
                get {
                    return this.ageofdgpsdataValue;
                }
                set {
                    this.ageofdgpsdataValue = value;
                }
            }

            [System.Xml.Serialization.XmlIgnoreAttribute()]
            public bool ageofdgpsdataSpecified {
                get {
                    return this.ageofdgpsdataSpecifiedValue;
                }
                set {
                    this.ageofdgpsdataSpecifiedValue = value;
                }
            }

            /// <summary>
            /// Kept as a string under the schema integer type, for the same reason as sat.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute(DataType = "integer")]
            public string dgpsid {
                get {
                    return this.dgpsidValue;
                }
                set {
                    this.dgpsidValue = value;
                }
            }

            public extensionsType extensions {
                get {
                    return this.extensionsValue;
                }
                set {
                    this.extensionsValue = value;
                }
            }

            /// <summary>
            /// Bound as an attribute of the point element, not a child element. ParseTracks and
            /// ParseWaypoints cast this to double.
            /// </summary>
            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal lat {
                get {
                    return this.latValue;
                }
                set {
                    this.latValue = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal lon {
                get {
                    return this.lonValue;
                }
                set {
                    this.lonValue = value;
                }
            }
        }

        /// <summary>
        /// Hyperlink element. The text and type are child elements, and href is an attribute.
        /// </summary>
        public class linkType {

            private string textValue;

            private string typeValue;

            private string hrefValue;

            public string text {
                get {
                    return this.textValue;
                }
                set {
                    this.textValue = value;
                }
            }

            public string type {
                get {
                    return this.typeValue;
                }
                set {
                    this.typeValue = value;
                }
            }

            /// <summary>
            /// anyURI is carried as a plain string, so the serializer does no URI parsing or
            /// validation into a Uri object.
            /// </summary>
            [System.Xml.Serialization.XmlAttributeAttribute(DataType = "anyURI")]
            public string href {
                get {
                    return this.hrefValue;
                }
                set {
                    this.hrefValue = value;
                }
            }
        }

        /// <summary>
        /// Container for vendor-specific child elements that have no typed mapping.
        /// </summary>
        public class extensionsType {

            private System.Xml.XmlElement[] anyValue;

            /// <summary>
            /// XmlAnyElement collects every unrecognised child element as a raw XmlElement, so
            /// extension content survives deserialization without needing classes of its own.
            /// </summary>
            [System.Xml.Serialization.XmlAnyElementAttribute()]
            public System.Xml.XmlElement[] Any {
                get {
                    return this.anyValue;
                }
                set {
                    this.anyValue = value;
                }
            }
        }

        /// <summary>
        /// Track element. Its point data sits two levels down, in trkseg and then trkpt, which is
        /// why ParseTracks nests three loops.
        /// </summary>
        public class trkType {

            private string nameValue;

            private string cmtValue;

            private string descValue;

            private string srcValue;

            private linkType[] linkValue;

            private string numberValue;

            private string typeValue;

            private extensionsType extensionsValue;

            private trksegType[] trksegValue;

            public string name {
                get {
                    return this.nameValue;
                }
                set {
                    this.nameValue = value;
                }
            }

            public string cmt {
                get {
                    return this.cmtValue;
                }
                set {
                    this.cmtValue = value;
                }
            }

            public string desc {
                get {
                    return this.descValue;
                }
                set {
                    this.descValue = value;
                }
            }

            public string src {
                get {
                    return this.srcValue;
                }
                set {
                    this.srcValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("link")]
            public linkType[] link {
                get {
                    return this.linkValue;
                }
                set {
                    this.linkValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(DataType = "nonNegativeInteger")]
            public string number {
                get {
                    return this.numberValue;
                }
                set {
                    this.numberValue = value;
                }
            }

            public string type {
                get {
                    return this.typeValue;
                }
                set {
                    this.typeValue = value;
                }
            }

            public extensionsType extensions {
                get {
                    return this.extensionsValue;
                }
                set {
                    this.extensionsValue = value;
                }
            }

            /// <summary>
            /// A track can hold several segments. ParseTracks reads them in file order into one
            /// flat list, with no marker where one segment ends.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute("trkseg")]
            public trksegType[] trkseg {
                get {
                    return this.trksegValue;
                }
                set {
                    this.trksegValue = value;
                }
            }
        }

        /// <summary>
        /// Route element. Unlike a track, it holds its points directly in rtept, so ParseRoutes
        /// needs only one loop before handing off to ParseWaypoints.
        /// </summary>
        public class rteType {

            private string nameValue;

            private string cmtValue;

            private string descValue;

            private string srcValue;

            private linkType[] linkValue;

            private string numberValue;

            private string typeValue;

            private extensionsType extensionsValue;

            private wptType[] rteptValue;

            public string name {
                get {
                    return this.nameValue;
                }
                set {
                    this.nameValue = value;
                }
            }

            public string cmt {
                get {
                    return this.cmtValue;
                }
                set {
                    this.cmtValue = value;
                }
            }

            public string desc {
                get {
                    return this.descValue;
                }
                set {
                    this.descValue = value;
                }
            }

            public string src {
                get {
                    return this.srcValue;
                }
                set {
                    this.srcValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("link")]
            public linkType[] link {
                get {
                    return this.linkValue;
                }
                set {
                    this.linkValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(DataType = "nonNegativeInteger")]
            public string number {
                get {
                    return this.numberValue;
                }
                set {
                    this.numberValue = value;
                }
            }

            public string type {
                get {
                    return this.typeValue;
                }
                set {
                    this.typeValue = value;
                }
            }

            public extensionsType extensions {
                get {
                    return this.extensionsValue;
                }
                set {
                    this.extensionsValue = value;
                }
            }

            /// <summary>
            /// Route points use the same wptType as waypoints, which is why ParseWaypoints can
            /// handle them with no route-specific code.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute("rtept")]
            public wptType[] rtept {
                get {
                    return this.rteptValue;
                }
                set {
                    this.rteptValue = value;
                }
            }
        }

        /// <summary>
        /// Bounding box given as four decimal-degree attributes, read from the minimum and maximum
        /// lat and lon.
        /// </summary>
        public class boundsType {

            private decimal minlatValue;

            private decimal minlonValue;

            private decimal maxlatValue;

            private decimal maxlonValue;

            /// <summary>
            /// All four bounds are attributes. Any that is missing stays 0, as there is no
            /// Specified flag for them.
            /// </summary>
            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal minlat {
                get {
                    return this.minlatValue;
                }
                set {
                    this.minlatValue = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal minlon {
                get {
                    return this.minlonValue;
                }
                set {
                    this.minlonValue = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal maxlat {
                get {
                    return this.maxlatValue;
                }
                set {
                    this.maxlatValue = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal maxlon {
                get {
                    return this.maxlonValue;
                }
                set {
                    this.maxlonValue = value;
                }
            }
        }

        public class copyrightType {

            private string yearValue;

            private string licenseValue;

            private string authorValue;

            /// <summary>
            /// gYear keeps the year as text rather than converting it to a date.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute(DataType = "gYear")]
            public string year {
                get {
                    return this.yearValue;
                }
                set {
                    this.yearValue = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(DataType = "anyURI")]
            public string license {
                get {
                    return this.licenseValue;
                }
                set {
                    this.licenseValue = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string author {
                get {
                    return this.authorValue;
                }
                set {
                    this.authorValue = value;
                }
            }
        }

        /// <summary>
        /// GPS fix kind. When a point does not carry the element, wptType's fixSpecified stays
        /// false and the value is left at none.
        /// </summary>
        public enum fixType {

            none,

            /// <summary>
            /// XmlEnum maps the XML text "2d" to this member, because a C# identifier cannot begin
            /// with a digit. Item3d is mapped from "3d" the same way.
            /// </summary>
            [System.Xml.Serialization.XmlEnumAttribute("2d")]
            Item2d,

            [System.Xml.Serialization.XmlEnumAttribute("3d")]
            Item3d,

            dgps,

            pps,
        }
    }

	private sealed partial class DirectToContext {
		/// <summary>
		/// The waypoint the context starts from. The class holds only these three public fields and
		/// has no logic of its own.
		/// </summary>
		public Waypoint Start;

		/// <summary>
		/// The waypoint the context ends at, stored beside Start.
		/// </summary>
		public Waypoint End;

		/// <summary>
		/// The flight plan both waypoints are associated with. It is fully qualified, and the class
		/// is nested inside FlightPlan.
		/// </summary>
		public lorriRo.FlightPlan Plan;
	}
}
}
