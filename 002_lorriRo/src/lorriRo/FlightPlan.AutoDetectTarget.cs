using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace lorriRo {
  public partial class FlightPlan {
    public int FormatVersion = CurrentFormatVersion;

    [XmlIgnore]
    private Charts.ChartList chartList = new Charts.ChartList();
    private Charts.ChartList nonLoadedPinnedPlates = new Charts.ChartList();
    [XmlIgnore]
    private Dictionary<Charts.FileSet, LoadedProcInfo> loadedProcedures = new Dictionary<Charts.FileSet, LoadedProcInfo>();

    /// <summary>
    /// We don't want to start the next turn very long before it should start.  The logic is somewhat complex,
    //  so we batch it in here, but we only update this "don't go yet" window every once in a while.
    /// </summary>
    [XmlIgnore]
    public Time TimeToStartNextTurn = Time.Null;

    public void UpdateLineStyles() {
      var warnings = new AltitudeWarnings();
      warnings.Plan = this;
      AppState.FlightInfo.QueueUpdateFlightPlanStats(250);
      if (AppState.AppSettings.Alerts != null) {
        var ta = AppState.AppSettings.Alerts.Cruise.Terrain;
        warnings.MinimumAltitude = ta.AglInformThreshold;
        warnings.WarningAltitude = ta.AglWarnThreshold;
      } else {
        // With no alert settings, both thresholds are set to the maximum altitude.
        warnings.MinimumAltitude = Altitude.MaximumAltitude;
        warnings.WarningAltitude = Altitude.MaximumAltitude;
      }

      // The warnings are marked while the route is locked, so it cannot change during the pass.
      Lock.Execute(Route, StringTable.Lookup(51872), new Action(warnings.MarkAltitudeWarnings));
    }

    /// <summary>
    /// Default constructor, some serializer might require it.
    /// </summary>
    public FlightPlan() {
      this.routeList = new WaypointList(this);
    }

    /// <summary>
    /// Create and set our state to the data given in the arguments.
    /// </summary>
    public FlightPlan(string name, string planString, string platesData) {
      routeList = new WaypointList(this);
      ProcessInstructionString(name, planString, platesData, true);
    }

    private int planId = instanceCounter++;

    public override string ToString() {
      if (this != AppState.ActiveFlightPlan) {
        return "Flight plan # " + planId + " for " + Name + " (intended, with " + Route.Count + " waypoints)";
      }
      return "Flight plan # " + planId + " for " + Name + " (active, with " + Route.Count + " waypoints)";
    }

    private Coordinate anchorCoordinate = Coordinate.Null;

    public void AutoDetectTarget(Coordinate currentLocation, Angle currentCourse, bool routeChanged) {
      AutoDetectTarget(currentLocation, currentCourse, routeChanged, false);
    }

    public void AutoDetectTarget(Coordinate currentLocation, Angle currentCourse, bool routeChanged, bool forced) {
      if (!forced) {
        // If the user just set a new target, we want to honor it.  We do that by
        // not changing the target again for a little bit.
        if (Time.ApplicationTime < targetChangeExpiry) {
          return;
        }
      }

      // Don't auto-detect the target while the GPS isn't ready.
      var desiredLocale = AppState.AircraftStatus.Location;
      // Nothing changes until the aircraft has a location.
      if (desiredLocale.IsNull) {
        return;
      }

      // Avoid changing the target waypoint if we move less than 300 feet.  The goal here is
      // to avoid spasms when we recalculate the target even though the locale hasn't changed.
      if (anchorCoordinate.IsValid && !routeChanged && !forced) {
        var distanceMoved = anchorCoordinate.FindDistance(desiredLocale);
        // Moves of under 300 feet since the last evaluation keep the target. The anchor moves only
        // when this check passes, is skipped for a route change or forced call, or no anchor exists yet.
        if (distanceMoved.Feet < 300) {
          return;
        }
      }
      anchorCoordinate = desiredLocale;

      try {
        var currentTargetWaypoint = CurrentTargetWaypoint;
        var nextRealWaypoint = currentTargetWaypoint != null ? currentTargetWaypoint.NextRealWaypoint : null;

        if (nextRealWaypoint == null) {
          TimeToStartNextTurn = Time.Null;
        }

        // This is just the heuristic at the end that determines how far away our waypoints are to determine our
        // target.
        var minimumDistanceToUse = -1;
        var processingLongTimeWaypoint = false;
        Waypoint selectedTargetWaypoint = null;
        // Routes of one or two waypoints have a fixed target: the only waypoint, or the second
        // one.
        if (Route.Count == 0) {
          selectedTargetWaypoint = null;
        } else
        if (Route.Count == 1) {
          selectedTargetWaypoint = Route[0];
        } else
        if (Route.Count == 2) {
          selectedTargetWaypoint = Route[1];
        } else {
          // If we have an active waypoint that hasn't expired yet, we honor it (at least for a while).
          Waypoint selectedDirectToWaypoint = null;
          if (activeWaypoint != null) {
            if (Time.ApplicationTime > autoTargetExpiry) {
              activeWaypoint = null;
            }
          }

          // Time to the next waypoint in milliseconds. When it is unknown, 99999999 (about 28
          // hours) stands in, so none of the "close to the waypoint" thresholds below can be met.
          int etaInMilliseconds = AppState.FlightInfo.TimeToNextWaypoint.HasValue ? (int)(1000.0 * AppState.FlightInfo.TimeToNextWaypoint.Value.TotalSeconds) : 99999999;

          // This is true when we want to be a little more aggressive about locking onto the next waypoint,
          // because it is the in-progress takeoff or landing airport.
          bool useDirectToLandingAirport = false;
          if (currentTargetWaypoint != null
              && FlightPhaseManager.Instance.IsInFlight
              && currentTargetWaypoint.Index > 1) {
            // && binds tighter than ||, so a landing airport qualifies on its own. A procedural
            // runway qualifies only with a valid turn under 100 degrees.
            if (currentTargetWaypoint.IsAirportLanding
                || currentTargetWaypoint.IsProceduralRunway
                && AppState.FlightInfo.Turn.IsValid
                && Math.Abs(AppState.FlightInfo.Turn.Degrees) < 100) {
              // In this case, we are about to land, or we just turned onto the runway.  Therefore, we want
              // to turn directly to the landing airport, not the next waypoint.
              useDirectToLandingAirport = true;
            }
          }

          if (activeWaypoint != null) {
            selectedDirectToWaypoint = activeWaypoint;
          } else if (nextRealWaypoint != null
                     && AppState.FlightInfo.TimeToNextWaypoint.HasValue
                     && AppState.FlightInfo.TimeToNextWaypoint.Value < TimeSpan.MaxValue) {
            int etaSlackMs = 5000;
            int futureExpiration = 7000;
            int turnEtaSlack = 4000;
            if (!useDirectToLandingAirport) {
              var FTC = AppState.AircraftStatus.Course;

              Angle nextLegFTC = AppState.AircraftStatus.Course;
              if (currentTargetWaypoint.RouteLines.Count > 0) {
                nextLegFTC = currentTargetWaypoint.RouteLines[0].Course;
              } else if (nextRealWaypoint.BearingFromPreviousWaypoint.HasValue) {
                nextLegFTC = nextRealWaypoint.BearingFromPreviousWaypoint.Value;
              }

              if (currentTargetWaypoint.BearingFromPreviousWaypoint.HasValue) {
                FTC = currentTargetWaypoint.BearingFromPreviousWaypoint.Value;
              }

              if (nextLegFTC.IsValid && FTC.IsValid) {
                Angle courseChangeNeeded = nextLegFTC - FTC;
                // Only half of the course change between the inbound and outbound legs is counted.
                // For example, a 90 degree change gives 45, so turnEtaSlack becomes 45 * 667 =
                // 30015 ms.
                int degreesOfTurnToAccount = Math.Abs((int)courseChangeNeeded.Degrees / 2);

                turnEtaSlack = degreesOfTurnToAccount * 667;

                // For gentle turns the slack grows linearly. For example, 20 degrees gives 2000 +
                // 20000 / 3 = 8666 ms.
                if (degreesOfTurnToAccount < 23) {
                  // In the middle of a turn or about to make a turn, we want to make sure the aircraft
                  // is pointing in the right direction before we consider changing waypoints, so maintain
                  // the waypoint a while if our ETA is out of context while turning.
                  etaSlackMs = 2000 + ((degreesOfTurnToAccount * 1000) / 3);
                } else {
                  if (degreesOfTurnToAccount > 63) {
                    // The estimated ETA is too conservative for sharp turns, so cap it at 63 degrees.
                    degreesOfTurnToAccount = 63;
                  }

                  // 0.0174533 converts degrees to radians for Math.Tan. For example, 45 degrees
                  // gives tan = 1, so etaSlackMs = 2000 + 19100 = 21100 ms. At the 63 degree cap
                  // tan is about 1.96, so the slack is about 39500 ms.
                  double distanceChangeFactor = Math.Tan(
                      0.0174533
                      // Angle in degrees:
                      * degreesOfTurnToAccount);
                  // 1 knot equals 6,080 feet per hour = 1 nm per 3600 seconds
                  // The worst case scenario for course change is a 120 degree turn, and we'll be
                  // at 600 kts.  So time spent past the waypoint is
                  // (distance of chord) / (speed)
                  // 2r*sin(Angle/2)     3600 s
                  // --------------- * --------- = (h / 6) * r * sin(Angle/2)
                  // 600 nm per hour     1 hour
                  etaSlackMs = 2000 + (int)(19100.0 * distanceChangeFactor);
                }
                // Any half-turn of at least 2 degrees makes the next-turn start time worth
                // presetting below.
                processingLongTimeWaypoint = degreesOfTurnToAccount >= 2;
                // Computed after etaSlackMs, so the auto-target hold always outlasts the slack by
                // 2 seconds.
                futureExpiration = 2000 + etaSlackMs;
              }

              var procedureElement = nextRealWaypoint.ProcedureElement;
              // A fly-over point has to be reached before turning. The slack is therefore reset to
              // a fixed 3 seconds, and the hold is extended.
              if (nextRealWaypoint.IsFlyOverPoint || procedureElement != null && procedureElement.IsFlyOver) {
                futureExpiration += 3000;
                etaSlackMs = 3000;
              }

              // Despite its name, this is a time in milliseconds until the turn should begin: the
              // ETA minus the slack. It stays -1 when the landing-airport path is taken.
              minimumDistanceToUse = etaInMilliseconds - etaSlackMs;
            }

            // Make sure we don't go TOO slow
            if (etaSlackMs < 3000) {
              etaSlackMs = 3000;
            }

            // This is the magic ETA when we start using VMG to figure out which waypoint is a better choice
            if (etaInMilliseconds <= etaSlackMs && !useDirectToLandingAirport) {
              selectedDirectToWaypoint = currentTargetWaypoint;
              if (selectedDirectToWaypoint == LastDirectToWaypoint) {
                LastDirectToWaypoint = null;
              }

              // Keep tracking this waypoint a little longer, so that the switch to the following
              // waypoint happens in a more timely manner.
              activeWaypoint = selectedDirectToWaypoint;
              // The pin lasts for slack plus futureExpiration. For example, 21100 + 23100 ms is
              // about 44 seconds.
              autoTargetExpiry = Time.ApplicationTime + Time.FromMilliseconds(etaSlackMs + futureExpiration);
              if (nextRealWaypoint.BearingFromPreviousWaypoint.HasValue) {
                var e = nextRealWaypoint.BearingFromPreviousWaypoint.Value - AppState.AircraftStatus.Course;
                var degreesTurn = Math.Abs((int)e.Degrees);
                // 333 ms per degree between the outgoing leg and the actual course. The VMG start
                // uses the larger of this and the turn-based slack.
                var extraTurnEta = 333 * degreesTurn;

                if (extraTurnEta > turnEtaSlack) {
                  turnEtaSlack = extraTurnEta;
                }
              }
              AppState.FlightInfo.TimeToStartProcessingVMG = Time.ApplicationTime + Time.FromMilliseconds(3000 + turnEtaSlack);
            } else if (etaInMilliseconds < 10000) {
              AppState.FlightInfo.TimeToStartProcessingVMG = Time.ApplicationTime + Time.FromMilliseconds(3000);
            }
          }

          // Preset the timing for when we will start the next turn.
          if (processingLongTimeWaypoint && minimumDistanceToUse < 60000) {
            TimeToStartNextTurn = Time.ApplicationTime + Time.FromMilliseconds(minimumDistanceToUse);
          } else {
            TimeToStartNextTurn = Time.Null;
          }

          // Put a distance weight on how far away waypoints are.  Giving it a multiplier causes it
          // to favor close waypoints.
          int weightDueToMoreDistance = 3;
          int distanceWeightForClosestWaypoints = 3;
          if (useDirectToLandingAirport) {
            // If true, we want to be even more aggressive about locking onto the near
            // airport's waypoint, even if it is behind us.
            weightDueToMoreDistance = 7;
          }
          // 45 degrees is assumed when no valid turn is known.
          int turnAngle = AppState.FlightInfo.Turn.IsValid ? Math.Abs((int)AppState.FlightInfo.Turn.Degrees) : 45;

          bool ignoreDirectToWaypointBehindUs = false;
          bool dontUseLeadingPoints = GPS.Instance.InDemoMode && currentTarget == null;
          // While the last direct-to target is still in effect, waypoints ahead are favored very
          // strongly. A shift of 31 leaves almost any score at zero.
          if (LastDirectToWaypoint != null
              && LastDirectToWaypoint == CurrentTargetWaypoint
              && Time.ApplicationTime < LastDirectToWaypointExpiration) {
            ignoreDirectToWaypointBehindUs = true;
            selectedDirectToWaypoint = null;
            weightDueToMoreDistance = 31;
          } else if (AppState.FlightInfo.Turn.IsValid
                     && !useDirectToLandingAirport
                     && !dontUseLeadingPoints) {
            // Whether or not to artificially increase the distance we credit to waypoints ahead of us depends on
            // whether we are waiting for a turn that we might not need to do.
            if (turnAngle <= 5) {
              weightDueToMoreDistance = 24;
            } else
            if (turnAngle <= 10) {
              weightDueToMoreDistance = 16;
            } else
            if (turnAngle <= 15) {
              weightDueToMoreDistance = 8;
            } else
            if (turnAngle <= 20) {
              weightDueToMoreDistance = 5;
            } else {
              bool leadingPointFound = false;

              // The more acute the turn is, the less distance matters because it will come to us
              // by the time we are there so it's silly to be distracted by points farther away when
              // we are close to a turning point.  Without this we find the normal logic will
              // crazily switch points like back and forth when we are close to a 
              // turning point and both points are just about at the same distance.  So we weight us
              // heavily for going in the direction that we are already going if we are close to 
              // a tunring point, i.e., if the next real waypoint is a turning point
              int maxLeadingPointTime = (MathUtil.Clamp(turnAngle, 0, 30) * 30) * 1000;
              if (etaInMilliseconds < maxLeadingPointTime && nextRealWaypoint != null) {
                // We are within an acceptable turn time, only favor more direct (sooner) leading turns
                Angle desiredCourse = Utilities.Geo.FindCourse(currentLocation, nextRealWaypoint.Location);
                Angle differenceFromCurrentCourse = Angle.FromDegrees(desiredCourse.Degrees - currentCourse.Degrees);
                int absDiff = Math.Abs((int)differenceFromCurrentCourse.Degrees);

                // A leading point counts only if the course to it is within 15 degrees of our
                // course and under half the turn angle.
                if (absDiff <= 15 && absDiff < (turnAngle / 2)) {
                  weightDueToMoreDistance = 0;
                  distanceWeightForClosestWaypoints = 7;
                  leadingPointFound = true;
                }
              }

              if (leadingPointFound == false) {
                if (turnAngle <= 30) {
                  weightDueToMoreDistance = 4;
                } else
                if (turnAngle <= 60) {
                  weightDueToMoreDistance = 3;
                } else
                if (turnAngle <= 120) {
                  weightDueToMoreDistance = 2;
                } else {
                  weightDueToMoreDistance = 1;
                }
              }
            }
          }

          if (selectedDirectToWaypoint == null) {
            bool notInFlight = !FlightPhaseManager.Instance.IsInFlight;
            // Starting at long.MaxValue means the first non-negative score always wins.
            double shortestDistanceToLine = long.MaxValue;

            Angle lastLatitude = currentLocation.Latitude;
            double cosLastLatitude = lastLatitude.CosOf();
            // Below a cosine of 0.8 (roughly above 37 degrees of latitude), longitude differences
            // are shrunk by longitudeFactor / 8. The steps are 0.75, 0.625, 0.5 and 0.375,
            // approximating the cosine so that east-west distances are not overstated.
            bool acceptableDistortion = cosLastLatitude < 0.8;
            int longitudeFactor = 1;
            int longitudeShift = 3;

            if (acceptableDistortion) {
              if (cosLastLatitude > 0.7) {
                longitudeFactor = 6;
              } else
              if (cosLastLatitude > 0.55) {
                longitudeFactor = 5;
              } else
              if (cosLastLatitude > 0.45) {
                longitudeFactor = 4;
              } else {
                longitudeFactor = 3;
              }
            }

            for (int i = 0; i < Route.Count; ++i) {
              Waypoint loopingWaypoint = Route[i];
              bool disableDistanceWeight = false;
              // On the ground, the route start and the takeoff location get the 5-bit score
              // reduction further down.
              if (notInFlight && (i == 0 || loopingWaypoint.IsTakeOffLocation)) {
                // On the ground, the start of the flight plan and the takeoff location are not
                // penalized for their distance.
                disableDistanceWeight = true;
              }
              Waypoint nextRealWaypointOfLoopingWaypoint = loopingWaypoint.NextRealWaypoint;
              var preferPrecision = nextRealWaypointOfLoopingWaypoint == currentTargetWaypoint;

              // Waypoints without lines cannot be scored.
              if (loopingWaypoint.RouteLines == null) continue;

              int onlyWeightWaypointsAheadOfYouDistance = 0;
              if (nextRealWaypointOfLoopingWaypoint != null) {
                if (ignoreDirectToWaypointBehindUs == false && turnAngle >= 15) {
                  var courseToWaypoint = Utilities.Geo.FindCourse(currentLocation, nextRealWaypointOfLoopingWaypoint.Location);
                  var courseOffNeed = Angle.AbsDifference(currentCourse, courseToWaypoint);
                  var absDifference = courseOffNeed.Degrees;

                  // Waypoints whose direction is close to our course get extra weight. A tighter
                  // alignment combined with a larger turn gives a bigger shift, and the shift is
                  // doubled for turns over 90 degrees.
                  if (absDifference < 25) {
                    if (absDifference < 3 && turnAngle > 40) {
                      onlyWeightWaypointsAheadOfYouDistance = 7;
                    } else
                    if (absDifference < 7 && turnAngle > 30) {
                      onlyWeightWaypointsAheadOfYouDistance = 5;
                    } else
                    if (absDifference < 10 && turnAngle > 30) {
                      onlyWeightWaypointsAheadOfYouDistance = 4;
                    } else
                    if (absDifference < 12 && turnAngle > 20) {
                      onlyWeightWaypointsAheadOfYouDistance = 3;
                    } else if (absDifference < 15) {
                      onlyWeightWaypointsAheadOfYouDistance = 2;
                    } else {
                      onlyWeightWaypointsAheadOfYouDistance = 1;
                    }

                    if (currentTargetWaypoint != null && turnAngle > 90) {
                      onlyWeightWaypointsAheadOfYouDistance *= 2;
                    }
                  }
                }
              }

              foreach (WaypointList.RouteLine routeLine in loopingWaypoint.RouteLines) {
                Coordinate closestPoint = routeLine.DistanceCalculator.FindClosestPoint(currentLocation);
                // Position along the line, scaled so that 0 is the start and 1024 is the end.
                // Values outside this range mean we are past one end.
                var compensation = routeLine.DistanceCalculator.FindNormalizedDistanceFromStartLocation(currentLocation, closestPoint);

                // If we are beyond either end of the line, measure from that end and penalize the line.
                int overshootPenalty = 0;
                if (compensation._Units < 0) {
                  closestPoint = routeLine.StartLocation;
                  if (i > 0) {
                    // Past the start, every line but the first one's is penalized by a factor of
                    // 4.
                    overshootPenalty = 2;
                  }
                } else if (compensation._Units > 1024) {
                  closestPoint = routeLine.EndLocation;
                  overshootPenalty = 3;
                }

                // Coordinates are coarsened by 512 before squaring so the int products stay small.
                // The 4000 cutoff below is in these units.
                var latDistance = (currentLocation.Latitude.BaseUnits - closestPoint.Latitude.BaseUnits) >> 9;
                var lonDistance = (currentLocation.Longitude.BaseUnits - closestPoint.Longitude.BaseUnits) >> 9;

                if (acceptableDistortion) {
                  lonDistance = (lonDistance * longitudeFactor) >> longitudeShift;
                }

                // Lines leading to the current target are always scored, however far away they
                // are.
                if (nextRealWaypointOfLoopingWaypoint != currentTargetWaypoint
                    && (latDistance > 4000 || latDistance < -4000 || lonDistance > 4000 || lonDistance < -4000)) {
                  // If the closest point is not in our 40 xm wheelhouse, don't consider it.
                  continue;
                }

                int distanceSquared = latDistance * latDistance + lonDistance * lonDistance;
                // The base of 10 keeps nearby lines from scoring zero before the weights are
                // applied.
                int minNum = 10 + (distanceSquared >> 5);
                var heading = (int)currentCourse.Degrees;
                var courseAngle = routeLine.Course;
                var absCourseDifference = Math.Abs(heading - (int)courseAngle.Degrees);

                // Folds the difference into 0..180 so that 350 versus 10 counts as 20.
                if (absCourseDifference > 180) {
                  absCourseDifference = 360 - absCourseDifference;
                }

                // Penalize lines whose course differs a lot from our current course
                var magCorrectionRatio = notInFlight ? 0 : absCourseDifference >> 4;
                if (dontUseLeadingPoints) {
                  magCorrectionRatio = 0;
                }
                var weightedDistance = minNum * (1 + magCorrectionRatio * magCorrectionRatio);

                if (!notInFlight) {
                  if (preferPrecision) {
                    // Right shifts lower the score and so favor the line. Lines into the current
                    // target get the strongest shift, and lines into the next waypoint get the
                    // closest-waypoint weight.
                    weightedDistance >>= weightDueToMoreDistance;
                  } else if (nextRealWaypointOfLoopingWaypoint == nextRealWaypoint) {
                    weightedDistance >>= distanceWeightForClosestWaypoints;
                  }
                }

                if (disableDistanceWeight) {
                  weightedDistance >>= 5;
                } else {
                  weightedDistance <<= overshootPenalty;
                }

                if (!disableDistanceWeight) {
                  if (nextRealWaypointOfLoopingWaypoint != null && currentTargetWaypoint != null) {
                    if (nextRealWaypointOfLoopingWaypoint.Index < currentTargetWaypoint.Index) {
                      // Any point behind us is automatically at a disadvantage.
                      weightedDistance <<= 1;
                    }
                  }
                }

                // Negative scores are never selected.
                if (weightedDistance >= 0) {
                  if (onlyWeightWaypointsAheadOfYouDistance != 0) {
                    weightedDistance >>= onlyWeightWaypointsAheadOfYouDistance;
                  }

                  // Using <= means that of equal scores, the later line in the route wins.
                  if (weightedDistance <= shortestDistanceToLine) {
                    shortestDistanceToLine = weightedDistance;
                    selectedDirectToWaypoint = loopingWaypoint;
                  }
                }
              }
            }
          }

          if (selectedDirectToWaypoint != null) {
            // The chosen line belongs to a waypoint, and the target is the real waypoint that line
            // leads to.
            selectedTargetWaypoint = selectedDirectToWaypoint.NextRealWaypoint;
          }
        }

        // Keep skipping to the next real waypoint until you find one that is real.
        while (selectedTargetWaypoint != null && selectedTargetWaypoint.IsNonProceduralPseudoWaypoint) {
          selectedTargetWaypoint = selectedTargetWaypoint.NextWaypoint;
        }

        if (selectedTargetWaypoint != CurrentTargetWaypoint) {
          // A new target is held for 10 seconds, and the check at the top honors this unless the
          // call is forced.
          targetChangeExpiry = Time.ApplicationTime + Time.FromSeconds(10);
          SetCurrentTargetWaypoint(selectedTargetWaypoint, "");
        }

        UpdateDepartureWaypoint();

        if (routeChanged) {
          UpdateLineStyles();
        }
      } catch (Exception err) {
        // Any failure leaves the previous target in place and the error logged, so the caller
        // keeps running.
        Log.Warn("Trapped dangerous exception, but continuing anyway", currentLocation, currentCourse, routeChanged, err);
      }
    }

    public void HideCurrentPlate() {
      var ctrl = Charts.Controller.PlateOverlay;
      if (ctrl != null && ctrl.Layer.IsShowing == true) {
        // Only a chart that belongs to this plan is hidden.
        if (chartList.Contains(ctrl.CurrentChart)) {
          Charts.Controller.PlateOverlay.CurrentChart = null;
        }
      }
    }

    public Waypoint ClearFlightPlan() {
      Waypoint newTargetWaypoint = null;
      string reason = "";

      IgnoreAllAltitudes = null;
      SetCurrentTargetWaypoint(newTargetWaypoint, reason);
      Cache.Remove(this.Name);
      // The restore copy must be taken before the route and name are cleared below.
      SaveRestorePlan();
      this.PreserveRestoredPlan = true;
      try {
        HideCurrentPlate();
        this.ExpandedPath = null;
        _ClearFlightPlan();
        RaiseChangedEvent(new ChangeEvent(ChangeEventType.Cleared, null));
      } finally {
        // The flag is reset even if clearing throws.
        this.PreserveRestoredPlan = false;
      }
      return null;
    }

    public void _ClearFlightPlan() {
      SetPlatesDirty("", this);
      Route._RemoveTakeOffEndPoints(true);
      UnloadProcedures(true);
      chartList.Clear();
      loadedProcedures.Clear();
      // We need to clear the path because we want the name of the active waypoint to stop
      // being shown as the clicked-on waypoint
      Route.Clear();
      this.Name = "";
      // Resetting the anchor lets the next detection run without the 300-foot check.
      this.anchorCoordinate = Coordinate.Null;
      ClearDataCache();
    }

    public void SaveRestorePlan() {
      int i = this.Route.Count;

      // An empty route clears the restore data but keeps the previous restore name and saved flag.
      if (i == 0) {
        RestorePlates = null;
        RestorePlanData = null;
        return;
      }
      RestorePlanName = this.Name;
      RestorePlanSaved = IsSavedToList;
      RestorePlates = PlatesData;
      RestorePlanData = this.ToSaveString();
    }
  }
}
