/*
 * Builds the text of a filed flight plan and sends it over HTTP to a filing server, either
 * directly or through a proxy, then wraps the reply and shows failures to the user.
 * GetBaseDataString and GetFiledPlanDataString turn a FiledPlan into one line of fields.
 * SubmitFiling packs a query into a FilingRequest and runs it through
 * Platform.Instance.ExecuteLongAction; its Run calls FileWithProxyFallback, which tries one route
 * through TryReadResponse and then the other. The static ProxyEnabled and PendingRequestCount
 * fields are shared by every call and decide which route goes first. Replies become Response
 * objects that parse their JSON on demand and cache a success flag.
 */
using lorriRo.Data;
using static lorriRo.NavDB.NavaidLayer;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace lorriRo
{
    public partial class FlightPlan
    {
        public static partial class Filing
        {
            /// <summary>
            /// Sets the shared filing state once per type: both base URLs, with the proxy URL built
            /// from AppSettings.VersionFolder, proxy fallback switched on, and no pending proxy
            /// requests, so the first filing goes direct.
            /// </summary>
            static Filing()
            {
                BaseURL_LM = "https://lm.example";
                ServiceUrl = "6.x";
                BaseURL_APProxy = "https://" + AppSettings.VersionFolder + "approxy.example";
                ProxyEnabled = true;
                PendingRequestCount = 0;
            }

            /// <summary>
            /// Stores the extracted error text on the plan as LastErrorMessage, then picks one
            /// message box by matching that text. The "MD:" prefix, "up-to-date" and "aircraft
            /// type" each show a specific message and return early. Anything else falls through to
            /// a generic dialog that also logs the platform id and the raw reply.
            /// </summary>
            private static void ShowFilingError(FlightPlan.FiledPlan plan, FlightPlan.Filing.Response response, string caption, string platformId)
            {
                string details = "";
                string errorText = "";
                plan.LastErrorMessage = ExtractErrorText(response);

                // Both prefix forms are accepted, with and without a trailing space.
                if (plan.LastErrorMessage != null && (plan.LastErrorMessage.StartsWith("MD: ") || plan.LastErrorMessage.StartsWith("MD:")))
                {
                    Log.Warn(caption + " FilePlan() error: PilotAccountName={0}, LastErrorMessage={1}", (object)plan.PilotAccountName, (object)plan.LastErrorMessage);
                    string problem = plan.LastErrorMessage.StartsWith("MD:") ? "network problem" : "internet problem";
                    // The message shows the filing base URL with a looked-up piece of text removed
                    // from it.
                    details = BaseURL_LM.Replace(StringTable.Lookup(59925), "");
                    iMessageBox.ShowModal(null, StringTable.Lookup(59463) + caption + StringTable.Lookup(59577) + plan.PilotAccountName + StringTable.Lookup(59543) + problem + StringTable.Lookup(59546) + details + StringTable.Lookup(60242), "Error", iMessageBox.Buttons.OK);
                    return;
                }

                if (plan.LastErrorMessage.Contains("up-to-date"))
                {
                    iMessageBox.ShowModal(null, "You must update SkyDemon before you can file this flight.", "Error", iMessageBox.Buttons.OK);
                    return;
                }

                if (plan.LastErrorMessage.Contains("aircraft type"))
                {
                    iMessageBox.ShowModal(null, "Aircraft type (" + plan.AircraftType + ") invalid.", "Error", iMessageBox.Buttons.OK);
                    return;
                }

                errorText = "SkyDemon Error: " + plan.LastErrorMessage;
                // A missing or very short message, under five characters, says little on its own,
                // so the raw JSON reply is appended to help diagnosis.
                if (plan.LastErrorMessage == null || plan.LastErrorMessage.Length < 5)
                    errorText = errorText + " FlightPlan data: " + response.JsonString;
                Log.Warn(caption + " FilePlan() error: PlatformID={0}, Response={1}, LastErrorMessage={2}", (object)platformId, (object)response.JsonString, (object)plan.LastErrorMessage);
                iMessageBox.ShowModal(null, "Yikes.\n\n" + caption + " FilePlan() error:\n" + errorText, caption + " Error", iMessageBox.Buttons.OK);

                if (plan.LastErrorMessage.StartsWith("MD:"))
                    iMessageBox.ShowModal(null, StringTable.Lookup(5949), StringTable.Lookup(5977), iMessageBox.Buttons.OK);
            }

            /// <summary>
            /// Joins the plan's FlightID and VersionStamp into one "PlatformID=…, VersionStamp=…"
            /// text.
            /// </summary>
            private static string BuildVersionKey(FlightPlan.FiledPlan plan)
            {
                return string.Format("PlatformID={0}, VersionStamp={1}", (object)plan.FlightID, (object)plan.VersionStamp);
            }

            /// <summary>
            /// Uses the plan's own DepartureTimeUTC as the departure time.
            /// </summary>
            public static string GetBaseDataString(FlightPlan.FiledPlan ffp)
            {
                return FlightPlan.Filing.GetBaseDataString(ffp, ffp.DepartureTimeUTC);
            }

            /// <summary>
            /// Builds the core fields of the plan string. The nine values passed to string.Format
            /// fill the numbered slots in the looked-up template, and the pilot name, route and
            /// remarks pieces are joined onto that template before formatting.
            /// </summary>
            public static string GetBaseDataString(FlightPlan.FiledPlan ffp, DateTime departureTime)
            {
                // Validation runs first, so every field below is read from a checked plan.
                ffp.Validate();

                // Cruise altitude is sent in hundreds of feet, rounded: 4,500 ft gives 45 and
                // 18,049 ft gives 180.
                int cruiseHundreds = (int)Math.Round(0.01 * (double)ffp.CruiseAltitudeFeet);
                string departureTimeField = "";

                // A DateTime with zero ticks is the default value, so no departure-time field is
                // sent and the slot stays empty.
                if (departureTime.Ticks > 0L)
                {
                    string fssTimeFormat = FlightPlan.FiledPlan.GetFssTimeFormat(departureTime);
                    departureTimeField = "/D" + fssTimeFormat;
                }

                string fssDurationFormat = FlightPlan.FiledPlan.GetFssDurationFormat(Time.FromMilliseconds(ffp.FlightDurationMsec));
                string altitudePrefix = "A";

                // At 180 hundreds (18,000 ft) or above the altitude is tagged "F", below it "A".
                // For example, 17,949 ft rounds to 179 and stays "A".
                if (cruiseHundreds >= 180)
                    altitudePrefix = "F";

                // An empty route is sent as a direct routing, "/R DCT".
                string routeField = (string.IsNullOrEmpty(ffp.Route) ? "/R DCT" : "/R " + ffp.Route);
                string pilotNameField = (string.IsNullOrEmpty(ffp.PilotAccountName) ? "" : "NAME: " + ffp.PilotAccountName);
                string remarks = "";
                string departure = ffp.DeparturePoint;
                // Only codes longer than three characters that start with "K" are sent as they
                // stand. "KJFK" passes, while "EGLL" and "JFK" do not.
                bool isDepartureK = departure.Length > 3 && departure.StartsWith("K");
                string destination = ffp.Destination;
                int isDestinationK = destination.Length > 3 && destination.StartsWith("K") ? 1 : 0;

                // A departure that fails the check is sent as "ZZZZ", and the real name is moved
                // into remarks as "//DEP name".
                if (!isDepartureK)
                {
                    remarks = "//DEP " + departure;
                    departure = "ZZZZ";
                }

                // Destinations follow the same rule. When both airports are replaced, the remarks
                // become "//DEP EGLL///DEST LFPG", and "-D" is prefixed just below.
                if (isDestinationK == 0)
                {
                    if (remarks.Length > 0)
                        remarks += "///";

                    remarks = remarks + "DEST " + destination;
                    destination = "ZZZZ";
                }

                // The "-D" marker is added only once, in front of whichever remark comes first.
                if (remarks.Length > 0)
                    remarks = "-D" + remarks;

                // Each later remark starts the section with "-D" if it is the first one, or is
                // joined with "///" otherwise. For example, PBN alone gives "-DPBN B2".
                if (!string.IsNullOrEmpty(ffp.SpecialEquip_PBN))
                {
                    string separator;
                    if (remarks.Length == 0)
                    {
                        separator = "-D";
                    }
                    else
                    {
                        separator = "///";
                    }
                    remarks = remarks + separator + "PBN " + ffp.SpecialEquip_PBN;
                }

                // The test uses the count of SpecialHandlingList, but the text written comes from
                // SpecialHandling.
                if (ffp.SpecialHandlingList.Count > 0)
                {
                    string separator;
                    if (remarks.Length == 0)
                    {
                        separator = "-D";
                    }
                    else
                    {
                        separator = "///";
                    }
                    remarks = remarks + separator + "SPECIAL " + ffp.SpecialHandling;
                }

                return string.Format(StringTable.Lookup(6101) + pilotNameField + StringTable.Lookup(6111) + routeField + remarks, ffp.Type, ffp.AircraftID, departure, destination, departureTimeField, fssDurationFormat, altitudePrefix, cruiseHundreds, ffp.FlightType);
            }

            /// <summary>
            /// Extends the base string with the full set of plan details. The endurance comes from
            /// FuelOnBoardMsec in the same duration format that the base string uses for flight
            /// time.
            /// </summary>
            public static string GetFiledPlanDataString(FlightPlan.FiledPlan ffp, DateTime departureTime)
            {
                string filedPlanDataString = FlightPlan.Filing.GetBaseDataString(ffp, departureTime);
                string fssDurationFormat = FlightPlan.FiledPlan.GetFssDurationFormat(Time.FromMilliseconds(ffp.FuelOnBoardMsec));
                string remarksField = string.IsNullOrEmpty(ffp.Remarks) ? "" : " REMARKS:" + ffp.Remarks;
                string pilotDetails = ffp.PilotName + " PHONE " + ffp.PilotPhoneNumber + " ADDRESS" + ffp.PilotAddress + " HOME BASE " + ffp.PilotHomeBase;
                string alternate1Field = string.IsNullOrEmpty(ffp.AlternateAirport1) ? "" : ", ALTN " + ffp.AlternateAirport1;
                // The second alternate only adds ", name", so it reads as part of the "ALTN" list
                // when the first alternate is present.
                string alternate2Field = string.IsNullOrEmpty(ffp.AlternateAirport2) ? "" : ", " + ffp.AlternateAirport2;
                string wakeTurbulence = ffp.WakeTurbulence;
                // An empty wake category defaults to "J" for aircraft types that start with "B4".
                // Otherwise an empty category leaves the wake field out.
                if (string.IsNullOrEmpty(wakeTurbulence) && ffp.AircraftType.StartsWith("B4"))
                    wakeTurbulence = "J";
                string wakeField = string.IsNullOrEmpty(wakeTurbulence) ? "" : " AIRCRAFT WAKE " + wakeTurbulence;
                string specialEquip;
                // When the equipment text holds "///", spaces (32) and '+' (43) are removed. For
                // example, "S + ///X" becomes "S///X". Otherwise the text is sent unchanged.
                if (ffp.SpecialEquip.Contains("///"))
                {
                    StringBuilder stringBuilder = new StringBuilder(ffp.SpecialEquip.Length);
                    for (int index = 0; index < ffp.SpecialEquip.Length; ++index)
                    {
                        char ch = ffp.SpecialEquip[index];
                        if (ch != 32 && ch != 43)
                            stringBuilder.Append(ch);
                    }
                    specialEquip = stringBuilder.ToString();
                }
                else
                    specialEquip = ffp.SpecialEquip;
                // The field order here is the order sent to the server, so reordering these parts
                // changes the filed message.
                return filedPlanDataString + alternate1Field + alternate2Field + " OPR " + ffp.AircraftType + "/-???????-" + specialEquip + "//" + ffp.SurveilEquip + " TAS " + ffp.AirspeedKnots + " ENDUR " + fssDurationFormat + " POB " + ffp.NumberAboard + " COL " + ffp.AircraftColor + " " + pilotDetails + wakeField + remarksField;
            }

            /// <summary>
            /// Runs the request through the platform's long-action runner and returns whatever
            /// FilingRequest.Run stored.
            /// </summary>
            private static FlightPlan.Filing.Response SubmitFiling(string requestMethod, bool isPostRequest, string dataToFile)
            {
                FlightPlan.Filing.FilingRequest request = new FlightPlan.Filing.FilingRequest();
                request.Query = requestMethod;
                request.IsPost = isPostRequest;
                request.Body = dataToFile;
                // Result is set to null first, so a caller sees null if Run never assigns it.
                request.Result = null;
                Platform.Instance.ExecuteLongAction("FileFlightWithMD()" + request.Query, new System.Action(request.Run));
                return request.Result;
            }

            /// <summary>
            /// Chooses a route, tries it, and on failure tries the other route. A success on the
            /// second route is returned at once. If both routes fail, the counter is cleared and
            /// the first route's error response is returned. Any exception outside TryReadResponse
            /// gives null.
            /// </summary>
            private static FlightPlan.Filing.Response FileWithProxyFallback(string requestMethod, bool isPostRequest, string dataToFile, int timeout)
            {
                FlightPlan.Filing.Response response = null;
                try
                {
                    bool useProxy = false;

                    // While the counter is above zero, each call goes to the proxy first and uses
                    // up one count.
                    if (ProxyEnabled && PendingRequestCount > 0)
                    {
                        useProxy = true;
                        --PendingRequestCount;
                    }

                    FlightPlan.Filing.Response mdResponse;
                    bool succeeded = TryReadResponse(requestMethod, isPostRequest, dataToFile, timeout, useProxy, out mdResponse);
                    Log.Info(StringTable.Lookup(4420), (object)succeeded, (object)requestMethod, (object)isPostRequest, (object)timeout, (object)dataToFile);

                    if (!succeeded && ProxyEnabled)
                    {
                        // After a failed direct call the counter becomes 5, so if the proxy then
                        // succeeds, the next five calls (counter 5→4→…→0) go to the proxy before
                        // direct is tried again. A failed proxy call clears the counter.
                        PendingRequestCount = useProxy ? 0 : 5;
                        FlightPlan.Filing.Response proxyResponse;
                        // The retry uses the opposite route from the first attempt.
                        if (TryReadResponse(requestMethod, isPostRequest, dataToFile, timeout, !useProxy, out proxyResponse))
                        {
                            Log.Warn("Proxy Failed - Switching back to LM Server: failFromProxy={0}, ProxyCounter={1}, PlatformID={2}", (object)useProxy, (object)PendingRequestCount, (object)dataToFile);
                            return proxyResponse;
                        }

                        // Both routes failed, so the next call starts with the direct route.
                        PendingRequestCount = 0;
                        Log.Warn("Proxy Successful - Continuing to use Proxy Server. PlatformID={0}", (object)dataToFile);
                    }

                    response = mdResponse;
                }
                catch (System.Exception ex)
                {
                    Log.Error("GetResponse(): Exception: ", ex);
                    response = null;
                }
                return response;
            }

            /// <summary>
            /// Sends straight to the filing server at BaseURL_LM plus the method path, using a
            /// Basic Authorization header built from the base64 form of "user:password". The
            /// timeout is in milliseconds.
            /// </summary>
            private static WebResponse SendDirect(string requestMethod, bool isPostRequest, string dataToFile, int timeout)
            {
                string method = "GET";

                if (isPostRequest)
                    method = "POST";

                string url = BaseURL_LM + requestMethod;

                // In GET requests the payload goes into the query string as "json=" followed by
                // the payload, which is appended without URL-encoding.
                if (!isPostRequest)
                    url = url + "?json=" + dataToFile;

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                string userName = "YOUR_USERNAME";
                string password = "YOUR_PASSWORD";
                string base64String = Convert.ToBase64String(Encoding.ASCII.GetBytes(userName + ":" + password));
                httpWebRequest.Timeout = timeout;
                httpWebRequest.Headers.Add("Authorization", "Basic " + base64String);
                httpWebRequest.Method = method;

                if (isPostRequest)
                {
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                    // ContentLength is the UTF-8 byte count, so it must match the writer'userName
                    // encoding. StreamWriter's default is UTF-8; the byte order mark is not
                    // written to a network stream.
                    httpWebRequest.ContentLength = (long)Encoding.UTF8.GetByteCount(dataToFile);

                    using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        streamWriter.Write(dataToFile);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }

                return httpWebRequest.GetResponse();
            }

            /// <summary>
            /// Sends every request to the proxy as a POST. The original method, the GET/POST choice
            /// and the timeout travel as query parameters, and the payload is sent as a URL-encoded
            /// form body.
            /// </summary>
            private static WebResponse SendViaProxy(string requestMethod, bool isPostRequest, string dataToFile, int timeout)
            {
                string url = BaseURL_APProxy + "?method=" + requestMethod + "&isPost=" + isPostRequest.ToString() + "&timeout=" + timeout.ToString();
                string dataToFile1 = "json=" + HttpUtility.UrlEncode(dataToFile);
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Timeout = timeout;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // UrlEncode output is ASCII, so the character count equals the byte count written.
                httpWebRequest.ContentLength = dataToFile1.Length;

                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(dataToFile1);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                return httpWebRequest.GetResponse();
            }

            /// <summary>
            /// Makes one attempt over the chosen route. Success means a non-empty, HTML-decoded
            /// body, which is wrapped in a Response. An empty body or any exception returns false
            /// with an error Response, so callers always receive a non-null response.
            /// </summary>
            private static bool TryReadResponse(string requestMethod, bool isPostRequest, string dataToFile, int timeout, bool useProxy, out FlightPlan.Filing.Response response)
            {
                bool succeeded = false;
                WebResponse webResponse = null;

                try
                {
                    if (useProxy)
                        webResponse = SendViaProxy(requestMethod, isPostRequest, dataToFile, timeout);
                    else
                        webResponse = SendDirect(requestMethod, isPostRequest, dataToFile, timeout);

                    StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
                    string jsonString = streamReader.ReadToEnd();
                    streamReader.Close();
                    // The body is HTML-decoded before it is checked or parsed.
                    string decoded = HttpUtility.HtmlDecode(jsonString);

                    if (string.IsNullOrEmpty(decoded))
                    {
                        response = FlightPlan.Filing.Response.CreateError("No data returned from filing request.");
                        succeeded = false;
                    }
                    else
                    {
                        response = new FlightPlan.Filing.Response(decoded);
                        succeeded = true;
                    }
                }
                catch (WebException ex)
                {
                    Log.Warn("LMSERVER response was NOT successful: PlatformID={0}, WebException={1}", (object)dataToFile, (object)ex);
                    response = FlightPlan.Filing.Response.CreateError("Error filing request: " + ex.Message);
                    succeeded = false;
                }
                catch (System.Exception ex)
                {
                    Log.Error("LMSERVER Response Exception: PlatformID={0}, Exception={1}", (object)dataToFile, (object)ex);
                    response = FlightPlan.Filing.Response.CreateError("Error filing request: " + ex.Message);
                    succeeded = false;
                }
                finally
                {
                    // The web response is closed on every path, including after an exception.
                    if (webResponse != null)
                        webResponse.Close();
                }

                return succeeded;
            }

            /// <summary>
            /// Wraps one server reply. The JSON is parsed only when first read, and the "success"
            /// flag is computed once and then cached.
            /// </summary>
            public class Response
            {
                public readonly string JsonString;

                /// <summary>
                /// cachedStatus stays null until ReturnStatus first runs, unless the constructor
                /// has already set it to false for an empty reply.
                /// </summary>
                private JsonObject parsedData;
                private bool? cachedStatus;

                /// <summary>
                /// Builds a failure reply with no JSON text. The preset data object holds the
                /// message under "error", and ReturnStatus is already false.
                /// </summary>
                public static FlightPlan.Filing.Response CreateError(string errorMessage)
                {
                    return new FlightPlan.Filing.Response(null)
                    {
                        parsedData = JsonObject.CreateDefinedObject("error", errorMessage)
                    };
                }

                public Response(string jsonString)
                {
                    this.JsonString = jsonString;

                    // An empty or null reply is marked as failed up front, so ReturnStatus never
                    // parses it.
                    if (string.IsNullOrEmpty(jsonString))
                        this.cachedStatus = new bool?(false);
                }

                public override string ToString()
                {
                    return " (" + this.JsonString + ") ";
                }

                /// <summary>
                /// Parses JsonString on first access and reuses the object afterwards. CreateError
                /// fills parsedData in advance, so no parsing happens for error replies.
                /// </summary>
                public JsonObject Data
                {
                    get
                    {
                        if (this.parsedData == null)
                            this.parsedData = JsonObject.CreateFromJsonString(this.JsonString, false);

                        return this.parsedData;
                    }
                }

                /// <summary>
                /// True only when "success" is present and equals "true" in any letter case. For
                /// example, "True" counts, while "yes" or a missing key gives false.
                /// </summary>
                public bool ReturnStatus
                {
                    get
                    {
                        if (!this.cachedStatus.HasValue)
                        {
                            string str;
                            this.Data.TryGetValue("success", out str);
                            this.cachedStatus = new bool?(str != null && str.ToLower() == "true");
                        }
                        return this.cachedStatus.Value;
                    }
                }
            }

            /// <summary>
            /// Holds the inputs and outputs of one briefing lookup, so RunLookup can be passed as a
            /// parameterless action and its result read from the fields afterwards.
            /// </summary>
            internal sealed class BriefingAttempt
            {
                public bool Succeeded;
                public string ResultText;
                public FlightPlan.Filing.BriefingRequest Arguments;

                internal void RunLookup()
                {
                    this.Succeeded = FlightPlan.Filing.TryLoadBriefing(this.Arguments.Plan, this.Arguments.Index, out this.ResultText);
                }
            }

            /// <summary>
            /// Carries the plan and the index that RunLookup passes to TryLoadBriefing.
            /// </summary>
            internal sealed class BriefingRequest
            {
                public FlightPlan.FiledPlan Plan;
                public int Index;
            }

            /// <summary>
            /// Carries one filing call across the long-action runner: SubmitFiling fills Query,
            /// IsPost and Body, Run writes Result, and SubmitFiling reads it back.
            /// </summary>
            internal sealed class FilingRequest
            {
                public FlightPlan.Filing.Response Result;
                public string Query;
                public bool IsPost;
                public string Body;

                internal void Run()
                {
                    // Every filing attempt uses a 12,000 ms timeout, which applies to each route
                    // tried.
                    this.Result = FlightPlan.Filing.FileWithProxyFallback(this.Query, this.IsPost, this.Body, 12000);
                }
            }
        }

        public partial class AltitudeOptimizer
        {
            public readonly RouteData Data;
            public readonly FlightPlan Plan;
            public bool AllowMultipleAltitudes;
            /// <summary>
            /// Default minimum height above ground is 1,250 ft.
            /// </summary>
            public Altitude MinAGL = Altitude.FromFeet(1250);
            public string SavedPlan;

            public AltitudeOptimizer(RouteData data)
            {
            }

            public AltitudeOptimizer(FlightPlan plan, RouteData data)
            {
                this.Plan = plan;
                this.Data = data;
            }

            /// <summary>
            /// A simple optimization is allowed when the plan does not meander east-west, or when
            /// it has only one landing. Only a plan that meanders and has more than one landing
            /// returns false.
            /// </summary>
            public bool _CanOptimizeSimple()
            {
                if (!this._DoesPlanMeanderEastWest())
                    return true;

                if (this.Plan.HasOnlyOneLanding())
                    return true;

                return false;
            }
        }
    }
}
