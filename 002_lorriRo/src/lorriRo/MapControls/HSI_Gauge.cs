/*
 * Draws a horizontal situation indicator. A compass rose turns with the aircraft's course. While
 * the active flight plan has waypoints, the gauge also draws a turn needle, a course deviation
 * indicator and its label, and a course bar shifted by cross-track error, with a fixed green
 * aircraft symbol on top. OnInitialize must run first: it picks one of three size layouts, loads
 * the matching images and works out pivots from their dimensions. Each OnRender calls
 * UpdateHeading to retarget the animated rose rotation, places the turn needle from that rotation,
 * and calls SetHeading so the course parts turn by the route course plus the rose's current
 * rotation.
 */
using System;
using System.Drawing;
using lorriRo.Data;
using static lorriRo.Utilities;

namespace lorriRo.MapControls
{
    public partial class HSI_Gauge : BaseGauge
    {
        /// <summary>
        /// Backing field for Instance; the gauge is created on the first access to Instance and
        /// reused after that.
        /// </summary>
        public static HSI_Gauge s_Instance;

		/// <summary>
		/// Images loaded in OnInitialize; the size suffix selects the files, and their widths and
		/// heights set the pivot fields in s_Settings.
		/// </summary>
		AlphaBitmap m_Background, m_Label, m_CDI, m_GS;
		/// <summary>
		/// Animated rose rotation in radians; UpdateHeading sets its target and drawing reads its
		/// current value.
		/// </summary>
		AnalogValue m_Heading;
		/// <summary>
		/// Rotation shared by the CDI, label and course bar, recomputed by SetHeading on each frame
		/// that has a route.
		/// </summary>
		Angle m_TrueTrack;
		/// <summary>
		/// Reused for every line segment drawn in OnRender, so no point array is allocated per
		/// frame.
		/// </summary>
		Point[] m_Points = new Point[3];

	    ImageUtility.Color565 m_NeedleColor = ImageUtility.Color565.White;

	    /// <summary>
	    /// File-name suffixes indexed by Info.Size: 0 picks the _Small images, 1 the _Medium ones
	    /// and 2 the unsuffixed large ones.
	    /// </summary>
	    static string[] c_FontSizes = new[] { "_Small", "_Medium", "" };

	    public static HSI_Gauge Instance { get { if (s_Instance == null) s_Instance = new HSI_Gauge(); return s_Instance; } }
	    public override int MaxSize { get { return 2; } } //0=Small, 1=Medium, 2=Large

        public override bool CanChangeColor
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Pixel geometry for one gauge size; offsets and lengths come from the presets below,
        /// while centers and pivots are filled in by OnInitialize from image sizes.
        /// </summary>
        private struct GaugeLayout
        {
            public int CenterX, CenterY;
            public int TickTopOffset;
            public int LabelTopOffset;
            public int TickBottomOffset;
            public int TickInset;
            public int PivotOffset;
            public int DialSize;
            public int HeadingRoseX;
            public int HeadingRoseY;
            public int HeadingRoseLeft;
            public int CourseBarOffset;
            public int CourseBarSize;
            public int CourseBarX;
            public int CourseBarY;
            public int CourseBarCenterX;
            public int BearingOffset;
            public int BearingSize;
            public int BearingX;
            public int BearingY;
            public int BearingCenterX;
            public int CourseBarMaxShift;
            public double CourseBarScale;
            public double NeedleInnerLength;
            public double NeedleOuterLength;
        }

        /// <summary>
        /// Preset for size 2; its turn needle runs from 86 to 102 pixels out from the dial center.
        /// </summary>
        GaugeLayout s_Large = new GaugeLayout { 
            TickTopOffset = 70,
            LabelTopOffset = 25,
            TickBottomOffset = 85,
            TickInset = 10,
            PivotOffset = 30,
            DialSize = 210,
            CourseBarOffset = 50,
            CourseBarSize = 180,
            BearingOffset = 70,
            BearingSize = 140,
            CourseBarMaxShift = 55,
            NeedleInnerLength = 86,
            NeedleOuterLength = 102,
        };

