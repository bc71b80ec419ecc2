/*
 * Draws a vertical elevation profile as an instrument overlay on the map, redrawing it only when
 * something relevant has changed. InitializeControl sizes the control from Info.Size, builds or
 * reuses the VerticalProfile2 and registers the profile's cached bitmap as an overlay. Render then
 * draws into that profile's Surface. ShouldUpdate decides whether a redraw is due: it holds back
 * redraws by elapsed time unless the control is dirty, the course has turned, or the size or
 * selection has changed, and it records the state it compared against. Mouse presses mark the
 * control dirty and switch the border between a red and a black frame.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using lorriRo.Data;

namespace lorriRo.MapControls
{
    public class VerticalProfileControl : InstrumentControl
    {
        /// <summary>
        /// Holds the most recently initialized control, set at the start of InitializeControl.
        /// </summary>
        static VerticalProfileControl instance;

        VerticalProfile2 vp;

        ImageLayerManager.ImageLayer overlay;

        Angle reference;

        Angle lastReference = Angle.FromRadians(7);

        VerticalProfile2.SizeRatingType lastSize;

        Time lastRenderTime = Time.MinimumValue;

        bool lastIsSelected;

        bool lastIsMouseDown;

        public static VerticalProfileControl Instance
        {
            get { return VerticalProfileControl.instance; }
            private set { VerticalProfileControl.instance = value; }
        }

        public override int MaxSize
        {
            get { return VerticalProfile2.SizePresets.Length - 1; }
        }

        public override void InitializeControl()
        {
            Instance = this;

            this.MeasureRenderTime = true;

            // Clamping keeps Info.Size a valid index into SizePresets and a valid value for the
            // SizeRatingType cast below.
            Info.Size = MathUtil.Clamp(Info.Size, 0, MaxSize);

            this.Size = VerticalProfile2.SizePresets[Info.Size];

            const int timeoutMills = 1200;
            this.ForcedRefreshMills = timeoutMills;

            VerticalProfile2.SizeRatingType sizeRating = (VerticalProfile2.SizeRatingType)Info.Size;
            // When the existing profile already has this rating, both it and its overlay are kept
            // and only shown again.
            if (vp != null && vp.SizeRating == sizeRating)
            {
                this.ShowOverlays();
                return;
            }

            vp = new VerticalProfile2(RouteData.RouteType.CurrentProjection, this.Size, sizeRating, 0);
            vp.HighAltitudeLimit = Altitude.FromFeet(5000);

            AlphaBitmap vertical = vp.CachedBitmap;
            {
                vertical.TransparentColor = Color.FromArgb(255, 255, 255);
                vertical.UsesTransparentColor = false;
            }

            // The old overlay is removed from both the image manager and the Overlays list before
            // the new bitmap is added, so the replaced bitmap is not left registered.
            if (overlay != null)
            {
                Container.ImageManager.RemoveOverlay(overlay);
                Overlays.Remove(overlay);
            }

            this.overlay = AddOverlay("Vertical Profile" + Name, vertical, 255, this.Location.X, this.Location.Y);
        }

        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Renders only on a change from hidden to visible, so setting the same value again
                // does nothing.
                if (value != this.Visible)
                {
                    base.Visible = value;

                    if (value == true)
                        this.Render();
                }
            }
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            if (AppState.IsInstrumentConfigMode)
                return;

            // A click toggles the profile form: it closes the form if it is showing and opens it
            // otherwise.
            if (VerticalProfileForm.Current != null && VerticalProfileForm.Current.Visible)
                VerticalProfileForm.Current.Close();
            else
                AppServices.AppSettings.ShowVerticalProfileForm(AppState.MainForm);
        }

        private bool ShouldUpdate()
        {
            Time now = Time.ApplicationTime;
            Time dt = now - this.lastRenderTime;

            // A dirty control skips every check below and always renders.
            if (!this.IsDirty)
            {
                bool courseChanged = false;
                if (AppState.Gps.Course.HasValue)
                {
                    // The reference is refreshed only when GPS reports a course; otherwise
                    // courseChanged stays false.
                    this.reference = AppState.Gps.Course.Value;

                    Coordinate1 referenceAngle = Coordinate1.FromBaseUnits(this.lastReference.BaseUnits - this.reference.BaseUnits);
                    if (referenceAngle.BaseUnits < 0)
                        referenceAngle.BaseUnits = -referenceAngle.BaseUnits;

                    courseChanged = referenceAngle.BaseUnits >= 3932160;
                }

                if (!courseChanged && this.lastSize == this.vp.SizeRating && this.IsSelected == this.lastIsSelected)
                {
                    Time timeAvailable = this.vp.Overlay.Projection.TimeSpanCovered;
                    if (timeAvailable.IsValid)
                    {
                        if (timeAvailable.Milliseconds > 60000)
                        {
                            // The delay scales with the time covered per plot pixel, capped at
                            // 3000 ms; e.g. 120000 ms over a PlotWidth of 100 gives 2 * 1200 =
                            // 2400 ms.
                            int delayLimit = 2 * (int) (timeAvailable.Milliseconds / this.vp.PlotWidth);
                            if (delayLimit > 3000)
                                delayLimit = 3000;
                            if (dt.Milliseconds < delayLimit)
                                return false;
                        }
                    }

                    // This 1000 ms floor also applies when delayLimit is smaller; e.g. 120000 ms
                    // over a PlotWidth of 400 gives 600 ms, but redraws still wait 1000 ms.
                    if (dt.Milliseconds < 1000)
                        return false;
                }
            }

            // These values are saved only when a render is allowed, so the next call compares
            // against the last rendered state.
            this.lastIsSelected = this.IsSelected;
            this.lastRenderTime = now;
            this.lastSize = this.vp.SizeRating;
            this.lastReference = this.reference;

            return true;
        }

        public override void OnMouseDown(MapControl mapControl, int x, int y)
        {
            base.OnMouseDown(mapControl, x, y);
            this.IsDirty = true;
        }

        public override void OnMouseUp(MapControl mapControl, int x, int y)
        {
            base.OnMouseUp(mapControl, x, y);
            this.IsDirty = true;
        }

        public override bool Render()
        {
            if (AppState.MapEventRouter.DebugNoRender)
                return false;

            // ShouldUpdate sits on the left so it is always evaluated and its bookkeeping runs. A
            // change in mouse-down state forces a redraw so the border matches.
            if (this.ShouldUpdate() || lastIsMouseDown != this.IsMouseDown)
            {
                this.lastIsMouseDown = this.IsMouseDown;
                this.vp.Render(false, false);

                if (this.IsMouseDown)
                    this.vp.Surface.DrawRectangle((Pen)MapStyleCatalog.RedPen5, 0, 0, Size.Width - 1, Size.Height - 1);
                else
                    this.vp.Surface.DrawRectangle((Pen)MapStyleCatalog.BlackPen1, 0, 0, Size.Width - 1, Size.Height - 1);
            }

            // The selection rectangle is added on every call, even when the profile itself was not
            // redrawn.
            this.AddSelectionRectangle(this.vp.Surface);

            return true;
        }

        public override void GetInstrumentText(ref string text, ref string subText)
        {
        }

        #region Data relating to color, text, and other info about the readout.

        public override string InstrumentName
        {
            get
            {
                return "Elevation";
            }
        }

        public override string LabelText
        {
            get
            {
                return "";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return Constants.DoesElevationsDataExist;
            }
        }

        #endregion
    }
}
