/*
 * Provides four flight-display instruments: vertical speed to target (VST), VMG, current waypoint
 * name and cross-track error. Each one supplies its text, name, label and relevance to the
 * InstrumentControl base. The VST instrument finds a target waypoint or airport pattern point and
 * measures the distance to it. It then turns the altitude difference and average ground speed into
 * a required climb or descent rate. That rate is cached in static fields, recomputed at most once
 * a second, and published to VSTAlert. The waypoint name instrument shares its relevance and
 * configuration logic with FinalNameInstrument through static helpers whose state the caller
 * passes by ref.
 */
using System;
using System.Drawing;

using lorriRo.Data;
using lorriRo.Alerting;
using Utilities = lorriRo.Utilities;

namespace lorriRo.MapControls
{
	/// <summary>
	/// All state is static, so every instance shares one computed VST, one throttle deadline and
	/// one airport cache.
	/// </summary>
	public class VerticalSpeedToTargetInstrument : InstrumentControl
	{
        /// <summary>
        /// Code of the airport last looked up, paired with cachedRunway so NavDB is queried only
        /// when the code changes.
        /// </summary>
        static string cachedApt;
        static Airport.Header cachedRunway = Airport.Header.Null;
        /// <summary>
        /// Target altitude from the last pass, published as VSTAlert.PatternAltitude.
        /// </summary>
        static Altitude lastPatternAltitude = Altitude.Null;
        /// <summary>
        /// Target waypoint from the previous pass, compared with the new one to pick the wider
        /// acceptance margin after a target change.
        /// </summary>
        static Waypoint lastTargetWpt;
        /// <summary>
        /// Profile climb or descent rate matching the sign of the wanted rate, used as the
        /// reference in IsBeyondTimeToBeginDescent.
        /// </summary>
        static VerticalSpeed vsRatesForPA = VerticalSpeed.Null;
        /// <summary>
        /// Application time until which CalcVST returns the cached vst; starting at MinimumValue
        /// forces a computation on the first call.
        /// </summary>
        static Time timeToStopUseSameVSTValue = Time.MinimumValue;
        /// <summary>
        /// Last computed VST in feet per minute; null when no target or rate applies.
        /// </summary>
        static int? vst;
        /// <summary>
        /// Result of the previous begin-descent check, used so the log entries are written only on
        /// transitions.
        /// </summary>
        static bool timeToBeginDescent;

        /// <summary>
        /// The value shown comes from CalcVST, so drawing also refreshes it within the throttle.
        /// </summary>
        public override void GetInstrumentText(ref string text, ref string subText)
		{
            CalcVST();

            Altitude alt = AppState.AircraftStatus.AGL;
            // A positive VST is always shown; a negative one only when AGL is valid, above 500 ft
            // and above its magnitude. Example: vst -800 at 600 ft AGL fails 600 > 800, so the
            // fallback text is shown.
            if( vst.HasValue && (vst.Value > 0 || (alt.IsValid && alt.Feet > 500 && alt.Feet > -vst.Value)) )
            {
                // Only positive values get a prefix; negative values already carry a minus sign
                // from integer formatting.
                string sign = (vst.Value <= 0) ? "" : StringTable.Lookup(52432);

                text = sign + vst.Value;
                subText = StringTable.Lookup(165106);

                return;
            }

		    // subText is left as the caller passed it on this path.
		    text = StringTable.Lookup(55245);
		}

		public override string InstrumentName
		{
			get { return StringTable.Lookup(255321); }
		}

		public override string LabelText
		{
			get { return StringTable.Lookup(255407); }
		}

		public override bool IsRelevant
		{
			get
			{
				// Checking relevance runs CalcVST, so relevance polling alone keeps the value
				// current.
				CalcVST();

				return vst.HasValue;
			}
		}

