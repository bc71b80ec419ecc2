using System;
using System.Collections.Generic;
using System.Threading;
using lorriRo.Data;
using lorriRo.MapControls;
using static lorriRo.Utilities;
using lorriRo.Adsb;
using lorriRo.Elevations;

namespace lorriRo
{
    /// <summary>
    /// This object runs in a demo mode, where the airplane is being
    /// manipulated by the user to fly around at different altitudes,
    /// headings, and speeds.
    /// </summary>
    public partial class DemoController
    {
        #region Frequency of Updates

        /// <summary>
        /// Interval between demo updates, in milliseconds
        /// </summary>
        const int UpdateInterval = 100;

        #endregion Frequency of Updates

        #region Views

        /// <summary>
        /// A pretty big control that shows the user the 3D view of the flight simulator
        /// </summary>
        public static SimulationControl DemoModeControl;

        #endregion Views

        #region Basic Movement Parameters

        public enum DemoModeEnum
        {
            off,
            simulation,
            playbackFP,
            playbackADSB,
        }

        /// <summary>
        /// What flavor of demo mode are we in?  This can be used to know whether the aircraft is controlled
        /// by the user touching the screen (simulation) or by a fixed script (playback).
        /// To set this, call SetDemoMode_XXX
        /// </summary>
        public static DemoModeEnum DemoMode
        {
            get { return _demoMode; }
        }
        static DemoModeEnum _demoMode = DemoModeEnum.off;

        /// <summary>
        /// This value is the target rate of the turn rate, in degrees per second.
        /// </summary>
        public static double DemoTurnRateTarget
        {
            get { return _demoTurnRateTarget; }
            set { _demoTurnRateTarget = value; _timeDemoTurnRateTarget = Time.ApplicationTime; }
        }
        /// <summary>
        /// This value is the target rate of the turn rate, in degrees per second.
        /// </summary>
        static double _demoTurnRateTarget = 0;

        /// <summary>
        /// This is the rate of change to move the demo turn rate toward the target each cycle
        /// </summary>
        const double _demoTurnRateAcceleration = 1;

        /// <summary>
        /// This is the time when the turn rate target was set
        /// </summary>
        static Time _timeDemoTurnRateTarget = Time.MinimumValue;

        /// <summary>
        /// This is the actual demo turn rate, in degrees added to the course each cycle.
        /// </summary>
        static double _demoTurnRateActual = 0;

        /// <summary>
        /// This is the target altitude climb angle.  Null if no target set.  In degrees
        /// </summary>
        public static double? DemoClimbAngleTarget
        {
            get { return _demoClimbAngleTarget; }
            set { _demoClimbAngleTarget = value; _timeDemoClimbAngleTarget = Time.ApplicationTime; }
        }
        static double? _demoClimbAngleTarget = 0;
        /// <summary>
        /// This is the rate of change to move the demo climb angle toward the target each cycl, in degrees
        /// </summary>
        const double _demoClimbAngleAcceleration = .25;
        /// <summary>
        /// This is the time when the target climb angle was set.  This is used to make sure we don't issue this
        /// generic climb angle value when the user changes altitude.
        /// </summary>
        static Time _timeDemoClimbAngleTarget = Time.MinimumValue;
        /// <summary>
        /// This is the current climb angle, in degrees
        /// </summary>
        static double _demoClimbAngleActual = 0;

        /// <summary>
        /// This is the rate in which the speed will increment each unit.
        /// If it's 0, no acceleration.  Positive is acceleration, negative
        /// is deceleration.
        /// </summary>
        public static int DemoSpeedChange = 0;
        /// <summary>
        /// This is the current speed.  Negative speed is not sensible
        /// </summary>
        public static Speed DemoSpeed = Speed.Zero;
        /// <summary>
        /// This is the current course, from North.
        /// </summary>
        public static Angle DemoCourse;
        /// <summary>
        /// This is the current altitude, in feet.  Because the altitude
        /// can be fractional, we can't use Altitude in which the internal value
        /// is an integer number of feet.
        /// </summary>
        static double _demoAltitudeFeet = 1000;

