/*
 * Turns the airspaces found along the projected route into alerts: one AirspaceAlert per airspace,
 * gathered into Group alerts whose airspaces share a comparable name. Updater scans the route's
 * airspace list under its lock and keeps entries whose intersection lies within the alerting
 * horizon and the altitude band. It creates or refreshes a member alert for each kept entry and
 * hands every new member to GroupUpdater, which puts it in an active or inhibited group or starts
 * a new one. Members report activation, staleness, drops and updates to their group, which shows
 * its closest relevant member. Severity comes from a static per-type table, and inhibition is
 * remembered by name across group instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using lorriRo.Data;
using static lorriRo.RouteData;
using static lorriRo.RouteData.AirspaceQuery;

namespace lorriRo.Alerting
{
    /// <summary>
    /// One (ordinary) alert for a single airspace... also see AirspaceAlert.Group for an alert for 1+ airspaces
    /// </summary>
    public class AirspaceAlert : Alert
    {
        /// <summary>
        /// In quarter feet, so 100 is 25 feet: a distance at or below this means the route has
        /// reached the airspace entry, and only then is the exit distance checked to decide
        /// IsInside.
        /// </summary>
        private const int kInsideDistanceThresholdQuarterFeet = 100;
        /// <summary>
        /// In quarter feet (12,000,000 feet); severity is Ignore when Distance is beyond this in
        /// either direction.
        /// </summary>
        private const int kAlertDistThresholdQuarterFeet = 48000000;

        /// <summary>
        /// Shared by every instance's GetDescriptionText and cleared at the start of each call, so
        /// the returned string must be taken before the next call.
        /// </summary>
        private static StringBuilder s_sb;
        /// <summary>
        /// Indexed by (int)AirspaceType and filled once by the static constructor; any slot it does
        /// not set stays a zero-initialized table.
        /// </summary>
        private static AirspaceAlert.SeverityTable[] s_severityPairs;

        /// <summary>
        /// Replaced on every refresh by Updater.UpdateAlert, so intersection data read in
        /// _UpdateETA is always from the latest route query.
        /// </summary>
        public AirspaceEntry AirspaceEntry { get; private set; }

        /// <summary>
        /// Only true when the current entry point is within 25 feet or behind and the matching exit
        /// is still ahead after the backward padding.
        /// </summary>
        public bool IsInside { get; private set; }

        /// <summary>
        /// Set when the alert joins a group and cleared when it is dropped; the lifecycle overrides
        /// below forward events only while it is set.
        /// </summary>
        public AirspaceAlert.Group GroupOwner { get; private set; }
        public bool IsAboveOrBelow;    // used by Group's HeaderText only

        /// <summary>
        /// Distance and ETA are computed at once, so a new alert is ready to be ranked by a group
        /// as soon as it is handed over.
        /// </summary>
        public AirspaceAlert(AirspaceEntry entry, RouteData_CurrentProjection routeData,
            AirspaceAlert.AlertParameters parameters)
            : base(entry, AlertType.RestrictedAirspace)
        {
            AirspaceEntry = entry;

            UpdateETA(parameters, routeData);
        }

        public override string ToString()
        { return AirspaceEntry.ToString(); }

        /// <summary>
        /// Always starts from FirstIntersectionIndex, which Updater sets to the first intersection
        /// that passed its horizon and terrain checks.
        /// </summary>
        public void UpdateETA(AirspaceAlert.AlertParameters parameters,
            RouteData_CurrentProjection routeData)
        { _UpdateETA(AirspaceEntry.FirstIntersectionIndex, parameters, routeData); }

        /// <summary>
        /// Distance is (entry units minus backward padding) times quarter feet per unit; e.g. entry
        /// 300, padding 100 and 400 quarter feet per unit give 80,000 quarter feet, i.e. 20,000
        /// feet. ETA uses the same unit count times milliseconds per unit, or Time.Null when no
        /// positive rate is known. When this intersection has already been passed, the next one is
        /// tried recursively and overwrites Distance and ETA; with no next one, the last values
        /// stay and IsInside is false.
        /// </summary>
        private void _UpdateETA(int intersectionToCheck,
            AirspaceAlert.AlertParameters parameters,
            RouteData_CurrentProjection routeData)
        {
            IntegerFloats.Scalar10 distToSpaceEntry = this.AirspaceEntry.Intersections[
                intersectionToCheck].NormalizedEntryDistance;
            // The padding offset is subtracted so that zero means the aircraft's current position
            // rather than the start of the padded projection.
            distToSpaceEntry._Units -= routeData.BackwardPaddingNormalizedOffset._Units;

            this.Distance = Distance.FromQuarterFeet(distToSpaceEntry._Units *
                parameters.DistancePerUnit._QuarterFeet);

            if (parameters.TimePerUnit.Milliseconds <= 0)
            { this.ETA = Time.Null; }
            else
            { this.ETA = Time.FromMilliseconds(distToSpaceEntry._Units *
                parameters.TimePerUnit.Milliseconds); }

            // Still ahead of the entry point, so there is no need to look at the exit.
            if (this.Distance._QuarterFeet > kInsideDistanceThresholdQuarterFeet)
            {
                this.IsInside = false;
                return;
            }

            // Reached or passed the entry; the exit decides whether the airspace is still being
            // crossed or has been left.
            IntegerFloats.Scalar10 distToSpaceExit = this.AirspaceEntry.Intersections[
                intersectionToCheck].NormalizedExitDistance;
            distToSpaceExit._Units -= routeData.BackwardPaddingNormalizedOffset._Units;

            this.IsInside = distToSpaceExit._Units > 0;
            if (this.IsInside)
            { return; }

            { // see if there is another remaining intersection
                int i = intersectionToCheck + 1;
                if (i < this.AirspaceEntry.Intersections.Count)
                { _UpdateETA(i, parameters, routeData); }
            }
        }

        /// <summary>
        /// The base result is kept and returned unchanged; the group is told afterwards so it can
        /// activate itself alongside its member.
        /// </summary>
        public override bool OnActive(Time timeBeforeActivation)
        {
            bool returnValue = base.OnActive(timeBeforeActivation);

            if (this.GroupOwner != null)
            { this.GroupOwner.OnMemberActive(this, timeBeforeActivation); }

            return returnValue;
        }

        /// <summary>
        /// Base stale handling runs first, so the group sees this member as stale when it checks
        /// whether all members are.
        /// </summary>
        public override void OnStale()
        {
            base.OnStale();
            if (this.GroupOwner != null)
            { this.GroupOwner.OnMemberStale(this); }
        }

        /// <summary>
        /// The group removes this member and may drop itself if the member was its last.
        /// </summary>
        public override void OnDropped(string reason)
        {
            base.OnDropped(reason);
            if (this.GroupOwner != null)
            { this.GroupOwner.OnMemberDropped(this); }
        }

        protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
        { return _DetermineCurrentSeverity(); }

        /// <summary>
        /// Outside the ±12,000,000-foot window the alert is ignored; otherwise the severity table
        /// for the airspace type is read with the distance band.
        /// </summary>
        private AlertSeverity _DetermineCurrentSeverity()
        {
            if (this.Distance._QuarterFeet > kAlertDistThresholdQuarterFeet)
            { return AlertSeverity.Ignore; }
            if (this.Distance._QuarterFeet < -kAlertDistThresholdQuarterFeet)
            { return AlertSeverity.Ignore; }

            AirspaceAlert.SeverityTable severityPair = AirspaceAlert.s_severityPairs[(int)
                this.AirspaceEntry.AirspaceType];

            DistanceRating distRating = _GetDistRating();

            return severityPair[distRating];
        }

        /// <summary>
        /// Feet are shifted right by 10, dividing by 1024 and rounding down; e.g. 100,000 feet
        /// gives 97, which is over 60 and rated Far. A negative distance yields a negative value
        /// and is rated VeryClose.
        /// </summary>
        private DistanceRating _GetDistRating()
        {
            Distance dist = this.Distance;
            int approxNM = dist.Feet >> 10;

            if (approxNM > 150)
            { return DistanceRating.VeryFar; }
            else if (approxNM > 60)
            { return DistanceRating.Far; }
            else if (approxNM > 18)
            { return DistanceRating.Medium; }
            else if (approxNM > 6)
            { return DistanceRating.Close; }
            else
            { return DistanceRating.VeryClose; }
        }

        /// <summary>
        /// Beyond 100 quarter feet (25 feet) the text shows distance and ETA. Closer, it shows
        /// "Departing from" when not inside, or else inside/above/below, the last two chosen by
        /// comparing the airplane altitude with the airspace's MaxMSL when IsAboveOrBelow is set.
        /// </summary>
        public override string GetHeaderText()
        {
            const int departureGrace = 100;

            string inOut;
            if (this.Distance._QuarterFeet > departureGrace)
            { inOut = this._FindDistanceAndETA(); }
            else if (this.IsInside == false)
            { inOut = "Departing from"; }
            else
            { inOut = (this.IsAboveOrBelow == false ? "inside"
                : (AppContext.Map.AirplaneAltitude.Feet > this.AirspaceEntry.MaxMSL.Feet ? "above" : "below")); }

            return this.AirspaceEntry.AirspaceType
                + Constants.kEnDashSpaces + inOut 
                + Constants.kEnDashSpaces + this.AirspaceEntry.Airspace.Name;
        }

        /// <summary>
        /// Member alerts are shown only through their Group, which builds the combined text from
        /// each member's GetDescriptionText.
        /// </summary>
        protected override string _GetDetailedText()
        {
            throw new Exception("For an AirspaceAlert, you should be calling AirspaceAlert.Group.GetDescriptionText"
                + this);
        }

        /// <summary>
        /// Builds an optional TFR status line, then a lower-limit line ("GROUND" at the minimum
        /// altitude) and an upper-limit line ("UNLIMITED" at the maximum). The altitude type label
        /// is MSL, AGL, or the enum name for any other type; the position of the default label in
        /// each switch does not affect which case matches.
        /// </summary>
        public string GetDescriptionText(string indent)
        {
            string lowAltString;
            string highAltString;

            GeoShape.IAirspace airspace = this.AirspaceEntry.Airspace;

            s_sb.Length = 0;
            { // TFR-specific info
                Airspace.TFR tfrAirspace = airspace as Airspace.TFR;
                if (tfrAirspace != null)
                {
                    s_sb.AppendLine(
                        (tfrAirspace.IsActiveNow ? "ACTIVE TFR NOW" : "TFR: Valid    ")
                        + tfrAirspace.DateRange.Replace(Constants.kEnDash, Constants.kHyphen)
                        );
                }
            }

            { // altitude range of airspace
                if (airspace.LowAltitude == Altitude.MinimumAltitude)
                { s_sb.AppendLine(indent + "GROUND"); }
                else
                {
                    switch (airspace.LowAltitudeType)
                    {
                        case Airspace.AltitudeType.SpecifiedInFeetMSL:
                            lowAltString = "MSL"; break;
                        default:
                            lowAltString = airspace.LowAltitudeType.ToString(); break;
                        case Airspace.AltitudeType.SpecifiedInFeetAGL:
                            lowAltString = "AGL"; break;
                    }
                    s_sb.AppendLine(indent + "Degrees from " + airspace.LowAltitude + Constants.kEnDashSpaces
                                    + lowAltString + " degrees up.");
                }

                if (airspace.HighAltitude == Altitude.MaximumAltitude)
                { s_sb.AppendLine(indent + " to UNLIMITED");  }
                else
                {
                    switch (airspace.HighAltitudeType)
                    {
                        case Airspace.AltitudeType.SpecifiedInFeetMSL:
                            highAltString = "MSL"; break;
                        default:
                            highAltString = airspace.HighAltitudeType.ToString(); break;
                        case Airspace.AltitudeType.SpecifiedInFeetAGL:
                            highAltString = "AGL"; break;
                    }
                    s_sb.AppendLine(indent + " to " + airspace.HighAltitude + Constants.kEnDashSpaces
                                    + highAltString + " degrees up.");
                }
            }

            return s_sb.ToString();
        }

        /// <summary>
        /// Two alerts are equal when their airspaces are equivalent, not only when they are the
        /// same object; GetHashCode likewise uses the airspace.
        /// </summary>
        public override bool Equals(object obj)
        { return this.Equals(obj as AirspaceAlert); }

        public bool Equals(AirspaceAlert otherAlert)
        {
            // If parameter is null return false.
            if ((object)otherAlert == null)
            { return false; }
            // Return true if the fields match:
            if ((object)this == (object)otherAlert)  // ReferenceEquals shortcut
            { return true; }
            return this.AirspaceEntry.Airspace.IsEquivalentTo(otherAlert.AirspaceEntry.Airspace);
        }

        public override int GetHashCode()
        { return this.AirspaceEntry.Airspace.GetHashCode(); }

        #region Initting the s_severityPairs

        #region Support functions/structs and constatns
        /// <summary>
        /// Holds one severity per distance band for one airspace type. ApplyRules and the indexer
        /// work together so that a rule for a band covers that band and every farther one.
        /// </summary>
        private struct SeverityTable
        {
            public AlertSeverity CloseSeverity;
            public AlertSeverity MediumSeverity;
            public AlertSeverity FarSeverity;
            public AlertSeverity VeryFarSeverity;
            public AlertSeverity VeryCloseSeverity;

            /// <summary>
            /// The base severity is written to all bands first, then each override is applied in
            /// order, so a later override can replace part of an earlier one.
            /// </summary>
            public void ApplyRules(AlertSeverity baseSeverity, params SeverityRule[] overrides)
            {
                this._SetRange(baseSeverity, DistanceRating.VeryClose);

                for (int i = 0; i < overrides.Length; ++i)
                {
                    SeverityRule sev = overrides[i];
                    this._SetRange(sev.Severity, sev.Rating);
                }
            }

            /// <summary>
            /// Writes fields from the farthest outward-read slot inward and stops at the given
            /// rating. With the indexer's mapping, _SetRange(s, Medium) changes the values read for
            /// VeryFar, Far and Medium, while Close and VeryClose keep their earlier values.
            /// </summary>
            private void _SetRange(AlertSeverity severity, DistanceRating distRating)
            {
                this.VeryCloseSeverity = severity;
                if (distRating == DistanceRating.VeryFar)
                { return; }
                this.VeryFarSeverity = severity;
                if (distRating == DistanceRating.Far)
                { return; }
                this.FarSeverity = severity;
                if (distRating == DistanceRating.Medium)
                { return; }
                this.MediumSeverity = severity;
                if (distRating == DistanceRating.Close)
                { return; }
                this.CloseSeverity = severity;
            }

            /// <summary>
            /// Each rating reads a specific field as listed below; the zero value of DistanceRating
            /// reads the same field as VeryFar, and any other value is logged and falls back to
            /// CloseSeverity.
            /// </summary>
            public AlertSeverity this[DistanceRating distRating]
            {
                get
                {
                    switch (distRating)
                    {
                        case DistanceRating.VeryClose:
                            return this.CloseSeverity;
                        case DistanceRating.Close:
                            return this.MediumSeverity;
                        case DistanceRating.Medium:
                           return this.FarSeverity;
                        case DistanceRating.Far:
                            return this.VeryFarSeverity;
                        case default(DistanceRating):
                        case DistanceRating.VeryFar:
                            return this.VeryCloseSeverity;
                        default:
                            Log.Error("Unexpected distRating {0}",
                                distRating);
                            return this.CloseSeverity;
                    }
                }
            }
        }
        private struct SeverityRule
        {
            public DistanceRating Rating;
            public AlertSeverity Severity;

            public SeverityRule(DistanceRating rating, AlertSeverity severity)
            { this.Rating = rating; this.Severity = severity; }
        }
        #endregion

        /// <summary>
        /// Worked example for Restricted: base Warning, then rule (Medium, Inform), so VeryFar, Far
        /// and Medium read Inform while Close and VeryClose read Warning. ClassD, Prohibited and
        /// OtherSUA have no override and read Inform at every distance.
        /// </summary>
        static AirspaceAlert()
        {
            const AlertSeverity b = AlertSeverity.Inform;
            const AlertSeverity w = AlertSeverity.Warning;
            const DistanceRating m = DistanceRating.Medium;

            AirspaceAlert.s_sb = new StringBuilder();
            // Nine slots for the eight types set below; the builder must exist before any
            // GetDescriptionText call.
            AirspaceAlert.s_severityPairs = new AirspaceAlert.SeverityTable[9];
            _Set(AirspaceType.Restricted, w, new SeverityRule(m, b));
            _Set(AirspaceType.ClassD, b);
            _Set(AirspaceType.ClassB, w, new SeverityRule(m, b));
            _Set(AirspaceType.ClassC, w, new SeverityRule(m, b));
            _Set(AirspaceType.TFR, w, new SeverityRule(m, b));
            _Set(AirspaceType.Prohibited, b);
            _Set(AirspaceType.TFRStadium, w, new SeverityRule(m, b));
            _Set(AirspaceType.OtherSUA, b);
        }

        private static void _Set(AirspaceType airspace, AlertSeverity baseSeverity,
            params SeverityRule[] overrides)
        {
            s_severityPairs[(int)airspace]
                .ApplyRules(baseSeverity, overrides);
        }
        #endregion

        #region Initting the alert groups
        /// <summary>
        /// Aggregates member AirspaceAlerts that share a comparable airspace name into one
        /// displayed alert. The member list is kept with MainAlert at index 0, and the group's
        /// distance, ETA, header and visual mode follow MainAlert, while its severity is the
        /// highest of its members.
        /// </summary>
        public class Group
            : Alert
        {
            public AirspaceAlert MainAlert
            {
                get { return _mainAlert; }
                private set { _mainAlert = value; }
            }
            private AirspaceAlert _mainAlert;

            public List<AirspaceAlert> MemberAlerts = null;

            public RouteData.AirspaceQuery.AirspaceEntry MainAirspace
            { get { return this.MainAlert.AirspaceEntry; } }

            public string AirspaceBasename
            {
                get { return _basename; }
                private set { _basename = value; }
            }
            private string _basename;

            /// <summary>
            /// Disabled while there is no main alert; otherwise the app settings decide the warning
            /// mode for the main airspace's type.
            /// </summary>
            public override WarningMode GetVisualResponse
            { get { return (this.MainAlert == null ? WarningMode.Disabled
                : AppContext.AppSettings.GetWarningModeForAirspaceType(this.MainAlert.AirspaceEntry.AirspaceType)); } }

            public RouteData.AirspaceQuery.AirspaceEntry AirspaceEntry { get; private set; }

            public bool IsInside { get; private set; }

            private StringBuilder _descriptionBuilder = new StringBuilder();
            private Time _timeOfLastDescriptionBuilding;

            /// <summary>
            /// Order matters: the member list and MainAlert must exist before UpdateETA copies
            /// their values, and the basename must be set before the saved inhibition for that name
            /// is looked up and applied to the members.
            /// </summary>
            public Group(AirspaceAlert firstAlert)
                : base(null, AlertType.RestrictedAirspace)
            {
                firstAlert.GroupOwner = this;
                this.MainAlert = firstAlert;
                this.MemberAlerts = new List<AirspaceAlert>();
                this.MemberAlerts.Add(firstAlert);

                this.UpdateETA();

                this.AirspaceBasename = this._GetBasename(firstAlert);

                this._Inhibition_RestoreFromPreviousInstance();
            }

            public override string ToString()
            { return "Airspace Group: ) " + this.MainAlert.Distance.ToStringNM(2) + Constants.kEnDashSpaces
                + this.MainAlert.AirspaceEntry.Airspace.Name + "+" + this.MemberAlerts.Count + " other alert(s)"; }

            /// <summary>
            /// Copies rather than computes; called on creation and whenever the main member is
            /// refreshed.
            /// </summary>
            public void UpdateETA()
            {
                this.Distance = this.MainAlert.Distance;
                this.ETA = this.MainAlert.ETA;
            }

            public void OnMemberActive(AirspaceAlert alert, Time timeBeforeActivation)
            { this.OnActive(timeBeforeActivation); }

            /// <summary>
            /// If the stale member was the main one, a new main is chosen first; the group goes
            /// stale only when every member is stale.
            /// </summary>
            public void OnMemberStale(AirspaceAlert alert)
            {
                this._OnAlertUpdated(alert);

                foreach (AirspaceAlert member in this.MemberAlerts)
                { if (member.IsStale == false)
                    { return; } }

                this.OnStale();
            }

            /// <summary>
            /// The member is detached before the main alert is re-chosen, so the removed alert
            /// cannot be picked again; an empty group drops itself.
            /// </summary>
            public void OnMemberDropped(AirspaceAlert alert)
            {
                this.MemberAlerts.Remove(alert);
                alert.GroupOwner = null;
                this._OnAlertUpdated(alert);

                if (this.MemberAlerts.Count == 0)
                { this.OnDropped("Empty AirspaceAlert.Group"); }
            }

            /// <summary>
            /// Only the main member's refresh changes the group's displayed distance and ETA; other
            /// members are not re-ranked here.
            /// </summary>
            public void OnMemberUpdated(AirspaceAlert alert)
            {
                if (alert == this.MainAlert)
                { this.UpdateETA(); }
            }

            private void _OnAlertUpdated(AirspaceAlert alert)
            {
                if (alert == this.MainAlert)
                { this._CycleMainAlert(); }
            }

            private string _GetBasename(AirspaceAlert a)
            { return (a.AirspaceEntry.Airspace.ComparableName); }

            /// <summary>
            /// Returns false when the basename differs or an equivalent airspace is already a
            /// member, so the caller tries other groups or starts a new one. On success the member
            /// is inserted by distance and the main alert is re-chosen.
            /// </summary>
            public bool ProcessNewAlert(AirspaceAlert newAlert)
            {
                if (this._GetBasename(newAlert) != this.AirspaceBasename)
                { return false; }

                foreach (AirspaceAlert alert in this.MemberAlerts)
                {
                    if (alert.Item.IsEquivalentTo(newAlert.Item))
                    { return false; }
                }

                newAlert.GroupOwner = this;
                this._AddNewMember(newAlert);
                this._CycleMainAlert();

                return true;
            }

            /// <summary>
            /// Starts at Ignore and keeps the largest member severity by enum order, so an empty
            /// member list yields Ignore.
            /// </summary>
            protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
            {
                AlertSeverity sev = AlertSeverity.Ignore;
                foreach (Alert alert in this.MemberAlerts)
                {
                    if (alert.Severity > sev)
                    { sev = alert.Severity; }
                }
                return sev;
            }

            public override string GetHeaderText()
            {
                return this.MainAlert.GetHeaderText();
            }

            /// <summary>
            /// The main alert is re-chosen first if it went stale or is behind without being
            /// inside. The build time is reset to now when another alert was last queried, or, for
            /// a live group, moved up so it is never more than 10 seconds old. E.g. 25 seconds
            /// after the first build it becomes now minus 10 seconds, and stale members last active
            /// before that are left out. If no block is written, the group asks GroupUpdater to
            /// drop it.
            /// </summary>
            protected override string _GetDetailedText()
            {
                if (this.MainAlert.IsStale
                    || (this.MainAlert.Distance._QuarterFeet < 0 && this.MainAlert.IsInside == false))
                { this._CycleMainAlert(); }

                this._descriptionBuilder.Length = 0;
                if (Alert.LastAlertQueriedForDetailedText != this)
                { this._timeOfLastDescriptionBuilding = Time.ApplicationTime; }
                else if (this.IsStale == false)
                {
                    Time tooLongAgo = Time.FromMilliseconds(
                        Time.ApplicationTime.Milliseconds - 10000);
                    if (this._timeOfLastDescriptionBuilding < tooLongAgo)
                    { this._timeOfLastDescriptionBuilding = tooLongAgo; }
                }

                int innerBlockID = 1;
                for (int i = 0; i < this.MemberAlerts.Count; ++i)
                {
                    AirspaceAlert memberAlert = this.MemberAlerts[i];
                    string staleText = "";
                    if (memberAlert.IsStale)
                    {
                        if (this.IsStale == false
                            && memberAlert.LastActiveTime < this._timeOfLastDescriptionBuilding)
                        { continue; }
                        staleText = "(Former routing) ";
                    }

                    // Blocks are numbered only when the group has more than one member.
                    if (this.MemberAlerts.Count > 1)
                    { this._descriptionBuilder.AppendLine("---  " + innerBlockID + ".)"
                        + staleText + memberAlert.GetHeaderText()); }
                    else
                    { this._descriptionBuilder.AppendLine(staleText + memberAlert.GetHeaderText()); }

                    this._descriptionBuilder.Append(memberAlert.GetDescriptionText(Constants.kEnDashSpaces));
                    ++innerBlockID;
                }

                if (innerBlockID == 1)
                { AirspaceAlert.GroupUpdater.Instance.DropAlert(
                    "Group! empty list of MemberAlerts", this); }

                return this._descriptionBuilder.ToString();
            }

            #region internal logic

            /// <summary>
            /// Insertion keeps ascending distance order, but _CycleMainAlert may then move the main
            /// alert to the front.
            /// </summary>
            private void _AddNewMember(AirspaceAlert a)
            {
                this.MemberAlerts.Add(a);
                this.MemberAlerts.Sort(_CompareAirspaceAlerts);
            }

            private int _CompareAirspaceAlerts(AirspaceAlert a, AirspaceAlert b)
            {
                Distance distA = a.Distance;
                return distA._QuarterFeet.CompareTo(b.Distance._QuarterFeet);
            }

            // choose the closest non-stale alert ahead of us (or one we're inside) for our display purposes
            private void _CycleMainAlert()
            {
                Distance closestDist = Distance.MaxValue;
                AirspaceAlert closestAlert = null;
                foreach (AirspaceAlert member in this.MemberAlerts)
                {
                    if (member.IsStale)
                    { continue; }

                    if ((member.Distance < closestDist) == false)
                    { continue; }

                    if (member.Distance.Feet < 0 && member.IsInside == false)
                    { continue; }

                    closestAlert = member;
                    closestDist = member.Distance;
                    if (member.IsInside)
                    { break; }
                }

                if (this.MemberAlerts.Count > 0)
                {
                    if (closestAlert == null)
                    { closestAlert = MemberAlerts[0]; }

                    this.MainAlert = closestAlert;
                    if (closestAlert != MemberAlerts[0])
                    {
                        this.MemberAlerts.Remove(closestAlert);
                        this.MemberAlerts.Insert(0, closestAlert);
                    }
                }
            }

            #endregion

            #region Code pertaining to cross-instance inhibition/ignoring

            /// <summary>
            /// The inhibition level and expiry that a later group with the same basename takes
            /// over.
            /// </summary>
            internal struct InhibitionState
            {
                public AlertSeverity Level;
                public Time Expiry;
            }
            /// <summary>
            /// Static and keyed by AirspaceBasename, so inhibition outlives a group that is dropped
            /// and recreated for the same airspace name.
            /// </summary>
            private static System.Collections.Generic.Dictionary<string,
                InhibitionState> s_inhibitionInfoDict;

            /// <summary>
            /// Subscribes once per type, so the dictionary is cleared after landing even when no
            /// group is alive.
            /// </summary>
            static Group()
            {
                s_inhibitionInfoDict = new Dictionary<string, InhibitionState>();
                FlightPhaseManager.Instance.CurrentPhaseChanged += _AuxilProcessAirborneTransition;
            }

            /// <summary>
            /// The clear is delayed 10 seconds and then skipped if the phase has moved above
            /// OnGround again.
            /// </summary>
            private static void _AuxilProcessAirborneTransition(FlightPhase oldPhase,
                FlightPhase newPhase)
            {
                if (newPhase == FlightPhase.OnGround)
                { Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(10), _DropGroupDictionary); }
            }
            private static void _DropGroupDictionary()
            {
                if (FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.OnGround)
                { Group.s_inhibitionInfoDict.Clear(); }
            }

            /// <summary>
            /// Any previous entry is removed first, so a group that is no longer inhibited leaves
            /// no saved state and Add cannot hit a duplicate key.
            /// </summary>
            private void _Inhibition_SaveForFutureInstances()
            {
                string basename = this.AirspaceBasename;
                Group.s_inhibitionInfoDict.Remove(basename);
                if (this.IsInhibited)
                { InhibitionState inhibitionInfo = new InhibitionState();
                    inhibitionInfo.Level = this.HighestInhibitionLevel;
                    inhibitionInfo.Expiry = this.InhibitionExpiration;

                    Group.s_inhibitionInfoDict.Add(basename, inhibitionInfo);
                 }
            }

            /// Apply the inhibition saved by the previous instance of the AirspaceAlert.Group, but only if it hasn't expired yet.
            private void _Inhibition_RestoreFromPreviousInstance()
            {
                string basename = this.AirspaceBasename;

                InhibitionState inhibitionInfo;
                if (Group.s_inhibitionInfoDict.TryGetValue(basename,
                    out inhibitionInfo))
                {
                    if (Time.ApplicationTime < inhibitionInfo.Expiry)
                    {
                        this._inhibitionExpiration
                            = inhibitionInfo.Expiry;

                        this.HighestInhibitionLevel =
                            inhibitionInfo.Level;

                        foreach (AirspaceAlert alert in this.MemberAlerts)
                        {
                            alert._inhibitionExpiration = inhibitionInfo.Expiry;
                            alert.HighestInhibitionLevel = inhibitionInfo.Level;
                        }
                    }
                    else
                    { Group.s_inhibitionInfoDict.Remove(basename); }
                }
            }

            /// <summary>
            /// Saving happens on each expiration change, before the base handling runs.
            /// </summary>
            protected override void OnInhibitionExpirationChanged()
            {
                this._Inhibition_SaveForFutureInstances();
                base.OnInhibitionExpirationChanged();
            }

            #endregion

            public struct AlertParameters
            {
                public Distance DistancePerUnit;
                public Time TimePerUnit;
            }
        }
        #endregion

        #region Mediator 
        /// <summary>
        /// The logic above modifies ActiveAlerts - this class supports the actual refreshing of ActiveAlerts
        /// based on the airspaces passed by the routing engine.
        /// </summary>
        public class GroupUpdater
            : AlertUpdater
        {
            private readonly GPS m_gps;
            private readonly RouteData_CurrentProjection m_routeData;
            private AirspaceAlert.Updater m_updater;

            public static AirspaceAlert.GroupUpdater Instance { get; private set; }

            public GroupUpdater(GPS gps, RouteData_CurrentProjection routeData)
                : base(AlertType.RestrictedAirspace)
            {
                Instance = this;
                this.m_gps = gps;
                this.m_routeData = routeData;
                this.m_updater = new AirspaceAlert.Updater(this, gps, routeData);
            }

            /// <summary>
            /// Groups are never created through the base path; they come from OnMemberAlertCreated.
            /// </summary>
            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            { throw new Exception("For an AirspaceAlert.Updater, you should be calling AirspaceAlert.Group.OnMemberAlertCreated instead: " + activeAlertItem); }

            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            { throw new Exception("For an AirspaceAlert.Updater, you should be calling AirspaceAlert.Group.OnMemberAlertUpdated instead: " + baseAlert); }

            #region whoops...  MEMBER alert
            /// <summary>
            /// Active groups are tried first, then inhibited ones, which are made active again when
            /// they accept the member; otherwise a new group is started and added as active.
            /// </summary>
            public void OnMemberAlertCreated(AirspaceAlert newAlert)
            {
                int j = 0;
                for (; j < this.ActiveAlerts.Count; ++j)
                {
                    AirspaceAlert.Group group = this.ActiveAlerts[j] as AirspaceAlert.Group;
                    bool success = group.ProcessNewAlert(newAlert);
                    if (success) return;
                }

                for (j = 0; j < this.InhibitedAlerts.Count; ++j)
                {
                    AirspaceAlert.Group group = this.InhibitedAlerts[j] as AirspaceAlert.Group;
                    bool success = group.ProcessNewAlert(newAlert);
                    if (success) { this.AddActiveAlert(group); return; }
                }

                AirspaceAlert.Group newGroup = new AirspaceAlert.Group(newAlert);
                this.AddActiveAlert(newGroup);
            }
            #endregion

            /// <summary>
            /// Members are refreshed first, so each group's severity is computed from up-to-date
            /// member severities.
            /// </summary>
            protected override void UpdateActiveAlerts()
            {
                this.m_updater.Update();

                foreach (Alert alert in this.ActiveAlerts)
                { alert.UpdateSeverity(); }
            }
        }

        /// <summary>
        /// Refreshes the individual member AirspaceAlerts from the airspaces along the current route projection.
        /// Newly created member alerts are handed to the GroupUpdater, which places them in an "AirspaceAlert.Group".
        /// </summary>
        public class Updater
            : AlertUpdater
        {
            private readonly GPS m_gps;
            private readonly RouteData_CurrentProjection m_routeData;
            public AirspaceAlert.GroupUpdater _parentUpdater;
            public Updater(AirspaceAlert.GroupUpdater parentUpdater,
                GPS gps, RouteData_CurrentProjection routeData)
                : base(AlertType.RestrictedAirspace)
            {
                this._parentUpdater = parentUpdater;
                this.m_gps = gps;
                this.m_routeData = routeData;
            }

            /// <summary>
            /// The context is the AlertParameters built in UpdateActiveAlerts; the new member is
            /// handed to the group updater before being returned for the base updater to track.
            /// </summary>
            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            {
                AirspaceEntry entry = activeAlertItem as AirspaceEntry;
                AirspaceAlert.AlertParameters parameters = (AirspaceAlert.AlertParameters)context;

                AirspaceAlert newAlert = new AirspaceAlert(entry, this.m_routeData, parameters);
                this._parentUpdater.OnMemberAlertCreated(newAlert);

                return newAlert;
            }

            /// <summary>
            /// The stored entry is replaced with the latest query result, then distance and ETA are
            /// recomputed and the owning group is notified so it can follow its main member.
            /// </summary>
            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            {
                (baseAlert as AirspaceAlert).AirspaceEntry = (AirspaceEntry)alertItem;
                AirspaceAlert al = baseAlert as AirspaceAlert;
                AirspaceAlert.AlertParameters parameters = (AirspaceAlert.AlertParameters)context;
                al.UpdateETA(parameters, this.m_routeData);
                if (al.GroupOwner != null)
                { al.GroupOwner.OnMemberUpdated(al); }
            }

            /// <summary>
            /// With a known ground speed and the time setting on, distance is hours times knots;
            /// e.g. 5 minutes at 120 knots gives 10 nautical miles. Otherwise the fixed
            /// nautical-mile setting is used.
            /// </summary>
            private Distance _GetAlertingDistance()
            {
                Distance retVal;
                if (this.m_gps.Speed != null && AppContext.AppSettings.UseTimeForAirspaceDistanceAlert)
                {
                    var span = AppContext.AppSettings.AirspaceAlertDistanceTime;
                    retVal = Distance.FromNauticalMiles(span.TotalHours
                        * this.m_gps.Speed.Value.Knots);
                }
                else
                { retVal = Distance.FromNauticalMiles(AppContext.AppSettings.AirspaceAlertDistanceNauticalMiles); }

                return retVal;
            }

            /// <summary>
            /// Each entry must pass four checks: an intersection within the horizon (with a terrain
            /// check for AGL limits), an altitude overlap for MSL limits, an active TFR, and the
            /// base ProcessAlertItem. Entries that pass create or refresh a member alert.
            /// </summary>
            protected override void UpdateActiveAlerts()
            {
                // if the airspace update loop itself is not listening, nothing to do
                if (FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.OnGround
                    || FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
                {
                    if (this.HasActiveAlerts)
                    {
                        foreach (Alert alert in this.ActiveAlerts)
                        { alert.OnStale(); }
                        this.ActiveAlerts.Clear();
                    }

                    return;
                }

                // The covered distance is the divisor for the alerting horizon, so a zero or
                // negative value stops the update.
                Distance coveredDist = this.m_routeData.DistanceCovered;

                if (coveredDist.Feet <= 0)
                { Log.Error("alert.routedata.DistCovered <= 0: somehow we're getting airspace alerts before getting route updates!"); 
                    return; }

                Altitude myAlt = AppContext.Map.AirplaneAltitude;

                int alertBufferFt = AppContext.AppSettings.AirspaceAlertAltititudeBufferFeet;
                // The band is the airplane altitude plus or minus the configured buffer; airspaces
                // are compared against this band, not the exact altitude.
                Altitude altitudeFloor = myAlt - Altitude.FromFeet(alertBufferFt);
                Altitude altitudeCeiling = myAlt + Altitude.FromFeet(alertBufferFt);

                Distance alertingDist = this._GetAlertingDistance();
                IntegerFloats.Scalar10 scaledDistance = new IntegerFloats.Scalar10();
                // The alerting distance as a fraction of the covered route, e.g. 10 NM out of 20
                // NM gives 0.5; the padding offset is then added and the result clamped to 0..1024
                // units.
                scaledDistance.Value = alertingDist.FeetDouble / coveredDist.Feet;

                int backwardPaddingNormOffset = this.m_routeData.BackwardPaddingNormalizedOffset._Units;
                scaledDistance._Units += backwardPaddingNormOffset;
                scaledDistance._Units = MathUtil.Clamp(scaledDistance._Units, 0, 1024);

                // Passed to every alert as context so _UpdateETA can turn normalized units into
                // distance and time.
                Time timePerUnit = this.m_routeData.TimePerDistanceUnit;
                Distance distPerUnit = this.m_routeData.DistancePerUnit;

                AirspaceAlert.AlertParameters updateParams = new AirspaceAlert.AlertParameters();
                updateParams.DistancePerUnit = distPerUnit;
                updateParams.TimePerUnit = timePerUnit;

                Lock.Execute(this.m_routeData.Airspaces.Lock, "", () =>
                {
                    foreach (AirspaceEntry entry in this.m_routeData.Airspaces.List)
                    {
                        bool isAnyAGL = entry.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL
                            || entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL;
                        bool isLowAGLAboveGround = entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL
                            && entry.LowAltitude.Feet >= 50;

                        bool markedIntersected = false;
                        // Reset each pass, so an entry with no qualifying intersection still
                        // starts from index 0.
                        entry.FirstIntersectionIndex = 0;

                        for (int j = 0; j < entry.Intersections.Count; ++j)
                        {
                            RouteData.AirspaceQuery.AirspaceEntry.IntersectionDistancePair foundIntersection
                                = entry.Intersections[j];

                            // An intersection counts when its exit is not behind the padding
                            // offset and it is either already entered or starts before the
                            // alerting horizon.
                            if (foundIntersection.NormalizedExitDistance._Units >= backwardPaddingNormOffset)
                            {
                                if (foundIntersection.NormalizedEntryDistance._Units <= backwardPaddingNormOffset)
                                { markedIntersected = true; }
                                else if (foundIntersection.NormalizedEntryDistance._Units < scaledDistance._Units)
                                { markedIntersected = true; }
                            }

                            if (markedIntersected)
                            {
                                if (isAnyAGL)
                                {
                                    // For AGL limits the terrain check may reject this
                                    // intersection, letting the loop try the next one, or move its
                                    // entry point forward.
                                    markedIntersected = this._FloatkluxlyCheckZ(entry, ref foundIntersection,
                                        scaledDistance, altitudeFloor, altitudeCeiling, isLowAGLAboveGround);
                                }

                                if (markedIntersected)
                                {
                                    // The pair is a struct copy, so the adjusted entry distance
                                    // must be written back to the list.
                                    entry.Intersections[j] = foundIntersection;
                                    entry.FirstIntersectionIndex = j;
                                    break;
                                }
                            }
                        }

                        if (markedIntersected == false)
                        { continue; }

                        // AGL entries already passed the terrain check; MSL entries must overlap
                        // the band between LowAltitude and MaxMSL.
                        bool withinAltitudes = isAnyAGL
                            || (altitudeFloor.Feet <= entry.MaxMSL.Feet && altitudeCeiling.Feet >= entry.LowAltitude.Feet);
                        if (withinAltitudes == false)
                        { continue; }

                        // do not alert for TFRs unless it is currently valid - no "stealth TFRs with future dates"
                        bool isActive = true;
                        if (entry.AirspaceType == AirspaceType.TFR)
                        {
                            Airspace.TFR tfr = entry.Airspace as Airspace.TFR;
                            if (tfr != null)
                            { isActive = tfr.IsActiveNow; }
                        }
                        if (isActive == false)
                        { continue; }

                        // Creates or updates the member alert through the base updater; null means
                        // the base chose not to alert.
                        AirspaceAlert activeAlert = this.ProcessAlertItem(entry, updateParams) as AirspaceAlert;
                        if (activeAlert == null) { continue; }   // no airspace alerting needed on this level

                        bool isAbove = false;
                        if (isAnyAGL == false)
                        {
                            // A plus or minus 100-foot band entirely above MaxMSL or below
                            // LowAltitude marks the airspace as above or below for the header
                            // text; AGL airspaces are never marked.
                            Altitude altMin100 = myAlt - Altitude.FromFeet(100);
                            Altitude altMax100 = myAlt + Altitude.FromFeet(100);
                            isAbove = altMin100.Feet > entry.MaxMSL.Feet || altMax100.Feet < entry.LowAltitude.Feet;
                        }
                        activeAlert.IsAboveOrBelow = isAbove;
                    }
                });
            }

            /// <summary>
            /// Maps the clamped entry and exit units to elevation samples with rounding; e.g. 200
            /// units with 99 as the last index gives (200 × 99 + 512) &gt;&gt; 10 = 19. Each sample
            /// is tested with the airspace limits set on its terrain height, and the first match
            /// moves the entry point forward. Returns false when the range is empty, an MSL limit
            /// misses the band, or no sample matches.
            /// </summary>
            private bool _FloatkluxlyCheckZ(AirspaceEntry entry, 
                ref RouteData.AirspaceQuery.AirspaceEntry.IntersectionDistancePair foundIntersection,
                IntegerFloats.Scalar10 coveredDist, Altitude altitudeFloor, Altitude altitudeCeiling,
                bool coveredTerrComp)
            {
                int maxElevationIndex = this.m_routeData.Elevations.MaxElevations.Length - 1;
                int backwardPadding = this.m_routeData.BackwardPaddingNormalizedOffset._Units;

                IntegerFloats.Scalar10 lastResortOffset = foundIntersection.NormalizedEntryDistance;
                // Both ends are kept between the padding offset and the alerting horizon passed in
                // as coveredDist.
                lastResortOffset._Units = MathUtil.Clamp(lastResortOffset._Units, backwardPadding, coveredDist._Units);

                IntegerFloats.Scalar10 lastResortOffsetExit = foundIntersection.NormalizedExitDistance;
                lastResortOffsetExit._Units = MathUtil.Clamp(lastResortOffsetExit._Units,
                    backwardPadding, coveredDist._Units);

                int firstIndex = (lastResortOffset._Units * maxElevationIndex + 512) >> 10;
                int lastIndex = (lastResortOffsetExit._Units * maxElevationIndex + 512) >> 10;
                if (firstIndex >= lastIndex)
                { return false; }
                bool isHighAGL = entry.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL;
                bool isLowAGL = entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL;
                if (isHighAGL == false && altitudeFloor.Feet > entry.MaxMSL.Feet)
                { return false; }
                if (isLowAGL == false && altitudeCeiling.Feet < entry.LowAltitude.Feet)
                { return false; }

                // A high AGL limit reaches the band floor where terrain is at least floor minus
                // the limit, and a low AGL limit stays under the band ceiling where terrain is at
                // most ceiling minus the limit; zero is used for an MSL limit, whose test is
                // skipped below.
                short airspaceMaxAlt = (short)(isHighAGL == false ? 0 : altitudeFloor.Feet - entry.HighAltitude.Feet);
                short airspaceLowAlt = (short)(isLowAGL == false ? 0 : altitudeCeiling.Feet - entry.LowAltitude.Feet);

                int indexOf = -1;
                for (int j = firstIndex; j <= lastIndex; j++)
                {
                    short currentTerrHeight = this.m_routeData.Elevations.MaxElevations[j];
                    if ((isHighAGL == false || currentTerrHeight >= airspaceMaxAlt)
                        && (isLowAGL == false || currentTerrHeight <= airspaceLowAlt))
                    { indexOf = j; break; }
                }
                if (indexOf < 0) { return false; }

                IntegerFloats.Scalar10 oneTickWorth = new IntegerFloats.Scalar10();
                // Units per sample scaled by 1024; e.g. entry 200, exit 400 and samples 10 to 30
                // give 10,240, and a match at sample 15 gives (5 × 10,240 + 512) >> 10 = 50, so
                // the entry moves to 250.
                oneTickWorth._Units = 1024 * (lastResortOffsetExit._Units - lastResortOffset._Units) / (lastIndex - firstIndex);
                int offset = ((indexOf - firstIndex) * oneTickWorth._Units + 512) >> 10;

                lastResortOffset._Units += offset;
                foundIntersection.NormalizedEntryDistance = lastResortOffset;

                return true;
            }
        }
        #endregion

        /// <summary>
        /// Distance and time per normalized unit of the current route projection, passed from
        /// Updater to every member alert.
        /// </summary>
        public struct AlertParameters
        {
            public Distance DistancePerUnit;
            public Time TimePerUnit;
        }
    }
}