        GaugeLayout s_Medium = new GaugeLayout { 
            TickTopOffset = 58,
            LabelTopOffset = 20,
            TickBottomOffset = 66,
            TickInset = 10,
            PivotOffset = 20,
            DialSize = 175,
            CourseBarOffset = 40,
            CourseBarSize = 150,
            BearingOffset = 60,
            BearingSize = 120,
            CourseBarMaxShift = 45,
            NeedleInnerLength = 70,
            NeedleOuterLength = 82,
        };

        GaugeLayout s_Small = new GaugeLayout { 
            TickTopOffset = 39,
            LabelTopOffset = 16,
            TickBottomOffset = 45,
            TickInset = 10,
            PivotOffset = 10,
            DialSize = 135,
            CourseBarOffset = 15,
            CourseBarSize = 125,
            BearingOffset = 35,
            BearingSize = 105,
            CourseBarMaxShift = 40,
            NeedleInnerLength = 53,
            NeedleOuterLength = 60,
        };

        /// <summary>
        /// Active layout; GaugeLayout is a struct, so choosing a preset copies it, and the derived
        /// fields written later never change s_Small, s_Medium or s_Large.
        /// </summary>
        GaugeLayout s_Settings;

        /// <summary>The gauge loads its own images in OnInitialize, so it has no back image.</summary>
        private HSI_Gauge() : base(null, InstrumentType.HSI)
        {
            m_Heading = AnalogValue.CreateAccelerated("HSI Heading", 0.42, 0.001);
        }

        protected override void OnInitialize()
        {
	        // InstrumentInfo is a reference type, so resetting the local copy resets Info itself,
	        // and sizes above 2 reach c_FontSizes and the layout choice as 0.
	        if (Info.Size > 2)
	        {
		        InstrumentInfo info = Info;
		        info.Size = 0;
	        }

            string str = c_FontSizes[Info.Size];

			if (Info.Size == 0)
				s_Settings = s_Small;
			else if (Info.Size == 1)
				s_Settings = s_Medium;
			else
				s_Settings = s_Large;

	        m_Background = new AlphaBitmap(Constants.ImagesDir + "HeadingIndicator" + str + ".png");
	        Size = new Size(m_Background.Width, m_Background.Height);
			m_CDI = new AlphaBitmap(Constants.ImagesDir + "CDI_Horizontal" + str + ".png");
			m_GS = new AlphaBitmap(Constants.ImagesDir + "CDI_Vertical" + str + ".png");
	        m_Label = new AlphaBitmap(Constants.ImagesDir + "HeadingLabel" + str + ".png");

			// Example: a 300-pixel-wide background gives CenterX (300-1)/2 = 149 and CenterY 150;
			// the other pivots are the middles of their images, and each Left or CenterX value is
			// the dial center minus that part's offset.
			s_Settings.CenterX = (Size.Width - 1) / 2;
            int center = s_Settings.CenterX + 1;
            s_Settings.CenterY = center;

			s_Settings.HeadingRoseX = (m_CDI.Width - 1) / 2;
			s_Settings.HeadingRoseY = (m_CDI.Height - 1) / 2;
            s_Settings.HeadingRoseLeft = center - s_Settings.PivotOffset;
            s_Settings.CourseBarX = (m_GS.Width - 1) / 2;
            s_Settings.CourseBarY = (m_GS.Height - 1) / 2;
            s_Settings.CourseBarCenterX = center - s_Settings.CourseBarOffset;
            s_Settings.BearingX = (m_Label.Width - 1) / 2;
            s_Settings.BearingY = (m_Label.Height - 1) / 2;
            s_Settings.BearingCenterX = center - s_Settings.BearingOffset;

	        // Pixels of course-bar shift per nautical mile: for the large layout 55 * 0.4 = 22, so
	        // the bar reaches its 55-pixel limit at 2.5 NM, and every size hits its limit at 2.5
	        // NM because the scale is a fixed fraction of the limit.
	        s_Settings.CourseBarScale = s_Settings.CourseBarMaxShift * 0.4;
        }

