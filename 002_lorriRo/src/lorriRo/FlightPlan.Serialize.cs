/*
 * Builds the text, file paths and display strings for a filed flight plan, and loads and saves it
 * through a shared Serializer. GetIntermediateRouteDescription walks the route's waypoints and
 * groups consecutive ones that share a path owner (airway, departure, arrival or custom path). It
 * passes each token to AppendSegment, which drops a token equal to the one just written.
 * EnsureFilepath, RenameToCurrentName and WriteToFile work together on the plan's file in the
 * folder given by BaseFilepath. SaveActive writes the plan to ActiveFilepath, and SaveRecord
 * refreshes the data string first and then also writes the plan at Filepath. The rest formats
 * coordinates, times and durations, and builds equipment text for text boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenTK;
using static lorriRo.Utilities;

namespace lorriRo
{
    partial class FlightPlan
    {
        public partial class FiledPlan
        {
            public static string GetIntermediateRouteDescription(FlightPlan plan)
            {
                // Only an initial capacity for the StringBuilder, which still grows past it on
                // longer routes.
                const int nMaxExtraCharsPerWP = 12; // used by StringBuilder init. estimate; make it allot for SIDs/STARs/Airways

                Waypoint takeOff = plan.GetTakeOffPoint(1);
                if (takeOff is null)
                    return ""; // shortcut; this plan is invalid

                Waypoint landing = plan.GetLandingAirport(takeOff);
                // With no landing airport found, the route's last waypoint bounds the walk.
                Waypoint wpLastRec = (landing != null ? landing : plan.Route.LastWaypoint);
                var strb = new StringBuilder(plan.Route.Count * nMaxExtraCharsPerWP);
                int iwpLast = wpLastRec.Index - 1;
                // ownerLast is the path owner of the last grouped waypoint, so its later waypoints
                // can be folded into the group already written. While bIsFirstProceduralWPToAdd is
                // true, the current group is a custom path whose waypoints are each written.
                // sLastDescr is the last token passed to AppendSegment.
                ArincDB.ILoadedRoutePath ownerLast = null;
                bool bIsFirstProceduralWPToAdd = false;
                string sLastDescr = null;

                // Waypoint.Index is one past the waypoint's place in the route, so iwpLast is the
                // landing airport's place. Index 0 and the last recorded waypoint are never
                // visited: the loop stops just before the landing airport, or before the route's
                // last waypoint when there is none.
                for (int iwp = 1; iwp < iwpLast; iwp++)
                {
                    Waypoint wp = plan.Route[iwp];

                    // SKIP PSUEDO WAYPOINTS
                    if (wp.IsPseudoWaypoint || wp.IsProceduralRunway || wp.HasDynamicLocation)
                        continue;

                    string sWpCode = ResolveWaypointCode(wp, false);

                    // GROUP ADJACENT WPs BY OWNER (AIRWAY/DEPARTURE/STAR/<nothing>)
                    if (wp.PathOwner != null)
                    {
                        // A further waypoint of the same owner adds text only for a custom path.
                        // An airway or procedure was already fully described when its first
                        // waypoint was met.
                        if (wp.PathOwner == ownerLast)
                        {
                            if (bIsFirstProceduralWPToAdd)
                                AppendSegment(strb, sWpCode, ref sLastDescr);
                            continue;
                        }

                        // Reaching a new owner decides whether it is written waypoint by waypoint.
                        bIsFirstProceduralWPToAdd = wp.PathOwner.IsCustomPath();

                        if (bIsFirstProceduralWPToAdd)
                        {
                            AppendSegment(strb, sWpCode, ref sLastDescr);
                        }
                        else
                        {
                            // The airway owner is checked before the procedure owner, so an airway
                            // is written in preference to a procedure.
                            var airway = wp.AirwayOwner;
                            if (airway != null)
                            {
                                // An airway is written as entry, airway ID and exit, e.g. "ABC J5
                                // XYZ", using the first and last waypoints of the airway as loaded
                                // into this plan, which are where the route joins and leaves it.
                                AppendSegment(strb, airway.FirstWaypoint.ObjectShortName, ref sLastDescr);
                                AppendSegment(strb, airway.ID.Value, ref sLastDescr);
                                AppendSegment(strb, airway.LastWaypoint.ObjectShortName, ref sLastDescr);
                            }
                            else
                            {
                                var plate = wp.ProcedureOwner;
                                if (plate != null)
                                {
                                    // For an arrival, the route names the waypoint where it joins
                                    // the procedure, then the procedure ID. If that waypoint
                                    // equals the airway exit just written, AppendSegment drops the
                                    // repeat.
                                    if (plate.PlateType == Charts.Type.STAR)
                                    {
                                        AppendSegment(strb, sWpCode, ref sLastDescr);
                                        AppendSegment(strb, plate.Procedure.ID, ref sLastDescr);
                                    }
                                    else if (plate.PlateType == Charts.Type.Departure)
                                    {
                                        // For a departure, the route names the procedure ID, then
                                        // the procedure's last waypoint. wp is replaced, so
                                        // ownerLast below comes from that last waypoint. Other
                                        // plate types are skipped without updating ownerLast.
                                        AppendSegment(strb, plate.Procedure.ID, ref sLastDescr);
                                        wp = plate.Waypoints[plate.Waypoints.Count - 1];
                                        sWpCode = ResolveWaypointCode(wp, false);
                                        AppendSegment(strb, sWpCode, ref sLastDescr);
                                    }
                                    else
                                        continue;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A waypoint with no owner ends any custom-path group and is written by
                        // its own code.
                        bIsFirstProceduralWPToAdd = false;
                        AppendSegment(strb, sWpCode, ref sLastDescr);
                    }

                    ownerLast = wp.PathOwner;
                }

                // Trim drops any white space left at either end of the built text.
                return strb.ToString().Trim();
            }

            /// <summary>
            /// Writes s, preceded by RouteStringSep unless it is the first token, but only when it
            /// differs from the previous token. sLastDescription is updated even when s is skipped.
            /// For example, "ABC", "ABC", "DEF" produce "ABC", the separator, then "DEF".
            /// </summary>
            private static void AppendSegment(StringBuilder strb, string s, ref string sLastDescription)
            {
                if (s != sLastDescription)
                {
                    if (strb.Length > 0)
                    {
                        strb.Append(FlightPlan.RouteStringSep);
                    }

                    strb.Append(s);
                }

                sLastDescription = s;
            }

            private string FormatCoordinate(Coordinate c) => FormatCoordinateDms(c);

            /// <summary>
            /// The degrees and minutes come already rounded from the Coordinate helpers. The
            /// hemisphere letter follows the sign of BaseUnits rather than the rounded degrees, so
            /// a small southern latitude whose degrees round to 0 is still marked S.
            /// </summary>
            private static string FormatCoordinateDms(Coordinate c)
            {
                int degs = 0, min = 0;

                string sLat;

                c.GetLatitudeDMRounded(ref degs, ref min);

                // Latitude degrees are padded to two digits and longitude degrees to three.
                // For example, 45°30'N 122°40'W gives "4530N12240W", and 5°07'S 8°03'E
                // gives "0507S00803E".
                sLat = Math.Abs(degs).ToString("00") + min.ToString("00") +
                    (c.Latitude.BaseUnits >= 0 ? "N" : "S");

                c.GetLongitudeDMRounded(ref degs, ref min);
                int degsAbs = Math.Abs(degs);

                string sLon = degsAbs.ToString("000") + min.ToString("00") +
                    (c.Longitude.BaseUnits >= 0 ? "E" : "W");

                return sLat + sLon;
            }

            public static string GetWaypointCode(Waypoint wp, bool isTakeOffOrLanding) => ResolveWaypointCode(wp, isTakeOffOrLanding);

            /// <summary>
            /// An airport with airport type info gives its ICAO code, and a Geo waypoint gives its
            /// coordinate text. Any other type, missing airport info or a null ICAO code falls back
            /// to ObjectShortName.
            /// </summary>
            private static string ResolveWaypointCode(Waypoint wp, bool isTakeOffOrLanding)
            {
                string s = null;

                switch (wp.Type)
                {
                    case Waypoint.WaypointType.Airport:
                        string icao;

                        Waypoint.WaypointTypeInfo.AirportWaypointInfo info;

                        info = wp.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
                        if (info == null)
                            break;

                        icao = info.Airport.MoreInfo.ICAO_Code;
                        s = icao;
                        break;
                    case Waypoint.WaypointType.Geo:
                        return FormatCoordinateDms(wp.Location);
                }

                if (s == null)
                    s = wp.ObjectShortName;

                return s;
            }

            /// <summary>
            /// Twelve digits: a four-digit year, then zero-padded month, day, hour and minute, with
            /// no separators.
            /// </summary>
            public static string GetFssTimeFormat(DateTime dt) => $"{dt.Year:0000}{dt.Month:00}{dt.Day:00}{dt.Hour:00}{dt.Minute:00}";

            public static string GetFssDurationFormat(Time duration)
            {
                // A null duration or one under a minute is sent as one hour. For example, 30
                // seconds gives "1:00".
                if (duration.IsNull || duration < Time.FromMinutes(1))
                    duration = Time.FromHours(1); // turns out you can't send zero time

                int hrs = (int)duration.ToHours();
                // Hours are truncated, and the minutes are what remains. The loop carries any 60
                // or more minutes into hours. For example, 90 minutes gives 1 hour and 30 minutes,
                // written "1:30".
                int mins = (int)(duration - Time.FromHours(hrs)).ToMinutes();
                while (mins >= 60)
                {
                    mins -= 60;
                    hrs++;
                }

                return $"{hrs:0}:{mins:00}";
            }

            public static string GetDisplayDurationFormat(long msec)
            {
                string rtn = "";

                // A negative value is shown as its absolute value with a leading "(".
                if (msec < 0)
                {
                    rtn = "(";
                    msec = -msec;
                }

                Time fms_Time = Time.FromMilliseconds(msec);

                int hrs = (int)fms_Time.ToHours();
                int mins = (int)(fms_Time - Time.FromHours(hrs)).ToMinutes();

                // Under an hour, only minutes are shown. For example, 45 minutes gives "45"
                // followed by MinutesFlying.
                if (hrs <= 0)
                    return rtn + mins.ToString() + Constants.Time.MinutesFlying;

                // From 48 hours, whole days are shown. The leftover hours are added unless they
                // are zero or there are 7 or more days. For example, 50 hours gives 2 days and 2
                // hours, and 173 hours gives 7 days only.
                if (hrs >= 48)
                {
                    int days = hrs / 24;
                    hrs -= days * 24;

                    if (hrs < 1 || days >= 7)
                        return rtn + $"{days}{Constants.Time.DaysFlying}";
                    return rtn + $"{days}{Constants.Time.DaysFlying} {hrs}{Constants.Time.HoursFlying}{Constants.TimeFormat.EnrouteAndTimeSeparatorMS}";
                }

                // Whole hours above one drop the minutes. An exact single hour falls through to
                // the hours-and-minutes form with 0 minutes.
                if (mins == 0 && hrs > 1)
                    return rtn + hrs.ToString() + Constants.Time.HoursFlying + Constants.TimeFormat.EnrouteAndTimeSeparatorMS;

                return rtn + $"{hrs}{Constants.Time.HoursFlying} {mins}{Constants.Time.MinutesFlying})";
            }

            public static string GetDisplayTimeFormat(DateTime dt)
            {
                // The time part uses the current culture's short time pattern. The date part is
                // month/day/year with only the year padded, and two spaces separate the two parts.
                string time = dt.ToShortTimeString();
                int year = dt.Year;

                return (dt.Month.ToString() + "/" + dt.Day + "/" + year.ToString("0000")) + "  " + time;
            }

            // static path to the filed plan directory ..
            public static string BaseFilepath
            {
                get
                {
                    // The folder path is worked out once and cached. That first access also calls
                    // Paths.RenameFolder with the lower-case and capitalised folder names.
                    if (cachedBaseFilepath == null)
                    {
                        // enforce capilization
                        string sLegacyDir = Constants.UserDir + "myfiledplans";
                        string sNewDir = Constants.UserDir + "MyFiledPlans";
                        // The folder, with the separator its file names are appended after.
                        cachedBaseFilepath = Paths.RenameFolder(sLegacyDir, sNewDir) + System.IO.Path.DirectorySeparatorChar;
                    }

                    return cachedBaseFilepath;
                }
            }

            public string GetDisplayName()
            {
                // Two spaces separate the name from the local departure time.
                return GetBaseName() + "  " + GetDisplayTimeFormat(DepartureTimeLocal);
            }

            public string GetBaseName()
            {
                return DeparturePoint + "(" + Destination;
            }

            /// <summary>
            /// Ensure that Filepath is valid and create a unique filepath if the current one isn't
            /// </summary>
            public void EnsureFilepath()
            {
                // Acts only when no Filepath is set yet. An existing path is left as it is, and
                // renaming is handled by RenameToCurrentName.
                string curPath = Filepath;

                if (curPath == null)
                {
                    Paths.EnsureDirectoryExists(BaseFilepath);

                    DateTime time = DepartureTimeLocal;

                    // The name starts with the local departure time as "yyyy-MM-dd HH-mm " and
                    // then gives departure and destination, so names sort by departure time.
                    string rootName = string.Format("{0}-{1}-{2} {3:00}-{4:00} ", time.Year.ToString("0000"), time.Month.ToString("00"),
                        time.Day.ToString("00"), time.Hour.ToString("00"), time.Minute.ToString("00"));
                    BaseFilename = rootName + DeparturePoint + " to " + Destination;
                    string baseName = BaseFilepath + BaseFilename + ".xml";

                    var files = new List<string>(Directory.GetFiles(BaseFilepath));

                    // Matches the full paths returned by Directory.GetFiles, so this relies on
                    // BaseFilepath having the same form. On a clash, suffixes start at 2, joined
                    // with SplittedFilingSubDirSep, and rise until the name is unused.
                    if (files.Contains(baseName))
                    {
                        int suffixCount = 1;
                        do
                        {
                            suffixCount++;
                            BaseFilename = rootName + DeparturePoint + " to " + Destination + Constants.SplittedFilingSubDirSep + suffixCount.ToString();
                            baseName = BaseFilepath + BaseFilename + ".xml";
                        } while (files.Contains(baseName));
                    }

                    Filepath = baseName;

                    // Pruning uses the file count taken before this plan's file exists. Above 125
                    // files, five more than the excess are deleted from the start of the list. For
                    // example, 130 files lead to 10 deletions.
                    const double nMaxFileBytes = 125;

                    int count = files.Count;
                    int riFirst = (int)(count - nMaxFileBytes);
                    if (riFirst > 0)
                    {
                        riFirst += 5;
                        Log.Info("Filed Plan Directory: deleting {0} older items spanning '{1}' and '{2}'", riFirst, files[0], files[riFirst - 1]);
                        for (int i = 0; i < riFirst; i++)
                            Paths.TryDeleteFile(files[i]); // we can eat it if we can't delete
                    }
                }
            }

            /// <summary>
            /// Gets the filepath for the briefing
            /// </summary>
            public string GetBriefingFilepath()
            {
                // Shares BaseFilename with the plan's own file, so it is only meaningful after
                // EnsureFilepath or a load has set BaseFilename.
                return BaseFilepath + this.BaseFilename + Constants.New_BN_FileExtension;
            }

            // returns the state at the time
            public static FiledPlan LoadMostRecent()
            {
                // Reads the active copy at ActiveFilepath. The result is null when that file is
                // absent or cannot be read.
                return LoadFromFile(ActiveFilepath);
            }

            // returns the state at the time
            public static FiledPlan LoadRecord(string filepath)
            {
                // A loaded record also has its data string regenerated when it already carried
                // one.
                FiledPlan state = LoadFromFile(filepath);
                if (state != null)
                    state.UpdateDataString();

                return state;
            }

            /// <summary>
            /// Returns null when the file does not exist or deserialising throws. The error is
            /// logged rather than rethrown. FileShare.None keeps other opens out while the file is
            /// read.
            /// </summary>
            static FiledPlan LoadFromFile(string path)
            {
                FileStream stream = null;
                FiledPlan state = null;
                try
                {
                    if (Paths.FileExists(path))
                    {
                        stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.None);

                        state = (FiledPlan)Serializer.Deserialize(stream);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("FiledPlan.Load (path={0}): {1}", path, ex);
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                }

                return state;
            }

            /// <summary>
            /// Saves the incomplete filed plan as the current one
            /// </summary>
            public void SaveActive()
            {
                // The rename runs first so that Filepath and BaseFilename reflect the current
                // departure and destination before the active copy is written.
                RenameToCurrentName();

                WriteToFile(ActiveFilepath);
            }

            private void RenameToCurrentName()
            {
                // Without a path, a fresh unique one is chosen, and no file is moved.
                if (Filepath == null)
                {
                    EnsureFilepath();
                    return;
                }

                string newPath = BaseFilepath + BaseFilename + ".xml";
                // When the name derived from BaseFilename has changed, the old file is moved to
                // it. If a file already exists at the new name, the old file is deleted instead
                // and the existing one is kept. Filepath is updated even when no old file existed.
                if (newPath != Filepath)
                {
                    if (Paths.FileExists(Filepath))
                    {
                        if (Paths.FileExists(newPath))
                            Paths.TryDeleteFile(Filepath);
                        else
                            File.Move(Filepath, newPath);
                    }

                    Filepath = newPath;
                }
            }

            /// <summary>
            /// Saves the completed flight plan as a persistent record
            /// </summary>
            public void SaveRecord()
            {
                // The data string is refreshed first so both the active copy and the record carry
                // it. The record at Filepath is written only when State is not the default value.
                UpdateDataString();

                SaveActive();

                if (State != default(FiledPlanState))
                {
                    Paths.EnsureDirectoryExists(BaseFilepath);
                    WriteToFile(Filepath);
                }
            }

            private void UpdateDataString()
            {
                // verify that the string hasn't changed

                String dataStr = LastDataString;
                // Acts only when a data string has been produced before. It brings the last filed
                // departure ticks up to the current ones and rebuilds the string from this plan at
                // DepartureTimeUTC.
                if (dataStr != null)
                {
                    if (LastFiledDepartureTimeUTCTicks != DepartureTimeUTCTicks)
                        LastFiledDepartureTimeUTCTicks = DepartureTimeUTCTicks;

                    dataStr = Filing.GetFiledPlanDataString(this, DepartureTimeUTC);

                    if (dataStr != LastDataString)
                    {
                        LastDataString = dataStr;
                    }
                }
            }

            private void WriteToFile(string path)
            {
                // only save if allowed
                if (IsEditable == true)
                {
                    FileStream stream = null;

                    try
                    {
                        stream = new FileStream(path, FileMode.Create);

                        Serializer.Serialize(stream, this);
                        stream.Close();

                    }
                    catch (Exception ex)
                    {
                        Log.Error("FiledPlan.SaveActive (path={0}): {1}", path, ex);
                    }
                    finally
                    {
                        if (stream != null)
                        {
                            stream.Close();
                            stream.Dispose();
                        }
                    }
                }
            }

	        public static string GetSpecialEquipDescription_PBN(string code)
	        {
                // Returns the first PBN option text that starts with the code, so a short code
                // matches by prefix. An empty or unmatched code gives "No PBN".
                if (!string.IsNullOrEmpty(code))
                {
                    for(int i = 0; i < SpecialEquipOptions_PBN.Length; ++i)
                    {
                        string processed = SpecialEquipOptions_PBN[i];
                        if(processed.StartsWith(code))
                            return processed;
                    }
                }

                return "No PBN";
	        }

	        public static void Surveillance_BindTextBox(string surveilEquip, out string text, out string subText)
	        {
                // An empty or null value is shown as "N", but the sub text is still taken from the
                // original value.
                text = surveilEquip;
                subText = GetSurveilAdsbDescription(surveilEquip);
                if (string.IsNullOrEmpty(surveilEquip))
                    text = "N";
	        }

	        public static void SpecialEquip_BindTextBox(string specialEquip, string pbnCode, out string text, out string subText)
	        {
                // Values starting with "otherEquip:" are cleared. Values starting with "/" or
                // containing "PBN" are reduced to "/". In both cases the PBN code is dropped.
                if (specialEquip.StartsWith("otherEquip:"))
                {
                    specialEquip = "";
                    pbnCode = "";
                }
                else
                {
                    // "/X or PBN/" default to No PBN
                    if (specialEquip.StartsWith("/") || specialEquip.Contains("PBN"))
                    {
                        specialEquip = "/";
                        pbnCode = "";
                    }
                }
                
                // With RNAV_SA present, the text is kept and a PBN description is shown only when
                // the text contains "PBN/" and a code is given.
                if(specialEquip.Contains(Constants.RNAV_SA))
                {
                    text = specialEquip; 
                    if(specialEquip.Contains("PBN/") && !string.IsNullOrEmpty(pbnCode))
                        subText = "PBN/" + GetSpecialEquipDescription_PBN(pbnCode); 
                    else 
                        subText = null;
                }
                else
                {
                    text = specialEquip;
                    // An empty value displays as "N", but its sub text comes from
                    // GetSpecialEquipDescriptionOnly. Only a literal "N" gets the PBN description.
                    if (string.IsNullOrEmpty(specialEquip))
                        text = "N";
                    if (specialEquip == "N")
                        subText = "PBN/" + GetSpecialEquipDescription_PBN(pbnCode);
                    else
                        subText = GetSpecialEquipDescriptionOnly(specialEquip);
                }
            }
        }
    }
}