        /// <summary>
        /// This is a temporary setting that makes the altitude constantly change by this rate.
        /// This is most important while in the simulation, where we don't have a lock on the
        /// GPS
        /// </summary>
        public static double DemoAltitudeFPM = 0;
        /// <summary>
        /// This is the rate in feet per minute that an altitude increase would set the plane to climb.
        /// The only reason this should were being set is if we're in the simulator.  If we're in
        /// another mode, there's a climb angle that would interfere badly
        /// </summary>
        public static double SimControlsAltitudeFPM = 0;

        /// <summary>
        /// While this is in the future, any updates to the demo will be
        /// ignored.  While the demo is being suspended, we forcibly issue
        /// GPS updates to simulate movement
        /// </summary>
        public static Time SuspendDemoExpiration = default(Time);

        /// <summary>
        /// This is the total speed the user has set the demo thread to sleep
        /// </summary>
        public static int DemoLoopSleepTime = 70;

        static Action demoAction;

        #endregion Basic Movement Parameters

        #region Access to Demo Variables

        static Thread ThreadDemoLogic = null;


        /// <summary>
        /// This is the present fake location where the plane is.
        /// </summary>
        public static Coordinate _demoLocation = Coordinate.FromDegrees(35.11, -96.48);
        /// <summary>
        /// This is the current altitude, in feet.  Because the altitude
        /// can be fractional, we can't use Altitude in which the internal value
        /// is an integer number of feet.
        /// </summary>
        public static Altitude DemoAltitude
        {
            get { return Altitude.FromFeet((int)System.Math.Round(_demoAltitudeFeet)); }
            set { _demoAltitudeFeet = value.Feet; }
        }

        #endregion Access to Demo Variables

        #region Demo Thread Logic

        public static bool IsActive
        {
            get
            {
                // This is used to determine whether or not we should and can allow
                // Adsb traffic simulation traffic to be issued
                return (IsActive_GPSOverriding || (lorriRo.Adsb.AdsbDevice.Playback != null && lorriRo.Adsb.AdsbDevice.Playback.Stream != null && lorriRo.Adsb.AdsbDevice.Playback.IsRunning));
            }
        }

        /// <summary>
        /// This is true if there's a thread that gets GPS updates.
        /// </summary>
        public static bool IsActive_GPSOverriding
        {
            get { return ThreadDemoLogic != null; }
        }
        /// <summary>
        /// If this is true, the bottom controls in DemoMode won't be available to the user
        /// </summary>
        public static bool IsDemoSuspended
        {
            get { return Time.ApplicationTime < SuspendDemoExpiration; }
        }

        static int updateCount = 0;
        static int lastUpdateCount = 0;
        static bool demoThreadStopRequested = false;

        /// <summary>
        /// Returns null when the loop has advanced since the previous call. It returns text only
        /// when updateCount has not changed, which shows the demo thread has stalled.
        /// </summary>
        static string GetUpdateCountIndicator()
        {
            int updateCountLocal = updateCount;
            int lastUpdateCountLocal = lastUpdateCount;

            if (updateCountLocal != lastUpdateCountLocal)
            {
                lastUpdateCount = updateCount;
                return null;
            }

            return "Demo count:" + updateCount;
        }

