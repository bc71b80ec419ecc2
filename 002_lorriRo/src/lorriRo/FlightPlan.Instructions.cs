/*
 * Turns a semicolon-separated instruction text into route waypoints, and turns a route back into
 * such text. ProcessInstructionString is the usual entry point: ProcessInstructions splits the
 * text, ProcessInstructionElement strips an optional numeric sequence prefix, and
 * ProcessInstructionKeyword dispatches each keyword to a handler that adds or changes waypoints.
 * Pinned procedures can then be reloaded and the route data refreshed. BuildSaveString writes the
 * opposite direction. The parsing path and the static serializer both use the CurrentAirway member
 * to track which airway is open, and each resets it before use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using static lorriRo.ArincDB;
using static lorriRo.Charts;
using lorriRo.Data;

namespace lorriRo
{
    /// <summary>
    /// Flight plan is an editable and/or dynamic instance of route to be flown
    /// </summary>
    public partial class FlightPlan
    {
        #region Flight Plan Processing

        /// <summary>
        /// Process a whole blob of instruction string and process them
        /// </summary>
        public void ProcessInstructionString(string name, string flightPlanInstruction, string platesData, bool loadProcedures, bool ensureAltitude)
        {
            // Stays false if an exception is thrown before procedures are reloaded, so the finally
            // block then still refreshes route data and does not save.
            var anyLoaded = false;
            try
            {
                this.IsProcessingInstructions = true;
                // A null argument keeps the plates data already held; any other value, including
                // an empty string, replaces it.
                if (platesData != null)
                    this.PlatesData = platesData;
                this.SetNameAndProcessInstructions(name, flightPlanInstruction);
                // Indices are set before any altitude check or procedure reload, because those
                // steps read the route that was just built.
                Route.SetCorrectIndices();

                if (!ensureAltitude)
                {
                    // Only when altitudes are not enforced and no waypoint carries an altitude is
                    // the ignore-altitudes setting applied.
                    if (this.Route.AreAllAltitudesNull())
                    {
                        SetIgnoreAllAtitudesIfDefault(true);
                    }
                }

                if (loadProcedures)
                {
                    anyLoaded = ReloadProcedures(ensureAltitude);
                }
            }
            finally
            {
                this.IsProcessingInstructions = false;

                // When procedures loaded with ensureAltitude, ReloadProcedures has already called
                // UpdateRouteData, so it is skipped here. In every other case, including after an
                // exception, it runs once.
                if (!anyLoaded || !ensureAltitude)
                    this.Route.UpdateRouteData();

                // Saving happens only after procedures were actually loaded. Plain instruction
                // text without a procedure reload is not saved here.
                if (anyLoaded)
                {
                    SaveActive();
                }
            }
        }

        /// <summary>
        /// Re-loads procedures in flight plan from string encoded in plates data. 
        /// </summary>
        public bool ReloadProcedures()
        {
            // Enforces altitudes by default.
            return this.ReloadProcedures(true /* ensureAltitude */);
        }
 
        /// <summary>
        /// Re-load procedures based
        /// </summary>
        public bool ReloadProcedures(bool ensureAltitude)
        {
            // The capacity of 6 is only an initial size; the list grows if more procedures load.
            var loaded = new List<ILoadedProcedure>(6);

            // With no charts, the loop is skipped and nothing loads, but unnecessary target
            // altitudes are still removed below.
            if (this.chartList.Count > 0)
            {
                // Walks pinned plates from last to first. Each plate passes through a chain of
                // lookups: airport waypoint, procedure list, procedure, load permission, path id
                // and path set. Any null or refusal skips that plate without stopping the others.
                for (var i = this.PinnedPlates.Count - 1; i >= 0; i--)
                {
                    var f = this.PinnedPlates[i];
                    if (!f.IsProcedureLoaded(this))
                        continue;

                    var airport = this.FindAirportWaypoint(f.AirportCode);
                    if (airport == null)
                        continue;

                    var procList = ArincDB.Instance.GetProceduresForChartAirport(f, this);
                    if (procList == null)
                        continue;

                    var proc = procList.GetProcedureForChartByName(f);
                    if (proc == null)
                        continue;

                    if (!this.CanProcedureBeLoaded(proc.Plate, true))
                        continue;

                    var chartPathFileId = f.GetLoadedPathID(this /* flightPlan */);
                    if (chartPathFileId == null)
                        continue;

                    IProcedurePathSet p = proc.GetPath(chartPathFileId);
                    if (p == null)
                        continue;

                    ILoadedProcedure h = p.LoadToFlightPlan(this);
                    if (h != null)
                        loaded.Add(h);
                }
            }

            // The post-load work runs only when something was loaded and altitudes are to be
            // enforced. Route data is refreshed first, then altitudes are adjusted, each loaded
            // procedure is told loading is complete, zig-zags are removed, and a full analysis is
            // flagged for the next pass.
            if (ensureAltitude && loaded.Count > 0)
            {
                this.Route.UpdateRouteData();

                this.EnsureReasonableAltitude(true);

                foreach (var pr in loaded)
                {
                    pr.OnLoadingComplete(this);
                }

                this.RemoveVerticalZigZags();

                this.Route.DoFullAnalysisNextTime = true;
            }

            // This runs on every call, whether or not anything loaded.
            this.Route.RemoveUnnecessaryTargetAltitudes(false);

            return loaded.Count > 0;
        }


        /// <summary>
        /// Process a more detailed instruction
        /// </summary>
        private void SetNameAndProcessInstructions(string name, string flightPlanInstruction)
        {
            // A null name keeps the current name. Any other value replaces it before the
            // instructions run, and a name instruction inside the text can still override it.
            if (name != null)
                this.Name = name;

            this.ProcessInstructions(flightPlanInstruction);
        }

        /// <summary>
        /// This is a set of instructions separated by semicolon.. similar to a flight plan format
        /// </summary>
        public void ProcessInstructions(string flightPlanInstruction)
        {
            try
            {
                this.Route.IsLoadingInProgress = true;
                EventsSuppressed = true;
                // Clears any airway left open by earlier processing, so the first waypoints of
                // this text are not attached to it.
                CurrentAirway = null;

                // A trailing semicolon yields an empty last part. It reaches
                // ProcessInstructionElement as ("", ""), and if no keyword matches it returns null
                // without logging.
                var parts = flightPlanInstruction.Split(';');
                for (var i = 0; i < parts.Length; i++)
                {
                    var s = parts[i];

                    // Only the first two colon-separated pieces are used. For "k:a:b" the data is
                    // "a", and ":b" is dropped.
                    if (s.Contains(":"))
                    {
                        var subParts = s.Split(':');
                        ProcessInstructionElement(subParts[0], subParts[1]);
                    }
                    else
                        ProcessInstructionElement(s, "");
                }

            }
            catch (Exception e)
            {
                // An exception from any element ends the loop, so the remaining parts are not
                // processed. Waypoints added before the failure stay in the route.
                Log.Error("PROCINSTRET: ", flightPlanInstruction, e);
            }
            finally
            {
                this.Route.IsLoadingInProgress = false;
                // Events are re-enabled even if an instruction throws; the batch change event is
                // still raised below.
                EventsSuppressed = false;
            }

            // Listeners get one batch change after the whole text, instead of one event per
            // element while events were suppressed.
            RaiseChangedEvent(new ChangeEvent(ChangeEventType.BatchChange, null));
            UpdateLineStyles();
        }


        /// <summary>
        /// Process an instruction element
        /// </summary>
        public Waypoint ProcessInstructionElement(string element, string additionalData)
        {
            // A sequence number of 0 means none was given, and the waypoint's sequence number is
            // left unchanged.
            ushort n = 0;
            var p = element.IndexOf('-');
            // A prefix is taken only when the dash is neither the first nor the last character.
            // For "12-ABC", p = 2, n = 12 and the element becomes "ABC". In "-ABC" or "ABC-" the
            // text is left whole. A non-numeric prefix makes ushort.Parse throw into the caller's
            // catch.
            if (p > 0 && element.Length > p + 1)
            {
                n = ushort.Parse(element.Substring(0, p));
                element = element.Substring(p + 1);
            }

            var w = ProcessInstructionKeyword(element, additionalData);
            if (w != null && n > 0)
            {
                w.ProcedureElementSeqNumber = n;
            }

            return w;
        }

        private Waypoint ProcessInstructionKeyword(string element, string additionalData)
        {
            // The switch compares hashes first, and each case then checks the exact string. A
            // different element whose hash collides with a case falls through to the error log
            // instead of being dispatched.
            var elementKey = Fnv1aHasher.Hash(element);
            switch (elementKey)
            {
                case 114174451:
                    if (element == StringTable.Lookup(52294))
                        return this.ProcessDirectToInstruction(additionalData, true);
                    break;

                case 517278592:
                    if (element == StringTable.Lookup(52255))
                        return this.ProcessAddCustomLocationInstruction(additionalData, true, false /* isOVER */);
                    break;

                case 534056211:
                    if (element == StringTable.Lookup(52322))
                        return this.ProcessAddCustomLocationInstruction(additionalData, true, true /* isOVER */);
                    break;

                case 550833830:
                    if (element == StringTable.Lookup(52246))
                        return ProcessAddNavaidInstruction(additionalData, true /* isAT */);
                    break;

                case 668277163:
                    if (element == StringTable.Lookup(52331))
                        return ProcessAirwayEndInstruction(additionalData);
                    break;

                case 685054782:
                    if (element == StringTable.Lookup(52249))
                        return ProcessAddFixInstruction(additionalData, true /* isAT */);
                    break;

                case 701832401:
                    if (element == StringTable.Lookup(52334))
                        return this.ProcessGeoPointStringInstruction(additionalData, true);
                    break;

                case 735387639:
                    if (element == StringTable.Lookup(52240))
                        return this.ProcessAddAirportLandingInstruction(additionalData, true /* isAT */);
                    break;

                case 768942877:
                    // This keyword is recognised and deliberately produces no waypoint and no
                    // error log.
                    if (element == StringTable.Lookup(52252))
                        return null;
                    break;

                case 852830972:
                    if (element == StringTable.Lookup(52325))
                        return this.ProcessAddNamedPointInstruction(additionalData, true /* isAT */);
                    break;

                case 987051924:
                    if (element == StringTable.Lookup(52243))
                        return this.ProcessAddAirportPassoverInstruction(additionalData, true /* isOVER */);
                    break;

                case 1037384781:
                    if (element == StringTable.Lookup(52328))
                        return this.ProcessAirwayInstruction(additionalData);
                    break;

                case 1090527757:
                    if (element == StringTable.Lookup(52291))
                        return this.ProcessProcedurePointInstruction(additionalData);
                    break;

                case 1476560089:
                    if (element == StringTable.Lookup(52346))
                        return this.ProcessLegAltitudeInstruction(additionalData);
                    break;

                case 1491660422:
                    if (element == StringTable.Lookup(52343))
                        return this.ProcessAddFixInstruction(additionalData, false /* isAT */);
                    break;

                case 1508438041:
                    if (element == StringTable.Lookup(52340))
                        return this.ProcessGeoPointStringInstruction(additionalData, false);
                    break;

                case 1625881374:
                    if (element == StringTable.Lookup(52337))
                        return this.ProcessAddNavaidInstruction(additionalData, false /* isAT */);
                    break;

                case 1976784350:
                    if (element == StringTable.Lookup(52288))
                        return ProcessFuelInstruction();
                    break;

                case 2010780873:
                    if (element == StringTable.Lookup(52349))
                        return ProcessCrossingAltitudeInstruction(additionalData);
                    break;

                case 2105408918:
                    if (element == StringTable.Lookup(46321))
                        return null;
                    break;

                case 3406561745:
                    if (element == StringTable.Lookup(52297))
                    {
                        // Sets the flight plan name from the instruction data. Like the other
                        // non-waypoint keywords, it returns null.
                        this.Name = additionalData;
                        return null;
                    }
                    break;

                case 3708558887:
                    if (element == StringTable.Lookup(36803))
                        return this.ClearFlightPlan();
                    break;
            }

            // Unmatched input is logged only if it has some text, so empty parts from doubled or
            // trailing semicolons are silently ignored.
            if (!string.IsNullOrEmpty(element) || !string.IsNullOrEmpty(additionalData))
                Log.Error("iFP: ", element, additionalData);
            return null;
        }

        private Waypoint ProcessAirwayInstruction(string term)
        {
            // "term" may carry a duplicate index after a dash. For "ABC-2", idx = 3, hdr = "ABC"
            // and dup = '2' - '0' = 2. Only the single character after the dash is read, so
            // "ABC-12" gives dup = 1.
            int idx = term.IndexOf('-');
            AirwayDef.Header h;
            if (idx > 0 && idx < term.Length - 1)
            {
                string hdr = term.Substring(0, idx);
                int dup = term[idx + 1] - '0';
                h = Airway.DataFile.GetHeaderMatchIndex(hdr, dup);
            }
            else
            {
                // A dash at position 0 or at the end sends the whole term, dash included, to the
                // plain header lookup.
                h = Airway.DataFile.GetHeader(term);
            }
            // A new airway object is made from header h, whatever the lookup returned, and it
            // replaces any airway still open.
            CurrentAirway = new ArincDB.Airway(this, h);
            return null;
        }

        private Waypoint ProcessAirwayEndInstruction(string term)
        {
            if (CurrentAirway != null)
            {
                // The airway's end is the waypoint added most recently before this instruction.
                // Without an open airway the instruction does nothing.
                CurrentAirway.LastWaypoint = LastAddedWaypoint;
                CurrentAirway = null;
            }
            return null;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Provides the instruction string that can be provided to flight plan processor
        /// to recreate an instance of this flight plan.
        /// </summary>
        public string ToSaveString(int startRoutePoint)
        {
            // Procedure waypoints are left out of this instance form; only the static overload can
            // include them.
            return ToSaveString(this.Route, startRoutePoint , false);
        }

        public static string ToSaveString(IList<Waypoint> waypoints, int startIndex, bool includeProcedures)
        {
            // A null list gives an empty string. Any exception while building is logged and also
            // gives an empty string, never a partial text.
            if (waypoints == null)
                return "";

            try
            {
                return BuildSaveString(waypoints, startIndex, includeProcedures);
            }
            catch (Exception e)
            {
                Log.Error("FPTSS: ", waypoints.Count, startIndex, includeProcedures, e);
                return "";
            }
        }

        private static string BuildSaveString(IList<Waypoint> waypoints, int startIndex, bool includeProcedures)
        {
            var buf = new StringBuilder();
            // CurrentAirway is reached from this static method, so it is shared static state. It
            // is reset here and at the end so that parsing and earlier calls do not leak an open
            // airway into the output.
            CurrentAirway = null;
            for (var i = startIndex; i < waypoints.Count; i++)
            {
                var wpt = waypoints[i];
                // Pseudo waypoints are skipped unless they are direct-to insertions.
                if (wpt.IsNonProceduralPseudoWaypoint && !wpt.IsDirectToInsertion) continue;
                if (!includeProcedures && wpt.ProcedureOwner != null) continue;

                var procStep = wpt.ProcedureElement;

                if (procStep != null)
                {
                    var altitude = procStep.GetInheritedAltitude();
                    // A procedure step with a dynamic location is written as "!", its sequence
                    // number, "-", an optional customized location, "-", an optional customized
                    // altitude, then ";". The continue skips airway markers, the type keyword,
                    // altitude and fuel for that waypoint.
                    if (procStep.HasDynamicLocation)
                    {
                        buf.Append("!");
                        buf.Append(procStep.SequenceNumber);
                        buf.Append("-");
                        if (wpt.IsProceduralLocationCustomized)
                            buf.Append(wpt.Location.ToDecimalString());
                        buf.Append("-");
                        if (wpt.IsProceduralAltitudeCustomized)
                            buf.Append(wpt._TargetAltitudeSet.Feet);
                        buf.Append(";");
                        continue;
                    }
                    else
                        buf.Append(procStep.SequenceNumber + StringTable.Lookup(46263));
                }

                // An airway change is detected by reference, not by ID. Direct-to insertions never
                // open or close an airway, so the airway that was open stays open across them.
                if (!ReferenceEquals(CurrentAirway, wpt.AirwayOwner))
                {
                    if (!wpt.IsDirectToInsertion)
                    {
                        // Closes the previous airway with a backtick marker before any new one is
                        // opened. For A, B(V1), C(V1), D the output is A; "@V1;" B; C; "`V1;" D.
                        // No closing marker is written after the last waypoint.
                        if (CurrentAirway != null)
                        {
                            buf.Append("`");
                            buf.Append(CurrentAirway.ID.Value);
                            buf.Append(";");
                            CurrentAirway = null;
                        }

                        if (wpt.AirwayOwner != null)
                        {
                            CurrentAirway = wpt.AirwayOwner;
                            buf.Append("@");
                            buf.Append(CurrentAirway.ID.Value);
                            // The duplicate index is written only when it is above 0, so the first
                            // airway with an ID is written by ID alone.
                            if (CurrentAirway.Definition.DupIndex > 0)
                                buf.Append(StringTable.Lookup(46263) + CurrentAirway.Definition.DupIndex);
                            buf.Append(";");
                        }
                    }
                }

                // "~" marks a fly-over point and is placed right after the keyword's colon, before
                // the code or location.
                string s = wpt.IsFlyOverPoint ? "~" : "";
                switch (wpt.Type)
                {
                    case Waypoint.WaypointType.Airport:
                        if (wpt.IsTakeOffLocation)
                            buf.Append("!cptat:");
                        else
                            buf.Append("!airportat:");
                        buf.Append(s);
                        buf.Append(wpt.ObjectCode);
                        buf.Append(";");
                        break;

                    case Waypoint.WaypointType.Geo:
                        if (wpt.IsDirectToInsertion)
                            buf.Append("!cotat:");
                        else
                            buf.Append("!at:");
                        buf.Append(s);
                        buf.Append(wpt.Location.ToDecimalString());
                        buf.Append(";");
                        break;

                    case Waypoint.WaypointType.Navaid:
                        buf.Append("!naat:");
                        buf.Append(s);
                        buf.Append(wpt.ObjectCode);
                        buf.Append(";");
                        break;

                    case Waypoint.WaypointType.Fix:
                        buf.Append("!fat:");
                        buf.Append(s);
                        buf.Append(wpt.ObjectCode);
                        buf.Append(";");
                        break;

                    case Waypoint.WaypointType.Custom:
                        if (wpt.IsTakeOffLocation)
                            buf.Append("Origin:");
                        else
                        {
                            buf.Append("!custat:");
                            buf.Append(s);
                        }
                        buf.Append(wpt.Location.ToDecimalString());
                        buf.Append(";");
                        break;

                    case Waypoint.WaypointType.NamedPoint:
                        buf.Append("!pnpadd:");
                        buf.Append(s);
                        // Name and location are joined with a dash, so a named point "X" at
                        // location L becomes "!pnpadd:X-L;".
                        buf.Append(wpt.DisplayName + "-" + wpt.Location.ToDecimalString());
                        buf.Append(";");
                        break;

                    default:
                        // Unknown types are logged and write no keyword, but altitude and fuel
                        // entries for that waypoint are still appended below.
                        Log.Error("Unknown type in save string ... ", wpt);
                        break;
                }

                var walt = wpt._TargetAltitudeSet;
                // Altitude is written only when valid. A leading "~" inside the value marks it as
                // a leg target altitude.
                if (walt.IsValid)
                {
                    buf.Append("!alt:");
                    string flfs = wpt.IsTargetAltitudeForLeg ? "~" : "";
                    buf.Append(flfs + walt.ToString());
                    buf.Append(";");
                }

                if (wpt.IsFuelStop)
                {
                    buf.Append("!fuel:");
                    buf.Append(";");
                }
            }

            CurrentAirway = null;
            return buf.ToString();
        }


        public string ToSaveString()
        {
            // Serializes from the first waypoint, without procedure waypoints.
            return this.ToSaveString(0);
        }

        #endregion

        #region Altitude Helpers

        public Waypoint ProcessLegAltitudeInstruction(string additionalData)
        {
            int alt = 0;
            Waypoint target=null;
            int index = 0;

            // With a comma, the data is "altitude,index" and targets that route position. For
            // "5000,3", alt = 5000 and target = Route[3]. Without a comma, an optional leading "~"
            // is dropped and the last added waypoint is the target, so "~5000" gives alt = 5000.
            if (additionalData.Contains(","))
            {
                var splits = additionalData.Split(',');
                Utilities.TryParse(splits[0], ref alt);
                Utilities.TryParse(splits[1], ref index);
                target = Route[index];
            }
            else
            {
                if (additionalData.StartsWith("~"))
                    additionalData = additionalData.Substring(1);

                Utilities.TryParse(additionalData, ref alt);
                target = this.LastAddedWaypoint;
            }

            // The parsed feet value is passed to the overload that applies the altitude to the
            // chosen waypoint.
            return ProcessLegAltitudeInstruction(target, Altitude.FromFeet(alt));
        }

        #endregion

    }
    
}