        /// <summary>
        /// Returns null on the ground or without GPS altitude; otherwise it recomputes at most once
        /// per second and updates VSTAlert. On an exception it keeps the previous vst.
        /// </summary>
        public static int? CalcVST()
        {
            // Depends on the FlightPhase ordering: every phase up to Taxi counts as on the ground.
            if( AppState.AircraftStatus.FlightPhase <= FlightPhase.Taxi )
            {
                vst = null;
                return vst;
            }

            Altitude? gpsAlt = GPS.Instance.Altitude;
            if( !gpsAlt.HasValue || gpsAlt.Value.IsNull )
            {
                vst = null;
                return vst;
            }

            // While data updates are enabled, the deadline is pushed 15 s ahead on every call, so
            // the check below always returns the cached value. The value is then held for up to 15
            // s after updates stop.
            if( DataUpdateManager.Enabled )
                timeToStopUseSameVSTValue = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 15000);

            if( Time.ApplicationTime < timeToStopUseSameVSTValue )
                return vst;  // Beware! special-case return!

            // Moved before the work starts, so a pass that throws is also not retried for one
            // second.
            timeToStopUseSameVSTValue = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 1000);

            try
            {
                // Brings bearing and average ground speed up to date before they are read below.
                AppState.FlightInfo.EnsureUpdated();

                Waypoint twwpt = FindCurrentTargetWaypointForVST(AppState.ActiveFlightPlan.CurrentTargetWaypoint);

                Altitude wptAlt = Altitude.Null;
                VerticalSpeed wantedVSi = VerticalSpeed.Null;
                Distance dist;

                if( twwpt == null )
                    dist = Distance.Null;
                else
                {
                    if( twwpt.Index > AppState.ActiveFlightPlan.CurrentTargetWaypoint.Index )  // if twwpt is skipping ahead, figure returning to twwpt on track
                    {
                        // Example: 5 nm to the current target plus legs of 10 and 8 nm to twwpt
                        // gives 23 nm along track.
                        dist = Utilities.Geo.FindDistance(AppState.AircraftStatus.Location, AppState.ActiveFlightPlan.CurrentTargetWaypoint.Location, false);
                        for(Waypoint wp = AppState.ActiveFlightPlan.CurrentTargetWaypoint.NextWaypoint; wp != null; wp = wp.NextWaypoint)
                        {
                            dist += wp.DistanceFromPreviousWaypoint;
                            if (wp == twwpt)
                                break;
                        }
                    }
                    else  // otherwise, given VSD to targetWaypoint
                        dist = Utilities.Geo.FindDistance(AppState.AircraftStatus.Location, twwpt.Location, false);

                    // For an airport that is both landing and take-off location, the target
                    // becomes a point VSTDistanceFromAirportNM short of it, converted at 6076 ft
                    // per nautical mile. Example: 12 nm away with a 3 nm setting leaves 9 nm.
                    if( twwpt.IsAirportLanding && twwpt.IsTakeOffLocation && AppState.FlightInfo.CurrentBearing != null )
                    {
                        dist.Feet -= AppState.AppSettings.VSTDistanceFromAirportNM * 6076;
                        // Less than 600 ft left to the target point drops the target.
                        if( dist.Feet < 600 )
                            twwpt = null;
                        else
                        {
                            if( cachedApt != twwpt.ObjectCode ) // only look the airport up again when it has changed
                            {
                                cachedRunway = NavDB.Find.AirportByCode(twwpt.ObjectCode);
                                cachedApt = twwpt.ObjectCode;
                            }
                                
                            if (cachedRunway.IsValid)
                            {
                                // Pattern height above field elevation, defaulting to 1000 ft when
                                // not positive. Example: elevation 500 ft with no pattern altitude
                                // gives 1500 ft.
                                wptAlt = Altitude.FromFeet(cachedRunway.MoreInfo.Elevation +
                                    (cachedRunway.MoreInfo.PatternAltitude > 0 ? cachedRunway.MoreInfo.PatternAltitude : 1000));

                                // A pattern altitude at or above the aircraft yields no target, so
                                // climbs to pattern altitude are never indicated.
                                if (wptAlt >= AppState.AircraftStatus.Altitude)
                                    wptAlt = Altitude.Null;
                            }
                        }
                    }
                    else if (twwpt.ExpectedAltitude.IsValid)
                    {
                        // Same 600 ft cutoff as the airport case.
                        if (dist.Feet < 600)
                            twwpt = null;
                        else
                            wptAlt = twwpt.ExpectedAltitude;
                    }
                }

                Speed? avgGS = AppState.FlightInfo.AvgGroundSpeed;
                // Needs a target altitude and more than 10 kt of average ground speed, which keeps
                // the time estimate from blowing up at low speeds.
                if( wptAlt.IsValid && avgGS != null && avgGS.Value.Knots > 10 )
                {
                    Altitude altNeeded = wptAlt - AppState.AircraftStatus.Altitude;

                    // Altitude differences under 100 ft produce no rate.
                    if( Math.Abs(altNeeded.Feet) >= 100 )
                    {
                        // Example: 9 nm at 120 kt gives 270 + 1 = 271 s; -2000 ft * 60 / 271 is
                        // about -442 fpm, which rounds to -440. The added second keeps the divisor
                        // non-zero at zero distance.
                        int lookAheadSeconds = 1 + (int)(3600d * (dist.InNauticalMiles / avgGS.Value.Knots));  // account for conversion kts->nm/sec
                        wantedVSi = VerticalSpeed.FromFPM(altNeeded.Feet * 60 / lookAheadSeconds);

                        // Values pinned at the ±9999 clamp are left unrounded.
                        wantedVSi.FPM = MathUtil.Clamp(wantedVSi.FPM, -9999, 9999);
                        if( Math.Abs(wantedVSi.FPM) != 9999 )
                            wantedVSi.FPM = 10 * (int)Math.Round(wantedVSi.FPM / 10.0);  // round to the nearest 10 fpm
                    }
                }

                if (wantedVSi.IsValid)
                {
                    AircraftProfile prof = AircraftProfile.Current;
                    // The profile rate for the direction of the wanted rate becomes the reference
                    // for the begin-descent check.
                    vsRatesForPA = VerticalSpeed.FromFPM((wantedVSi.FPM > 0) ? prof.ClimbRateFPM : prof.DescentRateFPM);
                    bool indicateVS = true;

                    // adding margin when target wpt has changed as we may be heading at a different angle than before
                    int margin;
                    if (twwpt != null && lastTargetWpt != twwpt)
                        margin = (wantedVSi.FPM < 0) ? -200 : 100;
                    else
                        margin = (wantedVSi.FPM < 0) ? -150 : 75;

                    // Small rates are suppressed: a descent needs at least 150 fpm (200 right
                    // after a target change) and a climb at least 75 (100). Example: -180 fpm
                    // survives on the same target but is dropped on a new one.
                    if( wantedVSi.FPM < 0 )
                        indicateVS = (wantedVSi.FPM <= margin);
                    else
                        indicateVS = (wantedVSi.FPM >= margin);

                    if (!indicateVS)
                        wantedVSi = VerticalSpeed.Null;
                }

                // Clearing the target and altitude here makes VSTAlert receive null values as
                // well.
                if (wantedVSi.IsNull)
                {
                    vst = null;
                    twwpt = null;
                    wptAlt = Altitude.Null;
                }
                else
                {
                    // Logs only when a VST appears after having none.
                    if (!vst.HasValue)
                    {
                        Log.Info(StringTable.Lookup(260788),
                            wptAlt, twwpt, wantedVSi, GPS.Instance.Altitude.Value);
                    }

                    vst = wantedVSi.FPM;
                }

                // Recorded after the margin test above, so that test always compares against the
                // previous pass.
                lastTargetWpt = twwpt;

                lastPatternAltitude = wptAlt;
                VSTAlert.DescentDistance = dist;
                VSTAlert.Airport = cachedRunway;
                VSTAlert.PatternDistance = Distance.FromNauticalMiles(AppState.AppSettings.VSTDistanceFromAirportNM);
                if (lastTargetWpt != VSTAlert.TargetWaypoint)
                    VSTAlert.TargetWaypoint = lastTargetWpt;

                VSTAlert.VST = vst.HasValue ? VerticalSpeed.FromFPM(vst.Value) : VerticalSpeed.Null;
                VSTAlert.PatternAltitude = lastPatternAltitude;
                // Must come after vst and vsRatesForPA are set, because the check reads both.
                VSTAlert.IsTimeToBeginDescent = IsBeyondTimeToBeginDescent();
            }
            catch( Exception ex )
            {
                // The exception is only logged; vst keeps its prior value and is returned below.
                Log.ErrorLimited(StringTable.Lookup(260759), ex);
            }