        /// <summary>
        /// Combines the current leg course with the rose's current rotation so the CDI parts turn
        /// together with the rose.
        /// </summary>
        void SetHeading()
        {
            FlightData data = AppContext.FlightInfo;
            data.EnsureUpdated();

            // Stays at -1 degrees when flight data or the leg course is not valid.
            Angle trueTrack = Angle.FromDegrees(-1);
            if (AppContext.FlightInfo.DataValid)
            {
                if (AppContext.FlightInfo.CurrentRouteLineCourse.IsValid)
                {
                    trueTrack = AppContext.FlightInfo.CurrentRouteLineCourse;
                    // When backtracking, the leg is flown the other way, so the course is turned
                    // by 180 degrees.
                    if (AppContext.FlightInfo.AreWeBacktracking)
                        trueTrack.Degrees += 180;

                    if (AppContext.AppSettings.MagneticBearings)
                        trueTrack = Utilities.Geo.ConvertTrueToMagnetic(trueTrack, AppContext.StateStore.CurrentLocation);
                }
            }

            // The rose rotation is near minus the aircraft course, so the sum places the CDI at
            // the leg course relative to the aircraft's course.
            m_TrueTrack = trueTrack + Angle.FromRadians(m_Heading.CurrentValue);
        }

        /// <summary>
        /// Aims the rose's rotation at minus the current course (magnetic when bearings are shown
        /// magnetic), taking the whole turn nearest the rose's present rotation, so the rose never
        /// swings the long way round through north.
        /// </summary>
        void UpdateHeading()
        {
            Angle course = AppContext.StateStore.CurrentCourse;
            if (AppContext.AppSettings.MagneticBearings)
                course = Utilities.Geo.ConvertTrueToMagnetic(course, AppContext.StateStore.CurrentLocation);
            double target = -course.InRadians();
            // Example: rotation 6.2 rad and course 10 degrees give target -0.1745; (6.2 + 0.1745)
            // / 6.2832 rounds to 1, so the target becomes 6.1087, a 0.09 rad move instead of
            // almost a full turn.
            target += Math.Round((m_Heading.CurrentValue - target) / (2 * Math.PI)) * 2 * Math.PI;
            m_Heading.TargetValue = target;
        }