        /// <summary>
        /// Runs until demoThreadStopRequested is set. The flag is cleared before the initial
        /// 2.2 second sleep, so a stop request made during that sleep keeps the loop from running.
        /// </summary>
        static void DemoModeLogicThread()
        {
            int msWait = 2200;

            demoThreadStopRequested = false;
            Thread.Sleep(msWait);
            updateCount = 0;

            int ticks = Environment.TickCount;

            while (demoThreadStopRequested == false)
            {
                updateCount++;

                int newTicks = Environment.TickCount;
                // Elapsed time since the previous pass, so distance and climb follow real time
                // rather than the nominal sleep. Environment.TickCount wraps, but the int
                // subtraction still gives the right small difference across the wrap.
                int millis = newTicks - ticks;
                ticks = newTicks;

                try
                {
                    // While a GPS track is playing back, the playback drives position and none of
                    // the simulated flight model below runs.
                    if (GPS.Instance.Playback.IsActive)
                    {
                        GPS.Instance.Playback.Update();
                        if (GPS.Instance.Playback.IsActive == false)
                        {
                            // We just quit, so declare the new position, speed, etc from the last value in the GPS
                            {
                                Speed? speed = GPS.Instance.Speed;
                                if (speed != null)
                                    DemoController.DemoSpeed = speed.Value;
                            }
                            {
                                Angle? course = GPS.Instance.Course;
                                if (course != null)
                                    DemoController.DemoCourse = course.Value;
                            }
                            {
                                Altitude? altitude = GPS.Instance.Altitude;
                                if (altitude != null)
                                    _demoAltitudeFeet = altitude.Value.Feet;
                            }
                            {
                                Coordinate coordinate = GPS.Instance.Location;
                                if (coordinate.IsValid)
                                    _demoLocation = GPS.Instance.Location;
                            }
                        }
                    }
                    else
                    {
                        // The turn rate moves toward its target by at most
                        // _demoTurnRateAcceleration per pass and is clamped so it never
                        // overshoots. For example, going from 0 to a target of 2.5 takes the
                        // values 1, 2, 2.5.
                        if (_demoTurnRateTarget < _demoTurnRateActual)
                        {
                            _demoTurnRateActual = _demoTurnRateActual - _demoTurnRateAcceleration;
                            if (_demoTurnRateActual < _demoTurnRateTarget)
                                _demoTurnRateActual = _demoTurnRateTarget;
                        }
                        else if (_demoTurnRateTarget > _demoTurnRateActual)
                        {
                            _demoTurnRateActual = _demoTurnRateActual + _demoTurnRateAcceleration;
                            if (_demoTurnRateActual > _demoTurnRateTarget)
                                _demoTurnRateActual = _demoTurnRateTarget;
                        }
                        // The course changes by whole degrees only, so the fractional part of the
                        // actual rate is dropped. A rate of 0.5 therefore never turns the plane.
                        DemoCourse.AddDegrees((int)_demoTurnRateActual);
                        // This also runs when the target is null but the actual angle is still
                        // nonzero. A null target eases the angle back toward level (0) instead of
                        // freezing it.
                        if (_demoClimbAngleTarget.HasValue || (_demoClimbAngleActual != 0))
                        {
                            double climbAngleTarget = _demoClimbAngleTarget ?? 0L;
                            if (climbAngleTarget < _demoClimbAngleActual)
                            {
                                _demoClimbAngleActual = _demoClimbAngleActual - _demoClimbAngleAcceleration;
                                if (_demoClimbAngleActual < climbAngleTarget)
                                    _demoClimbAngleActual = climbAngleTarget;
                            }
                            else if (climbAngleTarget > _demoClimbAngleActual)
                            {
                                _demoClimbAngleActual = _demoClimbAngleActual + _demoClimbAngleAcceleration;
                                if (_demoClimbAngleActual > climbAngleTarget)
                                    _demoClimbAngleActual = climbAngleTarget;
                            }
                        }

                        // Below 50 knots the speed changes by a fixed step. From 50 knots up the
                        // step is proportional to the current speed. For example, at 200 knots
                        // with DemoSpeedChange 5, the change is 200*5/50 = 20 knots. Nothing here
                        // stops the speed from going negative.
                        if (DemoSpeedChange != 0)
                        {
                            if (DemoSpeed.Knots < 50)
                                DemoSpeed.Knots += DemoSpeedChange;
                            else
                                DemoSpeed.Knots += (int)((double)DemoSpeed.Knots * ((double)DemoSpeedChange / 50.0));
                        }
                        // A nonzero climb angle overrides SimControlsAltitudeFPM and clears it.
                        // Converting the angle to a rate: at 100 kt and 3°, tan(3°)*100*6076.12/60
                        // ≈ 531 fpm.
                        if (_demoClimbAngleActual != 0)
                        {
                            SimControlsAltitudeFPM = 0;
                            double climbRate = Math.Tan((_demoClimbAngleActual * 0.0174533)) * DemoSpeed.Knots * 6076.12 / 60.0;
                            DemoAltitudeFPM = climbRate;
                        }
                        else
                            DemoAltitudeFPM = SimControlsAltitudeFPM;

                        // Climb
                        if (DemoAltitudeFPM != 0)
                        {
                            // Converts fpm into feet for this pass. For example, 600 fpm over 100
                            // ms gives 600*100/60000 = 1 foot.
                            double climbValue = DemoAltitudeFPM * ((double)millis * (1.0 / 60000.0));
                            _demoAltitudeFeet += climbValue;
                        }

                        // Fly the plane forward a little bit.  Let's see.  speed in Nautical Miles per Hour
                        // 10 knots is 10/60*6076.12 feet per step
                        Angle angle = DemoCourse;
                        // Knots times milliseconds divided by 3.6 million gives nautical miles.
                        // For example, 120 kt over 100 ms is 0.00333 nm.
                        double nmTravel = DemoSpeed.Knots * (double)millis / (3600 * 1000);
                        Distance distanceTravel = Distance.FromNauticalMiles(nmTravel);

                        _demoLocation = lorriRo.Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(_demoLocation, distanceTravel, angle);
                        // Altitude goes through DemoAltitude, which rounds to whole feet, while
                        // _demoAltitudeFeet keeps the fraction so slow climbs still add up over
                        // time.
                        GPS.Instance.RegisterUpdate(_demoLocation, DemoAltitude, DemoSpeed, DemoCourse, false, "DemoController.UpdateLogicLoop");
                        GPS.Instance.SetHorizontalAccuracy(1.0, "DemoController.UpdateLogicLoop");
                    }
                    if (IncludeDemoTraffic)
                    {
                        CreateDemoTrafficReport();
                    }
                    Thread.Sleep(DemoLoopSleepTime);
                }
                catch (Exception x)
                {
                    Log.ErrorLimited("Error in DemoModeLogicThread: {0}", x);
                }
            }
        }

