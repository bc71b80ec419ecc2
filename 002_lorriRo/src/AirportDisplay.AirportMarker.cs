/*
 * Builds one selectable row inside AirportDisplay for a nav-database search result, which may be
 * an airport or some other point, and handles clicks on the row's parts. The constructor calls
 * BuildMarkerUi to look up the airport header, lay out the icon, marker, map and fly-direct
 * buttons and the labels, and pick the row's background. The click handlers share IsActive: on
 * most parts the first click only activates the row, and later clicks open airport info or a
 * weather briefing, or move the AirportDisplay view. DrawMarker repaints the bearing marker and
 * tints it by whether the target looks reachable in a glide. It uses wind drift cached per
 * altitude in AirportDisplay's static coordinateCache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.Data;

internal partial class AirportDisplay :
    FormBase,
    IDisposable,
    lorriRo.IForm,
    IAirportView
{
    public partial class AirportMarker :
        ControlBase
    {
        private LabelLayer blankLabel;
        private LabelLayer chartsButton;
        private LabelLayer bottomLabel;
        private OverlayLayer directButton;
        private ShadedPaintLayer iconButton;
        public WindBarbLayer MapLayer;
        private static BitmapFont titleStyle;
        private static BitmapFont subtitleStyle;
        public static ThemedPen SelectedLine;
        public static ThemedPen DefaultLine;
        private static ThemeBrush[] gradientBrushes;
        public static iColor BackgroundColor;
        public static ThemeBrush HighlightFill;
        public static ThemeBrush ShadowFill;
        public static iColor FrameColor;
        /// <summary>
        /// Holds the zoom value the row was built with.
        /// </summary>
        private int detailHeight;
        private lorriRo.NavDB.GeoSearchable m_entry;
        internal lorriRo.Airport.Header ActiveHeader;
        internal AirportCriteria airportData;
        public bool IsAirportType;
        public bool IsVisible;
        public static int MarkerSize;
        private PushButton titleBox;
        /// <summary>
        /// Application time after which DrawMarker may recompute distance and bearing, so the
        /// recomputation runs at most about once a second.
        /// </summary>
        private Time nextRefresh;
        private static ThemedPen defaultPen;
        private static ThemedPen hoverLine;
        private static ThemedPen outlinePen;
        private static ThemedPen outlineLine;
        private static ThemedPen alternatePen;
        private static AirportMarker activeInstance;

        /// <summary>
        /// Creates the shared pens, brushes and fonts once for every marker. Each iColor is built
        /// from a pair of palette colours.
        /// </summary>
        static AirportMarker() {
            SelectedLine = new ThemedPen( new iColor( iColors.Blue_Dark, iColors.Blue_Darker ), 5f );
            DefaultLine = new ThemedPen( new iColor( iColors.Black, iColors.Gray ) );
            // Two greyscale brushes. BuildMarkerUi picks between them by zoom, so that
            // neighbouring rows get different backgrounds.
            gradientBrushes = new ThemeBrush[]
            {
                ThemeBrush.GetOrCreateFromIColor( iColor.FromGreyscale( 232, 27 ) ),
                ThemeBrush.GetOrCreateFromIColor( iColor.FromGreyscale( 212, 12 ) )
            };
            BackgroundColor = new iColor( iColors.White, iColors.Gray_Light );
            HighlightFill = ThemeBrush.GetOrCreateFromIColor( new iColor( iColors.Yellow_VeryPale, iColors.Blue_Darkest ) );
            ShadowFill = ColorPalette.GrayDark;
            FrameColor = new iColor( iColors.White, iColors.Gray_Lighter2 );
            MarkerSize = 80;
            defaultPen = new ThemedPen( new iColor( iColors.Gray_Lighter3, iColors.Gray_Light ), 3f );
            hoverLine = new ThemedPen( new iColor( iColors.Gray_Lighter3, iColors.Gray_Light ), 2f );
            outlinePen = new ThemedPen( new iColor( iColors.Blue_Dark, iColors.Blue_Darker ), 6f );
            outlineLine = new ThemedPen( new iColor( iColors.Purple, iColors.Purple_Dark2 ), 3f );
            alternatePen = new ThemedPen( new iColor( iColors.Blue_Dark, iColors.Blue_Darker ), 3f );
            activeInstance = null;
            titleStyle = FontScaling.Font13Regular;
            subtitleStyle = FontScaling.Font13Bold;
        }
        public lorriRo.NavDB.GeoSearchable Target {
            get {
                return m_entry;
            }
            private set {
                m_entry = value;
            }
        }
        protected AirportMarker(
          lorriRo.NavDB.GeoSearchable thisEntry,
          int zoom
        ) {
            Target = thisEntry;
            detailHeight = zoom;
            IsSelectable = true;
            // The row counts as an airport only when ObjectType equals this looked-up string. The
            // flag decides which icon is drawn, whether a header lookup happens, and how
            // fly-direct behaves.
            IsAirportType = Target.ObjectType == StringTable.Lookup( 6220 );
            // If the airport lookup fails, BuildMarkerUi returns false before any layout, so
            // IsVisible is false and the row has no child controls.
            IsVisible = BuildMarkerUi( zoom );
        }
        private bool BuildMarkerUi(
          int zoom
        ) {
            // This click handler is attached before the early return below, so it is in place even
            // on a row whose layout was skipped.
            base.Click += UpdateVisibility;

            if ( IsAirportType ) {
                ActiveHeader = lorriRo.NavDB.Find.AirportByCode( Target.ObjectCode );
                // An airport code with no header in the database ends the build here, and nothing
                // gets laid out.
                if ( ActiveHeader.IsNull )
                    return false;
            }

            // With MarkerSize 80, the button is 74 tall, which leaves a small margin inside the
            // row.
            var buttonHeight = MarkerSize - 6;
            Initialize( null, null, new Rectangle( 1, 1, 380, MarkerSize ), null, null );
            var left = 4;
            var top = 4;
            var buttonRect = new Rectangle( left, top, 56, buttonHeight );
            // The same button area gets a different paint callback for airports and for other
            // points. Both are clickable, but they start disabled.
            if ( IsAirportType )
                directButton = this.AddControl( new OverlayLayer( buttonRect, PushButton.BackgroundBrush, new Action<ControlBase, Graphics, Bitmap, Point>( DrawAirportIcon ) ) );
            else
                directButton = this.AddControl( new OverlayLayer( buttonRect, PushButton.BackgroundBrush, new Action<ControlBase, Graphics, Bitmap, Point>( DrawNavaidIcon ) ) );
            directButton.IsSelectable = true;
            directButton.Click += OnAirportInfo;
            directButton.Enabled = false;

            // The next three controls sit side by side on a shared top of 23, below the title
            // strip. Each starts 2 or 3 pixels past the previous control's Right: directButton
            // ends at 60, iconButton spans 62–107, MapLayer spans 110–190, and titleBox spans
            // 193–247.
            top = 23;
            left = directButton.Right + 2;
            iconButton = this.AddControl( new ShadedPaintLayer( new Rectangle( left, top, 45, 55 ), null, new Action<ControlBase, Graphics, Bitmap, Point>( DrawMarker ) ) );
            iconButton.IsSelectable = true;
            iconButton.Click += UpdateVisibility;
            iconButton.Enabled = false;

            left = iconButton.Right + 3;
            MapLayer = this.AddControl( new WindBarbLayer( new Rectangle( left, top, 80, 55 ), PushButton.BackgroundBrush, 9, 18 ) );
            MapLayer.IsSelectable = true;
            MapLayer.Click += OnPrimaryClick;
            MapLayer.Enabled = false;

            left = MapLayer.Right + 3;
            // This is the push button wired to OnFlyDirect. Its image comes from two files in the
            // images directory.
            titleBox = new PushButton( StringTable.Lookup( 132238 ), new Rectangle( left, top, 54, 55 ) );
            titleBox.Image = new AlphaBitmap( lorriRo.Constants.ImagesDir + StringTable.Lookup( 50966 ), lorriRo.Constants.ImagesDir + StringTable.Lookup( 132894 ) );
            titleBox.Click += OnFlyDirect;
            this.AddControl( titleBox );

            left = directButton.Right + 2;
            top = 0;
            // The title label runs from just right of directButton to titleBox's right edge: 247 −
            // 62 = 185 pixels.
            var titleWidth = titleBox.Right - left;
            var maxLength = 19;
            string title;
            // Long names are cut so that they fit. A 25-character name keeps its first 17
            // characters, and a looked-up suffix string is appended.
            if ( Target.ObjectName.Length > maxLength )
                title = Target.ObjectName.Substring( 0, maxLength - 2 ) + StringTable.Lookup( 49659 );
            else
                title = Target.ObjectName;
            this.AddControl( new LabelLayer( title, new Rectangle( left, top, titleWidth, 24 ), 0, FontScaling.Font14Regular, null, null ) );

            top = 2;
            left = titleBox.Right + 2;
            // The detail labels fill whatever width is left to the right of titleBox.
            var detailWidth = Width - left;
            var detailFont = FontScaling.Font11Bold;
            if ( IsAirportType )
                blankLabel = this.AddControl( new LabelLayer( string.Empty, new Rectangle( left, top, detailWidth, 22 ), 0, detailFont, null, null ) );

            top = titleBox.Top + 5;
            chartsButton = this.AddControl( new LabelLayer( StringTable.Lookup( 47022 ), new Rectangle( left, top, detailWidth, 18 ), 0, detailFont, null, null ) );
            top = chartsButton.Bottom + 1;
            bottomLabel = this.AddControl( new LabelLayer( StringTable.Lookup( 47022 ), new Rectangle( left, top, detailWidth, 18 ), 0, detailFont, null, null ) );
            // The two detail labels are given one common font size, so they line up.
            ControlBase.EqualizeFontSizes( new ControlBase[] { chartsButton, bottomLabel } );

            Text_Color = new iColor( iColors.Black, iColors.Gray );
            // Picks a background index that bounces back and forth across the brush array. With
            // two brushes, last is 1 and ind is zoom % 2: zoom 4 gives index 0 and zoom 5 gives
            // index 1. With longer arrays, values past last are mirrored back down.
            var last = gradientBrushes.Length - 1;
            var ind = zoom % ( 2 * last );
            if ( ind > last ) {
                ind = 2 * last - ind;
            }
            Background = gradientBrushes[ ind ];
            return true;
        }

        private void ResetLayout() {
            AirportDisplay.ApplyPendingView();
        }

        /// <summary>
        /// Builds a geographic rectangle covering AirportDisplay's screen area plus a margin of 7
        /// or 12 pixels. It traces the screen edges as a ring of points and converts each point to
        /// a coordinate through the current map projection.
        /// </summary>
        private GeoRectangle ComputeBounds() {
            AirportDisplay display = AirportDisplay.Instance;
            MapProjection projection = lorriRo.AviationMap.Instance.CurrentMap.Projection;
            var margin = lorriRo.Constants.IsCompactLayout ? 7 : 12;
            IEnumerable<Point> ring = RingPoints( display.Top - margin, display.Top + display.Height + margin, display.Left - margin, display.Right + margin );
            return new GeoRectangle( CoordinateRing( projection, ring ) );
        }

        /// <summary>
        /// Yields points clockwise along the top, right, bottom and left edges, 10 pixels apart.
        /// Each edge starts exactly at its corner, but it can stop short of the next corner. For
        /// example, with left 0 and right 25 the top edge yields x = 0, 10 and 20, and the right
        /// edge then starts at x = 25.
        /// </summary>
        private IEnumerable<Point> RingPoints(int top, int bottom, int left, int right) {
            for ( var x = left; x <= right; x += 10 ) {
                yield return new Point( x, top );
            }

            for ( var y = top; y <= bottom; y += 10 ) {
                yield return new Point( right, y );
            }

            for ( var x = right; x >= left; x -= 10 ) {
                yield return new Point( x, bottom );
            }

            for ( var y = bottom; y >= top; y -= 10 ) {
                yield return new Point( left, y );
            }
        }

        /// <summary>
        /// This is lazy: each screen point is projected only when the GeoRectangle constructor
        /// enumerates the sequence.
        /// </summary>
        private IEnumerable<Coordinate> CoordinateRing(MapProjection projection, IEnumerable<Point> projectedPoints) {
            foreach ( var point in projectedPoints ) {
                yield return projection.ScreenXYToCoord( point.X, point.Y );
            }
        }

        /// <summary>
        /// The first click on the map area only activates the row. A click on an already active row
        /// opens a weather briefing for the target's location.
        /// </summary>
        private void OnPrimaryClick(
          ControlBase sender,
          Point point
        ) {
            if ( IsActive ) {
                AppServices.AppSettings.ShowWeatherBriefing( null, lorriRo.Adsb.AdsbDevice.ActiveInstance, Target.ObjectLocation );
                return;
            }
            IsActive = true;
        }

        /// <summary>
        /// The first click activates the row. A later click re-centres AirportDisplay and chooses
        /// between two paths depending on the target's distance and on where the aircraft is.
        /// </summary>
        private void UpdateVisibility(
          ControlBase sender,
          Point point
        ) {
            if ( !IsActive ) {
                IsActive = true;
                return;
            }

            AirportDisplay display = AirportDisplay.Instance;
            display.isActive = true;
            Distance distance = Target.DistanceDirectionTo.Distance;
            // Path one applies when the target is more than 3 nm away and the aircraft's position
            // lies inside the current map's extended bounds. It centres the view on the target at
            // the saved scale, toggles isDirty, and pauses when the map zoom level equivalent is
            // above 19.
            if ( distance.InNauticalMiles > 3d && lorriRo.AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr.ContainsCoord( AppState.StateStore.CurrentLocation ) ) {
                display.isPaused = lorriRo.AviationMap.Instance.ZoomLevelEquiv > 19;
                display.isDirty = !display.isDirty;
                display.RefreshView( Target.ObjectLocation, AirportDisplay.savedScale );
                return;
            }

            // Path two stores the live map scale. It pauses when the target or the aircraft is
            // already on screen, and it schedules a redraw that spans both positions.
            AirportDisplay.savedScale = lorriRo.AviationMap.Instance.Scale;
            if ( display.IsOnScreen( Target.ObjectLocation ) || display.IsOnScreen( AppState.StateStore.CurrentLocation ) )
                display.isPaused = true;
            display.isDirty = false;
            display.ScheduleRedraw( AppState.StateStore.CurrentLocation, Target.ObjectLocation, AirportDisplay.savedScale );
        }

        /// <summary>
        /// Airports fly direct with their header. A custom location passes its own CustomLocation
        /// object. Any other result passes the search entry itself.
        /// </summary>
        private void OnFlyDirect(
          ControlBase sender,
          Point point
        ) {
            IsActive = true;
            if ( IsAirportType ) {
                lorriRo.FlightPlan.Menu_FlyDirectToAirport( Target.ObjectLocation, lorriRo.Platform.Instance.MousePosition, ActiveHeader );
                return;
            }

            var customLocation = Target as lorriRo.Data.CustomLocation.SearchResult;
            if ( customLocation == null ) {
                lorriRo.FlightPlan.Menu_FlyDirectTo( Target.ObjectLocation, lorriRo.Platform.Instance.MousePosition, Target );
                return;
            }

            lorriRo.FlightPlan.Menu_FlyDirectTo( Target.ObjectLocation, lorriRo.Platform.Instance.MousePosition, customLocation.CustomLocation );
        }

        /// <summary>
        /// The first click only activates the row. After that, a valid header opens airport info,
        /// and otherwise the map shows the target's location with a looked-up label.
        /// </summary>
        private void OnAirportInfo(
          ControlBase sender,
          Point point
        ) {
            if ( !IsActive ) {
                IsActive = true;
                return;
            }

            if ( ActiveHeader.IsValid ) {
                AppServices.AppSettings.OpenAirportInfo( ActiveHeader );
                return;
            }
            AppServices.AppSettings.ShowLocation( Target.ObjectLocation, StringTable.Lookup( 6388 ), false );
        }

        /// <summary>
        /// Adds the wind drift for one altitude to offset. The drift is cached per altitude in
        /// feet, so each level calls the wind database only once until the caches are reset. A
        /// missing wind adds zero. Otherwise the north and east parts scale cacheLimit by the
        /// fixed-point cosine and sine of the wind direction and by the speed in knots, followed by
        /// a right shift of 10.
        /// </summary>
        private void AccumulateWind( ref Coordinate offset, Altitude altitude, Coordinate location ) {
            Coordinate drift;
            if ( !AirportDisplay.coordinateCache.TryGetValue( altitude.Feet, out drift ) ) {
                lorriRo.Winds.Wind wind = lorriRo.Winds.Database.Instance.GetData( 0, altitude, location );
                if ( wind.IsNull ) {
                    drift = Coordinate.FromBaseUnits( 0, 0 );
                } else {
                    var north = AirportDisplay.cacheLimit * ( wind.Direction.CosOf_s25() >> 15 ) * wind.Speed.Knots >> 10;
                    var east = AirportDisplay.cacheLimit * ( wind.Direction.SinOf_s25() >> 15 ) * wind.Speed.Knots >> 10;
                    drift = Coordinate.FromBaseUnits( north, east );
                }
                AirportDisplay.coordinateCache[ altitude.Feet ] = drift;
            }
            offset.Latitude.BaseUnits += drift.Latitude.BaseUnits;
            offset.Longitude.BaseUnits += drift.Longitude.BaseUnits;
        }

        /// <summary>
        /// Fills the marker with a reachability colour, then draws the distance and bearing marker.
        /// The relative bearing is the bearing to the target minus the current course.
        /// </summary>
        private void DrawMarker( ControlBase sender, Graphics graphics, Bitmap bitmap, Point offset ) {
            var fillRect = new Rectangle( offset.X + 1, offset.Y + 2, sender.Width - 1, sender.Height - 2 );
            if ( Time.ApplicationTime > nextRefresh ) {
                Target.DistanceDirectionTo = new DistanceBearing( AppState.StateStore.CurrentLocation, Target.ObjectLocation );
                nextRefresh = Time.ApplicationTime + Time.FromSeconds( 1 );
            }

            Angle relativeBearing = Target.DistanceDirectionTo.Bearing - AppState.StateStore.CurrentCourse;
            AircraftState aircraft = AppState.AircraftStatus;
            if ( AirportDisplay.cacheEnabled && aircraft.Altitude.IsValid ) {
                var night = AppState.IsNightMode;
                iColor fill;
                // While taxiing or in an earlier phase, the target is always shown in the
                // unreachable red.
                if ( aircraft.FlightPhase <= FlightPhase.Taxi ) {
                    fill = night ? iColors.Red_Dark : iColors.Red_Paler;
                } else {
                    AircraftProfile profile = AircraftProfile.Current;
                    var glideRatio = profile.GlideRatio;
                    // Height is measured above the target's elevation plus 250 ft. The glide range
                    // is that height times the glide ratio, minus 1500 ft. For example, at 5500 ft
                    // over a 1000 ft field with ratio 10, the height is 4250 ft and the range is
                    // 41000 ft.
                    Altitude heightAbove = Altitude.FromFeet( aircraft.Altitude.Feet - ( airportData.Elevation.Feet + 250 ) );
                    Distance glideRange = Distance.FromFeet( -1500 + (int)( glideRatio * heightAbove.Feet ) );
                    Distance required = Target.DistanceDirectionTo.Distance;
                    // Wind and turn corrections run only when the target is within twice the glide
                    // range, 82000 ft in the example above. Targets farther out keep their
                    // straight-line distance and come out red.
                    if ( required.Feet < glideRange.Feet * 2 ) {
                        if ( lorriRo.Winds.Database.IsReadyForUse ) {
                            if ( Time.ApplicationTime > AirportDisplay.cacheExpiry )
                                AirportDisplay.ResetCaches();
                            // Sums the wind drift for each level, stepping down 500 ft at a time
                            // from the rounded altitude for as long as the level stays above the
                            // field elevation. It then measures from the drifted position instead
                            // of the aircraft's own position.
                            Altitude level = aircraft.Altitude;
                            level.Round( Altitude.FromFeet( 500 ) );
                            var drift = default( Coordinate );
                            while ( level > airportData.Elevation ) {
                                AccumulateWind( ref drift, level, aircraft.Location );
                                level.Feet -= 500;
                            }
                            Coordinate drifted = aircraft.Location;
                            drifted.Latitude.BaseUnits += drift.Latitude.BaseUnits;
                            drifted.Longitude.BaseUnits += drift.Longitude.BaseUnits;
                            required = lorriRo.Utilities.Geo.FindDistance( drifted, Target.ObjectLocation, false );
                        }

                        // Half the turn radius is charged in proportion to how far off the nose
                        // the target lies. Turns of 30° or less cost nothing. At 60° the factor is
                        // (60 − 30) / 150 = 0.2. At 120° it is 0.4 + 30 / 35 ≈ 1.26.
                        Distance turnRadius = profile.FindTurnRadius();
                        turnRadius.Feet >>= 1;
                        var turn = (float)Math.Abs( relativeBearing.Degrees );
                        if ( turn > 30 ) {
                            float factor;
                            if ( turn > 90 )
                                factor = 0.4f + ( turn - 90 ) / 35f;
                            else
                                factor = ( turn - 30 ) / 150f;
                            required.Feet += (int)( factor * turnRadius.Feet );
                        }
                    }

                    if ( required < glideRange ) {
                        // The comfortable range uses 75% of the glide ratio: 30375 ft in the
                        // example above. A required distance below that gives green. Anything else
                        // inside the full glide range gives yellow or orange, and anything beyond
                        // it gives red.
                        Distance comfortable = Distance.FromFeet( -1500 + (int)( 0.75 * glideRatio * heightAbove.Feet ) );
                        if ( required < comfortable )
                            fill = night ? iColors.Green : iColors.Green_Brighter2;
                        else
                            fill = night ? iColors.Orange_Dark : iColors.Yellow;
                    } else {
                        fill = night ? iColors.Red_Dark : iColors.Red_Paler;
                    }
                }

                // The tint is skipped while the marker is pressed.
                if ( !sender.IsPressed )
                    ImageUtility.GradientFill( bitmap, fillRect, fill, 0.2f, null );
            }

            DrawDistanceMarker( sender, relativeBearing, Target.DistanceDirectionTo.Distance, offset, bitmap, graphics );
        }
    }
}
