/*
 * Each call to TryUpdate moves the 3D EFIS camera toward a pose. When tracking ownship, the pose
 * comes from the aircraft: GPS or aircraft-status location, altitude, course, and pitch from the
 * gyro or from vertical speed. Otherwise it comes from the map's screen focal point, with altitude
 * and pitch driven by zoom and aspect ratio. UpdateInternal is throttled by a reposition timer,
 * picks the target pose, and blends position, pitch, facing and roll toward it over several passes
 * unless a snap window is open, then writes the result to the renderer's camera. State kept
 * between calls (tracked GPS fixes, previous facing, cached terrain elevation, held altitude)
 * drives both the smoothing and the altitude hold that UpdateCameraState starts and
 * ReleaseAltitudeHold ends.
 */
using System;
using lorriRo;
using lorriRo.Data;
using lorriRo.SerialDevices;
using static lorriRo.Utilities;
using lorriRo.Vision3D;
using OpenTK;

internal class CameraFollower {
    /// <summary>
    /// Set to the most recently constructed follower.
    /// </summary>
    public static CameraFollower Instance;

    Renderer3D renderer;
    /// <summary>
    /// Earliest application time for the next pose update; pushed 19 ms ahead in fast-updated views
    /// and 40 ms otherwise.
    /// </summary>
    Time nextRepositionUpdate;
    /// <summary>
    /// Facing from the previous tracking pass, used to limit turn rate; set to NaN whenever
    /// tracking is off or a snap is open, so the next pass starts fresh.
    /// </summary>
    float previousFacing;
    int depthFudge;
    /// <summary>
    /// Tracking state seen on the previous pass, used to detect the switch into tracking and open a
    /// 400 ms snap window.
    /// </summary>
    bool trackedEfisWasTrackingOwnship;

    /// <summary>
    /// Are we currently centered on our position on the map?
    /// </summary>
    public bool isTrackingOwnship;

    /// <summary>
    /// Map center recorded on the last slow-update pass while not tracking, used to detect large
    /// jumps of the center.
    /// </summary>
    Coordinate cameraLocation;
    /// <summary>
    /// Altitude chosen on the last pass, before the target-view floor is applied; UpdateCameraState
    /// copies it into heldAltitude.
    /// </summary>
    internal Altitude targetAltitude;
    /// <summary>
    /// Last sampled terrain elevation under the camera, reused while the mouse is down on the EFIS
    /// so dragging does not resample terrain.
    /// </summary>
    Altitude currentTerrainElevation;
    /// <summary>
    /// Application time when trackedLocationNew was last replaced; the lerp between the old and new
    /// fixes is measured from here.
    /// </summary>
    Time trackedTime;
    Coordinate trackedLocationOld;
    Coordinate trackedLocationNew;
    /// <summary>
    /// Number of fix changes since trackedSpacingStart, used to estimate the spacing between GPS
    /// fixes.
    /// </summary>
    int trackedSpacingIndex;
    Time trackedSpacingStart;
    /// <summary>
    /// Altitude captured by UpdateCameraState and restored in map view while the zoom level still
    /// equals CaptureAltitude.
    /// </summary>
    Altitude heldAltitude;
    /// <summary>int.MinValue = off</summary>
    int captureAltitude;
    /// <summary>
    /// Time after which the camera returns to automatic pitch and yaw; in map view, zero
    /// milliseconds means no return is pending.
    /// </summary>
    public Time pendingReturnTime;
    /// <summary>
    /// Last seen value of Camera.AutoUpdatePitchYaw; any change opens a 250 ms snap window.
    /// </summary>
    bool autoUpdateWasOn;
    /// <summary>
    /// When set, the next update bypasses the throttle, snaps without smoothing and reports a
    /// change; it is cleared once consumed.
    /// </summary>
    public bool snapPending;

    /// <summary>
    /// Setting this also updates EFIS.IsMaintainingAltitude: any value other than int.MinValue
    /// turns the hold flag on.
    /// </summary>
    int CaptureAltitude {
        get { return captureAltitude; }
        set {
            captureAltitude = value;
            EFIS.IsMaintainingAltitude = captureAltitude != int.MinValue;
        }
    }

    public CameraFollower(Renderer3D renderer) {
        this.renderer = renderer;
        // Assigns the backing field directly, so construction leaves EFIS.IsMaintainingAltitude
        // untouched.
        captureAltitude = int.MinValue;
        Instance = this;
    }