        public static bool IncludeDemoTraffic = false;

        static Random rnd = new Random(1);
        static int trafficReportCount = 0;
        static void CreateDemoTrafficReport()
        {

            // Each pass has a 1-in-100 chance of creating a report. With the fixed seed 1, the
            // sequence of generated traffic is the same in every run.
            int chance = rnd.Next(0, 100);
            if (chance != 0)
                return;

            // offset values to simulate different ranges
            int alt = rnd.Next(1000, 10000);
            int heading = rnd.Next(0, 359);

            int speedKts = 100;
            int verticalSpeedFPM = 0;
            if (rnd.Next(0, 5) == 0)
                verticalSpeedFPM = rnd.Next(-1000, 1000);
            speedKts = rnd.Next(100, 400);

            // Places the traffic within ±90° of the current course, so it appears ahead of the
            // aircraft. GPS.Instance.Course.Value throws if there is no course. An offset of
            // exactly 360 is left as it is.
            int offset = rnd.Next(0, 180);
            offset -= 90;

            offset += (int)GPS.Instance.Course.Value.Degrees;
            if (offset < 0)
                offset += 360;
            if (offset > 360)
                offset -= 360;

            // offset values for distance from current location
            int distance = rnd.Next(1, 50);

            var tloc = Utilities.Geo.FindCoordinateAtDistanceAndBearing(GPS.Instance.Location, Distance.FromNauticalMiles(distance), Angle.FromDegrees(offset));

            // The random altitude is added on top of terrain elevation, so the traffic sits
            // 1000–9999 ft above the ground.
            var talt = ElevationService.Instance.GetElevation(0, false, tloc);
            alt += talt.Feet;

            var tr = new Adsb.Messages.TrafficReport();
            tr.ID = new Adsb.TrafficReportIdentifier((UInt32)rnd.Next(0, int.MaxValue), AddressType.Reserved14);
            tr.ReportedAltitude = Altitude.FromFeet(alt);
            tr.IsAltitudeValid = true;
            trafficReportCount++;
            tr.CallSign = "TRAFCT" + trafficReportCount.ToString();
            tr.EmergencyPriorityCode = Adsb.EmergencyPriorityCode.NoEmergency;
            tr.EmitterCategory = Adsb.EmitterCategory.NoAircraftTypeInformation;
            tr.Heading = Angle.FromDegrees(heading);
            tr.IsHorizontalVelocityAvailable = true;
            tr.HorizontalVelocityKnots = (UInt16)speedKts;
            tr.IsVerticalVelocityAvailable = true;
            tr.ReportedLocation = tloc;
            tr.VerticalVelocityFeetPerMinute = VerticalSpeed.FromFPM(verticalSpeedFPM);

            tr.OnDecoded(true);
            // Dictionary.Add throws if the random address already exists. The exception is caught
            // by the loop's handler.
            Adsb.Messages.TrafficReport.ExistingReports.Add(tr.ID.Address, tr);
        }

        #endregion Demo Thread Logic


