/*
 * Shows a dialog that lists the obstructions found at one map coordinate, tallest first, with a
 * summary line and a set of detail rows for each. ShowForCoordinate builds the dialog and sets the
 * coordinate before showing it. OnBeforeShow then queries the obstruction layer, measures each
 * hit's distance from the current map GPS location and renders the result into the content panel
 * through AddTextLine and CreateItem. If the dialog closes with Yes, the caller pans to the
 * coordinate through the app settings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Color = System.Drawing.Color;

namespace lorriRo {

	internal class ObstructionDialog : InfoFormBase {

        protected PushButton ControlsPanel;
        protected PushButton SecondaryControls;

        /// <summary>
        /// Holds the most recently created dialog; each call to ShowForCoordinate replaces it.
        /// </summary>
        private static ObstructionDialog CurrentDialog;

        private Coordinate _SelectedCoordinate;
		private DateTime _LastRefresh;
        /// <summary>
        /// The coordinate is assigned before ShowDialog so it is already in place when OnBeforeShow
        /// queries obstructions at it. Any result other than Yes returns without moving the map.
        /// </summary>
        public static void ShowForCoordinate(IForm form, Coordinate location) {

            ObstructionDialog.CurrentDialog = new ObstructionDialog(form);
            ObstructionDialog.CurrentDialog.SelectedCoordinate = location;

            if (ObstructionDialog.CurrentDialog.ShowDialog() != iDialogResult.Yes) return;

            AppServices.AppSettings.ShowLocation(location, null, false);

        }

        /// <summary>
        /// Passes false to the base constructor and then builds the layout at once, so the caption
        /// and content panel exist before OnBeforeShow writes into them.
        /// </summary>
        public ObstructionDialog(IForm form) : base(form, false) {
            InitializeComponents();
        }//New

        public Coordinate SelectedCoordinate {
            get {
                return this._SelectedCoordinate;
            }
            private set {
                this._SelectedCoordinate = value;
            }
        }


        /// <summary>
        /// Does nothing, so no controls are built; callers using it must call InitializeComponents
        /// themselves.
        /// </summary>
        protected ObstructionDialog() {
		}


        /// <summary>
        /// Lays out the caption, the content panel and one highlighted button. In landscape the
        /// content panel is 768 + ExtraWidth wide and the buttons sit to its right. Otherwise
        /// buttons are 120 by 65 and the panel takes the rest, so a 800-pixel-wide screen gives 800
        /// - 130 = 670.
        /// </summary>
        protected override void InitializeComponents() {

            bool bIsCompactLayout = Constants.IsCompactLayout;
            bool bIsPortraitMode = bIsCompactLayout && Constants.IsPortraitMode;

            this.ClearContent();

            if (Constants.IsCompactLayout)
                this.ButtonHeight = 42;

            bool bIsLandscapeMode = Constants.IsLandscapeMode;
            int iWidth = bIsLandscapeMode
                ? 768 + Constants.ExtraWidth
                : Constants.Width
            ;

            this.ButtonWidth = bIsLandscapeMode ? Constants.Width - iWidth - 50 : 150;
            if (!bIsLandscapeMode) {
                this.ButtonWidth = 120;
                this.ButtonHeight = 65;
                iWidth = Constants.Width - (ButtonWidth + 10);
            }

            this.Caption = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(167556), new Rectangle(0, 1, Width, 46), 5, FontScaling.Font16Bold, ColorPalette.White, (iColor)iColors.Black));

            // Landscape fills from just below the caption; other layouts reserve 129 pixels below,
            // reduced by 20 in portrait so the panel is taller.
            var iHeight = Height - (bIsLandscapeMode ? Caption.Bottom + 5 : 129);
            if (bIsPortraitMode)
                iHeight += 20;
            this.ContentPanel = new ContentPanel2(this, 0, 50, iWidth, iHeight);

            // In landscape the first button goes at the bottom edge: with Height 480 and
            // ButtonHeight 42 this gives 480 - 10 - 52 = 418. Otherwise buttons start 8 pixels
            // below the content panel.
            int iTop = bIsLandscapeMode ? Height - 10 - (ButtonHeight + 10) : ContentPanel.Bottom + 8;
            int iLeft = bIsLandscapeMode ? iWidth + 5 : 45;

            if (bIsPortraitMode) {
                iLeft = 10;
                this.ButtonWidth = 160;
                this.ButtonHeight += 2;
            }

            int iLblTop = 0;
            // CreateButton advances iLeft/iTop through AdvancePosition, so they are passed by ref.
            this.OkButton = CreateButton(StringTable.Lookup(59037), ref iLeft, ref iTop, ref iLblTop, new Action<ControlBase, Point>(this.OnItemSelected));
            this.OkButton.Highlighted = true;
            ControlBase.EqualizeFontSizes(new ControlBase[] { this.ControlsPanel, this.OkButton });

            base.InitializeComponents();
        }


        /// <summary>
        /// Landscape stacks buttons downward; other layouts step right. The gap is 10 for widths
        /// under 120 and 25 otherwise, so a 120-wide button at left 45 puts the next one at 190.
        /// </summary>
        protected override void AdvancePosition(ref int iLeft, ref int iTop, ref int iLblTop) {

            bool bIsLandscapeMode = Constants.IsLandscapeMode;

            if (bIsLandscapeMode)
                iTop += ButtonHeight + 10;
            else if (ButtonWidth < 120)
                iLeft += ButtonWidth + 10;
            else
                iLeft += ButtonWidth + 25;
        }


        protected void OnConfirmClicked(ControlBase sender, Point location) {

            this.DialogResult = iDialogResult.Yes;
            this.Close();
        }

        protected void OnCancelClicked(ControlBase sender, Point location) {
        }


        /// <summary>
        /// Rebuilds the content each time the dialog is about to show. An empty result writes one
        /// line containing the coordinate in DMS form and returns before anything is drawn.
        /// </summary>
        protected override void OnBeforeShow() {

            DateTime now = Time.UtcNow;
            this._LastRefresh = now;

            Coordinate gpsLocation = AppState.Map.CurrentMap.MapInfo.GpsLocation;

            List<Obstruction> list = Obstruction.Layer.FindObstructionsAtMapLocation(this.SelectedCoordinate);

            this.Caption.Text = string.Concat(StringTable.Lookup(163545), list.Count, StringTable.Lookup(162094));

            if (list.Count == 0) {
                AddTextLine(StringTable.Lookup(162102) + this.SelectedCoordinate.ToDmsString() + StringTable.Lookup(36853));
                return;
            }

            // The key is 40000 minus the maximum MSL height in feet, so taller obstructions get
            // smaller keys and come first: 1200 ft gives 38800, which sorts ahead of 500 ft at
            // 39500.
            SortedList<int, ObstructionEntry> sortedList = new SortedList<int, ObstructionEntry>(list.Count);
            foreach (Obstruction obsLoop in list) {
                Distance distanceTo = Coordinate.FindDistanceTo(gpsLocation, obsLoop.Location);

                int key = 40000 - obsLoop.MSL_Max._Feet;

                // When a key is taken, the entry moves to the next unused larger key, so
                // duplicates are kept and sort after the one already there.
                while (sortedList.ContainsKey(key)) {
                    key++;
                }

                ObstructionEntry obstructionDetail = new ObstructionEntry {
                    Obstruction = obsLoop,
                    Distance = distanceTo
                };

                sortedList.Add(key, obstructionDetail);
            }

            // The graphics object from BeginDraw is disposed in the finally block even if building
            // a row throws.
            Graphics graphics = this.ContentPanel.BeginDraw();
            try {
                int obstructionNumber = 0;
                foreach (ObstructionEntry value in sortedList.Values) {
                    obstructionNumber++;
                    Obstruction obs = value.Obstruction;
                    bool hasAltitudeError = obs.HasAltitudeError;
                    // When the altitude has an error, the summary line shows the maximum AGL
                    // instead of the nominal value.
                    Altitude shownAgl = hasAltitudeError ? obs.AGL_Max : obs.AGL;
                    double distanceNm = value.Distance.InNauticalMiles;
                    string format = StringTable.Lookup(28413);

                    // Chooses one of three number formats for the distance: under 2 nm, 2 up to 20
                    // nm, and 20 nm or more.
                    if (distanceNm >= 2) {
                        if (distanceNm >= 20)
                            format = StringTable.Lookup(38031);
                        else
                            format = StringTable.Lookup(45384);
                    }

                    // Entries are numbered only when more than one obstruction was found.
                    string text = list.Count > 1 ? string.Concat(StringTable.Lookup(36769), obstructionNumber, StringTable.Lookup(36771)) : "";

                    string sMsg = string.Concat(new object[] {
                        text,
                        obs.Type.DisplayName,
                        StringTable.Lookup(36245),
                        obs.MSL_Max.Feet,
                        StringTable.Lookup(102962),
                        shownAgl.Feet,
                        StringTable.Lookup(102954),
                        distanceNm.ToString(format),
                        StringTable.Lookup(162071)
                    });
                    AddTextLine(sMsg);

                    CreateItem(StringTable.Lookup(60998), obs.Type.DisplayName);

                    bool isAltitudeUnknown = obs.IsAltitudeErrorUknown;

                    // With an altitude error, the AGL and MSL rows show the nominal value followed
                    // by the min-to-max range. The extra suffix is added only when the error is
                    // flagged unknown.
                    if (hasAltitudeError) {
                        string unknownSuffix = isAltitudeUnknown ? StringTable.Lookup(53466) : "";
                        string aglText = string.Concat(new object[] { obs.AGL, StringTable.Lookup(45483), unknownSuffix, StringTable.Lookup(162145), obs.AGL_Min.Feet, StringTable.Lookup(52129), obs.AGL_Max, StringTable.Lookup(36248) });
                        CreateItem(StringTable.Lookup(46308), aglText);
                        string mslText = string.Concat(new object[] { obs.MSL, StringTable.Lookup(162153), obs.MSL_Min.Feet, StringTable.Lookup(52129), obs.MSL_Max, StringTable.Lookup(36248) });
                        CreateItem(StringTable.Lookup(46312), mslText);
                    } else {
                        CreateItem(StringTable.Lookup(46308), shownAgl.ToString());
                        string mslLabel = StringTable.Lookup(46312);
                        string mslMaxText = obs.MSL_Max.ToString();
                        CreateItem(mslLabel, mslMaxText);
                    }

                    string locationLabel = StringTable.Lookup(162164);
                    CreateItem(locationLabel, distanceNm.ToString(format) + StringTable.Lookup(162173) + obs.Location.ToDmsString());

                    string lightingLabel = StringTable.Lookup(177536);
                    Obstruction.LightingType lighting = obs.Lighting;
                    CreateItem(lightingLabel, lighting.DisplayName);

                    string markingLabel = StringTable.Lookup(162115);
                    Obstruction.MarkingType marking = obs.Marking;
                    CreateItem(markingLabel, marking.DisplayName);

                    // The quantity row is added only for counts above one.
                    if (obs.Quantity <= 1) {
                        continue;
                    }

                    string quantityLabel = StringTable.Lookup(162123);
                    int quantity = obs.Quantity;
                    CreateItem(quantityLabel, quantity.ToString());
                }

            } finally {
                if (graphics != null) graphics.Dispose();
            } //try-finally

        }

        public void AddTextLine(string sMsg) {
            this.AddTextBlock(sMsg, InfoFormBase.HeaderBackgroundBrush, InfoFormBase.HeaderTextColor);
        }

        public void AddStyledTextLine(string sMsg, ThemeBrush specifiedTextColor) {
            this.AddTextBlock(sMsg, specifiedTextColor, InfoFormBase.HeaderTextColor);
        }

        /// <summary>
        /// The block height is the wrapped text height at the content panel width, but never less
        /// than ScaledPadding, so an empty string still takes up space.
        /// </summary>
        public void AddTextBlock(string sMsg, ThemeBrush specifiedTextColor, iColor warningTextColor) {
            Size strSize = this.ButtonStyle.MeasureWrapped(sMsg, this.ContentPanel.Width);

            int height = Math.Max(strSize.Height, base.ScaledPadding);

            // Each block is placed one pixel below the value returned by ControlBase.LastBottom and spans
            // the full width of the content panel.
            Rectangle bounds = new Rectangle(0, ControlBase.LastBottom + 1, this.ContentPanel.Width, height);

            this.ResolveElement(new LabelLayer(sMsg, bounds, 0, this.HintStyle, specifiedTextColor, warningTextColor));
        }

        /// <summary>
        /// Pairs an obstruction with its distance from the GPS location so the sorted list keeps
        /// both together.
        /// </summary>
        private struct ObstructionEntry {
            public Obstruction Obstruction;
            public Distance Distance;
        }
    }
}