    /// <summary>
    /// Starts an altitude hold: remembers the last target altitude and the current zoom level, and
    /// freezes the camera's target facing and pitch at their present values for target view to
    /// reuse.
    /// </summary>
    public void UpdateCameraState() {
        AviationMap map = AviationMap.Instance;

        heldAltitude = targetAltitude;
        CaptureAltitude = map.ZoomLevel;
        Camera.Instance.TargetFacing = Camera.Instance.Facing;
        Camera.Instance.TargetPitch = Camera.Instance.Pitch;
    }

    /// <summary>
    /// Ends the hold and turns off automatic pitch and yaw, which makes the next update use target
    /// view.
    /// </summary>
    public void ReleaseAltitudeHold() {
        CaptureAltitude = int.MinValue;
        Camera.AutoUpdatePitchYaw = false;
    }

    /// <summary>
    /// Update the EFIS's 3D pose.
    /// </summary>
    /// <returns>True if the camera changed or the aircraft is in flight.</returns>
    public bool TryUpdate() {
        // Any exception from the update is logged through the rate-limited error log and reported
        // as no change.
        try {
            return UpdateInternal();
        } catch (Exception e) {
            Log.ErrorLimited(StringTable.Lookup(123078), e);
            return false;
        }
    }

    /// <summary>Resets position based on current flying location.</summary>
    bool UpdateInternal() {
        if (!snapPending && Time.ApplicationTime < nextRepositionUpdate) {
            return false;
        }
        if (Terrain3D.ElevationMap == null) {
            return false;
        }

        Coordinate cameraPos;
        Altitude altitude = targetAltitude;
        // Fixed at entry, so flag changes made later in this pass do not affect it; target view
        // uses the camera's stored target facing and pitch instead of computed ones.
        bool useTargetView = !Camera.AutoUpdatePitchYaw || EFIS.IsMaintainingAltitude;
        // This is 3π/2, which wraps to -π/2, the same facing the tracking formula gives for a
        // heading of zero.
        float facing = 4.712389f;                   // radians
        float roll = 0f;                            // radians
        float currentFacing = renderer.Camera.Facing;
        Camera cam = renderer.Camera;
        bool inFlight = FlightPhaseManager.Instance.IsInFlight || GPS.Instance.InDemoMode;

        isTrackingOwnship = EfisMode.IsTrackingOwnship;
        bool tracking = isTrackingOwnship;

        // While tracking with manual pitch and yaw and no mouse drag, automatic pitch and yaw
        // resumes once pendingReturnTime has passed, with a short snap.
        if (tracking && !Camera.AutoUpdatePitchYaw && !AviationMap.Instance.IsMouseDownOnEFIS) {
            if (Time.ApplicationTime > pendingReturnTime) {
                pendingReturnTime = Time.Zero;
                Camera.AutoUpdatePitchYaw = true;
                EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(250);
            }
        }

        // Any toggle of automatic pitch and yaw, including the one just above, opens a 250 ms
        // window in which the camera snaps rather than animates.
        if (autoUpdateWasOn != Camera.AutoUpdatePitchYaw) {
            autoUpdateWasOn = Camera.AutoUpdatePitchYaw;
            EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(250);
        }

        if (!EfisRenderHost.Instance.View.IsFastUpdated) {
            nextRepositionUpdate = Time.ApplicationTime + Time.FromMilliseconds(40);
            if (!tracking) {
                Coordinate center = AviationMap.Instance.CenterLocation;
                // The squared distance is compared against 5000 squared to avoid a square root;
                // the center is stored before the check so the next pass compares against the new
                // position.
                long dist = Geo.FindDistance_SquaredUnits(cameraLocation, center);
                cameraLocation = AviationMap.Instance.CenterLocation;
                if (dist > 5000L * 5000L) {
                    // the map center jumped, so snap instead of animating
                    EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(200);
                    return false;
                }
            }
        } else {
            nextRepositionUpdate = Time.ApplicationTime + Time.FromMilliseconds(19);
        }

        if (tracking != trackedEfisWasTrackingOwnship) {
            trackedEfisWasTrackingOwnship = tracking;
            if (tracking) {
                EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(400);
            }
        }

        // True during any open snap window; it disables the position, pitch and facing blending
        // and the turn limiting below.
        bool goToDefaultView = Time.ApplicationTime < EFIS.SnapNextUpdateTimeout;
        bool updatePitchYaw = false;

        if (snapPending) {
            updatePitchYaw = true;
            snapPending = false;
            goToDefaultView = true;
        }

        float pitch = 0f;                           // radians
        GyroController gc = GyroController.Instance;
        Altitude terrainElevation;

        if (tracking) {
            // Prefers the GPS projected location, falling back to aircraft status when there is no
            // fix or the projection is null.
            cameraPos = GPS.Instance.HasFix ? GPS.Instance.ProjectedLocation : AppState.AircraftStatus.Location;
            if (cameraPos.IsNull) {
                cameraPos = AppState.AircraftStatus.Location;
            }

            // The camera lags one fix behind GPS: when a new fix arrives, the camera starts at the
            // previous fix and slides to the new one over smoothingDuration. A first fix or a snap
            // puts both ends at the current position.
            if (trackedLocationNew.IsNull || goToDefaultView) {
                trackedLocationOld = cameraPos;
                trackedLocationNew = cameraPos;
                trackedTime = Time.ApplicationTime;
            } else if (trackedLocationNew != cameraPos) {
                trackedSpacingIndex++;
                Time elapsed = Time.ApplicationTime - trackedSpacingStart;
                // Once more than 3 s and at least 3 fixes have passed, smoothingDuration becomes
                // the average fix spacing clamped to 200–3000 ms; for example, 4 fixes in 4000 ms
                // give 1000 ms.
                if (elapsed.Milliseconds > 3000 && trackedSpacingIndex >= 3) {
                    int spacing = (int)(elapsed.Milliseconds / trackedSpacingIndex);
                    smoothingDuration.Milliseconds = MathUtil.Clamp(spacing, 200, 3000);
                    trackedSpacingIndex = 0;
                    trackedSpacingStart = Time.ApplicationTime;
                }
                trackedLocationOld = trackedLocationNew;
                trackedLocationNew = cameraPos;
                cameraPos = trackedLocationOld;
                trackedTime = Time.ApplicationTime;
            } else {
                // Fraction of smoothingDuration elapsed since the last fix, capped at 1 so the
                // camera stops at the newest fix; 500 ms into a 1000 ms duration puts it halfway.
                double fraction = (float)(Time.ApplicationTime.Milliseconds - trackedTime.Milliseconds) / (double)smoothingDuration.Milliseconds;
                if (fraction > 1d) {
                    fraction = 1d;
                }
                cameraPos = Coordinate.Lerp(trackedLocationOld, trackedLocationNew, fraction);
            }

            terrainElevation = Terrain3D.GetElevation(cameraPos);
            Altitude? projectedAltitude = GPS.Instance.ProjectedAltitude;
            altitude = projectedAltitude.HasValue ? projectedAltitude.Value : AppState.AircraftStatus.Altitude;
            int heightAboveGround = altitude.Feet - terrainElevation.Feet;
            // Close to the ground, the elevation is resampled with interpolation and the height
            // above ground recomputed.
            if (heightAboveGround < 70) {
                terrainElevation = Terrain3D.GetInterpolatedElevation(cameraPos);
                heightAboveGround = altitude.Feet - terrainElevation.Feet;
            }
            currentTerrainElevation = terrainElevation;

            int minimumClearance = 12;
            // Keeps the camera at least 12 ft above the terrain.
            if (heightAboveGround < minimumClearance) {
                altitude.Feet = terrainElevation.Feet + minimumClearance;
            }

            Angle? course = GPS.Instance.Course;
            Angle heading;
            if (!course.HasValue) {
                heading = AppState.AircraftStatus.Course;
            } else {
                course = GPS.Instance.ProjectedCourse;
                heading = course.Value;
            }
            // Converts heading to facing by subtracting π/2, so a heading of 90° gives a facing of
            // 0.
            facing = (float)(heading.InRadians() - Math.PI / 2);
            // Tracking ownship always cancels an altitude hold.
            CaptureAltitude = int.MinValue;

            if (gc.IsAttached) {
                pitch = (float)(gc.Pitch * (Math.PI / 180));
            } else {
                AircraftState aircraft = AppState.AircraftStatus;
                // Without a gyro, pitch is the flight path angle: vertical speed in feet per
                // minute against speed converted to feet per minute (1 kt ≈ 101.269 ft/min),
                // scaled by the terrain vertical scale. For example, 500 fpm at 100 kt with YScale
                // 1 gives about 0.049 rad.
                if (aircraft.Speed.Knots > 15) {
                    pitch = (float)Math.Atan2(Terrain3D.YScale * aircraft.VerticalSpeed.FPM, Math.Abs(aircraft.Speed.Knots) * 101.269);
                } else {
                    pitch = 0f;
                }
            }
        } else {
            // if the MouseWheel timer has gone off AND we are not panning the map somewhere, then 
            // reset to tracking-ownship mode
            if (pendingReturnTime.Milliseconds != 0 && Time.ApplicationTime > pendingReturnTime) {
                if (!AviationMap.Instance.IsMouseDownOnEFIS) {
                    Camera.AutoUpdatePitchYaw = true;
                }
                pendingReturnTime.Milliseconds = 0;
            }

            AviationMap.Instance.GetScreenFocalPoint(out cameraPos);

            // Here altitude still holds targetAltitude from the previous pass.
            if (AviationMap.Instance.IsMouseDownOnEFIS && !altitude.IsNull) {
                terrainElevation = currentTerrainElevation;
            } else {
                terrainElevation = Terrain3D.GetElevation(cameraPos);
                currentTerrainElevation = terrainElevation;
            }

            // In map view the base altitude is the terrain under the focal point, raised below by
            // trackDepthFudge.
            altitude = currentTerrainElevation;

            double zoomLevel = AviationMap.Instance.EstimateZoomLevel();
            // Grows with the fourth power of a quarter of the zoom level and shrinks with vertical
            // scale; zoom 8 at YScale 1 gives 2·2⁴ = 32. It both raises the camera and tilts it
            // further down.
            float maxPitchDegreesRatio = 2f * (float)(Math.Pow(zoomLevel * 0.25, 4) / Math.Pow(Terrain3D.YScale, 0.7));
            int fudgeDerivitive = Renderer3D.TerrainArraySize * 3;
            int trackDepthFudge = 40 + (int)(maxPitchDegreesRatio * fudgeDerivitive);
            depthFudge = trackDepthFudge;

            float aspectMinusOne = renderer.AspectRatio - 1f;
            float maxPitchForSeeingTerrain = -0.42f - Terrain3D.YScale * 0.12f + 0.07f * aspectMinusOne;
            float maxPitchForSeeingTargetObject = 0.00007f +
                                                  (0.0001f + 0.0000042f * aspectMinusOne) * Terrain3D.YScale -
                                                  0.00004f * aspectMinusOne;
            float objectReductionFactor = -maxPitchDegreesRatio * maxPitchForSeeingTargetObject;

            // Base pitch is -0.2 divided by the aspect ratio to the power 1.3, plus a small zoom
            // term, then floored at maxPitchForSeeingTerrain. For aspect 1 and YScale 1, the base
            // is -0.2 and the floor -0.54.
            pitch = (-0.2f) / (float)Math.Pow(renderer.AspectRatio, 1.3) + objectReductionFactor;
            pitch = Math.Max(maxPitchForSeeingTerrain, pitch);

            altitude.Feet += trackDepthFudge;

            if (EFIS.IsMaintainingAltitude) {
                // zoomLevel is an estimated double, so the hold resumes only when it exactly
                // equals the captured integer zoom; any other value releases the hold.
                if (zoomLevel == CaptureAltitude) {
                    // resume where we left at
                    altitude = heldAltitude;
                } else {
                    // reset capture when level is changed mid capture
                    ReleaseAltitudeHold();
                }
            }

            if (AviationMap.Instance.Rotation.BaseUnits != 0) {
                facing -= (float)AviationMap.Instance.Rotation.InRadians();
            }
        }

        // In flight, the terrain highlight thresholds follow the aircraft altitude minus the
        // configured inform and warn buffers.
        if (inFlight) {
            Altitude aircraftAltitude = AppState.AircraftStatus.Altitude;
            renderer.Terrain.SafeElevation = aircraftAltitude.Feet - AppState.AppSettings.ElevationHighlights.InformBuffer.Feet;
            renderer.Terrain.DangerElevation = aircraftAltitude.Feet - AppState.AppSettings.ElevationHighlights.WarnBuffer.Feet;
        }

        targetAltitude = altitude;

        // Height above terrain, never negative; it also feeds the camera AGL and the snap
        // distance.
        Altitude terrainAltitude = Altitude.FromFeet(Math.Max(0, altitude.Feet - terrainElevation.Feet));
        cam.AGL = terrainAltitude.Feet;
        cam.Location = cameraPos;
        // Both angles are wrapped into -π..π so their difference below is meaningful.
        ResetRollFacing(ref facing);
        ResetRollFacing(ref currentFacing);

        // Blending moves minimumSteps/smoothing of the way to the target per pass. Smoothing is
        // FPS·0.2 clamped to 0.7–10 and at least minimumSteps. At 30 FPS, tracking moves 1/6 of
        // the way and map view 5/6; height and map-view pitch use four times the smoothing, giving
        // 1/24 or 5/24.
        float minimumSteps = tracking ? 1 : 5;
        float smoothing = (float)MathUtil.Clamp(renderer.FPS * 0.2, 0.7f, 10d);
        if (smoothing < minimumSteps) {
            smoothing = minimumSteps;
        }
        float slowSmoothing = smoothing * 4f;
        float pitchSmoothing = tracking ? smoothing : slowSmoothing;

        if (!tracking || goToDefaultView) {
            previousFacing = float.NaN;
            roll = 0f;
        } else {
            // Turn rate limit: a facing change over 0.04 rad advances by 0.03 rad when the change
            // is up to 0.09, otherwise by a third of it, so 0.3 rad becomes 0.1. Without a gyro,
            // roll is 12 times the turn, clamped to ±0.35 rad.
            if (!float.IsNaN(previousFacing)) {
                float turn = facing - previousFacing;
                ResetRollFacing(ref turn);
                if (gc.IsAttached) {
                    roll = (float)(-gc.Roll * (Math.PI / 180));
                } else if (Math.Abs(turn) > 0.01f / smoothing) {
                    roll = (float)MathUtil.Clamp((double)(12f * turn), -0.35f, 0.35f);
                }
                if (turn != 0f) {
                    float turnSize = Math.Abs(turn);
                    if (turnSize > 0.04) {
                        float step = (turnSize <= 0.09f ? 0.03f : turnSize / 3f) * Math.Sign(turn);
                        facing = previousFacing + step;
                        ResetRollFacing(ref facing);
                    }
                }
            }
            previousFacing = facing;
        }

        // Target view overrides the computed facing and pitch; an altitude less than 20 ft above
        // terrain is raised and the hold cancelled.
        if (useTargetView) {
            facing = cam.TargetFacing;
            pitch = cam.TargetPitch;
            int minimumFeet = terrainElevation.Feet + 20;
            if (altitude.Feet < minimumFeet) {
                CaptureAltitude = int.MinValue;
                altitude.Feet = minimumFeet;
            }
        }

        Vector3 targetPosition = renderer.Terrain.GetPos3D(cameraPos, altitude);
        Vector3 currentPosition = cam.Position;
        // Within snapDistance the camera jumps straight to the target; beyond it, it blends.
        // YScale 1 at 2000 ft above terrain gives a snap distance of 20.
        float snapDistance = 10f + 0.005f * Terrain3D.YScale * terrainAltitude.Feet;
        Vector3 delta = targetPosition - currentPosition;
        if (delta.LengthFast > snapDistance && !goToDefaultView) {
            // Height blends with slowSmoothing, so vertical movement eases in more slowly than
            // horizontal movement.
            float smoothedY = 1f / slowSmoothing * (currentPosition.Y * (slowSmoothing - minimumSteps) + minimumSteps * targetPosition.Y);
            Vector3 smoothedPosition = 1f / smoothing * (currentPosition * (smoothing - minimumSteps) + minimumSteps * targetPosition);
            smoothedPosition.Y = smoothedY;
            targetPosition = smoothedPosition;
        }

        float pitchChange = Math.Abs(pitch - cam.Pitch);
        float newPitch = pitch;
        // Pitch blends only when the change exceeds 0.002 rad and neither a snap nor target view
        // is active.
        if (pitchChange > 0.002 && !goToDefaultView && !useTargetView) {
            newPitch = 1f / pitchSmoothing * (cam.Pitch * (pitchSmoothing - minimumSteps) + minimumSteps * pitch);
        }

        // When the angles differ by more than π, 2π is added to the smaller so the blend takes the
        // short way; facing 3.0 and current -3.0 become 3.0 and 3.283.
        if (Math.Abs(facing - currentFacing) > (float)Math.PI) {
            if (facing > currentFacing) {
                currentFacing += 2 * (float)Math.PI;
            } else {
                facing += 2 * (float)Math.PI;
            }
        }

        float facingChange = facing - currentFacing;
        float newFacing;
        // Facing blends only when tracking, moving 0.5/smoothing of the way per pass (1/12 at
        // smoothing 6); changes under 0.0012 rad and map view jump directly.
        if (!tracking || Math.Abs(facingChange) < 0.0012f || goToDefaultView) {
            newFacing = facing;
        } else {
            newFacing = 1f / smoothing * (currentFacing * (smoothing - 0.5f) + 0.5f * facing);
        }
        ResetRollFacing(ref newFacing);

        // When it applies, this roll of twice the facing change replaces the earlier turn-based
        // roll; without a gyro, roll is zeroed below 15 kt.
        if (!gc.IsAttached && Math.Abs(facingChange) > 0.0001f && !goToDefaultView && !useTargetView) {
            roll = (float)MathUtil.Clamp((double)(2f * facingChange), -0.35f, 0.35f);
        }
        if (!gc.IsAttached && Math.Abs(AppState.AircraftStatus.Speed.Knots) < 15) {
            roll = 0f;
        }

        float currentRoll = cam.Roll;
        float newRoll = roll;
        // Roll blends like facing, unwrapping by 2π first so it turns the short way.
        if (tracking && currentRoll != roll) {
            float rollChange = roll - currentRoll;
            if (Math.Abs(rollChange) > (float)Math.PI) {
                if (rollChange > 0f) {
                    currentRoll += 2 * (float)Math.PI;
                } else {
                    currentRoll -= 2 * (float)Math.PI;
                }
            }
            newRoll = 1f / smoothing * (currentRoll * (smoothing - 0.5f) + 0.5f * roll);
        }

        // The pitch check compares the target pitch, not the blended newPitch.
        bool changed = updatePitchYaw || targetPosition != cam.Position || newFacing != cam.Facing || newRoll != cam.Roll || cam.Pitch != pitch;

        if (changed) {
            // Manual pitch and yaw keeps the camera level.
            if (!Camera.AutoUpdatePitchYaw) {
                newRoll = 0f;
            }

            // With content loading disabled, the camera keeps its position and stays level while
            // facing and pitch still change.
            if (!EfisMode.DisableContentLoading) {
                cam.Position = targetPosition;
                cam.Roll = newRoll;
            } else {
                cam.Roll = 0f;
            }

            if (newFacing - cam.Facing != 0f) {
                cam.Facing = newFacing;
            }
            cam.Pitch = newPitch;

            if (EfisMode.IsActive) {
                // Adding π/2 to the facing recovers the heading, which is negated for the map; the
                // map is notified only when the angle changes.
                Angle trackUpAngle = Angle.FromRadians(-1f * (cam.Facing + (float)(Math.PI / 2.0)));
                if (trackUpAngle != AviationMap.Instance.EfisTrackUpAngle) {
                    AviationMap.Instance.EfisTrackUpAngle = trackUpAngle;
                    AviationMap.Instance.SetMapChanged(StringTable.Lookup(123702));
                }
            }

            // A matrix update that reports no change ends the pass early unless a snap forced it,
            // skipping the color fade update.
            if (!cam.UpdateMatrix() && !updatePitchYaw) {
                return false;
            }

            // Camera height above terrain in scene units, capped at 25000; a height of 10000 gives
            // a fade range of about 240 to 3981.
            float terrainAltitudeMeters = Math.Min(targetPosition.Y - Terrain3D.YScale * terrainElevation.Feet, 25000f);

            Renderer3D.Content.ColorFadeRange = new Vector2(0.2f * (float)Math.Pow(terrainAltitudeMeters, 0.77),
                                                            (float)Math.Pow(terrainAltitudeMeters, 0.9));
        }

        // The fade factor is 1 when the camera is level and falls as the cosine of pitch, about
        // 0.88 at 0.5 rad.
        EFIS.FadeOutFactor = (float)Math.Cos(newPitch);

        // In flight, the caller is told to redraw even when the camera did not change.
        return changed || inFlight;
    }

    /// <summary>
    /// Wraps the angle once into the range -Pi to +Pi.
    /// </summary>
    void ResetRollFacing(ref float a) {
        // Inputs are expected within ±3π, since the angle is wrapped only once; 7.0 becomes about
        // 0.717.
        if (a < -(float)Math.PI) a += 2 * (float)Math.PI;
        if (a > (float)Math.PI) a -= 2 * (float)Math.PI;
    }

    /// <summary>
    /// Shared by all instances; starts at 1000 ms and is retuned to the measured GPS fix spacing
    /// while tracking.
    /// </summary>
    public static Time smoothingDuration = Time.FromMilliseconds(1000);
}
