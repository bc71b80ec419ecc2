/*
 * Closes and cancels a filed flight plan with a remote filing service, and fetches a briefing for
 * it. Close and cancel each send one request through SubmitFiling. On success they update the
 * FiledPlan's events, completion time and state, and save it through PersistPlan. On failure they
 * show the error and ask whether to save the plan anyway. GetBriefing repeats TryLoadBriefing
 * until a valid briefing arrives or the user declines. TryLoadBriefing combines a full briefing
 * from FetchBriefing with a section from FetchBriefingSection, always placed first under the
 * ServiceUrl caption. The formatting helpers at the end build that section's text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using lorriRo.Data;

namespace lorriRo
{
    public partial class FlightPlan
    {
        public static partial class Filing
        {
            #region Close Plan

            public static bool CloseFlightPlan(FiledPlan ffp, FlightPlan fp, int leg)
            {
                try
                {
                    // Builds a box from 0.5 degrees below to 0.5 degrees above the aircraft's
                    // current latitude and longitude, so the airport search only looks near the
                    // aircraft.
                    Coordinate Location = lorriRo.Data.AircraftState.Current.Location;
                    Coordinate From = Coordinate.FromDegrees(Location.Latitude.Degrees - 0.5, Location.Longitude.Degrees - 0.5);
                    Coordinate To = Coordinate.FromDegrees(Location.Latitude.Degrees + 0.5, Location.Longitude.Degrees + 0.5);

                    List<Airport.SearchResult> Airports = NavDB.Find.AirportsByArea(new GeoRectangle(From, To), 1, false, false);
                    string logMessage = StringTable.Lookup(59264);
                    // Closest keeps its default value when the search finds nothing, and
                    // logMessage keeps its preset text.
                    Airport.Header Closest = default(Airport.Header);
                    if (Airports.Count > 0)
                    {
                        Closest = Airports[0].Airport;
                        Distance Dist;
                        Angle Crs;
                        // Distance and course are measured from the airport to the aircraft, so
                        // the course in the message is the bearing from the airport.
                        Utilities.Geo.FindDistanceCourse(Closest.Location, Location, out Dist, out Crs);
                        // Rounding picks the wording. 0.4 nm rounds to 0 and uses the short form,
                        // and 1.6 nm becomes 2. Math.Round rounds halves to even by default, so
                        // 0.5 also gives 0.
                        double nm = System.Math.Round(Dist.InNauticalMiles);
                        if( nm < 1 )
                            logMessage = StringTable.Lookup(59380) + (string)Closest.AirportCode + StringTable.Lookup(59352);
                        else
                            logMessage = StringTable.Lookup(59356) + (int)nm + StringTable.Lookup(58916) + (string)Closest.AirportCode + StringTable.Lookup(58935)
                                 + Crs.Degrees360 + StringTable.Lookup(58883);
                    }

                    string position = Location.ToDecimalString();
                    string request = StringTable.Lookup(58898) + ffp.FlightID + StringTable.Lookup(58980) + logMessage + StringTable.Lookup(59003) + position;

                    Response RestStatus = SubmitFiling(ffp.FlightID + StringTable.Lookup(58891), true, request);

                    if (RestStatus.ReturnStatus)
                    {
                        // When the airport code is null, the closing location is the DMS
                        // coordinates alone, with no airport prefix.
                        ffp.ClosingLocation = ((string)Closest.AirportCode == null ? "" : (string)Closest.AirportCode + StringTable.Lookup(36245)) + Location.ToDmsString();
                        ffp.FilingEvents.Add(StringTable.Lookup(59027) + Time.UtcNow.ToString() + StringTable.Lookup(34939) + request);
                        ffp.CompletionTime = Time.UtcNow;
                        ffp.State = FiledPlanState.Closed;
                        _ = ffp.FlightID;
                        // Persisting happens only after state, completion time and events are set,
                        // so the saved record and active copy include the close.
                        PersistPlan(fp, ffp);
                        iMessageBox.ShowModal(null, StringTable.Lookup(58950), StringTable.Lookup(59061), iMessageBox.Buttons.OK);
                        return true;
                    }

                    ShowFilingError(ffp, RestStatus, StringTable.Lookup(59037), request);

                    // The state is read before the prompt so the follow-up message can report it.
                    // This path saves the plan without changing its state.
                    var closestate = ffp.State;

                    if (iMessageBox.ShowModal(null, StringTable.Lookup(59107), StringTable.Lookup(57696), iMessageBox.Buttons.YesNo,
                        StringTable.Lookup(57668), StringTable.Lookup(57684)) != iDialogResult.Yes)
                        return false;

                    // Reached only when the user confirms after a failed close. The plan is saved
                    // as it is and the method still returns true.
                    PersistPlan(fp, ffp);

                    iMessageBox.ShowModal(null, StringTable.Lookup(57763) + closestate + StringTable.Lookup(57759), StringTable.Lookup(57364),
                        iMessageBox.Buttons.OK);

                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the search or the dialogs, is logged and
                    // the method returns false.
                    Log.Error(StringTable.Lookup(57457), ex);
                }
                return false;
            }

            #endregion

            #region Cancel Plan

            public static bool CancelFlightPlan(FiledPlan ffp, FlightPlan fp, int leg)
            {
                try
                {
                    // The same text is both the request body and the event log entry, so the
                    // history records exactly what was sent.
                    string logMessage = StringTable.Lookup(58898) + ffp.FlightID;

                    var RestStatus = SubmitFiling(ffp.FlightID + StringTable.Lookup(57510), true, logMessage);
                    if( RestStatus.ReturnStatus )
                    {
                        _ = ffp.FlightID;
                        ffp.FilingEvents.Add(StringTable.Lookup(57568) + Time.UtcNow.ToString() + StringTable.Lookup(34939) + logMessage);
                        // MarkCancelled sets the completion time and Cancelled state and then
                        // persists, so no separate save is needed here.
                        MarkCancelled(fp, ffp);
                        iMessageBox.ShowModal(null, StringTable.Lookup(57518), StringTable.Lookup(59061), iMessageBox.Buttons.OK);
                        return true;
                    }

                    ShowFilingError(ffp, RestStatus, StringTable.Lookup(56644), logMessage);

                    // Captured before the prompt, so the follow-up notice reflects the state at
                    // the time of failure.
                    var cancelstate = ffp.State;

                    if (iMessageBox.ShowModal(null, StringTable.Lookup(57549), StringTable.Lookup(58191), iMessageBox.Buttons.YesNo,
                        StringTable.Lookup(58294), StringTable.Lookup(58249)) != iDialogResult.Yes)
                        return false;

                    PersistPlan(fp, ffp);

                    // After a failed cancel is confirmed, the extra notice appears only for a plan
                    // that was Activated. Other states are saved silently.
                    if (cancelstate == FiledPlanState.Activated)
                        iMessageBox.ShowModal(null, StringTable.Lookup(57763) + cancelstate + StringTable.Lookup(57759), StringTable.Lookup(57581), iMessageBox.Buttons.OK);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(StringTable.Lookup(58262), ex);
                }
                return false;
            }

            #endregion

            /// <summary>
            /// Copies the plan's file path into the active flight plan only when the plan matches
            /// it and the stored path differs, so an unchanged path causes no save.
            /// </summary>
            static void SyncRecordFile(FiledPlan p)
            {
                var lastSaved = AppState.ActiveFlightPlan;
                if (!p.Matches(lastSaved) || (lastSaved.FiledRecordPath == p.Filepath))
                    return;
                lastSaved.FiledRecordPath = p.Filepath;
                lastSaved.Save();
            }

            static void MarkCancelled(FlightPlan fp, FiledPlan ffp)
            {
                ffp.CompletionTime = Time.UtcNow;
                ffp.State = FiledPlanState.Cancelled;
                PersistPlan(fp, ffp);
            }
            /// <summary>
            /// Saves the record, reinitializes the plan from the current aircraft profile and
            /// flight plan, then saves the active copy. The record is written before Initialize
            /// runs and the active copy after it.
            /// </summary>
            static void PersistPlan(FlightPlan fp, FiledPlan p)
            {
                p.SaveRecord();
                p.Initialize(AircraftProfile.Current, fp);
                p.SaveActive();
            }

            #region  Briefing

            /// <summary>
            /// Returns true only once a briefing loads and passes IsValid for this plan. Every
            /// other way out returns false.
            /// </summary>
            public static bool GetBriefing(FiledPlan ffp, int leg)
            {
                try
                {
                    string errmsg;
                    bool succeeded;
                    do
                    {
                        succeeded = false;
                        errmsg = null;
                        // The lambda writes succeeded and errmsg from inside the long action. The
                        // loop resets both first so a failed attempt does not keep the last
                        // attempt's values.
                        Platform.Instance.ExecuteLongAction(StringTable.Lookup(58316), () => { succeeded = TryLoadBriefing(ffp, leg, out errmsg); });

                        if (succeeded && ffp.Briefing != null && ffp.Briefing.IsValid(ffp))
                            return true;

                        // A failed attempt with no error text still gets a generic message, so the
                        // prompt always has something to show.
                        if (string.IsNullOrEmpty(errmsg))
                            errmsg = StringTable.Lookup(58328);
                    }
                    // Any answer other than No, including closing the dialog without a choice,
                    // repeats the load.
                    while (iMessageBox.ShowModal(null, StringTable.Lookup(57967) + errmsg + StringTable.Lookup(58036) ,
                        StringTable.Lookup(58007), iMessageBox.Buttons.YesNo, StringTable.Lookup(58094), StringTable.Lookup(58104)) != iDialogResult.No);

                    return false;
                }
                catch (Exception ex)
                {
                    Log.Error(StringTable.Lookup(58049), ex);
                    iMessageBox.ShowModal(null, StringTable.Lookup(58077), StringTable.Lookup(60851), iMessageBox.Buttons.OK);
                }

                return false;
            }

            /// <summary>
            /// Falls back to the briefing already on the plan when a fresh fetch fails, so the user
            /// keeps usable data. It returns true only when no error text was collected along the
            /// way.
            /// </summary>
            static bool TryLoadBriefing(FiledPlan ffp, int leg, out string error)
            {
                var lastBriefing = ffp.Briefing;
                var bri = FetchBriefing(ffp, leg, out error);
                if (bri == null)
                {
                    error = StringTable.Lookup(35801) + error;
                    bri = lastBriefing;
                }

                if (bri != null)
                {
                    // Plans with only a departure skip the extra section and keep the briefing as
                    // fetched.
                    if (!ffp.OnlyHasDeparture)
                    {
                        var origValue = FetchBriefingSection(ffp, leg, out var origError);
                        if( origValue == null )
                        {
                            error += StringTable.Lookup(60815);
                            // When the section fetch fails, the previous section is reused if it
                            // sits first with the ServiceUrl caption. Otherwise a placeholder
                            // section takes its place.
                            if (lastBriefing != null && lastBriefing.Sections.Count > 0 && lastBriefing.Sections[0].Caption == ServiceUrl)
                                origValue = lastBriefing.Sections[0];
                            else
                                origValue = new Briefing.Section(ServiceUrl, StringTable.Lookup(60922));
                        }
                        // Removes an existing ServiceUrl section at the front before inserting the
                        // new one, so at most one such section sits at index 0.
                        if (bri.Sections.Count > 0)
                            if (bri.Sections[0].Caption == ServiceUrl)
                                bri.Sections.RemoveAt(0);
                        bri.Sections.Insert(0, origValue);
                    }

                    // The plan gets the briefing and is saved even when error text was collected,
                    // as long as some briefing exists.
                    ffp.Briefing = bri;
                    ffp.SaveRecord();
                }

                if (string.IsNullOrEmpty(error))
                    return true;

                return false;
            }

           /// <summary>
           /// Looks for error text first under a top-level key, then in the first object of a
           /// nested list under one of two keys. If both are empty it returns a prefix plus the raw
           /// JSON reply.
           /// </summary>
           static string ExtractErrorText(Response rtn)
            {
                if (rtn.Data.TryGetValue(StringTable.Lookup(60893), out string error) && !string.IsNullOrEmpty(error))
                    return error;
                var nobj = rtn.Data.NestedObjects;
                List<JsonObject> objs = null;
                if (nobj != null)
                {
                    if (!nobj.TryGetValue(StringTable.Lookup(60893), out objs))
                        nobj.TryGetValue(StringTable.Lookup(60459), out objs);
                    if (objs != null && objs.Count > 0)
                        objs[0].TryGetValue(StringTable.Lookup(60478), out error);
                }
                if (string.IsNullOrEmpty(error))
                    error = StringTable.Lookup(60422) + rtn.JsonString;

                return error;
            }

            static Briefing FetchBriefing(FiledPlan ffp, int leg, out string error)
            {
                error = null;
                try
                {
                    // The briefing request is the plan's base data string plus a fixed suffix. It
                    // is sent with a 30000 timeout argument, twice the one the section fetch uses.
                    string dataString = GetBaseDataString(ffp) + StringTable.Lookup(60437);

                    Response rtn = FileWithProxyFallback(StringTable.Lookup(61247), true, dataString, 30000);
                    if (rtn.ReturnStatus == false)
                    {
                        // A failed reply sets the error, stores it on the plan for later display,
                        // shows the filing error, and returns null.
                        error = ExtractErrorText(rtn) + StringTable.Lookup(53589);
                        ffp.LastErrorMessage = error;
                        ShowFilingError(ffp, rtn, StringTable.Lookup(61197), dataString);
                        return null;
                    }

                    ffp.LastErrorMessage = null;
                    string qref = null;
                    rtn.Data.TryGetValue(StringTable.Lookup(61214), out qref);
                    // A successful reply without the expected field falls through to the generic
                    // error below, like an exception does.
                    if (qref != null)
                    {
                        qref = qref.Replace(StringTable.Lookup(61300), StringTable.Lookup(35801));
                        return Briefing.FromRawText(ffp, qref);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(StringTable.Lookup(61305), ex);
                }
                error = StringTable.Lookup(61354);
                return null;
            }

            /// <summary>
            /// Returns null only when the request fails or throws. A successful reply without the
            /// expected nested list still yields a section, holding fallback text.
            /// </summary>
            static Briefing.Section FetchBriefingSection(FiledPlan ffp, int leg, out string error)
            {
                error = null;
                string resultText = "";
                try
                {
                    // Uses the same base data as the briefing request with two substitutions and
                    // its own suffix, and sends it with the second argument false.
                    var dataString = GetBaseDataString(ffp).Replace(StringTable.Lookup(61410), StringTable.Lookup(61422)).Replace(StringTable.Lookup(61379), StringTable.Lookup(61393)) + StringTable.Lookup(60968);
                    var rtn = FileWithProxyFallback(StringTable.Lookup(60986), false, dataString, 15000);
                    if (rtn.ReturnStatus == false)
                    {
                        error = ExtractErrorText(rtn) + StringTable.Lookup(53589);
                        return null;
                    }

                    List<JsonObject> nfpb = null;
                    // The first object of the nested list is taken as the plan. An empty list
                    // throws, and the catch below turns that into an error result.
                    if (rtn.ReturnStatus && rtn.Data.NestedObjects != null && rtn.Data.NestedObjects.TryGetValue(StringTable.Lookup(60928), out nfpb))
                    {
                        ffp.LastErrorMessage = null;
                        var plan = nfpb[0];
                        if (plan.NestedObjects != null)
                        {
                            var objs = plan.NestedObjects[StringTable.Lookup(60946)];
                            // The capacity assumes about 100 characters per entry. This is only a
                            // starting size, and the builder grows as needed.
                            var resultBuilder = new StringBuilder(objs.Count * 100);
                            resultBuilder.AppendLine(StringTable.Lookup(61049) + Time.Now.ToLongTimeString());
                            resultBuilder.AppendLine(StringTable.Lookup(61028) + objs.Count);
                            resultBuilder.AppendLine();
                            int index = 1;

                            foreach (var obj in objs)
                            {
                                resultBuilder.AppendLine(StringTable.Lookup(61087));
                                resultBuilder.AppendLine(StringTable.Lookup(61067) + index + StringTable.Lookup(34939));
                                index++;
                                AppendTruncatedField(StringTable.Lookup(60998), StringTable.Lookup(61003), resultBuilder, obj.Items, false);
                                var ds = GetFormattedValue(StringTable.Lookup(61112), obj.Items, true);
                                var value = GetFormattedValue(StringTable.Lookup(61088), obj.Items, true);
                                // When the two formatted values differ, both are shown: the first
                                // with a substring removed, then a separator, then the second.
                                // Equal values are shown once.
                                var shownValue = (ds != value) ? (ds.Replace(StringTable.Lookup(61172), "") + StringTable.Lookup(44962) + value) : ds;
                                AppendLabeledLine(StringTable.Lookup(61176), shownValue, resultBuilder);
                                AppendTruncatedField(StringTable.Lookup(61121), StringTable.Lookup(61126), resultBuilder, obj.Items, false);
                                resultBuilder.AppendLine();
                            }
                            resultText = resultBuilder.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(StringTable.Lookup(61305), ex);
                    error = StringTable.Lookup(61147) + ex.Message;
                    return null;
                }

                if (string.IsNullOrEmpty(resultText))
                    resultText = StringTable.Lookup(59652);

                return new Briefing.Section(ServiceUrl, resultText);
            }

            #endregion

            #region Basic Helpers

            /// <summary>
            /// Values are shortened only once the text passes 7000 characters. With sb.Length at
            /// 7200, a 650-character value becomes its first 400 characters plus a marker. Shorter
            /// values and earlier entries stay whole.
            /// </summary>
            static void AppendTruncatedField(string caption, string key, StringBuilder sb, SortedDictionary<string, string> values, bool skipZeros)
            {
                string value = GetFormattedValue(key, values, skipZeros);
                if (sb.Length > 7000 && value.Length > 400)
                    value = value.Substring(0, 400) + StringTable.Lookup(59748);

                AppendLabeledLine(caption, value, sb);
            }
            static void AppendLabeledLine(string caption, string value, StringBuilder sb)
            {
                sb.AppendLine(StringTable.Lookup(59768) + caption + StringTable.Lookup(36701) + value);
            }
            /// <summary>
            /// A missing key returns placeholder text. When skipZeros is true and the value parses,
            /// it is multiplied by 0.0005399568034557236 (1852 becomes 1.0) and reformatted.
            /// Otherwise the raw string is returned.
            /// </summary>
            static string GetFormattedValue(string key, SortedDictionary<string, string> values, bool skipZeros)
            {
                if (!values.TryGetValue(key, out var value))
                    return StringTable.Lookup(59773);
                double nauticalMiles;
                if (skipZeros)
                {
                    try
                    {
                        double result = 0.0;
                        if (Utilities.TryParse(value, ref result))
                        {
                            nauticalMiles = result * 0.0005399568034557236;
                            value = nauticalMiles.ToString(StringTable.Lookup(59723));
                            // When formatting gives back the format string itself, another lookup
                            // string replaces it.
                            if (value == StringTable.Lookup(59723))
                                value = StringTable.Lookup(59730);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On an exception the key and value are logged, and value is returned as
                        // it stood when the exception occurred.
                        Log.Error(StringTable.Lookup(59735), key, value, ex);
                    }
                }
                return value;
            }


            #endregion
        }
    }
}