		/// <summary>
		/// Draws back to front: the rose, then the white marks, then the route parts, and last the
		/// green aircraft symbol so it stays on top.
		/// </summary>
		protected override void OnRender()
		{
            // Retargeting comes before any drawing, so the rotation read below and in SetHeading
            // belongs to this frame.
            UpdateHeading();

            // How far the animated rose still lags its target; adding it to the turn needle keeps
            // the needle in step with the rose while the rose catches up.
            Angle headingDelta = Angle.FromRadians(m_Heading.CurrentValue - m_Heading.TargetValue);
            int xc = Location.X + s_Settings.CenterY, yc = Location.Y + s_Settings.CenterY;
            Point p = new Point();

            //Background rotation
            RotateImage(m_Background,
                m_Heading.CurrentValue,
                ScreenPixels, s_Settings.CenterX, s_Settings.CenterX,
                s_Settings.CenterY, s_Settings.CenterY,
                Location.X, Location.Y, 300, 300);

            // White index line above the center, running from TickTopOffset to TickTopOffset plus
            // LabelTopOffset pixels up.
            p.X = xc + 1;
            p.Y = yc - s_Settings.TickTopOffset;
            m_Points[0] = p;
            p.Y -= s_Settings.LabelTopOffset;
            m_Points[1] = p;
            ImageUtility.DrawLines(ScreenPixels, ImageUtility.Color565.White, m_Points, 3, false);

            // White mark below the center, TickInset pixels long.
            p.X = xc;
            p.Y = yc + s_Settings.TickBottomOffset;
            m_Points[0] = p;
            p.Y += s_Settings.TickInset;
            m_Points[1] = p;
            ImageUtility.DrawLines(ScreenPixels, ImageUtility.Color565.White, m_Points, 3, false);

            // Everything in this block needs the active route, so with no waypoints only the rose,
            // the marks and the aircraft symbol are drawn.
            if (AppContext.ActiveFlightPlan.Route.Count > 0)
            {
                if (AppContext.FlightInfo.Turn.IsValid)
                {
                    // The needle angle is minus the turn value plus the rose lag; sine and cosine
                    // place the segment between NeedleInnerLength and NeedleOuterLength from
                    // center, and y is subtracted because screen y grows downward.
                    Angle heading = Angle.FromDegrees( -AppContext.FlightInfo.Turn.Degrees );
                    heading.BaseUnits += headingDelta.BaseUnits;

                    double dx = heading.SinOf();
                    double dy = heading.CosOf();

                    p.X = xc + 1 + (int)(s_Settings.NeedleInnerLength * dx);
                    p.Y = yc - (int)(s_Settings.NeedleInnerLength * dy);
                    m_Points[0] = p;
                    p.X = xc + 1 + (int)(s_Settings.NeedleOuterLength * dx);
                    p.Y = yc - (int)(s_Settings.NeedleOuterLength * dy);
                    m_Points[1] = p;

                    ImageUtility.DrawLines(ScreenPixels, m_NeedleColor, m_Points, 3, false);
                }

                // Called after UpdateHeading and only when a route exists, so m_TrueTrack is
                // current for the three rotations below.
                SetHeading();

                //CDI
                RotateImage(m_CDI,
                    m_TrueTrack.InRadians(),
                    ScreenPixels, s_Settings.HeadingRoseX, s_Settings.HeadingRoseY, s_Settings.HeadingRoseLeft, s_Settings.HeadingRoseLeft,
                    Location.X + s_Settings.PivotOffset, Location.Y + s_Settings.PivotOffset,
                    s_Settings.DialSize, s_Settings.DialSize);

                RotateImage(m_Label,
                    m_TrueTrack.InRadians(),
                    ScreenPixels, s_Settings.BearingX, s_Settings.BearingY, s_Settings.BearingCenterX, s_Settings.BearingCenterX,
                    Location.X + s_Settings.BearingOffset, Location.Y + s_Settings.BearingOffset,
                    s_Settings.BearingSize, s_Settings.BearingSize);

		        Distance distance = AppContext.FlightInfo.CrossTrackError;
		        // A missing cross-track error counts as zero, which centers the course bar.
		        if ( distance.IsNull) distance = Distance.Zero;

		        // Example with the large layout: 1.5 NM gives round(22 * 1.5) = 33 pixels, while 4
		        // NM gives 88, which the next line clamps to 55.
		        int gpos = (int)Math.Round(s_Settings.CourseBarScale * distance.InNauticalMiles);

		        gpos = MathUtil.Clamp(gpos, -s_Settings.CourseBarMaxShift, s_Settings.CourseBarMaxShift);

                // The cross-track shift moves the image's horizontal pivot, so the bar slides
                // sideways inside the rotated image.
                RotateImage(m_GS,
                    m_TrueTrack.InRadians(),
                    ScreenPixels, 4 + gpos, s_Settings.CourseBarY, s_Settings.CourseBarCenterX, s_Settings.CourseBarCenterX,
                    Location.X + s_Settings.CourseBarOffset, Location.Y + s_Settings.CourseBarOffset,
                    s_Settings.CourseBarSize, s_Settings.CourseBarSize);
            }

            // Green aircraft symbol: a 40-pixel fuselage from 27 below to 13 above center, a
            // 42-pixel wing across the center and an 18-pixel tail 24 below.
            p.X = xc + 1;
            p.Y = yc + 27;
            m_Points[0] = p;
            p.Y -= 40;
            m_Points[1] = p;
            ImageUtility.DrawLines(ScreenPixels, ImageUtility.Color565.BrightGreen, m_Points, 3, false);

            p.Y = yc + 1;
            p.X = xc - 21;
            m_Points[0] = p;
            p.X += 42;
            m_Points[1] = p;
            ImageUtility.DrawLines(ScreenPixels, ImageUtility.Color565.BrightGreen, m_Points, 3, false);

			p.Y = yc + 24;
			p.X = xc - 9;
			m_Points[0] = p;
			p.X += 18;
			m_Points[1] = p;
			ImageUtility.DrawLines(ScreenPixels, ImageUtility.Color565.BrightGreen, m_Points, 3, false);
		}
	}
}