        /// <summary>
        /// Puts the aircraft on the ground at the current GPS location with no speed
        /// </summary>
        static void BeginDemoModeThread()
        {
            // Places the aircraft on the ground at the current location with zero speed, and
            // resets the flight phase so it starts from the ground.
            Altitude altitude = ElevationService.Instance.GetElevation(1, true, GPS.Instance.Location);

            GPS.Instance.SetAltitude(altitude, Time.ApplicationTime);
            Globals.Aircraft.Altitude = altitude;
            Globals.Aircraft.Altitude_Displayed = altitude;
            AviationMap.Instance.SetAirplaneAltitude(altitude);

            Globals.Aircraft.AGL_Displayed = Altitude.Zero;

            Globals.Aircraft.Speed = Speed.Zero;
            Globals.Aircraft.AGL = Altitude.Zero;
            Globals.Aircraft.Altitude = ElevationService.Instance.GetElevation(0, false, Globals.Aircraft.Location);
            GPS.Instance.RegisterUpdate(GPS.Instance.Location, altitude, Speed.Zero, Angle.Zero, false, "DemoController.BeginDemoModeThread");

            FlightPhaseManager.Instance.Reset();
        }


        /// <summary>
        /// Displays the controls to the user that will allow him to access the demo mode commands
        /// </summary>
        static void ShowDemoModeControls()
        {
            Altitude altitude = ElevationService.Instance.GetElevation(0, true, AppState.StateStore.CurrentLocation);
            // With no current route line, the altitude comes from the expected altitude of the
            // waypoint before the target. A route line only raises the altitude to its start
            // altitude, never lowers it below terrain.
            WaypointList.RouteLine line = FlightData.Instance.CurrentRouteLine;
            if (line == null)
            {
                Waypoint target = Globals.ActiveFlightPlan.CurrentTargetWaypoint;
                if (target != null)
                {
                    if (target.PreviousRealWaypoint != null)
                        target = target.PreviousRealWaypoint;
                    if (target.ExpectedAltitude.IsValid)
                        altitude = target.ExpectedAltitude;
                }
            }
            else if (line.StartAltitude > altitude)
            {
                altitude = line.StartAltitude;
            }

            DemoAltitude = altitude;
            AviationMap.Instance.SetAirplaneAltitude(altitude);
            DemoModeControl.Visible = true;
        }

        public static void SetDemoMode_FPPlayback(int knots)
        {
            Speed fp = Speed.FromKnots(knots);
            DemoSpeed = fp;

            _demoMode = DemoModeEnum.playbackFP;
            List<GPS.TrackPoint> tracks = new List<GPS.TrackPoint>();
            int actualOffsetMSec = 0;

            // An empty plan is replaced by a fixed three-airport demo plan, so there are always
            // legs to play back.
            if (Globals.ActiveFlightPlan.Route.Count == 0)
            {
                FlightPlan plan = new FlightPlan();
                plan.Name = "Demo";
                plan.DataString = "KDAL, KCLM, KCLS";
                plan.ApplyDataString(true, false);
                Globals.ActiveFlightPlan = plan;
            }
            Waypoint[] points = Globals.ActiveFlightPlan.Route.ToArray();

            int index = 0;
            // Stops one short because each waypoint's route lines end at the next waypoint. Each
            // line adds a track point at its start and advances the time offset by the leg length
            // divided by the speed. For example, 30 nm at 120 kt adds 900000 ms. A speed of 0
            // knots gives infinite times.
            for (; index < points.Length - 1; index++)
            {
                Waypoint w = points[index];
                Waypoint next = points[index + 1];
                foreach (WaypointList.RouteLine line in w.RouteLines)
                {
                    GPS.TrackPoint gipcur = new GPS.TrackPoint();

                    gipcur.Altitude = line.StartAltitude;
                    gipcur.Location = line.StartLocation;
                    gipcur.MsecOffset = actualOffsetMSec;
                    gipcur.Course = line.Course;
                    gipcur.Speed = DemoController.DemoSpeed;
                    tracks.Add(gipcur);

                    // how far does it go in this line?
                    Distance dis = line.Length;
                    double hrs = dis.InNauticalMiles / DemoController.DemoSpeed.Knots;
                    double msec = hrs * 3600 * 1000;
                    actualOffsetMSec += (int)(msec);
                }

            }
            GPS.Instance.Playback.Start(tracks);

            // tracks[0] throws if the plan produced no route lines.
            GPS.Instance.BeginDemoMode(tracks[0].Location);
        }
    }
}
