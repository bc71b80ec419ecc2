/*
 * Shows a traffic alert as a clock-hour bearing plus a distance, using the last selected report
 * when there is one and otherwise the report the radar ranks worst. GetInstrumentText stores that
 * report and a flicker flag in fields. _IsFlickering then reads the flag, and OnClick reads the
 * report, so both reflect the most recent text update. Clicking toggles the radar and records the
 * report as the selection, which later text updates prefer.
 */
namespace lorriRo.MapControls
{
    using lorriRo.Adsb;
    using lorriRo.Adsb.Messages;
    using lorriRo.Alerting;
    using System;
    using System.Collections.Generic;

    public class TrafficStatusInstrument : InstrumentControl
    {
        private TrafficReport worstReport;
        private bool flickering;

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            this.worstReport = (TrafficRadar.Instance != null) ? TrafficRadar.Instance.GetWorstReport() : null;
            TrafficReport lastSelectedReport = TrafficReport.LastSelectedReport;
            if (lastSelectedReport != null)
            {
                this.worstReport = lastSelectedReport;
            }
            // A report whose severity is at or below None, or that lies farther than 154000 feet,
            // shows the fallback text instead. For example, a report at 160000 feet clears the
            // stored report and stops flicker. subText is left untouched in this case.
            if ((this.worstReport == null) || (this.worstReport.AlertSeverity <= AlertSeverity.None) || (this.worstReport.Distance.Feet > 154000))
            {
                this.worstReport = null;
                this.flickering = false;
                text = StringTable.Lookup(55245);
                return;
            }
            // Flickers only when severity is 2 or higher and the shared alert has not been
            // acknowledged.
            this.flickering = (((byte) this.worstReport.AlertSeverity) >= 2) && !TrafficAlert.Updater.AlertInstance.IsAcknowledged;
            text = this.worstReport.RelativeCourse.ToClockHour(false) + StringTable.Lookup(52422) + this.worstReport.Distance.ToStringNM(0, false);
            subText = StringTable.Lookup(10141);
        }

        protected override bool _IsFlickering() => 
            this.flickering || (AppState.IsInstrumentConfigMode && (InstrumentControl.SelectedInstrument == TrafficRadar.Instance));

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            // Passes the report stored by the last text update, which is null if that update found
            // nothing to show.
            TrafficRadar.Instance.SetVisibility(StringTable.Lookup(253121), !TrafficRadar.Instance.IsVisibleNow, this.worstReport, false);
            if (TrafficRadar.Instance.IsVisibleNow)
            {
                TrafficReport.LastSelectedReport = this.worstReport;
            }
            this.IsDirty = true;
            AppState.MapEventRouter.Refresh();
        }

        public override string InstrumentName =>
            StringTable.Lookup(253138);

        public override string LabelText =>
            StringTable.Lookup(169056);

        public override bool IsRelevant =>
            (TrafficRadar.Instance != null) && !TrafficRadar.Instance.IsAlwaysVisible;

        public override bool IsVisibleInConfigMode =>
            (TrafficRadar.Instance != null) && !TrafficRadar.Instance.IsAlwaysVisible;

        public override void InitializeControl()
        {
            // The options action shows a message and then selects the radar as the instrument.
            this.ShowOptions = tryme =>
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(253729), StringTable.Lookup(253822), iMessageBox.Buttons.OK);
                InstrumentControl.SelectedInstrument = TrafficRadar.Instance;
            };
            base.InitializeControl();
        }

        public override InstrumentControl Owner
        {
            get
            {
                // Without a radar instance, this instrument is its own owner.
                InstrumentControl instance = TrafficRadar.Instance;
                if (instance == null)
                {
                    instance = this;
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns false and keeps this instrument when any entry is a radar. Otherwise it removes
        /// its own info from the list and returns true.
        /// </summary>
        public override bool OnSetupComplete(List<InstrumentInfo> instrumentInfos)
        {
            using (List<InstrumentInfo>.Enumerator enumerator = instrumentInfos.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    if (enumerator.Current.Type == InstrumentType.TrafficRadar)
                    {
                        return false;
                    }
                }
            }
            instrumentInfos.Remove(base.Info);
            return true;
        }
    }
}
