/*
 * Keeps one alert in step with the obstructions already found along the current route projection.
 * Each Update pass filters the route's obstruction list, rates each remaining obstruction from its
 * distance ahead, its altitude clearance and how far it sits off the route. It then creates or
 * refreshes a report for it, drops reports not refreshed in this pass, sorts the list, and
 * publishes the worst severity plus the first report's distance and ETA. The nested Updater drives
 * the cycle: it calls Update, then UpdateSeverity, which reads the severity Update stored, and
 * activates the alert whenever that severity is not Ignore. Header and detailed text are built
 * from the same reports.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace lorriRo.Alerting
{
   public class ObstructionAlert : Alert
   {
      private static ObstructionAlert _instance;
      /// <summary>
      /// Set by the constructor, so it refers to the most recently constructed alert.
      /// </summary>
      public static ObstructionAlert Instance
      {
         get => _instance;
         private set => _instance = value;
      }
      /// <summary>
      /// Inhibited when the base says so or when obstruction popups are switched off; IsDisabled
      /// depends on the setting alone.
      /// </summary>
      public override bool IsInhibited { get => base.IsInhibited || !AppState.AppSettings.ObstructionAlertPopupsEnabled; }
      public override bool IsDisabled { get => !AppState.AppSettings.ObstructionAlertPopupsEnabled; }

      /// <summary>
      /// Holds at most one report per obstruction, matched through FindIndex. Update changes and
      /// sorts it while holding the route obstruction lock.
      /// </summary>
      public List<ObstructionReport> Reports = new List<ObstructionReport>();
      /// <summary>
      /// The highest-severity report from the last Update pass; null when the alert is disabled or
      /// nothing qualified.
      /// </summary>
      public ObstructionReport WorstReport;
      /// <summary>
      /// Reset to Ignore at the start of each Update and returned by OnDetermineSeverity, so any
      /// early return leaves the alert at Ignore.
      /// </summary>
      private AlertSeverity _severity;

      private readonly GPS GPS;
      private readonly RouteData.RouteData_CurrentProjection RouteData;

      private StringBuilder _infoTextBuilder = new StringBuilder();
      private bool _tooSlow;
      /// <summary>
      /// Static, so the dump of report fields after a sort failure is written only once across all
      /// instances.
      /// </summary>
      private static bool _sortFailureLogged;

      public ObstructionAlert(GPS gps, RouteData.RouteData_CurrentProjection routeData)
         : base(null, AlertType.Obstruction)
      {
         Instance = this;
         GPS = gps;
         RouteData = routeData;
      }

      public void AddReport(ObstructionReport report)
      {
         Reports.Add(report);
      }

      public void Update()
      {
         Distance distanceToProject;
         ObstructionReport worstReport;

         _severity = AlertSeverity.Ignore;

         // With no settings or with popups off, the worst report is cleared and an active alert is
         // marked stale. The Reports list itself is left as it is.
         if (ObstructionSettings == null || IsDisabled)
         {
            WorstReport = null;
            if (IsActive)
            {
               OnStale();
            }
            return;
         }

         _tooSlow = AppState.Gps.Speed is not null && AppState.Gps.Speed.Value.Knots > 20;

         worstReport = null;
         distanceToProject = RouteData.DistanceCovered;
         // A covered distance of zero or less means navigation is stopped; the pass ends with
         // severity Ignore and the reports untouched.
         if (distanceToProject.Feet <= 0)
         {
            Log.Error("Should not be called if nav is stopped.");
            return;
         }

         var airplaneLocation = AppState.Map.AirplaneLocation.Location;
         Altitude airplaneAltitude = AppState.Map.AirplaneAltitude;

         // Obstructions whose top is below this altitude are skipped in the loop, because they
         // clear the aircraft by more than the inform clearance.
         var clearanceAltitude = airplaneAltitude - ObstructionSettings.Inform.Clearance;

         int paddingUnits = RouteData.BackwardPaddingNormalizedOffset._Units;
         // Inform distance converted to route units, plus the padding, because normalized offsets
         // include the backward padding. Example: 4000 quarter-feet / 400 quarter-feet per unit +
         // 3 padding units = 13 units.
         var maxDistanceUnits = new IntegerFloats.Scalar10 { _Units = ObstructionSettings.Inform.Distance.QuarterFeet / RouteData.DistancePerUnit.QuarterFeet + paddingUnits };
         Time currentTime = Time.ApplicationTime;
         Time timePerUnit = RouteData.TimePerDistanceUnit;
         // Without a positive time per unit, every report's ETA is Null.
         bool hasTimeRate = timePerUnit.Milliseconds > 0;

         // Each level is given the current DistancePerUnit before the loop reads its
         // CurrentDistance and CurrentWidthIncreasePerNormalizedUnit.
         ObstructionSettings.Inform.UpdateCalculations(RouteData.DistancePerUnit);
         ObstructionSettings.Warning.UpdateCalculations(RouteData.DistancePerUnit);
         ObstructionSettings.Critical.UpdateCalculations(RouteData.DistancePerUnit);

         var largestWidthUnits = new IntegerFloats.Scalar10 { _Units = 1024 };

         Lock.Execute(RouteData.Obstructions.Lock, "ObstructionAlert.Update", () =>
         {
            /* First, run through the list of obstructions that the ObstructionDB has already
             * found for this route.
             */
            foreach (var kvp in RouteData.Obstructions.UnfilteredList)
            {
               var entry = kvp.Value;

               // Skips entries at or behind the padding, beyond the inform distance, topping out
               // below clearanceAltitude, or under 50 ft AGL. An existing report for such an entry
               // is not removed here; it ages out in the 500 ms trim below.
               if (entry.NormalizedDistanceFromStart._Units <= paddingUnits ||
                     entry.NormalizedDistanceFromStart._Units > maxDistanceUnits._Units ||
                     entry.Obstruction.MSL_Max.Feet < clearanceAltitude.Feet ||
                     entry.Obstruction.AGL.Feet < 50)
               { continue; }

               var index = FindIndex(entry.Obstruction);

               Distance w;
               Distance dist;
               Distance offCourse;
               Altitude clearance;
               AlertSeverity severity;
               bool ignore;
               IntegerFloats.Scalar10 normUnits;

               /* Compute the clearance and severity level that we would use for this obstruction. */
               normUnits = default(IntegerFloats.Scalar10);
               // Offset ahead of the aircraft in route units with the padding removed; w is the
               // same offset as a distance.
               normUnits._Units = entry.NormalizedDistanceFromStart._Units - paddingUnits;

               w = RouteData.DistancePerUnit * normUnits._Units;
               dist = lorriRo.Distance.Null;
               offCourse = lorriRo.Distance.Null;
               // Positive when the aircraft is above the obstruction's top.
               clearance = airplaneAltitude - entry.Obstruction.MSL_Max;

               severity = ComputeSeverity(entry.Obstruction, w, clearance);

               ignore = severity == AlertSeverity.Ignore;

               if (!ignore)
               {
                  /* Check how far off course this obstruction is.  If it's too far off, then it doesn't fit
                   * the current search width.
                   */
                  dist = Utilities.Geo.FindDistance(entry.Obstruction.Location, entry.ClosestRoutePoint, false);
                  // The obstruction's location error is subtracted and the result clamped at zero,
                  // so an uncertain position counts as closer to the route.
                  offCourse = dist - entry.Obstruction.LocationError;
                  if (offCourse.Feet < 0)
                  {
                     offCourse = lorriRo.Distance.Zero;
                  }

                  // The inform corridor widens with distance ahead. The end width is a quick outer
                  // bound, and the width at this offset is the real test.
                  ignore = offCourse > ObstructionSettings.Inform.EndWidth;
                  if (ignore == false)
                  {
                     var width = ComputeWidth(ObstructionSettings.Inform, normUnits);

                     ignore = offCourse > width;
                     /* Now use the width based on the severity level. */
                     if (ignore == false)
                     {
                        // Narrower corridors can lower the rating. Outside the warning width it
                        // becomes Inform. A Warning rating, or a position outside the critical
                        // width, becomes Warning. Only a Critical rating inside the critical width
                        // stays Critical.
                        if (severity > AlertSeverity.Inform)
                        {
                           width = ComputeWidth(ObstructionSettings.Warning, normUnits);

                           if (offCourse > width)
                           {
                              severity = AlertSeverity.Inform;
                           }
                           else
                           {
                              width = ComputeWidth(ObstructionSettings.Critical, normUnits);

                              if (severity == AlertSeverity.Warning || offCourse > width)
                              {
                                 severity = AlertSeverity.Warning;
                              }
                              else
                              {
                                 severity = AlertSeverity.Critical;
                              }
                           }
                        }
                     }
                  }
               }
               // An obstruction that no longer qualifies loses its report immediately instead of
               // waiting for the trim.
               if (ignore)
               {
                  /* If we should be ignoring this obstruction at the current time, then remove it
                   * from the current list if necessary and move on to the next one.
                   */
                  if (index >= 0)
                  {
                     Reports.RemoveAt(index);
                  }
                  continue;
               }

               // 12 o'clock, meaning straight ahead along the route, is kept unless the off-course
               // ratio below moves it.
               var relativeCourse = 12;
               if (w.Feet > 40 && dist.Feet > 0)
               {
                  /* As the width becomes wider the more off course the target can be.  Calculate what
                   * percentage width the fixes' offCourse is.
                   */
                  var percent = default(IntegerFloats.Scalar10);
                  // Off-route distance as a share of distance ahead, scaled so 1024 equals 100%.
                  // Example: dist 300 ft and w 1000 ft give 307, which is above 256 but not above
                  // 544, so the result is 1 o'clock.
                  percent._Units = dist.Feet * 1024 / w.Feet;

                  if (percent._Units > 256)
                  {
                     relativeCourse = 1;

                     if (percent._Units > 544)
                     {
                        if (percent._Units > 860)
                        {
                           if (percent._Units > 2816) { relativeCourse = 3; } else { relativeCourse = 2; }
                        }

                        // Beyond 544 the rating is capped as well. At or past the warning start
                        // width it drops to Inform. Between the critical and warning start widths,
                        // a Critical drops to Warning.
                        if (offCourse < ObstructionSettings.Warning.StartWidth)
                        {
                           if (offCourse > ObstructionSettings.Critical.StartWidth && severity >= AlertSeverity.Critical)
                           {
                              severity = AlertSeverity.Warning;
                           }
                        }
                        else
                        {
                           severity = AlertSeverity.Inform;
                        }
                     }
                     else if (offCourse > ObstructionSettings.Warning.StartWidth)
                     {
                        severity = AlertSeverity.Inform;
                     }
                     else if (severity == AlertSeverity.Critical && offCourse > ObstructionSettings.Critical.StartWidth)
                     {
                        severity = AlertSeverity.Warning;
                     }

                     // Bearing from the aircraft to the obstruction minus the aircraft's course. A
                     // negative result mirrors the hour, so 2 o'clock becomes 10.
                     Angle rel = Utilities.Geo.FindCourse(airplaneLocation, entry.Obstruction.Location) - AppState.AircraftStatus.Course;
                     if (rel.Degrees < 0)
                     {
                        /* For negative angles, they go in the other direction around the clock. */
                        relativeCourse = 12 - relativeCourse;
                     }
                  }
               }

               if (relativeCourse != 12)
               {
                  // When the obstruction is off the nose, the reported distance is the
                  // straight-line distance from the aircraft instead of the distance along the
                  // route.
                  w = Utilities.Geo.FindDistance(airplaneLocation, entry.Obstruction.Location, false);
               }

               ObstructionReport report = index < 0 ? new ObstructionReport(entry.Obstruction) : Reports[index];

               report.Severity = severity;
               report.Clearance = clearance;
               report.LastUpdated = currentTime;
               report.Distance = w;
               report.RelativeCourse_OClock = relativeCourse;
               report.DistanceFromCourse = dist;
               // Example: 10 units × 1500 ms per unit gives an ETA of 15000 ms.
               report.ETA = hasTimeRate ? Time.FromMilliseconds(normUnits._Units * timePerUnit.Milliseconds) : Time.Null;
               if (index < 0)
               {
                  Reports.Add(report);
               }

               if (normUnits._Units < largestWidthUnits._Units) { largestWidthUnits = normUnits; }

               // The comparison is strict, so among equal severities the first one found stays the
               // worst.
               if (worstReport is null || severity > worstReport.Severity)
               {
                  worstReport = report;
               }
            }

            /* Trim the list for reports that haven't updated in the past 500 milliseconds (1/2 second). */
            var reportTime = Time.FromMilliseconds(currentTime.Milliseconds - 500);
            // Reports refreshed in this pass carry currentTime and survive. The loop runs backward
            // so RemoveAt does not skip an element.
            for (int i = Reports.Count - 1; i >= 0; i--)
            {
               if (Reports[i].LastUpdated.Milliseconds < reportTime.Milliseconds)
               {
                  Reports.RemoveAt(i);
               }
            }

            WorstReport = worstReport;

            _severity = WorstReport is not null ? WorstReport.Severity : AlertSeverity.Ignore;

            /* Sort the list by the most critical first. */
            try
            {
               // A failing comparison is caught and logged, and the list is kept in whatever order
               // it has.
               Reports.Sort(new Comparison<ObstructionReport>(CompareBySeverityThenDistance));
            }
            catch (Exception e)
            {
               Log.ErrorLimited("Catch sort obstruction failure", Reports.Count, e);

               if (_sortFailureLogged == false)
               {
                  _sortFailureLogged = true;

                  foreach (var report in Reports)
                  {
                     Log.Warn("\t[{0}, {1} {2} {3} {4}]", report.Severity, report.Distance, report.LastUpdated, report.Clearance, report.RelativeCourse_OClock);
                  }
               }
            }

            // After sorting, the first report is the most severe and, among equals, the nearest,
            // so it supplies the alert's Distance and ETA.
            var first = Reports.Count > 0 ? Reports[0] : null;
            Distance = first is not null ? first.Distance : lorriRo.Distance.Null;
            ETA = first is not null ? first.ETA : Time.Null;
         });
      }

      /// <summary>
      /// StartWidth grows linearly with the offset, in quarter-feet. Example: 400 + 20 × 10 units =
      /// 600 quarter-feet (150 ft).
      /// </summary>
      private Distance ComputeWidth(AlertSettings.ObstructionSettings.ObstructionSubSettings subSettings, IntegerFloats.Scalar10 normUnits)
      {
         Distance w;

         w = subSettings.StartWidth;
         w._QuarterFeet += subSettings.CurrentWidthIncreasePerNormalizedUnit.QuarterFeet
                          * normUnits._Units;

         return w;
      }

      /// <summary>
      /// A linear search that returns the first report whose obstruction matches, or -1 when none
      /// does.
      /// </summary>
      private int FindIndex(Obstruction obstr)
      {
         for (int i = 0; i < Reports.Count; i++)
         {
            var o = Reports[i].Obstruction;

            if (obstr.IsEqualTo(o))
            {
               return i;
            }
         }

         return -1;
      }

      /// <summary>
      /// Nulls go last, higher severity goes first, and equal severities are ordered by shorter
      /// Distance.
      /// </summary>
      private int CompareBySeverityThenDistance(ObstructionReport a, ObstructionReport b)
      {
         if (a is null) return 1;
         if (b is null) return -1;

         if (a.Severity == b.Severity)
         {
            return a.Distance.QuarterFeet.CompareTo(b.Distance.QuarterFeet);
         }

         return a.Severity > b.Severity ? -1 : 1;
      }

      public struct AltitudeRange
      {
         public Altitude Min;
         public Altitude Max;
      }

      /// <summary>
      /// A cascade: each level applies only if the previous one did, and each needs both distance ≤
      /// that level's CurrentDistance and clearance ≤ its Clearance. Example: passing the inform
      /// and warning limits but exceeding the critical clearance gives Warning.
      /// </summary>
      private AlertSeverity ComputeSeverity(Obstruction o, Distance distance, Altitude clearance)
      {
         var withinInformDistance = !(distance > ObstructionSettings.Inform.CurrentDistance);
         if (withinInformDistance == false ||
             clearance > ObstructionSettings.Inform.Clearance)
         { return AlertSeverity.Ignore; }

         var withinWarningDistance = !(distance > ObstructionSettings.Warning.CurrentDistance);
         if (withinWarningDistance == false ||
             clearance > ObstructionSettings.Warning.Clearance)
         { return AlertSeverity.Inform; }

         var withinCriticalDistance = !(distance > ObstructionSettings.Critical.CurrentDistance);
         if (withinCriticalDistance == false ||
             clearance > ObstructionSettings.Critical.Clearance)
         { return AlertSeverity.Warning; }

         return AlertSeverity.Critical;
      }

      protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
      {
         // Returns the value stored by the last Update without touching priorityBoost, so Update
         // must run before severity is determined.
         return _severity;
      }

      public override string GetHeaderText()
      {
         if (WorstReport is null)
         {
            return "Obstruction Alert";
         }

         // Without a worst report the header is generic; otherwise it describes that report.
         return ReportString(WorstReport);
      }

      private string ReportString(ObstructionReport winner)
      {
         var textOut = _FindDistanceAndETA(winner.Distance, winner.ETA);
         // The o'clock number comes before a line break, so the header reads over two lines; the
         // distance and ETA text follows.
         return winner.Obstruction.Type.DisplayName + " at " + winner.Obstruction.AGL.Feet + "' AGL" + " @ " + winner.RelativeCourse_OClock
            + "\no'clock, " + textOut;
      }

      private string RelCourseString(Angle angle)
      {
         string what;

         if (AppState.Gps.Speed != null && AppState.Gps.Speed.Value.Knots > 20)
         {
            what = angle.ToClockHour();
         }
         else
         {
            what = Utilities.Geo.DegreesToCompass(angle.Degrees360);
         }
         return what;
      }

      protected override string _GetDetailedText()
      {
         // The builder is reused across calls, so it is emptied first.
         _infoTextBuilder.Length = 0;

         // The count line is written only when there is more than one report.
         if (Reports.Count > 1)
         {
            _infoTextBuilder.AppendLine("There are " + Reports.Count);
            _infoTextBuilder.AppendLine();
         }

         int index = 1;

         foreach (var report in Reports)
         {
            WriteReport(index, report);
            _infoTextBuilder.AppendLine();

            index++;
         }

         return _infoTextBuilder.ToString();
      }

      private void WriteReport(int count, ObstructionReport report)
      {
         _infoTextBuilder.AppendLine(ReportString(report));
         // Clearance is recomputed here from AircraftStatus.Altitude, not taken from the stored
         // Clearance, which Update based on the map's airplane altitude.
         Altitude clearance = AppState.AircraftStatus.Altitude - report.Obstruction.MSL_Max;
         _infoTextBuilder.AppendLine("\tSeverity = " + report.Severity + ". Clearance = " + clearance + ".");
         _infoTextBuilder.AppendLine("\tMSL = " + report.Obstruction.MSL_Max.Feet + ". AGL = " + report.Obstruction.AGL.Feet + ".");
         _infoTextBuilder.AppendLine("\tLighting: " + report.Obstruction.Lighting.DisplayName);
         _infoTextBuilder.AppendLine("\tMarking: " + report.Obstruction.Marking.DisplayName);
      }

      public class ObstructionReport
      {
         public Obstruction Obstruction;
         public AlertSeverity Severity;
         public Distance Distance;
         public Time ETA;
         public Altitude Clearance;
         public Distance DistanceFromCourse;
         public int RelativeCourse_OClock;
         public Time LastUpdated;

         public ObstructionReport(Obstruction obstr)
         {
            Obstruction = obstr;
         }
      }

      /// <summary>
      /// Owns the single alert instance. The generic create and update paths throw, because this
      /// alert is driven only through UpdateActiveAlerts.
      /// </summary>
      public class Updater : AlertUpdater
      {
         public readonly ObstructionAlert AlertInstance;

         public Updater(GPS gps, RouteData.RouteData_CurrentProjection routeData)
             : base(Alerting.AlertType.Obstruction)
         {
            AlertInstance = new ObstructionAlert(gps, routeData);
         }

         protected override Alert CreateNewAlert(object activeAlertItem, object context)
         {
            throw new Exception("CreateNewAlert called by obstruction alert: " + activeAlertItem);
         }

         protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
         {
            throw new Exception("Update called by obstruction alert: " + baseAlert);
         }

         protected override void UpdateActiveAlerts()
         {
            AlertInstance.Update();
            // Severity is refreshed after Update so it reflects the pass just run.
            AlertInstance.UpdateSeverity();

            if (AlertInstance.Severity == AlertSeverity.Ignore)
            {
               return;
            }

            // The instance is added to the active alerts once; afterwards, each pass that is not
            // Ignore only calls OnActive again.
            if (HasActiveAlerts is false)
            {
               AddActiveAlert(AlertInstance);
            }

            AlertInstance.OnActive(ActivationDelay);
         }
      }
   }
}
