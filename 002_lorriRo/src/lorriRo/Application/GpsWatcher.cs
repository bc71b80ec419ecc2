/*
 * Wraps the platform GeoCoordinateWatcher as a shared instance that feeds high-accuracy native
 * fixes into GPS.Instance. Startup creates the instance and starts it. Start builds the watcher
 * and subscribes its two handlers only on first use. A pause stops the watcher; a resume restarts
 * it 200 ms later through the command queue and also restarts map rendering and the overlays.
 * Status events switch MapOverlayManager.IsDemoMode, and position fixes pass a warm-up period, a
 * bounding-area test and a check for other active position sources before an update is registered.
 */
using System.Device.Location;
using System;

namespace lorriRo.Application
{
    public class GpsWatcher
    {
        /// <summary>
        /// Set both by Startup and by the constructor, so it points at the most recently
        /// constructed watcher.
        /// </summary>
        public static GpsWatcher Instance;

        bool isActive;
        public bool IsActive 
        { 
            get{ return isActive;}
            private set { isActive = value; } 
        }
        public GeoCoordinateWatcher Location;
        /// <summary>
        /// This initializer runs when the instance is built, so Location_PositionChanged drops
        /// position events for the first seven seconds after construction.
        /// </summary>
        internal Time warmupEndTime = Time.ApplicationTime + Time.FromSeconds( 7 );

        public static void Startup()
        {
            Instance = new GpsWatcher();
            Instance.Start();
        }

        public GpsWatcher()
        { 
            Instance = this;
        }

        public void OnApplicationPaused()
        {
            try
            {
                // IsActive is cleared before stopping so that delayedResumeApplication will
                // restart the watcher later. A failure in Stop is only logged.
                IsActive = false;
                Location.Stop();
            }
            catch( Exception x )
            {
                Log.WarnLimited( "GpsWatcher.OnApplicationPaused(): {0}", x );
            }
        }

        public void OnApplicationResumed()
        {
            // The restart runs 200 ms after the resume notification rather than inside it.
            Platform.Instance.ExecuteDelayedAction( Time.FromMilliseconds( 200 ), delayedResumeApplication );
        }

        void delayedResumeApplication()
        {
            // Returns early when the watcher is already active or when Start never created it, so
            // a second resume, or a resume before startup, does nothing.
            if( IsActive )
            {
                return;
            }

            if( Location == null )
            {
                return;
            }

            IsActive = true;
            // IsActive is already true here, so another delayed resume that runs before the queued
            // Start returns early.
            Globals.QueueCommand( "lorriRo.Application.GpsWatcher.OnResume():RestartGpsCommand", () => Start() );

            if( AppContext.Map != null && !AppContext.Map.IsRendering )
                AppContext.Map.StartRendering( this, "GPS" );

            MapOverlayManager.Current.HandleResumeApplication();
            Alerting.AlertManager.IsPaused = false;
        }

        public void Start()
        {
            try
            {
                // The watcher is created only once, so calling Start again after a pause reuses it
                // and never subscribes the handlers twice.
                if( Location == null )
                {
                    Location = new GeoCoordinateWatcher( GeoPositionAccuracy.High );
                    Location.PositionChanged += Location_PositionChanged;
                    Location.StatusChanged += LocationChanged;
                }

                IsActive = true;
                // Passing true suppresses the permission prompt. Status is read straight after
                // starting, and only Disabled turns demo mode on here; later StatusChanged events
                // update the mode.
                Location.Start( true );
                Log.Info( "GpsWatcher.Start() - Initializing the GeoCoordinateWatcher" );

                if( Location.Status == GeoPositionStatus.Disabled )
                {
                    MapOverlayManager.IsDemoMode = true;
                }
                else
                {
                    MapOverlayManager.IsDemoMode = false;
                }
            }
            catch( Exception x )
            {
                Log.Error( "GpsWatcher.Start(): {0}", x );
            }
        }

