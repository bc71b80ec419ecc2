using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    public partial class GPS
    {
        /// <summary>
        /// The current location moved along the projected course at the current speed for the
        /// time since the location last changed; the current location when there is no speed or
        /// course to project with.
        /// </summary>
        public Coordinate ProjectedLocation
        {
            get
            {
                var location = CurrentLocation;
                var course = ProjectedCourse;
                if (!location.IsValid || !_currentSpeed.HasValue || !course.HasValue)
                    return location;

                var msec = (int)(Time.ApplicationTime.Milliseconds - _tLastLocationChange.Milliseconds);
                if (msec < 40)
                    return location;

                // Flat-earth step, fine for the second or so between fixes: one nautical mile is
                // one minute of latitude.
                double degrees = _currentSpeed.Value.Knots * msec / 3600000.0 / 60.0;
                double courseRadians = course.Value.Degrees * Math.PI / 180.0;
                double latitude = location.Latitude.Degrees;
                double longitude = location.Longitude.Degrees;
                latitude += degrees * Math.Cos(courseRadians);
                longitude += degrees * Math.Sin(courseRadians) / Math.Cos(latitude * Math.PI / 180.0);
                return Coordinate.FromDegrees(latitude, longitude);
            }
        }

        /// <summary>
        /// Applies the latest fix that RegisterUpdate queued: location, altitude, speed and
        /// course (CourseChanged fires when the course changes).
        /// </summary>
        private void ApplyUpdateRequest(Time timeStamp, Coordinate location, Altitude altitude, Speed? speed, Angle? heading)
        {
            SetLocation(location);
            if (!altitude.IsNull)
            {
                SetAltitude(altitude, timeStamp);
            }
            SetSpeed(speed);
            if (heading.HasValue && (!_currentCourse.HasValue || _currentCourse.Value.BaseUnits != heading.Value.BaseUnits))
            {
                _currentCourse = heading;
                _ttLastCourseChange = timeStamp;
                if (CourseChanged != null)
                {
                    CourseChanged(heading.Value);
                }
            }
            else if (!heading.HasValue)
            {
                _currentCourse = null;
            }
        }

        public partial class Track
        {
            /// <summary>
            /// Reads a flight log written by SaveFlightLog (RMC and GGA sentence pairs) back into
            /// track points; the first RMC's time is the track's start.
            /// </summary>
            public List<TrackPoint> LoadFlightLog(string path)
            {
                var points = new List<TrackPoint>();
                DateTime time = DateTime.MinValue;
                Coordinate location = Coordinate.Null;
                Speed? speed = null;
                Angle? course = null;
                bool fix = false;
                bool pending = false;
                foreach (var line in File.ReadAllLines(path))
                {
                    int star = line.IndexOf('*');
                    var words = (star >= 0 ? line.Substring(0, star) : line).Split(',');
                    if (words[0].EndsWith("RMC"))
                    {
                        if (pending)
                        {
                            points.Add(new TrackPoint(this, location, speed ?? lorriRo.Speed.Zero, course ?? Angle.Zero, lorriRo.Altitude.Zero, time));
                        }
                        NMEAHelper.ParseRMC(words, out location, ref time, out speed, out course, ref fix);
                        if (points.Count == 0 && !pending)
                        {
                            _startTime = time;
                        }
                        pending = !location.IsNull;
                    }
                    else if (words[0].EndsWith("GGA") && pending)
                    {
                        int altitudeMeters, fixQuality;
                        var altitude = NMEAHelper.ParseGGA(words, out altitudeMeters, out fixQuality)
                            ? lorriRo.Altitude.FromMeters(altitudeMeters)
                            : lorriRo.Altitude.Zero;
                        points.Add(new TrackPoint(this, location, speed ?? lorriRo.Speed.Zero, course ?? Angle.Zero, altitude, time));
                        pending = false;
                    }
                }
                if (pending)
                {
                    points.Add(new TrackPoint(this, location, speed ?? lorriRo.Speed.Zero, course ?? Angle.Zero, lorriRo.Altitude.Zero, time));
                }
                OptimizedPoints = points;
                return points;
            }
        }
    }
}