            return vst;
        }

        /// <summary>
        /// True when the required rate reaches the profile rate and the aircraft either moves the
        /// other way, reaches under three quarters of that rate, or the requirement reaches nine
        /// eighths of the profile rate. The result is stored for transition logging.
        /// </summary>
        private static bool IsBeyondTimeToBeginDescent()
        {
            if( !vst.HasValue )
                return false;

            bool isBeyond = false;
            int absVstFPM = Math.Abs(vst.Value);

            if( absVstFPM >= vsRatesForPA.FPM )
            {
                int? currentVsi = AppState.Gps.VerticalSpeedFPM;
                if( currentVsi.HasValue )
                {
                    int absVsiFPM = Math.Abs(currentVsi.Value);
                    // Integer three quarters of the required rate; example: 800 gives 800 - 200 =
                    // 600.
                    int minVsiFPM = absVstFPM - (absVstFPM >> 2);

                    // the current vertical speed goes the other way than the wanted one, or is well below it
                    isBeyond = (currentVsi.Value * vst.Value < 0) || (absVsiFPM < minVsiFPM);

                    if( !isBeyond )
                    {
                        // Multiplication binds before the shift, so this is nine eighths of the
                        // profile rate; example: 700 gives 6300 >> 3 = 787.
                        int check = 9 * vsRatesForPA.FPM >> 3;
                        if( absVstFPM >= check )
                        {
                            if( !timeToBeginDescent )
                            {
                                Log.Info(StringTable.Lookup(260862),
                                    absVstFPM, vsRatesForPA.FPM, vst.Value, check, GPS.Instance.VerticalSpeedFPM);
                            }

                            isBeyond = true;
                        }
                        else if( timeToBeginDescent )
                        {
                            Log.Info(StringTable.Lookup(255291),
                                absVstFPM, vsRatesForPA.FPM, vst.Value, check, GPS.Instance.VerticalSpeedFPM);
                        }
                    }
                    else if( !timeToBeginDescent )
                        Log.Info(StringTable.Lookup(255347),
                                absVstFPM, vsRatesForPA.FPM, vst.Value, GPS.Instance.VerticalSpeedFPM);
                }
            }

            // Stored so that the next call logs only when the state changes.
            timeToBeginDescent = isBeyond;

            return isBeyond;
        }

        /// <summary>
        /// Finds the waypoint the vertical speed to target is computed against: the first waypoint from the given
        /// one on that is an airport landing or has a target altitude.
        /// </summary>
        /// <param name="givenWpt"></param>
        /// <returns></returns>
        private static Waypoint FindCurrentTargetWaypointForVST(Waypoint givenWpt)
        {
            // still short of the given waypoint after a take-off: use the take-off end point
            if( givenWpt != null && givenWpt.PreviousWaypoint != null && givenWpt.PreviousWaypoint.IsTakeOffEndPoint
                && Utilities.Geo.FindDistance(AppState.AircraftStatus.Location, givenWpt.Location, false) > givenWpt.DistanceFromPreviousWaypoint )
                return givenWpt.PreviousWaypoint;

            // Tests run in order per waypoint; a pseudo waypoint skips the GetTargetAltitude test
            // but can still match on _TargetAltitudeSet. Returns null when the route ends without
            // a match.
            for(Waypoint wpt = givenWpt; wpt != null; wpt = wpt.NextWaypoint)
            {
                if( wpt.IsAirportLanding && wpt.IsTakeOffLocation )
                    return wpt;

                if( !wpt.IsPseudoWaypoint && wpt.GetTargetAltitude().IsValid )
                    return wpt;

                if( wpt._TargetAltitudeSet.IsValid )
                    return wpt;
            }

            return null;
        }
    }

    /// <summary>
    /// Shows FlightInfo.Vmg through the base speed formatter whenever the active flight plan has a
    /// route.
    /// </summary>
    public class VMG_Instrument : InstrumentControl
    {
        public override void GetInstrumentText(ref string text, ref string subText)
        {
            GetSpeedText(AppState.FlightInfo.Vmg, ref text, ref subText);
        }

        public override string InstrumentName
        {
            get { return StringTable.Lookup(255417); }
        }

        public override string LabelText
        {
            get { return StringTable.Lookup(255417); }
        }

        public override bool IsRelevant
        {
            get { return AppState.ActiveFlightPlan != null &&
                AppState.ActiveFlightPlan.Route.Count > 0; }
        }
    }

	/// <summary>
	/// Shows the current target waypoint's name. A click is forwarded to FinalNameInstrument, and
	/// its options ask whether to show it together with the final instrument.
	/// </summary>
	public class WaypointNameInstrument : InstrumentControl
	{
        /// <summary>
        /// Per-instance state that IsWaypointInstrRelevant updates by ref: the last
        /// open-instruments result and when to check again.
        /// </summary>
        private bool configuredToShowFinal;
        private Time checkForFinalTime;

		public WaypointNameInstrument()
        {
            // Needed for OnClick to be delivered to this instrument.
            this.Clickable = true;
        }

        #region Text To Render in WP Instr Box
        internal static void SetWaypointText(Waypoint wpt, ref string label, ref string text)
        {
            // Types ordered below Airport, and procedural runways, use the short name; all others
            // use the display name. Only the label argument is written.
            if( wpt.Type < Waypoint.WaypointType.Airport || wpt.IsProceduralRunway )
            {
                label = wpt.ObjectShortName;
                return;
            }

            label = wpt.DisplayName;
        }

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            // The main text is passed as the label, so the name ends up in text and subText stays
            // unchanged.
            if( AppState.ActiveFlightPlan == null || AppState.ActiveFlightPlan.CurrentTargetWaypoint == null )
                text = StringTable.Lookup(55245);
            else
                SetWaypointText(AppState.ActiveFlightPlan.CurrentTargetWaypoint, ref text, ref subText);
        }

        public override string InstrumentName
        {
            get { return StringTable.Lookup(33629); }
        }

        public override string LabelText
        {
            get { return StringTable.Lookup(33629); }
        }

        public override bool IsRelevant
        {
            // Passing its own fields by ref keeps the throttle and cached result per instance.
            get { return IsWaypointInstrRelevant(this, FinalNameInstrument.Instance, ref configuredToShowFinal, ref checkForFinalTime); }
        }
        #endregion Text To Render in WP Instr Box

        /// <summary>
        /// Return the relevancy of a waypoint instrument, taking its configuration and the open instruments into account.
        /// </summary>
        /// <param name="instr">the current waypoint instrument to check against the flight plan</param>
        /// <param name="finalInstr">the FinalNameInstrument to look for among the open instruments</param>
        /// <param name="wasFinalShown">whether or not the final instr was among the open instruments at the last check</param>
        /// <param name="timeToCheckAgain">the open instruments are checked again at most every 2 seconds</param>
        /// <returns></returns>
        public static bool IsWaypointInstrRelevant(InstrumentControl instr, InstrumentControl finalInstr, ref bool wasFinalShown, ref Time timeToCheckAgain)
        {
            // Order matters: no plan or target hides it; any configuration shows it; a non-final
            // next waypoint shows it; otherwise it hides while the final instrument is open.
            if( AppState.ActiveFlightPlan == null )
                return false;

            if( AppState.ActiveFlightPlan.CurrentTargetWaypoint == null )
                return false;

            if( null != instr.Info.Configuration )
                return true;

            if( AppState.ActiveFlightPlan.IsNextWaypointNonFinal() )
                return true;

            // The open-instruments scan runs at most every 2 seconds; between scans the stored
            // result is reused.
            if( Time.ApplicationTime > timeToCheckAgain )
            {
                timeToCheckAgain = Time.ApplicationTime + Time.FromSeconds(2);
                wasFinalShown = ( finalInstr != null && AppState.Instruments.Contains(finalInstr));
            }

            return !wasFinalShown;
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);

            FinalNameInstrument.HandleWaypointInstrumentClick(AppState.ActiveFlightPlan.CurrentTargetWaypoint);
        }

        public override void InitializeControl()
        {
            // The options handler is set before base initialization runs.
            this.ShowOptions = OnWaypointInstrOptions;

            base.InitializeControl();
        }

        /// <summary>
        /// Click Event to setup the individual display of the WP instrument
        /// </summary>
        /// <param name="loc"></param>
        private void OnWaypointInstrOptions(System.Drawing.Point loc)
        {
            SetWaypointInstrConfig(this);
        }
        /// <summary>
        /// Execute the Popup MsgBox to verify the user's choice to switch from the
        /// combined display of WP/Final to either/or and setup the infotype to run that way
        /// </summary>
        /// <param name="instr">the current instrument of type WAYPOINT or FINAL ONLY</param>
        public static void SetWaypointInstrConfig(InstrumentControl instr)
        {
            // Configuration holds either one fixed table string meaning show both, or null.
            bool wasShowBoth = instr.Info.Configuration == StringTable.Lookup(52328);
            // The default button highlighted depends on the current setting.
            iMessageBox.HighlightButtonIndex = ( wasShowBoth ? 2 : 1);
            string displayName = InstrumentInfo.GetNiceName(instr.Info.Type);
            // The other instrument's name is made by swapping one word in this one's display name.
            string otherName = displayName.Replace(StringTable.Lookup(255107), StringTable.Lookup(260921));
            string question = StringTable.Lookup(255421) + displayName
                + StringTable.Lookup(255383) + otherName + StringTable.Lookup(255442);
            iDialogResult reply = iMessageBox.ShowModal(null, question, StringTable.Lookup(255057) + displayName + StringTable.Lookup(255066),
                                                        iMessageBox.Buttons.YesNo, StringTable.Lookup(255150), StringTable.Lookup(255163));

            // Either answer overwrites the setting: Yes stores the show-both value and No clears
            // it to null.
            instr.Info.Configuration = (reply == iDialogResult.Yes ? StringTable.Lookup(52328) : null);
        }

        /// <summary>
        /// Tells whether the configuration asks to show both instruments concurrently
        /// </summary>
        /// <returns>true when both instruments are to be shown</returns>
        public static bool ParseTypeInfoConfiguration(string config)
        {
            // The same comparison that SetWaypointInstrConfig uses to read the current setting.
            return config == StringTable.Lookup(52328);
        }
	}

	/// <summary>
	/// Shows the absolute cross-track error, with its side in the sub-text.
	/// </summary>
	public class XTE_Instrument : InstrumentControl
	{
		/// <summary>
		/// Distance off the course line (positive is right of it, as Utilities.Geo gives it) in
		/// the display unit, with the side as L or R; dashes without an active leg.
		/// </summary>
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			Distance xte = AppState.FlightInfo.CrossTrackError;
			if (xte.IsNull)
			{
				text = @"---";
				subText = "";
				return;
			}
			// The magnitude goes through Distance formatting with two decimals; an error of
			// exactly zero shows no side letter.
			text = Distance.FromFeet(Math.Abs(xte.Feet)).ToString("N2");
			subText = xte.Feet > 0 ? "R" : xte.Feet < 0 ? "L" : "";
		}

		public override string InstrumentName
		{
            get { return StringTable.Lookup(255115); }
		}

		public override string LabelText
		{
            get { return StringTable.Lookup(255115); }
		}

	    public override bool IsRelevant
        {
            // Relevant only while an active flight plan has at least one route entry, the same
            // rule as VMG.
            get { return AppState.ActiveFlightPlan != null &&
               AppState.ActiveFlightPlan.Route.Count > 0; }
        }
	}
}