        private void LocationChanged( Object sender, GeoPositionStatusChangedEventArgs e )
        {
            // Any status other than Ready switches the overlays into demo mode.
            bool v = ( e.Status == GeoPositionStatus.Ready );
            if( v )
            {
                MapOverlayManager.IsDemoMode = false;
            }
            else
            {
                MapOverlayManager.IsDemoMode = true;
            }
        }

        private void Location_PositionChanged( Object sender, GeoPositionChangedEventArgs<GeoCoordinate> e )
        {
            if( Time.ApplicationTime < warmupEndTime )
            {
                return;
            }

            if( AppContext.Gps == null )
            {
                return;
            }

            // This is computed first but checked only after the accuracy report and the bounds
            // test, so those two steps still run when another source drives the position.
            bool notUsingGPS = ( GPS.Instance.IsDemoModeEnabled || ( GPS.Instance.IsAdsbNmeaActive ) || (GPS.Instance.AdsbPositionActive) );

            System.Device.Location.GeoCoordinate gcoord = Location.Position.Location;

            double latitude = gcoord.Latitude;
            double longitude = gcoord.Longitude;
            const double horzAccuracyModifier = 0.3;
            // Horizontal accuracy is reported for every fix after the warm-up, including fixes
            // dropped below. It is scaled by 0.3 before being passed on.
            GPS.Instance.SetHorizontalAccuracy( gcoord.HorizontalAccuracy*horzAccuracyModifier, "Native GPS" );
            Coordinate coord;

            coord = Coordinate.FromDegrees(latitude, longitude);
            GeoRectangle gr = GeoRectangle.FullBoundingArea;

            // Once any GPS update has arrived, a fix outside the full bounding area is discarded.
            // Before that, the fix is replaced by the default position below so the app has
            // somewhere to start.
            if( gr.ContainsCoord( coord ) == false )
            {
                if( GPS.Instance.HasReceivedGpsUpdate )
                    // We already have a good GPS point, ignore this bad one.
                    return;

                // Default to somewhere in the United States (how about Dallas?)
                const double defaultLatitude = 33.2;
                const double defaultLongitude = -96.6;

                // No known GPS position, so start with some known position.
                coord = Coordinate.FromDegrees(defaultLatitude, defaultLongitude);
            }

            if( notUsingGPS )
                return;

            Altitude alt;
            {
                // Altitude is kept only when vertical accuracy is strictly between 0 and 250 m.
                // For example, 40 m keeps it, while 0, 300 or NaN all give Altitude.Null.
                if( ( gcoord.VerticalAccuracy > 0.0 ) && ( gcoord.VerticalAccuracy < 250.0 ) )
                {
                    alt = Altitude.FromMeters( gcoord.Altitude );
                }
                else
                    alt = Altitude.Null;
            }

            Speed? speed;
            if( Double.IsNaN( Location.Position.Location.Speed) )
            {
                speed = null;
            }
            else
            {
                // The watcher reports speed in metres per second: multiplying by 3600 gives metres
                // per hour, and dividing by 1852 metres per nautical mile gives knots. For
                // example, 10 m/s becomes 36000 / 1852 ≈ 19.4 knots.
                speed = Speed.FromKnots( Location.Position.Location.Speed * 3600.0 / 1852.0 );
            }

            Angle? heading;
            // A NaN course means no heading is known, so null is passed on.
            if( Double.IsNaN( Location.Position.Location.Course ) )
            {
                heading = null;
            }
            else
            {
                heading = Angle.FromDegrees( Location.Position.Location.Course );
            }

            GPS.Instance.RegisterUpdate( coord , alt, speed, heading, false ,"Native GPS" );
        }

        public void EnableGPS()
        {
            iMessageBox.ShowModal( null, "GPS is disabled.  To enable GPS go to Location options in the settings, select GPS under Location providers and choose Yes.", "GPS Disabled", iMessageBox.Buttons.YesNo );
        }
    }
}
